/*
 * Shows a message box, titled with the shared friendly name, that lists the assembly name and
 * version of the scale simulator and the client library, one per line.
 */
using System;
using System.Windows.Forms;

namespace Microsoft.PointOfService.DeviceSimulators
{
    /// <summary>
    /// Versiones de los modulos del elemento de balanza.
    /// </summary>
    public static class Versiones
    {
        public static void MostrarVersiones()
        {
            string texto = string.Empty;
            foreach (Type tipo in new Type[] { typeof(ScaleSimulator), typeof(ts_client.ts_client) })
                texto += tipo.Assembly.GetName().Name + " " + tipo.Assembly.GetName().Version + "\r\n";
            MessageBox.Show(texto, ControladoraElementos.sFriendlyName);
        }
    }
}
