/*
 * DTO contract exposing a settable Id of any key type.
 */
namespace AlreLix.Reports
{
    public interface IEntityDto<TPrimaryKey>
    {
        TPrimaryKey Id { get; set; }
    }
}
