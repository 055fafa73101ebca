/*
 * Formats and rounds prices and weights as text. It uses a process-wide configuration of decimal
 * sign, thousands sign and decimal counts held in static fields. String overloads parse their
 * input with double.Parse under the current culture, then pass the number to the double overloads,
 * and return the input unchanged when it is not a number. Display formatters group thousands,
 * while the ToApplication formatters write no grouping. Setters change the result of every later
 * call from any caller.
 */
using System;

namespace ts_client
{
	public class FormatedNumbersUtil
	{
		private static char decimalSign = ',';
		private static char thousandSign= '.';

		private static int numberDecimalPrice = 2;
		private static int numberDecimalWeight = 3;


		public static void setNumberDecimalPrice(int value) 
		{ 
			numberDecimalPrice=value;
		}

		public static void setNumberDecimalWeight(int value) 
		{ 
			numberDecimalWeight=value;
		}

		public static void setDecimalSign(char value)
		{
			decimalSign = value;
		}
		
		public static char getDecimalSign()
		{
			return decimalSign;
		}

		public static void setThousandSign(char value)
		{
			thousandSign = value;
		}

		public static char getThousandSign()
		{
			return thousandSign;
		}
		
		/// <summary>
		/// Keeps as many decimals as the text shows after a single '.', so "12.50" keeps 2. Text
		/// with no '.' or with more than one, such as "1.234.5", gets 0 decimals.
		/// </summary>
		public static string getFormatedNumber(string sValue)
		{
			int digitsAfterDecimal=0;
			string[] aux = sValue.Split ('.');
			if (aux.Length == 2)
			{
				digitsAfterDecimal = aux[1].Length;
			}
			return getFormatedNumber (sValue, digitsAfterDecimal);
		}

		public static string getFormatedNumber(string sValue, int digitsAfterDecimal)
		{
			try
			{				
				// Only FormatException is caught. A null string or any other parse exception still
				// propagates to the caller.
				sValue = getFormatedNumber(double.Parse(sValue), digitsAfterDecimal);
			}
			catch (FormatException)
			{
				return sValue;
			}
			return sValue;
		}

		public static string getFormatedNumber(double dValue, int digitsAfterDecimal)
		{			
			string value = "";
			try
			{
				string auxDecimals = "";
				if (digitsAfterDecimal > 0)
				{
					auxDecimals = auxDecimals.PadLeft(digitsAfterDecimal, '0');
					// Formats with the invariant culture, then swaps the signs through a newline
					// placeholder so the two replacements cannot overwrite each other. For
					// example, 1234.5 with 3 decimals gives "1,234.500", then "1\n234.500", then
					// "1\n234,500", and finally "1.234,500" with the default signs.
					value = dValue.ToString("#,##0." + auxDecimals, System.Globalization.CultureInfo.InvariantCulture).Replace(',', '\n').Replace('.', decimalSign).Replace('\n', thousandSign);
				}
				else
				{
					// With no decimals the value is rounded to a whole number and only the group
					// separator is replaced, e.g. 1234.6 gives "1,235", then "1.235".
					value = dValue.ToString("#,##0", System.Globalization.CultureInfo.InvariantCulture).Replace(',', thousandSign);
				}
			}
			catch (FormatException)
			{
				return value;
			}
			return value;
		}

		public static string getFormatedNumberToApplication(string sValue, int digitsAfterDecimal)
		{
			try
			{
				sValue = getFormatedNumberToApplication(double.Parse(sValue), digitsAfterDecimal);
			}
			catch (FormatException)
			{
				return sValue;
			}
			return sValue;
		}

		public static string getFormatedNumberToApplication(double dValue, int digitsAfterDecimal)
		{			
			string value = "";
			try
			{
				string auxDecimals = "";
				if (digitsAfterDecimal > 0)
				{
					auxDecimals = auxDecimals.PadLeft(digitsAfterDecimal, '0');
    				// No grouping here: 1234.5 with 2 decimals gives "1234.50", then "1234,50"
    				// with the default decimal sign.
    				value = dValue.ToString("0." + auxDecimals, System.Globalization.CultureInfo.InvariantCulture).Replace('.', decimalSign);
				}
				else
				{
					// This branch uses the current culture and writes neither separator, e.g. 12.7
					// gives "13".
					value = String.Format("{0:0}",dValue);
				}
			}
			catch (FormatException)
			{
				return value;
			}

			return value;
		}

		public static string getFormatedPriceToApplication(string sValue)
		{
			try
			{
				sValue = getFormatedPriceToApplication(double.Parse(sValue));
			}
			catch (FormatException)
			{
				return sValue;
			}
			return sValue;
		}
		
		public static string getFormatedPriceToApplication(double dValue)
		{
			return getFormatedNumberToApplication(dValue, numberDecimalPrice);
		}
		
		public static string getFormatedWeightToApplication(string sValue)
		{
			try
			{
				sValue = getFormatedWeightToApplication(double.Parse(sValue));
			}
			catch (FormatException)
			{
				return sValue;
			}
			return sValue;
		}
		
		public static string getFormatedWeightToApplication(double dValue)
		{
			return getFormatedNumberToApplication(dValue, numberDecimalWeight);
		}

		public static string getFormatedPrice(string sValue)
		{
			try
			{
				sValue = getFormatedPrice(double.Parse(sValue));
			}
			catch (FormatException)
			{
				return sValue;
			}
			return sValue;
		}

		public static string getFormatedPrice(double dValue)
		{
			return getFormatedNumber(dValue, numberDecimalPrice);
		}
		
		public static string getFormatedWeight(string sValue)
		{
			try
			{
				sValue = getFormatedWeight(double.Parse(sValue));
			}
			catch (FormatException)
			{
				return sValue;
			}
			return sValue;
		}

		public static string getFormatedWeight(double dValue)
		{
			return getFormatedNumber(dValue, numberDecimalWeight);
		}

		public static double roundWeight (double value)
		{
			return roundDouble (value, numberDecimalWeight);
		}

		public static double roundPrice (double value)
		{
			return roundDouble (value, numberDecimalPrice);
		}

		public static double roundDouble (double value, int places)
		{
			if (places < 0)
			{
				throw new ArgumentOutOfRangeException();
			}
			double mult = Math.Pow(10, places);
			// Scales the value up, rounds halves away from zero, then scales it back. For example,
			// 0.125 with 2 places becomes 12.5, then 13, then 0.13, where banker's rounding would
			// have given 12.
			return Math.Round(value * mult, MidpointRounding.AwayFromZero) / mult;
		}

		/// <summary>
		/// Rounds up toward positive infinity at the given decimal place, e.g. 1.231 with 2 places
		/// gives 1.24. Unlike roundDouble, decimalPlaces is not checked.
		/// </summary>
		public static double Ceiling (double value, int decimalPlaces)
		{
			double mult = Math.Pow(10, decimalPlaces);
			return Math.Ceiling(value * mult) / mult;
		}

		/// <summary>
		/// Rounds toward negative infinity, so negative inputs move away from zero: -1.231 with 2
		/// places gives -1.24.
		/// </summary>
		public static double Floor (double value, int decimalPlaces)
		{
			double mult = Math.Pow(10, decimalPlaces);
			return Math.Floor(value * mult) / mult;
		}

		/// <summary>
		/// numZeros is the total width, not the number of zeros added: (7, 3) gives "007", and a
		/// value already that wide is returned as is.
		/// </summary>
		public static string fillLeftWithZeros (int value, int numZeros)
		{
		    // Negative widths skip padding, because PadLeft throws on a negative width.
		    if (numZeros >= 0)
		    {
		        return value.ToString().PadLeft(numZeros, '0');
		    }
		    return value.ToString();
		}

		public static bool isNumeric(string str)
		{
			try
			{
				// Commas become dots before parsing, so "1,5" is tested as "1.5". The parse itself
				// then follows the current culture.
				double.Parse(str.Replace(",", "."));				
			}
			catch (FormatException)
			{
				return false;
			}
			return true;
		}
	
		/// <summary>
		/// True only when every character is a Unicode decimal digit. Signs, separators and spaces
		/// make it false.
		/// </summary>
		public static bool isInteger(string str)
		{
			foreach (char c in str.ToCharArray())
			{
				if (!Char.IsDigit(c))
				{
					return false;
				}
			}
			return true;
		}
	}
}
