/*
 * Holds process-wide static values shared by the client: a communication object, the decimal
 * separator, a whitespace pattern and a volume number.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace ts_client
{
	internal static class Globals
	{
	
		internal static ts_comm oComm = new ts_comm();
		/// <summary>
		/// Read once when the class is first used, so later changes to the culture are not picked
		/// up.
		/// </summary>
		public static string decimalSeparator = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
		private static Regex _rgx = new Regex("\\s+");
		public static Regex rgxWhiteSpace
		{
			get { return _rgx; }
		}

		private static int volumeNumber = int.MinValue;
		public static int VolumeNumber 
		{ 
			get { return volumeNumber; }
			set { volumeNumber = value; }
		}
	}
}
