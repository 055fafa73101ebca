using System;
using System.Collections;
using System.Globalization;
using System.Xml;

namespace Microsoft.PointOfService.DeviceSimulators
{
    /// <summary>
    /// Utilidades de los elementos POS: propiedades del XML de configuracion, formato de numeros y pitido de error.
    /// </summary>
    public static class Utilidades
    {
        /// <summary>
        /// Lee las propiedades de un dispositivo del XML de configuracion:
        /// &lt;configuracion&gt;&lt;Section name="Scale"&gt;&lt;Key name="tareEnabled" value="1"/&gt;...&lt;/Section&gt;&lt;/configuracion&gt;
        /// </summary>
        public static ArrayList CargarPropiedadesXML(string path, string tipoDispositivo)
        {
            ArrayList propiedades = new ArrayList();
            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            foreach (XmlElement clave in doc.SelectNodes("//Section[@name='" + tipoDispositivo + "']/Key"))
                propiedades.Add(new PropiedadPOS(clave.GetAttribute("name"), clave.GetAttribute("value"), tipoDispositivo));
            return propiedades;
        }

        /// <summary>
        /// Valor de una propiedad del dispositivo; null si no esta.
        /// </summary>
        public static string GetValorPropiedadesPos(ArrayList propiedades, string nombre, string tipoDispositivo)
        {
            foreach (PropiedadPOS propiedad in propiedades)
            {
                if (propiedad.Nombre == nombre && propiedad.TipoDispositivo == tipoDispositivo)
                    return propiedad.Valor;
            }
            return null;
        }

        /// <summary>
        /// Pitido de error con la frecuencia configurada.
        /// </summary>
        public static void PitidoError()
        {
            try { Console.Beep(ControladoraElementos.beepFrequency, 200); }
            catch { }
        }

        /// <summary>
        /// Redondea el ultimo decimal a 1, 2 o 5 (REDONDEO_ULTIMO_DECIMAL_*) y da el numero con los separadores indicados.
        /// </summary>
        public static string FormatoNumeroRedondeo(decimal valor, byte decimales, string separadorDecimales, string separadorMiles, int redondeo)
        {
            if (redondeo > CommonData.ScaleConst.REDONDEO_ULTIMO_DECIMAL_SIN_REDONDEO)
            {
                decimal paso = redondeo / (decimal)Math.Pow(10, decimales);
                valor = Math.Round(valor / paso, MidpointRounding.AwayFromZero) * paso;
            }
            NumberFormatInfo formato = new NumberFormatInfo { NumberDecimalSeparator = separadorDecimales, NumberGroupSeparator = separadorMiles, NumberDecimalDigits = decimales };
            return valor.ToString("N", formato);
        }

        /// <summary>
        /// Texto de un valor no valido: guiones en el lugar de las cifras.
        /// </summary>
        public static string ValorNoValido(int cifras, byte decimales, string separadorDecimales, string separadorMiles)
        {
            string texto = new string('-', cifras - decimales);
            return decimales > 0 ? texto + separadorDecimales + new string('-', decimales) : texto;
        }
    }
}
