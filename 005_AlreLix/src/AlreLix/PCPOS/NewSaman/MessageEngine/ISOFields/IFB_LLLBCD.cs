/*
 * Packs a variable-length numeric field in BCD behind a BCD three-digit length prefix, with
 * lengths up to 999.
 */
using AlreLix.PCPOS.NewSaman.MessageEngine.ISOFields.Interpreters;
using AlreLix.PCPOS.NewSaman.MessageEngine.ISOFields.Pads;
using AlreLix.PCPOS.NewSaman.MessageEngine.ISOFields.Prefixers;


namespace AlreLix.PCPOS.NewSaman.MessageEngine.ISOFields
{



    public class IFB_LLLBCD : ISOStringFieldPackager
    {

        public IFB_LLLBCD() : base(NullPadder.INSTANCE, BCDInterpreter.RIGHT_PADDED, BcdPrefixer.LLL)
        {

        }

        public IFB_LLLBCD(int len, string description, bool isLeftPadded) : base(len, description, NullPadder.INSTANCE, (isLeftPadded ? BCDInterpreter.LEFT_PADDED : BCDInterpreter.RIGHT_PADDED), BcdPrefixer.LLL)
        {
            checkLength(len, 999);

        }
        /// <summary>
        /// isLeftPadded wins over fPadded, so RIGHT_PADDED_F is chosen only when isLeftPadded is
        /// false and fPadded is true.
        /// </summary>
        public IFB_LLLBCD(int len, string description, bool isLeftPadded, bool fPadded) : base(len, description, NullPadder.INSTANCE, (isLeftPadded ? BCDInterpreter.LEFT_PADDED : fPadded ? BCDInterpreter.RIGHT_PADDED_F : BCDInterpreter.RIGHT_PADDED), BcdPrefixer.LLL)
        {
            checkLength(len, 999);

        }

        public override void setLength(int len)
        {
            checkLength(len, 999);
            base.setLength(len);

        }

        /// <summary>
        /// setPad knows only LEFT_PADDED and RIGHT_PADDED, so calling setPad(false) on a field
        /// built with fPadded replaces RIGHT_PADDED_F with RIGHT_PADDED.
        /// </summary>
        public override void setPad(bool pad)
        {
            setInterpreter(pad ? BCDInterpreter.LEFT_PADDED : BCDInterpreter.RIGHT_PADDED);
            this.pad = pad;
        }
    }
}
