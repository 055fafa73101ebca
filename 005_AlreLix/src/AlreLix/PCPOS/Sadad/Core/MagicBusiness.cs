/*
 * Drives a card terminal over a serial port. Each request opens the port at 9600 baud 8N1, writes
 * one framed message (STX, three-digit length, message, ETX, XOR checksum), starts a timeout timer
 * and returns. The reply is then parsed on the serial event thread, or replaced by a timeout
 * result on the timer thread. port_DataReceived and OnTimedEvent race to report, and ClaimResult
 * lets only the first publish SynchSendTransResult, close the port and raise Data_Received. The
 * Synch variants block by polling two flags and return the reported PosRes as an integer. Every
 * public method must call OpenPort, then SendMsgtoPos, then start aTimer, because SendMsgtoPos
 * resets the shared receive state that the handlers rely on.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Timers;
using AlreLix.PCPOS.Sadad.Core.Models;
using AlreLix.PCPOS.Sadad.Core.Models.Configurations;

namespace AlreLix.PCPOS.Sadad.Core
{
    /// <summary>
    /// Holds one serial port plus the receive buffer, flags and echoed request values for the
    /// request in flight; each new request through SendMsgtoPos overwrites them.
    /// </summary>
    class MagicBusiness
    {

        #region Fields

        /// <summary>
        /// Static, so all instances share it; each request builds a new timer whose Elapsed runs
        /// OnTimedEvent on a thread-pool thread.
        /// </summary>
        private static System.Timers.Timer aTimer;
        /// <summary>
        /// One SerialPort object is reused across requests: OpenPort reopens it and the reply or
        /// timeout path closes it.
        /// </summary>
        SerialPort comport = new SerialPort();
        /// <summary>
        /// Accumulates reply bytes across DataReceived calls; a reply that would pass 255 bytes
        /// makes Buffer.BlockCopy throw, which is reported as PosRes "98".
        /// </summary>
        private byte[] GlobalBuff = new byte[255];
        /// <summary>
        /// Count of valid bytes in GlobalBuff, reset to 0 by SendMsgtoPos before each send.
        /// </summary>
        private int GlobalBuffLen = 0;

        /// <summary>
        /// The result from whichever path claimed the request; Synch methods read it after one of
        /// the two flags below is set.
        /// </summary>
        private PCPOSEventArg SynchSendTransResult = new PCPOSEventArg();
        /// <summary>
        /// Set by port_DataReceived when it reports; the timeout path sets Synch_Timeout_Flag. The
        /// Synch wait loops exit on either.
        /// </summary>
        private bool Synch_DataRcv_Flag = false;
        private bool Synch_Timeout_Flag = false;
        /// <summary>
        /// Guards Result_Done, which SendMsgtoPos clears and ClaimResult sets once per request.
        /// </summary>
        private readonly object ResultLock = new object();
        private bool Result_Done = false;

        /// <summary>
        /// Request values echoed in timeout and error results, where no usable reply exists to
        /// supply them.
        /// </summary>
        string Curr_TerminalNo;
        string Curr_MerchantNo;
        string Curr_BillNo;
        string Curr_Amount;

        #endregion

        #region Event and Events handlers

        /// <summary>
        /// Raised once per request from the serial or timer thread, never from the caller's thread.
        /// </summary>
        public event EventHandler<PCPOSEventArg> Data_Received;

        #endregion

        #region methods

        /// <summary>
        /// Renders each byte in decimal, padded to at least two digits and followed by a space only
        /// when shorter than three characters: {2, 48, 200} gives "02 48 200". Used for the receive
        /// log; ToUpper changes nothing here.
        /// </summary>
        private string ByteArrayToDecimalString(byte[] data)
        {
            StringBuilder sb = new StringBuilder(data.Length * 3);
            foreach (byte b in data)
                sb.Append(Convert.ToString(b, 10).PadLeft(2, '0').PadRight(3, ' '));
            return sb.ToString().ToUpper();
        }
        /// <summary>
        /// Same layout in base 16, where every byte becomes two digits plus a space: {10, 255}
        /// gives "0A FF ". ToUpper capitalises Convert's lowercase hex digits.
        /// </summary>
        private string ByteArrayToHexString(byte[] data)
        {
            StringBuilder sb = new StringBuilder(data.Length * 3);
            foreach (byte b in data)
                sb.Append(Convert.ToString(b, 16).PadLeft(2, '0').PadRight(3, ' '));
            return sb.ToString().ToUpper();
        }

        /// <summary>
        /// XORs every character code and then 3, which equals also covering the char 3 (ETX) that
        /// SendMsgtoPos places after the message. Example: "AB" gives 65 ^ 66 = 3, then 3 ^ 3 = 0,
        /// so char 0; an empty string yields char 3.
        /// </summary>
        private char calculate_lrc(string str)
        {
            int lrc = 0;
            for (int i = 0; i <= str.Length - 1; i++)
            {
                lrc = lrc ^ (int)str[i];
            }
            lrc = lrc ^ 3;
            return Convert.ToChar(lrc);
        }

        /// <summary>
        /// Asynchronous balance request: sends the balance code with bill "0", amount "0" and
        /// zeroed date and time, then returns at once. The outcome arrives later through
        /// Data_Received, from the reply or from OnTimedEvent after Timeout milliseconds. A nonzero
        /// return means opening or sending failed and no timer runs.
        /// </summary>
        public int GetBalance(string ComportName, string TerminalNo, string MerchantNo, int Timeout)
        {
            string BillNo = "0";
            string Amount = "0";
            // Only a zero result from OpenPort leads to sending; any other code is returned
            // unchanged.
            int ErrorCode = OpenPort(ComportName.Trim());
            if (ErrorCode == 0)
            {
                ErrorCode = SendMsgtoPos(MagicConsts.PCPOS_GET_BALANCE_TRCOD, TerminalNo, MerchantNo, BillNo, Amount, "00000000", "000000");
            }

            // These are stored even when sending failed; the timeout and error paths echo them in
            // their results.
            Curr_TerminalNo = TerminalNo;
            Curr_MerchantNo = MerchantNo;
            Curr_BillNo = BillNo;
            Curr_Amount = Amount;

            if (ErrorCode == 0)
            {
                // A fresh timer replaces the static one. AutoReset stays at its default of true,
                // so OnTimedEvent disabling the timer first is what stops repeat firings.
                aTimer = new System.Timers.Timer();
                aTimer.Elapsed += new ElapsedEventHandler(OnTimedEvent);
                aTimer.Interval = (double)Timeout;
                aTimer.Enabled = true;
            }
            return ErrorCode;
        }

        /// <summary>
        /// Blocking form of GetBalance. It prefills SendTransResult so a caller still gets the
        /// request values if opening or sending fails, then sends, starts the timer and spins until
        /// a handler sets a flag. PosRes of the reported result becomes the return value: "00"
        /// gives 0, a timeout's "99" gives 99, and a checksum or parse failure's "98" gives 98.
        /// </summary>
        public int GetBalanceSynch(string ComportName, string TerminalNo, string MerchantNo, int Timeout, ref PCPOSEventArg SendTransResult)
        {
            string BillNo = "0";
            string Amount = "0";
            // Both flags must be cleared before sending, or a flag left from the previous request
            // would end the wait loop at once with stale results.
            Synch_DataRcv_Flag = false;
            Synch_Timeout_Flag = false;
            PCPOSEventArg ResultArg = new PCPOSEventArg();
            ResultArg.TerminalNo = TerminalNo;
            ResultArg.MerchantNo = MerchantNo;
            ResultArg.BillNo = "";
            ResultArg.Amount = "";
            ResultArg.SwitchDate = "";
            ResultArg.SwitchTime = "";
            ResultArg.PosRes = "";
            ResultArg.SwitchRes = "";
            ResultArg.TraceNo = "";
            ResultArg.RefNo = "";
            ResultArg.CardNo = "";
            // Prefilled with the transaction code rather than the balance code; a parsed reply
            // replaces it with the code read from the frame.
            ResultArg.TransCode = MagicConsts.PCPOS_TRANS_TRCOD;
            SendTransResult = ResultArg;

            int ErrorCode = OpenPort(ComportName.Trim());
            if (ErrorCode == 0)
            {
                ErrorCode = SendMsgtoPos(MagicConsts.PCPOS_GET_BALANCE_TRCOD, TerminalNo, MerchantNo, BillNo, Amount, "00000000", "000000");
            }

            Curr_TerminalNo = TerminalNo;
            Curr_MerchantNo = MerchantNo;
            Curr_BillNo = BillNo;
            Curr_Amount = Amount;

            if (ErrorCode == 0)
            {
                aTimer = new System.Timers.Timer();
                aTimer.Elapsed += new ElapsedEventHandler(OnTimedEvent);
                aTimer.Interval = (double)Timeout;
                aTimer.Enabled = true;
                // Thread.Sleep(0) only yields the time slice, so this loop keeps the calling
                // thread busy and relies on port_DataReceived or OnTimedEvent to end it.
                do
                {
                    System.Threading.Thread.Sleep(0);
                }
                while (!(Synch_DataRcv_Flag == true | Synch_Timeout_Flag == true));

                // Copied field by field into a new object so the caller does not hold
                // SynchSendTransResult, which the next request replaces.
                PCPOSEventArg PCPOSRes = new PCPOSEventArg();
                PCPOSRes.TerminalNo = SynchSendTransResult.TerminalNo;
                PCPOSRes.MerchantNo = SynchSendTransResult.MerchantNo;
                PCPOSRes.BillNo = SynchSendTransResult.BillNo;
                PCPOSRes.Amount = SynchSendTransResult.Amount;
                PCPOSRes.SwitchDate = SynchSendTransResult.SwitchDate;
                PCPOSRes.SwitchTime = SynchSendTransResult.SwitchTime;
                PCPOSRes.PosRes = SynchSendTransResult.PosRes;
                PCPOSRes.SwitchRes = SynchSendTransResult.SwitchRes;
                PCPOSRes.TraceNo = SynchSendTransResult.TraceNo;
                PCPOSRes.RefNo = SynchSendTransResult.RefNo;
                PCPOSRes.CardNo = SynchSendTransResult.CardNo;
                PCPOSRes.TransCode = SynchSendTransResult.TransCode;
                SendTransResult = PCPOSRes;

                // An empty PosRes leaves ErrorCode at the send result; a non-numeric PosRes makes
                // Convert.ToInt32 throw to the caller.
                if (SynchSendTransResult.PosRes.Length > 0)
                {
                    ErrorCode = Convert.ToInt32(SynchSendTransResult.PosRes.Trim());
                }
            }

            return ErrorCode;
        }

        /// <summary>
        /// Asynchronous inquiry by bill number: sends the bill query code with the caller's bill,
        /// amount and TransDate and a zero time, then returns. The outcome comes through
        /// Data_Received, and the timer here waits 5000 ms.
        /// </summary>
        public int InquiryByBillNo(string ComportName, string TerminalNo, string MerchantNo, string BillNo, string Amount, string TransDate, int Timeout)
        {
            int ErrorCode = OpenPort(ComportName.Trim());
            if (ErrorCode == 0)
            {
                ErrorCode = SendMsgtoPos(MagicConsts.PCPOS_QUERY_FISHNO_TRCOD, TerminalNo, MerchantNo, BillNo, Amount, TransDate, "000000");
            }

            Curr_TerminalNo = TerminalNo;
            Curr_MerchantNo = MerchantNo;
            Curr_BillNo = BillNo;
            Curr_Amount = Amount;

            if (ErrorCode == 0)
            {
                aTimer = new System.Timers.Timer();
                aTimer.Elapsed += new ElapsedEventHandler(OnTimedEvent);
                aTimer.Interval = 5000;
                aTimer.Enabled = true;
            }
            return ErrorCode;
        }

        /// <summary>
        /// Blocking inquiry by bill number, built like GetBalanceSynch. It prefills the ref result,
        /// echoing TransDate as SwitchDate, sends, waits for a flag, copies the reported result and
        /// returns its PosRes as an integer.
        /// </summary>
        public int InquiryByBillNoSynch(string ComportName, string TerminalNo, string MerchantNo, string BillNo, string Amount, string TransDate, int Timeout, ref PCPOSEventArg SendTransResult)
        {
            Synch_DataRcv_Flag = false;
            Synch_Timeout_Flag = false;
            PCPOSEventArg ResultArg = new PCPOSEventArg();
            ResultArg.TerminalNo = TerminalNo;
            ResultArg.MerchantNo = MerchantNo;
            ResultArg.BillNo = BillNo;
            ResultArg.Amount = Amount;
            ResultArg.SwitchDate = TransDate;
            ResultArg.SwitchTime = "";
            ResultArg.PosRes = "";
            ResultArg.SwitchRes = "";
            ResultArg.TraceNo = "";
            ResultArg.RefNo = "";
            ResultArg.CardNo = "";
            ResultArg.TransCode = MagicConsts.PCPOS_TRANS_TRCOD;
            SendTransResult = ResultArg;

            int ErrorCode = OpenPort(ComportName.Trim());
            if (ErrorCode == 0)
            {
                ErrorCode = SendMsgtoPos(MagicConsts.PCPOS_QUERY_FISHNO_TRCOD, TerminalNo, MerchantNo, BillNo, Amount, TransDate, "000000");
            }

            Curr_TerminalNo = TerminalNo;
            Curr_MerchantNo = MerchantNo;
            Curr_BillNo = BillNo;
            Curr_Amount = Amount;

            if (ErrorCode == 0)
            {
                aTimer = new System.Timers.Timer();
                aTimer.Elapsed += new ElapsedEventHandler(OnTimedEvent);
                aTimer.Interval = 5000;
                aTimer.Enabled = true;
                do
                {
                    System.Threading.Thread.Sleep(0);
                }
                while (!(Synch_DataRcv_Flag == true | Synch_Timeout_Flag == true));

                PCPOSEventArg PCPOSRes = new PCPOSEventArg();
                PCPOSRes.TerminalNo = SynchSendTransResult.TerminalNo;
                PCPOSRes.MerchantNo = SynchSendTransResult.MerchantNo;
                PCPOSRes.BillNo = SynchSendTransResult.BillNo;
                PCPOSRes.Amount = SynchSendTransResult.Amount;
                PCPOSRes.SwitchDate = SynchSendTransResult.SwitchDate;
                PCPOSRes.SwitchTime = SynchSendTransResult.SwitchTime;
                PCPOSRes.PosRes = SynchSendTransResult.PosRes;
                PCPOSRes.SwitchRes = SynchSendTransResult.SwitchRes;
                PCPOSRes.TraceNo = SynchSendTransResult.TraceNo;
                PCPOSRes.RefNo = SynchSendTransResult.RefNo;
                PCPOSRes.CardNo = SynchSendTransResult.CardNo;
                PCPOSRes.TransCode = SynchSendTransResult.TransCode;
                SendTransResult = PCPOSRes;

                if (SynchSendTransResult.PosRes.Length > 0)
                {
                    ErrorCode = Convert.ToInt32(SynchSendTransResult.PosRes.Trim());
                }
            }

            return ErrorCode;
        }

        /// <summary>
        /// Asynchronous inquiry by reference number. RefNo travels in the bill slot of the message,
        /// so SendMsgtoPos's bill-length and letter checks apply to it, and the echoed bill and
        /// amount are both "0".
        /// </summary>
        public int InquiryByRefNo(string ComportName, string TerminalNo, string MerchantNo, string RefNo, int Timeout)
        {
            int ErrorCode = OpenPort(ComportName.Trim());
            if (ErrorCode == 0)
            {
                ErrorCode = SendMsgtoPos(MagicConsts.PCPOS_QUERY_REFNO_TRCOD, TerminalNo, MerchantNo, RefNo, "0", "00000000", "000000");
            }

            Curr_TerminalNo = TerminalNo;
            Curr_MerchantNo = MerchantNo;
            Curr_BillNo = "0";
            Curr_Amount = "0";

            if (ErrorCode == 0)
            {
                aTimer = new System.Timers.Timer();
                aTimer.Elapsed += new ElapsedEventHandler(OnTimedEvent);
                aTimer.Interval = Timeout;
                aTimer.Enabled = true;
            }

            return ErrorCode;
        }

        /// <summary>
        /// Blocking inquiry by reference number, using the same prefill, send, spin and copy
        /// sequence as the other Synch methods. It returns the reply's PosRes as an integer, or the
        /// open or send error code.
        /// </summary>
        public int InquiryByRefNoSynch(string ComportName, string TerminalNo, string MerchantNo, string RefNo, int Timeout, ref PCPOSEventArg SendTransResult)
        {
            Synch_DataRcv_Flag = false;
            Synch_Timeout_Flag = false;
            PCPOSEventArg ResultArg = new PCPOSEventArg();
            ResultArg.TerminalNo = TerminalNo;
            ResultArg.MerchantNo = MerchantNo;
            ResultArg.BillNo = "";
            ResultArg.Amount = "";
            ResultArg.SwitchDate = "";
            ResultArg.SwitchTime = "";
            ResultArg.PosRes = "";
            ResultArg.SwitchRes = "";
            ResultArg.TraceNo = "";
            ResultArg.RefNo = "";
            ResultArg.CardNo = "";
            ResultArg.TransCode = MagicConsts.PCPOS_TRANS_TRCOD;
            SendTransResult = ResultArg;

            int ErrorCode = OpenPort(ComportName.Trim());
            if (ErrorCode == 0)
            {
                ErrorCode = SendMsgtoPos(MagicConsts.PCPOS_QUERY_REFNO_TRCOD, TerminalNo, MerchantNo, RefNo, "0", "00000000", "000000");
            }

            Curr_TerminalNo = TerminalNo;
            Curr_MerchantNo = MerchantNo;
            Curr_BillNo = "0";
            Curr_Amount = "0";

            if (ErrorCode == 0)
            {
                aTimer = new System.Timers.Timer();
                aTimer.Elapsed += new ElapsedEventHandler(OnTimedEvent);
                aTimer.Interval = Timeout;
                aTimer.Enabled = true;
                do
                {
                    System.Threading.Thread.Sleep(0);
                }
                while (!(Synch_DataRcv_Flag == true | Synch_Timeout_Flag == true));

                PCPOSEventArg PCPOSRes = new PCPOSEventArg();
                PCPOSRes.TerminalNo = SynchSendTransResult.TerminalNo;
                PCPOSRes.MerchantNo = SynchSendTransResult.MerchantNo;
                PCPOSRes.BillNo = SynchSendTransResult.BillNo;
                PCPOSRes.Amount = SynchSendTransResult.Amount;
                PCPOSRes.SwitchDate = SynchSendTransResult.SwitchDate;
                PCPOSRes.SwitchTime = SynchSendTransResult.SwitchTime;
                PCPOSRes.PosRes = SynchSendTransResult.PosRes;
                PCPOSRes.SwitchRes = SynchSendTransResult.SwitchRes;
                PCPOSRes.TraceNo = SynchSendTransResult.TraceNo;
                PCPOSRes.RefNo = SynchSendTransResult.RefNo;
                PCPOSRes.CardNo = SynchSendTransResult.CardNo;
                PCPOSRes.TransCode = SynchSendTransResult.TransCode;
                SendTransResult = PCPOSRes;

                if (SynchSendTransResult.PosRes.Length > 0)
                {
                    ErrorCode = Convert.ToInt32(SynchSendTransResult.PosRes.Trim());
                }
            }

            return ErrorCode;
        }

        /// <summary>
        /// Returns true as soon as any character is a Unicode number, so "ab1" gives true while
        /// "abc" and an empty string give false.
        /// </summary>
        public bool is_Numeric(string str_val)
        {
            char[] ch;
            ch = str_val.ToCharArray();

            for (int i = 0; i <= ch.Length - 1; i++)
            {
                if (Char.IsNumber(ch[i]))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Appends one timestamped line with the buffer size and dump to BMIPCPOS.log in the
        /// current working directory. A two-line header is written when the file is first created,
        /// and any I/O exception is swallowed so logging does not interrupt reply handling.
        /// </summary>
        private void logrcvbuff(int buff_size, string rcv_buff)
        {
            try
            {
                string myFilePath = "BMIPCPOS.log";

                if (!File.Exists(myFilePath))
                {
                    using (StreamWriter sw = File.CreateText(myFilePath))
                    {
                        sw.WriteLine("BMIPCPOS LOG");
                        sw.WriteLine("--------------");
                    }
                }
                using (StreamWriter sw = File.AppendText(myFilePath))
                {
                    string mydata;

                    // Current-culture short date plus a zero-padded 24-hour time, such as
                    // 09:05:07.
                    mydata = System.DateTime.Now.ToShortDateString() + " " + System.DateTime.Now.Hour.ToString().PadLeft(2, '0') + ":" + System.DateTime.Now.Minute.ToString().PadLeft(2, '0') + ":" + System.DateTime.Now.Second.ToString().PadLeft(2, '0');
                    sw.WriteLine(mydata + " sizeof=" + buff_size.ToString() + " >> " + rcv_buff);
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Returns true to the first caller after SendMsgtoPos clears Result_Done and false to
        /// every later caller. The lock makes the check and set atomic, so when a reply and a
        /// timeout coincide only one of them reports.
        /// </summary>
        private bool ClaimResult()
        {
            lock (ResultLock)
            {
                if (Result_Done) return false;
                Result_Done = true;
                return true;
            }
        }

        /// <summary>
        /// Timeout path: reports PosRes "99" and SwitchRes "01" with the echoed terminal, merchant,
        /// bill and amount and zero-filled date, time, trace, reference and card; TransCode is left
        /// unset.
        /// </summary>
        private void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            // Disabling first stops further ticks; the claim check then drops this tick if the
            // reply handler already reported.
            aTimer.Enabled = false;
            if (!ClaimResult()) return;
            PCPOSEventArg PCPOSRes = new PCPOSEventArg();
            PCPOSRes.PosRes = "99";
            PCPOSRes.SwitchRes = "01";
            PCPOSRes.TerminalNo = Curr_TerminalNo;
            PCPOSRes.MerchantNo = Curr_MerchantNo;
            PCPOSRes.BillNo = Curr_BillNo;
            PCPOSRes.SwitchDate = "00000000";
            PCPOSRes.SwitchTime = "000000";
            PCPOSRes.TraceNo = "000000";
            PCPOSRes.RefNo = "000000000000";
            PCPOSRes.CardNo = "0000000000000000";
            PCPOSRes.Amount = Curr_Amount;

            PCPOSEventArg SendTransResult = new PCPOSEventArg();
            SendTransResult.TerminalNo = PCPOSRes.TerminalNo;
            SendTransResult.MerchantNo = PCPOSRes.MerchantNo;
            SendTransResult.BillNo = PCPOSRes.BillNo;
            SendTransResult.Amount = PCPOSRes.Amount;
            SendTransResult.SwitchDate = PCPOSRes.SwitchDate;
            SendTransResult.SwitchTime = PCPOSRes.SwitchTime;
            SendTransResult.PosRes = PCPOSRes.PosRes;
            SendTransResult.SwitchRes = PCPOSRes.SwitchRes;
            SendTransResult.TraceNo = PCPOSRes.TraceNo;
            SendTransResult.RefNo = PCPOSRes.RefNo;
            SendTransResult.CardNo = PCPOSRes.CardNo;
            SendTransResult.TransCode = PCPOSRes.TransCode;
            // Assigned before the timeout flag is set, so a Synch caller leaving its wait loop
            // reads this result.
            SynchSendTransResult = SendTransResult;

            Synch_Timeout_Flag = true;
            // Discarding and closing ends serial traffic for this request; a failure is logged and
            // the event is still raised.
            if (comport.IsOpen)
            {
                try
                {
                    comport.DiscardInBuffer();
                    comport.DiscardOutBuffer();
                    comport.Close();
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            }
            // Subscriber exceptions are logged and not rethrown, because this runs on a timer
            // thread where no caller could catch them.
            if (Data_Received != null)
            {
                try
                {
                    Data_Received(this, PCPOSRes);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            }
        }



        /// <summary>
        /// Opens comport at 9600 baud, no parity, 8 data bits and one stop bit. An empty name
        /// returns PORT_COM_NOT_SELECTED and an already open port returns PORT_ALREADY_OPENED. Any
        /// exception is logged and reported as PORT_OPEN_ERR_IOEXCEPTION, whatever its type.
        /// </summary>
        private int OpenPort(string ComPortName)
        {
            if (ComPortName == "")
                return ((int)MagicProcessResult.PORT_COM_NOT_SELECTED);

            try
            {
                comport.BaudRate = 9600;
                comport.Parity = Parity.None;
                comport.DataBits = 8;
                comport.StopBits = StopBits.One;
                // Only a differing name is assigned. If the port is open under another name,
                // SerialPort throws here before the IsOpen check, and the catch reports
                // PORT_OPEN_ERR_IOEXCEPTION.
                if (!comport.PortName.Equals(ComPortName, StringComparison.InvariantCultureIgnoreCase))
                {
                    comport.PortName = ComPortName;
                }

                if (comport.IsOpen)
                {
                    return ((int)MagicProcessResult.PORT_ALREADY_OPENED);
                }
                comport.Open();
                return ((int)MagicProcessResult.PORT_OPEN_SUCCESS);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return ((int)MagicProcessResult.PORT_OPEN_ERR_IOEXCEPTION);
            }
        }


        /// <summary>
        /// Alternative opener that checks IsOpen before changing any setting. It maps
        /// UnauthorizedAccessException, IOException and ArgumentException to their own codes, and
        /// anything else to PORT_OPEN_ERR_GENERAL.
        /// </summary>
        private int OpenPort2(string ComPortName)
        {
            int ErrorCode = (int)MagicProcessResult.PORT_OPEN_SUCCESS;
            if (ComPortName == "")
                return ((int)MagicProcessResult.PORT_COM_NOT_SELECTED);

            if (comport.IsOpen)
            {
                ErrorCode = (int)MagicProcessResult.PORT_ALREADY_OPENED;
                return ((int)MagicProcessResult.PORT_ALREADY_OPENED);
            }

            comport.BaudRate = 9600;
            comport.Parity = Parity.None;
            comport.DataBits = 8;
            comport.StopBits = StopBits.One;
            comport.PortName = ComPortName;
            try
            {
                comport.Open();
                ErrorCode = (int)MagicProcessResult.PORT_OPEN_SUCCESS;
            }
            catch (UnauthorizedAccessException)
            {
                ErrorCode = (int)MagicProcessResult.PORT_OPEN_ERR_UNAUTHORIZED;
            }
            catch (System.IO.IOException)
            {
                ErrorCode = (int)MagicProcessResult.PORT_OPEN_ERR_IOEXCEPTION;
            }
            catch (ArgumentException)
            {
                ErrorCode = (int)MagicProcessResult.PORT_OPEN_ERR_ARGUEMTNT;
            }
            catch (Exception)
            {
                ErrorCode = (int)MagicProcessResult.PORT_OPEN_ERR_GENERAL;
            }
            return (ErrorCode);
        }


        /// <summary>
        /// Runs on the SerialPort event thread whenever bytes arrive, appending them to GlobalBuff
        /// until the frame looks complete, then parsing and reporting once. Any exception ends in
        /// the catch, which reports PosRes "98": an oversize frame, a bad length digit, or a field
        /// Substring cannot cut.
        /// </summary>
        private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            PCPOSEventArg PCPOSRes = new PCPOSEventArg();
            bool claimed = false;
            try
            {
                if (comport.IsOpen)
                {
                    // Once an earlier chunk has put the header byte at index 0 the reply has
                    // begun, so the timeout is switched off for the rest of the frame.
                    if ((aTimer != null) && GlobalBuff[0] == MagicConsts.SERIALPOS_SNDRCV_HEADER)
                    {
                        aTimer.Enabled = false;
                    }

                    // BytesToRead is sampled once; bytes arriving after this point raise another
                    // call.
                    byte[] data = new byte[comport.BytesToRead];
                    comport.Read(data, 0, data.Length);
                    Buffer.BlockCopy(data, 0, GlobalBuff, GlobalBuffLen, data.Length);
                    GlobalBuffLen = GlobalBuffLen + data.Length;

                    // The frame counts as complete when it starts with the header constant and its
                    // second-to-last byte is the footer constant, leaving the last byte as the
                    // checksum. The length test ensures index GlobalBuffLen - 2 exists.
                    if ((GlobalBuffLen >= 2) && ((GlobalBuff[0] == MagicConsts.SERIALPOS_SNDRCV_HEADER)) && (GlobalBuff[GlobalBuffLen - 2] == MagicConsts.SERIALPOS_SNDRCV_FOOTER))
                    {
                        // Claiming before parsing means a timeout firing during the parse is
                        // dropped; if the timer already claimed, this chunk is ignored.
                        claimed = ClaimResult();
                        if (!claimed) return;
                        // The 500 ms pause lets any bytes still on the line arrive, and they are
                        // appended before parsing.
                        System.Threading.Thread.Sleep(500);

                        byte[] data2 = new byte[comport.BytesToRead];
                        comport.Read(data2, 0, data2.Length);
                        Buffer.BlockCopy(data2, 0, GlobalBuff, GlobalBuffLen, data2.Length);
                        GlobalBuffLen = GlobalBuffLen + data2.Length;

                        aTimer.Stop();
                        aTimer.Enabled = false;
                        byte[] res_buff = new byte[GlobalBuffLen];
                        Buffer.BlockCopy(GlobalBuff, 0, res_buff, 0, res_buff.Length);

                        // The whole received frame is logged as decimal bytes before it is
                        // checked.
                        logrcvbuff(res_buff.Length, ByteArrayToDecimalString(res_buff));

                        string flen_str = "";
                        int pos;

                        // Bytes 1 to 3 hold the length as ASCII digits. For "102", flen is 102 and
                        // res_str takes indexes 4 through 101, which is 98 characters.
                        for (pos = 1; pos <= 3; pos++)
                        {
                            flen_str = flen_str + Convert.ToChar(GlobalBuff[pos]).ToString();
                        }

                        int flen = Convert.ToInt32(flen_str);
                        string res_str = "";
                        for (pos = 4; pos <= flen - 1; pos++)
                        {
                            res_str = res_str + Convert.ToChar(GlobalBuff[pos]).ToString();
                        }

                        byte lrc_buff;
                        lrc_buff = GlobalBuff[GlobalBuffLen - 1];

                        // The checksum is recomputed over the length digits plus res_str and
                        // compared with the last received byte; a mismatch yields the "98" result
                        // below instead of a parse.
                        if (Convert.ToByte(calculate_lrc(flen_str + res_str)) == lrc_buff)
                        {
                            // Fields are cut in a fixed order, with START_POS advancing by each
                            // length constant and stepping over the PCPOS_FISHSEQ_LEN field. The
                            // bill is the one variable field: its length comes from the
                            // PCPOS_BILLLEN_LEN digits before it, so "05" is followed by "12345".
                            int START_POS = 0;
                            PCPOSRes.TransCode = res_str.Substring(START_POS, MagicConsts.PCPOS_TRANSCODE_LEN);
                            START_POS = START_POS + MagicConsts.PCPOS_TRANSCODE_LEN;

                            // TerminalNo is trimmed because the request sends it right-aligned
                            // with spaces.
                            PCPOSRes.TerminalNo = res_str.Substring(START_POS, MagicConsts.PCPOS_TERMINAL_LEN).Trim();
                            START_POS = START_POS + MagicConsts.PCPOS_TERMINAL_LEN;

                            PCPOSRes.MerchantNo = res_str.Substring(START_POS, MagicConsts.PCPOS_MERCHANT_LEN);
                            START_POS = START_POS + MagicConsts.PCPOS_MERCHANT_LEN;

                            string FishStr = res_str.Substring(START_POS, MagicConsts.PCPOS_FISHSEQ_LEN);
                            START_POS = START_POS + MagicConsts.PCPOS_FISHSEQ_LEN;

                            int BillLen = Convert.ToInt32(res_str.Substring(START_POS, MagicConsts.PCPOS_BILLLEN_LEN));
                            START_POS = START_POS + MagicConsts.PCPOS_BILLLEN_LEN;

                            PCPOSRes.BillNo = res_str.Substring(START_POS, BillLen);
                            START_POS = START_POS + BillLen;

                            PCPOSRes.PosRes = res_str.Substring(START_POS, MagicConsts.PCPOS_POSRES_LEN);
                            START_POS = START_POS + MagicConsts.PCPOS_POSRES_LEN;

                            PCPOSRes.SwitchRes = res_str.Substring(START_POS, MagicConsts.PCPOS_SWITCHRES_LEN);
                            START_POS = START_POS + MagicConsts.PCPOS_SWITCHRES_LEN;

                            PCPOSRes.SwitchDate = res_str.Substring(START_POS, MagicConsts.PCPOS_DATE_LEN);
                            START_POS = START_POS + MagicConsts.PCPOS_DATE_LEN;

                            PCPOSRes.SwitchTime = res_str.Substring(START_POS, MagicConsts.PCPOS_TIME_LEN);
                            START_POS = START_POS + MagicConsts.PCPOS_TIME_LEN;

                            PCPOSRes.TraceNo = res_str.Substring(START_POS, MagicConsts.PCPOS_TRACENO_LEN);
                            START_POS = START_POS + MagicConsts.PCPOS_TRACENO_LEN;

                            PCPOSRes.RefNo = res_str.Substring(START_POS, MagicConsts.PCPOS_REFNO_LEN);
                            START_POS = START_POS + MagicConsts.PCPOS_REFNO_LEN;

                            PCPOSRes.CardNo = res_str.Substring(START_POS, MagicConsts.PCPOS_CARDNO_LEN);
                            START_POS = START_POS + MagicConsts.PCPOS_CARDNO_LEN;

                            // Read with the PCPOS_MACNO_LEN width. An all-blank amount falls back
                            // to the requested one; otherwise leading zeros are dropped, so
                            // "000015000" becomes "15000" and "000000000" becomes an empty string.
                            PCPOSRes.Amount = res_str.Substring(START_POS, MagicConsts.PCPOS_MACNO_LEN).Trim();
                            if (PCPOSRes.Amount == "")
                            {
                                PCPOSRes.Amount = Curr_Amount;
                            }
                            else
                            {
                                PCPOSRes.Amount = PCPOSRes.Amount.TrimStart(new char[] { '0' });
                            }

                            PCPOSEventArg SendTransResult = new PCPOSEventArg();
                            SendTransResult.TerminalNo = PCPOSRes.TerminalNo;
                            SendTransResult.MerchantNo = PCPOSRes.MerchantNo;
                            SendTransResult.BillNo = PCPOSRes.BillNo;
                            SendTransResult.Amount = PCPOSRes.Amount;
                            SendTransResult.SwitchDate = PCPOSRes.SwitchDate;
                            SendTransResult.SwitchTime = PCPOSRes.SwitchTime;
                            SendTransResult.PosRes = PCPOSRes.PosRes;
                            SendTransResult.SwitchRes = PCPOSRes.SwitchRes;
                            SendTransResult.TraceNo = PCPOSRes.TraceNo;
                            SendTransResult.RefNo = PCPOSRes.RefNo;
                            SendTransResult.CardNo = PCPOSRes.CardNo;
                            SendTransResult.TransCode = PCPOSRes.TransCode;
                            // Assigned before Synch_DataRcv_Flag, so the waiting Synch method
                            // reads the parsed result.
                            SynchSendTransResult = SendTransResult;
                            Synch_DataRcv_Flag = true;
                        }
                        else
                        {
                            // Checksum mismatch: the same zero-filled shape as the timeout result,
                            // but with PosRes "98" and TransCode unset.
                            PCPOSRes.PosRes = "98";
                            PCPOSRes.SwitchRes = "01";
                            PCPOSRes.TerminalNo = Curr_TerminalNo;
                            PCPOSRes.MerchantNo = Curr_MerchantNo;
                            PCPOSRes.BillNo = Curr_BillNo;
                            PCPOSRes.SwitchDate = "00000000";
                            PCPOSRes.SwitchTime = "000000";
                            PCPOSRes.TraceNo = "000000";
                            PCPOSRes.RefNo = "000000000000";
                            PCPOSRes.CardNo = "0000000000000000";
                            PCPOSRes.Amount = Curr_Amount;

                            PCPOSEventArg SendTransResult = new PCPOSEventArg();
                            SendTransResult.TerminalNo = PCPOSRes.TerminalNo;
                            SendTransResult.MerchantNo = PCPOSRes.MerchantNo;
                            SendTransResult.BillNo = PCPOSRes.BillNo;
                            SendTransResult.Amount = PCPOSRes.Amount;
                            SendTransResult.SwitchDate = PCPOSRes.SwitchDate;
                            SendTransResult.SwitchTime = PCPOSRes.SwitchTime;
                            SendTransResult.PosRes = PCPOSRes.PosRes;
                            SendTransResult.SwitchRes = PCPOSRes.SwitchRes;
                            SendTransResult.TraceNo = PCPOSRes.TraceNo;
                            SendTransResult.RefNo = PCPOSRes.RefNo;
                            SendTransResult.CardNo = PCPOSRes.CardNo;
                            SendTransResult.TransCode = PCPOSRes.TransCode;
                            SynchSendTransResult = SendTransResult;
                            Synch_DataRcv_Flag = true;
                        }
                        // Closing after parsing ends this request; the next request reopens the
                        // port through OpenPort.
                        comport.DiscardInBuffer();
                        comport.DiscardOutBuffer();
                        comport.Close();

                        // Copying the delegate to a local means a subscriber removed on another
                        // thread between the check and the call cannot cause a null invocation.
                        EventHandler<PCPOSEventArg> handler = Data_Received;
                        if (handler != null)
                        {
                            handler(this, PCPOSRes);
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                // If the exception came before this call claimed the result, it claims now and
                // stops if the timer already reported. If it came after a successful claim, the
                // "98" result is still reported here.
                if (!claimed && !ClaimResult()) return;

                PCPOSRes.PosRes = "98";
                PCPOSRes.SwitchRes = "01";
                PCPOSRes.TerminalNo = Curr_TerminalNo;
                PCPOSRes.MerchantNo = Curr_MerchantNo;
                PCPOSRes.BillNo = Curr_BillNo;
                PCPOSRes.SwitchDate = "00000000";
                PCPOSRes.SwitchTime = "000000";
                PCPOSRes.TraceNo = "000000";
                PCPOSRes.RefNo = "000000000000";
                PCPOSRes.CardNo = "0000000000000000";
                PCPOSRes.Amount = Curr_Amount;

                PCPOSEventArg SendTransResult = new PCPOSEventArg();
                SendTransResult.TerminalNo = PCPOSRes.TerminalNo;
                SendTransResult.MerchantNo = PCPOSRes.MerchantNo;
                SendTransResult.BillNo = PCPOSRes.BillNo;
                SendTransResult.Amount = PCPOSRes.Amount;
                SendTransResult.SwitchDate = PCPOSRes.SwitchDate;
                SendTransResult.SwitchTime = PCPOSRes.SwitchTime;
                SendTransResult.PosRes = PCPOSRes.PosRes;
                SendTransResult.SwitchRes = PCPOSRes.SwitchRes;
                SendTransResult.TraceNo = PCPOSRes.TraceNo;
                SendTransResult.RefNo = PCPOSRes.RefNo;
                SendTransResult.CardNo = PCPOSRes.CardNo;
                SendTransResult.TransCode = PCPOSRes.TransCode;
                SynchSendTransResult = SendTransResult;
                Synch_DataRcv_Flag = true;

                // DiscardInBuffer throws on a closed port, as happens when the exception came
                // after the close above, so errors here are ignored.
                try
                {
                    comport.DiscardInBuffer();
                    comport.DiscardOutBuffer();
                    comport.Close();
                }
                catch
                {
                }
                EventHandler<PCPOSEventArg> handler = Data_Received;
                if (handler != null)
                {
                    handler(this, PCPOSRes);
                }
            }
        }


        /// <summary>
        /// Validates field lengths, resets the shared receive state, then builds the request and
        /// writes it framed to the already opened port. Each failed check closes the port and
        /// returns its own code: terminal longer than PCPOS_TERMINAL_LEN, merchant not exactly
        /// PCPOS_MERCHANT_LEN, amount longer than PCPOS_AMOUNT_LEN, or date or time not exactly
        /// their lengths. Callers start the timer only when this returns 0.
        /// </summary>
        private int SendMsgtoPos(string TransCode, string TerminalNo, string MerchantNo, string BillNo, string Amount, string TransDate, string TransTime)
        {
            try
            {
                // The previous request's timer is stopped so it cannot report a timeout into the
                // request being prepared.
                if (!(aTimer == null))
                {
                    aTimer.Stop();
                }
            }
            catch
            {
            }
            if ((TerminalNo.Length > (int)MagicConsts.PCPOS_TERMINAL_LEN))
            {
                comport.Close();
                return (int)MagicProcessResult.PORT_DATA_TRM_LEN;
            }
            if ((MerchantNo.Length != (int)MagicConsts.PCPOS_MERCHANT_LEN))
            {
                comport.Close();
                return (int)MagicProcessResult.PORT_DATA_MRC_LEN;
            }
            if ((Amount.Length > (int)MagicConsts.PCPOS_AMOUNT_LEN))
            {
                comport.Close();
                return (int)MagicProcessResult.PORT_DATA_AMN_LEN;
            }
            if ((TransDate.Length != (int)MagicConsts.PCPOS_DATE_LEN))
            {
                comport.Close();
                return (int)MagicProcessResult.PORT_DATA_DAT_LEN;
            }
            if ((TransTime.Length != (int)MagicConsts.PCPOS_TIME_LEN))
            {
                comport.Close();
                return (int)MagicProcessResult.PORT_DATA_TIM_LEN;
            }
            int ErrorCode = 0;
            try
            {
                // Clearing the length, Result_Done and the buffer allows a new claim. It also
                // keeps a header byte left at index 0 by the previous reply from making the first
                // new chunk look like a frame in progress.
                GlobalBuffLen = 0;
                Result_Done = false;
                for (int i = 0; i < GlobalBuff.Length - 1; i++)
                    GlobalBuff[i] = 0;

                // A threshold of 1 raises DataReceived as soon as any byte is available.
                comport.ReceivedBytesThreshold = 1;

                if (!(comport.IsOpen))
                {
                    ErrorCode = (int)MagicProcessResult.PORT_ISNOT_OPEN;
                }
                else
                {
                    string message = String.Empty;


                    // Bill numbers longer than PCPOS_BILLNO_LEN, or containing a Latin letter or
                    // '#', cannot go into the message directly. They are accepted only when the
                    // Magic web-service option is on; otherwise the port is closed and
                    // PORT_DATA_BILLLEN returned.
                    if (BillNo.Length > MagicConsts.PCPOS_BILLNO_LEN || System.Text.RegularExpressions.Regex.IsMatch(BillNo, "[a-zA-Z#]"))
                    {
                        #region BillId related data for terminals which have a WebService
                        if (
                            !Config.GetValue<bool>(
                                TransactionScenario.Magic,
                                ConfigValueName.IsMagicUsedWithWebService))
                        {
                            comport.Close();
                            return (int)MagicProcessResult.PORT_DATA_BILLLEN;
                        }

                        // The web service gets the terminal left-padded with '0' to
                        // PCPOS_TERMINAL_LEN, the raw bill and the merchant padded with '0' to 15
                        // digits. The referenceCode it returns replaces the bill in the message,
                        // and a failing call lands in the catch as PORT_SNDMSG_ERR_GENERAL.
                        var data = new { TerminalNumber = (TerminalNo).PadLeft(MagicConsts.PCPOS_TERMINAL_LEN, '0'), BillId = BillNo, MerchantNumber = (MerchantNo).PadLeft(15, '0') };
                        var jsonSerializeObject = JsonConvert.SerializeObject(data);

                        var referenceCode = Utility.RequestPcPosWebService<MagicWebServiceResponse>(
                            (Config.GetValue<URL>(TransactionScenario.URLs, ConfigValueName.AddData)).Address,
                            jsonSerializeObject).data.referenceCode;

                        message = MagicConsts.PCPOS_MSG_VER + TransCode
                                          + "0101"
                                          + TerminalNo.PadLeft(MagicConsts.PCPOS_TERMINAL_LEN, ' ')
                                          + MerchantNo
                                          + referenceCode.Length.ToString().PadLeft(2, '0')
                                          + referenceCode
                                          + Amount.PadLeft(MagicConsts.PCPOS_AMOUNT_LEN, '0')
                                          + TransDate
                                          + TransTime
                                          + MagicConsts.PCPOS_DEFAULT_MAC;
                        #endregion
                    }
                    else
                    {
                        // Layout: version, transaction code, "0101", terminal right-aligned with
                        // spaces, merchant, two-digit bill length, bill, amount left-padded with
                        // '0' to PCPOS_AMOUNT_LEN, date, time, then the default MAC. Bill "12345"
                        // is written as "0512345".
                        message = MagicConsts.PCPOS_MSG_VER + TransCode
                                          + "0101"
                                          + TerminalNo.PadLeft(MagicConsts.PCPOS_TERMINAL_LEN, ' ')
                                          + MerchantNo
                                          + BillNo.Length.ToString().PadLeft(2, '0')
                                          + BillNo
                                          + Amount.PadLeft(MagicConsts.PCPOS_AMOUNT_LEN, '0')
                                          + TransDate
                                          + TransTime
                                          + MagicConsts.PCPOS_DEFAULT_MAC;

                    }

                    #region passing request to pinpad
                    // The handler is attached before the write so the reply's bytes reach
                    // port_DataReceived.
                    comport.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
                    // Frame: char 2, the message length plus 2 as three digits, the message, char
                    // 3, then the checksum over the length digits and message. A 60-character
                    // message is sent with "062".
                    var messageLen = message.Length + 2;

                    var strSend = Convert.ToChar(2).ToString()
                                + messageLen.ToString().PadLeft(3, '0') + message
                                + Convert.ToChar(3).ToString()
                                + calculate_lrc((messageLen).ToString().PadLeft(3, '0') + message).ToString();


                    // Stale bytes from earlier traffic are dropped so GlobalBuff starts with this
                    // reply.
                    comport.DiscardInBuffer();
                    comport.DiscardOutBuffer();
                    comport.Write(strSend);
                    #endregion


                    ErrorCode = (int)MagicProcessResult.PORT_SNDMSG_SUCCESS;
                }
            }
            catch
            {
                // Any exception while building or writing, including the web-service call, returns
                // PORT_SNDMSG_ERR_GENERAL and leaves the port as it is.
                ErrorCode = (int)MagicProcessResult.PORT_SNDMSG_ERR_GENERAL;
            }
            return (ErrorCode);
        }

        /// <summary>
        /// Asynchronous payment request: opens the port, sends the transaction code with the
        /// caller's bill, amount, date and time, stores the echo values and starts a
        /// Timeout-millisecond timer. The result arrives through Data_Received. A nonzero return
        /// means opening or sending failed and no timer runs.
        /// </summary>
        public int SendTrans(string ComportName, string TerminalNo, string MerchantNo, string BillNo, string Amount, string TransDate, string TransTime, int Timeout)
        {
            int ErrorCode = OpenPort(ComportName.Trim());
            if (ErrorCode == 0)
            {
                ErrorCode = SendMsgtoPos(MagicConsts.PCPOS_TRANS_TRCOD, TerminalNo, MerchantNo, BillNo, Amount, TransDate, TransTime);
            }
            Curr_TerminalNo = TerminalNo;
            Curr_MerchantNo = MerchantNo;
            Curr_BillNo = BillNo;
            Curr_Amount = Amount;

            if (ErrorCode == 0)
            {
                aTimer = new System.Timers.Timer();
                aTimer.Elapsed += new ElapsedEventHandler(OnTimedEvent);
                aTimer.Interval = (double)Timeout;
                aTimer.Enabled = true;
            }
            return ErrorCode;
        }

        /// <summary>
        /// Blocking payment. It prefills pSendTransResult with the request and pReqId, sends, waits
        /// on the flags and copies the reported result, keeping pReqId. The return is the reply's
        /// PosRes as an integer, or the open or send error code.
        /// </summary>
        public int SendTransSynch(string pReqId, string pComPortName, string pTerminalNo, string pMerchantNo, string pBillNo,
            string pAmount, string pTransDate, string pTransTime, int pTimeout, ref PCPOSEventArg pSendTransResult)
        {
            Synch_DataRcv_Flag = false;
            Synch_Timeout_Flag = false;
            PCPOSEventArg ResultArg = new PCPOSEventArg();
            ResultArg.RequestId = pReqId;
            ResultArg.TerminalNo = pTerminalNo;
            ResultArg.MerchantNo = pMerchantNo;
            ResultArg.BillNo = pBillNo;
            ResultArg.Amount = pAmount;
            ResultArg.SwitchDate = pTransDate;
            ResultArg.SwitchTime = pTransTime;
            ResultArg.PosRes = "";
            ResultArg.SwitchRes = "";
            ResultArg.TraceNo = "";
            ResultArg.RefNo = "";
            ResultArg.CardNo = "";
            ResultArg.TransCode = MagicConsts.PCPOS_TRANS_TRCOD;
            pSendTransResult = ResultArg;

            int ErrorCode = OpenPort(pComPortName.Trim());

            if (ErrorCode == 0)
            {
                ErrorCode = SendMsgtoPos(MagicConsts.PCPOS_TRANS_TRCOD, pTerminalNo, pMerchantNo, pBillNo, pAmount, pTransDate, pTransTime);
            }
            Curr_TerminalNo = pTerminalNo;
            Curr_MerchantNo = pMerchantNo;
            Curr_BillNo = pBillNo;
            Curr_Amount = pAmount;

            if (ErrorCode == 0)
            {
                aTimer = new System.Timers.Timer();
                // The timer stays disabled while its interval and handler are set, and is enabled
                // only once both are in place.
                aTimer.Enabled = false;
                aTimer.Interval = (double)pTimeout;
                aTimer.Elapsed += new ElapsedEventHandler(OnTimedEvent);
                aTimer.Enabled = true;

                do
                {
                    System.Threading.Thread.Sleep(0);
                }
                while (!(Synch_DataRcv_Flag == true | Synch_Timeout_Flag == true));

                PCPOSEventArg PCPOSRes = new PCPOSEventArg();
                PCPOSRes.RequestId = pReqId;
                PCPOSRes.TerminalNo = SynchSendTransResult.TerminalNo;
                PCPOSRes.MerchantNo = SynchSendTransResult.MerchantNo;
                PCPOSRes.BillNo = SynchSendTransResult.BillNo;
                PCPOSRes.Amount = SynchSendTransResult.Amount;
                PCPOSRes.SwitchDate = SynchSendTransResult.SwitchDate;
                PCPOSRes.SwitchTime = SynchSendTransResult.SwitchTime;
                PCPOSRes.PosRes = SynchSendTransResult.PosRes;
                PCPOSRes.SwitchRes = SynchSendTransResult.SwitchRes;
                PCPOSRes.TraceNo = SynchSendTransResult.TraceNo;
                PCPOSRes.RefNo = SynchSendTransResult.RefNo;
                PCPOSRes.CardNo = SynchSendTransResult.CardNo;
                PCPOSRes.TransCode = SynchSendTransResult.TransCode;
                pSendTransResult = PCPOSRes;
                if (SynchSendTransResult.PosRes.Length > 0)
                {
                    ErrorCode = Convert.ToInt32(SynchSendTransResult.PosRes.Trim());
                }
            }
            else
            {
                // When opening or sending fails, the result still echoes the request and pReqId.
                // It is stamped with the date from Utility.GetPersianPcDate and the local time as
                // HH:mm:ss, with every response field empty.
                PCPOSEventArg PCPOSRes = new PCPOSEventArg();
                PCPOSRes.RequestId = pReqId;
                PCPOSRes.TerminalNo = pTerminalNo;
                PCPOSRes.MerchantNo = pMerchantNo;
                PCPOSRes.BillNo = pBillNo;
                PCPOSRes.Amount = pAmount;
                PCPOSRes.SwitchDate = Utility.GetPersianPcDate();
                PCPOSRes.SwitchTime = System.DateTime.Now.ToString("HH:mm:ss");
                PCPOSRes.PosRes = string.Empty;
                PCPOSRes.SwitchRes = string.Empty;
                PCPOSRes.TraceNo = string.Empty;
                PCPOSRes.RefNo = string.Empty;
                PCPOSRes.CardNo = string.Empty;
                PCPOSRes.TransCode = string.Empty;
                pSendTransResult = PCPOSRes;
            }
            return ErrorCode;
        }
        #endregion

    }
}
