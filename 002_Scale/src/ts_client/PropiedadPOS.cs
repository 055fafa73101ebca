/*
 * Holds three strings, Nombre, Valor and TipoDispositivo, which can be set through the constructor
 * or through the properties.
 */
namespace ts_client
{
	public class PropiedadPOS
	{
		private string nombre;
		private string valor;
		private string tipoDispositivo;
		
		public PropiedadPOS(string nombre, string valor,string tipoDispositivo)
		{
			this.nombre = nombre;
			this.valor = valor;
			this.tipoDispositivo = tipoDispositivo;
		}
		/// <summary>
		/// Starts every field as an empty string instead of null.
		/// </summary>
		public PropiedadPOS()
		{
			this.nombre = "";
			this.valor = "";
			this.tipoDispositivo = "";
		}
		public string Nombre 
		{
			set { this.nombre = value; }
			get { return this.nombre; }
		}
		public string Valor 
		{
			set { this.valor = value; }
			get { return this.valor; }
		}
		public string TipoDispositivo 
		{
			set { this.tipoDispositivo = value; }
			get { return this.tipoDispositivo; }
		}
	}
}
