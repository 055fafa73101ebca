/*
 * Implements the transaction entry points of the PC-POS base class. Each transaction method
 * records SSPTransactionType, validates its arguments, prepares the session through
 * TransactionInitialization (Inquiry sets SSPMsgState directly), builds a PcPosMsg and sends it
 * over Channel. After sending, all of them except GetReport hand off to DoSyncOperation. GetReport
 * polls DataReceived and SepTimer itself, then turns the reply, a timeout message or a NAK into
 * SSPPosResult. Initialization must run before any of them: it sets the packager, the timeout
 * timer, the call mode, the language and ShebaRepository, which PcStarterPurchase later uses to
 * place amounts in fixed slots. Validation failures go through SSPRaiseError with a code string,
 * and send exceptions put the exception text into SSPPosResult.ResponseDescription.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Text;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading;
using System.IO.Ports;
using AlreLix.PCPOS.NewSaman.SamanLogger;
using AlreLix.PCPOS.NewSaman.SSP1126.PcPos.Infrastructure;
using AlreLix.PCPOS.NewSaman.MessageEngine;

namespace AlreLix.PCPOS.NewSaman.SSP1126.PcPos.BaseClasses
{
    internal abstract partial class PcPos
    {
        #region "Public Methods"

        // ReportAction reportType => Type Of Report; 
        // ReportFilterType reportFilterType => Filter Which Kind Of Report ; 

        internal PosResult GetReport(ReportAction reportType, ReportFilterType reportFilterType, string reportFromDate, string reportToDate, string serialId, string terminalPin, string fromTime, string toTime)
        {
            // The type is set before any check, so it is already recorded on the early error
            // returns below.
            SSPTransactionType = TransactionType.GetReport;
            // validation 

            PosResult boolRes;

            // Requires exactly yyyy/MM/dd with slashes, for example 1402/05/17, so the Substring
            // offsets (0,4), (5,2) and (8,2) used below always land on year, month and day.
            Regex dateReg = new Regex(@"^[0-9][0-9][0-9][0-9]/[0-9][0-9]/[0-9][0-9]$");
            if (reportFilterType == ReportFilterType.ByDate && ((!dateReg.IsMatch(reportFromDate)) || (!dateReg.IsMatch(reportToDate))))
                return SSPRaiseError("04");
            // Accepts HH:mm with hours 00–23 and minutes 00–59 at the end of the string, for
            // example 23:59 but not 24:00.
            Regex timeReg = new Regex(@"([2][0-3]:[0-5][0-9])|([0-1][0-9]:[0-5][0-9])$");
            // The time filter checks the from-date and both times; reportToDate is not checked on
            // this path.
            if (reportFilterType == ReportFilterType.ByTime && ((!dateReg.IsMatch(reportFromDate)) || (!timeReg.IsMatch(fromTime)) || (!timeReg.IsMatch(toTime))))
                return SSPRaiseError("04");
            // Only the date filter compares the two dates.
            if (reportFilterType == ReportFilterType.ByDate)
            {
                try
                {
                    // Both dates are read as Persian calendar dates. An impossible month or day,
                    // such as month 13, makes ToDateTime throw, and the catch turns that into code
                    // 04.
                    PersianCalendar pc = new PersianCalendar();
                    PersianCalendar pcto = new PersianCalendar();
                    // A from-date after the to-date is rejected: 1402/05/17 to 1402/05/10 fails,
                    // while equal dates pass.
                    if (pc.ToDateTime(int.Parse(reportFromDate.Substring(0, 4)), int.Parse(reportFromDate.Substring(5, 2)), int.Parse(reportFromDate.Substring(8, 2)), 0, 0, 0, 0) > pcto.ToDateTime(int.Parse(reportToDate.Substring(0, 4)), int.Parse(reportToDate.Substring(5, 2)), int.Parse(reportToDate.Substring(8, 2)), 0, 0, 0, 0))
                        return SSPRaiseError("04");
                }
                catch (Exception )
                {
                    return SSPRaiseError("04");
                }
            }
            // A serial filter needs a non-empty serialId.
            if (reportFilterType == ReportFilterType.BySerial && string.IsNullOrEmpty(serialId))
                return SSPRaiseError("04");


            // Session setup must succeed with the CardSwiped state before anything is sent;
            // otherwise code 03 is returned.
            if (!this.TransactionInitialization(MsgState.CardSwiped))
            {
                boolRes = SSPRaiseError("03");
            }
            else
            {

                // The message carries all filter arguments, whichever filter type is chosen.
                PcPosMsg request = CreateGetReport(reportType, reportFilterType, reportFromDate, reportToDate, serialId, terminalPin, fromTime, toTime);

                // Without a channel nothing can be sent, and code 03 is returned from the else
                // branch.
                if (Channel != null)
                {
                    try
                    {
                        Channel.send(request);
                    }
                    catch (Exception ex)
                    {
                        // A send failure returns the current result object with only its
                        // description replaced.
                        SSPPosResult.ResponseDescription = ex.Message;
                        boolRes = SSPPosResult;
                        return boolRes;
                    }

                    // The ACK/NAK timer is armed right after sending, before any waiting starts.
                    AckNakTimer.SetTimer(500);

                    // Only a synchronous call waits here. In async mode the method returns
                    // SSPPosResult as it stands right after sending.
                    if (AsyncType == AsyncType.SyncCall)
                    {
                        PcPosMsg result = null;
                        // Polls every 100 ms until a reply flag is set or SepTimer, started with
                        // the Initialization timeout, runs out.
                        while (true)
                        {
                            if (DataReceived || this.SepTimer.EndofTimer)
                                break;
                            Thread.Sleep(100);
                        }
                        // On timeout, a timeout message is built, sent to the terminal when a
                        // channel exists, and also converted into the returned result.
                        if (this.SepTimer != null && this.SepTimer.EndofTimer == true)
                        {
                            result = CreateTimeoutPcPosMsg(Pack);
                            if (Channel != null)
                            {
                                Channel.send(result);
                            }
                            SSPPosResult = Pack.ConvertValidatedPosResult(result, _language);
                        }
                        // Data arrived but the channel holds no parsed message, so a NAK is sent
                        // and becomes the result.
                        if (DataReceived && Channel != null && Channel.PosMsg == null)
                        {
                            result = CreateNakPcPosMsg(Pack, null);
                            Channel.send(result);
                            SSPPosResult = Pack.ConvertValidatedPosResult(result, _language);
                        }
                        else if (this.SSPMsgState == MsgState.End)
                        {
                            result = PcPosMsgResult;
                            SSPPosResult = Pack.ConvertValidatedPosResult(result, _language);
                        }
                        // The transaction is closed in every synchronous outcome, including
                        // timeout.
                        EndOfTransaction();
                    }
                    boolRes = SSPPosResult;
                }
                else
                {
                    boolRes = SSPRaiseError("03");
                }
            }
            return boolRes;
        }


        /// <summary>
        /// Decide for sync || async transaction type 
        /// Do pos initialization stuff 
        /// </summary>
        /// <param name="language"> (FA | EN)</param>
        /// <param name="timeout"> Time to commit transaction in miliseconds</param>
        public virtual void Initialization(ResponseLanguage language, int timeout, AsyncType asyncType)
        {
            // An existing packager is kept; one is only created on first use.
            if (Pack == null) Pack = new HypercomPackager();
            // This timer bounds the synchronous wait in GetReport.
            this.SepTimer.SetTimer(timeout);
            this.WaitForAckNak = false;
            // Each initialization starts from an empty result object.
            SSPPosResult = new PosResult();
            this.AsyncType = asyncType;
            SSPTransactionType = TransactionType.None;
            this._language = language;




            // Every encrypted setting below is decrypted with this same key.
            byte[] key = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
            ShebaRepository = new Dictionary<int, string>();
            int count = 0;
            string[] decryptedPins = null;
            // Enumerating AppSettings yields the setting keys, which are matched by prefix
            // ignoring case.
            foreach (var item in ConfigurationManager.AppSettings)
            {
                if (item.ToString().ToLower().StartsWith("shebasetting"))
                {
                    // The setting value is a dash-separated list of decimal bytes, for example
                    // "12-200-7" gives {12, 200, 7}. A part that is not a number from 0 to 255
                    // throws, and this branch has no catch.
                    var shebaBrute = ConfigurationManager.AppSettings[item.ToString()]
                        .Split('-').Select(s => Convert.ToByte(s)).ToArray();
                    // The decrypted text is cut at the first NUL and split on dashes. The first
                    // field is the expected entry count, and the whole array is kept so that entry
                    // key k pairs with element k+1. For example, "2-A-B" gives count 2.
                    string[] rawdata = Encoding.ASCII.GetString(Common.Decryption(shebaBrute, key)).Split('\0')[0].Split('-');
                    // A first field that does not parse leaves count at 0.
                    int.TryParse(rawdata[0], out count);
                    decryptedPins = rawdata;
                    continue;
                }
                // Each sheba_ entry decrypts to "index-value", and the value is cut at its first
                // NUL.
                if (item.ToString().ToLower().StartsWith("sheba_"))
                {
                    // Malformed entries and duplicate indexes, which make Dictionary.Add throw,
                    // are skipped silently by the empty catch.
                    try
                    {
                        var shebaBrute = ConfigurationManager.AppSettings[item.ToString()]
                            .Split('-').Select(s => Convert.ToByte(s)).ToArray();
                        string[] rawdata = Encoding.ASCII.GetString(Common.Decryption(shebaBrute, key)).Split('-');
                        string[] sheba = rawdata[1].Split('\0');
                        int num = 0;
                        int.TryParse(rawdata[0], out num);
                        // For example, a decrypted "0-XYZ" stores key 0 with value "XYZ".
                        ShebaRepository.Add(num, sheba[0]);
                    }
                    catch (Exception)
                    {
                    }
                    continue;
                }
            }
            // For each stored value, the character seven places from its end must equal the first
            // character of its paired element in the header setting; a mismatch raises code 73.
            foreach (var item in ShebaRepository)
            {
                if (item.Value[item.Value.Length - 7] != decryptedPins[item.Key + 1][0])
                {
                    SSPRaiseError("73");
                }
            }
            // The number of entries loaded must equal the count from the header setting, or code
            // 73 is raised.
            if (ShebaRepository.Count != count)
            {
                SSPRaiseError("73");
            }
        }

        /// <summary>
        /// Open Communication Channel and send Inquiry message
        /// </summary>
        /// <param name="rrnBuff"> rrn of transaction to inquery</param>
        /// <returns></returns>
        internal PosResult Inquiry(string rrnBuff)
        {
            // Inquiry skips TransactionInitialization and sets the message state directly.
            SSPTransactionType = TransactionType.Inquiry;
            //connect if you should
            if (SSPMediaType == MediaType.Network && !Channel.isConnected())
            {
                // Only network media needs an explicit connect, and only when not already
                // connected.
                Channel.connect();
            }
            //send a intended message
            SSPMsgState = MsgState.ResultReceived;
            // The request refers to the earlier transaction by the given RRN.
            PcPosMsg request = CreateTransactionInquery(rrnBuff);
            try
            {
                Channel.send(request);
            }
            catch (Exception ex)
            {
                SSPPosResult.ResponseDescription = ex.Message;
                return SSPPosResult;
            }
            // Starts the ACK/NAK timer before the shared wait-and-convert step.
            AckNakTimer.SetTimer(500);
            DoSyncOperation(true, false);
            return SSPPosResult;
        }

        /// <summary>
        /// Bill inquiry; shares its number validation with MCIBillPayment.
        /// </summary>
        internal PosResult MCIBillInquery(string mciNumber, PhoneBillType mciBillType)
        {
            SSPTransactionType = TransactionType.MCIBillInquery;
            // The number must be 11 digits starting with 0, for example 09121234567; anything else
            // returns code 04.
            if (string.IsNullOrEmpty(mciNumber))
                return SSPRaiseError("04");
            if (!(new Regex(@"^[0][0-9][0-9][0-9][0-9][0-9][0-9][0-9][0-9][0-9][0-9]$").IsMatch(mciNumber)))
                return SSPRaiseError("04");
            try
            {
                long i = long.Parse(mciNumber);
            }
            catch (Exception)
            {
                return SSPRaiseError("04");
            }
            // Setup needs the CardSwiped state; if it fails, code 03 is returned.
            if (this.TransactionInitialization(MsgState.CardSwiped))
            {
                PcPosMsg request = CreateMCIBillInquery(mciNumber, mciBillType);


                try
                {
                    Channel.send(request);
                }
                catch (Exception ex)
                {
                    SSPPosResult.ResponseDescription = ex.Message;
                    return SSPPosResult;
                }
                // Waits for the reply and fills SSPPosResult, which is then returned.
                DoSyncOperation(true, false);

                return SSPPosResult;
            }
            else
            {
                return SSPRaiseError("03");
            }
        }
        /// <summary>
        /// Validates the number the same way as MCIBillInquery; additionalData and referenceData
        /// are passed on unchecked.
        /// </summary>
        internal PosResult MCIBillPayment(string mciNumber, PhoneBillType mciBillType, string additionalData, string referenceData)
        {
            SSPTransactionType = TransactionType.MCIBillPay;
            // validation 
            if (string.IsNullOrEmpty(mciNumber))
                return SSPRaiseError("04");
            if (!(new Regex(@"^[0][0-9][0-9][0-9][0-9][0-9][0-9][0-9][0-9][0-9][0-9]$").IsMatch(mciNumber)))
                return SSPRaiseError("04");
            try
            {
                long i = long.Parse(mciNumber);
            }
            catch (Exception)
            {
                return SSPRaiseError("04");
            }
            // If setup fails, code 03 is returned and nothing is sent.
            if (this.TransactionInitialization(MsgState.CardSwiped))
            {
                PcPosMsg request = CreateMCIBillPayment(mciNumber, mciBillType, additionalData, referenceData);


                try
                {
                    Channel.send(request);
                }
                catch (Exception ex)
                {
                    SSPPosResult.ResponseDescription = ex.Message;
                    return SSPPosResult;
                }
                DoSyncOperation(true, false);

                return SSPPosResult;
            }
            else
            {
                return SSPRaiseError("03");
            }
        }

        /// <summary>
        /// Takes no arguments, so only session setup can fail before sending.
        /// </summary>
        internal PosResult MCIBillRequest()
        {
            SSPTransactionType = TransactionType.MCIBillRequest;
            if (this.TransactionInitialization(MsgState.CardSwiped))
            {
                PcPosMsg request = CreateMCIBillRequest();

                try
                {
                    Channel.send(request);
                }
                catch (Exception ex)
                {
                    SSPPosResult.ResponseDescription = ex.Message;
                    return SSPPosResult;
                }
                DoSyncOperation(true, false);

                return SSPPosResult;
            }
            else
            {
                return SSPRaiseError("03");
            }
        }
        /// <summary>
        /// Open Communication Channel and Send PaymentServiceRequest message
        /// </summary>
        /// <returns></returns>
        internal PosResult PaymentServiceRequest()
        {
            // Opens the payment-service flow; PaymentServiceSendAmount later sends the amounts
            // under the same transaction type.
            SSPTransactionType = TransactionType.PaymentService;
            if (this.TransactionInitialization(MsgState.CardSwiped))
            {
                PcPosMsg request = CreatePaymentServiceRequest();

                try
                {
                    Channel.send(request);
                }
                catch (Exception ex)
                {
                    SSPPosResult.ResponseDescription = ex.Message;
                    return SSPPosResult;
                }
                // The only call here that passes true as the second DoSyncOperation argument.
                DoSyncOperation(true, true);

                return SSPPosResult;
            }
            else
            {
                return SSPRaiseError("03");
            }
        }
        /// <summary>
        /// Send Amounts Declared For Persons or Groups to terminal
        /// </summary>
        /// <param name="mainAmount"> All amounts equal together </param>
        /// <param name="amounts"> Amounts declared comma seperated for each person or group</param>
        /// <param name="additionalData"> Additional Data </param>
        /// <param name="referenceData"> Reference Data </param>
        /// <returns></returns>
        internal PosResult PaymentServiceSendAmount(string mainAmount, string amounts, string additionalData, string referenceData)
        {
            // Uses the same transaction type as PaymentServiceRequest.
            SSPTransactionType = TransactionType.PaymentService;
            // validation 
            if (string.IsNullOrEmpty(mainAmount))
                return SSPRaiseError("04");
            try
            {
                // A mainAmount below Common.MinimumAmount returns code 02. Non-numeric input
                // throws and is mapped to code 04 by the catch.
                long i = long.Parse(mainAmount);
                if (i < Common.MinimumAmount) return SSPRaiseError("02");
                if (!string.IsNullOrEmpty(amounts))
                {
                    // Amounts are comma-separated. An empty element counts as 0, and a "|" element
                    // stops the sum. For example, "1000,,2000,|,500" sums to 3000, so mainAmount
                    // must be 3000.
                    string[] arrayAmounts = amounts.Split(',');
                    long totalAmounts = 0;
                    for (int j = 0; j < arrayAmounts.Length; j++)
                    {
                        if ((arrayAmounts[j] != string.Empty) && ((arrayAmounts[j].CompareTo("|")) == 0)) break;
                        totalAmounts += (long.Parse(arrayAmounts[j] == string.Empty ? "0" : arrayAmounts[j]));
                    }
                    if (totalAmounts != i) return SSPRaiseError("04");
                    if (totalAmounts < Common.MinimumAmount) return SSPRaiseError("02");
                }
            }
            catch (Exception)
            {
                return SSPRaiseError("04");
            }
            // A finished transaction is reset to Start before setup with the ResultReceived state.
            if (SSPMsgState == MsgState.End)
            {
                SSPMsgState = MsgState.Start;
            }

            if (this.TransactionInitialization(MsgState.ResultReceived))
            {

                PcPosMsg request = CreatePaymentServiceSendAmount(mainAmount, amounts, additionalData, referenceData);


                try
                {
                    Channel.send(request);
                }
                catch (Exception ex)
                {
                    SSPPosResult.ResponseDescription = ex.Message;
                    return SSPPosResult;
                }
                DoSyncOperation(true, false);

                return SSPPosResult;
            }
            // Returns null instead of an error result when setup fails.
            return null;
        }

        /// <summary>
        /// QR inquiry through a Create helper; returns null when setup fails.
        /// </summary>
        internal PosResult PcStarterinquery_QR(string QRCode)
        {
            SSPTransactionType = TransactionType.QRInqueryTransaction;
            if (this.TransactionInitialization(MsgState.ResultReceived))
            {
                PcPosMsg request = CreatePcStarterPurchase_Inquery_QR(QRCode);

                try
                {
                    Channel.send(request);
                }
                catch (Exception ex)
                {
                    SSPPosResult.ResponseDescription = ex.Message;
                    return SSPPosResult;
                }
                DoSyncOperation(true, false);
                return SSPPosResult;
            }
            return null;
        }

        /// <summary>
        /// Builds the same kind of QR inquiry inline instead of through a helper.
        /// </summary>
        internal PosResult PcStarterinquery_QR_1(string QRCode)
        {
            SSPTransactionType = TransactionType.QRInqueryTransaction;
            if (this.TransactionInitialization(MsgState.ResultReceived))
            {
                PcPosMsg request = new PcPosMsg(Common.SSPMti);
                request.set(new ISOField(3, Common.SSPQRInquery));
                // Fields 12 and 13 carry the local time as HHmmss and the date as MMdd.
                request.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
                request.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
                request.set(new ISOField(25, "14"));
                request.set(new ISOField(49, Common.SSPCurrency));
                // Field 62 is only added when the QR code is not blank.
                if (QRCode != null && QRCode.Trim()!=String.Empty) request.set(new ISOField(62, QRCode));

                // The packager must be set before mac_pack, and all other fields must already be
                // present so that the MAC in field 64 covers them.
                request.setPackager(Pack);
                var macCalCulate = ISOUtil.CalculateMAC(Common.SSPkey, request.mac_pack());
                request.set(new ISOBinaryField(64, macCalCulate));
                // The message is sent with an empty header.
                request.setHeader(new byte[0]);

                try
                {
                    Channel.send(request);
                }
                catch (Exception ex)
                {
                    SSPPosResult.ResponseDescription = ex.Message;
                    return SSPPosResult;
                }
                DoSyncOperation(true, false);
                return SSPPosResult;
            }
            return null;
        }

        /// <summary>
        /// Purchase with optional split amounts, terminal, purchase ID, reserve and amount-IBAN
        /// data. An empty mainAmount returns code 04, and a failed setup returns null.
        /// </summary>
        internal PosResult PcStarterPurchase(string mainAmount, string amounts, string additionalData, string referenceData, string ValidTerminalID = null, string PurchaseID = null, string ReserveData = null, int ReserveFlag = -1, string Amount_Iban = null, long totalAmount = -1)
        {
            String checkAmount1 = "";
            SSPTransactionType = TransactionType.Purchase;
            // validation 
            if (!string.IsNullOrEmpty(PurchaseID))
            {
                // IDs of up to 30 characters are single IDs. Longer ones are multi-IDs that need
                // at least one ';' (else code 12) and must pass CheckPurchaseID (else code 04).
                if (PurchaseID.Length <= 30) SSPpurchaseType = MultiPurchaseID.PurchaseMD;
                else
                {
                    SSPpurchaseType = MultiPurchaseID.MultiPurchadeMID;
                    if ((PurchaseID.Split(new char[] { ';' }).Count() - 1) < 1) return SSPRaiseError("12");
                    if (CheckPurchaseID(PurchaseID) != 0) return SSPRaiseError("04");
                }
            }

            if (!string.IsNullOrEmpty(mainAmount))
            {
                try
                {
                    long i = long.Parse(mainAmount);
                    if (i < Common.MinimumAmount)
                    {
                        ev.addMessage("minimum amount not acepted in PcStarterPurchase");
                        logListener.log(ev, "10000");
                        return SSPRaiseError("02");
                    }
                    // Without loaded sheba entries, amounts is a comma list that must sum to
                    // mainAmount; for example, "3000,2000" requires 5000.
                    if (!string.IsNullOrEmpty(amounts) && ShebaRepository.Count <= 0)
                    {
                        string[] arrayAmounts = amounts.Split(',');
                        long totalAmounts = 0;
                        for (int j = 0; j < arrayAmounts.Length; j++)
                        {
                            totalAmounts += long.Parse(arrayAmounts[j]);
                        }
                        if (totalAmounts != i)
                        {
                            ev.addMessage("total amount is wrong in PcStarterPurchase");
                            logListener.log(ev, "10000");
                            return SSPRaiseError("04");
                        }
                        if (totalAmounts < Common.MinimumAmount) return SSPRaiseError("02");
                    }
                }
                catch (Exception e)
                {
                    ev.addMessage("SSP Error in exception PcStarterPurchase");
                    logListener.log(ev, "10000");
                    return SSPRaiseError("04");
                }

                // Setup needs the ResultReceived state; the remaining checks run only after it
                // succeeds.
                if (this.TransactionInitialization(MsgState.ResultReceived))
                {
                    // A non-blank terminal ID must parse as an int and have at most 8 characters,
                    // or code 71 is raised and null returned.
                    bool rr = int.TryParse(ValidTerminalID, out int termNUm);
                    if ((ValidTerminalID != null && ValidTerminalID.Trim() != string.Empty) && ((!rr) || ValidTerminalID.Length > 8))
                    {
                        ev.addMessage("Terminal Number is wrong in PcStarterPurchase");
                        logListener.log(ev, "10000");
                        SSPRaiseError("71");
                        return null;
                    }

                    // With sheba entries loaded, amounts is read as ';'-separated value/amount
                    // pairs and rewritten as a comma list with one slot per entry.
                    if (amounts != null && ShebaRepository.Count > 0)
                    {
                        try
                        {
                            long sumAmount = 0;
                            var mainAmountNumric = long.Parse(mainAmount);

                            var userAmounts = amounts.Split(';');

                            // Slots with no matching pair stay "0".
                            var amountArrays = new string[(ShebaRepository.Count)];
                            for (int k = 0; k < amountArrays.Length; k++)
                            {
                                amountArrays[k] = "0";
                            }

                            // For example, with entries {0:"Y", 1:"X"}, the input "X;5000;Y;3000"
                            // fills slot 1 with 5000 and slot 0 with 3000. This gives "3000,5000",
                            // with a sum of 8000.
                            for (int i = 0; i < userAmounts.Length;)
                            {
                                // SingleOrDefault throws if two entries share a value. Like an
                                // odd-length list or a key beyond the slot count, this reaches the
                                // catch and yields code 73.
                                var item1 = ShebaRepository.SingleOrDefault(x => x.Value.CompareTo(userAmounts[i]) == 0);

                                if (item1.Value != null && item1.Value != string.Empty)
                                {
                                    sumAmount += long.Parse(userAmounts[i + 1]);
                                    amountArrays[item1.Key] = userAmounts[i + 1];
                                    i = i + 2;
                                    continue;
                                }
                                else
                                {
                                    // An account value that is not loaded raises code 73 and
                                    // returns null.
                                    SSPRaiseError("73");
                                    return null;
                                }
                            }

                            amounts = string.Join(",", amountArrays);

                            // The sum of the paired amounts must equal mainAmount, or code 04 is
                            // returned.
                            if (sumAmount != mainAmountNumric)
                            {
                                return SSPRaiseError("04");
                            }

                        }
                        catch (Exception e)
                        {
                            SSPRaiseError("73");
                            return null;
                        }

                    }

                    // -1 means no reserve flag; any other value must be 0 or 1.
                    if (ReserveFlag != -1)
                    {
                        if (!(ReserveFlag == 0 || ReserveFlag == 1))
                        {
                            ev.addMessage("reserve flag is wrong in PcStarterPurchase");
                            logListener.log(ev, "10000");
                            SSPRaiseError("-1");
                            return null;
                        }
                    }

                    if (!string.IsNullOrEmpty(Amount_Iban))
                    {
                        int ret = -1;
                        // The check receives totalAmount and fills checkAmount1, which goes into
                        // the message. A non-zero return is itself raised as the error code.
                        ret = amountIBanValidityCheck(Amount_Iban, totalAmount, ref checkAmount1);
                        if (ret != 0)
                        {
                            ev.addMessage("Amount_Iban is wrong in PcStarterPurchase");
                            logListener.log(ev, "10000");
                            SSPRaiseError(ret + "");
                            return null;
                        }
                    }
                    PcPosMsg request = CreatePcStarterPurchase(mainAmount, amounts, additionalData, referenceData, ValidTerminalID, PurchaseID, ReserveData, ReserveFlag, checkAmount1);
                    try
                    {
                        Channel.send(request);
                    }
                    catch (Exception ex)
                    {

                        SSPPosResult.ResponseDescription = ex.Message;
                        ev.addMessage("exception occured in sending message in PcStarterPurchase = " + ex.Message);
                        logListener.log(ev, "10000");
                        return SSPPosResult;
                    }
                    DoSyncOperation(true, false);
                    // The result is logged only when the reply carries a terminal ID.
                    if (!String.IsNullOrEmpty(SSPPosResult.TerminalId))
                    {
                        ev.addMessage("PcStarterPurchase is : " + SSPPosResult.ToString());
                        logListener.log(ev, "10000");
                    }

                    return SSPPosResult;
                }
            }
            else
            {
                ev.addMessage("main amount is null in PcStarterPurchase");
                logListener.log(ev, "10000");
                return SSPRaiseError("04");
            }
            // Reached only when session setup fails.
            return null;
        }
        #endregion
    }
}
