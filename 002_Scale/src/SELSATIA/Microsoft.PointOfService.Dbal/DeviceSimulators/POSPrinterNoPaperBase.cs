/*
 * Defines four numbered option values shared by the class, an option field and two file path
 * strings for each instance; the constructor sets nothing.
 */
using System;

namespace Microsoft.PointOfService.DeviceSimulators
{
    public class POSPrinterNoPaperBase
    {
        /// <summary>
        /// These option values are static fields rather than constants, so any code can reassign
        /// them.
        /// </summary>
        public static int OPCION_CONTINUAR = 1;
    public static int OPCION_REPETIR = 2;
    public static int OPCION_ANULAR = 3;
    public static int OPCION_AVANCE = 4;
        int opcionElegida;

        String fileOptoCap = "C:\\tmp\\optoHeadCapLP";
        String fileCutOrd = "C:\\tmp\\cutLP.ord";
    
        public POSPrinterNoPaperBase()
        {
        }
    }
}
