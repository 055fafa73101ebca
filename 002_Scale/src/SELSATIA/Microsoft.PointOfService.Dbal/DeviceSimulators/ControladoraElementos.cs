using ts_client.Structures_Weight;

namespace Microsoft.PointOfService.DeviceSimulators
{
    /// <summary>
    /// Estado compartido por los elementos POS DALBEBEX abiertos: el cliente de la balanza, su informacion y el estado del papel.
    /// </summary>
    public static class ControladoraElementos
    {
        public static ts_client.ts_client ts_cli;
        public static cInfoScale infoScale;
        public static object syncDemonio = new object();
        public static string sFriendlyName;
        public static int beepFrequency = 2000;
        public static int logGeneration;
        public static int numeroElementosAbiertos;
        public static int venderSinPrecio;
        public static bool PesajePresente;
        public static bool errorGrave;
        public static bool salirDemonio;
        public static bool startWindowHidden;
        public static bool imprimiendoLP, imprimiendoLP3, imprimiendoTP, imprimiendoTP3;
        public static bool etiquedoraSinPapel, etiquetadora3SinPapel, impresoraSinPapel;
        public static bool papelEtiquetadoraPresente = true, papelEtiquetadoraPresenteEvento;
        public static bool papelImpresoraPresente = true, papelImpresoraPresenteEvento;
        public static bool papelEtiquetadora3InchesPresente = true, papelEtiquetadora3InchesPresenteEvento;

        /// <summary>
        /// Valores de configuracion de los elementos: el nombre con el que aparecen en logs y mensajes.
        /// </summary>
        public static void GetDevicesConfValues()
        {
            if (sFriendlyName == null)
                sFriendlyName = "DALBEBEX Scale";
        }

        /// <summary>
        /// Deja el estado de los elementos como al arrancar, antes de abrir la balanza.
        /// </summary>
        public static void InicializarControladoraElementos()
        {
            if (numeroElementosAbiertos > 0) return;
            PesajePresente = errorGrave = false;
            imprimiendoLP = imprimiendoLP3 = imprimiendoTP = imprimiendoTP3 = false;
            etiquedoraSinPapel = etiquetadora3SinPapel = impresoraSinPapel = false;
            papelEtiquetadoraPresente = papelImpresoraPresente = papelEtiquetadora3InchesPresente = true;
            papelEtiquetadoraPresenteEvento = papelImpresoraPresenteEvento = papelEtiquetadora3InchesPresenteEvento = false;
        }
    }
}
