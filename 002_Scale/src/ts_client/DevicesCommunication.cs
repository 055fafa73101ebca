/*
 * Sends text commands through the shared Globals.oComm channel and turns the scale's replies into
 * string dictionaries. EjecutarComando builds the command line, checks the transport code, and
 * splits an "OK"/"FAIL" reply into a status word and a payload. For an OK payload it calls
 * GetHashMap, which picks a parsing scheme from the command name. That scheme either pairs
 * whitespace-separated tokens with one of the key arrays by position, or reads key=value tokens. A
 * FAIL reply, or an OK payload that GetHashMap accepts, gets a "result" entry holding TS_FAILED or
 * TS_SUCCESS, and the key arrays and message buffers are static and shared by every caller.
 */
using static ts_client.SimpleLogger;
using System;
using System.Collections.Generic;

namespace ts_client
{
    public class DevicesCommunication
    {
        /// <summary>
        /// Return codes expected from SendCommand; EjecutarComando treats any other value as a
        /// transport error and reports it with message 1007.
        /// </summary>
        internal static readonly int FAILED = -1;
        internal static readonly int SUCCESS = 0;
        /// <summary>
        /// String forms stored under the "result" key of returned dictionaries, so callers compare
        /// strings rather than ints.
        /// </summary>
        internal static readonly String TS_FAILED = "-1";
        internal static readonly String TS_SUCCESS = "0";
        /// <summary>
        /// Size in bytes of the shared mensaje buffer.
        /// </summary>
        internal static readonly int LONG_MENSAJE = 2048;

        public static readonly String[] clavesGetScaleDataForView_W =
           {"Type", "Tare", "Price", "Weight" ,"Quantity", "Total","hundred_gr_ind",
         "preset_tare_ind", "fixed_product_ind", "fixed_tare_ind", "stable_ind", "min_ind", "zero_ind",
          "next_trans_enabled_ind" , "min_for_sale_ind", "max_ind",  "total_length_err", "price_length_err" ,
        "weight_length_err", "tare_length_err", "quantity_length_err",
         "error",  "internal_counts", "Range", "LP_PaperStatus","TP_PaperStatus", "L3_PaperStatus",
         "tare_ind", "LP_OptoHeadStatus", "L3_OptoHeadStatus", "display_mode", "display_parameters"};

        public static readonly String[] clavesGetScaleDataForView_P =
           {"opto_sens_value", "prn_head_temp", "busy_ind", "ready_ind",
          "no_paper_ind", "door_ind" , "over heat_ind",  "config_memory_fail_ind", "error", "display_mode", "display_parameters"};

        public static readonly String[] clavesGetScaleDataForView_T =
        {"Weight","Tare","internal_counts","zero_internal_counts","nm_internal_counts","nm_zero_internal_counts","stable_ind","zero_ind",
         "min_ind", "max_ind", "errors_byte", "min_for_sale_ind", "Range", "tare_ind", "display_mode"};

        public static readonly String[] clavesGetScaleDataForView_A =
        {"internal_counts","Weight","errors_byte","stable_ind","zero_ind","sealed_ind", "display_mode"};

        /// <summary>
        /// Positional keys for getGeneralScaleData: GetHashMap pairs the n-th reply token with the
        /// n-th name and accepts the reply only when it has exactly 16 tokens, returning null
        /// otherwise.
        /// </summary>
        public static readonly String[] clavesGetGeneralScaleData =
        {"version","EEPROM_CRC","EEPROM_backups","sample_rate","Unit","range_num","disp_div_1","disp_div_2","weight_d_point","price_d_point","w_second_range","max_weight","cell_type","Currency","fw_version","business_version" };

        /// <summary>
        /// Positional keys for freezeScale; a reply with a token count other than 8 yields an empty
        /// map rather than null.
        /// </summary>
        public static readonly String[] clavesFreezeScale =
        { "Type", "Tare", "Price", "Weight", "Quantity", "Total", "hundred_gr_ind",
         "preset_tare_ind"};

        /// <summary>
        /// Positional keys for the three printer general-data commands, which expect exactly 2
        /// tokens, e.g. the payload "1.2 3.4" gives hw_version=1.2 and sw_version=3.4.
        /// </summary>
        public static readonly String[] clavesGetPrinterGeneralData =
        { "hw_version", "sw_version" };

        /// <summary>
        /// Static, so a single buffer is shared by every caller of the class; initVariables resets
        /// it together with longitudMensaje.
        /// </summary>
        private static byte[] mensaje = new byte[LONG_MENSAJE];

        private static short[] longitudMensaje = new short[1];

        /// <summary>
        /// Zeroes every byte of mensaje and the single length slot, which returns the shared
        /// buffers to an all-zero state for whichever caller uses them next.
        /// </summary>
        private static void initVariables()
        {
            for (int i = 0; i < mensaje.Length; i++)
            {
                mensaje[i] = 0;
            }

            for (int i = 0; i < longitudMensaje.Length; i++)
            {
                longitudMensaje[i] = 0;
            }
        }

        /// <summary>
        /// Returns null when the transport reports an unexpected code, the reply has no space, or
        /// GetHashMap rejects the payload. When leerRespuesta is false, a SUCCESS code whose reply
        /// has no "FAIL" short-circuits to {"result": "0"} without parsing. _throwException only
        /// changes the transport-error case.
        /// </summary>
        public static Dictionary<String, String> EjecutarComando(String comando, String parameters, bool leerRespuesta = false, bool _throwException = false)
        {
            Dictionary<String, String> result_hash = new Dictionary<String, String>();
            String response = "";

            Logger.Trace("EjecutarComando command: [" + comando + "] parameters: [" + parameters + "] leerRespuesta: [" + leerRespuesta.ToString() + "]");

            String sComand;
            // A non-empty parameter string is appended after ": ", e.g. freezeScale with "1" sends
            // "freezeScale: 1"; an empty string sends the bare command.
            if (!String.Equals(parameters, String.Empty, StringComparison.OrdinalIgnoreCase))
            {
                sComand = comando + ": " + parameters;
            }
            else
            {
                sComand = comando;
            }
            int result = Globals.oComm.SendCommand(sComand, out response);
            Logger.Trace("EjecutarComando sComand: [" + sComand + "] result: [" + result + "] response: [" + response + "]");
            // Only SUCCESS and FAILED are expected here; any other code is logged as error 1007
            // and then either thrown or returned as null.
            if (result != SUCCESS && result != FAILED)
            {
                Logger.Error(ExceptionsScale.getErrorMessage(1007));
                if (_throwException)
                {
                    throw new Exception(ExceptionsScale.getErrorMessage(1007));
                }
                return null;
            }
            else if (result == SUCCESS && !leerRespuesta && !response.Contains("FAIL"))
            {
                result_hash.Add("result", TS_SUCCESS);
                return result_hash;
            }

            Logger.Trace("Response from scale: " + response);
            // A reply with no space at all, such as a bare "OK" when leerRespuesta is true, is
            // rejected with null before splitting.
            if (!response.Contains(" "))
            {
                Logger.Error("Response from scale has incorrect format");
                return null;
            }

            // Splits into at most two parts, the status word and the whole remaining payload,
            // which GetHashMap splits further.
            String[] respuesta_partida = Globals.rgxWhiteSpace.Split(response.Trim(), 2);
            if (respuesta_partida.Length == 0)
            {
                Logger.Error("Response from scale has incorrect format");
                return null;
            }
            else if (String.Equals(respuesta_partida[0], "OK", StringComparison.OrdinalIgnoreCase))
            {
                //Deberia existir
                if (respuesta_partida.Length > 1)
                {
                    // A null from GetHashMap replaces result_hash, so the method returns null with
                    // no "result" key; if trimming leaves only the status word, the empty
                    // dictionary is returned without a "result" key.
                    result_hash = GetHashMap(comando, respuesta_partida[1]);
                    if (result_hash != null)
                    {
                        result_hash.Add("result", TS_SUCCESS);//retorno OK
                    }
                }
            }
            else if (String.Equals(respuesta_partida[0], "FAIL", StringComparison.OrdinalIgnoreCase))
            {
                //0 &#10004; Command was executed successfully
                //-1 &#10004; Command failed
                //22023 &#10004; Invalid command (frame not recognized)
                //22024 &#10004; Invalid parameter (frame recognized but the command doesn’t allow receive parameters or the parameter sent is wrong for the command)
                String codigoError = TS_FAILED;
                // "result" is always "-1" for FAIL; the device's own code, when present, goes
                // under "error" and is what gets logged, e.g. "FAIL 22023" yields result=-1 and
                // error=22023.
                result_hash.Add("result", codigoError);//retorno FAIL
                if (respuesta_partida.Length > 1)
                {
                    codigoError = respuesta_partida[1];
                    result_hash.Add("error", codigoError);
                }
                Logger.Error(ExceptionsScale.getErrorMessage(codigoError));
            }
            // A first token other than OK or FAIL reaches this point with an empty dictionary.
            return result_hash;
        }

        /// <summary>
        /// Parses the text after "OK" by command name, matched case-insensitively. Positional
        /// commands need an exact token count, while the configuration commands read key=value
        /// tokens. Unknown commands, malformed replies and count mismatches log a trace and return
        /// an empty map, except getGeneralScaleData, which returns null on a count mismatch. A key
        /// repeated in a configuration reply makes Dictionary.Add throw.
        /// </summary>
        internal static Dictionary<String, String> GetHashMap(String comando, String _respuesta)
        {
            Dictionary<String, String> _map = new Dictionary<String, String>();
            // Regex.Split cuts at every "=", so only the text before the first "=" and between the
            // first and second "=" is kept, as key and value.
            System.Text.RegularExpressions.Regex rgxEqual = new System.Text.RegularExpressions.Regex("=");
            //OK
            if (_respuesta.Contains(" "))
            {
                String[] sep_respuesta = Globals.rgxWhiteSpace.Split(_respuesta.Trim());
                if (sep_respuesta.Length == 0)
                {
                    Logger.Trace("Response from scale has incorrect format");
                    return _map;
                }
                else if (String.Equals(comando, "getGeneralScaleData", StringComparison.OrdinalIgnoreCase))
                {
                    if (sep_respuesta.Length == DevicesCommunication.clavesGetGeneralScaleData.Length)
                    {
                        for (int j = 0; j < DevicesCommunication.clavesGetGeneralScaleData.Length; j++)
                        {
                            String key = DevicesCommunication.clavesGetGeneralScaleData[j];
                            String value = sep_respuesta[j];
                            _map.Add(key, value);
                        }
                        return _map;
                    }
                    else
                    {
                        Logger.Trace("Response from scale has incorrect number of parameters");
                        return null;
                    }
                }
                else if (String.Equals(comando, "freezeScale", StringComparison.OrdinalIgnoreCase))
                {
                    if (sep_respuesta.Length == DevicesCommunication.clavesFreezeScale.Length)
                    {
                        for (int j = 0; j < DevicesCommunication.clavesFreezeScale.Length; j++)
                        {
                            String key = DevicesCommunication.clavesFreezeScale[j];
                            String value = sep_respuesta[j];
                            _map.Add(key, value);
                        }
                        return _map;
                    }
                    else
                    {
                        Logger.Trace("Response from scale has incorrect number of parameters");
                        return _map;
                    }
                }
                else if (String.Equals(comando, "getTicketPrinterGeneralData", StringComparison.OrdinalIgnoreCase) || String.Equals(comando, "getLabelPrinterGeneralData", StringComparison.OrdinalIgnoreCase) ||
                    String.Equals(comando, "getLabel3inchesPrinterGeneralData", StringComparison.OrdinalIgnoreCase))
                {
                    if (sep_respuesta.Length == DevicesCommunication.clavesGetPrinterGeneralData.Length)
                    {
                        for (int j = 0; j < DevicesCommunication.clavesGetPrinterGeneralData.Length; j++)
                        {
                            String key = DevicesCommunication.clavesGetPrinterGeneralData[j];
                            String value = sep_respuesta[j];
                            _map.Add(key, value);
                        }
                        return _map;
                    }
                    else
                    {
                        Logger.Trace("Response from scale has incorrect number of parameters");
                        return _map;
                    }
                }
                else if (String.Equals(comando, "getTicketPrinterConf", StringComparison.OrdinalIgnoreCase) || String.Equals(comando, "getLabelPrinterConf", StringComparison.OrdinalIgnoreCase) ||
                    String.Equals(comando, "getLabel3inchesPrinterConf", StringComparison.OrdinalIgnoreCase))
                {
                    // Each token is read as key=value; tokens without "=" are skipped, e.g.
                    // "speed=5 dark" gives only speed=5.
                    for (int j = 0; j < sep_respuesta.Length; j++)
                    {
                        String[] key_value = rgxEqual.Split(sep_respuesta[j]);
                        if (key_value.Length > 1)
                        {
                            String key = key_value[0];
                            String value = key_value[1];
                            _map.Add(key, value);
                        }
                    }
                    return _map;
                }
                else if (String.Equals(comando, "getScaleConf", StringComparison.OrdinalIgnoreCase))
                {
                    for (int j = 0; j < sep_respuesta.Length; j++)
                    {
                        // The first token of a getScaleConf reply is stored whole as sealed_ind,
                        // even if it contains "=", and only the remaining tokens are split as
                        // key=value pairs.
                        if (j == 0)
                        { //sealed_ind
                            _map.Add("sealed_ind", sep_respuesta[j]);
                        }
                        else
                        {
                            String[] key_value = rgxEqual.Split(sep_respuesta[j]);
                            if (key_value.Length > 1)
                            {
                                String key = key_value[0];
                                String value = key_value[1];
                                _map.Add(key, value);
                            }
                        }
                    }
                    return _map;
                }
                else
                {
                    Logger.Trace("Command unknown");
                    return _map;
                }
            }
            //OK
            else
            { //getTicketPrinterConf, getLabelPrinterConf, getScaleConf
                // A payload with no space is a single token. Only the configuration commands
                // accept it, and for getScaleConf that token is read as key=value rather than as
                // sealed_ind.
                if (String.Equals(comando, "getTicketPrinterConf", StringComparison.OrdinalIgnoreCase) || String.Equals(comando, "getLabelPrinterConf", StringComparison.OrdinalIgnoreCase) ||
                    String.Equals(comando, "getLabel3inchesPrinterConf", StringComparison.OrdinalIgnoreCase) || String.Equals(comando, "getScaleConf", StringComparison.OrdinalIgnoreCase))
                {
                    String[] key_value = rgxEqual.Split(_respuesta);
                    if (key_value.Length > 1)
                    {
                        String key = key_value[0];
                        String value = key_value[1];
                        _map.Add(key, value);
                    }
                    return _map;
                }
                else
                {
                    Logger.Trace("Response from scale has incorrect format");
                    return _map;
                }
            }
        }
    }

}
