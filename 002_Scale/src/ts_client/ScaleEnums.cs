/*
 * Groups the enums for print type, working mode, device status and display mode under one class.
 */
namespace ts_client
{
    public class ScaleEnums
    {
    
        public enum PRINT_TYPE { LABEL, RECEIPT };

        public enum WORKING_MODE { NORMAL, TEST, PRODUCTION };

        /// <summary>
        /// NOT_ACTIVE shares the value 0 with NOT_STARTED, so the two compare equal; ERROR is -1.
        /// </summary>
        public enum DeviceStatus { NOT_STARTED, ACTIVE, ERROR = -1, NOT_ACTIVE = NOT_STARTED };

        public enum DISPLAY_MODE { NORMAL_W, TEST_T, LABELP_LP, TICKETP_TP, CONF_C, CALIBRATION_A, GENERAL_GT, MANTEINANCE_MM, EMPTY_EM, SCALE_DONE_SC, LABELP_L3, NORMAL_N = NORMAL_W }
    }
}
