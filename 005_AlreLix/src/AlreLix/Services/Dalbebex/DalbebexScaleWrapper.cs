/*
 * Sends item and register records to networked scales through a native library and turns its
 * return values and status codes into managed strings. The public send methods share one flow:
 * reject an empty scale array, set the out message to "Importing", log a preview of the first
 * records, call the native export with each array and its length, then report "Finished" or
 * "FAIL". The structs are passed to the native side as arrays, so their field order and types
 * decide the marshaled layout. Dispose waits for any export threads still running before letting
 * the instance go.
 */
using System;
using System.Data;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using log4net;
using Languages = Dallerel.DalbebexWrapper.Languages;

namespace AlreLix.Services.Dalbebex
{
    public class DalbebexScaleWrapper : IDisposable
    {
        #region DLL DECLARATIONS

        /// <summary>
        /// Returns a pointer to an ANSI string, which ItemSend reads with Marshal.PtrToStringAnsi;
        /// the arrays are marshaled together with the counts passed beside them, so each count must
        /// match its array's length.
        /// </summary>
        [DllImport("Dibalscop.dll")]
        private static extern IntPtr ItemsSend(DalbebexScale[] myScales, int numberScales, DalbebexItem[] myItems, int numberItems, int showWindow, int closeTime);

        /// <summary>
        /// Same contract as ItemsSend, but it takes the wider DalbebexItem2 records, so it pairs
        /// with ItemSend2 rather than ItemSend.
        /// </summary>
        [DllImport("Dibalscop.dll")]
        private static extern IntPtr ItemsSend2(DalbebexScale[] myScales, int numberScales, DalbebexItem2[] myItems, int numberItems, int showWindow, int closeTime);

        [DllImport("Dibalscop.dll")]
        private static extern IntPtr DataSend();

        [DllImport("Dibalscop.dll")]
        private static extern IntPtr DataSend2();

        /// <summary>
        /// Unlike ItemsSend, this returns a string that the marshaler converts directly, so
        /// ItemRegisterSend can compare the result with "OK" without reading a pointer.
        /// </summary>
        [DllImport("Dibalscop.dll")]
        public static extern string RegistersSend(DalbebexScale[] myScales, int numberScales, DalbebexRegister[] myRegisters, int numberRegisters, int showWindow, int closeTime);

        /// <summary>
        /// serverHandle is passed by reference, so the native side can write a handle that the
        /// caller keeps and later hands to CancelReadRegister, which takes the same ref parameter.
        /// </summary>
        [DllImport("Dibalscop.dll")]
        public static extern int ReadRegister(ref int serverHandle, byte[] register, string scaleIpAddress, int scalePortTx, string pcIpAddress, int pcPorRx, int timeOut, string pathLogs);

        [DllImport("Dibalscop.dll")]
        private static extern int CancelReadRegister(ref int serverHandle, string pathLogs);

        #endregion

        private const string MODEL500RANGE = "500RANGE";
        private const string MODELLSERIES = "LSERIES";
        public const int TIMEOUT = 10;

        bool cancel;
        bool finish;

        IPAddress[] Addresses;
        Thread[] oExportScaleThread;
        private int totalRegisters;

        bool exportContinuous;

        private DataSet ds = new DataSet();
        string PcIp = string.Empty;
        string pathLogs = string.Empty;

        private static readonly ILog _log = LogManager.GetLogger(typeof(DalbebexScaleWrapper));

        /// <summary>
        /// One target scale. Structs use sequential layout by default, so reordering or retyping
        /// these fields changes what the native side receives; string fields are marshaled with the
        /// default ANSI character set.
        /// </summary>
        public struct DalbebexScale
        {
            public int masterAddress;
            public string IpAddress;
            public int txPort;
            public int rxPort;
            public string model;
            public string display;
            public string section;
            public int group;
            public string logsPath;

            public DalbebexScale(int _masterAddress, string _IpAddress, int _txPort, int _rxPort, string _model, string _display, string _section, int _group, string _logsPath)
            {
                this.masterAddress = _masterAddress;
                this.IpAddress = _IpAddress;
                this.txPort = _txPort;
                this.rxPort = _rxPort;
                this.model = _model;
                this.display = _display;
                this.section = _section;
                this.group = _group;
                this.logsPath = _logsPath;
            }
        }

        /// <summary>
        /// Item record for ItemsSend; like DalbebexScale, its layout is set by field order, so
        /// fields must not be reordered.
        /// </summary>
        public struct DalbebexItem
        {
            public int code;
            public int directKey;
            public double price;
            public string itemName;
            public int type;
            public int section;
            public string expiryDate;
            public int alterPrice;
            public int number;
            public int priceFactor;
            public string textG;

            public DalbebexItem(int _code, int _directKey, double _price, string _name, int _type, int _section, string _expiryDate, int _alterPrice, int _number, int _priceFactor, string _textG)
            {
                this.code = _code;
                this.directKey = _directKey;
                this.price = _price;
                this.itemName = _name;
                this.type = _type;
                this.section = _section;
                this.expiryDate = _expiryDate;
                this.alterPrice = _alterPrice;
                this.number = _number;
                this.priceFactor = _priceFactor;
                this.textG = _textG;
            }
        }

        /// <summary>
        /// Wider item record for ItemsSend2, adding action, a second name, label and barcode
        /// formats, tax type, offer price, tare and class fields to the DalbebexItem set.
        /// </summary>
        public struct DalbebexItem2
        {
            public char action;
            public int code;
            public int directKey;
            public double price;
            public string itemName;
            public string itemName2;
            public int type;
            public int section;
            public int labelFormat;
            public int EAN13Format;
            public int VATType;
            public double offerPrice;
            public string expiryDate;
            public string extraDate;
            public double tare;
            public string EANScanner;
            public int productClass;
            public int productDirectNumber;
            public int alterPrice;
            public string textG;

            public DalbebexItem2(char _action, int _code, int _directKey, double _price, string _name, string _name2, int _type, int _section, int _labelFormat, int _EAN13Format, int _VATType, double _offerPrice, string _expiryDate, string _extraDate, double _tare, string _EANScanner, int _productClass, int _productDirectNumber, int _alterPrice, string _textG)
            {
                this.action = _action;
                this.code = _code;
                this.directKey = _directKey;
                this.price = _price;
                this.itemName = _name;
                this.itemName2 = _name2;
                this.type = _type;
                this.section = _section;
                this.labelFormat = _labelFormat;
                this.EAN13Format = _EAN13Format;
                this.VATType = _VATType;
                this.offerPrice = _offerPrice;
                this.expiryDate = _expiryDate;
                this.extraDate = _extraDate;
                this.tare = _tare;
                this.EANScanner = _EANScanner;
                this.productClass = _productClass;
                this.productDirectNumber = _productDirectNumber;
                this.alterPrice = _alterPrice;
                this.textG = _textG;
            }
        }

        /// <summary>
        /// sendCompleted is private and is set only through the constructor, but marshaling copies
        /// private fields too, so it still reaches RegistersSend in every element.
        /// </summary>
        public struct DalbebexRegister
        {
            public string register;
            int sendCompleted;

            public DalbebexRegister(string _register, int _sendCompleted)
            {
                this.register = _register;
                this.sendCompleted = _sendCompleted;
            }
        }

        public struct RentaRaStruct
        {
            public string path;
            public int type;
            public int id;
            public int assignPlu;

            public RentaRaStruct(string _path, int _type, int _id, int _assignPlu)
            {
                this.path = _path;
                this.type = _type;
                this.id = _id;
                this.assignPlu = _assignPlu;
            }
        }

        public DalbebexScaleWrapper(string ipAddress)
        {
            this.exportContinuous = false;
        }

        /// <summary>
        /// Polls each thread every 5 ms until it is no longer alive and skips null entries, so it
        /// returns only after every started export thread has ended.
        /// </summary>
        private void CloseThreads()
        {
            try
            {
                if (oExportScaleThread != null)
                {
                    for (int i = 0; i < oExportScaleThread.Length; i++)
                        while (oExportScaleThread[i] != null && oExportScaleThread[i].IsAlive)
                            Thread.Sleep(5);
                }
                // Clearing the array after the wait lets a second Dispose call skip the loop
                // entirely.
                oExportScaleThread = null;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Decodes with the ANSI code page of the current thread's culture, so the same bytes can
        /// decode to different text when the thread runs under another culture.
        /// </summary>
        private string ConvertByteArrayToString(byte[] msgBytes)
        {
            try
            {
                int h = System.Threading.Thread.CurrentThread.CurrentCulture.TextInfo.ANSICodePage;
                string ret = System.Text.Encoding.GetEncoding(h).GetString(msgBytes);
                return ret;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Builds "&lt;code&gt;." followed by a message from Languages.Messages, for example -10
        /// gives "-10." plus timeoutCon. Several codes share a message: -32, -25, -13 and -7 all
        /// use logsError, -22 and -21 use closeSockErr, and -11 and -5 use conError.
        /// </summary>
        private string DibalscopResultToString(int result)
        {
            try
            {
                string resultString = string.Empty;

                switch (result)
                {
                    case -39:
                        resultString = "-39." + Languages.Messages.cancellingErr;
                        break;

                    // These codes fall through to break without setting text, so the method
                    // returns an empty string for them.
                    case -38:
                    case -37:
                    case -36:
                    case -35:
                    case -34:
                    case -33:
                    case -30:
                    case -28:
                    case -27:
                    case -26:
                    case -20:
                    case -18:
                    case -17:
                    case -16:
                    case -8:
                        break;
                    case -32:
                        resultString = resultString = "-32." + Languages.Messages.logsError;
                        break;

                    case -31:
                        resultString = "-31." + Languages.Messages.FINSendErr;
                        break;

                    case -29:
                        resultString = "-29." + Languages.Messages.closeServerErr;
                        break;

                    case -25:
                        resultString = "-25." + Languages.Messages.logsError;
                        break;

                    case -24:
                        resultString = "-24." + Languages.Messages.pendRegErr;
                        break;

                    case -23:
                        resultString = "-23." + Languages.Messages.resourceErr;
                        break;

                    case -22:
                        resultString = "-22." + Languages.Messages.closeSockErr;
                        break;

                    case -21:
                        resultString = "-21." + Languages.Messages.closeSockErr;
                        break;

                    case -19:
                        resultString = "-19." + Languages.Messages.opServerError;
                        break;

                    case -15:
                        resultString = "-15." + Languages.Messages.pcIPFormatError;
                        break;

                    case -14:
                        resultString = "-14." + Languages.Messages.scaleIPFormatError;
                        break;

                    case -13:
                        resultString = "-13." + Languages.Messages.logsError;
                        break;

                    case -12:
                        resultString = "-12." + Languages.Messages.unScaleCon;
                        break;

                    case -11:
                        resultString = "-11." + Languages.Messages.conError;
                        break;

                    case -10:
                        resultString = "-10." + Languages.Messages.timeoutCon;
                        break;

                    case -9:
                        resultString = "-9." + Languages.Messages.readRegError;
                        break;

                    case -7:
                        resultString = "-7." + Languages.Messages.logsError;
                        break;

                    case -6:
                        resultString = "-6." + Languages.Messages.lenError;
                        break;

                    case -5:
                        resultString = "-5." + Languages.Messages.conError;
                        break;

                    case -4:
                        resultString = "-4." + Languages.Messages.netError;
                        break;

                    case -3:
                        resultString = "-3." + Languages.Messages.socketNoCon;
                        break;

                    case -2:
                        resultString = "-2." + Languages.Messages.scaleEndCom;
                        break;

                    case -1:
                        resultString = "-1." + Languages.Messages.inac_socket;
                        break;

                    case 0:
                        resultString = "0." + Languages.Messages.nothing2read;
                        break;

                    case 1:
                        resultString = "1." + Languages.Messages.readingRegister;
                        break;

                    case 2:
                        resultString = "2." + Languages.Messages.finished;
                        break;

                    // Any value not listed, positive ones included, also gives an empty string;
                    // the one exception is 31, which gives the cancelled message prefixed "-30.".
                    // For example 3 returns "" and 31 returns "-30." plus cancelled.
                    default:
                        if (result == 31)
                            resultString = "-30." + Languages.Messages.cancelled;
                        break;
                }
                return resultString;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Blocks in CloseThreads until the export threads have finished, then forces a garbage
        /// collection.
        /// </summary>
        public void Dispose()
        {
            CloseThreads();
            GC.Collect();
        }

        /// <summary>
        /// An empty scale array returns an empty result with message "No Scale Selected" and never
        /// reaches the native call. Otherwise message becomes "Finished" whenever the native call
        /// returns, whatever text it produced; an exception during the call or string conversion is
        /// logged, message becomes "FAIL", and the result stays empty.
        /// </summary>
        public string ItemSend(DalbebexScale[] dalbebexScales, DalbebexItem[] dalbebexItems, bool showWindow, int closeTime, out string message)
        {
            message = "";
            string result = string.Empty;
            if (dalbebexScales.Length == 0)
            {
                message = "No Scale Selected";
                return result;
            }
            message = "Importing";
            try
            {
                // The preview shows only the first scale and first item, so the log stays short
                // however large the arrays are.
                _log.Info($"Dalbebex ItemSend started. Scales={dalbebexScales.Length}, Items={(dalbebexItems != null ? dalbebexItems.Length : 0)}, ShowWindow={showWindow}, CloseTime={closeTime}. ScalePreview={SummarizeScale(dalbebexScales)} ItemPreview={SummarizeLegacyItem(dalbebexItems)}");
                // The showWindow expression yields 1 for true and 0 for false; closeTime is passed
                // through unchanged.
                result = Marshal.PtrToStringAnsi(ItemsSend(dalbebexScales, dalbebexScales.Length, dalbebexItems, dalbebexItems.Length, (showWindow.Equals(true) ? (Convert.ToInt32(true)) : (Convert.ToInt32(false))), closeTime));
                message = "Finished";
                _log.Info($"Dalbebex ItemSend finished. NativeResult='{result}', MessageState='{message}'");
            }
            catch (Exception Ex)
            {
                _log.Error("Error while sending Dalbebex items.", Ex);
                message = "FAIL";
            }
            return result;
        }

        /// <summary>
        /// Differs from ItemSend in three ways: showWindow is already an int, the empty-scale case
        /// returns the message text itself, and success is judged from the native reply.
        /// </summary>
        public string ItemRegisterSend(DalbebexScale[] dalbebexScales, DalbebexRegister[] myRegisters, int showWindow, int closeTime, out string message)
        {
            message = "";
            if (dalbebexScales.Length == 0)
            {
                message = "No Scale Selected";
                return message;
            }
            message = "Importing";
            string result = "";
            try
            {
                _log.Info($"Dalbebex ItemRegisterSend started. Scales={dalbebexScales.Length}, Registers={(myRegisters != null ? myRegisters.Length : 0)}, ShowWindow={showWindow}, CloseTime={closeTime}. ScalePreview={SummarizeScale(dalbebexScales)} RegisterPreview={SummarizeRegister(myRegisters)}");
                result = RegistersSend(dalbebexScales, dalbebexScales.Length, myRegisters, myRegisters.Length, Convert.ToInt32(showWindow), closeTime);
                // A reply of "OK" in any letter case becomes "Finished"; any other reply is copied
                // into message, so an error text such as "ERR" reaches the caller both as the
                // result and as the message.
                message = string.Equals(result, "OK", StringComparison.OrdinalIgnoreCase) ? "Finished" : result;
                _log.Info($"Dalbebex ItemRegisterSend finished. NativeResult='{result}'");
            }
            catch (Exception Ex)
            {
                _log.Error("Error while sending Dalbebex registers.", Ex);
                message = "FAIL";
            }
            return result;
        }

        /// <summary>
        /// Same flow as ItemSend, but with DalbebexItem2 records and ItemsSend2; message becomes
        /// "Finished" whatever text the native call returns.
        /// </summary>
        public string ItemSend2(DalbebexScale[] dalbebexScales, DalbebexItem2[] dalbebexItems, bool showWindow, int closeTime, out string message)
        {
            message = "";
            string result = string.Empty;
            if (dalbebexScales.Length == 0)
            {
                message = "No Scale Selected";
                return result;
            }
            message = "Importing";
            try
            {
                _log.Info($"Dalbebex ItemSend2 started. Scales={dalbebexScales.Length}, Items={(dalbebexItems != null ? dalbebexItems.Length : 0)}, ShowWindow={showWindow}, CloseTime={closeTime}. ScalePreview={SummarizeScale(dalbebexScales)} ItemPreview={SummarizeModernItem(dalbebexItems)}");
                result = Marshal.PtrToStringAnsi(ItemsSend2(dalbebexScales, dalbebexScales.Length, dalbebexItems, dalbebexItems.Length, (showWindow.Equals(true) ? (Convert.ToInt32(true)) : (Convert.ToInt32(false))), closeTime));
                message = "Finished";
                _log.Info($"Dalbebex ItemSend2 finished. NativeResult='{result}', MessageState='{message}'");
            }
            catch (Exception Ex)
            {
                _log.Error("Error while sending Dalbebex items with ItemsSend2.", Ex);
                message = "FAIL";
            }
            return result;
        }

        /// <summary>
        /// Describes only the first scale, for logging: group 2 with ports 3001 and 3000 gives "#2
        /// &lt;IpAddress&gt;:3001/3000". A null or empty array gives "none".
        /// </summary>
        private static string SummarizeScale(DalbebexScale[] dalbebexScales)
        {
            if (dalbebexScales == null || dalbebexScales.Length == 0)
            {
                return "none";
            }

            var firstScale = dalbebexScales[0];
            return $"#{firstScale.group} {firstScale.IpAddress}:{firstScale.txPort}/{firstScale.rxPort}";
        }

        /// <summary>
        /// Logs code, name, price and type of the first legacy item only; null or empty gives
        /// "none".
        /// </summary>
        private static string SummarizeLegacyItem(DalbebexItem[] items)
        {
            if (items == null || items.Length == 0)
            {
                return "none";
            }

            var firstItem = items[0];
            return $"Code={firstItem.code}, Name={firstItem.itemName}, Price={firstItem.price}, Type={firstItem.type}";
        }

        /// <summary>
        /// Mirrors SummarizeLegacyItem for DalbebexItem2, picking the same four fields so both send
        /// paths log items alike.
        /// </summary>
        private static string SummarizeModernItem(DalbebexItem2[] items)
        {
            if (items == null || items.Length == 0)
            {
                return "none";
            }

            var firstItem = items[0];
            return $"Code={firstItem.code}, Name={firstItem.itemName}, Price={firstItem.price}, Type={firstItem.type}";
        }

        /// <summary>
        /// Joins at most the first two register strings with " | ", so three registers "A", "B",
        /// "C" log as "A | B".
        /// </summary>
        private static string SummarizeRegister(DalbebexRegister[] registers)
        {
            if (registers == null || registers.Length == 0)
            {
                return "none";
            }

            return string.Join(" | ", registers.Take(2).Select(x => x.register));
        }

        /// <summary>
        /// Reads the two characters at index 2 as an operation code. For "HV" it returns true when
        /// the character at index 14 is "N"; "LY", "LA" and any other code return false.
        /// </summary>
        private bool ManageRegister(string register)
        {
            try
            {
                bool postFuns = false;
                // A register shorter than 4 characters makes Substring throw, and an "HV" register
                // shorter than 15 does the same at the next check; the catch rethrows either
                // exception.
                string op = register.Substring(2, 2);
                switch (op)
                {
                    case "HV":
                        if (register.Substring(14, 1) == "N")
                            postFuns = true;
                        break;
                    case "LY":
                        break;
                    case "LA":
                        break;
                }
                return postFuns;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
