/*
 * Packs a variable-length numeric field in BCD behind a binary length prefix and caps its length
 * at 255.
 */
using AlreLix.PCPOS.NewSaman.MessageEngine.ISOFields.Interpreters;
using AlreLix.PCPOS.NewSaman.MessageEngine.ISOFields.Pads;
using AlreLix.PCPOS.NewSaman.MessageEngine.ISOFields.Prefixers;


namespace AlreLix.PCPOS.NewSaman.MessageEngine.ISOFields
{



    public class IFB_LLHNUM : ISOStringFieldPackager
    {

        public IFB_LLHNUM() : base(NullPadder.INSTANCE, BCDInterpreter.RIGHT_PADDED, BinaryPrefixer.B)
        {

        }

        public IFB_LLHNUM(int len, string description, bool pad) : base(len, description, NullPadder.INSTANCE, (pad ? BCDInterpreter.LEFT_PADDED : BCDInterpreter.RIGHT_PADDED), BinaryPrefixer.B)
        {
            this.pad = pad;
            checkLength(len, 255);

        }

        public override void setLength(int len)
        {
            checkLength(len, 255);
            base.setLength(len);
        }

        /// <summary>
        /// The flag picks the BCD interpreter the same way as the constructor: true gives
        /// LEFT_PADDED and false gives RIGHT_PADDED. The parameterless constructor starts right
        /// padded.
        /// </summary>
        public override void setPad(bool pad)
        {
            this.pad = pad;
            setInterpreter(pad ? BCDInterpreter.LEFT_PADDED : BCDInterpreter.RIGHT_PADDED);

        }


    }
}
