/*
 * Packs a fixed-length numeric field in BCD with no length prefix, padding it with
 * LeftPadder.ZERO_PADDER.
 */
using AlreLix.PCPOS.NewSaman.MessageEngine.ISOFields.Interpreters;
using AlreLix.PCPOS.NewSaman.MessageEngine.ISOFields.Pads;
using AlreLix.PCPOS.NewSaman.MessageEngine.ISOFields.Prefixers;


namespace AlreLix.PCPOS.NewSaman.MessageEngine.ISOFields
{



    public class IFB_NUMERIC : ISOStringFieldPackager
    {

        public IFB_NUMERIC() : base(LeftPadder.ZERO_PADDER, BCDInterpreter.RIGHT_PADDED, NullPrefixer.INSTANCE)
        {
        }

        public IFB_NUMERIC(int len, string description, bool isLeftPadded) : base(len, description, LeftPadder.ZERO_PADDER, (isLeftPadded ? BCDInterpreter.LEFT_PADDED : BCDInterpreter.RIGHT_PADDED), NullPrefixer.INSTANCE)
        {

        }

        /// <summary>
        /// Unlike the variable-length packagers, this class checks no length limit. setPad swaps
        /// the interpreter between LEFT_PADDED and RIGHT_PADDED.
        /// </summary>
        public override void setPad(bool pad)
        {
            setInterpreter(pad ? BCDInterpreter.LEFT_PADDED : BCDInterpreter.RIGHT_PADDED);
            this.pad = pad;
        }
    }
}
