/*
 * Packs a variable-length ASCII text field behind a BCD three-digit length prefix, without
 * padding.
 */
using AlreLix.PCPOS.NewSaman.MessageEngine.ISOFields.Interpreters;
using AlreLix.PCPOS.NewSaman.MessageEngine.ISOFields.Pads;
using AlreLix.PCPOS.NewSaman.MessageEngine.ISOFields.Prefixers;


namespace AlreLix.PCPOS.NewSaman.MessageEngine.ISOFields
{



    public class IFB_LLLCHAR : ISOStringFieldPackager
    {

        public IFB_LLLCHAR() : base(NullPadder.INSTANCE, AsciiInterpreter.INSTANCE, BcdPrefixer.LLL)
        {
        }

        public IFB_LLLCHAR(int len, string description) : base(len, description, NullPadder.INSTANCE, AsciiInterpreter.INSTANCE, BcdPrefixer.LLL)
        {
            // 999 is the largest length three digits can express. setLength checks the same limit
            // before passing the length on.
            checkLength(len, 999);

        }

        public override void setLength(int len)
        {
            checkLength(len, 999);
            base.setLength(len);

        }
    }
}
