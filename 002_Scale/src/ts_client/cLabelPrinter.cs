/*
 * Drives a label printer by passing named commands to DevicesCommunication.EjecutarComando. Each
 * reply is a key/value dictionary: its "result" entry is compared with TS_FAILED, and its "error"
 * entry becomes the returned code. Each public method that sends a command refuses when State is
 * busy, marks it busy, sends, and sets it back to idle in finally, so calls are refused rather
 * than queued. Settings read from or written to the device are mirrored into the cached
 * printerConf and printerConfEx, which AdvanceLabel and SetConfXML later read.
 * GetLabelPrinterGeneralData alone sets isOptoheadCapable, which gates the optohead branches of
 * advancing, configuration, GenericDirectIO and cutting, so it has to run before those branches
 * can apply.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Microsoft.Win32;
using static ts_client.SimpleLogger;

using ts_client.Structures_Printing;


using System.Threading;

using System.Diagnostics;



namespace ts_client
{
    /// <summary>
    /// One printer's busy flag, cached configuration and optohead tracking. The busy check and the
    /// assignment after it are separate steps, so the guard turns away overlapping calls made while
    /// one is in progress; it does not lock.
    /// </summary>
    public class cLabelPrinter
    {
        /// <summary>
        /// Starts closed. The methods here only write POS_S_BUSY or POS_S_IDLE, and while the value
        /// is busy every guarded method returns FAILED at once.
        /// </summary>
        private int state = ScaleConst.POS_S_CLOSED;

        /// <summary>
        /// Set only through the InfoPrinter property and returned unchanged by GetInfo; no device
        /// call fills it.
        /// </summary>
        private cInfoPrinting infoPrinter;
        /// <summary>
        /// Last known device configuration. GetConf fills it with the Clone() result, and GetParam,
        /// SetParam and SetConf patch single fields after the device accepts them. It stays null
        /// until one of those runs, so the AdvanceLabel wait branch, the SetConfXML fallbacks and
        /// GetParam need it loaded first.
        /// </summary>
        private cLabelPrinterConf printerConf;
       

         /// <summary>
         /// Extended settings cache; only OptoHeadEnabled is used here. SetParam, SetConf and
         /// GenericDirectIO command 13 create it when it is missing.
         /// </summary>
         private cLabelPrinterConfEx printerConfEx;

        /// <summary>
        /// Assigned only by GetLabelPrinterGeneralData from the hardware version. It stays false
        /// until then, which turns off all optohead handling in this class.
        /// </summary>
        private bool isOptoheadCapable = false;
        /// <summary>
        /// Becomes true once OptoHeadEnabled has been read from the device or accepted by it, so
        /// later calls stop querying it again.
        /// </summary>
        private bool optoHeadObtained = false;


        /// <summary>
        /// Filled by the last successful GetLabelPrinterGeneralData and returned by GenericDirectIO
        /// commands 10 and 11; empty before that.
        /// </summary>
        private string versionSW = "";
        private string versionHW = "";

        /// <summary>
        /// Set by a successful 2400 advance on an optohead printer. It stays true until the
        /// zero-advance wait or the 5000 ms check in AdvanceLabel clears it.
        /// </summary>
        bool advancing = false;        

        private System.Diagnostics.Stopwatch timeAdvance = new Stopwatch();

        /// <summary>
        /// Marker file, created when optohead capability is detected while IsTestAdj is false and
        /// deleted whenever it is not detected.
        /// </summary>
        private string fileOptoCap = "C:\\tmp\\optoHeadCapLP";
        /***************************
         * Si el motor esta en movimiento y recibe otro comando AVANZAR 2,4 mm
         * se bloquea le motor y sera necesario reiniciar el impresor
         * Se establece este control en el cliente de este modo en caso de que esta 
         * situacion se produzca podemos recuperar en el software el estado
         */
        private Stopwatch timeoutMaximumAdvance = new Stopwatch();
        /// <summary>
        /// Last advance value accepted on an optohead printer. int.MinValue means none yet, so the
        /// first zero advance is still sent; a stored 0 lets a following zero advance succeed
        /// without contacting the device.
        /// </summary>
        private int ultimoValorAvance = int.MinValue;

        /// <summary>
        /// The setter is public, so outside code can change the busy flag directly; SetConf also
        /// uses it to drop to idle before calling GetParam.
        /// </summary>
        public int State
        {
            get
            {
                return state;
            }
            set
            {
                state = value;
            }
        }

        public cInfoPrinting InfoPrinter
        {
            get
            {
                return infoPrinter;
            }
            set
            {
                infoPrinter = value;
            }
        }

        /// <summary>
        /// Returns the cached object itself, so changes made through it alter the cache that
        /// AdvanceLabel and SetConfXML read.
        /// </summary>
        public cLabelPrinterConf PrinterConf {
            get
            {
                return printerConf;
            }
            set
            {
                printerConf = value;
            }
        }

        /// <summary>
        /// Read-only; stays false until GetLabelPrinterGeneralData has decided capability from the
        /// hardware version.
        /// </summary>
        public bool IsOptoheadCapable {
            get { return isOptoheadCapable; }
        }
       


        ~cLabelPrinter()
        {
        }

        /// <summary>
        /// Sends printLabel with the file name unchanged. It skips the busy guard, the space copy
        /// and the 432-pixel crop that Print applies, and returns the raw dictionary, which may be
        /// null. A TS_FAILED result is logged but not turned into a code.
        /// </summary>
        private Dictionary<string, string> sc_printBitMap(string _fileName)
        {

            Dictionary<string, string> Resultado;
            Resultado = DevicesCommunication.EjecutarComando("printLabel", _fileName);
            if (Resultado != null && Resultado.ContainsKey("result"))
            {
                 if (string.Equals(Resultado["result"], DevicesCommunication.TS_FAILED, StringComparison.OrdinalIgnoreCase))
                 {
                     Logger.Error("PrintLabel response error[" + Resultado["error"] + "][" + ExceptionsScale.getErrorMessage(Resultado["error"]) + "]");
                 }
            }
            else
             Logger.Trace("PrintLabel response error");
            return Resultado;
        }

        /// <summary>
        /// Advances the label paper.
        /// </summary>
        /// <param name="_parameters">Advance value</param>
        /// <returns>Result code</returns>
        public int AdvanceLabel(string _parameters)
        {
            // The parameter is parsed as an integer amount. On optohead printers the advancing
            // flag and timer stop a new advance from overlapping a running 2400 advance, and a
            // zero value waits for that advance to finish.
            Logger.Trace("AdvanceLabel");
     
            int resultLiteral = ScaleConst.SUCCESS;  
            // The busy guard returns before the try block, so a refused call does not run the
            // finally that resets State to idle.
            if (State == PosConst.POS_S_BUSY)
           {
               Logger.Error("Exception: Device busy");
                return ScaleConst.FAILED;
            }
            try
            {
                State = PosConst.POS_S_BUSY;
                int valueAdvPend = 0;
                // TryParse leaves 0 on failure, so empty or non-numeric text is treated like a
                // zero advance while the original text is still what gets sent.
                int.TryParse(_parameters, out valueAdvPend);
                
                // A new positive advance is refused during the first 5000 ms after a 2400 advance
                // began. After that the flag and timer are cleared and the request goes ahead.
                if (isOptoheadCapable && advancing && valueAdvPend > 0)//aqui controlamos que no le solicite Movimiento antes de acabar el mov anterior.
                {
                    if (timeoutMaximumAdvance.Elapsed.TotalMilliseconds <= 5000)//timeout normal en el que este motor no esta listo por comando..
                    {
                         Logger.Error("Exception: Device busy");
                         // Returning inside the try still runs the finally, so State goes back to
                         // idle.
                         return ScaleConst.FAILED;
                    }
                    else
                    {
                        timeoutMaximumAdvance.Reset();
                        timeoutMaximumAdvance.Stop();
                        advancing = false;
                    }
                }//end if advacing...

                // Optohead printers get a minimum of 400 for any positive request. For example,
                // 150 is raised to 400, and "400" is also the text sent.
                if (isOptoheadCapable && valueAdvPend>0&& valueAdvPend < 400)
                {
                    valueAdvPend = 400;
                    _parameters = valueAdvPend.ToString();
                }

                // A zero advance after a 2400 advance blocks until an estimated motion time has
                // passed. The time is measured by timeoutMaximumAdvance from when that advance
                // started, so only the remaining part is waited.
                if (isOptoheadCapable && valueAdvPend == 0 && advancing)//aqui en modo de espera Hasta que acabe de avanzar (modo BART)//esto siempre despues del primer avance.
                {
                    int ms = 500;

                    //timeout sin acuse mayor posible en mm
                    int maxMMAdv = 0;

                    // The travel estimate uses the cached AdvanceMode. Mode 1 gives
                    // DistanceFromExit plus 16, with 76 below 60 and 100 above 84, so the result
                    // lies between 76 and 100; any other mode gives 55.
                    if (printerConf.AdvanceMode == 1)//Print and Advance next
                    {
                        if (printerConf.DistanceFromExit < 60)
                        {
                            maxMMAdv = 76;
                        }//end if
                        else
                        {
                            if (printerConf.DistanceFromExit > 84)
                            {
                                maxMMAdv = 100;
                            }//end if
                            else
                            {
                                maxMMAdv = printerConf.DistanceFromExit + 16;
                            }//end else
                        }//end else if

                    }//end if
                    else
                    {
                        maxMMAdv = 55;
                    }


                    // The rate starts at 1.4 and grows with distance beyond 55: by 0.3 per 55 from
                    // 80 up and by 0.5 below 80. The travel value times the rate is divided by
                    // 600, scaled to milliseconds and truncated, then added to the 500 ms base.
                    // Example: mode 1 with DistanceFromExit 70 gives 86, rate 1.4 + 31/55*0.3 =
                    // 1.569, and 500 + 224 = 724 ms. Mode 0 gives 55, rate 1.4 and 628 ms; the
                    // largest case, 100, gives 774 ms.
                    double rate = 1.4;
                    if (maxMMAdv >= 80)
                        rate += (maxMMAdv - 55d) / 55d * 0.3;
                    else
                        rate += (maxMMAdv - 55d) / 55d * 0.5;

                    ms += (int)(maxMMAdv * rate / 600d * 1000d);
                    // DoEvents keeps the Windows Forms message loop running during the wait. State
                    // stays busy, so calls arriving meanwhile are refused.
                    while (timeoutMaximumAdvance.Elapsed.TotalMilliseconds < ms )
                        {
                           System.Windows.Forms.Application.DoEvents();                            
                            System.Threading.Thread.Sleep(10);
                        }                    
                    // After the wait the flag and timer are cleared, so the next positive advance
                    // skips the 5000 ms check.
                    advancing = false;

                    timeoutMaximumAdvance.Reset();
                    timeoutMaximumAdvance.Stop();

                }//end if advacing...


                
                // A zero advance succeeds without a device call only when the last accepted
                // advance was also zero. ultimoValorAvance changes only on optohead printers, so
                // on other printers every zero is sent.
                if (ultimoValorAvance == 0 && valueAdvPend == 0)//solo tiene sentido ratrapear otro comando avance parcial cuando hubo un full advance para no escribir y luego esperar todo el avance completo el cliente mismo.
                {
                    resultLiteral = DevicesCommunication.SUCCESS;
                }
                else
                {

                    // Sends the parameter text, which may have been rewritten to 400 above.
                    Dictionary<string, string> Resultado = DevicesCommunication.EjecutarComando("advanceLabel", _parameters);
                    if (Resultado.ContainsKey("result"))
                    {
                        
                        // TS_FAILED becomes FAILED, or the device's numeric error when an "error"
                        // entry exists. Convert.ToInt32 throws on non-numeric text, and the catch
                        // logs and rethrows that exception.
                        if (string.Equals(Resultado["result"], DevicesCommunication.TS_FAILED, StringComparison.OrdinalIgnoreCase))
                        {
                            resultLiteral = ScaleConst.FAILED;
                            if (Resultado.ContainsKey("error"))
                            {
                                resultLiteral = Convert.ToInt32(Resultado["error"]);
                            }
                            Logger.Error("AdvanceLabel response error[" + Resultado["error"] + "][" + ExceptionsScale.getErrorMessage(Resultado["error"]) + "]");
                        }

                    }
                    else
                    {
                        // A reply without a "result" key counts as failure; the trace logs the
                        // code before it changes to FAILED.
                        Logger.Trace("AdvanceLabel response error: [" + resultLiteral+ "]");
                        resultLiteral = DevicesCommunication.FAILED;
                    }
                    // Only successful sends on optohead printers update the tracking state.
                    // Exactly 2400 restarts the timer and sets advancing, and every such value, 0
                    // included, is stored as ultimoValorAvance.
                    if (resultLiteral == DevicesCommunication.SUCCESS && isOptoheadCapable)
                    {
                        if (valueAdvPend == 2400)
                        { 
                            advancing = true;
                            timeoutMaximumAdvance.Reset();
                            timeoutMaximumAdvance.Stop();
                            timeoutMaximumAdvance.Start();
                        }
                         
                        ultimoValorAvance = valueAdvPend;



                    }
                }//end else
            
                return resultLiteral;
            }
            catch (Exception _ex)
            {
                Logger.Error("Exception AdvanceLabel --> " + _ex.Message);
                // Logged and rethrown; the finally still returns State to idle.
                throw _ex;
            }
            finally
            {
                State = ScaleConst.POS_S_IDLE;

            }

        }

        /// <summary>
        /// Sends advanceToNextLabel with an empty parameter and maps the reply the way AdvanceLabel
        /// does, without any optohead timing or tracking.
        /// </summary>
        public int AdvanceToNextLabel()
        {
            Logger.Trace("AdvanceToNextLabel");

            int result = ScaleConst.SUCCESS;
           
            if (State == PosConst.POS_S_BUSY)
            {
                Logger.Error("Exception: Device busy");
                return ScaleConst.FAILED;
            }
            try
            {
                State = PosConst.POS_S_BUSY;
                // No null check is made on the reply here, unlike the configuration methods.
                Dictionary<string, string> Resultado = DevicesCommunication.EjecutarComando("advanceToNextLabel", "");
                if (Resultado.ContainsKey("result"))
                {
                    if (string.Equals(Resultado["result"], DevicesCommunication.TS_FAILED, StringComparison.OrdinalIgnoreCase))
                    {
                        result = ScaleConst.FAILED;
                        if (Resultado.ContainsKey("error"))
                        {
                            result = Convert.ToInt32(Resultado["error"]);
                        }
                        Logger.Error("AdvanceToNextLabel response error[" + Resultado["error"] + "][" + ExceptionsScale.getErrorMessage(Resultado["error"]) + "]");
                    }

                }
                else
                {
                    Logger.Trace("AdvanceToNextLabel response error: [" + result + "]");
                    result = DevicesCommunication.FAILED;
                }

                return result;
            }
            catch (Exception _ex)
            {
                Logger.Error("Exception AdvanceToNextLabel --> " + _ex.Message);
                throw _ex;
            }
            finally
            {
                State = ScaleConst.POS_S_IDLE;

            }
        }

        /// <summary>
        /// Prints a WBMP file. A name containing a space is first copied to a fixed temporary path,
        /// an image that is not 432 pixels wide is cropped to 432 with its height kept, and
        /// printLabel is sent with the resulting path.
        /// </summary>
        public int Print(string _fileName)
        {
            Logger.Trace("LabelPrinter.Print");
            string tmpFile = string.Empty;
            int result = ScaleConst.SUCCESS;

            if (State == PosConst.POS_S_BUSY)
            {
                Logger.Error("Exception: Device busy");
                return ScaleConst.FAILED;
            }
            
            try
            {
                State = PosConst.POS_S_BUSY;
                // Splitting on a space gives more than one part exactly when the path contains a
                // space. The copy to C:\tmp\tmplabel.wbmp overwrites any file already there.
                if (_fileName.Split(' ').Length > 1)
                {
                    if (!Directory.Exists("C:\\tmp"))
                        Directory.CreateDirectory("C:\\tmp");
                    tmpFile = @"C:\tmp\tmplabel.wbmp";
                    File.Copy(_fileName, tmpFile, true);
                }
                else
                {
                    tmpFile = _fileName;
                }

                int width = 0;
                int height = 0;
                int compress;
                // GetHeaderWBMP reads width and height from the file header; a width of exactly
                // 432 skips the crop.
                SystemFunctions.GetHeaderWBMP(tmpFile, out width, out height, out compress);

                if (width != 432)
                {
                    // CropImage returns the path to print. It replaces tmpFile, so the finally
                    // block deletes the cropped file afterwards.
                    tmpFile = SystemFunctions.CropImage(tmpFile,432, height);//cropImage
                }



                Dictionary<string, string> Resultado = DevicesCommunication.EjecutarComando("printLabel", tmpFile);
                if (Resultado.ContainsKey("result"))
                {
                    if (string.Equals(Resultado["result"], DevicesCommunication.TS_FAILED, StringComparison.OrdinalIgnoreCase))
                    {
                        result = ScaleConst.FAILED;
                        if (Resultado.ContainsKey("error"))
                        {
                            result = Convert.ToInt32(Resultado["error"]);
                        }
                        Logger.Error("LabelPrinter.Print response error[" + Resultado["error"] + "][" + ExceptionsScale.getErrorMessage(Resultado["error"]) + "]");
                    }

                }
                else
                {
                    Logger.Trace("LabelPrinter.Print response error: [" + result + "]");
                    result = DevicesCommunication.FAILED;
                }

                return result;
            }
            catch (Exception _ex)
            {
                Logger.Error("Exception Ticket loadControlValues --> " + _ex.Message);
                throw _ex;
            }
            finally
            {
                State = ScaleConst.POS_S_IDLE;

                // Deletes tmpFile only when it differs from the caller's path, so the caller's own
                // file is never removed; delete errors are swallowed.
                if (tmpFile != string.Empty && tmpFile != _fileName)
                {
                    try
                    {
                        System.IO.File.Delete(tmpFile);
                    }
                    catch { }

                }


            }
        }

            /// <summary>
            /// Makes no device call and ignores the busy flag. error is always 0, and the result is
            /// null if InfoPrinter was never set.
            /// </summary>
            public cInfoPrinting GetInfo(out int error)
        {
            error = 0;
            return infoPrinter;
        }

        /// <summary>
        /// Reads 13 settings in one getLabelPrinterConf call, fills fresh out objects, and on
        /// success caches their Clone() results. The out objects are created before the busy check,
        /// so even a refused call hands back default objects.
        /// </summary>
        public int GetConf(out cLabelPrinterConf _printerConf, out cLabelPrinterConfEx _printerConfEx)
        {
            Logger.Trace("GetLabelPrinterConf");

            int result = ScaleConst.SUCCESS;
            _printerConf = new cLabelPrinterConf();
            _printerConfEx = new cLabelPrinterConfEx();
            if (State == PosConst.POS_S_BUSY)
            {
                Logger.Error("Exception: Device busy");
                return ScaleConst.FAILED;
            }

            try
            {
                State = PosConst.POS_S_BUSY;
                // The request text is the key count followed by each key, separated by spaces, and
                // the reply uses the same keys. Keep the leading 13 equal to the number of keys
                // appended when adding or removing one.
                string commandParam = "13";
                commandParam +=  " 0_0_1";
                commandParam +=  " 0_2_1";
                commandParam +=  " 0_1_1";
                commandParam +=  " 0_3_2";
                commandParam +=  " 0_4_2";
                commandParam +=  " 0_7_1";
                commandParam +=  " 0_8_2";
                commandParam +=  " 0_9_2";
                commandParam +=  " 0_15_2";
                commandParam +=  " 0_16_2";
                commandParam +=  " 0_17_2";
                commandParam +=  " 0_18_1";
                commandParam +=  " 0_10_1";
                Dictionary<string, string> Resultado = DevicesCommunication.EjecutarComando("getLabelPrinterConf",commandParam, true);

                if ((Resultado != null) && (Resultado.ContainsKey("result")))
                {
                    if (string.Equals(Resultado["result"], DevicesCommunication.TS_FAILED, StringComparison.OrdinalIgnoreCase))
                    {
                        result = ScaleConst.FAILED;
                        if (Resultado.ContainsKey("error"))
                        {
                            result = Convert.ToInt32(Resultado["error"]);
                        }
                        Logger.Error("LabelPrinter.GetLabelPrinterConf response error[" + Resultado["error"] + "][" + ExceptionsScale.getErrorMessage(Resultado["error"]) + "]");
                        return result;
                    }
                    // Keys missing from the reply leave the default values of the new objects, and
                    // those defaults are then cached as they are.
                    if (Resultado.ContainsKey("0_0_1"))
                    {
                        _printerConf.PaperType = Convert.ToInt32(Resultado["0_0_1"]);
                    }
                    if (Resultado.ContainsKey("0_2_1"))
                    {
                        _printerConf.Contrast = Convert.ToInt32(Resultado["0_2_1"]);
                    }
                    if (Resultado.ContainsKey("0_1_1"))
                    {
                        _printerConf.AdvanceMode = Convert.ToInt32(Resultado["0_1_1"]);
                    }
                    if (Resultado.ContainsKey("0_3_2"))
                    {
                        _printerConf.DistanceFromExit = Convert.ToInt32(Resultado["0_3_2"]);
                    }
                    if (Resultado.ContainsKey("0_4_2"))
                    {
                        _printerConf.DistanceBeforePrint = Convert.ToInt32(Resultado["0_4_2"]);
                    }
                    if (Resultado.ContainsKey("0_7_1"))
                    {
                        _printerConf.PotValue = Convert.ToInt32(Resultado["0_7_1"]);
                    }
                    if (Resultado.ContainsKey("0_8_2"))
                    {
                        _printerConf.NoPaperBound = Convert.ToInt32(Resultado["0_8_2"]);
                    }
                    if (Resultado.ContainsKey("0_9_2"))
                    {
                        _printerConf.LabelBound = Convert.ToInt32(Resultado["0_9_2"]);
                    }
                    if (Resultado.ContainsKey("0_15_2"))
                    {
                        _printerConf.MotorSpeed = Convert.ToInt32(Resultado["0_15_2"]);
                    }
                    if (Resultado.ContainsKey("0_16_2"))
                    {
                        _printerConf.PrinterWidth = Convert.ToInt32(Resultado["0_16_2"]);
                    }
                    if (Resultado.ContainsKey("0_17_2"))
                    {
                        _printerConf.DistanceOpto = Convert.ToInt32(Resultado["0_17_2"]);
                    }
                    if (Resultado.ContainsKey("0_18_1"))
                    {
                        _printerConf.PaperRewinder = Convert.ToInt32(Resultado["0_18_1"]);
                    }
                    // Only a reply that carries 0_10_1 marks the optohead value as obtained.
                    if (Resultado.ContainsKey("0_10_1"))
                    {
                        _printerConfEx.OptoHeadEnabled = Convert.ToInt32(Resultado["0_10_1"]);
                        optoHeadObtained = true;
                    }




                    // The cache changes only on this success path; a TS_FAILED reply returns
                    // earlier and leaves it untouched.
                    printerConf = (cLabelPrinterConf)_printerConf.Clone();
                    printerConfEx = (cLabelPrinterConfEx)_printerConfEx.Clone();



                    return result;
                }
                else
                {
                    Logger.Trace("LabelPrinter.GetLabelPrinterConf response error: [" + result + "]");
                    result = DevicesCommunication.FAILED;
                    return result;
                }
            }
            catch (Exception _ex)
            {
                Logger.Error("Exception Labaler loadControlValues --> " + _ex.Message);
                throw _ex;
            }
            finally
            {
                State = ScaleConst.POS_S_IDLE;
            }
        }

        /// <summary>
        /// Discards the extended settings; the cache still receives both objects.
        /// </summary>
        public int GetConf(out cLabelPrinterConf _printerConf)
        {
            cLabelPrinterConfEx _printerConfEx = new cLabelPrinterConfEx();
            
            return GetConf(out _printerConf, out _printerConfEx);
        }

        /// <summary>
        /// Passes onlyRAM false, so the change also reaches persistent memory, and gives no
        /// extended settings, which enables SetConf's optohead fallback.
        /// </summary>
        public int SetConf(cLabelPrinterConf _printerConf)
        {
            return SetConf(_printerConf, false);
           }


        /// <summary>
        /// Same as the full SetConfXML but drops the optohead output value.
        /// </summary>
        public int SetConfXML( string XML, bool onlyRAM, out int paperType, out int exitDistance, out int rewinder, out int advanceMode, out int contrast)
        {
            int _optoHeadEnabled = 0;
            return SetConfXML(XML, onlyRAM, out paperType, out exitDistance, out rewinder, out advanceMode, out contrast, out _optoHeadEnabled);
        }
        /// <summary>
        /// Sets the XML configuration. If the paper type is set to transfer, the paper 
        /// rewind is discarded as only makes sense on paper received with liner.
        /// </summary>
        /// <param name="XML">The XML document</param>
        /// <param name="onlyRAM">if set to <c>true</c> only fixes RAM and buffer configuration, 
        /// does not change the non-volatile memory</param>
        /// <param name="paperType">Type of the paper: transfer or receipt</param>
        /// <param name="exitDistance">Distance in mm from sensor to the exit</param>
        /// <param name="rewinder">Rewind the paper after print flag</param>
        /// <param name="advanceMode">Advance mode: After print or only after print</param>
        /// <param name="contrast">Contrast value</param>
        /// <returns></returns>
        public int SetConfXML(string XML, bool onlyRAM, out int paperType, out int exitDistance, out int rewinder, out int advanceMode, out int contrast, out int _optoHeadEnabled)
        {
            // CargarValoresXML_LP parses the XML into two objects in which int.MinValue marks an
            // absent setting. The out values report what the printer will hold afterwards: each
            // comes from the XML when present, else from the cached printerConf, so the cache must
            // be loaded whenever the XML omits a setting.
            cLabelPrinterConf pConf = new cLabelPrinterConf();
            cLabelPrinterConfEx pConfEx= new cLabelPrinterConfEx();
           

            //Default returned values
            paperType = 0;
            exitDistance = 0;
            rewinder = 0;
            advanceMode = 0;
            contrast = 0;
            _optoHeadEnabled = 0;


            // A parse failure returns -1 with every out value left at 0 and nothing sent.
            if (!SystemFunctions.CargarValoresXML_LP(XML, out pConf, out pConfEx))
                return -1;

            //Check paper type
            if (pConf.PaperType != int.MinValue)
                paperType = pConf.PaperType;
            else
                paperType = printerConf.PaperType;

            //Check paper exit distance
            if (pConf.DistanceFromExit != int.MinValue)
                exitDistance = pConf.DistanceFromExit;
            else
                exitDistance = printerConf.DistanceFromExit;

            //Check paper rewinder
            if (pConf.PaperRewinder != int.MinValue)
                rewinder = pConf.PaperRewinder;
            else
                rewinder = printerConf.PaperRewinder;

            // Paper type 2 forces the rewinder to 0 in both the reported value and the object to
            // be sent. This also applies when the paper type comes from the cache, a case SetConf
            // alone would not zero because pConf.PaperType is then int.MinValue.
            if (paperType == 2)
            {
                rewinder = 0;
                pConf.PaperRewinder = 0;
            }

            //Check advance mode
            if (pConf.AdvanceMode != int.MinValue)
                advanceMode = pConf.AdvanceMode;
            else
                advanceMode = printerConf.AdvanceMode;

            //Check contrast
            if (pConf.Contrast != int.MinValue)
                contrast = pConf.Contrast;
            else
                contrast = printerConf.Contrast;

            

            // Printers without optohead capability always report 0. Otherwise the XML value is
            // used, or the cached printerConfEx value when the XML omits it.
            if (isOptoheadCapable)
            {
                if (pConfEx.OptoHeadEnabled != int.MinValue)
                    _optoHeadEnabled = pConfEx.OptoHeadEnabled;
                else
                    _optoHeadEnabled = printerConfEx.OptoHeadEnabled;
            }
            else
                _optoHeadEnabled = 0; 




            // The extended settings go on only when the printer is capable and the XML set the
            // optohead value. Otherwise SetConf gets null and may fill that value from the stored
            // XML or a device query.
            if (isOptoheadCapable && pConfEx.OptoHeadEnabled != int.MinValue)
                return SetConf(pConf, onlyRAM, pConfEx);
            else
            return SetConf(pConf, onlyRAM);


           
        }

        /// <summary>
        /// This routine sets a given configuration param of the POS printer
        /// </summary>
        /// <param name="_paramType">Enum for the parameter type to set</param>
        /// <param name="_value">Value to set</param>
        /// <returns></returns>
        public int SetParam(ScaleConsTech.TECH_IMP_PARAMS _paramType, String _value)
        {
             // The two-argument form changes RAM only, because onlyRAM is true.
             return SetParam(_paramType, _value, true);
        }

        /// <summary>
        /// Writes one setting with updateLabelPrinterConf and, when the device returns 0, mirrors
        /// it into the cache.
        /// </summary>
        public int SetParam(ScaleConsTech.TECH_IMP_PARAMS _paramType, String _value, Boolean onlyRAM)
        {
            Logger.Trace("SetParam");

            int result = ScaleConst.SUCCESS;

            if (State == PosConst.POS_S_BUSY)
            {
                Logger.Error("Exception: Device busy");
                return (int)ScaleConst.FAILED;
            }

            // An empty value is rejected before anything is sent or State is touched.
            if (String.Equals(_value, String.Empty,StringComparison.OrdinalIgnoreCase))
            {
                Logger.Error("cLabelPrinter.SetParam Parameter[" + _paramType + "] Invalid Value[" + _value + "]");
                return (int)ScaleConst.FAILED;
            }


            try
            {
                // When IsTestAdj is false, DIGITAL_POT_VALUE_LB and DIGITAL_POT_VALUE_PP return
                // SUCCESS without being sent or cached.
                if (!ts_client.IsTestAdj)
                {
                    if (_paramType == ScaleConsTech.TECH_IMP_PARAMS.DIGITAL_POT_VALUE_LB ||
                        _paramType == ScaleConsTech.TECH_IMP_PARAMS.DIGITAL_POT_VALUE_PP)
                    {

                        return ScaleConst.SUCCESS;

                    }
                }

                State = PosConst.POS_S_BUSY;
                // The text is the item count 2, saveInd (0 for RAM only, 1 to also save) and
                // key=value, with the key taken from PAR_TECH_IMP_PARAMS at the enum's index. For
                // example, onlyRAM true and value "1" give "2 saveInd=0 KEY=1".
                string commandParam = "2";
                if (onlyRAM)
                    commandParam += " " + "saveInd=0";
                else
                    commandParam += " " + "saveInd=1";
                commandParam +=  " " + ScaleConsTech.PAR_TECH_IMP_PARAMS[(int)_paramType] + "=" + _value;

                Dictionary<string, string> Resultado = DevicesCommunication.EjecutarComando("updateLabelPrinterConf", commandParam);

                if ((Resultado != null) && (Resultado.ContainsKey("result")))
                {
                    if (string.Equals(Resultado["result"], DevicesCommunication.TS_FAILED, StringComparison.OrdinalIgnoreCase))
                    {
                        result = ScaleConst.FAILED;
                        if (Resultado.ContainsKey("error"))
                        {
                            result = Convert.ToInt32(Resultado["error"]);
                        }
                        Logger.Error("cLabelPrinter.SetParam response error[" + Resultado["error"] + "][" + ExceptionsScale.getErrorMessage(Resultado["error"]) + "]");
                    }

                }
                else
                {
                    Logger.Trace("cLabelPrinter.SetParam response error: [" + result.ToString() + "]");
                    result = DevicesCommunication.FAILED;
                }

                // Only the parameter types listed here update the cache; any other type succeeds
                // on the device but leaves printerConf unchanged. Convert.ToInt32 throws on
                // non-numeric text even after the device has accepted it.
                if (result == 0)
                {
                    if (printerConf == null)
                        printerConf = new cLabelPrinterConf();

                    if (printerConfEx == null)
                        printerConfEx = new cLabelPrinterConfEx();

                    if (_paramType == ScaleConsTech.TECH_IMP_PARAMS.ADVANCE_MODE)
                        printerConf.AdvanceMode = Convert.ToInt32(_value);
                    else if (_paramType == ScaleConsTech.TECH_IMP_PARAMS.CONTRAST)
                        printerConf.Contrast = Convert.ToInt32(_value);
                    else if (_paramType == ScaleConsTech.TECH_IMP_PARAMS.DISTANCE_FROM_EXIT)
                        printerConf.DistanceFromExit = Convert.ToInt32(_value);
                    else if (_paramType == ScaleConsTech.TECH_IMP_PARAMS.DISTANCE_BEFORE_PRINT)
                        printerConf.DistanceBeforePrint = Convert.ToInt32(_value);
                    else if (_paramType == ScaleConsTech.TECH_IMP_PARAMS.PAPER_REWINDER)
                        printerConf.PaperRewinder = Convert.ToInt32(_value);
                    else if (_paramType == ScaleConsTech.TECH_IMP_PARAMS.PAPER_TYPE)
                        printerConf.PaperType = Convert.ToInt32(_value);
                    else if (_paramType == ScaleConsTech.TECH_IMP_PARAMS.DISTANCE_OPTO_THERMAL_HEAD)
                         printerConf.DistanceOpto = Convert.ToInt32(_value);
                    else if (_paramType == ScaleConsTech.TECH_IMP_PARAMS.DIGITAL_POT_VALUE_PP)
                         printerConf.PotValue = Convert.ToInt32(_value);
                    else if (_paramType == ScaleConsTech.TECH_IMP_PARAMS.OPTO_HEAD_ENABLE)//OPTO_HEAD_ENABLE
                    {
                        printerConfEx.OptoHeadEnabled = Convert.ToInt32(_value);
                        optoHeadObtained = true;
                    }
                }
                return result;
            }
            catch (Exception _ex)
            {
                Logger.Error("Exception Labaler loadControlValues --> " + _ex.Message);
                throw _ex;
            }
            finally
            {
                State = ScaleConst.POS_S_IDLE;
            }



        }//end func SetParam..


        /// <summary>
        /// Null extended settings let SetConf look up the optohead value on its own.
        /// </summary>
        public int SetConf(cLabelPrinterConf _printerConf, bool onlyRAM)
        {
            return SetConf(_printerConf, onlyRAM, null);
        }

        /// <summary>
        /// Requests one key with getLabelPrinterConf and parses any known key in the reply into the
        /// cached printerConf and printerConfEx. Both objects must already exist, and callers such
        /// as GenericDirectIO command 13 read the result from that cache.
        /// </summary>
        public int GetParam(ScaleConsTech.TECH_IMP_PARAMS _paramType, out string value)
        {
            Logger.Trace("GetParam");

            int result = ScaleConst.SUCCESS;
            value = "";

            if (State == PosConst.POS_S_BUSY)
            {
                Logger.Error("Exception: Device busy");
                return ScaleConst.FAILED;
            }

            try
            {
                State = PosConst.POS_S_BUSY;

                // Same format as GetConf: the count 1, then the key from PAR_TECH_IMP_PARAMS.
                string commandParam = "1";
                commandParam+= " " + ScaleConsTech.PAR_TECH_IMP_PARAMS[(int)_paramType];

                Dictionary<string, string> Resultado = DevicesCommunication.EjecutarComando("getLabelPrinterConf", commandParam,true);

                if ((Resultado != null) && (Resultado.ContainsKey("result")))
                {
                    if (string.Equals(Resultado["result"], DevicesCommunication.TS_FAILED, StringComparison.OrdinalIgnoreCase))
                    {
                        result = ScaleConst.FAILED;
                        if (Resultado.ContainsKey("error"))
                        {
                            result = Convert.ToInt32(Resultado["error"]);
                        }
                        Logger.Error("LabelPrinter.GetParam response error[" + Resultado["error"] + "][" + ExceptionsScale.getErrorMessage(Resultado["error"]) + "]");
                        return result;
                    }

                    if (Resultado.ContainsKey("0_0_1"))
                    {
                        printerConf.PaperType = Convert.ToInt32(Resultado["0_0_1"]);
                    }
                    if (Resultado.ContainsKey("0_2_1"))
                    {
                        printerConf.Contrast = Convert.ToInt32(Resultado["0_2_1"]);
                    }
                    if (Resultado.ContainsKey("0_1_1"))
                    {
                        printerConf.AdvanceMode = Convert.ToInt32(Resultado["0_1_1"]);
                    }
                    if (Resultado.ContainsKey("0_3_2"))
                    {
                        printerConf.DistanceFromExit = Convert.ToInt32(Resultado["0_3_2"]);
                    }
                    if (Resultado.ContainsKey("0_4_2"))
                    {
                        printerConf.DistanceBeforePrint = Convert.ToInt32(Resultado["0_4_2"]);
                    }
                    if (Resultado.ContainsKey("0_7_1"))
                    {
                        printerConf.PotValue = Convert.ToInt32(Resultado["0_7_1"]);
                    }
                    if (Resultado.ContainsKey("0_8_2"))
                    {
                        printerConf.NoPaperBound = Convert.ToInt32(Resultado["0_8_2"]);
                    }
                    if (Resultado.ContainsKey("0_9_2"))
                    {
                        printerConf.LabelBound = Convert.ToInt32(Resultado["0_9_2"]);
                    }
                    if (Resultado.ContainsKey("0_15_2"))
                    {
                        printerConf.MotorSpeed = Convert.ToInt32(Resultado["0_15_2"]);
                    }
                    if (Resultado.ContainsKey("0_16_2"))
                    {
                        printerConf.PrinterWidth = Convert.ToInt32(Resultado["0_16_2"]);
                    }
                    if (Resultado.ContainsKey("0_17_2"))
                    {
                        printerConf.DistanceOpto = Convert.ToInt32(Resultado["0_17_2"]);
                    }
                    if (Resultado.ContainsKey("0_18_1"))
                    {
                        printerConf.PaperRewinder = Convert.ToInt32(Resultado["0_18_1"]);
                    }
                    if (Resultado.ContainsKey("0_10_1"))
                    {
                        printerConfEx.OptoHeadEnabled = Convert.ToInt32(Resultado["0_10_1"]);
                        optoHeadObtained = true;
                    }

                    return result;
                }
                else
                {
                    Logger.Trace("LabelPrinter.GetLabelPrinterConf response error: [" + result.ToString() + "]");
                    result = DevicesCommunication.FAILED;
                    return result;
                }
            }
            catch (Exception _ex)
            {
                Logger.Error("Exception Labaler loadControlValues --> " + _ex.Message);
                throw _ex;
            }
            finally
            {
                State = ScaleConst.POS_S_IDLE;
            }
        }

        /// <summary>
        /// Builds one updateLabelPrinterConf request from every field of _printerConf that is not
        /// int.MinValue, plus the optohead value when known, and copies the sent fields into the
        /// cache on success. It also changes the caller's object: paper type 2 zeroes its rewinder,
        /// and four values that are never sent are copied into it from the cache.
        /// </summary>
        public int SetConf(cLabelPrinterConf _printerConf, bool onlyRAM, cLabelPrinterConfEx _printerConfEx)
        {
            Logger.Trace("SetLabelPrinterConf (OnlyRAM):" + onlyRAM.ToString());

            int result = ScaleConst.SUCCESS;

            if (State == PosConst.POS_S_BUSY)
            {
                Logger.Error("Exception: Device busy");
                return ScaleConst.FAILED;
            }

            try
            {
                State = PosConst.POS_S_BUSY;
                // The text starts with a space and saveInd, which numParams already counts as its
                // first item; the total is prefixed at the end.
                string commandParam = "";
                if (onlyRAM)
                    commandParam += " " + "saveInd=0";
                else
                    commandParam += " " + "saveInd=1";

                int numParams = 1;
                // Paper type 2 zeroes PaperRewinder on the caller's object before the rewinder
                // check below, so the request then also carries 0_18_1=0.
                if (_printerConf.PaperType != int.MinValue)
                {
                    commandParam += " 0_0_1=" + _printerConf.PaperType.ToString();
                    numParams++;

                    //Si el papertype es transferencia la rebobinadora siempre es 0
                    if (_printerConf.PaperType == 2)
                        _printerConf.PaperRewinder = 0;
                }

                if (_printerConf.Contrast != int.MinValue)
                {
                    commandParam += " 0_2_1=" + _printerConf.Contrast.ToString();
                    numParams++;
                }
                if (_printerConf.AdvanceMode != int.MinValue)
                {
                    commandParam += " 0_1_1=" + _printerConf.AdvanceMode.ToString();
                    numParams++;
                }
                if (_printerConf.DistanceFromExit != int.MinValue)
                {
                    commandParam += " 0_3_2=" + _printerConf.DistanceFromExit.ToString();
                    numParams++;
                }
                if (_printerConf.DistanceBeforePrint != int.MinValue)
                {
                    commandParam += " 0_4_2=" + _printerConf.DistanceBeforePrint.ToString();
                    numParams++;
                }
                // 0_7_1 is sent only when IsTestAdj is true.
                if (ts_client.IsTestAdj && _printerConf.PotValue != int.MinValue)
                {
                    commandParam += " 0_7_1=" + _printerConf.PotValue.ToString();
                    numParams++;
                }

                if (_printerConf.DistanceOpto != int.MinValue)
                {
                    commandParam += " 0_17_2=" + _printerConf.DistanceOpto.ToString();
                    numParams++;
                }
                if (_printerConf.PaperRewinder != int.MinValue)
                {
                    commandParam += " 0_18_1=" + _printerConf.PaperRewinder.ToString();
                    numParams++;
                }

                //Check if the optohead probe exists
                if ((_printerConfEx == null) && (ts_client.IsTestAdj == false) && (isOptoheadCapable) && (optoHeadObtained == false))
                {
                    string valoroptohead = SystemFunctions.GetValorXML(ScaleConst.pathTestAjuste + "\\" + @"CurrentConfig\configparamlabelprinter.xml", "Label Printer", "optoenboca");
                    int value = int.MinValue;
                    if (!int.TryParse(valoroptohead, out value))
                        value = int.MinValue;

                    if (value >= 0 && value <= 3)
                    {
                        _printerConfEx = new cLabelPrinterConfEx();
                        _printerConfEx.OptoHeadEnabled = value;
                    }                   
                }

                //if optohead exists
                if ((_printerConfEx != null) && (_printerConfEx.OptoHeadEnabled != int.MinValue))
                {
                    commandParam += " 0_10_1=" + _printerConfEx.OptoHeadEnabled.ToString();
                    numParams++;
                }
                else if ((_printerConfEx == null) && (ts_client.IsTestAdj == false) && (isOptoheadCapable) && (optoHeadObtained == false))
                {
                    String val = "";
                    State = ScaleConst.POS_S_IDLE;
                    GetParam(ScaleConsTech.TECH_IMP_PARAMS.OPTO_HEAD_ENABLE, out val);
                }

                // NoPaperBound, LabelBound, MotorSpeed and PrinterWidth are never sent here. They
                // are copied from the cache so the caller's object carries the printer's values.
                if (printerConf != null)
                {
                    _printerConf.NoPaperBound = printerConf.NoPaperBound;
                    _printerConf.LabelBound = printerConf.LabelBound;
                    _printerConf.MotorSpeed = printerConf.MotorSpeed;
                    _printerConf.PrinterWidth = printerConf.PrinterWidth;
                }

                // Only saveInd was added, so nothing is sent and 0 is returned.
                if (numParams == 1)
                {
                    result = 0;
                    return result;
                }

                // Example: PaperType 2, Contrast 5, every other field int.MinValue, onlyRAM true
                // and no optohead value give "4 saveInd=0 0_0_1=2 0_2_1=5 0_18_1=0".
                commandParam = numParams.ToString() + commandParam;
                Dictionary<string, string> Resultado = DevicesCommunication.EjecutarComando("updateLabelPrinterConf", commandParam);

                if ((Resultado != null) && (Resultado.ContainsKey("result")))
                {
                    if (string.Equals(Resultado["result"], DevicesCommunication.TS_FAILED, StringComparison.OrdinalIgnoreCase))
                    {
                        result = ScaleConst.FAILED;
                        if (Resultado.ContainsKey("error"))
                        {
                            result = Convert.ToInt32(Resultado["error"]);
                        }
                        Logger.Error("UpdateLabelPrinterConf response error[" + Resultado["error"] + "][" + ExceptionsScale.getErrorMessage(Resultado["error"]) + "]");
                    }

                }
                else
                {
                    Logger.Trace("UpdateLabelPrinterConf response error: [" + result.ToString() + "]");
                    result = DevicesCommunication.FAILED;
                }

                // After a 0 reply the cache takes each field that was set, and a sent optohead
                // value marks it as obtained.
                if (result == 0)
                {
                    if (printerConf == null)
                        printerConf = new cLabelPrinterConf();

                    if (printerConfEx == null)
                        printerConfEx = new cLabelPrinterConfEx();

                    if (_printerConf.PaperType != int.MinValue)
                       printerConf.PaperType = _printerConf.PaperType;
                    if (_printerConf.Contrast != int.MinValue)
                       printerConf.Contrast = _printerConf.Contrast;
                    if (_printerConf.AdvanceMode != int.MinValue)
                        printerConf.AdvanceMode = _printerConf.AdvanceMode;
                    if (_printerConf.DistanceFromExit != int.MinValue)
                        printerConf.DistanceFromExit = _printerConf.DistanceFromExit;
                    if (_printerConf.DistanceBeforePrint != int.MinValue)
                        printerConf.DistanceBeforePrint = _printerConf.DistanceBeforePrint;
                    if (_printerConf.PotValue != int.MinValue)
                        printerConf.PotValue = _printerConf.PotValue;
                    if (_printerConf.DistanceOpto != int.MinValue)
                        printerConf.DistanceOpto = _printerConf.DistanceOpto;
                    if (_printerConf.PaperRewinder != int.MinValue)
                        printerConf.PaperRewinder = _printerConf.PaperRewinder;

                    if ((_printerConfEx != null) && (_printerConfEx.OptoHeadEnabled != int.MinValue))
                    { 
                       printerConfEx.OptoHeadEnabled = _printerConfEx.OptoHeadEnabled;
                       optoHeadObtained = true;
                    }
                }
                return result;
            }
            catch (Exception _ex)
            {
                Logger.Error("Exception Labaler loadControlValues --> " + _ex.Message);
                throw _ex;
            }
            finally
            {
                State = ScaleConst.POS_S_IDLE;
            }
        }


        /// <summary>
        /// Requires LP_STATUS to be ACTIVE before the busy check. Reads the hardware and software
        /// versions and decides optohead capability from the hardware one.
        /// </summary>
        public int GetLabelPrinterGeneralData(out string _hw, out string _sw)
        {
            Logger.Trace("LabelPrinter.GetLabelPrinterGeneralData");
            int result = ScaleConst.SUCCESS;
            _hw = "";
            _sw = "";
            if (ts_client.LP_STATUS != ScaleEnums.DeviceStatus.ACTIVE)
            {
                Logger.Trace("Device not ACTIVE [" + ts_client.LP_STATUS.ToString() + "]");
                return ScaleConst.FAILED;
            }
            if (State == PosConst.POS_S_BUSY)
            {
                Logger.Error("Exception: Device busy");
                return ScaleConst.FAILED;
            }
            try
            {
                State = PosConst.POS_S_BUSY;
                Dictionary<string, string> Resultado = DevicesCommunication.EjecutarComando("getLabelPrinterGeneralData", "",true);


                if ((Resultado != null) && (Resultado.ContainsKey("result")))
                {
                    if (string.Equals(Resultado["result"], DevicesCommunication.TS_FAILED, StringComparison.OrdinalIgnoreCase))
                    {
                        result = ScaleConst.FAILED;
                        if (Resultado.ContainsKey("error"))
                        {
                            result = Convert.ToInt32(Resultado["error"]);
                        }
                        Logger.Error("GetLabelPrinterGeneralData response error[" + Resultado["error"] + "][" + ExceptionsScale.getErrorMessage(Resultado["error"]) + "]");
                        return result;
                    }
                    // The keys come from clavesGetPrinterGeneralData at indexes 0 and 1. Missing
                    // keys leave the out values empty, and those empty strings still overwrite the
                    // cached versions.
                    if (Resultado.ContainsKey(DevicesCommunication.clavesGetPrinterGeneralData[0]))
                    {
                        _hw = Resultado[DevicesCommunication.clavesGetPrinterGeneralData[0]];
                    }
                    if (Resultado.ContainsKey(DevicesCommunication.clavesGetPrinterGeneralData[1]))
                    {
                        _sw = Resultado[DevicesCommunication.clavesGetPrinterGeneralData[1]];
                    }

                    versionSW = _sw;
                    versionHW = _hw;

                    //Calculate optohead capability!
                    string[] ver = versionHW.Split('.');
                    // Capability comes from the second dot-separated part of the hardware version.
                    // "1.3" gives 3 and is capable, "3.1" gives 1 and is not, and a version with
                    // no dot or non-numeric text gives 0 and is not.
                    int ver2 = 0;
                    if (ver.Length >= 2)
                        int.TryParse(ver[1],out ver2);
                    if (ver2 >= 0x02)
                    {

                        // The marker file is created only when IsTestAdj is false, but capability
                        // is set either way. When the printer is not capable the file is removed,
                        // and delete errors are ignored.
                        if ((ts_client.IsTestAdj == false) && (!File.Exists(fileOptoCap)))
                        {
                            if(!Directory.Exists(System.IO.Path.GetDirectoryName(fileOptoCap)))
                                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(fileOptoCap));
                            File.Create(fileOptoCap).Close();

                        }

                        isOptoheadCapable = true;

                    }
                    else
                    {
                        try
                        {
                            if(File.Exists(fileOptoCap))
                                File.Delete(fileOptoCap);
                        }
                        catch
                        { }
                        isOptoheadCapable = false;
                    }

                    return result;
                }
                else
                {
                    Logger.Trace("GetLabelPrinterGeneralData response error: [" + result.ToString() + "]");
                    result = DevicesCommunication.FAILED;
                    return result;
                }
            }
            catch (Exception _ex)
            {
                Logger.Error("Exception GetLabelPrinterGeneralData --> " + _ex.Message);
                throw _ex;
            }
            finally
            {
                State = ScaleConst.POS_S_IDLE;
            }
        }//end void GetLabelPrinterGeneralData...

        /// <summary>
        /// Sends checkPaperStatus with "LP" to enable or "NO" to disable. A reply with any result
        /// other than TS_FAILED returns SUCCESS, a missing or null reply returns FAILED, and
        /// LP_STATUS must be ACTIVE.
        /// </summary>
        public int CheckPaperStatus(bool enable)
        {
            Logger.Trace("cLabelPrinter.CheckPaperStatus");

            int result = ScaleConst.SUCCESS;
            string param = string.Empty;
            if (enable)
                param = "LP";
            else
                param = "NO";            

            if (ts_client.LP_STATUS != ScaleEnums.DeviceStatus.ACTIVE)
            {
                Logger.Trace("Device not ACTIVE [" + ts_client.LP_STATUS.ToString() + "]");
                return ScaleConst.FAILED;
            }
            if (State == PosConst.POS_S_BUSY)
            {
                Logger.Error("Exception: Device busy");
                return ScaleConst.FAILED;
            }
            try
            {
                State = PosConst.POS_S_BUSY;
                Dictionary<string, string> Resultado = DevicesCommunication.EjecutarComando("checkPaperStatus", param);


                if ((Resultado != null) && (Resultado.ContainsKey("result")))
                {
                    if (string.Equals(Resultado["result"], DevicesCommunication.TS_FAILED, StringComparison.OrdinalIgnoreCase))
                    {
                        result = ScaleConst.FAILED;
                        if (Resultado.ContainsKey("error"))
                        {
                            result = Convert.ToInt32(Resultado["error"]);
                        }
                        Logger.Error("checkPaperStatus response error[" + Resultado["error"] + "][" + ExceptionsScale.getErrorMessage(Resultado["error"]) + "]");
                        return result;
                    }
                    
                    }
                    else
                        return DevicesCommunication.FAILED;
                
                    return result;
            }
            catch (Exception _ex)
            {
                Logger.Error("Exception checkPaperStatus --> " + _ex.Message);
                throw _ex;
            }
            finally
            {
                State = ScaleConst.POS_S_IDLE;
            }
        }


        /// <summary>
        /// 
        ///  1  Printer width in pixels (value 432)
        ///  2  Printer Height in pixels (value 8)
        ///  3  BarcodeFeedDistance( value 200)
        ///  10 Return SW version required. (str)
        ///  11 Return HW version required. (str)
        ///  12 Is optohead capable --> Bool
        ///  13 Optohead state (value 0=Disabled ; 1=Mark at thermal head ; 2=Mark on hold ; 3=Mark before hold; 253=Command not allowed ; 254=Not implemented.
        ///  14 Optohead state change (value 0=Disabled ; 1=Mark at thermal head ; 2=Mark on hold ; 3=Mark before hold; 253=Command not allowed ; 254=Not implemented.
        ///  15 Optohead state change in RAM (value 0=Disabled ; 1=Mark at thermal head ; 2=Mark on hold ; 3=Mark before hold; 253=Command not allowed ; 254=Not implemented.
        ///  20 Optohead probed value
        ///  30 Cut paper
        /// </summary>
        /// <returns></returns>
        public object GenericDirectIO(int command, object data)
        {
            // Unknown command numbers return the boxed int 1. Commands 1 to 3 return fixed values
            // and 10 to 12 return cached ones, all without a device call or busy check.
            object result = (int)1;

            switch (command)
            {
                case 1: result = 432; break;
                case 2: result = 8; break;
                case 3: result = 200; break;
                case 10: result = versionSW; break;
                case 11: result = versionHW; break;
                case 12: result = isOptoheadCapable; break;
                // A printer that is not capable reports 0. Otherwise the value is read from the
                // device once through GetParam's cache update, and the cached OptoHeadEnabled is
                // returned; if the query failed, that is whatever a new cLabelPrinterConfEx holds.
                case 13:
                    {
                        if (isOptoheadCapable == false)
                        {
                            result = 0;
                            break;
                        }

                        if (printerConfEx == null)
                            printerConfEx = new cLabelPrinterConfEx();

                        if (optoHeadObtained == false)
                        {
                            string valuetmp = "";
                            GetParam(ScaleConsTech.TECH_IMP_PARAMS.OPTO_HEAD_ENABLE, out valuetmp);
                        }

                        result = printerConfEx.OptoHeadEnabled;

                        break;
                    }
                // Both setters return 254 when the printer is not capable. Command 14 calls the
                // two-argument SetParam, which changes RAM only, and 15 passes onlyRAM false so
                // the device also saves it. data must be a string for the cast.
                case 14://Set in memory
                    {
                        if (isOptoheadCapable == false)
                        {
                            result = 254;
                            break;
                        }

                        result = SetParam(ScaleConsTech.TECH_IMP_PARAMS.OPTO_HEAD_ENABLE, (string)data);
                        break;
                    }
                case 15:
                    {
                        
                        if (isOptoheadCapable == false)
                        {
                            result = 254;
                            break;
                        }

                        result = SetParam(ScaleConsTech.TECH_IMP_PARAMS.OPTO_HEAD_ENABLE, (string)data, false);
                        break;
                    }
                // Returns ts_client.OptoHeadValue as it is, with no capability check and no device
                // call.
                case 20:
                    {
                        result = ts_client.OptoHeadValue;
                        break;
                    }
                // Cutting needs a capable printer and returns 254 otherwise. It first loads the
                // optohead state through command 13 if it was never obtained, then returns
                // cutPaper's code directly.
                case 30://CutPaper
                    {
                        if (isOptoheadCapable == false)
                        {
                            return 254;
                        }
                        if (optoHeadObtained == false)
                        {
                            GenericDirectIO(13, null);
                        }

                        result = cutPaper();
                        return result;
                    }
                default: break;
            }

            return result;
        }//end void GenericDirectIO

        /// <summary>
        /// Sends cutPaperLP with an empty parameter, under the same ACTIVE and busy checks as
        /// CheckPaperStatus. Called directly, it skips the capability check that GenericDirectIO
        /// command 30 applies.
        /// </summary>
        public int cutPaper()
        {
            Logger.Trace("cLabelPrinter.Cutpaper");

            int result = ScaleConst.SUCCESS;
            string param = string.Empty;


            if (ts_client.LP_STATUS != ScaleEnums.DeviceStatus.ACTIVE)
            {
                Logger.Trace("Device not ACTIVE [" + ts_client.LP_STATUS.ToString() + "]");
                return ScaleConst.FAILED;
            }
            if (State == PosConst.POS_S_BUSY)
            {
                Logger.Error("Exception: Device busy");
                return ScaleConst.FAILED;
            }
            try
            {
                State = PosConst.POS_S_BUSY;
                Dictionary<string, string> Resultado = DevicesCommunication.EjecutarComando("cutPaperLP", param);


                if ((Resultado != null) && (Resultado.ContainsKey("result")))
                {
                    if (string.Equals(Resultado["result"], DevicesCommunication.TS_FAILED, StringComparison.OrdinalIgnoreCase))
                    {
                        result = ScaleConst.FAILED;
                        if (Resultado.ContainsKey("error"))
                        {
                            result = Convert.ToInt32(Resultado["error"]);
                        }
                        Logger.Error("cutPaperLP response error[" + Resultado["error"] + "][" + ExceptionsScale.getErrorMessage(Resultado["error"]) + "]");
                        return result;
                    }
                    return result;

                }
                else
                    return DevicesCommunication.FAILED;

               
            }
            catch (Exception _ex)
            {
                Logger.Error("Exception checkPaperStatus --> " + _ex.Message);
                throw _ex;
            }
            finally
            {
                State = ScaleConst.POS_S_IDLE;
            }
        }
    }


}
