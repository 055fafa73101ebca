/*
 * Lists the command codes and their option values for routine scale work: language, printing
 * format, product and tare type, simulated weight, sale mode, tickets and lines, printer type and
 * printer configuration. It also holds error codes, barcode and printer-width codes, and text
 * markers. Most members are const, so their values are compiled into every assembly that uses
 * them, and a change here needs those assemblies rebuilt. The marker strings and
 * MULTILINE_TICKET_BREAK_NUMBER are writable statics instead.
 */
using System.Runtime.InteropServices;
using System.IO.Pipes;
using System.Security.Principal;
using System.Windows.Forms;


namespace ts_client
{
    public static class ScaleConstDalbebex
    {
        /// <summary>
        /// Command codes here are small numbers from 30 to 500, each followed by its PAR_ option
        /// values, and they do not overlap the 100001-and-up codes in ScaleConsTech.
        /// </summary>
        public const int CMD_SCALE_RESET_PRODUCT = 200;
        public const int CMD_SCALE_SET_LANGUAGE = 30;
        public const int PAR_SCALE_SET_LANGUAGE_DISPLAY = 0;
        public const int PAR_SCALE_SET_LANGUAGE_PRINTING = 1;
        public const int CMD_SCALE_SET_PRINTING_FORMAT = 40;
        public const int PAR_SCALE_SET_PRINTING_FORMAT_FRUTAS_Y_VERDURAS = 0;
        public const int PAR_SCALE_SET_PRINTING_FORMAT_HORNO = 1;
        public const int PAR_SCALE_SET_PRINTING_FORMAT_TICKET_AND_COUNTERFOIL = 2;
        public const int PAR_SCALE_SET_PRINTING_FORMAT_TICKET_WITHOUT_BARCODE = 3;
        public const int PAR_SCALE_SET_PRINTING_FORMAT_CHARCUTERIA = 4;
        public const int PAR_SCALE_SET_PRINTING_FORMAT_INITIALIZE = 5;
        public const int PAR_SCALE_SET_PRINTING_FORMAT_COUNTERFOIL = 6;
        public const int PAR_SCALE_SET_PRINTING_FORMAT_ONLY_BARCODE = 7;
        public const int PAR_SCALE_SET_PRINTING_FORMAT_TABLA_IBERICOS_LS = 8;
        /// <summary>
        /// Printing format codes jump from 8 to 11; 9 and 10 are not defined.
        /// </summary>
        public const int PAR_SCALE_SET_PRINTING_FORMAT_TICKET_AND_COUNTERFOIL_3_INCHES = 11;
        public const int PAR_SCALE_SET_PRINTING_FORMAT_LABEL_3_INCHES = 12;
        public const int PAR_SCALE_SET_PRINTING_FORMAT_COUNTERFOIL_3_INCHES = 13;
        public const int CMD_SCALE_SET_PRODUCT_TYPE = 60;
        /// <summary>
        /// Product types are short text codes rather than integers, so they are compared as
        /// strings.
        /// </summary>
        public const string PAR_SCALE_SET_PRODUCT_TYPE_WEIGHT = "W";
        public const string PAR_SCALE_SET_PRODUCT_TYPE_FIXED_WEIGHT = "FW";
        public const string PAR_SCALE_SET_PRODUCT_TYPE_UNITARY = "U";
        public const string PAR_SCALE_SET_PRODUCT_TYPE_UNITARY_FROM_WEIGHT = "UW";
        public const int PAR_SCALE_SET_TARE_TYPE_PLATE = 1;
        public const int PAR_SCALE_SET_TARE_TYPE_MANUAL = 2;
        public const int PAR_SCALE_SET_TARE_TYPE_PLU = 3;
        public const int CMD_SCALE_SET_SIMULATE_WEIGHT = 90;
        public const int CMD_SCALE_SET_SALE_MODE = 100;
        public const int PAR_SCALE_SET_SALE_MODE_NORMAL = 0;
        public const int PAR_SCALE_SET_SALE_MODE_REFUND = 1;
        public const int PAR_SCALE_SET_SALE_MODE_NOT_METROLOGIC = 2;
        public const int CMD_SET_OTHER_VALUES_PRINTING_FORMAT = 110;
        public const int CMD_SCALE_SELECT_TICKET = 120;
        public const int CMD_SCALE_GET_OTHER_DATA_LINE = 130;
        public const int CMD_SCALE_CHANGE_TICKET_STATUS = 140;
        public const int PAR_SCALE_CHANGE_TICKET_STATUS_CLOSE = 0;
        public const int PAR_SCALE_CHANGE_TICKET_STATUS_REMOVE = 1;
        public const int CMD_SCALE_CHANGE_LINE_STATUS = 150;
        public const int PAR_SCALE_CHANGE_LINE_STATUS_CANCEL = 0;
        public const int PAR_SCALE_CHANGE_LINE_STATUS_RETRIEVE = 1;
        public const int CMD_SCALE_SEND_PRODUCT = 160;
        public const int CMD_SCALE_GET_CURRENT_SCALE_WINDOW_DATA = 170;
        public const int CMD_SCALE_GENERATE_COPY_LABEL = 180;
        public const int CMD_SCALE_END_TABLE_LS = 181;
        public const int CMD_SCALE_SET_NUMERIC_SEPARATOR_SIGNS = 182;
        public const int CMD_SCALE_SET_PRINTER_TYPE = 185;
        /// <summary>
        /// PAR_SCALE_SET_PRINTER_TYPE_* and its VALUE_ variants both run 0 to 2, so a number alone
        /// does not show which set it comes from. The VALUE_ set has the same numbers as
        /// PRINTER_2_INCH, LABELER_2_INCH and LABELER_3_INCH below.
        /// </summary>
        public const int PAR_SCALE_SET_PRINTER_TYPE_LABEL = 0;
        public const int PAR_SCALE_SET_PRINTER_TYPE_TICKET = 1;
        public const int PAR_SCALE_SET_PRINTER_TYPE_COUNTERFOIL = 2;
        public const int PAR_SCALE_SET_PRINTER_TYPE_VALUE_PRINTER_2_INCHES = 0;
        public const int PAR_SCALE_SET_PRINTER_TYPE_VALUE_LABELER_2_INCHES = 1;
        public const int PAR_SCALE_SET_PRINTER_TYPE_VALUE_LABELER_3_INCHES = 2;
        public const int CMD_PRINTER_CONFIGURATION = 500;
        public const int PAR_PRINTER_CONF_ACTION_GET = 0;
        public const int PAR_PRINTER_CONF_ACTION_SET = 1;
        /// <summary>
        /// Paper type values are the strings "0" and "1", not ints.
        /// </summary>
        public const string PAR_PRINTER_CONF_VALUE_PAPER_TYPE_CONTINUOUS = "0";
        public const string PAR_PRINTER_CONF_VALUE_PAPER_TYPE_LABELS = "1";
        /// <summary>
        /// PAR_IMP_PAPER_TYPE and PAR_IMP_CONTRAST are also entries 0 and 2 of
        /// ScaleConsTech.PAR_TECH_IMP_PARAMS, so changing them changes that list.
        /// </summary>
        public const string PAR_IMP_PAPER_TYPE = "0_0_1";
        public const string PAR_IMP_CONTRAST = "0_2_1";

        /// <summary>
        /// The defaults equal PAR_SCALE_SET_PRINTING_FORMAT_FRUTAS_Y_VERDURAS (0) and
        /// PAR_SCALE_SET_PRINTING_FORMAT_TICKET_AND_COUNTERFOIL (2).
        /// </summary>
        public const int SCALE_DEFAULT_LABEL_FORMAT = 0;
        public const int SCALE_DEFAULT_TICKET_FORMAT = 2;

        /// <summary>
        /// Follows ScaleConst's JPOS_ESCAL codes 201 to 203.
        /// </summary>
        public const int POS_ESCAL_UNDERWEIGHT = 204;

        /// <summary>
        /// POS error codes run 2001 to 2017 and then 2058 to 2073, with nothing defined in between;
        /// ERR_SCALE_MODEL stands apart at 4001.
        /// </summary>
        public const int ERR_POS_JARSIGNED = 2001;
        public const int ERR_POS_CHECKSUM = 2002;
        public const int ERR_POS_TSSERVER = 2003;
        public const int ERR_POS_LAUNCHSCALEWINDOW = 2004;
        public const int ERR_POS_GENERATEIMGTICKET = 2005;
        public const int ERR_POS_GENERATEIMGLABEL = 2006;
        public const int ERR_POS_SETMANUALTARE  = 2007;
        public const int ERR_POS_SCALECOMMUNICATION  = 2008;
        public const int ERR_POS_HASH_GET  = 2009;
        public const int ERR_POS_HASH_UPDATE  = 2010;
        public const int ERR_POS_HASH_DELETE  = 2011;
        public const int ERR_POS_HASH_INCORRECT  = 2012;
        public const int ERR_POS_HASH_GETBLOCK  = 2013;
        public const int ERR_POS_HASH_TICKETCLOSED = 2014;
        public const int ERR_POS_HASH_NOTEXISTS = 2015;
        public const int ERR_POS_HASH_ALREADYEXISTS = 2016;
        public const int ERR_POS_SCALEWINDOW_NOT_VISIBLE = 2017;
        public const int ERR_POS_DLL_INVALID = 2058;
        public const int ERR_ATF_NOT_EXISTS = 2059;
        public const int ERR_ATF_DIFFERENT_MD5 = 2060;
        public const int ERR_ATF_CANNOT_WRITE = 2061;
        public const int ERR_ATF_DISK_FULL = 2062;
        public const int ERR_ATF_CANNOT_READ = 2063;
        public const int ERR_ATF_DIFFERENT_CALIBRATION_WEIGHT = 2064;
        public const int ERR_ATF_DIFFERENT_DEVICE_SATA = 2065;
        public const int ERR_COPYING_ATF_RESCUE_DISK = 2066;
        public const int ERR_GETTING_SATA_DEVICE = 2067;
        public const int ERR_ATF_CANNOT_DELETE = 2068;

        public const int ERR_COPYLABELS_INVALID_EAN = 2069;
        public const int ERR_ATF_NO_WEIGHT_CALIBRATION = 2070;
        public const int ERR_ATF_NO_DEVICE_SATA = 2071;
        public const int ERR_ATF_NO_SW_VERSION = 2072;
        public const int ERR_ATF_NO_FW_VERSION = 2073;

        public const int ERR_SCALE_MODEL = 4001;

        public const int BARCODE_128 = 0;
        public const int BARCODE_EAN13 = 1;

        /// <summary>
        /// These open-failure codes are 1, 10 and 20, values also used by unrelated constants such
        /// as BARCODE_EAN13 and LABELER_2_INCH, so a number only has meaning where this set is
        /// expected.
        /// </summary>
        public const int ERR_OPEN_COMPORT = 1;
        public const int ERR_OPEN_ADC = 10;
        public const int ERR_OPEN_PIPES = 20;

        public const int PRINTER_2_INCH = 0;
        public const int LABELER_2_INCH = 1;
        public const int LABELER_3_INCH = 2;

        /// <summary>
        /// Writable statics rather than constants: a change made at run time is seen by all later
        /// readers.
        /// </summary>
        public static string separadorOpen = "<!";
        public static string separadorClose = "!>";
        /// <summary>
        /// The markers contain two spaces before the closing --&gt;, which is part of the exact
        /// string.
        /// </summary>
        public static string separadorTicketListOpen = "<!-- line_start  -->";
        public static string separadorTicketListClose = "<!-- line_end  -->";

        public static string elementTypeSeparator = "_";

        public static int MULTILINE_TICKET_BREAK_NUMBER = 70;
    }
}
