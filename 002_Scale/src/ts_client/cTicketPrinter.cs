/*
 * Drives a ticket printer through DevicesCommunication.EjecutarComando: each device operation
 * builds a text parameter string, sends a named command, and turns the returned key/value
 * dictionary into an integer status. The state field works as an in-use flag. The device
 * operations refuse to start while it is busy, set it busy for the command, and reset it to idle
 * in a finally block. GetConf reads seven settings and caches them in printerConf; SetConf and
 * SetParam write values to the device and fold accepted ones back into that cache. SetConf and
 * SetConfXML read from the cache, so calling GetConf first gives them a populated one.
 * GetTicketPrinterGeneralData stores the software string that GenericDirectIO later reports.
 */
namespace ts_client
{
    using System;
    using System.CodeDom.Compiler;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.IO.Pipes;
    using System.Management;
    using System.Runtime.CompilerServices;
    using System.Windows.Forms;
    using global::ts_client.Structures_Daemon;
    using global::ts_client.Structures_Printing;

    /// <summary>
    /// Each device method returns an int status: the success value, a device error code, or one of
    /// the FAILED constants. Exceptions from communication or value parsing are logged and rethrown
    /// rather than turned into a status.
    /// </summary>
    public class cTicketPrinter
    {
        /// <summary>
        /// Starts as POS_S_CLOSED, but the methods only compare against POS_S_BUSY, so this
        /// starting value blocks no call. After the first device operation finishes it is left at
        /// POS_S_IDLE.
        /// </summary>
        private int state = ScaleConst.POS_S_CLOSED;
        /// <summary>
        /// Exposed through InfoPrinter and GetInfo; within this class only the InfoPrinter setter
        /// assigns it.
        /// </summary>
        private cInfoPrinting infoPrinter;
        /// <summary>
        /// Cached configuration, filled by GetConf and updated after successful SetConf and
        /// SetParam calls. SetConf and SetConfXML read it to supply values they do not send. It may
        /// be null until one of those methods has stored a value.
        /// </summary>
        private cTicketPrinterConf printerConf;
        /// <summary>
        /// Software string from the last successful GetTicketPrinterGeneralData; it stays empty
        /// until then and is what GenericDirectIO command 10 returns.
        /// </summary>
        private string version = "";

        public int State
        {
            get
            {
                return this.state;
            }
            set
            {
                this.state = value;
            }
        }

        public cInfoPrinting InfoPrinter
        {
            get
            {
                return this.infoPrinter;
            }
            set
            {
                this.infoPrinter = value;
            }
        }

        public cTicketPrinterConf PrinterConf
        {
            get
            {
                return this.printerConf;
            }
            set
            {
                this.printerConf = value;
            }
        }

        ~cTicketPrinter()
        {
        }

        /// <summary>
        /// Sends printTicket with the given file as-is, without the busy guard, width check or
        /// temporary copy that Print performs. It hands back the raw response, which may be null. A
        /// failed result is logged with its error code and message text but still returned for the
        /// caller to inspect.
        /// </summary>
        private Dictionary<string, string> sc_printBitMap(string _fileName)
        {
            Dictionary<string, string> responseDCA = DevicesCommunication.EjecutarComando("printTicket", _fileName, false);
            if ((responseDCA != null) && responseDCA.ContainsKey("result"))
            {
                if (string.Equals(responseDCA["result"], DevicesCommunication.TS_FAILED, StringComparison.OrdinalIgnoreCase))
                {
                    string str = "PrintTicket response error[" + responseDCA["error"] + "][" + ExceptionsScale.getErrorMessage(responseDCA["error"]) + "]";
                    SimpleLogger.Logger.Error(str);
                }
                return responseDCA;
            }
            string message = "PrintTicket response error";
            SimpleLogger.Logger.Trace(message);
            return responseDCA;
        }

        /// <summary>
        /// Sends advancePaper with the caller's parameter string unchanged. When the device reports
        /// failure it returns the device error code, or ScaleConst.FAILED if no error code came
        /// back. A reply with no result key gives DevicesCommunication.FAILED, and a busy flag
        /// makes it return ScaleConst.FAILED at once.
        /// </summary>
        public int AdvancePaper(string _parameters)
        {
            SimpleLogger.Logger.Trace("AdvancePaper");
            int num = ScaleConst.SUCCESS;
            // The busy check sits before the try, so an early refusal leaves the other operation's
            // flag alone. Inside the try, the finally block would clear that flag while the other
            // command was still running.
            if (this.State == PosConst.POS_S_BUSY)
            {
                SimpleLogger.Logger.Error("Exception: Device busy");
                return ScaleConst.FAILED;
            }
            try
            {
                this.State = PosConst.POS_S_BUSY;
                Dictionary<string, string> responseDCA = DevicesCommunication.EjecutarComando("advancePaper", _parameters, false);
                if (responseDCA.ContainsKey("result"))
                {
                    if (string.Equals(responseDCA["result"], DevicesCommunication.TS_FAILED, StringComparison.OrdinalIgnoreCase))
                    {
                        num = ScaleConst.FAILED;
                        if (responseDCA.ContainsKey("error"))
                        {
                            // The error value must parse as an integer; otherwise Convert.ToInt32
                            // throws, and the catch below logs and rethrows the exception.
                            num = Convert.ToInt32(responseDCA["error"]);
                        }
                        string str = "AdvancePaper response error[" + responseDCA["error"] + "][" + ExceptionsScale.getErrorMessage(responseDCA["error"]) + "]";
                        SimpleLogger.Logger.Error(str);
                    }
                    return num;
                }
                // Reached when the reply lacks a result key. num still holds the success value at
                // this point, so that value is what the log line shows before num is replaced.
                string message = "AdvancePaper response error: [" + num.ToString() + "]";
                SimpleLogger.Logger.Trace(message);
                num = DevicesCommunication.FAILED;
                return num;
            }
            catch (Exception exception)
            {
                string str4 = "Exception AdvancePaper --> " + exception.Message;
                SimpleLogger.Logger.Error(str4);
                throw exception;
            }
            finally
            {
                // Runs on every exit from the try, including returns and rethrown exceptions, so
                // this method does not leave the printer marked busy.
                this.State = ScaleConst.POS_S_IDLE;
            }
        }

        /// <summary>
        /// Checks the busy flag and the file name, adjusts the image file if needed and sends
        /// printTicket. Return codes follow the same scheme as AdvancePaper, plus ScaleConst.FAILED
        /// for a null or empty name.
        /// </summary>
        public int Print(string _fileName)
        {
            string printFile = string.Empty;
            SimpleLogger.Logger.Trace("TicketPrinter.Print");
            if (this.State == PosConst.POS_S_BUSY)
            {
                SimpleLogger.Logger.Error("Exception: Device busy");
                return ScaleConst.FAILED;
            }
            int num = ScaleConst.SUCCESS;
            if (string.IsNullOrEmpty(_fileName))
            {
                SimpleLogger.Logger.Error("TicketPrinter.Print. Empty FileName");
                return ScaleConst.FAILED;
            }
            try
            {
                this.State = PosConst.POS_S_BUSY;
                // Command parameters are space-separated tokens, as GetConf and SetConf build
                // them. A name that splits into more than one piece on spaces is therefore copied
                // to C:\tmp\tmpticket.wbmp, a path without spaces, and that copy is sent instead.
                // File.Copy overwrites any copy left by an earlier print.
                if (_fileName.Split(new char[] { ' ' }).Length > 1)
                {
                    if (!Directory.Exists("C:\\tmp"))
                    {
                        Directory.CreateDirectory("C:\\tmp");
                    }
                    printFile = "C:\\tmp\\tmpticket.wbmp";
                    File.Copy(_fileName, printFile, true);
                }
                else
                {
                    printFile = _fileName;
                }
                int width = 0;
                int height = 0;
                int headerSize = 0;
                // Reads width, height and header size from the file about to be sent; only width
                // and height are used below.
                SystemFunctions.GetHeaderWBMP(printFile, out width, out height, out headerSize);
                // Any width other than 0x1b0 (432) sends the file through CropImage with width
                // 0x1b0 and the original height, and the path it returns replaces printFile. For
                // example, a header of width 500 and height 300 calls CropImage(printFile, 432,
                // 300). An image already 0x1b0 wide is sent untouched.
                if (width != 0x1b0)
                {
                    printFile = SystemFunctions.CropImage(printFile, 0x1b0, height);
                }
                Dictionary<string, string> responseDCA = DevicesCommunication.EjecutarComando("printTicket", printFile, false);
                if (responseDCA.ContainsKey("result"))
                {
                    if (string.Equals(responseDCA["result"], DevicesCommunication.TS_FAILED, StringComparison.OrdinalIgnoreCase))
                    {
                        num = ScaleConst.FAILED;
                        if (responseDCA.ContainsKey("error"))
                        {
                            num = Convert.ToInt32(responseDCA["error"]);
                        }
                        string str = "TicketPrinter.Print response error[" + responseDCA["error"] + "][" + ExceptionsScale.getErrorMessage(responseDCA["error"]) + "]";
                        SimpleLogger.Logger.Error(str);
                    }
                    return num;
                }
                string message = "TicketPrinter.Print response error: [" + num.ToString() + "]";
                SimpleLogger.Logger.Trace(message);
                num = DevicesCommunication.FAILED;
                return num;
            }
            catch (Exception exception)
            {
                string str4 = "Exception Ticket loadControlValues --> " + exception.Message;
                SimpleLogger.Logger.Error(str4);
                throw exception;
            }
            finally
            {
                this.State = ScaleConst.POS_S_IDLE;
                // Deletes the file that was sent when it is not the caller's own file, which means
                // the temporary copy or the CropImage result. Deletion errors are swallowed, so
                // they cannot replace the method's return value or the exception being rethrown.
                if ((printFile != string.Empty) && (printFile != _fileName))
                {
                    try
                    {
                        File.Delete(printFile);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Returns the stored reference itself, which may be null.
        /// </summary>
        public cInfoPrinting GetInfo()
        {
            return this.infoPrinter;
        }

        /// <summary>
        /// Asks the device for seven settings, fills a new cTicketPrinterConf from the reply, and
        /// caches a clone of it in printerConf. The out object is created before the busy check, so
        /// it is assigned even when the method returns early with ScaleConst.FAILED.
        /// </summary>
        public int GetConf(out cTicketPrinterConf _printerConf)
        {
            SimpleLogger.Logger.Trace("GetTicketPrinterConf");
            int num = ScaleConst.SUCCESS;
            _printerConf = new cTicketPrinterConf();
            if (this.State == PosConst.POS_S_BUSY)
            {
                SimpleLogger.Logger.Error("Exception: Device busy");
                return ScaleConst.FAILED;
            }
            try
            {
                this.State = PosConst.POS_S_BUSY;
                // The parameter string is a count followed by space-separated keys: "7 0_2_1 0_3_2
                // 0_4_2 0_5_1 0_8_2 0_15_2 0_16_2". The count equals the number of keys that
                // follow, so adding a key here means updating the 7 as well.
                string _parameters = "7 ";
                _parameters = _parameters + "0_2_1";
                _parameters = _parameters + " 0_3_2";
                _parameters = _parameters + " 0_4_2";
                _parameters = _parameters + " 0_5_1";
                _parameters = _parameters + " 0_8_2";
                _parameters = _parameters + " 0_15_2";
                _parameters = _parameters + " 0_16_2";
                Dictionary<string, string> responseDCA = DevicesCommunication.EjecutarComando("getTicketPrinterConf", _parameters, true);
                if ((responseDCA != null) && responseDCA.ContainsKey("result"))
                {
                    if (string.Equals(responseDCA["result"], DevicesCommunication.TS_FAILED, StringComparison.OrdinalIgnoreCase))
                    {
                        num = ScaleConst.FAILED;
                        if (responseDCA.ContainsKey("error"))
                        {
                            num = Convert.ToInt32(responseDCA["error"]);
                        }
                        string str2 = "TicketPrinter.GetLabelPrinterConf response error[" + responseDCA["error"] + "][" + ExceptionsScale.getErrorMessage(responseDCA["error"]) + "]";
                        SimpleLogger.Logger.Error(str2);
                        return num;
                    }
                    // Each key present in the reply is parsed into its property. A missing key
                    // leaves that property as the new object was constructed, and a non-numeric
                    // value throws from Convert.ToInt32.
                    if (responseDCA.ContainsKey("0_2_1"))
                    {
                        _printerConf.Contrast = Convert.ToInt32(responseDCA["0_2_1"]);
                    }
                    if (responseDCA.ContainsKey("0_3_2"))
                    {
                        _printerConf.DistanceFromExit = Convert.ToInt32(responseDCA["0_3_2"]);
                    }
                    if (responseDCA.ContainsKey("0_4_2"))
                    {
                        _printerConf.DistanceBeforePrint = Convert.ToInt32(responseDCA["0_4_2"]);
                    }
                    if (responseDCA.ContainsKey("0_5_1"))
                    {
                        // PotValue is read from 0_5_1, while SetConf writes it under 0_7_1.
                        _printerConf.PotValue = Convert.ToInt32(responseDCA["0_5_1"]);
                    }
                    if (responseDCA.ContainsKey("0_8_2"))
                    {
                        _printerConf.NoPaperBound = Convert.ToInt32(responseDCA["0_8_2"]);
                    }
                    if (responseDCA.ContainsKey("0_15_2"))
                    {
                        _printerConf.MotorSpeed = Convert.ToInt32(responseDCA["0_15_2"]);
                    }
                    if (responseDCA.ContainsKey("0_16_2"))
                    {
                        _printerConf.PrinterWidth = Convert.ToInt32(responseDCA["0_16_2"]);
                    }
                    // The cache is replaced only after a successful reply; on a failed or empty
                    // reply any earlier cache stays as it was.
                    this.printerConf = (cTicketPrinterConf)_printerConf.Clone();
                    return num;
                }
                string message = "TicketPrinter.GetTicketPrinterConf response error: [" + num.ToString() + "]";
                SimpleLogger.Logger.Trace(message);
                num = DevicesCommunication.FAILED;
                return num;
            }
            catch (Exception exception)
            {
                string str4 = "Exception Ticket loadControlValues --> " + exception.Message;
                SimpleLogger.Logger.Error(str4);
                throw exception;
            }
            finally
            {
                this.State = ScaleConst.POS_S_IDLE;
            }
        }

        /// <summary>
        /// Calls the full overload with onlyRAM false, so the command carries saveInd=1.
        /// </summary>
        public int SetConf(cTicketPrinterConf _printerConf)
        {
            return this.SetConf(_printerConf, false);
        }

        /// <summary>
        /// Writes contrast, exit distance, pre-print distance and, in test-adjust mode, the pot
        /// value via updateTicketPrinterConf. A property equal to int.MinValue (-2147483648) means
        /// not set, and that field is left out. onlyRAM selects saveInd=0, otherwise saveInd=1.
        /// </summary>
        public int SetConf(cTicketPrinterConf _printerConf, bool onlyRAM)
        {
            SimpleLogger.Logger.Trace("SetTicketPrinterConf (OnlyRAM): " + onlyRAM.ToString());
            int num = ScaleConst.SUCCESS;
            if (this.State == PosConst.POS_S_BUSY)
            {
                SimpleLogger.Logger.Error("Exception: Device busy");
                return ScaleConst.FAILED;
            }
            try
            {
                this.State = PosConst.POS_S_BUSY;
                string str = "";
                if (onlyRAM)
                {
                    str = str + " saveInd=0";
                }
                else
                {
                    str = str + " saveInd=1";
                }
                // num2 counts tokens including the saveInd one, so it starts at 1. For example,
                // with Contrast 5, every other field int.MinValue and onlyRAM false, str becomes "
                // saveInd=1 0_2_1=5" with num2 2. The command then sends "2 saveInd=1 0_2_1=5".
                int num2 = 1;
                if (_printerConf.Contrast != -2147483648)
                {
                    str = str + " 0_2_1=" + _printerConf.Contrast.ToString();
                    num2++;
                }
                if (_printerConf.DistanceFromExit != -2147483648)
                {
                    str = str + " 0_3_2=" + _printerConf.DistanceFromExit.ToString();
                    num2++;
                }
                if (_printerConf.DistanceBeforePrint != -2147483648)
                {
                    str = str + " 0_4_2=" + _printerConf.DistanceBeforePrint.ToString();
                    num2++;
                }
                // PotValue goes out only when ts_client.IsTestAdj is true, and under key 0_7_1.
                if (ts_client.IsTestAdj && (_printerConf.PotValue != -2147483648))
                {
                    str = str + " 0_7_1=" + _printerConf.PotValue.ToString();
                    num2++;
                }
                // Only saveInd would be sent, so no command goes out and 0 is returned. The
                // finally block still resets the flag to idle.
                if (num2 == 1)
                {
                    return 0;
                }
                str = num2.ToString() + str;
                // These three values are never sent. They are copied from the cache into the
                // caller's object, overwriting what the caller put there, so the caller's object
                // and any clone made from it below carry the values last read by GetConf.
                if (this.printerConf != null)
                {
                    _printerConf.NoPaperBound = this.printerConf.NoPaperBound;
                    _printerConf.MotorSpeed = this.printerConf.MotorSpeed;
                    _printerConf.PrinterWidth = this.printerConf.PrinterWidth;
                }
                Dictionary<string, string> responseDCA = DevicesCommunication.EjecutarComando("updateTicketPrinterConf", str, false);
                if ((responseDCA != null) && responseDCA.ContainsKey("result"))
                {
                    if (string.Equals(responseDCA["result"], DevicesCommunication.TS_FAILED, StringComparison.OrdinalIgnoreCase))
                    {
                        num = ScaleConst.FAILED;
                        if (responseDCA.ContainsKey("error"))
                        {
                            num = Convert.ToInt32(responseDCA["error"]);
                        }
                        string str2 = "UpdateTicketPrinterConf response error[" + responseDCA["error"] + "][" + ExceptionsScale.getErrorMessage(responseDCA["error"]) + "]";
                        SimpleLogger.Logger.Error(str2);
                        return num;
                    }
                    // On a successful reply with no cache yet, the cache starts as a clone of the
                    // caller's object, and the block below then copies the set fields over it.
                    if (this.printerConf == null)
                    {
                        this.printerConf = (cTicketPrinterConf)_printerConf.Clone();
                    }
                    // Only fields other than int.MinValue overwrite the cache, so a partial update
                    // keeps earlier cached values. PotValue is copied whenever it is set, whether
                    // or not IsTestAdj let it be sent.
                    if (num == 0)
                    {
                        if (this.printerConf == null)
                        {
                            this.printerConf = new cTicketPrinterConf();
                        }
                        if (_printerConf.Contrast != -2147483648)
                        {
                            this.printerConf.Contrast = _printerConf.Contrast;
                        }
                        if (_printerConf.DistanceFromExit != -2147483648)
                        {
                            this.printerConf.DistanceFromExit = _printerConf.DistanceFromExit;
                        }
                        if (_printerConf.DistanceBeforePrint != -2147483648)
                        {
                            this.printerConf.DistanceBeforePrint = _printerConf.DistanceBeforePrint;
                        }
                        if (_printerConf.PotValue != -2147483648)
                        {
                            this.printerConf.PotValue = _printerConf.PotValue;
                        }
                    }
                    return num;
                }
                string message = "UpdateTicketPrinterConf response error: [" + num.ToString() + "]";
                SimpleLogger.Logger.Trace(message);
                num = DevicesCommunication.FAILED;
                return num;
            }
            catch (Exception exception)
            {
                string str4 = "Exception Ticket loadControlValues --> " + exception.Message;
                SimpleLogger.Logger.Error(str4);
                throw exception;
            }
            finally
            {
                this.State = ScaleConst.POS_S_IDLE;
            }
        }

        /// <summary>
        /// Loads settings from XML via CargarValoresXML_TP and passes them to SetConf, returning
        /// its status, or -1 if loading fails (both outs then stay 0). Each out holds the XML value
        /// when it is set, otherwise the cached printerConf value. printerConf must therefore be
        /// non-null whenever the XML leaves either field unset.
        /// </summary>
        public int SetConfXML(string XML, bool onlyRAM, out int exitDistance, out int contrast)
        {
            cTicketPrinterConf _printerConf = new cTicketPrinterConf();
            exitDistance = 0;
            contrast = 0;
            if (SystemFunctions.CargarValoresXML_TP(XML, out _printerConf))
            {
                if (_printerConf.DistanceFromExit != -2147483648)
                {
                    exitDistance = _printerConf.DistanceFromExit;
                }
                else
                {
                    exitDistance = this.printerConf.DistanceFromExit;
                }
                if (_printerConf.Contrast != -2147483648)
                {
                    contrast = _printerConf.Contrast;
                }
                else
                {
                    contrast = this.printerConf.Contrast;
                }
                return this.SetConf(_printerConf, onlyRAM);
            }
            return -1;
        }

        /// <summary>
        /// Calls the full overload with onlyRAM false, so the command carries saveInd=1.
        /// </summary>
        public int SetParam(ScaleConsTech.TECH_IMP_PARAMS _paramType, string _value)
        {
            return this.SetParam(_paramType, _value, false);
        }

        /// <summary>
        /// Sends one setting as "2 saveInd=N KEY=value". KEY comes from
        /// ScaleConsTech.PAR_TECH_IMP_PARAMS indexed by the enum's integer value, so that array's
        /// order must follow the enum. For example, CONTRAST with "5" and onlyRAM true sends "2
        /// saveInd=0 " plus the contrast key, then "=5".
        /// </summary>
        public int SetParam(ScaleConsTech.TECH_IMP_PARAMS _paramType, string _value, bool onlyRAM)
        {
            SimpleLogger.Logger.Trace("SetParam");
            int num = ScaleConst.SUCCESS;
            if (this.State == PosConst.POS_S_BUSY)
            {
                SimpleLogger.Logger.Error("Exception: Device busy");
                return ScaleConst.FAILED;
            }
            // An empty value is rejected before the busy flag is set, so nothing is sent and the
            // flag is unchanged.
            if (string.Equals(_value, string.Empty, StringComparison.OrdinalIgnoreCase))
            {
                string str = "cTicketPrinter.SetParam Parameter[" + _paramType + "] Invalid Value[" + _value + "]";
                SimpleLogger.Logger.Error(str);
                return ScaleConst.FAILED;
            }
            try
            {
                // Outside test-adjust mode, both pot-value parameters are skipped with a success
                // result and nothing is sent. This return sits inside the try, so the finally
                // block still sets the flag to idle.
                if (!ts_client.IsTestAdj)
                {
                    if ((_paramType == ScaleConsTech.TECH_IMP_PARAMS.DIGITAL_POT_VALUE_LB) || (_paramType == ScaleConsTech.TECH_IMP_PARAMS.DIGITAL_POT_VALUE_PP))
                    {
                        return ScaleConst.SUCCESS;
                    }
                }
                this.State = PosConst.POS_S_BUSY;
                string str2 = "2";
                if (onlyRAM)
                {
                    str2 = str2 + " saveInd=0";
                }
                else
                {
                    str2 = str2 + " saveInd=1";
                }
                str2 = str2 + " " + ScaleConsTech.PAR_TECH_IMP_PARAMS[(int)_paramType] + "=" + _value;
                Dictionary<string, string> responseDCA = DevicesCommunication.EjecutarComando("updateTicketPrinterConf", str2, false);
                if ((responseDCA != null) && responseDCA.ContainsKey("result"))
                {
                    if (string.Equals(responseDCA["result"], DevicesCommunication.TS_FAILED, StringComparison.OrdinalIgnoreCase))
                    {
                        num = ScaleConst.FAILED;
                        if (responseDCA.ContainsKey("error"))
                        {
                            num = Convert.ToInt32(responseDCA["error"]);
                        }
                        string str3 = "cTicketPrinter.SetParam response error[" + responseDCA["error"] + "][" + ExceptionsScale.getErrorMessage(responseDCA["error"]) + "]";
                        SimpleLogger.Logger.Error(str3);
                    }
                }
                else
                {
                    string message = "cTicketPrinter.SetParam response error: [" + num.ToString() + "]";
                    SimpleLogger.Logger.Trace(message);
                    num = DevicesCommunication.FAILED;
                }
                // Unlike the other methods, failures fall through to here instead of returning,
                // and the cache update runs only when num is 0. CONTRAST, DISTANCE_FROM_EXIT,
                // DISTANCE_BEFORE_PRINT and DIGITAL_POT_VALUE_PP are the only types mirrored into
                // printerConf; other types change the device alone. The value must parse as an
                // integer here, after the device has already accepted it.
                if (num == 0)
                {
                    if (this.printerConf == null)
                    {
                        this.printerConf = new cTicketPrinterConf();
                    }
                    if (_paramType == ScaleConsTech.TECH_IMP_PARAMS.CONTRAST)
                    {
                        this.printerConf.Contrast = Convert.ToInt32(_value);
                    }
                    else if (_paramType == ScaleConsTech.TECH_IMP_PARAMS.DISTANCE_FROM_EXIT)
                    {
                        this.printerConf.DistanceFromExit = Convert.ToInt32(_value);
                    }
                    else if (_paramType == ScaleConsTech.TECH_IMP_PARAMS.DISTANCE_BEFORE_PRINT)
                    {
                        this.printerConf.DistanceBeforePrint = Convert.ToInt32(_value);
                    }
                    else if (_paramType == ScaleConsTech.TECH_IMP_PARAMS.DIGITAL_POT_VALUE_PP)
                    {
                        this.printerConf.PotValue = Convert.ToInt32(_value);
                    }
                }
            }
            catch (Exception exception)
            {
                string str4 = "Exception Labaler loadControlValues --> " + exception.Message;
                SimpleLogger.Logger.Error(str4);
                throw exception;
            }
            finally
            {
                this.State = ScaleConst.POS_S_IDLE;
            }
            return num;
        }

        /// <summary>
        /// Requires ts_client.TP_STATUS to be ACTIVE. It reads the hardware and software strings
        /// from the keys listed first and second in
        /// DevicesCommunication.clavesGetPrinterGeneralData, and a missing key leaves that out
        /// string empty. After a successful reply, version takes the software string even when it
        /// is empty.
        /// </summary>
        public int GetTicketPrinterGeneralData(out string _hw, out string _sw)
        {
            SimpleLogger.Logger.Trace("TicketPrinter.GetTicketPrinterGeneralData");
            int num = ScaleConst.SUCCESS;
            _hw = "";
            _sw = "";
            // The status check comes before the busy check and returns ScaleConst.FAILED without
            // touching the flag.
            if (ts_client.TP_STATUS != ScaleEnums.DeviceStatus.ACTIVE)
            {
                string message = "Device not ACTIVE [" + ts_client.TP_STATUS.ToString() + "]";
                SimpleLogger.Logger.Trace(message);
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
                Dictionary<string, string> responseDCA = DevicesCommunication.EjecutarComando("getTicketPrinterGeneralData", "", true);
                if ((responseDCA != null) && responseDCA.ContainsKey("result"))
                {
                    if (string.Equals(responseDCA["result"], DevicesCommunication.TS_FAILED, StringComparison.OrdinalIgnoreCase))
                    {
                        num = ScaleConst.FAILED;
                        if (responseDCA.ContainsKey("error"))
                        {
                            num = Convert.ToInt32(responseDCA["error"]);
                        }
                        string str2 = "GetTicketPrinterGeneralData response error[" + responseDCA["error"] + "][" + ExceptionsScale.getErrorMessage(responseDCA["error"]) + "]";
                        SimpleLogger.Logger.Error(str2);
                        return num;
                    }
                    if (responseDCA.ContainsKey(DevicesCommunication.clavesGetPrinterGeneralData[0]))
                    {
                        _hw = responseDCA[DevicesCommunication.clavesGetPrinterGeneralData[0]];
                    }
                    if (responseDCA.ContainsKey(DevicesCommunication.clavesGetPrinterGeneralData[1]))
                    {
                        _sw = responseDCA[DevicesCommunication.clavesGetPrinterGeneralData[1]];
                    }
                    this.version = _sw;
                    return num;
                }
                string message = "GetTicketPrinterGeneralData response error: [" + num.ToString() + "]";
                SimpleLogger.Logger.Trace(message);
                num = DevicesCommunication.FAILED;
                return num;
            }
            catch (Exception exception)
            {
                string str4 = "Exception GetTicketPrinterGeneralData --> " + exception.Message;
                SimpleLogger.Logger.Error(str4);
                throw exception;
            }
            finally
            {
                this.State = ScaleConst.POS_S_IDLE;
            }
        }

        /// <summary>
        /// Sends checkPaperStatus with "TP" when enable is true and "NO" otherwise, under the same
        /// ACTIVE and busy preconditions as GetTicketPrinterGeneralData. Apart from result and
        /// error, the reply is not read, so the returned status is the whole outcome.
        /// </summary>
        public int CheckPaperStatus(bool enable)
        {
            int num = ScaleConst.SUCCESS;
            string str = string.Empty;
            if (enable)
            {
                str = "TP";
            }
            else
            {
                str = "NO";
            }
            if (ts_client.TP_STATUS != ScaleEnums.DeviceStatus.ACTIVE)
            {
                string message = "Device not ACTIVE [" + ts_client.TP_STATUS.ToString() + "]";
                SimpleLogger.Logger.Trace(message);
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
                Dictionary<string, string> responseDCA = DevicesCommunication.EjecutarComando("checkPaperStatus", str, false);
                if ((responseDCA != null) && responseDCA.ContainsKey("result"))
                {
                    if (string.Equals(responseDCA["result"], DevicesCommunication.TS_FAILED, StringComparison.OrdinalIgnoreCase))
                    {
                        num = ScaleConst.FAILED;
                        if (responseDCA.ContainsKey("error"))
                        {
                            num = Convert.ToInt32(responseDCA["error"]);
                        }
                        string str2 = "checkPaperStatus response error[" + responseDCA["error"] + "][" + ExceptionsScale.getErrorMessage(responseDCA["error"]) + "]";
                        SimpleLogger.Logger.Error(str2);
                        return num;
                    }
                    return num;
                }
                // A reply without a result key returns DevicesCommunication.FAILED here without
                // the log line the other methods write.
                return DevicesCommunication.FAILED;
            }
            catch (Exception exception)
            {
                string str3 = "Exception checkPaperStatus --> " + exception.Message;
                SimpleLogger.Logger.Error(str3);
                throw exception;
            }
            finally
            {
                this.State = ScaleConst.POS_S_IDLE;
            }
        }

        /// <summary>
        /// Answers fixed queries without contacting the device or checking the busy flag, and data
        /// is ignored. Command 1 returns 0x1b0, the same width Print crops images to, and commands
        /// 2 and 3 return 8 and 200. Command 10 returns the cached software string, and any other
        /// command returns 1. Every result is a boxed int except command 10, which is a string.
        /// </summary>
        public object GenericDirectIO(int command, object data)
        {
            switch (command)
            {
                case 1:
                    return 0x1b0;

                case 2:
                    return 8;

                case 3:
                    return 200;

                case 10:
                    return this.version;
            }
            return 1;
        }
    }
}
