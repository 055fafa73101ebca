using System.Collections;
using System.Windows.Forms;
using Microsoft.PointOfService.DeviceSimulators;

namespace PublicityManager
{
    /// <summary>
    /// Configuracion de la publicidad de la pantalla TFT (publicityTftConfig.xml).
    /// </summary>
    public class ConfigScreenPublicity
    {
        /// <summary>Hay monitor delantero (cliente)</summary>
        public bool monitorDelantero;
        /// <summary>ms sin actividad tras los que se oculta la ventana de peso y se ve la publicidad (0: nunca)</summary>
        public int hideTime;
    }

    public static class XMLClass
    {
        /// <summary>
        /// Lee la seccion "Publicity" del XML: claves monitorDelantero (0/1) y hideTime (ms).
        /// </summary>
        public static ConfigScreenPublicity getConfig(string path, out bool correcto)
        {
            ArrayList propiedades = Utilidades.CargarPropiedadesXML(path, "Publicity");
            ConfigScreenPublicity config = new ConfigScreenPublicity();
            int.TryParse(Utilidades.GetValorPropiedadesPos(propiedades, "hideTime", "Publicity"), out config.hideTime);
            config.monitorDelantero = Utilidades.GetValorPropiedadesPos(propiedades, "monitorDelantero", "Publicity") == "1";
            correcto = propiedades.Count > 0;
            return config;
        }
    }

    /// <summary>
    /// Ventana trasera de la publicidad: se muestra u oculta segun la actividad de la balanza.
    /// </summary>
    public class PublicityManager
    {
        private readonly Form ventanaTrasera = new Form { Text = "Publicity" };

        public void SetWindowBackStatus(bool visible)
        {
            ventanaTrasera.Visible = visible;
        }

        public void Close()
        {
            ventanaTrasera.Close();
        }
    }
}
