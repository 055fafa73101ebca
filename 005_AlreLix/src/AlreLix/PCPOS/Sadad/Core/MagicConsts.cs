/*
 * Constants for the magnet device's serial messages: framing bytes, version and transaction codes,
 * and the fixed width of each field. Also the result codes of opening the port and sending, where
 * success of either step is 0 and every failure is negative.
 */
namespace AlreLix.PCPOS.Sadad.Core
{
    /// <summary>
    /// ثابت های پیام سریال دستگاه مگنت: STX، طول (3 رقم)، پیام، ETX و LRC
    /// </summary>
    internal static class MagicConsts
    {
        /// <summary>
        /// The byte values 2 and 3, the ASCII STX and ETX control codes.
        /// </summary>
        public const byte SERIALPOS_SNDRCV_HEADER = 2;
        public const byte SERIALPOS_SNDRCV_FOOTER = 3;

        /// <summary>
        /// The codes are two-character strings, matching PCPOS_TRANSCODE_LEN.
        /// </summary>
        public const string PCPOS_MSG_VER = "01";
        public const string PCPOS_TRANS_TRCOD = "01";
        public const string PCPOS_GET_BALANCE_TRCOD = "02";
        public const string PCPOS_QUERY_FISHNO_TRCOD = "03";
        public const string PCPOS_QUERY_REFNO_TRCOD = "04";
        public const string PCPOS_DEFAULT_MAC = "00000000";

        /// <summary>
        /// Widths in characters of the fixed fields.
        /// </summary>
        public const int PCPOS_TRANSCODE_LEN = 2;
        public const int PCPOS_TERMINAL_LEN = 8;
        public const int PCPOS_MERCHANT_LEN = 15;
        public const int PCPOS_FISHSEQ_LEN = 4;
        public const int PCPOS_BILLLEN_LEN = 2;
        public const int PCPOS_BILLNO_LEN = 18;
        public const int PCPOS_AMOUNT_LEN = 12;
        public const int PCPOS_POSRES_LEN = 2;
        public const int PCPOS_SWITCHRES_LEN = 2;
        public const int PCPOS_DATE_LEN = 8;
        public const int PCPOS_TIME_LEN = 6;
        public const int PCPOS_TRACENO_LEN = 6;
        public const int PCPOS_REFNO_LEN = 12;
        public const int PCPOS_CARDNO_LEN = 16;
        public const int PCPOS_MACNO_LEN = 12;
    }

    /// <summary>
    /// نتیجه باز کردن درگاه و ارسال پیام مگنت؛ مقادیر منفی همان هایی است که PcPosBusiness.ConvertMagicResponse می شناسد
    /// </summary>
    internal enum MagicProcessResult
    {
        /// <summary>
        /// Both success values are 0, so a result of 0 compares equal to either name.
        /// </summary>
        PORT_OPEN_SUCCESS = 0,
        PORT_SNDMSG_SUCCESS = 0,
        /// <summary>
        /// Port opening errors run from -3 to -10, a general send error is -80, and data length
        /// errors run from -81 to -86.
        /// </summary>
        PORT_COM_NOT_SELECTED = -3,
        PORT_ALREADY_OPENED = -4,
        PORT_OPEN_ERR_IOEXCEPTION = -5,
        PORT_OPEN_ERR_UNAUTHORIZED = -6,
        PORT_OPEN_ERR_ARGUEMTNT = -7,
        PORT_OPEN_ERR_GENERAL = -8,
        PORT_ISNOT_OPEN = -10,
        PORT_SNDMSG_ERR_GENERAL = -80,
        PORT_DATA_TRM_LEN = -81,
        PORT_DATA_MRC_LEN = -82,
        PORT_DATA_AMN_LEN = -83,
        PORT_DATA_DAT_LEN = -84,
        PORT_DATA_TIM_LEN = -85,
        PORT_DATA_BILLLEN = -86
    }
}
