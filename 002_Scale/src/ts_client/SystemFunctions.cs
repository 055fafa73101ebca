/*
 * Helpers for the scale client: an administrator-role check, hex formatting of a version and
 * checksum, and conversion between "key:value" strings and dictionaries. It also reads, writes and
 * crops type-0 WBMP images, loads printer settings from a configuration XML, and hashes files as
 * lowercase hex. The XML helpers form a chain. LeerSeccionXML finds a section, ValorXML and
 * ValorEntero read its Key values, and CargarValoresXML copies them by reflection onto the
 * properties of the configuration objects. Missing data gives null or int.MinValue rather than an
 * exception; a load error is logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Xml;
using ts_client.Structures_Printing;

namespace ts_client
{
    /// <summary>
    /// Funciones de sistema usadas por ts_client: permisos, checksums, parametros de display, imagenes WBMP y XML de configuracion de impresoras.
    /// </summary>
    internal static class SystemFunctions
    {
        // propiedad de la configuracion de impresora - clave en el XML del test de ajuste
        private static readonly string[,] clavesXML = { { "PaperType", "tipopapel" }, { "AdvanceMode", "modoavance" }, { "Contrast", "contraste" },
            { "DistanceFromExit", "distanciasalida" }, { "DistanceBeforePrint", "distanciaantesimprimir" }, { "PotValue", "potenciometro" },
            { "DistanceOpto", "distanciaopto" }, { "PaperRewinder", "rebobinadora" }, { "OptoHeadEnabled", "optoenboca" } };

        internal static bool IsUserAnAdmin()
        {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Version "x.y" (dos digitos hexadecimales) y checksum "ABCD" a partir de sus valores decimales; [2] une ambos.
        /// </summary>
        internal static string[] decToHexChecksum(string checksum, string version)
        {
            // The version becomes at least two uppercase hex digits: "18" gives "12", "300" gives
            // "12C". A null string converts to 0, and non-numeric text throws FormatException.
            string hexVersion = Convert.ToInt32(version).ToString("X2");
            // The dot goes before the last hex digit, so "12" becomes "1.2" and "12C" becomes
            // "12.C".
            hexVersion = hexVersion.Substring(0, hexVersion.Length - 1) + "." + hexVersion.Substring(hexVersion.Length - 1);
            // The checksum is padded to four digits, so "4660" gives "1234"; values above 65535
            // give more digits.
            string hexChecksum = Convert.ToInt32(checksum).ToString("X4");
            return new string[] { hexVersion, hexChecksum, hexVersion + " " + hexChecksum };
        }

        internal static Dictionary<string, string> ParametersStringToParametersDictionary(string parameters)
        {
            // Null or empty input gives an empty dictionary.
            Dictionary<string, string> result = new Dictionary<string, string>();
            // formato "Weight:1.850,Price:2.35" (cInfoSale.Product.DisplayParametersString); getParametersUpdateData separa con "<,>"
            foreach (string parameter in (parameters ?? "").Replace("<,>", ",").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Splitting at the first colon only keeps later colons in the value: "Time:10:30"
                // gives key "Time" and value "10:30". The key is trimmed but the value is not. A
                // part without a colon gets an empty value, and a repeated key keeps its last
                // value.
                string[] keyValue = parameter.Split(new char[] { ':' }, 2);
                result[keyValue[0].Trim()] = keyValue.Length > 1 ? keyValue[1] : "";
            }
            return result;
        }

        internal static string ParametersDictionaryToParametersString(Dictionary<string, string> parameters)
        {
            List<string> result = new List<string>();
            foreach (KeyValuePair<string, string> parameter in parameters)
            {
                result.Add(parameter.Key + ":" + parameter.Value);
            }
            // Pairs follow the dictionary's enumeration order and are written as they are, without
            // escaping.
            return string.Join(",", result.ToArray());
        }

        internal static void GetHeaderWBMP(string file, out int width, out int height, out int headerLength)
        {
            GetHeaderWBMP(File.ReadAllBytes(file), out width, out height, out headerLength);
        }

        /// <summary>
        /// Cabecera WBMP tipo 0: tipo, cabecera fija, anchura y altura en enteros multibyte (7 bits por byte).
        /// </summary>
        internal static void GetHeaderWBMP(byte[] data, out int width, out int height, out int headerLength)
        {
            // Bytes 0 and 1 are the type and the fixed header, so the dimensions start at offset
            // 2; afterwards headerLength points at the first pixel byte.
            headerLength = 2;
            width = LeerMultibyte(data, ref headerLength);
            height = LeerMultibyte(data, ref headerLength);
        }

        private static int LeerMultibyte(byte[] data, ref int pos)
        {
            int value = 0;
            byte b;
            do
            {
                b = data[pos++];
                // Each byte adds its low 7 bits, most significant group first, and a set high bit
                // means more bytes follow: 0x81 0x48 reads as 128 + 72 = 200. Reading past the end
                // of the array throws IndexOutOfRangeException.
                value = (value << 7) | (b & 127);
            }
            while ((b & 128) != 0);
            return value;
        }

        private static void EscribirMultibyte(List<byte> data, int value)
        {
            // The stack reverses the groups so the most significant comes first. Only the last
            // byte has no continuation bit: 200 is written as 0x81 0x48, and 0 as a single 0x00.
            Stack<byte> bytes = new Stack<byte>();
            bytes.Push((byte)(value & 127));
            while ((value >>= 7) > 0)
            {
                bytes.Push((byte)(128 | (value & 127)));
            }
            data.AddRange(bytes);
        }

        /// <summary>
        /// Recorta o completa en blanco cada fila de la imagen WBMP hasta la anchura dada. Devuelve el fichero nuevo.
        /// </summary>
        internal static string CropImage(string file, int width, int height)
        {
            byte[] source = File.ReadAllBytes(file);
            int sourceWidth, sourceHeight, headerLength;
            GetHeaderWBMP(source, out sourceWidth, out sourceHeight, out headerLength);
            // Rows are padded to whole bytes, so a width of 100 takes 13 bytes.
            int sourceRowBytes = (sourceWidth + 7) / 8;
            int destRowBytes = (width + 7) / 8;
            // The two zero bytes are the type-0 header and the fixed header, written before the
            // new dimensions.
            List<byte> dest = new List<byte> { 0, 0 };
            EscribirMultibyte(dest, width);
            EscribirMultibyte(dest, height);
            for (int row = 0; row < height; row++)
            {
                byte[] destRow = new byte[destRowBytes];
                for (int i = 0; i < destRowBytes; i++)
                {
                    int pos = headerLength + row * sourceRowBytes + i;
                    // In WBMP a 1 bit is white, so bytes past the source row, past the source
                    // height or past the end of the file become 255, eight white pixels.
                    destRow[i] = (i < sourceRowBytes && row < sourceHeight && pos < source.Length) ? source[pos] : (byte)255;
                }
                // When the image is widened, the padding bits of the last source byte are set to
                // white. For a source width of 10, 10 % 8 = 2 and the mask 255 >> 2 = 0x3F sets
                // the six padding bits of byte 1. When it is narrowed, the last byte keeps any
                // source bits that fall past the new width.
                if (sourceWidth < width && sourceWidth % 8 != 0)
                {
                    destRow[sourceRowBytes - 1] |= (byte)(255 >> (sourceWidth % 8));
                }
                dest.AddRange(destRow);
            }
            // The output goes next to the source with ".crop.wbmp" appended, replacing any earlier
            // crop.
            string destFile = file + ".crop.wbmp";
            File.WriteAllBytes(destFile, dest.ToArray());
            return destFile;
        }

        private static XmlNode LeerSeccionXML(string path, string section)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(path);
                // The result is null when no section has that name, as well as when the load fails
                // below.
                return doc.SelectSingleNode("//Section[@name='" + section + "']");
            }
            catch (Exception ex)
            {
                SimpleLogger.Logger.Error("XML [" + path + "]: " + ex.Message);
                return null;
            }
        }

        private static string ValorXML(XmlNode section, string key)
        {
            // A null section gives null, so a lookup chained on a missing section ends in null
            // instead of throwing.
            XmlNode value = section == null ? null : section.SelectSingleNode("Key[@name='" + key + "']/@value");
            return value == null ? null : value.Value;
        }

        private static int ValorEntero(XmlNode section, string key)
        {
            int result;
            // An absent or non-numeric value such as "abc" gives int.MinValue.
            return int.TryParse(ValorXML(section, key), out result) ? result : int.MinValue;
        }

        /// <summary>
        /// Carga en cada configuracion las claves de la seccion; las claves ausentes quedan en int.MinValue (no se envian).
        /// </summary>
        private static bool CargarValoresXML(XmlNode section, params object[] confs)
        {
            // False is returned only when the section itself is missing; missing keys still return
            // true.
            if (section == null)
            {
                return false;
            }
            foreach (object conf in confs)
            {
                for (int i = 0; i < clavesXML.GetLength(0); i++)
                {
                    // Properties are looked up on each object's runtime type, so a class without
                    // one of the names just skips that key. This lets conf and confEx share one
                    // table. Each matched property must be an int, or SetValue throws.
                    System.Reflection.PropertyInfo property = conf.GetType().GetProperty(clavesXML[i, 0]);
                    if (property != null)
                    {
                        // Every matched property is overwritten, even with int.MinValue.
                        property.SetValue(conf, ValorEntero(section, clavesXML[i, 1]), null);
                    }
                }
            }
            return true;
        }

        internal static bool CargarValoresXML_LP(string xml, out cLabelPrinterConf conf, out cLabelPrinterConfEx confEx)
        {
            conf = new cLabelPrinterConf();
            confEx = new cLabelPrinterConfEx();
            // Both out objects are always created, even when false is returned.
            return CargarValoresXML(LeerSeccionXML(xml, "Label Printer"), conf, confEx);
        }

        internal static bool CargarValoresXML_LP3(string xml, out cLabel3inchesPrinterConf conf, out int horizontalAdjust, out cLabel3inchesPrinterConfEx confEx)
        {
            conf = new cLabel3inchesPrinterConf();
            confEx = new cLabel3inchesPrinterConfEx();
            XmlNode section = LeerSeccionXML(xml, "Label3inchesPrinter");
            horizontalAdjust = ValorEntero(section, "ajustehorizontal");
            // Unlike the other keys, a missing horizontal adjustment becomes 0, not int.MinValue.
            if (horizontalAdjust == int.MinValue)
            {
                horizontalAdjust = 0;
            }
            return CargarValoresXML(section, conf, confEx);
        }

        internal static bool CargarValoresXML_TP(string xml, out cTicketPrinterConf conf)
        {
            conf = new cTicketPrinterConf();
            return CargarValoresXML(LeerSeccionXML(xml, "Ticket Printer"), conf);
        }

        internal static string GetValorXML(string path, string section, string key)
        {
            // The result is null if the file, section or key is missing.
            return ValorXML(LeerSeccionXML(path, section), key);
        }

        internal static string GetHash<T>(Stream stream) where T : HashAlgorithm
        {
            // The algorithm is created from T's simple name, such as "MD5"; T is not used
            // otherwise.
            using (HashAlgorithm algorithm = HashAlgorithm.Create(typeof(T).Name))
            {
                StringBuilder hex = new StringBuilder();
                foreach (byte b in algorithm.ComputeHash(stream))
                {
                    // Each byte gives two lowercase hex digits, so an MD5 hash is 32 characters.
                    hex.Append(b.ToString("x2"));
                }
                return hex.ToString();
            }
        }

        internal static long hex2decimal(string hex)
        {
            // "1A2B" gives 6699.
            return Convert.ToInt64(hex, 16);
        }

        internal static string computeFileNameMD5(string file)
        {
            // The file is opened read-only and closed once it has been hashed.
            using (FileStream stream = File.OpenRead(file))
            {
                return GetHash<MD5>(stream);
            }
        }
    }
}
