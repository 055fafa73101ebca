/*
 * Holds shared settings and codes for the client: folder paths, the named-pipe name and message
 * length, success and failure results as both int and string, and numeric codes for weight units,
 * tare and price modes and weight status. Most members are static readonly and set once at type
 * initialization. pathTestAjuste, TS_SERVER_PATH and TS_SERVER_CONF are writable, so any code may
 * change them.
 */
using System.IO.Pipes;
using System.Windows.Forms;

namespace ts_client
{
    public static class ScaleConst
    {
        /// <summary>
        /// Evaluated from Application.StartupPath when the class initializes, so it is the
        /// executable's folder with a trailing backslash.
        /// </summary>
        public static string pathTestAjuste = Application.StartupPath + "\\";
        internal static readonly int POS_S_CLOSED = 1;
        internal static readonly int POS_S_IDLE = 2;
        internal static readonly int POS_S_BUSY = 3;
        internal static readonly int FAILED = -1;
        internal static readonly int SUCCESS = 0;
        internal static readonly string TS_FAILED = "-1";
        internal static readonly string TS_SUCCESS = "0";
        internal static readonly int LONG_MENSAJE = 2048;
        internal static readonly string TS_PIPE_NAME = "tsServerNamedPipe";
        /// <summary>
        /// TS_SERVER_CONF is a relative folder ending in a backslash, so TS_SERVER_PATH +
        /// TS_SERVER_CONF forms the full configuration path.
        /// </summary>
        public static string TS_SERVER_PATH = "C:\\opt\\dalbebex\\apps\\ts\\";
        public static string TS_SERVER_CONF = "Conf\\";
        public static readonly int SCAL_WU_GRAM = 1;
        public static readonly int SCAL_WU_KILOGRAM = 2;
        public static readonly int SCAL_WU_OUNCE = 3;
        public static readonly int SCAL_WU_POUND = 4;
        public static readonly int SCAL_SN_DISABLED = 1;
        public static readonly int SCAL_SN_ENABLED = 2;
        public static readonly int SCAL_SFR_MANUAL_TARE = 1;
        public static readonly int SCAL_SFR_WEIGHTED_TARE = 2;
        /// <summary>
        /// The SFR values are distinct powers of two, so they combine as bit flags, e.g. 1 | 8 = 9
        /// for manual tare plus unit price.
        /// </summary>
        public static readonly int SCAL_SFR_PERCENT_TARE = 4;
        public static readonly int SCAL_SFR_UNITPRICE = 8;
        public static readonly int SCAL_PCM_PRICE_LABELING = 1;
        public static readonly int SCAL_PCM_SELF_SERVICE = 2;
        public static readonly int SCAL_PCM_OPERATOR = 3;
        public static readonly int SCAL_SST_DEFAULT = 1;
        public static readonly int SCAL_SST_MANUAL = 2;
        public static readonly int SCAL_SST_PERCENT = 3;
        public static readonly int SCAL_SST_WEIGHTED = 4;
        public static readonly int SCAL_STP_FIRST = 1;
        public static readonly int SCAL_STP_NONE = 2;
        public static readonly int SCL_SUE_STABLE_WEIGHT = 11;
        public static readonly int SCL_SUE_WEIGHT_UNSTABLE = 12;
        public static readonly int SCL_SUE_WEIGHT_ZERO = 13;
        public static readonly int SCL_SUE_WEIGHT_OVERWEIGHT = 14;
        public static readonly int SCL_SUE_NOT_READY = 15;
        public static readonly int SCL_SUE_WEIGHT_UNDER_ZERO = 16;
        /// <summary>
        /// The SCAL_SUE set repeats the SCL_SUE values 11 to 16 one for one, so either name
        /// compares equal.
        /// </summary>
        public static readonly int SCAL_SUE_STABLE_WEIGHT = 11;
        public static readonly int SCAL_SUE_WEIGHT_UNSTABLE = 12;
        public static readonly int SCAL_SUE_WEIGHT_ZERO = 13;
        public static readonly int SCAL_SUE_WEIGHT_OVERWEIGHT = 14;
        public static readonly int SCAL_SUE_NOT_READY = 15;
        public static readonly int SCAL_SUE_WEIGHT_UNDER_ZERO = 16;

        /// <summary>
        /// ScaleConstDalbebex.POS_ESCAL_UNDERWEIGHT continues these codes at 204.
        /// </summary>
        public static readonly int JPOS_ESCAL_OVERWEIGHT = 201;
        public static readonly int JPOS_ESCAL_UNDER_ZERO = 202;
        public static readonly int JPOS_ESCAL_SAME_WEIGHT = 203;

    }
}
