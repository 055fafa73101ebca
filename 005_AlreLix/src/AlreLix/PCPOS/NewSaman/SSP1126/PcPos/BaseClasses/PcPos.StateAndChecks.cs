/*
 * Holds the shared per-transaction state of a PC-to-POS session (channel, packager, timers, wait
 * flags, message state and the current PosResult) together with the request, validation,
 * conversion and message-building code that works on it. Each request method sets
 * SSPTransactionType, runs TransactionInitialization, builds a message, sends it over Channel and
 * then waits, either through DoSyncOperation or, for the connection test, by polling DataReceived
 * and SepTimer. Validation helpers parse amount/IBAN and purchase-ID strings into status codes.
 * Conversion helpers turn a '*'-separated operations string into flags and report lines into XML
 * stored on SSPPosResult. Built messages get time and date fields and a MAC in field 64 computed
 * after the packager is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using AlreLix.PCPOS.NewSaman.MessageEngine;
using AlreLix.PCPOS.NewSaman.SSP1126.PcPos.Infrastructure;
using PcPosMsg = AlreLix.PCPOS.NewSaman.MessageEngine.PcPosMsg;
using AlreLix.PCPOS.NewSaman.SamanLogger;

namespace AlreLix.PCPOS.NewSaman.SSP1126.PcPos.BaseClasses
{
    internal abstract partial class PcPos
    {
        /// <summary>
        /// Set from outside and read by AckNakResultReceived; while false, that method builds a NAK
        /// message.
        /// </summary>
        internal bool ReInitialization;
        /// <summary>
        /// Cleared by CreateAuthorizedOperations so that a later wait does not see a previous
        /// answer.
        /// </summary>
        internal bool WaitForAckNak;
        /// <summary>
        /// Set by AckNakResultReceived in any non-Async mode; ConnectionTest polls it in Sync mode
        /// together with SepTimer.EndofTimer to decide when to stop waiting.
        /// </summary>
        internal bool DataReceived;
        /// <summary>
        /// Language passed to ConvertValidatedPosResult and GetResponseMessage, so result
        /// descriptions follow it.
        /// </summary>
        private ResponseLanguage _language;
        /// <summary>
        /// ConnectionTest opens the channel itself only when this is Network; other media are
        /// expected to be connected already.
        /// </summary>
        protected MediaType SSPMediaType;
        private AsyncType _asyncType;
        /// <summary>
        /// Its EndofTimer flag ends the Sync-mode polling loop in ConnectionTest with a timeout
        /// result.
        /// </summary>
        internal SepTimer SepTimer;
        internal SepTimer AckNakTimer;
        internal int Timeout;
        /// <summary>
        /// Result handed back by the request methods; a send failure writes the exception message
        /// into its ResponseDescription, and CardSwipedReceived replaces the whole object.
        /// </summary>
        internal PosResult SSPPosResult;
        /// <summary>
        /// Converted into SSPPosResult by ConnectionTest when data arrived and Channel.PosMsg is
        /// not null.
        /// </summary>
        internal PcPosMsg PcPosMsgResult;
        internal TransactionType SSPTransactionType;
        internal MultiPurchaseID SSPpurchaseType;
        System.Collections.Generic.Dictionary<int, string> ShebaRepository;
      
        internal BaseChannel Channel { get; set; }
        internal HypercomPackager Pack { get; set; }

        /// <summary>
        /// Backing field of SSPMsgState; starts at Start before any transaction.
        /// </summary>
        private MsgState _msgStatePcStart = MsgState.Start;
        /// <summary>
        /// The setter mirrors each new state into Channel.MsgStatePcStart so that both sides agree;
        /// with no Channel only the local field changes.
        /// </summary>
        internal MsgState SSPMsgState
        {
            get => _msgStatePcStart;
            set
            {
                _msgStatePcStart = value;
                if (Channel != null) Channel.MsgStatePcStart = value;
            }
        }
        /// <summary>
        /// The setter copies the mode to SepTimer when one exists, so the timer and this object use
        /// the same mode.
        /// </summary>
        internal AsyncType AsyncType
        {
            get => _asyncType;
            set
            {
                _asyncType = value;
                if (SepTimer != null)
                    SepTimer.AsyncType = value;
            }
        }
        internal SimpleLogListener2 logListener;
        private LogEvent ev;

        protected PcPos()
        {

        }
        /// <summary>
        /// In Async mode the message is handed on through PosResultReceived; in any other mode only
        /// DataReceived is raised for the polling wait. The NAK is built only when WaitForAckNak is
        /// false, so with it true Async mode passes a null message.
        /// </summary>
        internal void AckNakResultReceived()
        {
            PcPosMsg posMsg = null;
            if (!WaitForAckNak)
                posMsg = CreateNakPcPosMsg(Pack, null);

            if (_asyncType != AsyncType.Async)
            {
                DataReceived = true;
                return;
            }
            PosResultReceived(posMsg, true);
            return;
        }
        /// <summary>
        /// Maps the status codes of CheckAmountIban and calcSum to result codes: 100 for malformed
        /// pairs, 101 for more than ten pairs, 102 for a non-numeric amount, 103 for too many
        /// values and 104 when the sum differs from totalAmount. Example: "1000,IR01;2000,IR02"
        /// with totalAmount 3000 gives amounts "1000,2000", appends "0:1000:IR01;0:2000:IR02" to
        /// field63, sums to 3000 and returns 0.
        /// </summary>
        private int amountIBanValidityCheck(string AmountIBan, Int64 totalAmount, ref string field63)
        {

            string amounts = string.Empty;
            int status = CheckAmountIban(AmountIBan, ref amounts, ref field63);
            switch (status)
            {
                case -2:
                    return 101;
                case -13:
                    return 102;
                case -1:
                case -11:
                case -12:
                    return 100;
                default:
                    break;
            }
            int validity = 0;
            // Type 2 lets calcSum accept up to ten values, matching the ten-pair limit of
            // CheckAmountIban.
            Int64 field6 = calcSum(amounts, 2, ref validity);
            switch (validity)
            {
                case -1:
                    return 103;
                case -2:
                    return 102;

                // If calcSum fails inside its catch it returns -1 with validity still 0, so that
                // case reaches this branch and compares -1 against totalAmount.
                case 0:
                default:
                    if (field6 != totalAmount)
                        return 104;
                    else
                        return 0;

            }


        }

        /// <summary>
        /// Runs a balance request. A failed TransactionInitialization returns the "03" error before
        /// anything is built; a send failure returns at once with the exception text and skips the
        /// wait; otherwise the result is whatever SSPPosResult holds after DoSyncOperation(true,
        /// false).
        /// </summary>
        internal PosResult Balance()
        {
            SSPTransactionType = TransactionType.Balance;
            // The initialization is asked for the CardSwiped state, the same state used by the
            // bill requests below.
            if (!TransactionInitialization(MsgState.CardSwiped))
                return SSPRaiseError("03");

            PcPosMsg posMsg = CreateBalance();

            try
            {
                Channel.send(posMsg);
            }
            catch (Exception ex)
            {
                SSPPosResult.ResponseDescription = ex.Message;
                return SSPPosResult;
            }
            DoSyncOperation(true, false);

            return SSPPosResult;
        }

        /// <summary>
        /// Same send-and-wait sequence as Balance, with one extra check: CreateBillPayment reports
        /// through purchaseIDCorrect whether its inputs were accepted, and when they were not the
        /// "04" error is returned before anything is sent.
        /// </summary>
        internal PosResult BillPayment(string billId, string paymentId, string additionalData, string referenceData)
        {
            SSPTransactionType = TransactionType.BillPay;
            if (!TransactionInitialization(MsgState.CardSwiped))
                return SSPRaiseError("03");
            bool purchaseIDCorrect = false;
            PcPosMsg posMsg = CreateBillPayment(billId, paymentId, additionalData, referenceData, out purchaseIDCorrect);
            if (purchaseIDCorrect == false)
                return SSPRaiseError("04");

            try
            {
                Channel.send(posMsg);
            }
            catch (Exception ex)
            {
                SSPPosResult.ResponseDescription = ex.Message;
                return SSPPosResult;
            }
            DoSyncOperation(true, false);
            return SSPPosResult;
        }

        /// <summary>
        /// Same sequence as Balance for a bill request; nothing is sent when initialization fails.
        /// </summary>
        internal PosResult BillRequest()
        {
            SSPTransactionType = TransactionType.BillRequest;
            if (!TransactionInitialization(MsgState.CardSwiped))
                return SSPRaiseError("03");

            PcPosMsg posMsg = CreateBillRequest();

            try
            {
                Channel.send(posMsg);
            }
            catch (Exception ex)
            {
                SSPPosResult.ResponseDescription = ex.Message;
                return SSPPosResult;
            }
            DoSyncOperation(true, false);
            return SSPPosResult;
        }

        /// <summary>
        /// Sums a comma-separated list of integers and reports through validity: 0 with the sum, -2
        /// when a value does not parse as Int64, -1 when there are too many values. Type 0 allows
        /// at most nine values and any other type at most ten, because the count is checked before
        /// it is raised: the tenth value sees validCount 9, which only type 0 rejects. Any
        /// exception (for example a null string) returns -1 without touching validity.
        /// </summary>
        private Int64 calcSum(string amns, int type, ref int validity)
        {
            try
            {
                char[] separetor = { ',' };
                amns.Split(separetor, StringSplitOptions.RemoveEmptyEntries);
                // Empty entries are kept here, so "10,,20" yields "", which fails TryParse and
                // gives -2.
                string[] amnsCheck = amns.Split(separetor);
                string str = null;
                Int64 longVal, sum = 0;
                int validCount = 0;
                for (int i = 0; i < amnsCheck.Length; i++)
                {
                    str = amnsCheck[i];
                    if (!Int64.TryParse(str, out longVal))
                    {
                        validity = -2;
                        return -2;
                    }
                    else
                    {
                        if (validCount > 8)
                        {
                            if (type == 0)
                            {
                                validity = -1;
                                return -1;
                            }
                            else
                            {
                                if (validCount > 9)
                                {
                                    validity = -1;
                                    return -1;
                                }
                            }
                        }
                        // Reached only after TryParse succeeded, so the conversion does not throw
                        // for the same string.
                        sum += System.Convert.ToInt64(str);
                        validCount += 1;
                    }

                }
                validity = 0;
                return sum;
            }
            catch (Exception)
            {

                return -1;
            }
        }

        /// <summary>
        /// Converts the card-swiped message into a new SSPPosResult, raises SSPCardSwiped with it
        /// and returns it. Returns null when Pack is null or when anything throws; in the throwing
        /// case SSPPosResult becomes a fresh result with code "100" and its localized description.
        /// </summary>
        internal PosResult CardSwipedReceived(PcPosMsg posMsg)
        {
            try
            {
                if (Pack != null)
                {
                    Dictionary<string, string> purchaseTypesDictionary = new Dictionary<string, string>();
                    // The purchase types are taken from the current result because
                    // ConvertValidatedPosResult builds a new one; they are put back on it just
                    // below.
                    purchaseTypesDictionary = SSPPosResult.PurchaseTypesDictionary;

                    SSPPosResult = Pack.ConvertValidatedPosResult(posMsg, _language);
                    SSPPosResult.PurchaseTypesDictionary = purchaseTypesDictionary;
                    SSPCardSwiped?.Invoke(SSPPosResult);
                    return SSPPosResult;
                }
                else
                    return null;
            }
            catch (Exception ex)
            {
                SSPPosResult = new PosResult()
                {
                    ResponseCode = "100",
                    ResponseDescription = Infrastructure.Common.GetResponseMessage(_language, "100")
                };
                return null;
            }
        }

        /// <summary>
        /// Parses "amount,iban;amount,iban" pairs, appending each amount plus a comma to amounts
        /// and "0:amount:iban;" to field63, then trimming the last separator of both. Returns -2
        /// for more than ten pairs, -12 for a pair with fewer than two non-empty parts and -13 for
        /// an amount that is not an Int64; extra parts after the second are ignored. When content
        /// holds no pair, amounts is still empty at the trim and Substring throws
        /// ArgumentOutOfRangeException to the caller.
        /// </summary>
        private int CheckAmountIban(string content, ref string amounts, ref string field63)
        {
            string[] separetor_1 = { ";" };
            string[] separetor_2 = { "," };
            string[] strDoubles = content.Split(separetor_1, StringSplitOptions.RemoveEmptyEntries);
            int j = 0;
            if (strDoubles == null) return -1;
            if (strDoubles.Length > 10)
                return -2;//ظرفیت بیشتر از ده مبلغ تعریف شده

            for (j = 0; j < strDoubles.Length; j++)
            {
                string[] temp = strDoubles[j].Split(separetor_2, StringSplitOptions.RemoveEmptyEntries);
                if (temp == null) return -11;
                if (temp.Length < 2) return -12;
                Int64 longVal;
                if (Int64.TryParse(temp[0], out longVal))
                {
                    amounts += temp[0] + ",";
                    field63 += "0:" + temp[0] + ":" + temp[1] + ";";
                }
                else
                    return -13;

            }
            amounts = amounts.Substring(0, amounts.Length - 1);
            field63 = field63.Substring(0, field63.Length - 1);

            return 0;
        }

        /// <summary>
        /// Checks ';'-separated entries, each split on ':'. An entry needs at least three non-empty
        /// parts (-12), the first entry's first part must be exactly 30 characters (-13) and the
        /// second part of each entry must parse as Int64 (-14). Empty content has no entries and
        /// returns 0.
        /// </summary>
        private int CheckPurchaseID(string content)
        {
            string[] separetor_1 = { ";" };
            string[] separetor_2 = { ":" };
            string[] strDoubles = content.Split(separetor_1, StringSplitOptions.RemoveEmptyEntries);
            int j = 0;
            if (strDoubles != null)
            {
                for (j = 0; j < strDoubles.Length; j++)
                {
                    string[] temp = strDoubles[j].Split(separetor_2, StringSplitOptions.RemoveEmptyEntries);
                    if (temp == null)
                        return -11;

                    if (temp.Length < 3)
                        return -12;

                    if ((j == 0) & temp[0].Length != 30)
                        return -13;

                    Int64 longVal;
                    if (Int64.TryParse(temp[1], out longVal))
                        continue;
                    else
                        return -14;


                }
            }
            else
                return -1;
            return 0;
        }
        /// <summary>
        /// Returns null for a null or empty value or one longer than 150 characters; otherwise '@'
        /// and '=' become spaces, so "a=b@c" becomes "a b c".
        /// </summary>
        private string CheckReferenceData(string referenceData)
        {
            if (string.IsNullOrEmpty(referenceData))
                return null;

            if (referenceData.Length > 150)
                return null;

            return referenceData.Replace('@', ' ').Replace('=', ' ');
        }
        /// <summary>
        /// Echo test that works only with a Channel (otherwise null). It connects a network channel
        /// if needed, uses ResultReceived as the state for initialization, sends the test message
        /// and starts the ack/nak timer. In Sync mode it waits for an answer or a timeout, builds
        /// the result, then ends the transaction; in other modes it returns SSPPosResult straight
        /// after sending. Any exception raises error "100" and returns null.
        /// </summary>
        internal PosResult ConnectionTest()
        {
            try
            {
                if (Channel != null)
                {
                    SSPTransactionType = TransactionType.EchoTest;
                    if (SSPMediaType == MediaType.Network)
                    {
                        if (!Channel.isConnected()) Channel.connect();
                    }
                    // Set through the property, so the Channel receives the same state before
                    // initialization runs.
                    SSPMsgState = MsgState.ResultReceived;

                    if (!TransactionInitialization(SSPMsgState)) return SSPRaiseError("03");

                    PcPosMsg posMsg = CreateConnectionTest();
                    try
                    {
                        Channel.send(posMsg);
                    }
                    catch (Exception ex)
                    {
                        SSPPosResult.ResponseDescription = ex.Message;
                        return SSPPosResult;
                    }

                    AckNakTimer.SetTimer(500);
                    if (AsyncType == AsyncType.Sync)
                    {
                        PcPosMsg tempPosMsg = null;
                        // Polls every 100 ms; the loop has no other exit, so it ends only when
                        // AckNakResultReceived sets DataReceived or SepTimer expires.
                        while (!(DataReceived || SepTimer.EndofTimer))
                            Thread.Sleep(100);

                        if (SepTimer != null && SepTimer.EndofTimer)
                        {
                            // On timeout a timeout message is sent to the POS as well as
                            // converted, so both sides see the same outcome.
                            tempPosMsg = CreateTimeoutPcPosMsg(Pack);
                            if (Channel != null)
                                Channel.send(tempPosMsg);
                            SSPPosResult = Pack.ConvertValidatedPosResult(tempPosMsg, _language);
                        }
                        else
                        {
                            // Data was flagged but the channel holds no message, so a NAK is sent
                            // and used as the result.
                            if (DataReceived && Channel != null && Channel.PosMsg == null)
                            {
                                tempPosMsg = CreateNakPcPosMsg(Pack, null);
                                Channel.send(tempPosMsg);
                                SSPPosResult = Pack.ConvertValidatedPosResult(tempPosMsg, _language);
                            }

                            else
                                SSPPosResult = Pack.ConvertValidatedPosResult(PcPosMsgResult, _language);
                        }

                        EndOfTransaction();
                    }
                    return SSPPosResult;
                }
                else
                    return null;
            }
            catch (Exception ex)
            {
                SSPRaiseError("100");
                return null;
            }
        }


        /// <summary>
        /// Reads nine '*'-separated positions into, in order, the balance, bill, report, MCI bill,
        /// pin charge, purchase, top-up charge, TCI bill and payment-service flags. "0" clears a
        /// flag, "1" sets it and any other text leaves it unchanged; "1*0*1*1*0*1*1*0*1" sets
        /// balance, report, MCI bill, purchase, top-up and payment service. Fewer than nine parts
        /// throws IndexOutOfRangeException from the first missing position.
        /// </summary>
        private void ConvertAuthorizedOperations(string validStr)
        {
            string[] temp = validStr.Split('*');
            if (temp[0] == "0")
                SSPPosResult.IsBalanceValidOperation = false;
            else if (temp[0] == "1")
                SSPPosResult.IsBalanceValidOperation = true;

            if (temp[1] == "0")
                SSPPosResult.IsBillValidOperation = false;
            else if (temp[1] == "1")
                SSPPosResult.IsBillValidOperation = true;

            if (temp[2] == "0")
                SSPPosResult.IsGetReportValidOperation = false;
            else if (temp[2] == "1")
                SSPPosResult.IsGetReportValidOperation = true;

            if (temp[3] == "0")
                SSPPosResult.IsMCIBillValidOperation = false;
            else if (temp[3] == "1")
                SSPPosResult.IsMCIBillValidOperation = true;

            if (temp[4] == "0")
                SSPPosResult.IsPinChargeValidOperation = false;
            else if (temp[4] == "1")
                SSPPosResult.IsPinChargeValidOperation = true;

            if (temp[5] == "0")
                SSPPosResult.IsPurchaseValidOperation = false;
            else if (temp[5] == "1")
                SSPPosResult.IsPurchaseValidOperation = true;

            if (temp[6] == "0")
                SSPPosResult.IsTopupChargeValidOperation = false;
            else if (temp[6] == "1")
                SSPPosResult.IsTopupChargeValidOperation = true;

            if (temp[7] == "0")
                SSPPosResult.IsTCIBillValidOperation = false;
            else if (temp[7] == "1")
                SSPPosResult.IsTCIBillValidOperation = true;

            if (temp[8] == "0")
                SSPPosResult.IsPaymentServiceOperation = false;
            else if (temp[8] == "1")
                SSPPosResult.IsPaymentServiceOperation = true;



        }

        /// <summary>
        /// Builds XML from SSPPosResult.ReportList under a "Transactions" root and stores it in
        /// ReportXml. With a null list nothing happens; with an empty list reading the type throws,
        /// is caught, and ReportXml is left unchanged. Type "4" in the first field of the first
        /// line makes a summary of totals; any other type makes one element per ten-field group.
        /// </summary>
        private void ConvertReportStringToXml()
        {
            if (SSPPosResult.ReportList != null)
            {

            string type;
            XmlDocument doc = new XmlDocument();

            XmlDeclaration dec = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
            doc.InsertBefore(dec, doc.DocumentElement);


            XmlElement root = doc.CreateElement(string.Empty, "Transactions", string.Empty);
            doc.AppendChild(root);
            try
            {
                // The report type comes only from the first line, and every later line is read in
                // the same layout.
                type = SSPPosResult.ReportList[0].Split('*')[0];
            }
            catch (Exception)
            {
                return;
            }

            if (type != "4")
            {
                // Keeps counting across lines, so element names run Transation1, Transation2 and
                // so on over the whole report rather than restarting per line.
                int index = 1;
                int num = 10; //num=count of data fields
                foreach (string str2 in SSPPosResult.ReportList)
                {
                    string[] Str = str2.Split('*');
                    // An entry of 20 fields gives two groups: i = 0 reads Str[1]..Str[9] and i = 1
                    // reads Str[11]..Str[19]; trailing fields short of a full group are ignored.
                    for (int i = 0; i < Str.Length / num; index++, i++)
                    {
                        XmlElement transaction = doc.CreateElement(string.Empty, "Transation" + index.ToString(), string.Empty);
                        root.AppendChild(transaction);

                        XmlElement node = doc.CreateElement(string.Empty, "TransationType", string.Empty);
                        string value = string.Empty;
                        // The type is read from Str[0] of the entry, so every group in one entry
                        // gets that type; codes outside the listed ones give an empty
                        // TransationType.
                        switch (Str[0])
                        {
                            case "0":
                                value = "Purchase";
                                break;

                            case "1":
                                value = "Bill";
                                break;

                            case "2":
                                value = "PinCharge";
                                break;

                            case "3":
                                value = "TopupCarge";
                                break;

                            case "6":
                                value = "PaymentService";
                                break;
                        }
                        XmlText text = doc.CreateTextNode(value);
                        node.AppendChild(text);
                        transaction.AppendChild(node);

                        node = doc.CreateElement(string.Empty, "Date", string.Empty);

                        // The date-time field is expected as "date time"; the part before the
                        // space goes to Date and the part after it to Time.
                        text = doc.CreateTextNode(Str[(i * num) + 1].Split(' ')[0]);
                        node.AppendChild(text);
                        transaction.AppendChild(node);


                        node = doc.CreateElement(string.Empty, "Time", string.Empty);
                        text = doc.CreateTextNode(Str[(i * num) + 1].Split(' ')[1]);
                        node.AppendChild(text);
                        transaction.AppendChild(node);

                        node = doc.CreateElement(string.Empty, "ShiftNum", string.Empty);
                        text = doc.CreateTextNode(Str[(i * num) + 2]);
                        node.AppendChild(text);
                        transaction.AppendChild(node);

                        node = doc.CreateElement(string.Empty, "TraceNo", string.Empty);
                        text = doc.CreateTextNode(Str[(i * num) + 3]);
                        node.AppendChild(text);
                        transaction.AppendChild(node);

                        node = doc.CreateElement(string.Empty, "Amount", string.Empty);
                        text = doc.CreateTextNode(Str[(i * num) + 4]);
                        node.AppendChild(text);
                        transaction.AppendChild(node);

                        node = doc.CreateElement(string.Empty, "RRN", string.Empty);
                        text = doc.CreateTextNode(Str[(i * num) + 5]);
                        node.AppendChild(text);
                        transaction.AppendChild(node);

                        node = doc.CreateElement(string.Empty, "Bank", string.Empty);
                        text = doc.CreateTextNode(Str[(i * num) + 6]);
                        node.AppendChild(text);
                        transaction.AppendChild(node);

                        node = doc.CreateElement(string.Empty, "MaskPan", string.Empty);
                        text = doc.CreateTextNode(Str[(i * num) + 7]);
                        node.AppendChild(text);
                        transaction.AppendChild(node);

                        node = doc.CreateElement(string.Empty, "HashPan", string.Empty);

                        // A bill whose field 8 holds '=' is split into hash, bill id and pay id.
                        // If any part or field 9 is missing, the exception is caught and the loop
                        // moves on, leaving the elements already added in the group.
                        if (value == "Bill" && Str[(i * num) + 8].Contains("="))
                        {
                            try
                            {
                                string[] bills = Str[(i * num) + 8].Split('=');
                                text = doc.CreateTextNode(bills[0]);
                                node.AppendChild(text);
                                transaction.AppendChild(node);

                                node = doc.CreateElement(string.Empty, "BillId", string.Empty);
                                text = doc.CreateTextNode(bills[1]);
                                node.AppendChild(text);
                                transaction.AppendChild(node);

                                node = doc.CreateElement(string.Empty, "PayId", string.Empty);
                                text = doc.CreateTextNode(bills[2]);
                                node.AppendChild(text);
                                transaction.AppendChild(node);

                                node = doc.CreateElement(string.Empty, "TerminalId", string.Empty);
                                text = doc.CreateTextNode(Str[(i * num) + 9]);
                                node.AppendChild(text);
                                transaction.AppendChild(node);
                                // Skips the common HashPan/TerminalId branch below, since both
                                // were written here.
                                continue;
                            }
                            catch (Exception)
                            {

                                continue;
                            }


                        }

                        if (value == "PaymentService")
                        {
                            // Field 8 is split on '=' into HashPAN and Items.
                            string[] paymentService = Str[(i * num) + 8].Split('=');


                            node = doc.CreateElement(string.Empty, "HashPAN", string.Empty);
                            text = doc.CreateTextNode(paymentService[0]);
                            node.AppendChild(text);
                            transaction.AppendChild(node);

                            node = doc.CreateElement(string.Empty, "Items", string.Empty);
                            text = doc.CreateTextNode( paymentService[1] );
                            node.AppendChild(text);
                            transaction.AppendChild(node);

                            node = doc.CreateElement(string.Empty, "Amounts", string.Empty);
                            text = doc.CreateTextNode(Str[(i * num) + 9]);
                            node.AppendChild(text);
                            transaction.AppendChild(node);
                            XmlElement amountsNode = node;

                            node = doc.CreateElement(string.Empty, "TerminalId", string.Empty);
                            // The check reads Str[9], the entry's tenth field, whatever the group.
                            // When it is not empty, TerminalId is taken from field 11; if that
                            // index is out of range, the Amounts element is removed again and
                            // field 9 is used as TerminalId.
                            if (Str[9] != string.Empty)
                            {
                                try
                                {
                                    text = doc.CreateTextNode(Str[(i * num) + 11]);
                                }
                                catch
                                {
                                    transaction.RemoveChild(amountsNode);
                                    text = doc.CreateTextNode(Str[(i * num) + 9]);
                                }
                            }
                            else
                            {
                                text = doc.CreateTextNode(Str[(i * num) + 10]);
                            }
                            node.AppendChild(text);
                            transaction.AppendChild(node);

                        }

                        else
                        {
                            // Default layout: field 8 is the HashPan and field 9 the TerminalId.
                            text = doc.CreateTextNode(Str[(i * num) + 8]);
                            node.AppendChild(text);
                            transaction.AppendChild(node);

                            node = doc.CreateElement(string.Empty, "TerminalId", string.Empty);
                            text = doc.CreateTextNode(Str[(i * num) + 9]);
                            node.AppendChild(text);
                            transaction.AppendChild(node);
                        }

                      

                    }
                }
            }
            else
            {
                // Summary report: positions 1 to 12 of the first line hold six count/sum pairs,
                // appended directly under the root.
                string[] ReportList = SSPPosResult.ReportList[0].Split(new char[] { '*' });

                XmlElement node = doc.CreateElement(string.Empty, "BillCount", string.Empty);
                XmlText text = doc.CreateTextNode(ReportList[1]);
                node.AppendChild(text);
                root.AppendChild(node);

                node = doc.CreateElement(string.Empty, "BillSum", string.Empty);
                text = doc.CreateTextNode(ReportList[2]);
                node.AppendChild(text);
                root.AppendChild(node);

                node = doc.CreateElement(string.Empty, "ChargeCount", string.Empty);
                text = doc.CreateTextNode(ReportList[3]);
                node.AppendChild(text);
                root.AppendChild(node);

                node = doc.CreateElement(string.Empty, "ChargeSum", string.Empty);
                text = doc.CreateTextNode(ReportList[4]);
                node.AppendChild(text);
                root.AppendChild(node);

                node = doc.CreateElement(string.Empty, "TopupChargeCount", string.Empty);
                text = doc.CreateTextNode(ReportList[5]);
                node.AppendChild(text);
                root.AppendChild(node);

                node = doc.CreateElement(string.Empty, "TopupChargeSum", string.Empty);
                text = doc.CreateTextNode(ReportList[6]);
                node.AppendChild(text);
                root.AppendChild(node);

                node = doc.CreateElement(string.Empty, "BuyCount", string.Empty);
                text = doc.CreateTextNode(ReportList[7]);
                node.AppendChild(text);
                root.AppendChild(node);

                node = doc.CreateElement(string.Empty, "BuySum", string.Empty);
                text = doc.CreateTextNode(ReportList[8]);
                node.AppendChild(text);
                root.AppendChild(node);

                node = doc.CreateElement(string.Empty, "MultiChargeCount", string.Empty);
                text = doc.CreateTextNode(ReportList[9]);
                node.AppendChild(text);
                root.AppendChild(node);

                node = doc.CreateElement(string.Empty, "MultiChargeSum", string.Empty);
                text = doc.CreateTextNode(ReportList[10]);
                node.AppendChild(text);
                root.AppendChild(node);

                node = doc.CreateElement(string.Empty, "PaymentServiceCount", string.Empty);
                text = doc.CreateTextNode(ReportList[11]);
                node.AppendChild(text);
                root.AppendChild(node);

                node = doc.CreateElement(string.Empty, "PaymentServiceSum", string.Empty);
                text = doc.CreateTextNode(ReportList[12]);
                node.AppendChild(text);
                root.AppendChild(node);
            }
            // Reached only when the report type could be read.
            SSPPosResult.ReportXml = doc.InnerXml;
            }
        }

        /// <summary>
        /// Builds an ACK with the SSPAck code in field 3, time in field 12 (HHmmss), date in field
        /// 13 (MMdd) and "14" in field 25. Field 41 is copied from the received message,
        /// left-padded with '0' to eight characters, so "1234" becomes "00001234".
        /// </summary>
        internal PcPosMsg CreateAckPcPosMsg(HypercomPackager pack, PcPosMsg posMsg)
        {
            PcPosMsg result = new PcPosMsg(Infrastructure.Common.SSPMti);

            result.set(new ISOField(3, Infrastructure.Common.SSPAck));
            DateTime date = DateTime.Now;
            result.set(new ISOField(12, date.ToString("HHmmss")));
            date = DateTime.Now;
            result.set(new ISOField(13, date.ToString("MMdd")));
            result.set(new ISOField(25, "14"));
            if (posMsg != null)
                if (posMsg.hasField(41))
                    result.set(new ISOField(41, posMsg.getString(41).PadLeft(8, '0')));


            // The packager must be set before mac_pack, because the MAC is computed over the
            // packed fields; any field set after the MAC would not be covered by it.
            result.setPackager(pack);

            byte[] mac = ISOUtil.CalculateMAC(Infrastructure.Common.SSPkey, result.mac_pack());
            result.set(new ISOBinaryField(64, mac));
            // An empty header is set after the MAC is placed in field 64.
            result.setHeader(new byte[0]);

            return result;
        }


        /// <summary>
        /// Builds the authorized-operations request. Both wait flags are cleared first, so a reply
        /// to this message is not confused with an earlier one.
        /// </summary>
        internal PcPosMsg CreateAuthorizedOperations()
        {
            WaitForAckNak = false;
            DataReceived = false;



            string id = null;
            if (SSPPosResult != null)
                id = SSPPosResult.Id.ToString();

            PcPosMsg posMsg = new PcPosMsg(Infrastructure.Common.SSPMti);
            posMsg.set(new ISOField(3, Infrastructure.Common.SSPAuthOp));

            DateTime date = DateTime.Now;
            posMsg.set(new ISOField(12, date.ToString("HHmmss")));
            date = DateTime.Now;
            posMsg.set(new ISOField(13, date.ToString("MMdd")));

            posMsg.set(new ISOField(25, "14"));

            // Carries the SSPCurrency value in field 49, alongside the same time, date and field
            // 25 values as the ACK message.
            posMsg.set(new ISOField(49, Infrastructure.Common.SSPCurrency));

            posMsg.setPackager(Pack);

            // The MAC is computed with SSPkey over the packed message after Pack is attached and
            // stored as binary field 64.
            byte[] mac = ISOUtil.CalculateMAC(Infrastructure.Common.SSPkey, posMsg.mac_pack());
            posMsg.set(new ISOBinaryField(64, mac));
            posMsg.setHeader(new byte[0]);

            return posMsg;
        }
    }
}
