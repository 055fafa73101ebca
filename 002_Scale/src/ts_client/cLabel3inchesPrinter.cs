/*
 * Drives a three-inch label printer by sending named text commands through
 * DevicesCommunication.EjecutarComando and turning each reply dictionary into an integer status.
 * Each public method that sends a command shares one State flag: it refuses to start while the
 * flag is busy, sets it busy, and resets it to idle in finally, so calls on one instance must not
 * overlap. The configuration read from or accepted by the device is cached in printerConf and
 * printerConfEx, and SetConf, SetConfXML and GenericDirectIO read that cache back.
 * GetLabelPrinterGeneralData has to run before the opto-related calls, because it is the only
 * method that sets isOptoheadCapable. Print widens or shifts WBMP images to 640 pixels through
 * RebuildImageFile before sending them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ts_client.Structures_Printing;
using System.IO;
using ts_client;


namespace ts_client
{
    /// <summary>
    /// Keeps state for each instance between calls: the busy flag, the cached configuration, the
    /// opto capability derived from the hardware version, and the horizontal pixel shift applied
    /// when printing.
    /// </summary>
    public class cLabel3inchesPrinter
    {

        #region atributos
        // State of the specifies printer object
        private int state = ScaleConst.POS_S_CLOSED;

        /// <summary>
        /// The public setter lets outside code change the flag directly. The methods below treat
        /// only POS_S_BUSY as blocking and write POS_S_IDLE in finally, so a value set here lasts
        /// only until the next guarded call finishes.
        /// </summary>
        public int State
        {
            get { return state; }
            set { state = value; }
        }

        /// <summary>
        /// Filled by GetLabelPrinterGeneralData from the device reply and returned unchanged by
        /// GenericDirectIO command 10. It stays empty until that call succeeds.
        /// </summary>
        private string versionSW = "";
        /// <summary>
        /// Filled together with versionSW and returned by GenericDirectIO command 11. Its part
        /// after the first dot decides isOptoheadCapable.
        /// </summary>
        private string versionHW = "";
        /// <summary>
        /// When true, the two-argument SetConf skips reading the adjust-test XML and reuses
        /// horizontalAdj instead.
        /// </summary>
        private bool cargadoXMLT_A;
        /// <summary>
        /// Set only by GetLabelPrinterGeneralData. While it is false, GenericDirectIO answers the
        /// opto and cut commands with 0 or 254 without talking to the device, and SetConfXML
        /// reports the opto value as 0.
        /// </summary>
        private bool isOptoheadCapable;
        /// <summary>
        /// Becomes true once an opto-head value has been read from or accepted by the device in
        /// GetConf, GetParam, SetParam or SetConf. It stops SetConf and GenericDirectIO from asking
        /// the device again, and nothing resets it.
        /// </summary>
        private bool optoHeadObtained;

        /// <summary>
        /// Holds only what a caller assigns. GetInfo returns the same object and nothing in this
        /// class fills it.
        /// </summary>
        public cInfoPrinting InfoPrinter
        {
            get { return infoPrinter; }
            set { infoPrinter = value; }
        }
        private cInfoPrinting infoPrinter;

        /// <summary>
        /// Exposes the cached configuration directly. Changes made through it are seen by SetConf,
        /// which copies four device-reported fields from it, and by SetConfXML, which falls back to
        /// its values.
        /// </summary>
        public cLabel3inchesPrinterConf PrinterConf
        {
            get { return printerConf; }
            set { printerConf = value; }
        }
        cLabel3inchesPrinterConf printerConf;

        /// <summary>
        /// Cached extended configuration holding the opto-head setting. GetParam, SetParam and
        /// SetConf create it on demand, and GetConf replaces it with a clone.
        /// </summary>
        private cLabel3inchesPrinterConfEx printerConfEx;

        /// <summary>
        /// Horizontal image shift in pixels used by Print: a positive value moves the image right
        /// and a negative one moves it left. Only SetConf changes it, and only with values within
        /// ±400, so it stays 0 until then.
        /// </summary>
        private int horizontalAdj;

        #endregion

        #region Finalizadores

        //Desctructor de la clase Printer
        ~cLabel3inchesPrinter()
        {
        }

        #endregion

        /// <summary>
        /// Sends the file path unchanged with the generic printLabel command and returns the raw
        /// reply, which may be null. Unlike the public methods it neither checks nor changes State,
        /// and it only logs a failed result.
        /// </summary>
        private Dictionary<string, string> sc_printBitMap(string _fileName)
        {

            Dictionary<string, string> ret = DevicesCommunication.EjecutarComando("printLabel", _fileName, false);

            if (ret != null && ret.ContainsKey("result"))
            {
                if (String.Equals(ret["result"], DevicesCommunication.TS_FAILED, StringComparison.OrdinalIgnoreCase))
                {
                    SimpleLogger.Logger.Error("PrintLabel response error[" + ret["error"] + "][" + ExceptionsScale.getErrorMessage(ret["error"]) + "]");
                }
            }
            else
            {
                SimpleLogger.Logger.Trace("PrintLabel response error");
            }
            return ret;
        }

        /// <summary>
        /// Advance label in correct place        
        /// CF-3849 - 13/01/2014
        /// US: 3363
        /// </summary>
        public int AdvanceLabel(String _parameters)
        {
            SimpleLogger.Logger.Trace("cLabel3inchesPrinter.AdvanceLabel");
            // The result starts as success. It changes only if the reply reports TS_FAILED, giving
            // the device error code when one is present or ScaleConst.FAILED otherwise, or if the
            // reply has no result key, giving DevicesCommunication.FAILED. _parameters is
            // forwarded to advanceLabel3inches as given.
            int error = ScaleConst.SUCCESS;

            // The busy check comes before try, so a rejected call leaves State untouched. Once
            // inside try, the finally block resets State to idle even when the command throws; the
            // same pattern repeats in every guarded method below.
            if (this.State == PosConst.POS_S_BUSY)
            {
                SimpleLogger.Logger.Error("Exception: Device busy");
                return ScaleConst.FAILED;
            }
            try
            {
                this.State = PosConst.POS_S_BUSY;

                Dictionary<string, string> ret = DevicesCommunication.EjecutarComando("advanceLabel3inches", _parameters, false);

                if (ret.ContainsKey("result"))
                {
                    if (String.Equals(ret["result"], DevicesCommunication.TS_FAILED, StringComparison.OrdinalIgnoreCase))
                    {
                        error = ScaleConst.FAILED;
                        if (ret.ContainsKey("error"))
                        {
                            // Device error codes arrive as strings. Convert.ToInt32 throws on a
                            // non-numeric code, and the catch block then logs and rethrows the
                            // exception.
                            error = Convert.ToInt32(ret["error"]);
                        }
                        SimpleLogger.Logger.Error("AdvanceLabel3inches response error[" + ret["error"] + "][" + ExceptionsScale.getErrorMessage(ret["error"]) + "]");
                    }
                }
                else
                {
                    SimpleLogger.Logger.Trace("AdvanceLabel3inches response error: [" + error.ToString() + "]");
                    error = DevicesCommunication.FAILED;
                }

                return error;
            }
            catch (Exception e)
            {
                SimpleLogger.Logger.Error("Exception AdvanceLabel3inches --> " + e.Message);
                throw e;
            }
            finally
            {
                this.State = ScaleConst.POS_S_IDLE;
            }
        
        }

        /// <summary>
        /// Advance label until paper exit      
        /// CF-3849 - 13/01/2014
        /// US: 3363
        /// </summary>
        public int AdvanceToNextLabel()
        {
            SimpleLogger.Logger.Trace("cLabel3inchesPrinter.AdvanceToNextLabel");
            // Handles the request and reply the same way as AdvanceLabel.
            // advanceToNextLabel3inches takes no arguments, so an empty parameter string is sent.
            int error = ScaleConst.SUCCESS;

            if (this.State == PosConst.POS_S_BUSY)
            {
                SimpleLogger.Logger.Error("Exception: Device busy");
                return ScaleConst.FAILED;
            }
            try
            {
                this.State = PosConst.POS_S_BUSY;

                Dictionary<string, string> ret = DevicesCommunication.EjecutarComando("advanceToNextLabel3inches", "", false);

                if (ret.ContainsKey("result"))
                {
                    if (String.Equals(ret["result"], DevicesCommunication.TS_FAILED, StringComparison.OrdinalIgnoreCase))
                    {
                        error = ScaleConst.FAILED;
                        if (ret.ContainsKey("error"))
                        {
                            error = Convert.ToInt32(ret["error"]);
                        }
                        SimpleLogger.Logger.Error("AdvanceToNextLabel3inches response error[" + ret["error"] + "][" + ExceptionsScale.getErrorMessage(ret["error"]) + "]");
                    }
                }
                else
                {
                    SimpleLogger.Logger.Trace("AdvanceToNextLabel3inches response error: [" + error.ToString() + "]");
                    error = DevicesCommunication.FAILED;
                }

                return error;
            }
            catch (Exception e)
            {
                SimpleLogger.Logger.Error("Exception AdvanceToNextLabel3inches --> " + e.Message);
                throw e;
            }
            finally
            {
                this.State = ScaleConst.POS_S_IDLE;
            }
        
        }

        /// <summary>
        /// Print data in label printer
        /// - CF-3849 - US 3363 - 09/01/2014
        ///     + Añadida chequeo de reescalado de imagen
        /// - US: 3363
        ///  - 09/01/2014
        /// </summary>
        /// <returns></returns>
        public int Print(String _fileName)
        {
            // Holds the path actually sent to the device. The finally block deletes it when it
            // differs from _fileName, which covers both the temporary copy and a rebuilt image.
            string fileNameAux = string.Empty;
            SimpleLogger.Logger.Trace("Label3inchesPrinter.Print");
            int error = ScaleConst.SUCCESS;

            if (this.State == PosConst.POS_S_BUSY)
            {
                SimpleLogger.Logger.Error("Exception: Device busy");
                return ScaleConst.FAILED;
            }
            try
            {
                this.State = PosConst.POS_S_BUSY;

                // A path containing a space is copied to a fixed path without spaces, overwriting
                // any earlier copy; the other commands in this class pass their arguments as
                // space-separated lists. For example, a name like "my label.wbmp" splits into two
                // parts, so the copy is sent instead of the original.
                if (_fileName.Split(new char[] { ' ' }).Length > 1)
                {
                    // Creates the folder on demand so that File.Copy does not fail on a missing
                    // directory.
                    if (!Directory.Exists("C:\\tmp"))
                    {
                        Directory.CreateDirectory("C:\\tmp");
                    }
                    fileNameAux = "C:\\tmp\\tmplabel3.wbmp";
                    File.Copy(_fileName, fileNameAux, true);
                }
                else
                {
                    fileNameAux = _fileName;
                }

                // -------Ini-- CF-3849 - US 3363 - 09/01/2014
                //      Chequeo de cambio de anchura (640 píxeles estimado) para modificar la imagen
                int wAux = 0;
                int hAux = 0;
                int nUnusedBit_Aux = 0;

                // Reads width and height from the WBMP header of the file that will be sent; the
                // third output is not used.
                SystemFunctions.GetHeaderWBMP(fileNameAux, out wAux, out hAux, out nUnusedBit_Aux);

                // Rebuilds the image when it is not 640 pixels wide or when a horizontal shift is
                // set. For example, a 576-pixel image with horizontalAdj 0 is rebuilt to 640
                // pixels with a 16-pixel (2-byte) right margin, while a 640-pixel image with
                // horizontalAdj 0 is sent as is.
                if (wAux != 640 || horizontalAdj != 0)
                {
                    // The rebuilt file is written next to its source as "<source>.tmp.wbmp" and
                    // replaces fileNameAux, so the finally block deletes the rebuilt file.
                    fileNameAux = RebuildImageFile(fileNameAux, 640, horizontalAdj, 16);
                }
                // -------Fin-- CF-3849 - US 3363 - 09/01/2014


                Dictionary<string, string> ret = DevicesCommunication.EjecutarComando("printLabel3inches", fileNameAux, false);

                // The reply is handled as in AdvanceLabel: a failed result maps to the device
                // error code, and a missing result key maps to DevicesCommunication.FAILED.
                if (ret.ContainsKey("result"))
                {
                    if (String.Equals(ret["result"], DevicesCommunication.TS_FAILED, StringComparison.OrdinalIgnoreCase))
                    {
                        error = ScaleConst.FAILED;
                        if (ret.ContainsKey("error"))
                        {
                            error = Convert.ToInt32(ret["error"]);
                        }
                        SimpleLogger.Logger.Error("LabelPrinter.Print response error[" + ret["error"] + "][" + ExceptionsScale.getErrorMessage(ret["error"]) + "]");
                    }
                }
                else
                {
                    SimpleLogger.Logger.Trace("LabelPrinter.Print response error: [" + error.ToString() + "]");
                    error = DevicesCommunication.FAILED;
                }

                return error;
            }
            catch (Exception e)
            {
                SimpleLogger.Logger.Error("Exception Ticket loadControlValues --> " + e.Message);
                throw e;
            }
            finally
            {
                this.State = ScaleConst.POS_S_IDLE;
                // Deletion errors are swallowed so that a locked or missing temporary file cannot
                // replace the method's return value or its exception.
                if (fileNameAux != string.Empty)
                {
                    if (fileNameAux != _fileName)
                    {
                        try
                        {
                            File.Delete(fileNameAux);
                        }
                        catch { }
                    }
                }
            }
            
        }

        /// <summary>
        /// Obtain label printer info. Not used yet
        /// CF-3849 - 09/01/2014
        /// US: 3363
        /// </summary>
        public cInfoPrinting GetInfo(out int error)
        {
            // error is always 0 and the object assigned through InfoPrinter is returned, possibly
            // null. No device call is made.
            error = 0;
            return this.infoPrinter;
        }
        


        /// <summary>
        /// Retrieves the Label printer configuration.
        /// CF-3849 - 09/01/2014
        /// US: 3363
        /// </summary>
        public int GetConf(out cLabel3inchesPrinterConf _printerConf)
        {
            // The extended configuration is still read and cached by the full overload, but it is
            // not handed back to the caller of this overload.
            cLabel3inchesPrinterConfEx _printerConfEx = new cLabel3inchesPrinterConfEx();
            return GetConf(out _printerConf, out _printerConfEx);
        }
        //CF-3849 - 09/01/2014
        public int GetConf(out cLabel3inchesPrinterConf _printerConf, out cLabel3inchesPrinterConfEx _printerConfEx)
        {
            SimpleLogger.Logger.Trace("GetLabelPrinterConf");
            // Fresh output objects are created before the busy check. A busy or failed call
            // therefore still hands back non-null objects whose fields keep their constructor
            // defaults.
            int error = ScaleConst.SUCCESS;
            _printerConf = new cLabel3inchesPrinterConf();
            _printerConfEx = new cLabel3inchesPrinterConfEx();

            if (this.State == PosConst.POS_S_BUSY)
            {
                SimpleLogger.Logger.Error("Exception: Device busy");
                return ScaleConst.FAILED;
            }
            try
            {
                this.State = PosConst.POS_S_BUSY;

                // The leading number is the count of keys that follow, here 13 for the 13 keys
                // listed. Adding or removing a key means changing this number and the reply
                // parsing below.
                string countpar = "13";
                countpar += " 0_0_1";
                countpar += " 0_2_1";
                countpar += " 0_1_1";
                countpar += " 0_3_2";
                countpar += " 0_4_2";
                countpar += " 0_7_1"; // CF-3849 - 09/01/2014
                countpar += " 0_8_2"; 
                countpar += " 0_9_2";
                countpar += " 0_15_2"; // CF-3849 - 09/01/2014
                countpar += " 0_16_2"; // CF-3849 - 09/01/2014
                countpar += " 0_17_2"; // CF-3849 - 09/01/2014
                countpar += " 0_18_1"; // CF-3849 - 09/01/2014
                countpar += " 0_10_1"; // CF-3849 - 09/01/2014

                Dictionary<string, string> ret = DevicesCommunication.EjecutarComando("getLabel3inchesPrinterConf", countpar, true);

                if (ret != null && ret.ContainsKey("result"))
                {
                    if (String.Equals(ret["result"], DevicesCommunication.TS_FAILED, StringComparison.OrdinalIgnoreCase))
                    {
                        error = ScaleConst.FAILED;
                        if (ret.ContainsKey("error"))
                        {
                            error = Convert.ToInt32(ret["error"]);
                        }
                        SimpleLogger.Logger.Error("LabelPrinter.GetLabel3inchesPrinterConf response error[" + ret["error"] + "][" + ExceptionsScale.getErrorMessage(ret["error"]) + "]");
                        // On a device failure nothing is cached and the outputs keep their
                        // defaults.
                        return error;
                    }
                    else
                    {
                        #region Impresora de Etiquetas 3"
                        // Each key is optional in the reply; a missing key leaves that field at
                        // its constructor default in both the output and the cache.
                        if (ret.ContainsKey("0_0_1"))
                        {
                            _printerConf.PaperType = Convert.ToInt32(ret["0_0_1"]);
                        }
                        if (ret.ContainsKey("0_2_1"))
                        {
                            _printerConf.Contrast = Convert.ToInt32(ret["0_2_1"]);
                        }
                        if (ret.ContainsKey("0_1_1"))
                        {
                            _printerConf.AdvanceMode = Convert.ToInt32(ret["0_1_1"]);
                        }
                        if (ret.ContainsKey("0_3_2"))
                        {
                            _printerConf.DistanceFromExit = Convert.ToInt32(ret["0_3_2"]);
                        }
                        if (ret.ContainsKey("0_4_2"))
                        {
                            _printerConf.DistanceBeforePrint = Convert.ToInt32(ret["0_4_2"]);
                        }
                        // -------Ini-- CF-3849 - US 3363 - 09/01/2014
                        if (ret.ContainsKey("0_7_1"))
                        {
                            _printerConf.PotValue = Convert.ToInt32(ret["0_7_1"]);
                        }
                        // -------Fin-- CF-3849 - US 3363 - 09/01/2014

                        if (ret.ContainsKey("0_8_2"))
                        {
                            _printerConf.NoPaperBound = Convert.ToInt32(ret["0_8_2"]);
                        }
                        if (ret.ContainsKey("0_9_2"))
                        {
                            _printerConf.LabelBound = Convert.ToInt32(ret["0_9_2"]);
                        }
                        // -------Ini-- CF-3849 - US 3363 - 09/01/2014
                        if (ret.ContainsKey("0_15_2"))
                        {
                            _printerConf.MotorSpeed = Convert.ToInt32(ret["0_15_2"]);
                        }
                        if (ret.ContainsKey("0_16_2"))
                        {
                            _printerConf.PrinterWidth = Convert.ToInt32(ret["0_16_2"]);
                        }
                        if (ret.ContainsKey("0_17_2"))
                        {
                            _printerConf.DistanceOpto = Convert.ToInt32(ret["0_17_2"]);
                        }
                        if (ret.ContainsKey("0_18_1"))
                        {
                            _printerConf.PaperRewinder = Convert.ToInt32(ret["0_18_1"]);
                        }    
                        // -------Fin-- CF-3849 - US 3363 - 09/01/2014
                        if (ret.ContainsKey("0_10_1"))
                        {
                            _printerConfEx.OptoHeadEnabled = Convert.ToInt32(ret["0_10_1"]);
                            // Records that the opto value is known, so later SetConf and
                            // GenericDirectIO calls do not ask the device again.
                            optoHeadObtained = true;
                        }
                        // The cache receives clones rather than the instances handed to the
                        // caller.
                        printerConf = (cLabel3inchesPrinterConf)_printerConf.Clone();
                        printerConfEx = (cLabel3inchesPrinterConfEx)_printerConfEx.Clone();
                        return error;
                        #endregion
                    }
                }
                else
                {
                    SimpleLogger.Logger.Trace("LabelPrinter.GetLabel3inchesPrinterConf response error: [" + error.ToString() + "]");
                    // A null reply, or one without a result key, is reported as
                    // DevicesCommunication.FAILED and leaves the cache unchanged.
                    error = DevicesCommunication.FAILED;
                    return error;
                }
                
            }
            catch (Exception e)
            {
                SimpleLogger.Logger.Error("Exception Labaler loadControlValues --> " + e.Message);
                throw e;
            }
            finally
            {
                this.State = ScaleConst.POS_S_IDLE;
            }

        }

        /// <summary>
        /// Sends the label printer configuration to RAM
        /// </summary>
        public int SetConf(cLabel3inchesPrinterConf _printerConf)
        {
            // Passes onlyRAM false, so the values are sent with saveInd=1 and the adjust-test XML
            // supplies the horizontal adjust.
            return SetConf(_printerConf, false);
        }

        /// <summary>
        /// Sets a single parameter of the label printer in RAM
        /// </summary>
        public int SetParam(ScaleConsTech.TECH_IMP_PARAMS _paramType, string _value)
        {
            // Passes onlyRAM true, so the value is written with saveInd=0.
            return SetParam(_paramType, _value, true);
        }

        /// <summary>
        /// Sets a single parameter of the label printer
        /// Formato: [cantidad de parámetros] saveInd=[0 RAM / 1 flash] [parámetro]=[valor]
        /// </summary>
        public int SetParam(ScaleConsTech.TECH_IMP_PARAMS _paramType, string _value, bool onlyRAM)
        {
            SimpleLogger.Logger.Trace("SetParam");
            int error = ScaleConst.SUCCESS;

            if (this.State == PosConst.POS_S_BUSY)
            {
                SimpleLogger.Logger.Error("Exception: Device busy");
                return ScaleConst.FAILED;
            }
            // An empty value is rejected before State changes. A null value does not equal the
            // empty string here, so it passes this check.
            if (String.Equals(_value, string.Empty, StringComparison.OrdinalIgnoreCase))
            {
                SimpleLogger.Logger.Error("cLabel3inchesPrinter.SetParam Parameter[" + _paramType + "] Invalid Value[" + _value + "]");
                return ScaleConst.FAILED;
            }
            try
            {
                // El potenciómetro digital sólo se modifica desde el test de ajuste
                if (!ts_client.IsTestAdj)
                {
                    // Outside the adjust test, both digital-pot parameters report SUCCESS without
                    // sending anything and without touching State.
                    if (_paramType == ScaleConsTech.TECH_IMP_PARAMS.DIGITAL_POT_VALUE_LB || _paramType == ScaleConsTech.TECH_IMP_PARAMS.DIGITAL_POT_VALUE_PP)
                    {
                        return ScaleConst.SUCCESS;
                    }
                }

                this.State = PosConst.POS_S_BUSY;

                // Builds "2 saveInd=<0|1> <name>=<value>", where 2 counts the saveInd entry and
                // the single parameter. For example, CONTRAST with "5" in RAM gives "2 saveInd=0
                // <name>=5", the name taken from PAR_TECH_IMP_PARAMS indexed by the enum value.
                string countpar = "2";
                if (onlyRAM)
                {
                    countpar += " saveInd=0";
                }
                else
                {
                    countpar += " saveInd=1";
                }
                countpar = countpar + " " + ScaleConsTech.PAR_TECH_IMP_PARAMS[(int)_paramType] + "=" + _value;

                Dictionary<string, string> ret = DevicesCommunication.EjecutarComando("updateLabel3inchesPrinterConf", countpar, false);

                if (ret != null && ret.ContainsKey("result"))
                {
                    if (String.Equals(ret["result"], DevicesCommunication.TS_FAILED, StringComparison.OrdinalIgnoreCase))
                    {
                        error = ScaleConst.FAILED;
                        if (ret.ContainsKey("error"))
                        {
                            error = Convert.ToInt32(ret["error"]);
                        }
                        SimpleLogger.Logger.Error("cLabel3inchesPrinter.SetParam response error[" + ret["error"] + "][" + ExceptionsScale.getErrorMessage(ret["error"]) + "]");
                    }
                }
                else
                {
                    SimpleLogger.Logger.Trace("cLabel3inchesPrinter.SetParam response error: [" + error.ToString() + "]");
                    error = DevicesCommunication.FAILED;
                }

                // The cache is updated only after the device accepts the value, and the cached
                // objects are created if needed. Parameters not listed below, such as
                // DIGITAL_POT_VALUE_LB, are sent but not mirrored. Listed parameters need a
                // numeric value, because Convert.ToInt32 throws otherwise.
                if (error == 0)
                {
                    if (printerConf == null)
                    {
                        printerConf = new cLabel3inchesPrinterConf();
                    }
                    if (printerConfEx == null)
                    {
                        printerConfEx = new cLabel3inchesPrinterConfEx();
                    }

                    if (_paramType == ScaleConsTech.TECH_IMP_PARAMS.ADVANCE_MODE)
                    {
                        printerConf.AdvanceMode = Convert.ToInt32(_value);
                    }
                    else if (_paramType == ScaleConsTech.TECH_IMP_PARAMS.CONTRAST)
                    {
                        printerConf.Contrast = Convert.ToInt32(_value);
                    }
                    else if (_paramType == ScaleConsTech.TECH_IMP_PARAMS.DISTANCE_FROM_EXIT)
                    {
                        printerConf.DistanceFromExit = Convert.ToInt32(_value);
                    }
                    else if (_paramType == ScaleConsTech.TECH_IMP_PARAMS.DISTANCE_BEFORE_PRINT)
                    {
                        printerConf.DistanceBeforePrint = Convert.ToInt32(_value);
                    }
                    else if (_paramType == ScaleConsTech.TECH_IMP_PARAMS.PAPER_REWINDER)
                    {
                        printerConf.PaperRewinder = Convert.ToInt32(_value);
                    }
                    else if (_paramType == ScaleConsTech.TECH_IMP_PARAMS.PAPER_TYPE)
                    {
                        printerConf.PaperType = Convert.ToInt32(_value);
                    }
                    else if (_paramType == ScaleConsTech.TECH_IMP_PARAMS.DISTANCE_OPTO_THERMAL_HEAD)
                    {
                        printerConf.DistanceOpto = Convert.ToInt32(_value);
                    }
                    else if (_paramType == ScaleConsTech.TECH_IMP_PARAMS.DIGITAL_POT_VALUE_PP)
                    {
                        printerConf.PotValue = Convert.ToInt32(_value);
                    }
                    else if (_paramType == ScaleConsTech.TECH_IMP_PARAMS.OPTO_HEAD_ENABLE)
                    {
                        printerConfEx.OptoHeadEnabled = Convert.ToInt32(_value);
                        optoHeadObtained = true;
                    }
                }

                return error;
            }
            catch (Exception e)
            {
                SimpleLogger.Logger.Error("Exception Labaler loadControlValues --> " + e.Message);
                throw e;
            }
            finally
            {
                this.State = ScaleConst.POS_S_IDLE;
            }
        }

        /// <summary>
        /// Sends the label printer configuration, taking the horizontal adjust
        /// and the extended configuration from the adjust test XML
        /// </summary>
        public int SetConf(cLabel3inchesPrinterConf _printerConf, bool onlyRAM)
        {
            int horizontalAdjust = 0;
            cLabel3inchesPrinterConf printerConfXML = new cLabel3inchesPrinterConf();
            cLabel3inchesPrinterConfEx printerConfExXML = new cLabel3inchesPrinterConfEx();

            // Unless cargadoXMLT_A is set, the horizontal adjust and extended configuration come
            // from the adjust-test XML. The base configuration read from that XML is discarded and
            // _printerConf is what gets sent. A failed load returns -1 without touching the
            // device.
            if (!cargadoXMLT_A)
            {
                string pathXML = Path.GetFullPath(ScaleConst.pathTestAjuste + "\\CurrentConfig\\configparamlabel3inchesprinter.xml");
                // Falls back to a path relative to the current directory when the file is not
                // found under pathTestAjuste.
                if (!File.Exists(pathXML))
                {
                    pathXML = Path.GetFullPath("..\\DalbebexTestAjuste\\CurrentConfig\\configparamlabel3inchesprinter.xml");
                }
                if (!SystemFunctions.CargarValoresXML_LP3(pathXML, out printerConfXML, out horizontalAdjust, out printerConfExXML))
                {
                    return -1;
                }
            }
            else
            {
                // Reusing horizontalAdj means the four-argument SetConf only writes back the value
                // it already holds.
                horizontalAdjust = horizontalAdj;
            }

            // In the skip branch a freshly constructed extended object is passed. The XML-based
            // opto fallback in the four-argument overload needs null, so it does not run on that
            // path.
            return SetConf(_printerConf, onlyRAM, horizontalAdjust, printerConfExXML);
        }

        /// <summary>
        /// Sends the label printer configuration.
        /// Sólo se envían los parámetros con valor distinto de int.MinValue
        /// </summary>
        public int SetConf(cLabel3inchesPrinterConf _printerConf, bool onlyRAM, int _horizontalAdjust, cLabel3inchesPrinterConfEx _printerConfEx)
        {
            SimpleLogger.Logger.Trace("SetLabel3InchesPrinterConf (OnlyRAM: )" + onlyRAM.ToString());
            int error = ScaleConst.SUCCESS;

            if (this.State == PosConst.POS_S_BUSY)
            {
                SimpleLogger.Logger.Error("Exception: Device busy");
                return ScaleConst.FAILED;
            }
            try
            {
                this.State = PosConst.POS_S_BUSY;

                // The adjust is accepted only within ±400 pixels and only when it is neither
                // int.MinValue nor int.MaxValue; any other value leaves the previous
                // horizontalAdj. For example, 500 is ignored, while -120 is stored and shifts
                // later prints 120 pixels left.
                if (_horizontalAdjust != int.MinValue && _horizontalAdjust != int.MaxValue && Math.Abs(_horizontalAdjust) <= 400)
                {
                    horizontalAdj = _horizontalAdjust;
                }

                // countpar starts with " saveInd=…", and the count is put in front at the end,
                // once it is known.
                string countpar = "";
                if (onlyRAM)
                {
                    countpar += " saveInd=0";
                }
                else
                {
                    countpar += " saveInd=1";
                }

                // paramCount starts at 1 to count the saveInd entry. A field holding int.MinValue
                // is not sent.
                int paramCount = 1;
                if (_printerConf.PaperType != int.MinValue)
                {
                    countpar += " 0_0_1=" + _printerConf.PaperType.ToString();
                    paramCount++;
                }
                if (_printerConf.Contrast != int.MinValue)
                {
                    countpar += " 0_2_1=" + _printerConf.Contrast.ToString();
                    paramCount++;
                }
                if (_printerConf.AdvanceMode != int.MinValue)
                {
                    countpar += " 0_1_1=" + _printerConf.AdvanceMode.ToString();
                    paramCount++;
                }
                if (_printerConf.DistanceFromExit != int.MinValue)
                {
                    countpar += " 0_3_2=" + _printerConf.DistanceFromExit.ToString();
                    paramCount++;
                }
                if (_printerConf.DistanceBeforePrint != int.MinValue)
                {
                    countpar += " 0_4_2=" + _printerConf.DistanceBeforePrint.ToString();
                    paramCount++;
                }
                // The pot value is sent only during the adjust test, matching the rule in
                // SetParam.
                if (ts_client.IsTestAdj && _printerConf.PotValue != int.MinValue)
                {
                    countpar += " 0_7_1=" + _printerConf.PotValue.ToString();
                    paramCount++;
                }
                if (_printerConf.DistanceOpto != int.MinValue)
                {
                    countpar += " 0_17_2=" + _printerConf.DistanceOpto.ToString();
                    paramCount++;
                }
                if (_printerConf.PaperRewinder != int.MinValue)
                {
                    countpar += " 0_18_1=" + _printerConf.PaperRewinder.ToString();
                    paramCount++;
                }

                // Opto en boca: si no se ha recibido, se toma del XML del test de ajuste
                if (_printerConfEx == null && !ts_client.IsTestAdj && isOptoheadCapable && !optoHeadObtained)
                {
                    // Runs only when no extended configuration was given, outside the adjust test,
                    // on opto-capable hardware whose opto value is still unknown. A missing or
                    // non-numeric XML value becomes int.MinValue, and only values from 0 to 3 are
                    // accepted: "2" is used, "7" is ignored.
                    string optoXML = SystemFunctions.GetValorXML(ScaleConst.pathTestAjuste + "\\CurrentConfig\\configparamlabel3inchesprinter.xml", "Label3inchesPrinter", "optoenboca");
                    int optoValue = int.MinValue;
                    if (!int.TryParse(optoXML, out optoValue))
                    {
                        optoValue = int.MinValue;
                    }
                    if (optoValue >= 0 && optoValue <= 3)
                    {
                        _printerConfEx = new cLabel3inchesPrinterConfEx();
                        _printerConfEx.OptoHeadEnabled = optoValue;
                    }
                }

                // A usable opto value is appended as 0_10_1. If none was found, the device is
                // queried instead, which fills the cache and optoHeadObtained but sends nothing.
                if (_printerConfEx != null && _printerConfEx.OptoHeadEnabled != int.MinValue)
                {
                    countpar += " 0_10_1=" + _printerConfEx.OptoHeadEnabled.ToString();
                    paramCount++;
                }
                else if (_printerConfEx == null && !ts_client.IsTestAdj && isOptoheadCapable && !optoHeadObtained)
                {
                    string value = "";
                    // State is set idle first because GetParam refuses to run while busy.
                    // GetParam's finally block also leaves State idle, so the rest of this call
                    // runs with the flag idle.
                    this.State = ScaleConst.POS_S_IDLE;
                    GetParam(ScaleConsTech.TECH_IMP_PARAMS.OPTO_HEAD_ENABLE, out value);
                }

                // Copies four fields that the device reports but this method never sends from the
                // cache into the caller's object, which is changed in place. This happens even
                // when nothing is sent afterwards.
                if (printerConf != null)
                {
                    _printerConf.NoPaperBound = printerConf.NoPaperBound;
                    _printerConf.LabelBound = printerConf.LabelBound;
                    _printerConf.MotorSpeed = printerConf.MotorSpeed;
                    _printerConf.PrinterWidth = printerConf.PrinterWidth;
                }

                // Only saveInd was added, so no command is sent and 0 is returned.
                if (paramCount == 1)
                {
                    return 0;
                }

                // Example: with Contrast 5 and AdvanceMode 1 set, every other field int.MinValue,
                // onlyRAM true and no opto value, the string becomes "3 saveInd=0 0_2_1=5
                // 0_1_1=1".
                countpar = paramCount.ToString() + countpar;

                Dictionary<string, string> ret = DevicesCommunication.EjecutarComando("updateLabel3inchesPrinterConf", countpar, false);

                if (ret != null && ret.ContainsKey("result"))
                {
                    if (String.Equals(ret["result"], DevicesCommunication.TS_FAILED, StringComparison.OrdinalIgnoreCase))
                    {
                        error = ScaleConst.FAILED;
                        if (ret.ContainsKey("error"))
                        {
                            error = Convert.ToInt32(ret["error"]);
                        }
                        SimpleLogger.Logger.Error("UpdateLabelPrinterConf response error[" + ret["error"] + "][" + ExceptionsScale.getErrorMessage(ret["error"]) + "]");
                    }
                }
                else
                {
                    SimpleLogger.Logger.Trace("UpdateLabelPrinterConf response error: [" + error.ToString() + "]");
                    error = DevicesCommunication.FAILED;
                }

                // On success the sent fields are merged into the cache, which is created if
                // needed. Fields holding int.MinValue leave the cached values as they were.
                if (error == 0)
                {
                    if (printerConf == null)
                    {
                        printerConf = new cLabel3inchesPrinterConf();
                    }
                    if (printerConfEx == null)
                    {
                        printerConfEx = new cLabel3inchesPrinterConfEx();
                    }
                    if (_printerConf.PaperType != int.MinValue)
                    {
                        printerConf.PaperType = _printerConf.PaperType;
                    }
                    if (_printerConf.Contrast != int.MinValue)
                    {
                        printerConf.Contrast = _printerConf.Contrast;
                    }
                    if (_printerConf.AdvanceMode != int.MinValue)
                    {
                        printerConf.AdvanceMode = _printerConf.AdvanceMode;
                    }
                    if (_printerConf.DistanceFromExit != int.MinValue)
                    {
                        printerConf.DistanceFromExit = _printerConf.DistanceFromExit;
                    }
                    if (_printerConf.DistanceBeforePrint != int.MinValue)
                    {
                        printerConf.DistanceBeforePrint = _printerConf.DistanceBeforePrint;
                    }
                    if (_printerConf.PotValue != int.MinValue)
                    {
                        printerConf.PotValue = _printerConf.PotValue;
                    }
                    if (_printerConf.DistanceOpto != int.MinValue)
                    {
                        printerConf.DistanceOpto = _printerConf.DistanceOpto;
                    }
                    if (_printerConf.PaperRewinder != int.MinValue)
                    {
                        printerConf.PaperRewinder = _printerConf.PaperRewinder;
                    }
                    if (_printerConfEx != null && _printerConfEx.OptoHeadEnabled != int.MinValue)
                    {
                        printerConfEx.OptoHeadEnabled = _printerConfEx.OptoHeadEnabled;
                        optoHeadObtained = true;
                    }
                }

                return error;
            }
            catch (Exception e)
            {
                SimpleLogger.Logger.Error("Exception Labaler loadControlValues --> " + e.Message);
                throw e;
            }
            finally
            {
                this.State = ScaleConst.POS_S_IDLE;
            }
        }

        /// <summary>
        /// Obtains HW and SW versions of the label printer
        /// Desde la versión HW x.2 la impresora dispone de opto en boca
        /// </summary>
        public int GetLabelPrinterGeneralData(out string _hw, out string _sw)
        {
            SimpleLogger.Logger.Trace("Label3inchesPrinter.GetLabelPrinterGeneralData");
            int error = ScaleConst.SUCCESS;
            _hw = "";
            _sw = "";

            // Refuses before the busy check when the global L3 status is not ACTIVE; _hw and _sw
            // then stay empty.
            if (ts_client.L3_STATUS != ScaleEnums.DeviceStatus.ACTIVE)
            {
                SimpleLogger.Logger.Trace("Device not ACTIVE [" + ts_client.L3_STATUS.ToString() + "]");
                return ScaleConst.FAILED;
            }
            if (this.State == PosConst.POS_S_BUSY)
            {
                SimpleLogger.Logger.Error("Exception: Device busy");
                return ScaleConst.FAILED;
            }
            try
            {
                this.State = PosConst.POS_S_BUSY;

                Dictionary<string, string> ret = DevicesCommunication.EjecutarComando("getLabel3inchesPrinterGeneralData", "", true);

                if (ret != null && ret.ContainsKey("result"))
                {
                    if (String.Equals(ret["result"], DevicesCommunication.TS_FAILED, StringComparison.OrdinalIgnoreCase))
                    {
                        error = ScaleConst.FAILED;
                        if (ret.ContainsKey("error"))
                        {
                            error = Convert.ToInt32(ret["error"]);
                        }
                        SimpleLogger.Logger.Error("GetLabel3inchesPrinterGeneralData response error[" + ret["error"] + "][" + ExceptionsScale.getErrorMessage(ret["error"]) + "]");
                        return error;
                    }
                    else
                    {
                        // The reply keys come from clavesGetPrinterGeneralData, with index 0
                        // holding the hardware version and index 1 the software version. A missing
                        // key leaves that output empty.
                        if (ret.ContainsKey(DevicesCommunication.clavesGetPrinterGeneralData[0]))
                        {
                            _hw = ret[DevicesCommunication.clavesGetPrinterGeneralData[0]];
                        }
                        if (ret.ContainsKey(DevicesCommunication.clavesGetPrinterGeneralData[1]))
                        {
                            _sw = ret[DevicesCommunication.clavesGetPrinterGeneralData[1]];
                        }
                        // The versions are stored even when a key was missing, so GenericDirectIO
                        // commands 10 and 11 can return empty strings after a successful call.
                        versionSW = _sw;
                        versionHW = _hw;

                        // Opto capability is derived from the number between the first and second
                        // dots of the hardware version. For example, "1.2" gives 2 and is capable,
                        // "3.1" gives 1 and is not, and "4" or "1.a" gives 0 and is not. Each
                        // successful call overwrites the previous result.
                        string[] hwParts = versionHW.Split(new char[] { '.' });
                        int minorVersion = 0;
                        if (hwParts.Length >= 2)
                        {
                            int.TryParse(hwParts[1], out minorVersion);
                        }
                        if (minorVersion >= 2)
                        {
                            isOptoheadCapable = true;
                        }
                        else
                        {
                            isOptoheadCapable = false;
                        }
                        return error;
                    }
                }
                else
                {
                    SimpleLogger.Logger.Trace("GetLabel3inchesPrinterGeneralData response error: [" + error.ToString() + "]");
                    error = DevicesCommunication.FAILED;
                    return error;
                }
            }
            catch (Exception e)
            {
                SimpleLogger.Logger.Error("Exception GetLabel3inchesPrinterGeneralData --> " + e.Message);
                throw e;
            }
            finally
            {
                this.State = ScaleConst.POS_S_IDLE;
            }
        }

        /// <summary>
        /// Enables or disables the paper status check of the label printer
        /// </summary>
        public int CheckPaperStatus(bool enable)
        {
            int error = ScaleConst.SUCCESS;
            string parameters = string.Empty;
            // The argument is "L3" when enabling the check and "NO" when disabling it.
            if (enable)
            {
                parameters = "L3";
            }
            else
            {
                parameters = "NO";
            }

            // Needs the global L3 status ACTIVE, as GetLabelPrinterGeneralData and cutPaper also
            // do.
            if (ts_client.L3_STATUS != ScaleEnums.DeviceStatus.ACTIVE)
            {
                SimpleLogger.Logger.Trace("Device not ACTIVE [" + ts_client.L3_STATUS.ToString() + "]");
                return ScaleConst.FAILED;
            }
            if (this.State == PosConst.POS_S_BUSY)
            {
                SimpleLogger.Logger.Error("Exception: Device busy");
                return ScaleConst.FAILED;
            }
            try
            {
                this.State = PosConst.POS_S_BUSY;

                Dictionary<string, string> ret = DevicesCommunication.EjecutarComando("checkPaperStatus", parameters, false);

                if (ret != null && ret.ContainsKey("result"))
                {
                    if (String.Equals(ret["result"], DevicesCommunication.TS_FAILED, StringComparison.OrdinalIgnoreCase))
                    {
                        error = ScaleConst.FAILED;
                        if (ret.ContainsKey("error"))
                        {
                            error = Convert.ToInt32(ret["error"]);
                        }
                        SimpleLogger.Logger.Error("checkPaperStatus response error[" + ret["error"] + "][" + ExceptionsScale.getErrorMessage(ret["error"]) + "]");
                    }
                    // Returns the device code on a failed result and success for any other result.
                    return error;
                }
                else
                {
                    SimpleLogger.Logger.Trace("checkPaperStatus response error: [" + error.ToString() + "]");
                    error = DevicesCommunication.FAILED;
                    return error;
                }
            }
            catch (Exception e)
            {
                SimpleLogger.Logger.Error("Exception checkPaperStatus --> " + e.Message);
                throw e;
            }
            finally
            {
                this.State = ScaleConst.POS_S_IDLE;
            }
        }

        /// <summary>
        /// Generic direct IO over the label printer.
        /// Devuelve 1 si el comando no se reconoce
        /// </summary>
        public object GenericDirectIO(int command, object data)
        {
            // Unknown command numbers fall through the switch and return this 1. The returned type
            // depends on the command (int, string or bool), so callers must cast according to the
            // command number.
            object result = 1;

            switch (command)
            {
                // Anchura de la etiqueta en píxeles
                case 1:
                    // This value matches the width that Print rebuilds every image to.
                    result = 640;
                    break;
                // Margen en píxeles entre el borde y la zona de impresión
                case 2:
                    result = 8;
                    break;
                // Altura de la etiqueta en píxeles
                case 3:
                    result = 200;
                    break;
                // Versiones SW y HW
                case 10:
                    // Returns the cached version strings, which stay empty until
                    // GetLabelPrinterGeneralData has succeeded; no device call is made.
                    result = versionSW;
                    break;
                case 11:
                    result = versionHW;
                    break;
                // Opto en boca
                case 12:
                    // Returns the bool set by GetLabelPrinterGeneralData.
                    result = isOptoheadCapable;
                    break;
                // Returns the cached opto value, asking the device through GetParam first when it
                // is not yet known. Hardware without opto support gives 0 without a device call.
                case 13:
                    if (!isOptoheadCapable)
                    {
                        result = 0;
                        break;
                    }
                    if (!optoHeadObtained)
                    {
                        string value = "";
                        // GetParam's status and its value output are not used; the answer comes
                        // from the cache that GetParam fills.
                        GetParam(ScaleConsTech.TECH_IMP_PARAMS.OPTO_HEAD_ENABLE, out value);
                    }
                    result = printerConfEx.OptoHeadEnabled;
                    break;
                // Opto en boca en RAM
                case 14:
                    // Hardware without opto support gets 254. Otherwise the result is SetParam's
                    // status, and data must be the value as a string.
                    if (!isOptoheadCapable)
                    {
                        result = 254;
                        break;
                    }
                    result = SetParam(ScaleConsTech.TECH_IMP_PARAMS.OPTO_HEAD_ENABLE, (string)data, true);
                    break;
                // Opto en boca en flash
                case 15:
                    if (!isOptoheadCapable)
                    {
                        result = 254;
                        break;
                    }
                    result = SetParam(ScaleConsTech.TECH_IMP_PARAMS.OPTO_HEAD_ENABLE, (string)data, false);
                    break;
                case 20:
                    // Returns ts_client.OptoHeadValueL3 unchanged, without a device call.
                    result = ts_client.OptoHeadValueL3;
                    break;
                // Corte de papel
                case 30:
                    // Cutting needs opto support and returns 254 without it. An unknown opto value
                    // is read first through command 13, whose result is discarded, and then
                    // cutPaper's status is returned.
                    if (!isOptoheadCapable)
                    {
                        return 254;
                    }
                    if (!optoHeadObtained)
                    {
                        GenericDirectIO(13, null);
                    }
                    result = cutPaper();
                    break;
            }

            return result;
        }

        /// <summary>
        /// Sends the label printer configuration read from an XML file
        /// </summary>
        public int SetConfXML(string XML, bool onlyRAM, out int paperType, out int exitDistance, out int rewinder, out int advanceMode, out int contrast)
        {
            // Discards the opto value reported by the full overload.
            int optoHeadEnabled = 0;
            return SetConfXML(XML, onlyRAM, out paperType, out exitDistance, out rewinder, out advanceMode, out contrast, out optoHeadEnabled);
        }

        /// <summary>
        /// Sends the label printer configuration read from an XML file.
        /// Los valores no presentes en el XML se devuelven con la configuración actual
        /// </summary>
        public int SetConfXML(string XML, bool onlyRAM, out int paperType, out int exitDistance, out int rewinder, out int advanceMode, out int contrast, out int _optoHeadEnabled)
        {
            cLabel3inchesPrinterConf printerConfXML = new cLabel3inchesPrinterConf();
            cLabel3inchesPrinterConfEx printerConfExXML = new cLabel3inchesPrinterConfEx();
            // The outputs start at 0 so that they are set even when loading fails and -1 is
            // returned.
            paperType = 0;
            exitDistance = 0;
            rewinder = 0;
            advanceMode = 0;
            contrast = 0;
            _optoHeadEnabled = 0;
            int horizontalAdjust = 0;

            if (!SystemFunctions.CargarValoresXML_LP3(XML, out printerConfXML, out horizontalAdjust, out printerConfExXML))
            {
                return -1;
            }

            // Each output takes the XML value unless it is int.MinValue, in which case the cached
            // printerConf value is used; printerConf must already exist, for example after
            // GetConf. Example: with contrast missing from the XML and a cached contrast of 4,
            // contrast returns 4, but no contrast is sent.
            if (printerConfXML.PaperType != int.MinValue)
            {
                paperType = printerConfXML.PaperType;
            }
            else
            {
                paperType = printerConf.PaperType;
            }
            if (printerConfXML.DistanceFromExit != int.MinValue)
            {
                exitDistance = printerConfXML.DistanceFromExit;
            }
            else
            {
                exitDistance = printerConf.DistanceFromExit;
            }
            if (printerConfXML.PaperRewinder != int.MinValue)
            {
                rewinder = printerConfXML.PaperRewinder;
            }
            else
            {
                rewinder = printerConf.PaperRewinder;
            }
            if (printerConfXML.AdvanceMode != int.MinValue)
            {
                advanceMode = printerConfXML.AdvanceMode;
            }
            else
            {
                advanceMode = printerConf.AdvanceMode;
            }
            if (printerConfXML.Contrast != int.MinValue)
            {
                contrast = printerConfXML.Contrast;
            }
            else
            {
                contrast = printerConf.Contrast;
            }
            // A horizontal adjust missing from the XML falls back to the current horizontalAdj.
            if (horizontalAdjust == int.MinValue)
            {
                horizontalAdjust = horizontalAdj;
            }

            // The opto output is 0 on hardware without opto support; otherwise it is the XML value
            // or, failing that, the cached value.
            if (isOptoheadCapable)
            {
                if (printerConfExXML.OptoHeadEnabled != int.MinValue)
                {
                    _optoHeadEnabled = printerConfExXML.OptoHeadEnabled;
                }
                else
                {
                    _optoHeadEnabled = printerConfEx.OptoHeadEnabled;
                }
            }
            else
            {
                _optoHeadEnabled = 0;
            }

            // When the XML holds an opto value, this XML's horizontal adjust and extended
            // configuration are sent along with it. Otherwise the two-argument SetConf sends
            // printerConfXML with the given onlyRAM and takes its horizontal adjust from the
            // adjust-test XML, not from this file.
            if (isOptoheadCapable && printerConfExXML.OptoHeadEnabled != int.MinValue)
            {
                return SetConf(printerConfXML, onlyRAM, horizontalAdjust, printerConfExXML);
            }
            return SetConf(printerConfXML, onlyRAM);
        }

        /// <summary>
        /// Rebuilds a WBMP image with the width of the label printer,
        /// desplazando la imagen horizontalmente "offset" píxeles y
        /// rellenando con blanco los márgenes
        /// </summary>
        private string RebuildImageFile(string source, int destWidth, int offset, int rightMargin)
        {
            // The output goes beside the source with ".tmp.wbmp" appended; File.WriteAllBytes
            // overwrites any file already there.
            string destFile = source + ".tmp.wbmp";
            int sourceWidth = 0;
            int height = 0;
            // 25 bytes leave room for the header built below, which uses at most 6.
            byte[] header = new byte[25];
            byte[] sourceData = File.ReadAllBytes(source);
            int sourceHeaderLength = 0;
            // The right margin is converted to whole bytes, rounding halves away from zero. Print
            // passes 16 pixels, which gives 2; 12 pixels would also give 2, and 11 pixels would
            // give 1.
            int marginBytes = Convert.ToInt32(Math.Round((decimal)(rightMargin / 8d), 0, MidpointRounding.AwayFromZero));

            // The byte-array overload returns the source header length, used below as the offset
            // of the first pixel row.
            SystemFunctions.GetHeaderWBMP(sourceData, out sourceWidth, out height, out sourceHeaderLength);

            // Rows hold one bit per pixel and are padded to whole bytes: 576 pixels give 72 bytes
            // and 577 give 73; the 640-pixel destination gives 80.
            int sourceRowBytes = sourceWidth / 8;
            if (sourceWidth % 8 != 0)
            {
                sourceRowBytes++;
            }
            int destRowBytes = destWidth / 8;
            if (destWidth % 8 != 0)
            {
                destRowBytes++;
            }

            // row holds the unshifted output row with its padding. shiftedRow is a separate work
            // copy, so shifting never disturbs the padding that row keeps for the following rows.
            byte[] row = new byte[destRowBytes];
            byte[] shiftedRow = new byte[destRowBytes];

            // Cabecera WBMP: tipo y cabecera fija a 0, después anchura y altura multibyte
            int headerLength = 2;
            // Bytes 0 and 1 stay 0 from array initialization. Width and height use the WBMP
            // multi-byte form, limited here to two bytes: the first byte has its high bit set plus
            // the upper part, and the second holds the low 7 bits. For example, 640 gives 0x85
            // 0x00 and a height of 200 gives 0x81 0x48.
            if (destWidth > 127)
            {
                header[headerLength] = 128;
                header[headerLength] += (byte)(destWidth >> 7 & 255);
                headerLength++;
                header[headerLength] = (byte)(destWidth & 127);
                headerLength++;
            }
            else
            {
                header[headerLength] = (byte)(destWidth & 127);
                headerLength++;
            }
            if (height > 127)
            {
                header[headerLength] = 128;
                header[headerLength] += (byte)(height >> 7 & 255);
                headerLength++;
                header[headerLength] = (byte)(height & 127);
                headerLength++;
            }
            else
            {
                header[headerLength] = (byte)(height & 127);
                headerLength++;
            }

            // The output size is the header plus destRowBytes for each row; 640 by 200 gives 6 +
            // 80*200 = 16006 bytes.
            byte[] destData = new byte[headerLength + destRowBytes * height];
            Buffer.BlockCopy(header, 0, destData, 0, headerLength);
            int destPos = headerLength;

            // The offset is split into whole bytes and leftover bits: 10 gives byteShift 1 and
            // bitShift 2. carryMask selects the bits that move into the neighbouring byte: the low
            // bits (3) for a right shift, or the high bits (0xC0) for a left shift.
            int byteShift = Math.Abs(offset) / 8;
            int bitShift = Math.Abs(offset) % 8;
            byte carryMask = (byte)(Math.Pow(2d, (double)Math.Abs(bitShift)) - 1d);
            if (offset < 0)
            {
                carryMask <<= 8 - Math.Abs(bitShift);
            }
            // During a left shift, fillBits sets the low bits vacated at the right end to 1s, like
            // the 255 padding. carryBits is the distance the carried bits move.
            byte fillBits = (byte)(Math.Pow(2d, (double)Math.Abs(bitShift)) - 1d);
            byte shiftBits = (byte)Math.Abs(bitShift);
            byte carryBits = (byte)(8 - shiftBits);

            int rowIndex = 0;

            // Left padding is the space left over after the source row and the right margin,
            // clamped at 0, then moved by the whole-byte part of the offset. Example with 576
            // pixels into 640: 80-72-2 gives 6 bytes, offset 10 gives 7, and offset -10 gives 5.
            int leftPadding = destRowBytes - sourceRowBytes - marginBytes;
            if (leftPadding < 0)
            {
                leftPadding = 0;
            }
            if (offset > 0)
            {
                leftPadding += byteShift;
            }
            else
            {
                leftPadding -= byteShift;
            }
            if (leftPadding < 0)
            {
                leftPadding = 0;
            }

            // Right padding is the byte part of a negative offset plus the margin, with the margin
            // capped at the free space. Example with 576 pixels and a 2-byte margin: offset 10
            // gives 2 and offset -10 gives 3, so the copied width is 80-2-7 = 71 or 80-3-5 = 72
            // bytes.
            int rightPadding = 0;
            if (offset < 0)
            {
                rightPadding = byteShift;
            }
            if (sourceRowBytes < destRowBytes)
            {
                if (marginBytes > destRowBytes - sourceRowBytes)
                {
                    rightPadding += destRowBytes - sourceRowBytes;
                }
                else
                {
                    rightPadding += marginBytes;
                }
            }

            // The 255 padding bytes are written into row once, before the loop. Each row copy
            // below fills only the part between them, so the padding persists for every row.
            byte[] rightFill = new byte[rightPadding];
            for (int i = 0; i < rightPadding; i++)
            {
                rightFill[i] = 255;
            }
            byte[] leftFill = new byte[leftPadding];
            for (int i = 0; i < leftPadding; i++)
            {
                leftFill[i] = 255;
            }

            if (rightFill.Length != 0)
            {
                Buffer.BlockCopy(rightFill, 0, row, destRowBytes - rightFill.Length, rightFill.Length);
            }
            if (leftFill.Length != 0)
            {
                Buffer.BlockCopy(leftFill, 0, row, 0, leftFill.Length);
            }

            do
            {
                // Copies destRowBytes - rightPadding - leftPadding bytes from the start of each
                // source row. When this is less than sourceRowBytes, the right end of the source
                // row is dropped, for example 71 of 72 bytes with offset 10. A source wider than
                // 640 pixels is cut to its first 80 bytes.
                Buffer.BlockCopy(sourceData, sourceHeaderLength + rowIndex * sourceRowBytes, row, leftPadding, destRowBytes - rightPadding - leftPadding);

                // The sub-byte remainder is shifted across the whole row; with bitShift 0 the
                // padded row is used as it is.
                if (bitShift > 0 && offset != 0)
                {
                    Buffer.BlockCopy(row, 0, shiftedRow, 0, destRowBytes);
                    if (offset > 0)
                    {
                        // The right shift walks from the last byte down, so each byte reads its
                        // left neighbour before that neighbour is shifted. Example with bitShift
                        // 2: 0b10110111 becomes 0b00101101, then takes the low two bits of the
                        // previous byte into its top two bits.
                        for (int i = destRowBytes - 1; i >= 0; i--)
                        {
                            shiftedRow[i] = (byte)(shiftedRow[i] >> shiftBits);
                            if (i > 0)
                            {
                                shiftedRow[i] += (byte)((shiftedRow[i - 1] & carryMask) << carryBits);
                            }
                        }
                    }
                    else
                    {
                        // The left shift walks forward for the same reason, pulling the high bits
                        // of the next byte into the low bits; the last byte gets fillBits instead.
                        for (int i = 0; i < destRowBytes; i++)
                        {
                            shiftedRow[i] = (byte)(shiftedRow[i] << shiftBits);
                            if (i < destRowBytes - 1)
                            {
                                shiftedRow[i] += (byte)((shiftedRow[i + 1] & carryMask) >> carryBits);
                            }
                            else
                            {
                                shiftedRow[i] += fillBits;
                            }
                        }
                    }
                    Buffer.BlockCopy(shiftedRow, 0, destData, destPos, destRowBytes);
                }
                else
                {
                    Buffer.BlockCopy(row, 0, destData, destPos, destRowBytes);
                }

                destPos += destRowBytes;
                rowIndex++;
            } while (rowIndex < height);

            // The whole image is written in one call; the reassignments afterwards only drop the
            // references to the buffers.
            File.WriteAllBytes(destFile, destData);
            sourceData = new byte[0];
            destData = new byte[0];
            return destFile;
        }

        /// <summary>
        /// Reads a single parameter of the label printer and updates the stored configuration
        /// </summary>
        public int GetParam(ScaleConsTech.TECH_IMP_PARAMS _paramType, out string value)
        {
            SimpleLogger.Logger.Trace("GetParam");
            int error = ScaleConst.SUCCESS;
            // value is set to empty and is not filled from the reply. The value read reaches
            // callers through the cached configuration, which is how GenericDirectIO and SetConf
            // use it.
            value = "";

            if (this.State == PosConst.POS_S_BUSY)
            {
                SimpleLogger.Logger.Error("Exception: Device busy");
                return ScaleConst.FAILED;
            }
            try
            {
                this.State = PosConst.POS_S_BUSY;

                // The request is "1 <name>", with the name taken from PAR_TECH_IMP_PARAMS indexed
                // by the enum value, and it is sent with getLabelPrinterConf.
                string countpar = "1";
                countpar = countpar + " " + ScaleConsTech.PAR_TECH_IMP_PARAMS[(int)_paramType];

                Dictionary<string, string> ret = DevicesCommunication.EjecutarComando("getLabelPrinterConf", countpar, true);

                if (ret != null && ret.ContainsKey("result"))
                {
                    if (String.Equals(ret["result"], DevicesCommunication.TS_FAILED, StringComparison.OrdinalIgnoreCase))
                    {
                        error = ScaleConst.FAILED;
                        if (ret.ContainsKey("error"))
                        {
                            error = Convert.ToInt32(ret["error"]);
                        }
                        SimpleLogger.Logger.Error("LabelPrinter.GetParam response error[" + ret["error"] + "][" + ExceptionsScale.getErrorMessage(ret["error"]) + "]");
                        return error;
                    }
                    else
                    {
                        // Every known key in the reply is written into the cache, not only the
                        // requested one, and the cache is created if it is missing.
                        if (printerConf == null)
                        {
                            printerConf = new cLabel3inchesPrinterConf();
                        }
                        if (printerConfEx == null)
                        {
                            printerConfEx = new cLabel3inchesPrinterConfEx();
                        }

                        if (ret.ContainsKey("0_0_1"))
                        {
                            printerConf.PaperType = Convert.ToInt32(ret["0_0_1"]);
                        }
                        if (ret.ContainsKey("0_2_1"))
                        {
                            printerConf.Contrast = Convert.ToInt32(ret["0_2_1"]);
                        }
                        if (ret.ContainsKey("0_1_1"))
                        {
                            printerConf.AdvanceMode = Convert.ToInt32(ret["0_1_1"]);
                        }
                        if (ret.ContainsKey("0_3_2"))
                        {
                            printerConf.DistanceFromExit = Convert.ToInt32(ret["0_3_2"]);
                        }
                        if (ret.ContainsKey("0_4_2"))
                        {
                            printerConf.DistanceBeforePrint = Convert.ToInt32(ret["0_4_2"]);
                        }
                        if (ret.ContainsKey("0_7_1"))
                        {
                            printerConf.PotValue = Convert.ToInt32(ret["0_7_1"]);
                        }
                        if (ret.ContainsKey("0_8_2"))
                        {
                            printerConf.NoPaperBound = Convert.ToInt32(ret["0_8_2"]);
                        }
                        if (ret.ContainsKey("0_9_2"))
                        {
                            printerConf.LabelBound = Convert.ToInt32(ret["0_9_2"]);
                        }
                        if (ret.ContainsKey("0_15_2"))
                        {
                            printerConf.MotorSpeed = Convert.ToInt32(ret["0_15_2"]);
                        }
                        if (ret.ContainsKey("0_16_2"))
                        {
                            printerConf.PrinterWidth = Convert.ToInt32(ret["0_16_2"]);
                        }
                        if (ret.ContainsKey("0_17_2"))
                        {
                            printerConf.DistanceOpto = Convert.ToInt32(ret["0_17_2"]);
                        }
                        if (ret.ContainsKey("0_18_1"))
                        {
                            printerConf.PaperRewinder = Convert.ToInt32(ret["0_18_1"]);
                        }
                        if (ret.ContainsKey("0_10_1"))
                        {
                            printerConfEx.OptoHeadEnabled = Convert.ToInt32(ret["0_10_1"]);
                            optoHeadObtained = true;
                        }
                        return error;
                    }
                }
                else
                {
                    SimpleLogger.Logger.Trace("LabelPrinter.GetLabelPrinterConf response error: [" + error.ToString() + "]");
                    error = DevicesCommunication.FAILED;
                    return error;
                }
            }
            catch (Exception e)
            {
                SimpleLogger.Logger.Error("Exception Labaler loadControlValues --> " + e.Message);
                throw e;
            }
            finally
            {
                this.State = ScaleConst.POS_S_IDLE;
            }
        }

        /// <summary>
        /// Cuts the paper of the label printer
        /// </summary>
        public int cutPaper()
        {
            SimpleLogger.Logger.Trace("cLabel3inchesPrinter.Cutpaper");
            int error = ScaleConst.SUCCESS;
            // cutPaperLP takes no arguments, so an empty parameter string is sent.
            string parameters = string.Empty;

            // Needs L3_STATUS ACTIVE and an idle State. GenericDirectIO command 30 calls this
            // method after its own opto checks.
            if (ts_client.L3_STATUS != ScaleEnums.DeviceStatus.ACTIVE)
            {
                SimpleLogger.Logger.Trace("Device not ACTIVE [" + ts_client.L3_STATUS.ToString() + "]");
                return ScaleConst.FAILED;
            }
            if (this.State == PosConst.POS_S_BUSY)
            {
                SimpleLogger.Logger.Error("Exception: Device busy");
                return ScaleConst.FAILED;
            }
            try
            {
                this.State = PosConst.POS_S_BUSY;

                Dictionary<string, string> ret = DevicesCommunication.EjecutarComando("cutPaperLP", parameters, false);

                if (ret != null && ret.ContainsKey("result"))
                {
                    if (String.Equals(ret["result"], DevicesCommunication.TS_FAILED, StringComparison.OrdinalIgnoreCase))
                    {
                        error = ScaleConst.FAILED;
                        if (ret.ContainsKey("error"))
                        {
                            error = Convert.ToInt32(ret["error"]);
                        }
                        SimpleLogger.Logger.Error("cutPaperLP response error[" + ret["error"] + "][" + ExceptionsScale.getErrorMessage(ret["error"]) + "]");
                    }
                }
                else
                    error = DevicesCommunication.FAILED;
                return error;
            }
            catch (Exception e)
            {
                SimpleLogger.Logger.Error("Exception checkPaperStatus --> " + e.Message);
                throw e;
            }
            finally
            {
                this.State = ScaleConst.POS_S_IDLE;
            }
        }
    }
}
