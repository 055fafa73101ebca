/*
 * Holds one product's name, unit price, type, weight and tare. The values come either from
 * defaults or are parsed and checked from a five-element object array. The parsing constructor
 * logs each accepted field at trace level and turns any failure into one generic exception.
 */
using System;

namespace ts_client
{
	public class Product
	{
		private string type="W";
		private string name;
		private long unitPrice;
		private int weight;
		private int tare;

		public string Name { set { name=value; } get { return name; } }
		public long UnitPrice { set { unitPrice=value; } get { return unitPrice; } }
		public string Type { set { type=value; } get { return type; } }
		public int Weight { set { weight=value; } get { return weight; } }
		public int Tare { set { tare=value; } get { return tare; } }

		~Product()
		{
		}

		public Product()
		{
			name = "";
			unitPrice = 0;
			type = "W";
			weight = 0;
			tare = 0;
		}

		/// <summary>
		/// param must be an object[] with at least five items, in this order: name, unit price,
		/// type, weight, tare.
		/// </summary>
		public Product(object param)
		{
			try
			{
				name = ((object[])param)[0].ToString();
				if (((object[])param)[1] != null)
				{
					// TryParse uses the current culture with group separators and a leading sign
					// allowed, so "1,250" reads as 1250 where ',' groups thousands. Unparsable
					// text leaves 0 and passes without error, and only negative results are
					// rejected.
					Int64.TryParse(((object[])param)[1].ToString(), System.Globalization.NumberStyles.AllowThousands  | System.Globalization.NumberStyles.AllowLeadingSign, null, out unitPrice);
					if (unitPrice < 0) 
					{
						SimpleLogger.Logger.Error("Valor Precio menor que 0 --> " + unitPrice);
						throw new Exception("Invalid parameter to CMD_SCALE_SEND_PRODUCT");
					}
				}
				else
				{
					unitPrice = 0;
				}
				type = ((object[])param)[2].ToString();
				// Only W, FW, U or UW pass, in any letter case. The text is stored as given, so
				// "fw" stays lowercase.
				if (!string.Equals(type,"W",StringComparison.OrdinalIgnoreCase) && !string.Equals(type,"FW",StringComparison.OrdinalIgnoreCase) && !string.Equals(type,"U",StringComparison.OrdinalIgnoreCase) && !string.Equals(type,"UW",StringComparison.OrdinalIgnoreCase) )
				{
					SimpleLogger.Logger.Error("Valor Tipo producto incorrecto --> " + type);
					throw new Exception("Invalid parameter to CMD_SCALE_SEND_PRODUCT");
				}
				if (((object[])param)[3] != null)
				{
					// Weight follows the same rules as the price: a null entry becomes 0,
					// unparsable text becomes 0, and a negative value throws.
					Int32.TryParse(((object[])param)[3].ToString(), System.Globalization.NumberStyles.AllowThousands | System.Globalization.NumberStyles.AllowLeadingSign, null, out weight);
					if (weight < 0) 
					{
						SimpleLogger.Logger.Error("Valor Peso menor que 0 --> " + weight);
						throw new Exception("Invalid parameter to CMD_SCALE_SEND_PRODUCT");
					}
				}
				else
				{
					weight = 0;
				}
				if (((object[])param)[4] != null)
				{
					Int32.TryParse(((object[])param)[4].ToString(), System.Globalization.NumberStyles.AllowThousands | System.Globalization.NumberStyles.AllowLeadingSign, null, out tare);
					if (tare < 0)
					{
						SimpleLogger.Logger.Error("Valor Tara menor que 0 --> " + tare);
						throw new Exception("Invalid parameter to CMD_SCALE_SEND_PRODUCT");
					}
				}
				else
				{
					tare = 0;
				}
				SimpleLogger.Logger.Trace(" ------ Datos Producto ------ "); 
				SimpleLogger.Logger.Trace("Nombre: " + name);
				SimpleLogger.Logger.Trace("Precio: " + unitPrice);
				SimpleLogger.Logger.Trace("Tipo: " + type);
				SimpleLogger.Logger.Trace("Cantidad: " + weight);
				SimpleLogger.Logger.Trace("Tara: " + tare);
				SimpleLogger.Logger.Trace(" ------ ");
			}
			catch (Exception)
			{
				// Every failure ends here, including the checks above, a wrong cast, a null name
				// or a missing element. Each is replaced by the same message, so the original
				// exception is not kept.
				throw new Exception("Invalid parameter to CMD_SCALE_SEND_PRODUCT");
			}
		}
	}
}
