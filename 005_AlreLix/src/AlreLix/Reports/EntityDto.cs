/*
 * Generic transfer object that carries only an entity's Id; the parameterless constructor leaves
 * Id at its type's default value.
 */
using System;

namespace AlreLix.Reports
{
    [Serializable]
    public class EntityDto<TPrimaryKey> : IEntityDto<TPrimaryKey>
    {
        /// <summary>
        /// Id of the entity.
        /// </summary>
        public TPrimaryKey Id { get; set; }

        public EntityDto() { }

        public EntityDto(TPrimaryKey id)
        {
            Id = id;
        }
    }
}
