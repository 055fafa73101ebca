/*
 * Gathers the scale command codes, reply codes and display, unit and number-format settings into
 * constants plus mutable static fields. Those static fields act as process-wide configuration. The
 * setters only assign fields, except setMonedaNumeroDecimalesPrecio. After storing the price
 * decimals, it reads a semicolon-delimited atf.dat file through ObtenerDecimalesPesoATF, and a
 * result of 0 to 3 overrides both the weight and tare decimal counts. Calling that setter after
 * SetPesoNumeroDecimalesPeso or SetPesoNumeroDecimalesTara lets the file win; the reverse order
 * keeps the explicit values. A failure while reading leaves the weight and tare decimals as they
 * were.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace CommonData
{
    /// <summary>
    /// Every member is static, so a value stored by a setter is seen by all code in the process
    /// that reads it.
    /// </summary>
    public class ScaleConst
    {
        // modos redondeo
        public const int REDONDEO_ULTIMO_DECIMAL_SIN_REDONDEO = 0;
        public const int REDONDEO_ULTIMO_DECIMAL_1 = 1;
        public const int REDONDEO_ULTIMO_DECIMAL_2 = 2;
        public const int REDONDEO_ULTIMO_DECIMAL_5 = 5;
        /// <summary>
        /// This name matches the file ObtenerDecimalesPesoATF reads, although that method builds
        /// its path from its own literal.
        /// </summary>
        public const string NOMBRE_XML_HASH = "atf.dat";
        public const string NOMBRE_XML_PUBLICIDAD = "publicityTftConfig.xml";
        /// <summary>
        /// Values are explicit, so the integers are fixed; SIN_VALOR at -1 lies outside the 0–4
        /// icon values.
        /// </summary>
        public enum IconoEstadoConexion
        {
            SIN_VALOR=-1,
            PC_OK=0,
            PC_KO=1,
            MAESTRA_OK=2,
            MAESTRA_KO=3,
            PC_NOCONF=4
        };
        #region COMANDOS DE CONFIGURACION DE BALANZAS

        //tipos de redondeo reales que puedo tener 0 1 2 5
        //los resultados van de -4 en adelante por lo que los clasificos para que no den lugar a confusiones
        public const int CMD_SCALE_DIO_FIJAR_ARTICULO = 130;
        /// <summary>
        /// Codes follow a pattern: command N, OK reply N+1, error reply N+2 and, where a payload id
        /// exists, DATA N+3. For example, 130/131/132/133 here, and the tare-type groups step by 5
        /// from 150.
        /// </summary>
        public const int RPTA_CMD_SCALE_DIO_FIJAR_ARTICULO_OK = 131;
        public const int RPTA_CMD_SCALE_DIO_FIJAR_ARTICULO_ERR = 132;
        public const int DATA_SCALE_DIO_FIJAR_ARTICULO = 133;

        public const int CMD_SCALE_DIO_FIJAR_TARA = 140;
        public const int RPTA_CMD_SCALE_DIO_FIJAR_TARA_OK = 141;
        public const int RPTA_CMD_SCALE_DIO_FIJAR_TARA_ERR = 142;
        /// <summary>
        /// Unlike its neighbours, this query code has no OK or error reply code.
        /// </summary>
        public const int CMD_SCALE_DIO_OBTENER_SI_TARA_FIJA = 145;

        public const int CMD_SCALE_DIO_ENVIO_TIPO_TARA_T1 = 150;
        public const int RPTA_CMD_SCALE_DIO_ENVIO_TIPO_TARA_T1_OK = 151;
        public const int RPTA_CMD_SCALE_DIO_ENVIO_TIPO_TARA_T1_ERR = 152;

        public const int CMD_SCALE_DIO_ENVIO_TIPO_TARA_T2 = 155;
        public const int RPTA_CMD_SCALE_DIO_ENVIO_TIPO_TARA_T2_OK = 156;
        public const int RPTA_CMD_SCALE_DIO_ENVIO_TIPO_TARA_T2_ERR = 157;

        public const int CMD_SCALE_DIO_ENVIO_TIPO_TARA_T3 = 160;
        public const int RPTA_CMD_SCALE_DIO_ENVIO_TIPO_TARA_T3_OK = 161;
        public const int RPTA_CMD_SCALE_DIO_ENVIO_TIPO_TARA_T3_ERR = 162;

        public const int CMD_SCALE_DIO_ENVIO_TIPO_TARA_T4 = 165;
        public const int RPTA_CMD_SCALE_DIO_ENVIO_TIPO_TARA_T4_OK = 166;
        public const int RPTA_CMD_SCALE_DIO_ENVIO_TIPO_TARA_T4_ERR = 167;

        public const int CMD_SCALE_DIO_ENVIO_TIPO_TARA_T5 = 170;
        public const int RPTA_CMD_SCALE_DIO_ENVIO_TIPO_TARA_T5_OK = 171;
        public const int RPTA_CMD_SCALE_DIO_ENVIO_TIPO_TARA_T5_ERR = 172;

        public const int CMD_SCALE_DIO_ENVIO_TIPO_TARA_NV = 175;
        public const int RPTA_CMD_SCALE_DIO_ENVIO_TIPO_TARA_NV_OK = 176;
        public const int RPTA_CMD_SCALE_DIO_ENVIO_TIPO_TARA_NV_ERR = 177;

        public const int CMD_SCALE_DIO_ENVIO_TIPO_TARA_NP = 180;
        public const int RPTA_CMD_SCALE_DIO_ENVIO_TIPO_TARA_NP_OK = 181;
        public const int RPTA_CMD_SCALE_DIO_ENVIO_TIPO_TARA_NP_ERR = 182;

        public const int CMD_SCALE_DIO_ENVIO_TIPO_TARA_TPP = 185;
        public const int RPTA_CMD_SCALE_DIO_ENVIO_TIPO_TARA_TPP_OK = 186;
        public const int RPTA_CMD_SCALE_DIO_ENVIO_TIPO_TARA_TPP_ERR = 187;
        /// <summary>
        /// Only the TPP and TPA tare types carry a DATA code as a fourth member.
        /// </summary>
        public const int DATA_SCALE_DIO_ENVIO_TIPO_TARA_TPP = 188;

        public const int CMD_SCALE_DIO_ENVIO_TIPO_TARA_TPA = 190;
        public const int RPTA_CMD_SCALE_DIO_ENVIO_TIPO_TARA_TPA_OK = 191;
        public const int RPTA_CMD_SCALE_DIO_ENVIO_TIPO_TARA_TPA_ERR = 192;
        public const int DATA_SCALE_DIO_ENVIO_TIPO_TARA_TPA = 193;

        /// <summary>
        /// The four decimal-count query codes are consecutive, 220 to 223.
        /// </summary>
        public const int CMD_SCALE_DIO_OBTENER_NUMERO_DECIMALES_TARA = 220;
        public const int CMD_SCALE_DIO_OBTENER_NUMERO_DECIMALES_PESO = 221;
        public const int CMD_SCALE_DIO_OBTENER_NUMERO_DECIMALES_PRECIO = 222;
        public const int CMD_SCALE_DIO_OBTENER_NUMERO_DECIMALES_IMPORTE = 223;
        /// <summary>
        /// The setters store the argument as given with no range check; byte allows 0–255.
        /// </summary>
        public static void SetPesoNumeroDecimalesTara(byte weightDecimalPositions)
        {
            PESO_NUMERO_DECIMALES_TARA = weightDecimalPositions;
        }
        public static void SetPesoNumeroDecimalesPeso(byte weightDecimalPositions)
        {
            PESO_NUMERO_DECIMALES_PESO = weightDecimalPositions;
        }
        /// <summary>
        /// The separator setters accept any string, including empty or multi-character ones, and
        /// store it unchanged.
        /// </summary>
        public static void setPesoSeparadorDecimalesTara(string pesoSeparadorDecimales)
        {
            PESO_SEPARADOR_DECIMALES_TARA = pesoSeparadorDecimales;
        }
        public static void setPesoSeparadorDecimalesPeso(string pesoSeparadorDecimales)
        {
            PESO_SEPARADOR_DECIMALES_PESO = pesoSeparadorDecimales;
        }
        public static void setPesoSeparadorMilesTara(string pesoSeparadorMiles)
        {
            PESO_SEPARADOR_MILES_TARA = pesoSeparadorMiles;
        }
        public static void setPesoSeparadorMilesPeso(string pesoSeparadorMiles)
        {
            PESO_SEPARADOR_MILES_PESO = pesoSeparadorMiles;
        }
        public static void setMonedaNumeroDecimalesPrecio(byte monedaNumeroDecimales)
        {
            // The price decimals are assigned before the try, so they keep the new value even when
            // the file read fails.
            MONEDA_NUMERO_DECIMALES_PRECIO = monedaNumeroDecimales;

            // Lectura decimales peso de atf.dat
            try
            {
                // The path goes one level up from Application.StartupPath into a sibling folder. A
                // missing file makes the method return int.MinValue, which the range test rejects.
                int decimalesPeso = ObtenerDecimalesPesoATF(Application.StartupPath + "\\..\\DalbebexTestAjuste\\atf.dat");
                // For example, DP=2 sets both counts to 2, while DP=4, an unparsable value or the
                // int.MinValue result leaves them untouched.
                if (decimalesPeso >= 0 && decimalesPeso <= 3)
                {
                    ScaleConst.PESO_NUMERO_DECIMALES_PESO = (byte)decimalesPeso;
                    // Tare decimals are set to the same count as weight decimals, so the two stay
                    // equal after a successful read.
                    ScaleConst.PESO_NUMERO_DECIMALES_TARA = (byte)decimalesPeso;
                }
            }
            catch { }
        }
        /// <summary>
        /// The unit-price setters mirror the price setters but do not read atf.dat.
        /// </summary>
        public static void setMonedaNumeroDecimalesPrecioUnitario(byte monedaNumeroDecimales)
        {
            MONEDA_NUMERO_DECIMALES_PRECIOUNITARIO = monedaNumeroDecimales;
        }
        public static void setMonedaSeparadorDecimalesPrecio(string monedaSeparadorDecimales)
        {
            MONEDA_SEPARADOR_DECIMALES_PRECIO = monedaSeparadorDecimales;
        }
        public static void setMonedaSeparadorDecimalesPrecioUnitario(string monedaSeparadorDecimales)
        {
            MONEDA_SEPARADOR_DECIMALES_PRECIOUNITARIO = monedaSeparadorDecimales;
        }
        public static void setMonedaSeparadorMilesPrecio(string monedaSeparadorMiles)
        {
            MONEDA_SEPARADOR_MILES_PRECIO = monedaSeparadorMiles;
        }
        public static void setMonedaSeparadorMilesPrecioUnitario(string monedaSeparadorMiles)
        {
            MONEDA_SEPARADOR_MILES_PRECIOUNITARIO = monedaSeparadorMiles;
        }


        /// <summary>
        /// Scans the file for the first line whose second ';;;;'-separated column is 00, 01, 20 or
        /// 21. It then takes column 10 for 00/20 or column 16 for 01/21. From that column's third
        /// comma-separated item it parses the number after DP=.
        /// </summary>
        private static int ObtenerDecimalesPesoATF(String file)
        {
            // int.MinValue is the "not found" result, returned for a missing file, no matching
            // line or an unparsable value.
            int decPeso = int.MinValue;
            if (File.Exists(file))
            {
                // FileShare.ReadWrite allows opening the file while another process has it open
                // for writing.
                StreamReader sr = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));

                String line = String.Empty;

                String[] lineCols = null;
                do
                {
                    // The separator is the four-character sequence ';;;;'. StringSplitOptions.None
                    // keeps empty fields, so column indexes stay positional.
                    lineCols = sr.ReadLine().Split(new String[] { ";;;;" }, StringSplitOptions.None);
                    // The loop stops at the first matching line. If none matches, lineCols holds
                    // the last line read, whose type fails the checks below, leaving the result at
                    // int.MinValue.
                    if (lineCols.Length > 1 && (lineCols[1] == "00" || lineCols[1] == "01" || lineCols[1] == "20" || lineCols[1] == "21"))
                        break;
                } while (!sr.EndOfStream);

                // The reader is closed before parsing; only the saved lineCols is used afterwards.
                sr.Close(); sr.Dispose();

                // Lines with fewer than 11 columns for these types give no value.
                if (lineCols.Length > 1 && (lineCols[1] == "00" || lineCols[1] == "20"))
                {
                    if (lineCols.Length > 10)
                    {
                        // For example, a column "a,b,DP=2" splits into three items; peso[2] "DP=2"
                        // becomes "2", parsed as 2.
                        String[] peso = lineCols[10].Split(new char[] { ',' });
                        // Only the third item is examined; a DP= in any other position is ignored.
                        if (peso.Length > 2 && peso[2].ToUpper().Contains("DP="))
                        {
                            int valor = int.MinValue;
                            // If TryParse fails, decPeso stays at int.MinValue.
                            if (int.TryParse(peso[2].Replace("DP=", ""), out valor))
                                decPeso = valor;
                        }
                    }
                }
                else if (lineCols.Length > 1 && (lineCols[1] == "01" || lineCols[1] == "21"))
                {
                    // These record types need at least 17 columns, since the value sits in column
                    // index 16.
                    if (lineCols.Length > 16)
                    {
                        String[] peso = lineCols[16].Split(new char[] { ',' });
                        if (peso.Length > 2 && peso[2].ToUpper().Contains("DP="))
                        {
                            int valor = int.MinValue;
                            if (int.TryParse(peso[2].Replace("DP=", ""), out valor))
                                decPeso = valor;
                        }
                    }
                }
            }
            // The caller accepts only 0 to 3, so any larger parsed value is discarded there.
            return decPeso;
        }


        #endregion

        #region CONSTANTES UTILIZADAS POR dio.net, dioserver.net e hids.net
        // datos generales ==========================
        public static short MinimoTamanyoMetrologico;

        public static int TIEMPO_ESPERA_BUCLE = 15;
        // ==========================================


        // Factores de conversión (según unidad de pesaje y moneda)
        public static decimal FACTOR_CONVERSION_PESOS = 0.10000m;
        /// <summary>
        /// The m suffix makes these decimal values, which hold 0.1 exactly, unlike a double.
        /// </summary>
        public static decimal FACTOR_CONVERSION_MONEDAS = 0.10000m;
        // ==========================================
        // tratamiento unidades de pesaje y monetarias

        public static string UNIDAD_PESAJE_KG = "kg";
        public static string UNIDAD_PESAJE_LB = "lb";
        /// <summary>
        /// This Cyrillic unit, the Cyrillic gram symbol and the currency symbols are non-ASCII, so
        /// the source and any text compared with them must keep the encoding intact.
        /// </summary>
        public static string UNIDAD_PESAJE_KR = "КГ";
        public static string UNIDAD_UNITARIO_UN = "un";
        public static string UNIDAD_PESAJE_100G = "100g";
        public static string UNIDAD_PESAJE_T = "t";
        public static string UNIDAD_GRAMOS_CIRILICO = "Г";
        public static string UNIDAD_MONETARIA_POUND = "£";
        public static string UNIDAD_MONETARIA_EURO = "€";
        public static string UNIDAD_MONETARIA_DOLLAR = "$";
        public static string UNIDAD_MONETARIA_YEN = "¥";

        /// <summary>
        /// ACTIVADO_PRECIO_POR_CIEN_GRAMOS and PRECIO_POR_CIEN_GRAMOS are separate fields with
        /// opposite defaults; neither is set from the other in this class.
        /// </summary>
        public static bool ACTIVADO_PRECIO_POR_CIEN_GRAMOS = false;

        // ========================= Parámetros que indican qué significan los números
        public static string UNIDAD_PESAJE = UNIDAD_PESAJE_KG;
        /// <summary>
        /// UNIDAD_PESAJE above and this field copy the unit strings at type initialization. Static
        /// fields initialize in textual order, so the unit constants must stay declared before
        /// them. Reassigning UNIDAD_PESAJE_KG later does not change UNIDAD_PESAJE.
        /// </summary>
        public static string UNIDAD_MONETARIA = UNIDAD_MONETARIA_EURO;
        public static string UNIDAD_INDICADORA_TARA = "T";

        /// <summary>
        /// Weight and tare default to 3 decimals, comma decimal separator and dot thousands
        /// separator. The setters or the atf.dat read in setMonedaNumeroDecimalesPrecio replace
        /// these defaults.
        /// </summary>
        public static byte PESO_NUMERO_DECIMALES_TARA = 3;
        public static byte PESO_NUMERO_DECIMALES_PESO = 3;
        public static string PESO_SEPARADOR_DECIMALES_TARA = ",";
        public static string PESO_SEPARADOR_DECIMALES_PESO = ",";
        public static string PESO_SEPARADOR_MILES_TARA = ".";
        public static string PESO_SEPARADOR_MILES_PESO = ".";


        /// <summary>
        /// Price and unit price default to 2 decimals with the same separators as weight, changed
        /// only through the setMoneda setters.
        /// </summary>
        public static byte MONEDA_NUMERO_DECIMALES_PRECIO = 2;
        public static byte MONEDA_NUMERO_DECIMALES_PRECIOUNITARIO = 2;
        public static string MONEDA_SEPARADOR_DECIMALES_PRECIO = ",";
        public static string MONEDA_SEPARADOR_DECIMALES_PRECIOUNITARIO = ",";
        public static string MONEDA_SEPARADOR_MILES_PRECIO = ".";
        public static string MONEDA_SEPARADOR_MILES_PRECIOUNITARIO = ".";

        public static bool PRECIO_POR_CIEN_GRAMOS = true;
        //==============================================================
        public static string VALOR_NO_VALIDO_PESO = " ";
        // Tamaño mínimo de pantalla para mostrar dígitos metrológicos
        public static short MAX_SCREEN_PIXEL_HEIGHT = 768;
        /// <summary>
        /// The 8-inch and 7-inch minimum heights share the same value.
        /// </summary>
        public static short MIN_TAMAÑO_DIGITO_METROLOGICO_15_INCH = 34;
        public static short MIN_TAMAÑO_DIGITO_METROLOGICO_12_INCH = 50;
        public static short MIN_TAMAÑO_DIGITO_METROLOGICO_8_INCH = 67;
        public static short MIN_TAMAÑO_DIGITO_METROLOGICO_7_INCH = 67;

        public static int TIEMPO_IMPORTE_VISUALIZADO = 500; // ms tiempo muestreo estable antes de mostrar el importe
        public static int TIEMPO_GUIONES = 200;              // ms que esta presente el importe mostrando guiones (fijo de protocolo)
        public static int TIEMPO_BLOQUEAR_PANTALLAS = 1000;    // cta atras en que se va mostrando cada unidad de tiempo

        // DATOS ALMACENADOS EN FICHERO ATF

        public static string CADENA_ESCALON_1 = "W1";
        public static string CADENA_ESCALON_2 = "W2";
        #region CONSTANTES UTILIZADAS POR dio.net

        /// <summary>
        /// The event codes are static fields, not const, so they can be reassigned and cannot be
        /// switch case labels.
        /// </summary>
        public static int DIO_EVENT_PERMITIR_MEMORIZAR = 1;
        public static int DIO_EVENT_PASO_POR_CERO = 2;
        public static int DIO_EVENT_PESO_COLOCADO = 3;
        public static int TIEMPO_MINIMO_OCULTAR_VENTANA = 3000;
        public static int TIEMPO_SONDEO_CAJON = 500;

        /// <summary>
        /// Tiempo que debe estar el peso estable para que sea válido
        /// </summary>
        public static int TIEMPO_ESTABLE_ANTES_VENDER = 0;

        /// <summary>
        /// 360 is also the printer's generic command code in POSPrinterConst; codes are only
        /// distinct within each class.
        /// </summary>
        public const int CMD_SCALE_DIO_GENERIC = 360;

            /// <summary>
            /// 999 lies outside every other code range in this class.
            /// </summary>
            public const int RPTA_CMD_SCALE_DIO_BALANZA_APAGADA = 999;
        #endregion
        #endregion

        #region CONSTANTES UTILIZADAS POR dioserver.net

            #region CMD_SCALE_DIO_MENSAJE_BLOQUEANTE_VENTANA_PC_MENSAJE
                /// <summary>
                /// The blocking-message group uses 224 to 229, plus 250 for the blue-display bitmap
                /// further down.
                /// </summary>
                public const int CMD_SCALE_DIO_MENSAJE_DISPLAY_BLOQUEANTE = 224;

                public const int CMD_SCALE_DIO_MODO_BLOQUEANTE = 225;
                /// <summary>
                /// The mode command takes 1 to lock and 0 to unlock.
                /// </summary>
                public const int DATA_SCALE_DIO_MODO_BLOQUEANTE_BLOQUEO = 1;
                public const int DATA_SCALE_DIO_MODO_BLOQUEANTE_DESBLOQUEO = 0;

                public const int CMD_SCALE_DIO_PARAMETROS_MENSAJE_BLOQUEANTE = 226;

            /// <summary>
            /// Descripción Parámetros para el comando CMD_SCALE_DIO_PARAMETROS_MENSAJE_BLOQUEANTE
            /// </summary>
                public const int DATA_SCALE_DIO_PARAMETROS_MENSAJE_BLOQUEANTE_DISPLAY = 0;
                /// <summary>
                /// Values 0–2 select the display and are the option values for parameter index 0.
                /// POSX through TAMANYO_EN_VENTANA are parameter indices 1–7, so equal numbers mean
                /// different things by position.
                /// </summary>
                public const int DATA_SCALE_DIO_PARAMETROS_MENSAJE_BLOQUEANTE_DISPLAY_VENDEDOR = 0;
                public const int DATA_SCALE_DIO_PARAMETROS_MENSAJE_BLOQUEANTE_DISPLAY_COMPRADOR = 1;
                public const int DATA_SCALE_DIO_PARAMETROS_MENSAJE_BLOQUEANTE_DISPLAY_AMBOS = 2;
                public const int DATA_SCALE_DIO_PARAMETROS_MENSAJE_BLOQUEANTE_POSX = 1;
                public const int DATA_SCALE_DIO_PARAMETROS_MENSAJE_BLOQUEANTE_POSY = 2;
                public const int DATA_SCALE_DIO_PARAMETROS_MENSAJE_BLOQUEANTE_TIPOLETRA = 3;
                public const int DATA_SCALE_DIO_PARAMETROS_MENSAJE_BLOQUEANTE_MAGNIFICACION = 4;
                /// <summary>
                /// Parameter index 5 takes the three effect values that follow: 0 normal, 1
                /// inverted, 2 flash.
                /// </summary>
                public const int DATA_SCALE_DIO_PARAMETROS_MENSAJE_BLOQUEANTE_EFECTO = 5;
                public const int DATA_SCALE_DIO_PARAMETROS_MENSAJE_BLOQUEANTE_EFECTO_NORMAL = 0;
                public const int DATA_SCALE_DIO_PARAMETROS_MENSAJE_BLOQUEANTE_EFECTO_INVERTIDO = 1;
                public const int DATA_SCALE_DIO_PARAMETROS_MENSAJE_BLOQUEANTE_EFECTO_FLASH = 2;
                public const int DATA_SCALE_DIO_PARAMETROS_MENSAJE_BLOQUEANTE_ROTACION = 6;
                public const int DATA_SCALE_DIO_PARAMETROS_MENSAJE_BLOQUEANTE_TAMANYO_EN_VENTANA = 7;

                //TIENDA TFT
                public const int CMD_SCALE_DIO_MENSAJE_BLOQUEANTE_VENTANA_PC_VISIBLE = 227;
                /// <summary>
                /// The visibility command takes 0 for hidden and 1 for visible.
                /// </summary>
                public const int DATA_SCALE_DIO_MENSAJE_BLOQUEANTE_VENTANA_PC_VISIBLE_NO = 0;
                public const int DATA_SCALE_DIO_MENSAJE_BLOQUEANTE_VENTANA_PC_VISIBLE_SI = 1;

                public const int CMD_SCALE_DIO_MENSAJE_BLOQUEANTE_VENTANA_PC_MENSAJE = 228;

                public const int CMD_SCALE_DIO_MENSAJE_BLOQUEANTE_BORRAR_DISPLAY_AZUL = 229;

                /// <summary>
                /// 250 sits between the publicity code 245 and the pre-programmed tare query 255.
                /// </summary>
                public const int CMD_SCALE_DIO_MENSAJE_BLOQUEANTE_BMP_DISPLAY_AZUL = 250;
                
            #endregion

            /// <summary>
            /// These flags are bool constants, unlike the integer DATA codes sent with the
            /// minimum-weight command below.
            /// </summary>
            public const bool PETICION_PESO_MINIMO_DESACTIVAR = false;
            public const bool PETICION_PESO_MINIMO_ACTIVAR = true;

            /// <summary>
            /// The memorize-below-minimum command takes 1 to enable and 0 to disable.
            /// </summary>
            public const int CMD_SCALE_DIO_MEMORIZADO_INFERIOR_PESO_MINIMO = 230;
            public const int DATA_SCALE_DIO_MEMORIZADO_INFERIOR_PESO_MINIMO_ACTIVAR = 1;
            public const int DATA_SCALE_DIO_MEMORIZADO_INFERIOR_PESO_MINIMO_DESACTIVAR = 0;
            public const string DATA_SCALE_DIO_MEMORIZADO_INFERIOR_PESO_MINIMO_PASSWORD = "0790";
            
            public const int CMD_SCALE_DIO_VENTA_UNITARIOS_MODO = 235;
            /// <summary>
            /// Mode 0 is unit sale and mode 1 is sale by weight.
            /// </summary>
            public const int DATA_SCALE_DIO_VENTA_UNITARIOS_MODO_UNITARIO = 0; //pesa . forma piezas
            public const int DATA_SCALE_DIO_VENTA_UNITARIOS_MODO_PESO = 1;

            public const int CMD_SCALE_DIO_VENTA_UNITARIOS_NUM_UNIDADES = 240;

            #region CMD_SCALE_DIO_PUBLICIDAD

            /// <summary>
            /// Publicity has an OK reply at 246 but no error reply code.
            /// </summary>
            public const int CMD_SCALE_DIO_PUBLICIDAD = 245;
            public const int RPTA_CMD_SCALE_DIO_PUBLICIDAD_OK = 246;

            #endregion CMD_SCALE_DIO_PUBLICIDAD

            public const int CMD_SCALE_DIO_OBTENER_TARAPREPROGAMADA = 255;
            /// <summary>
            /// Written as 01 and 00, these are the plain integers 1 and 0.
            /// </summary>
            public const int RPTA_CMD_SCALE_DIO_TARAPREPROGAMADA_SI = 01;
            public const int RPTA_CMD_SCALE_DIO_TARAPREPROGAMADA_NO = 00;

            /// <summary>
            /// The memorize-permission event takes 1 to activate and 0 to deactivate.
            /// </summary>
            public const int CMD_SCALE_DIO_EVENTO_PERMISO_MEMORIZAR = 260;
            public const int DATA_SCALE_DIO_DESACTIVA_EVENTO_PERMISO_MEMORIZAR = 0;
            public const int DATA_SCALE_DIO_ACTIVA_EVENTO_PERMISO_MEMORIZAR = 1;
            
            /// <summary>
            /// The unit, currency and currency-decimals queries are consecutive (270–272); setting
            /// the unit-sale unit uses 275.
            /// </summary>
            public const int CMD_SCALE_DIO_OBTENER_UNIDAD_PESAJE = 270;
            public const int CMD_SCALE_DIO_OBTENER_MONEDA = 271;
            public const int CMD_SCALE_DIO_OBTENER_DECIMALES_MONEDA = 272;
            public const int CMD_SCALE_DIO_ESTABLECER_UNIDAD_UNITARIO = 275;
            
            #region CMD_SCALE_DIO_REABRIR_PANTALLAS
            public const int CMD_SCALE_DIO_REABRIR_PANTALLAS = 280;
            #endregion CMD_SCALE_DIO_REABRIR_PANTALLAS

            #region CMD_SCALE_DIO_BEEP_FREQUENCY
            public const int CMD_SCALE_DIO_BEEP_FREQUENCY = 285;
            #endregion CMD_SCALE_DIO_BEEP_FREQUENCY

            /// <summary>
            /// The price unit change takes 0 for kilograms and 1 for 100 grams.
            /// </summary>
            public const int CMD_SCALE_DIO_CAMBIAR_UNIDAD_PESO_PRECIO = 290;
            public const int DATA_SCALE_DIO_CAMBIAR_UNIDAD_PESO_PRECIO_KG = 0;
            public const int DATA_SCALE_DIO_CAMBIAR_UNIDAD_PESO_PRECIO_100GR = 1;

            public const int CMD_SCALE_DIO_ULTIMO_PESO_ESTABLE = 295;

            public const int CMD_SCALE_DIO_ULTIMA_TARA = 300;

            #region CMD_SCALE_DIO_ESTABLECER_DIR_CONFIG
            public const int CMD_SCALE_DIO_ESTABLECER_DIR_CONFIG = 305;
            #endregion CMD_SCALE_DIO_ESTABLECER_DIR_CONFIG

            /// <summary>
            /// 310, 315 and 320 coincide with printer extended and XML configuration codes in
            /// POSPrinterConst.
            /// </summary>
            public const int CMD_SCALE_DIO_ESCRIBIR_PESO_Y_TARA_EN_FICHERO_Y_REPETIDOR = 310;
            public const int CMD_SCALE_DIO_ESCRIBIR_PESO_Y_TARA_EN_FICHERO = 315;
            public const int CMD_SCALE_DIO_ESCRIBIR_PESO_EN_REPETIDOR = 320;
            public const int CMD_SCALE_DIO_ESTABLECER_LABEL_AUTOSERVICIO = 350;

            #region CMD_SCALE_DIO_MOSTRAR_ICONO_CONEXION
            public const int CMD_SCALE_DIO_MOSTRAR_ICONO_CONEXION = 351;
            #endregion CMD_SCALE_DIO_MOSTRAR_ICONO_CONEXION

            #region CMD_SCALE_DIO_VENTA_TIENDA_TFT
            /// <summary>
            /// The store sales group takes consecutive codes 352 to 359.
            /// </summary>
            public const int CMD_SCALE_DIO_ESTABLECER_ARTICULO = 352;
            public const int CMD_SCALE_DIO_RETIRAR_ARTICULO = 353;

            public const int CMD_SCALE_DIO_ELIMINAR_ART_DESPUES_VENDER = 354;
            /// <summary>
            /// Removal modes run 0 to 2, ordered from sale plus zero pass, to after sale, to on
            /// zero pass.
            /// </summary>
            public const int DATA_SCALE_DIO_ELIMINAR_ART_PASAR_POR_CERO = 2;
            public const int DATA_SCALE_DIO_ELIMINAR_ART_DESPUES_VENDER_ACTIVAR = 1;
            public const int DATA_SCALE_DIO_ELIMINAR_ART_DESPUES_VENDER_Y_CERO = 0;

            public const int CMD_SCALE_DIO_OBTENER_MODO_PERMITIR_VENTA = 355;
            /// <summary>
            /// Sale permission modes run 0 to 2: zero pass, in motion, always.
            /// </summary>
            public const int DATA_SCALE_DIO_PERMITIR_VENTA_PASO_POR_CERO = 0;
            public const int DATA_SCALE_DIO_PERMITIR_VENTA_EN_MOVIMIENTO = 1;
            public const int DATA_SCALE_DIO_PERMITIR_VENTA_SIEMPRE = 2;

            public const int CMD_SCALE_DIO_OBTENER_FLAGS = 356;
            public const int CMD_SCALE_DIO_OBTENER_RANGO_ACTUAL = 357;
            public const int CMD_SCALE_DIO_OBTENER_ALCANCE = 358;
            public const int CMD_SCALE_DIO_OBTENER_IND_TARA_VENTA = 359;
            #endregion CMD_SCALE_DIO_VENTA_TIENDA_TFT
            
        #endregion
        #region PETICION PESO CON ESTABLE
        /// <summary>
        /// The stable-weight window requests use 1001–1004, above every other code in this class.
        /// </summary>
        public const int CMD_GET_WEIGHT_WINDOW_FRONT = 1001;
        public const int CMD_GET_WEIGHT_WINDOW_BACK = 1002;
        public const int CMD_GET_BLOCKED_WINDOW_FRONT = 1003;
        public const int CMD_GET_BLOCKED_WINDOW_BACK = 1004;
        #endregion PETICION PESO CON ESTABLE
    }
}
