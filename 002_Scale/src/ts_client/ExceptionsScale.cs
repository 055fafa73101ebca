/*
 * Maps numeric scale, printer, communication and service error codes to fixed English
 * descriptions, and raises plain exceptions carrying those texts. The static two-column errors
 * array is the only data source. On the first lookup, getErrorMessage copies it once into a
 * DataTable, and every later lookup filters that table by code string. A lookup that finds
 * nothing, or that fails, yields an empty string rather than throwing. As a result,
 * getExceptionScale and checkExceptionPrice can throw an Exception whose message is empty. All
 * members are static and no instance state exists.
 */
using System;
using System.Data;


namespace ts_client
{
	/// <summary>
	/// Only static members are declared, so callers use the class name directly and no instance is
	/// ever needed.
	/// </summary>
	public class ExceptionsScale
	{
		/// <summary>
		/// Each row is {code, description}. The code is kept as text so it can be compared directly
		/// with the string key given to getErrorMessage. Matching is exact, so "0100" or " 100"
		/// finds nothing. Some descriptions repeat: 105 and 119 both read "Weight over max", and
		/// 113 and 120 both read "Tare over max". Descriptions ending in ": " are returned with
		/// that trailing colon and space. Changes made to this array after the first lookup are not
		/// seen, because the table is built only once.
		/// </summary>
		internal static string[,] errors = {
			  /* General errors */
			  {"-1","General error"} ,
			  /* Scale errors */
			  {"100","Scale timeout"} ,
			  {"101","Scale wrong mode"} ,
			  {"102","Scale in process"} ,
			  {"104","Weight not stable"} ,
			  {"105","Weight over max"} ,
			  {"106","Weight under min"} ,
			  {"107","Weight under transaction min"} ,
			  {"108","Negative Weight"} ,
			  {"109","Empty plate"} ,
			  {"110","Plate not empty"} ,
			  {"111","Weight not in zero Range"} ,
			  {"112","Tare not zero"} ,
			  {"113","Tare over max"} ,
			  {"114","Tare not set"} ,
			  {"115","Fixed Tare mode"} ,
			  {"116","Remove previous item"} ,
			  {"117","Total over max"} ,
			  {"118","Price over max"} ,
			  {"119","Weight over max"} ,
			  {"120","Tare over max"} ,
			  {"121","Sealed parameters values problem"} ,
			  {"122","Not sealed parameters values problem"} ,
			  {"123","Adjustment needed"} ,
			  {"124","General configuration error"} ,
			  {"125","Started with Weight"} ,
			  {"126","Adjustment span error"} ,
			  {"127","Fatal weighing error"} ,
			  {"128","Is sealed error"} ,
			  {"129","Setup no answer"} ,
			  {"130","Zero Price"} ,
			  {"131","Zero Quantity"} ,
			  {"132","Zero Total"} ,
			  {"133","Quantity over max length"} ,
			  {"140","Scale in freeze mode"} ,
			  {"141","Adjustement general error"} ,
			  {"142","Adjustment no answer error"} , 
			  {"150","Scale validation error"} ,
			  /* Printer errors */
			  {"201","Pipe creation error"} ,
			  {"202","Pipe connection error"} ,
			  {"203","Get scale configuration error"} ,
			  {"204","The serial device failed"} ,
			  {"205","Update scale configuration error"} ,
			  {"206","Update scale configuration on EEPROM error"} ,
			  {"207","Get printer configuration error"} ,
			  {"208","Update printer configuration error"} ,
			  {"209","Create thread error"} ,
			  {"210","Missing input parameters"} ,
			  {"211","Too many threads"} ,
			  {"220","Printer EEPROM failure"} ,
			  {"221","Illegal printer parameters"} ,
			  {"222","Printer setup general error"} ,
			  {"223","Overheating of the printer's thermical head"} ,
			  {"224","No paper"} ,
			  {"225","Printer door is opened"} ,
			  {"226","Printer image file error"} ,
			  {"227","Printer timeout"} ,
			  {"228","Previous document not removed"} ,
			  {"254","Not available for this hardware"} ,
			  {"255","The cutter is not enabled"} ,
			  /* Communication errors */
			  {"300","Parameters number error in GETSCALECONFIG"} ,
			  {"301","Parameters number error in UPDATESCALECONFIG"} ,
			  {"302","Parameters number error in UPDATESCALECONFIGFULL"} ,
			  {"303","Parameters number error in GETPRINTERCONF"} ,
			  {"304","Parameters number error in UPDATEPRINTERCONF"} ,

			  {"305","Get parameter group_id error in GETSCALECONFIG"} ,
			  {"306","Get parameter group_id error in UPDATESCALECONFIG"} ,
			  {"307","Get parameter group_id error in UPDATESCALECONFIGFULL"} ,
			  {"308","Get parameter group_id error in UPDATESCALECONFEEPROM"} ,
			  {"309","Get parameter group_id error in GETPRINTERCONF"} ,
			  {"310","Get parameter group_id error in UPDATEPRINTERCONF"} ,

			  {"311","Get parameter param_id error in GETSCALECONFIG"} ,
			  {"312","Get parameter param_id error in UPDATESCALECONFIG"} ,
			  {"313","Get parameter param_id error in UPDATESCALECONFIGFULL"} ,
			  {"314","Get parameter param_id error in GETPRINTERCONF"} ,
			  {"315","Get parameter param_id error in UPDATEPRINTERCONF"} ,

			  {"316","Get parameter size error in GETSCALECONFIG"} ,
			  {"317","Get parameter size error in UPDATESCALECONFIG"} ,
			  {"318","Get parameter size error in UPDATESCALECONFIGFULL"} ,
			  {"319","Get parameter size error in GETPRINTERCONF"} ,
			  {"320","Get parameter size error in UPDATEPRINTERCONF"} ,

			  {"321","Get parameter value error in UPDATESCALECONFIG"} ,
			  {"322","Get parameter value error in UPDATESCALECONFIGFULL"} ,
			  {"323","Get parameter value error in UPDATEPRINTERCONF"} ,

			  {"324","Wrong input parameters in UPDATESCALECONFEEPROM"} ,
			  {"325","Wrong input parameters in REFRESHSCALECONFFROMEEPROM"} ,

			  {"326","Wrong input string in UPDATEDATA"} ,
			  {"327","Wrong input string in SETMANUALTARE"} ,
			  {"328","Wrong input string in SETFIXEDPRODUCT"} ,
			  {"329","Wrong input string in FREEZESCALE"} ,
			  {"330","Wrong input string in UPDATEDISPLAYDATA"} ,
			  {"331","Wrong input string in UPDATEDISPLAYMODE" },

			  {"332","Wrong Product1 Type in UPDATEDATA"} ,
			  {"333","Wrong Product1 Type in SETFIXEDPRODUCT"} ,
			  {"334","Wrong Product1 Type in FREEZESCALE"} ,

			  {"335","Wrong Price in UPDATEDATA"} ,
			  {"336","Wrong Price in SETFIXEDPRODUCT"} ,
			  {"337","Wrong Price in FREEZESCALE"} ,

			  {"338","Tare not found in input string in UPDATEDATA"} ,
			  {"339","Wrong Tare in SETMANUALTARE"} ,
			  {"340","Wrong Tare in SETFIXEDPRODUCT"} ,
			  {"341","Tare not found in input string in FREEZESCALE"} ,

			  {"342","Wrong Quantity in UPDATEDATA"} ,
			  {"343","Wrong Quantity in SETFIXEDPRODUCT"} ,
			  {"344","Wrong Quantity in FREEZESCALE"} ,

			  {"345","Wrong hundred grams indicator in UPDATEDATA"} ,
			  {"346","Wrong hundred grams indicator in SETFIXEDPRODUCT"} ,
			  {"347","Wrong hundred grams indicator in FREEZESCALE"} ,

			  {"348","Wrong display mode in UPDATEDATA"} ,
			  {"349","Wrong display mode in SETFIXEDPRODUCT"} ,
			  {"350","Wrong display mode in PROCESSTRANSACTION"} ,
			  {"351","Wrong display mode in UPDATEDISPLAYDATA"} ,
			  {"352","Wrong display mode in UPDATEDISPLAYMODE" },

			  {"353","Wrong display parameters in UPDATEDATA"} ,
			  {"354","Wrong display parameters in SETFIXEDPRODUCT"} ,
			  {"355","Wrong display parameters in FREEZESCALE"} ,
			  {"356","Wrong display parameters in UPDATEDISPLAYDATA"} ,
			  {"357","Wrong ticket/label mode in FREEZESCALE"} , 
			  {"358","No memory allocated for response in GETSCALEDATA"} ,
			  {"359","No memory allocated for response in GETGENERALSCALEDATA"} ,
			  {"360","No memory allocated for response in GETPRINTERGENERALDATA" },

			  {"361","No memory allocated for response in ADVANCESTEPPERMOTOR" },

			  {"362","Wrong save indicator in UPDATEPRINTERCONF" },

			  {"363","Wrong number of steps to advance in ADVANCESTEPPERMOTOR" },

			  {"364","Wrong Tare value in FREEZESCALE" }, 
			  {"365","Wrong Tare in UPDATEDATA" }, 

			  /* Communication with the serial device errors */
			  { "1000", "Scale communication: Badly formatted messages" }, 
			  { "1001", "Scale communication: Pipe creation error" }, 
			  { "1002", "Scale communication: Pipe connection error" }, 
			  { "1003", "Scale communication: Pipe response error"}, 
			  { "1004", "Scale communication: Pipe unknown response"}, 
			  { "1005", "Scale communication: Pipe write error"}, 
			  { "1006", "Scale communication: Pipe read error"}, 
			  { "1007", "Unexpected response from communication device"}, 
	

			  /* TS_Server errors (Windows Service errors) */
			  {Convert.ToString(2002),"DALBEBEX OPEN NET FILE checksum is not correct" },
			  {"2018","Error opening labeler: "},
			  {"2019","Device labeler version mismatch"},
			  {"2020","Labeler: error getting current display mode"},
			  {"2021","Communication error getting labeler configuration"},
			  {"2022","Communication error updating labeler configuration"} ,
			  {"2023","Exception: TS_Server not launched correctly (printer board doesn't answer)"} ,
			  {"2024","Error opening printer: "} ,
			  {"2025","Device printer version mismatch"} ,
			  {"2026","Printer: error getting current display mode"} ,
			  {"2027","Communication error getting printer configuration"} ,
			  {"2028","Communication error updating printer configuration"} ,
			  {"2029","TS_Server not launched correctly (Weight board doesn't answer)"} ,
			  {"2030","Communication error scale open"} ,
			  {"2031","Scale open error: "} ,
			  {"2032","Close communication"} ,
			  {"2033","doPriceCalculating error: "} ,
			  {"2034","sc_setFixedTare error: "} ,
			  {"2035","sc_removeTare error: "} ,
			  {"2036","setPriceCalculationMode error: "} ,
			  {"2037","setSpecialTare Exception getting scale data: "} ,
			  {"2038","setSpecialTare Scale data is null"} ,
			  {"2039","setSpecialTare error SCAL_SST_DEFAULT: "} ,
			  {"2040","setSpecialTare error SCAL_SST_WEIGHTED (setWeightAsTare): "} ,
			  {"2041","sc_zero error : "} ,
			  {"2042","Device version mismatch: "} ,
			  {"2043","Stop ScaleWindow"} ,
			  {"2044","Error cleaning IdTicket: "} ,
			  {"2045","removeTicketLine: "} ,
			  {"2046","retrieveTicketLine: "} ,
			  {"2047","reloadGeneralScaleData: "} ,
			  {"2048","mrFiles_checksum: "} ,
			  {"2049","setChecksumValue: "} ,
			  {"2050","getDriverVersion: "} ,
			  {"2051","Error generating Label. Exist another generation in proccess"} ,
			  {"2052","Error generating Counterfoil. Exist another generation in proccess"} ,
			  {"2053","Error generating Ticket. Exist another generation in proccess"} ,
			  {"2054","launchTS_server Error: "} ,
			  {"2055","stopTS_server Error: "} ,
			  {"2056","Exception: TS_Server not launched correctly (labeler board doesn't answer)"} ,
			  {"2057","Incorrect Product1 Type"} ,
			  {Convert.ToString(2058),"DalbebexPosForNet hash is not correct" },
			  {Convert.ToString(2059),"Audit Trail File not exists" },
			  {Convert.ToString(2060),"MD5 Audit Trail File is different" },
			  {Convert.ToString(2061),"Audit Trail File cannot write" },
			  {Convert.ToString(2062),"Audit Trail File cannot write. Disk is full." },
			  {Convert.ToString(2063),"Audit Trail File cannot read" },
			  {Convert.ToString(2064),"Calibration Weight is different from previous" },
			  {Convert.ToString(2065),"Device SATA is different from previous" },
			  {Convert.ToString(2066),"Error copying ATF into rescue disk" },
			  {Convert.ToString(2067),"Error getting JPOS SATA device" },
			  {Convert.ToString(2068),"Cannot delete ATF" },
			  {Convert.ToString(2069),"Invalid EAN" },
			  {Convert.ToString(2070),"No Weight calibration in ATF"},
			  {Convert.ToString(2071),"No device sata in ATF"},
			  {Convert.ToString(2072),"No SW version in ATF"},
			  {Convert.ToString(2073),"No FW version in ATF"},
			  
			  /* DS errors (Windows Application errors) */
			  {"3001","Unhandled exception from Device Service"},
			  {"3002","Directory not Exist: "},
			  /* FW update errors */
			  {"4001","Scale model is not CS1200"},
		} ;
		/// <summary>
		/// Lookup table built on demand. Null means it has not been built yet, and getErrorMessage
		/// checks this on every call.
		/// </summary>
		private static DataTable dtErrors = null;
		/// <summary>
		/// Builds a new two-column DataTable and copies every row of errors into it in array order,
		/// replacing whatever table was held before.
		/// </summary>
		private static void SetDtErrors  ()
		{
			dtErrors = new DataTable();
			dtErrors.Columns.Add("ErrorCode", typeof(string));
			dtErrors.Columns.Add("Description", typeof(string));

			// errors.Length counts every cell of the rectangular array, so halving it gives the
			// number of rows. For example, 10 rows hold 20 cells and the loop runs 10 times.
			for (int i = 0; i < errors.Length/2; i++)
			{
				DataRow dr = dtErrors.NewRow();
				dr["ErrorCode"] = errors[i,0];
				dr["Description"] = errors[i,1];
				dtErrors.Rows.Add(dr);
			}
		}
		
		/// <summary>
		/// Overload for numeric codes. It only converts the number to text, so matching follows the
		/// string overload.
		/// </summary>
		public static string getErrorMessage (int errorCode)
		{
			// The number becomes its decimal text, e.g. 118 becomes "118", the same form as the
			// keys in errors.
			return getErrorMessage(Convert.ToString(errorCode));
		}
		
		public static string getErrorMessage (string errorCode)
		{
			// Result returned when the code is unknown or when building or filtering the table
			// throws.
			string s = "";
			try
			{
				// The first call builds the table and later calls reuse it, so the table reflects
				// errors as it stood at that moment.
				if (dtErrors == null)
				{
					SetDtErrors();
				}
				if (dtErrors != null)
				{
					// Single quotes are doubled so the code stays inside the quoted literal of the
					// DataTable filter expression instead of ending it early. A null code becomes
					// an empty string, which matches no row.
					DataRow[] rows = dtErrors.Select("ErrorCode='" + (errorCode ?? "").Replace("'", "''") + "'");
					// If more than one row matched, only the first in table order is returned.
					if (rows.Length > 0)
						return Convert.ToString(rows[0]["Description"]);
				}
			}
			catch (Exception e)
			{
				// Any failure while building or filtering the table is logged and swallowed, and
				// the method then falls through to the empty string.
				SimpleLogger.Logger.Error("Error geterror(string): " + e.Message + e.StackTrace);
			}
			// Reached for unknown codes and after a logged failure alike, so callers cannot tell
			// these two cases apart.
			return s;
		}

		/// <summary>
		/// Always throws. The exception carries the description for errorCode, or an empty message
		/// when the code is not in the table.
		/// </summary>
		public static void getExceptionScale (string errorCode)
		{
			throw new Exception (getErrorMessage(errorCode));
		}
		
		/// <summary>
		/// Rejects a price whose default string form is longer than seven characters, counting the
		/// sign and decimal separator. For example, 1234.56 gives "1234.56" (7 characters,
		/// accepted), while 12345.67 gives 8 characters and throws with the description of code
		/// 118.
		/// </summary>
		public static void checkExceptionPrice (double dPrice)
		{
			if (dPrice.ToString().Length > 7)
			{
				throw new Exception (getErrorMessage("118"));	//price_error = '118';
			}
		}
	}
}
