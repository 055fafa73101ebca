/*
 * Maps the message keys of the POS scale elements to English texts for their exceptions and log
 * entries. A lookup never fails for a key that is missing: it returns the key itself, so unknown
 * keys still produce readable output. Log texts come from the same table as exception texts.
 */
using System.Collections.Generic;

namespace CommonData
{
    /// <summary>
    /// Textos de los mensajes de los elementos POS (excepciones y log), por clave.
    /// </summary>
    public static class AccesoMensajes
    {
        /// <summary>
        /// The table is built once when the type is initialized, and it cannot be changed
        /// afterwards. Keys use the default string comparer, so they are case-sensitive:
        /// "exceptionoverweight" would not match. A duplicate key in this initializer would make
        /// Add throw, and the type would then fail to initialize.
        /// </summary>
        private static readonly Dictionary<string, string> textos = new Dictionary<string, string>
        {
            { "ErrorCOM", "Scale communication port error" },
            { "ErrorOpeningDevice", "Error opening the scale" },
            { "WeightBoardError", "Weight board error" },
            { "PipeError", "Error in the communication pipes with the scale server" },
            { "NoExisteFicheroHash", "The audit trail file does not exist:" },
            { "ExceptionBlockingWindow", "Operation not allowed while a blocking message is shown" },
            { "ExceptionError", "Error: " },
            { "ExceptionErrorDetected", "Error detected:" },
            { "ExceptionErrorDetected2", "in the configuration property" },
            { "ExceptionInvalidPassword", "Invalid password" },
            { "ExceptionNegativeWeight", "Negative weight" },
            { "ExceptionNoArticle", "No item selected" },
            { "ExceptionOperacionNoValida", "Operation not valid at this moment" },
            { "ExceptionOverweight", "Overweight" },
            { "ExceptionParseError", "Error reading the scale adjustment" },
            { "ExceptionStorage", "Label printing error" },
            { "ExceptionTimeoutExceeded", "Weight not stable: timeout exceeded" },
            { "ExceptionValuenotValid", "Value not valid" },
            { "ExceptionWeigthMin", "Weight below the minimum for sale" },
            { "ExceptionZeroWeight", "Zero weight" },
            { "LogScaleClose200", "Scale closed on a parse error" },
            { "LogScaleCloseElemnto", "Closing scale element" },
            { "LogScaleCmdIOMemorizadoInferiorPesoMin", "DirectIO memory mode below the minimum weight" },
            { "LogScaleCmdIOenvioTipoTaraNP", "DirectIO tare with the weight on the plate" },
            { "LogScaleCmdIOenvioTipoTaraNV", "DirectIO manual tare" },
            { "LogScaleCmdIOenvioTipoTaraTPA", "DirectIO preset tare" },
            { "LogScaleConstructorDecimalShow", "Weight decimals shown:" },
            { "LogScaleConstructormodoFuncpesoMin", "Minimum weight mode:" },
            { "LogScaleConstructorunidadPeso", "Weight unit:" },
            { "LogScaleDirectIOCmdFijarTara", "DirectIO fix tare" },
            { "LogScaleMnsjBloqueanteBloqueo", "Blocking message on" },
            { "LogScaleMnsjBloqueanteDesbloqueo", "Blocking message off" },
            { "LogScaleSalesPrice", "Sales price:" }
        };

        /// <summary>
        /// Texto del mensaje; la propia clave si no tiene texto.
        /// </summary>
        public static string ObtenerTraduccion(string clave)
        {
            string texto;
            // TryGetValue avoids KeyNotFoundException. "ExceptionOverweight" gives "Overweight",
            // while an unlisted "Foo" gives "Foo". A null key still throws ArgumentNullException.
            return textos.TryGetValue(clave, out texto) ? texto : clave;
        }

        /// <summary>
        /// Texto de una entrada del log.
        /// </summary>
        public static string ObtenerTraduccionLog(string clave)
        {
            // There is no separate log table, so editing a text changes it in both exceptions and
            // logs.
            return ObtenerTraduccion(clave);
        }
    }
}
