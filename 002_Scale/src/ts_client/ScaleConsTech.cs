/*
 * Collects the command codes, parameter key strings, value limits and lookup tables for technical
 * setup of the scale's weighing part and its printer. No member runs logic, so everything here is
 * read by other code. Command codes are integers from 100001 to 100011, and most keys are three
 * numbers joined by underscores. The MIN/MAX pairs and valid-value arrays give the allowed values
 * for those parameters. Two printer keys in the technical printer list come from
 * ScaleConstDalbebex, and the string array and the enum at the end line up entry for entry.
 */
namespace ts_client
{
    public static class ScaleConsTech
    {
        /// <summary>
        /// Command codes here start at 100001 and rise by one, continuing through
        /// CMD_TECH_IMP_PARAMS at 100011. They stay well apart from the codes of 30 to 500 in
        /// ScaleConstDalbebex, so a new command needs a code not already used in either class.
        /// </summary>
        internal const int CMD_SCALE_CHANGE_DISPLAY_MODE = 100001;
        internal const int CMD_SCALE_CONFIGURATION = 100002;
        /// <summary>
        /// Four action codes, 0 to 3, declared with the configuration command and sharing its
        /// prefix.
        /// </summary>
        internal const int PAR_SCALE_CONF_ACTION_GET = 0;
        internal const int PAR_SCALE_CONF_ACTION_GET_FROM_EPROM = 1;
        internal const int PAR_SCALE_CONF_ACTION_SET = 2;
        internal const int PAR_SCALE_CONF_ACTION_SET_AND_SAVE = 3;

        
        internal const int CMD_SCALE_REFRESH_FROM_EEPROM = 100003;
        internal const int CMD_SCALE_ZERO_ADJUSTMENT = 100004;
        internal const int CMD_SCALE_WEIGHT_ADJUSTMENT = 100005;
        internal const int CMD_SCALE_EXIT_ADJUSTMENT = 100006;
        internal const int CMD_SCALE_FINISH_ADJUSTMENT = 100007;

        
        internal const int CMD_SCALE_RESET_SCALE = 100008;
        internal const int CMD_DEVICE_GET_VERSION = 100009;
        internal const int CMD_SCALE_DRIVER_VERSION = 100010;

        
        // Impresora
        internal const string PAR_IMP_ADVANCE_MODE = "0_1_1";
        internal const string PAR_IMP_DISTANCE_FROM_EXIT = "0_3_2";
        internal const string PAR_IMP_DISTANCE_BEFORE_PRINT = "0_4_2";
        internal const string PAR_IMP_DIGITAL_POT_VALUE_PP = "0_5_1";
        internal const string PAR_IMP_DIGITAL_POT_VALUE_LB = "0_7_1";
        internal const string PAR_IMP_NO_PAPER_BOUND = "0_8_2";
        internal const string PAR_IMP_LABEL_BOUND = "0_9_2";                        
        internal const string PAR_IMP_OPTO_HEAD_ENABLED = "0_10_1";
        internal const string PAR_IMP_MOTOR_SPEED = "0_15_2";
        internal const string PAR_IMP_PRINTER_WIDTH = "0_16_2";
        internal const string PAR_IMP_DISTANCE_OPTO_THERMAL_HEAD = "0_17_2";
        internal const string PAR_IMP_PAPER_REWINDER = "0_18_1";

        //Peso
        internal const string PAR_WEIGHT_SEALED_IND_KEY = "sealed_ind";
        /// <summary>
        /// A key is unique only within its group. PAR_WEIGHT_UNIT has the same string as
        /// PAR_IMP_ADVANCE_MODE, PAR_WEIGHT_RANGE_NUM the same as
        /// ScaleConstDalbebex.PAR_IMP_CONTRAST, and PAR_WEIGHT_IS_OIML the same as
        /// PAR_IMP_DIGITAL_POT_VALUE_PP. A key alone therefore does not tell whether a weight or a
        /// printer parameter is meant.
        /// </summary>
        internal const string PAR_WEIGHT_UNIT = "0_1_1";
        internal const string PAR_WEIGHT_RANGE_NUM = "0_2_1";
        internal const string PAR_WEIGHT_STEP_RANGE1 = "0_3_1";
        internal const string PAR_WEIGHT_STEP_RANGE2 = "0_4_1";
        internal const string PAR_WEIGHT_IS_OIML = "0_5_1";
        internal const string PAR_WEIGHT_PRICE_DECIMAL_SEPARATOR = "0_11_1";
        internal const string PAR_WEIGHT_MIN_WEIGHT_SALE_MODE = "0_13_1";
        internal const string PAR_WEIGHT_RANGEMAX1 = "0_14_4";
        internal const string PAR_WEIGHT_RANGEMAX2 = "0_16_4";
        internal const string PAR_WEIGHT_CALIBRATION_WEIGHT = "0_17_4";
        internal const string PAR_WEIGHT_ALLOW_SALE_MODE = "0_22_1";
        internal const string PAR_WEIGHT_CALIBRATION_LATITUDE = "0_23_1";
        internal const string PAR_WEIGHT_CALIBRATION_ATITUDE = "0_24_2";
        internal const string PAR_WEIGHT_DESTINATION_LATITUDE = "0_25_1";
        internal const string PAR_WEIGHT_DESTINATION_ALTITUDE = "0_26_2";
        internal const string PAR_WEIGHT_CELL_TYPE = "0_27_1";
        internal const string PAR_WEIGHT_CURRENCY = "0_28_2";
        internal const string PAR_WEIGHT_TOTAL_ROUND = "0_29_1";   
        /// <summary>
        /// The key 0_40_1 also appears inside TYPE_PARAMS_DESKTOP with value 1 and inside
        /// TYPE_PARAMS_HANGING with value 2, the same numbers as
        /// PAR_WEIGHT_CONF_VALUE_SCALE_TYPE_DESKTOP and _HANGING. Those two presets are
        /// space-separated key=value pairs that also differ for keys 0_33_1, 0_34_1 and 0_42_1.
        /// </summary>
        internal const string PAR_WEIGHT_SCALE_TYPE = "0_40_1";
        internal const string PAR_WEIGHT_WIND_PROTECT_FLAG = "1_6_1";
        internal const string PAR_WEIGHT_WIND_LIMIT = "1_10_4";
        internal const string PAR_WEIGHT_CLEAR_AFTER_TRANSACTION = "1_14_1";
        internal const string PAR_WEIGHT_MD5_ATF = "1_18_4";
        internal const string PAR_WEIGHT_CALIBRATION_DATE_ATF = "1_19_4";
        internal const string PAR_WEIGHT_CURRENCY_DIGITS = "1_20_1";

        //para escalas de sobremesa
        internal const string TYPE_PARAMS_DESKTOP = " 0_33_1=4 0_34_1=6 0_35_1=2 0_36_1=2 0_37_1=2 0_38_1=2 0_39_1=1 0_40_1=1 0_41_1=10 0_42_1=4 0_43_1=1 ";
        //para escalas de colgar
        internal const string TYPE_PARAMS_HANGING = " 0_33_1=5 0_34_1=7 0_35_1=2 0_36_1=2 0_37_1=2 0_38_1=2 0_39_1=1 0_40_1=2 0_41_1=10 0_42_1=5 0_43_1=1";

        public const int PAR_PRINTER_CONF_VALUE_ADVANCE_MODE_WITHOUT_BACKWARD_MOTION = 0;
        public const int PAR_PRINTER_CONF_VALUE_ADVANCE_MODE_WITH_BACKWARD_MOTION = 1;

        /// <summary>
        /// Each MIN_VALUE/MAX_VALUE pair below gives the lower and upper limit for one parameter;
        /// the constants only state the limits and do no checking themselves.
        /// </summary>
        public const int PAR_PRINTER_CONF_VALUE_CONTRAST_MIN_VALUE = 0;
        public const int PAR_PRINTER_CONF_VALUE_CONTRAST_MAX_VALUE = 9;

        public const int PAR_PRINTER_CONF_VALUE_OUTPUT_DISTANCE_MIN_VALUE = 0;
        public const int PAR_PRINTER_CONF_VALUE_OUTPUT_DISTANCE_MAX_VALUE = 200;

        public const int PAR_PRINTER_CONF_VALUE_DISTANCE_BEFORE_PRINTING_MIN_VALUE = 0;
        public const int PAR_PRINTER_CONF_VALUE_DISTANCE_BEFORE_PRINTING_MAX_VALUE = 200;

        /// <summary>
        /// The potentiometer range starts at 1, while every other printer lower limit in this class
        /// is 0.
        /// </summary>
        public const int PAR_PRINTER_CONF_VALUE_POTENTIOMETER_MIN_VALUE = 1;
        public const int PAR_PRINTER_CONF_VALUE_POTENTIOMETER_MAX_VALUE = 127;
        
        public const int PAR_PRINTER_CONF_VALUE_OPTO_THERMALHEAD_DISTANCE_MIN_VALUE = 0;
        public const int PAR_PRINTER_CONF_VALUE_OPTO_THERMALHEAD_DISTANCE_MAX_VALUE = 600;

        public const int PAR_PRINTER_CONF_VALUE_BASE_PAPER_PICKER_OFF = 0;
        public const int PAR_PRINTER_CONF_VALUE_BASE_PAPER_PICKER_ON = 1;

        public const int PAR_WEIGHT_CONF_VALUE_OFF = 0;
        public const int PAR_WEIGHT_CONF_VALUE_ON = 1;

        public const int PAR_WEIGHT_CONF_VALUE_WIND_LIMIT_MIN_VALUE = 0;
        public const int PAR_WEIGHT_CONF_VALUE_WIND_LIMIT_MAX_VALUE = 50;

        public const int PAR_WEIGHT_CONF_VALUE_PRICE_DECIMAL_POINT_MIN_VALUE = 0;
        public const int PAR_WEIGHT_CONF_VALUE_PRICE_DECIMAL_POINT_MAX_VALUE = 3;

        public const int PAR_WEIGHT_CONF_VALUE_CURRENCY_EURO = 0;
        public const int PAR_WEIGHT_CONF_VALUE_CURRENCY_DOLLAR = 1;        

        public const int PAR_WEIGHT_CONF_VALUE_DESTINATION_LATITUDE_MIN_VALUE = 0;
        public const int PAR_WEIGHT_CONF_VALUE_DESTINATION_LATITUDE_MAX_VALUE = 90;

        public const int PAR_WEIGHT_CONF_VALUE_DESTINATION_ALTITUDE_MIN_VALUE = 0;
        public const int PAR_WEIGHT_CONF_VALUE_DESTINATION_ALTITUDE_MAX_VALUE = 9999;
        
        public const int PAR_WEIGHT_CONF_VALUE_UNIT_KG = 0;
        
        public const int PAR_WEIGHT_CONF_VALUE_CALIBRATION_LATITUDE_MIN_VALUE = 0;
        public const int PAR_WEIGHT_CONF_VALUE_CALIBRATION_LATITUDE_MAX_VALUE = 90;

        public const int PAR_WEIGHT_CONF_VALUE_CALIBRATION_ALTITUDE_MIN_VALUE = 0;
        public const int PAR_WEIGHT_CONF_VALUE_CALIBRATION_ALTITUDE_MAX_VALUE = 99999;

        public const int PAR_WEIGHT_CONF_VALUE_CELL_TYPE_MULTI_INTERVAL = 0;
        public const int PAR_WEIGHT_CONF_VALUE_CELL_TYPE_MULTI_RANGE = 1;

        public const int PAR_WEIGHT_CONF_VALUE_SCALE_TYPE_DESKTOP = 1;
        public const int PAR_WEIGHT_CONF_VALUE_SCALE_TYPE_HANGING = 2;

        public const int PAR_WEIGHT_CONF_VALUE_CALIBRATION_WEIGHT_MIN_VALUE = 0;
        public const int PAR_WEIGHT_CONF_VALUE_CALIBRATION_WEIGHT_MAX_VALUE = 1500000;

        /// <summary>
        /// Continues the command sequence after CMD_SCALE_DRIVER_VERSION (100010), but unlike those
        /// codes it is public.
        /// </summary>
        public const int CMD_TECH_IMP_PARAMS = 100011;

        /// <summary>
        /// These three parameters take their allowed values from explicit lists instead of MIN/MAX
        /// pairs.
        /// </summary>
        public static readonly int[] PAR_WEIGHT_CONF_MIN_WEIGHT_FOR_SALE_MODE_VALID_VALUES = { 0, 1, 2 };

        public static readonly int[] PAR_WEIGHT_CONF_ALLOW_SALE_MODE_VALID_VALUES = { 1, 2, 3 };

        /// <summary>
        /// Neither a continuous range nor a sorted one: 3, 4 and 6 to 9 lie between listed values
        /// yet are absent.
        /// </summary>
        public static readonly int[] PAR_WEIGHT_CONF_TOTAL_ROUND_VALID_VALUES = { 1, 10, 100, 2, 20, 5, 50 };

        /// <summary>
        /// Each of the 21 rows has six values. Rows starting with 1 repeat their second value in
        /// the third and their fourth in the fifth. Rows starting with 2 have a larger third than
        /// second and a larger fifth than fourth. In every row the sixth value equals the fifth
        /// times 2000 divided by 3, e.g. 30 × 2000 / 3 = 20000 and 6 × 2000 / 3 = 4000.
        /// </summary>
        public static readonly int[,] weightRanges = { { 1, 2, 2, 6, 6, 4000 },
                                                       { 1, 5, 5, 15, 15, 10000 },
                                                       { 1, 10, 10, 30, 30, 20000 },
                                                       { 2, 1, 2, 3, 6, 4000 },
                                                       { 2, 2, 5, 6, 15, 10000 },
                                                       { 2, 5, 10, 15, 30, 20000 },
                                                       { 1, 5, 5, 30, 30, 20000 },
                                                       { 1, 2, 2, 12, 12, 8000 },
                                                       { 1, 1, 1, 3, 3, 2000 },
                                                       { 1, 5, 5, 12, 12, 8000 },
                                                       { 1, 20, 20, 60, 60, 40000 },
                                                       { 1, 50, 50, 150, 150, 100000 },
                                                       { 1, 100, 100, 300, 300, 200000 },
                                                       { 1, 200, 200, 600, 600, 400000 },
                                                       { 1, 500, 500, 1500, 1500, 1000000 },
                                                       { 1, 10, 10, 33, 33, 22000 },
                                                       { 2, 10, 20, 30, 60, 40000},
                                                       { 2, 20, 50, 60, 150, 100000 },
                                                       { 2, 50, 100, 150, 300, 200000 },
                                                       { 2, 100, 200, 300, 600, 400000 },
                                                       { 1, 1000, 1000, 3000, 3000, 2000000 }
                                                     }; 
        
        // Para guardar los parámetros técnicos de la impresora.
        public static readonly string[] PAR_TECH_IMP_PARAMS = { ScaleConstDalbebex.PAR_IMP_PAPER_TYPE,
                                                                PAR_IMP_ADVANCE_MODE,
                                                                ScaleConstDalbebex.PAR_IMP_CONTRAST, 
                                                                PAR_IMP_DISTANCE_FROM_EXIT, 
                                                                PAR_IMP_DISTANCE_BEFORE_PRINT,
                                                                PAR_IMP_DIGITAL_POT_VALUE_PP,
                                                                PAR_IMP_DIGITAL_POT_VALUE_LB,
                                                                PAR_IMP_NO_PAPER_BOUND,
                                                                PAR_IMP_LABEL_BOUND,
                                                                PAR_IMP_MOTOR_SPEED, 
                                                                PAR_IMP_PRINTER_WIDTH,
                                                                PAR_IMP_DISTANCE_OPTO_THERMAL_HEAD,
                                                                PAR_IMP_PAPER_REWINDER,
                                                                PAR_IMP_OPTO_HEAD_ENABLED
                                                              };
        /// <summary>
        /// Each member's value is the index of the matching key in PAR_TECH_IMP_PARAMS, since both
        /// hold 14 entries in the same order; e.g. (int)CONTRAST is 2 and PAR_TECH_IMP_PARAMS[2] is
        /// ScaleConstDalbebex.PAR_IMP_CONTRAST. The order is not that of the key numbers, and
        /// inserting or moving an entry in one requires the same change in the other.
        /// </summary>
        public enum TECH_IMP_PARAMS { PAPER_TYPE, ADVANCE_MODE, CONTRAST, DISTANCE_FROM_EXIT, DISTANCE_BEFORE_PRINT, DIGITAL_POT_VALUE_PP, DIGITAL_POT_VALUE_LB, NO_PAPER_BOUND, LABEL_BOUND, MOTOR_SPEED, PRINTER_WIDTH, DISTANCE_OPTO_THERMAL_HEAD, PAPER_REWINDER, OPTO_HEAD_ENABLE };            
}
}
