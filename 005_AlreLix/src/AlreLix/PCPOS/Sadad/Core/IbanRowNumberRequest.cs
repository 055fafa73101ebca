/*
 * Carries inp_Acq, inp_TerminalId and an ibans string array, with no behavior.
 */
namespace AlreLix.PCPOS.Sadad.Core
{
    internal class IbanRowNumberRequest
    {
        public string inp_Acq { get; set; }
        public string inp_TerminalId { get; set; }
        public string[] ibans { get; set; }
    }
}
