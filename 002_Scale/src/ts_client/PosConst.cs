/*
 * Declares integer codes for device states, results and errors, and for option, power and
 * firmware-update values. They are static readonly fields on a class whose constructor does
 * nothing.
 */
namespace ts_client
{
	internal class PosConst
	{
		/// <summary>
		/// Every field is static, so an instance carries no data of its own.
		/// </summary>
		public PosConst()
		{
		}
		
		/// <summary>
		/// Device state codes run from 1 to 4.
		/// </summary>
		public static readonly int POS_S_CLOSED = 1;
		public static readonly int POS_S_IDLE = 2;
		public static readonly int POS_S_BUSY = 3;
		public static readonly int POS_S_ERROR = 4;
		
		/// <summary>
		/// Base for the derived error codes: POS_E_CLOSED through POS_E_DEPRECATED become 101 to
		/// 115, and POS_ESTATS_ERROR through POS_ESTATS_DEPENDENCY become 280 to 282. Static
		/// initializers run in textual order, so this field must stay above the fields that add to
		/// it, or they would read 0.
		/// </summary>
		public static readonly int POSERR = 100;
		public static readonly int POSERREXT = 200;
		public static readonly int POS_SUCCESS = 0;
		/// <summary>
		/// Because these fields are static readonly rather than const, they cannot be used as
		/// switch case labels or attribute arguments.
		/// </summary>
		public static readonly int POS_E_CLOSED = POSERR + 1;
		public static readonly int POS_E_CLAIMED = POSERR + 2;
		public static readonly int POS_E_NOTCLAIMED = POSERR + 3;
		public static readonly int POS_E_NOSERVICE = POSERR + 4;
		public static readonly int POS_E_DISABLED = POSERR + 5;
		public static readonly int POS_E_ILLEGAL = POSERR + 6;
		public static readonly int POS_E_NOHARDWARE = POSERR + 7;
		public static readonly int POS_E_OFFLINE = POSERR + 8;
		public static readonly int POS_E_NOEXIST = POSERR + 9;
		public static readonly int POS_E_EXISTS = POSERR + 10;
		public static readonly int POS_E_FAILURE = POSERR + 11;
		public static readonly int POS_E_TIMEOUT = POSERR + 12;
		public static readonly int POS_E_BUSY = POSERR + 13;
		public static readonly int POS_E_EXTENDED = POSERR + 14;
		public static readonly int POS_E_DEPRECATED = POSERR + 15;
		
		public static readonly int POS_ESTATS_ERROR = 180 + POSERR;
		public static readonly int POS_EFIRMWARE_BAD_FILE = 181 + POSERR;
		public static readonly int POS_ESTATS_DEPENDENCY = 182 + POSERR;
		
		public static readonly int POS_BC_NONE = 0;
		public static readonly int POS_BC_NIBBLE = 1;
		public static readonly int POS_BC_DECIMAL = 2;
		
		public static readonly int POS_CH_INTERNAL = 1;
		public static readonly int POS_CH_EXTERNAL = 2;
		public static readonly int POS_CH_INTERACTIVE = 3;
		
		public static readonly int POS_PR_NONE = 0;
		public static readonly int POS_PR_STANDARD = 1;
		public static readonly int POS_PR_ADVANCED = 2;
		
		public static readonly int POS_PN_DISABLED = 0;
		public static readonly int POS_PN_ENABLED = 1;

		/// <summary>
		/// Power state values run from 2000 to 2004. The POS_SUE_POWER_* fields below reuse 2001 to
		/// 2004, so the two groups compare equal value for value.
		/// </summary>
		public static readonly int POS_PS_UNKNOWN = 2000;
		public static readonly int POS_PS_ONLINE = 2001;
		public static readonly int POS_PS_OFF = 2002;
		public static readonly int POS_PS_OFFLINE = 2003;
		public static readonly int POS_PS_OFF_OFFLINE = 2004;

		public static readonly int POS_CFV_FIRMWARE_OLDER = 1;
		public static readonly int POS_CFV_FIRMWARE_SAME = 2;
		public static readonly int POS_CFV_FIRMWARE_NEWER = 3;
		public static readonly int POS_CFV_FIRMWARE_DIFFERENT = 4;
		public static readonly int POS_CFV_FIRMWARE_UNKNOWN = 5;

		public static readonly int POS_EL_OUTPUT = 1;
		public static readonly int POS_EL_INPUT = 2;
		public static readonly int POS_EL_INPUT_DATA = 3;
		
		public static readonly int POS_ER_RETRY = 11;
		public static readonly int POS_ER_CLEAR = 12;
		public static readonly int POS_ER_CONTINUEINPUT = 13;
		
		public static readonly int POS_SUE_POWER_ONLINE = 2001;
		public static readonly int POS_SUE_POWER_OFF = 2002;
		public static readonly int POS_SUE_POWER_OFFLINE = 2003;
		public static readonly int POS_SUE_POWER_OFF_OFFLINE = 2004;

		/// <summary>
		/// Firmware update progress is 2100, and the completion and failure outcomes run from 2200
		/// to 2205.
		/// </summary>
		public static readonly int POS_SUE_UF_PROGRESS = 2100;
		public static readonly int POS_SUE_UF_COMPLETE = 2200;
		public static readonly int POS_SUE_UF_FAILED_DEV_OK = 2201;
		public static readonly int POS_SUE_UF_FAILED_DEV_UNRECOVERABLE = 2202;
		public static readonly int POS_SUE_UF_FAILED_DEV_NEEDS_FIRMWARE = 2203;
		public static readonly int POS_SUE_UF_FAILED_DEV_UNKNOWN = 2204;
		public static readonly int POS_SUE_UF_COMPLETE_DEV_NOT_RESTORED = 2205;

		public static readonly int POS_FOREVER = -1;
	}
}
