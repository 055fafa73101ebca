/*
 * Packs fixed-length text with no length prefix, filling it on the right with
 * RightPadder.SPACE_PADDER.
 */
using AlreLix.PCPOS.NewSaman.MessageEngine.ISOFields.Interpreters;
using AlreLix.PCPOS.NewSaman.MessageEngine.ISOFields.Pads;
using AlreLix.PCPOS.NewSaman.MessageEngine.ISOFields.Prefixers;


namespace AlreLix.PCPOS.NewSaman.MessageEngine.ISOFields
{



    public class IF_CHAR : ISOStringFieldPackager
    {

        /// <summary>
        /// Starts with length 0 and a null description.
        /// </summary>
        public IF_CHAR() : base(0, null, RightPadder.SPACE_PADDER, LiteralInterpreter.INSTANCE, NullPrefixer.INSTANCE)
        {

        }

        public IF_CHAR(int len, string description) : base(len, description, RightPadder.SPACE_PADDER, LiteralInterpreter.INSTANCE, NullPrefixer.INSTANCE)
        {
        }

        /// <summary>
        /// Uses IransystemInterpreter in place of LiteralInterpreter. The value of isIransystem is
        /// never read, so passing false still selects it.
        /// </summary>
        public IF_CHAR(int len, string description, bool isIransystem) : base(len, description, RightPadder.SPACE_PADDER, IransystemInterpreter.INSTANCE, NullPrefixer.INSTANCE)
        {
        }
    }
}
