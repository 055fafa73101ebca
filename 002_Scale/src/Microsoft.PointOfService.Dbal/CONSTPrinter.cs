/*
 * Holds the numeric settings and command codes for a POS printer. Each configuration command comes
 * as a pair: a non-saving code and a saving code five higher. Each pair has a -1 default key, and
 * most have a static maximum that bounds the value. Later groups cover bitmap printing, ticket
 * generation, an extended bitmap range, an XML configuration command, a generic command and device
 * name queries. Const members are compiled into callers, while static ones are read at runtime and
 * can be reassigned.
 */
namespace CommonData
{
    public class POSPrinterConst
    {
        public static int MUESTREO_DEMONIO = 15;
        public static int ESPERA_FIN_BMP = 500;
        public static int NUMERO_MILIMETROS_MAX = 300;

        /// <summary>
        /// DATO_DEFAULT equals the -1 used by each CLAVE_..._DEFECTO key below, so a value compared
        /// against it also matches those default markers.
        /// </summary>
        public static int DATO_DEFAULT = -1;

        /// <summary>
        /// The old and current paper-type encodings swap their values: 0 means labels here but
        /// continuous paper in TIPO_PAPEL_CONTINUO.
        /// </summary>
        public static int TIPO_PAPEL_ETIQUETAS_POS_VIEJO = 0;
        public static int TIPO_PAPEL_CONTINUO_POS_VIEJO = 1;

        public static int TIPO_PAPEL_ETIQUETAS = 1;
        public static int TIPO_PAPEL_CONTINUO = 0;

        /// <summary>
        /// Pairs step by 10 from 110 to 190, each with the saving variant at +5, e.g. 110/115 and
        /// 120/125.
        /// </summary>
        public const int CMD_POSPRINTER_DIO_TIPO_PAPEL_NO_GRABA = 110;
        public const int CMD_POSPRINTER_DIO_TIPO_PAPEL_GRABA = 115;
        /// <summary>
        /// This default key and the VALOR_MAX fields are static, not const, so unlike the const
        /// keys they cannot serve as switch case labels.
        /// </summary>
        public static int CLAVE_TIPO_PAPEL_DEFECTO = -1;
        public static int VALOR_MAX_TIPO_PAPEL = 2;

        public const int CMD_POSPRINTER_DIO_DISTANCIA_SALIDA_NO_GRABA = 120;
        public const int CMD_POSPRINTER_DIO_DISTANCIA_SALIDA_GRABA = 125;
        public const int CLAVE_DISTANCIA_SALIDA_DEFECTO = -1;
        public static int VALOR_MAX_DISTANCIA_SALIDA = 200;
        public static int VALOR_MAX_DISTANCIA_ANTES_IMPRIMIR = 200;

        public const int CMD_POSPRINTER_DIO_CONTRASTE_LABELPRINTER_NO_GRABA = 130;
        public const int CMD_POSPRINTER_DIO_CONTRASTE_LABELPRINTER_GRABA = 135;
        public const int CLAVE_CONTRASTE_LABELPRINTER_DEFECTO = -1;
        public static int VALOR_MAX_CONTRASTE = 9;

        public const int CMD_POSPRINTER_DIO_DISTANCIA_OPTO_CABEZA_NO_GRABA = 140;
        public const int CMD_POSPRINTER_DIO_DISTANCIA_OPTO_CABEZA_GRABA = 145;
        public const int CLAVE_DISTANCIA_OPTO_CABEZA_DEFECTO = -1;
        public static int VALOR_MAX_DISTANCIA_OPTO = 600;

        public const int CMD_POSPRINTER_DIO_MODO_AVANCE_ENCABEZAMIENTO_NO_GRABA = 150;
        public const int CMD_POSPRINTER_DIO_MODO_AVANCE_ENCABEZAMIENTO_GRABA = 155;
        /// <summary>
        /// With VALOR_MAX_MODO_AVANCE at 1, only the two keys 0 and 1 fall inside the accepted
        /// range.
        /// </summary>
        public const int CLAVE_AVANCE_ENCABEZAMIENTO_NO_RETROCEDE = 0;
        public const int CLAVE_AVANCE_ENCABEZAMIENTO_RETROCEDE = 1;
        public const int CLAVE_AVANCE_ENCABEZAMIENTO_DEFECTO = -1;
        public static int VALOR_MAX_MODO_AVANCE = 1;

        public const int CMD_POSPRINTER_DIO_RECOGEDOR_NO_GRABA = 160;
        public const int CMD_POSPRINTER_DIO_RECOGEDOR_GRABA = 165;
        public const int CLAVE_RECOGEDOR_DESACTIVAR = 0;
        public const int CLAVE_RECOGEDOR_ACTIVAR = 1;
        public const int CLAVE_RECOGEDOR_DEFECTO = -1;
        public static int VALOR_MAX_RECOGEDOR = 1;

        public const int CMD_POSPRINTER_DIO_FRONTERA_NO_GRABA = 170;
        public const int CMD_POSPRINTER_DIO_FRONTERA_GRABA = 175;
        /// <summary>
        /// FRONTERA and VELOCIDAD have no VALOR_MAX field in this class.
        /// </summary>
        public const int CLAVE_FRONTERA_DEFECTO = -1;

        public const int CMD_POSPRINTER_DIO_VELOCIDAD_NO_GRABA = 180;
        public const int CMD_POSPRINTER_DIO_VELOCIDAD_GRABA = 185;
        public const int CLAVE_VELOCIDAD_DEFECTO = -1;

        public const int CMD_POSPRINTER_DIO_CONTRASTE_PRINTER_NO_GRABA = 190;
        public const int CMD_POSPRINTER_DIO_CONTRASTE_PRINTER_GRABA = 195;
        public const int CLAVE_CONTRASTE_PRINTER_DEFECTO = -1;
        public static int VALOR_MAX_POTEN = 127;

        public const int CMD_POSPRINTER_DIO_NUMERO_MILIMETROS = 200;

        public const int CMD_POSPRINTER_DIO_IMPRIME_BITMAP_MEMORIA = 205;
        public const int CMD_POSPRINTER_DIO_POSICION_X_BMP = 210;
        public const int CMD_POSPRINTER_DIO_POSICION_Y_BMP = 215;

        public const int CMD_POSPRINTER_DIO_GENERATE_AND_PRINT = 220;
        public const int CMD_POSPRINTER_DIO_GENERATE = 225;
        public const int CMD_POSPRINTER_DIO_HEADER_FILE = 230;
        public const int CMD_POSPRINTER_DIO_FOOTER_FILE = 235;
        public const int CMD_POSPRINTER_DIO_TICKET_FILE = 240;
        public const int CMD_POSPRINTER_DIO_VENDOR_NAME = 245;
        public const int CMD_POSPRINTER_DIO_TICKET_NUMBER = 250;

        public const int CMD_POSPRINTER_DIO_DENSIDAD_KY = 300;
        public const int CMD_POSPRINTER_DIO_VELOCIDAD_KY = 301;
        public static int VALOR_MAX_CONTRASTE_KY = 7;
        /// <summary>
        /// CONTRASTE_DEFECTO_KY is a real value inside 0..VALOR_MAX_CONTRASTE_KY, not a -1 marker
        /// like the CLAVE defaults.
        /// </summary>
        public static int CONTRASTE_DEFECTO_KY = 5;

        public static int FRECUENCIA_SONDEO_FALTA_PAPEL_KY = 15;
        public static int FRECUENCIA_BUCLE_AVANCE_PAPEL = 15;
        public static int MAX_DENSITY_KY = 9;
        public static int MAX_SPEED_KY = 9;

        // EXTENDED CMDS
        // 310 - 319
        public const int CMD_POSPRINTER_DIO_BMP_EXTENDED_GENERATE_AND_PRINT = 310;
        /// <summary>
        /// Only 310 to 315 of the 310–319 block are defined in this class.
        /// </summary>
        public const int CMD_POSPRINTER_DIO_BMP_EXTENDED_GENERATE = 311;
        public const int CMD_POSPRINTER_DIO_BMP_EXTENDED_TICKET_STATE = 312;
        public const int CMD_POSPRINTER_DIO_BMP_EXTENDED_FORMAT_FILE = 313;
        public const int CMD_POSPRINTER_DIO_BMP_EXTENDED_BMP_FILE_NAME = 314;
        public const int CMD_POSPRINTER_DIO_BMP_EXTENDED_OTHER_DATA = 315;

        // 320 - 329
        public const int CMD_POSPRINTER_DIO_SET_CONFIGURATION_XML = 320;

        // COMANDO GENERICO
        public const int CMD_POSPRINTER_DIO_GENERIC = 360;
        /// <summary>
        /// Device name and description take consecutive codes 370 and 371, above the generic code
        /// 360.
        /// </summary>
        public const int CMD_POSPRINTER_DIO_DEVICE_NAME = 370;
        public const int CMD_POSPRINTER_DIO_DEVICE_DESCRIPTION = 371;
    }
}
