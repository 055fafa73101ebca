/*
 * Packs a variable-length text field as ASCII behind a BCD two-digit length prefix, with no
 * padding.
 */
using AlreLix.PCPOS.NewSaman.MessageEngine.ISOFields.Interpreters;
using AlreLix.PCPOS.NewSaman.MessageEngine.ISOFields.Pads;
using AlreLix.PCPOS.NewSaman.MessageEngine.ISOFields.Prefixers;


namespace AlreLix.PCPOS.NewSaman.MessageEngine.ISOFields
{



    public class IFB_LLCHAR : ISOStringFieldPackager
    {

        public IFB_LLCHAR() : base(NullPadder.INSTANCE, AsciiInterpreter.INSTANCE, BcdPrefixer.LL)
        {
        }

        public IFB_LLCHAR(int len, string description) : base(len, description, NullPadder.INSTANCE, AsciiInterpreter.INSTANCE, BcdPrefixer.LL)
        {
            // The limit 99 is the largest length two digits can express. setLength repeats the
            // check before passing a new length on.
            checkLength(len, 99);

        }

        public override void setLength(int len)
        {
            checkLength(len, 99);
            base.setLength(len);

        }
    }
}
