/*
 * Builds the ISO-style request messages that the PC-side client sends to the card terminal, and
 * drives the synchronous wait for a reply. Each Create method fills fields on a new PcPosMsg, sets
 * the packager, computes a MAC over the packed fields, stores it in field 64 and clears the
 * header. Most builders also reset the WaitForAckNak and DataReceived flags, which the polling
 * loops in DoSyncOperation and GetAuthorizedOperations later watch. Creation must run first: it
 * sets up the logger and the two SepTimer instances that those loops and Dispose rely on.
 * GetBillProperties and GetGenerateBill work locally and send nothing.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using AlreLix.PCPOS.NewSaman.MessageEngine;
using AlreLix.PCPOS.NewSaman.SSP1126.PcPos.Infrastructure;
using AlreLix.PCPOS.NewSaman.SamanLogger;

namespace AlreLix.PCPOS.NewSaman.SSP1126.PcPos.BaseClasses
{
    /// <summary>
    /// Abstract Class of Client Side Device
    /// </summary>
    abstract partial class PcPos
    {
        /// <summary>
        /// CreatePosStarterPurchase_QR
        /// This method shall compose QR-based purchase transaction.
        /// </summary>
        internal PcPosMsg CreatePosStarterPurchase_QR(string mainAmount, string amounts, string additionalData, string referenceData, int purchaseType, string QRCode, string ValidTerminalID = null, string PurchaseID = null)
        {
            // RRN is the current result's Id as text, or empty when no result exists yet; here it
            // is only written into log lines.
            string RRN = (SSPPosResult == null ? "" : SSPPosResult.Id.ToString());
            // Clearing both flags before a new request keeps a wait loop from reading a reply or
            // ACK/NAK left over from the previous exchange.
            WaitForAckNak = false;
            DataReceived = false;
            ev.addMessage("CreatePosStarterPurchase_QR Called." +
                  "Id: " + RRN + " , " +
                "main amount: " + mainAmount + ", " +
                "additionalData : " + additionalData + ", " +
                "referenceData: " + referenceData + ", " +
                "ValidTerminalID : " + ValidTerminalID + ", " +
                "PurchaseID: " + PurchaseID);

            logListener.log(ev, "10000");
            // An over-long referenceData is only logged here; the message is still built, and
            // CheckReferenceData alone decides what, if anything, goes into field 56.
            if (referenceData != null && referenceData.Length > 150)
            {
                ev.addMessage("CreatePosStarterPurchase_QR referenceData Length Exceed." +
                "Id: " + RRN + " , " +
                "referenceData Length: " + referenceData.Length);

                logListener.log(ev, "10000");
            }
            PcPosMsg msgRequest = new PcPosMsg(Common.SSPMti);
            // Field 3 is set only for a non-blank QR code, so without one the message carries no
            // field 3 at all.
            if (QRCode != null && QRCode.Trim() != string.Empty)
            {
                msgRequest.set(new ISOField(3, Common.SSPQR));
            }
            msgRequest.set(new ISOField(4, mainAmount));
            // Fields 12 and 13 hold the local time as HHmmss and the date as MMdd, both taken from
            // DateTime.Now.
            msgRequest.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            msgRequest.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            msgRequest.set(new ISOField(25, "14"));
            // A blank or whitespace-only terminal id leaves field 41 unset rather than sending
            // spaces.
            if (ValidTerminalID != null && ValidTerminalID.Trim() != string.Empty)
            {
                msgRequest.set(new ISOField(41, ValidTerminalID));
            }
            msgRequest.set(new ISOField(46, "200"));
            if (!string.IsNullOrEmpty(amounts))
            {
                // The amounts list always ends with a comma: "1000,2000" becomes "1000,2000,",
                // while "1000,2000," is sent unchanged.
                if (!(amounts.EndsWith(",")))
                {
                    amounts += ",";
                }
                msgRequest.set(new ISOField(47, amounts));
            }
            // additionalData is parsed as XML into print items; if parsing fails the problem is
            // logged and field 48 is left out, and a null print message is also left out.
            if (!string.IsNullOrEmpty(additionalData))
            {
                List<PrintItemResult> outResult;
                if (!Common.ConvertXmlToPrintResult(additionalData, out outResult))
                {
                    ev.addMessage("CreatePosStarterPurchase_QR additionalDataProblem." +
                  "Id: " + RRN + " , " +
                  "additionalData: "  + additionalData);

                    logListener.log(ev, "10000");
                }
                else
                {
                    string printData = Common.CreatePrintMessage(outResult);
                    if (printData != null)
                    {
                        msgRequest.set(new ISOField(48, printData));
                    }
                };
            }
            msgRequest.set(new ISOField(49, Common.SSPCurrency));
            // A negative purchaseType omits field 55; for example -1 sends nothing, while 0 sends
            // "0".
            if (purchaseType >= 0)
            {
                msgRequest.set(new ISOField(55, purchaseType.ToString()));
            }
            string checkedReferenceData = CheckReferenceData(referenceData);
            if (checkedReferenceData != null)
            {
                msgRequest.set(new ISOField(56, checkedReferenceData));
            }
            string str_AssemblyVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            msgRequest.set(new ISOField(57, str_AssemblyVersion));
            if (QRCode != null && QRCode.Trim() != string.Empty)
            {
                msgRequest.set(new ISOField(62, QRCode));
            }
            if (PurchaseID != null && PurchaseID.Trim() != string.Empty)
            {
                msgRequest.set(new ISOField(63, PurchaseID));
            }

            // The packager has to be set before mac_pack, and every data field has to be set
            // before this point, because the MAC input is packed from the fields present now; a
            // field added afterwards would not be covered.
            msgRequest.setPackager(Pack);
            byte[] macBytes = ISOUtil.CalculateMAC(Common.SSPkey, msgRequest.mac_pack());
            msgRequest.set(new ISOBinaryField(64, macBytes));
            // An empty header is set on the finished message, after the MAC has been computed.
            msgRequest.setHeader(new byte[0]);
            return msgRequest;
        }

        /// <summary>
        /// Builds a fixed purchase-start message with no amount or caller data; field 46 is "100"
        /// here, where the QR purchase uses "200".
        /// </summary>
        internal PcPosMsg CreatePurchaseInit()
        {
            string RRN = (SSPPosResult == null ? "" : SSPPosResult.Id.ToString());
            WaitForAckNak = false;
            DataReceived = false;
            PcPosMsg msgRequest = new PcPosMsg(Common.SSPMti);
            msgRequest.set(new ISOField(3, Common.SSPPurchase));
            msgRequest.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            msgRequest.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            msgRequest.set(new ISOField(25, "14"));
            msgRequest.set(new ISOField(46, "100"));
            msgRequest.set(new ISOField(49, Common.SSPCurrency));
            msgRequest.setPackager(Pack);
            byte[] macBytes = ISOUtil.CalculateMAC(Common.SSPkey, msgRequest.mac_pack());
            msgRequest.set(new ISOBinaryField(64, macBytes));
            msgRequest.setHeader(new byte[0]);
            return msgRequest;
        }

        /// <summary>
        /// Inquiry message for a phone bill: the number goes into field 60 and the enum's integer
        /// value, for example 2, is sent as "2" in field 61.
        /// </summary>
        internal PcPosMsg CreateTCIBillInquery(string phoneNumber, PhoneBillType billType)
        {
            WaitForAckNak = false;
            DataReceived = false;
            string RRN = (SSPPosResult == null ? "" : SSPPosResult.Id.ToString());
            PcPosMsg msgRequest = new PcPosMsg(Common.SSPMti);
            msgRequest.set(new ISOField(3, Common.SSPTCIBill));
            msgRequest.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            msgRequest.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            msgRequest.set(new ISOField(25, "14"));
            msgRequest.set(new ISOField(46, "100"));
            msgRequest.set(new ISOField(49, Common.SSPCurrency));
            msgRequest.set(new ISOField(60, phoneNumber));
            msgRequest.set(new ISOField(61, ((int)billType).ToString()));
            msgRequest.setPackager(Pack);
            byte[] macBytes = ISOUtil.CalculateMAC(Common.SSPkey, msgRequest.mac_pack());
            msgRequest.set(new ISOBinaryField(64, macBytes));
            msgRequest.setHeader(new byte[0]);
            return msgRequest;
        }

        /// <summary>
        /// Payment counterpart of CreateTCIBillInquery; it uses field 46 "200" and adds optional
        /// print data and reference data, and its length warning starts above 100 characters rather
        /// than 150.
        /// </summary>
        internal PcPosMsg CreateTCIBillPayment(string phoneNumber, PhoneBillType billType, string additionalData, string referenceData)
        {
            WaitForAckNak = false;
            DataReceived = false;
            string RRN = (SSPPosResult == null ? "" : SSPPosResult.Id.ToString());
            // As in the QR purchase, an over-long value is only logged and does not stop the
            // message from being built.
            if (referenceData != null && referenceData.Length > 100)
            {
                ev.addMessage("CreateTCIBillPayment referenceData Length Exceed." +
                "Id: " + RRN + " , " +
                "referenceData Length: " + referenceData.Length);

                logListener.log(ev, "10000");
            }
            PcPosMsg msgRequest = new PcPosMsg(Common.SSPMti);
            msgRequest.set(new ISOField(3, Common.SSPTCIBill));
            msgRequest.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            msgRequest.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            msgRequest.set(new ISOField(25, "14"));
            msgRequest.set(new ISOField(46, "200"));
            if (!string.IsNullOrEmpty(additionalData))
            {
                List<PrintItemResult> outResult;
                if (!Common.ConvertXmlToPrintResult(additionalData, out outResult))
                {
                    ev.addMessage("in CreateTCIBillPayment method : PcStarterPurchase additionalDataProblem." +
                    "Id: " + RRN + " , " +
                    "additionalData: " + additionalData);

                    logListener.log(ev, "10000");
                }
                else
                {
                    string printData = Common.CreatePrintMessage(outResult);
                    if (printData != null)
                    {
                        msgRequest.set(new ISOField(48, printData));
                    }
                };
            }
            msgRequest.set(new ISOField(49, Common.SSPCurrency));
            string checkedReferenceData = CheckReferenceData(referenceData);
            if (checkedReferenceData != null)
            {
                msgRequest.set(new ISOField(56, checkedReferenceData));
            }
            msgRequest.set(new ISOField(60, phoneNumber));
            msgRequest.set(new ISOField(61, ((int)billType).ToString()));
            msgRequest.setPackager(Pack);
            byte[] macBytes = ISOUtil.CalculateMAC(Common.SSPkey, msgRequest.mac_pack());
            msgRequest.set(new ISOBinaryField(64, macBytes));
            msgRequest.setHeader(new byte[0]);
            return msgRequest;
        }

        /// <summary>
        /// Same processing code as the bill inquiry and payment, told apart only by field 46 "300"
        /// and by carrying no phone number.
        /// </summary>
        internal PcPosMsg CreateTCIBillRequest()
        {
            WaitForAckNak = false;
            DataReceived = false;
            string RRN = (SSPPosResult == null ? "" : SSPPosResult.Id.ToString());
            PcPosMsg msgRequest = new PcPosMsg(Common.SSPMti);
            msgRequest.set(new ISOField(3, Common.SSPTCIBill));
            msgRequest.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            msgRequest.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            msgRequest.set(new ISOField(25, "14"));
            msgRequest.set(new ISOField(46, "300"));
            msgRequest.set(new ISOField(49, Common.SSPCurrency));
            msgRequest.setPackager(Pack);
            byte[] macBytes = ISOUtil.CalculateMAC(Common.SSPkey, msgRequest.mac_pack());
            msgRequest.set(new ISOBinaryField(64, macBytes));
            msgRequest.setHeader(new byte[0]);
            return msgRequest;
        }

        /// <summary>
        /// Uses the packager passed in and leaves the flags and the logger alone, so the wait loops
        /// can call it once SepTimer has expired without disturbing any state.
        /// </summary>
        internal PcPosMsg CreateTimeoutPcPosMsg(HypercomPackager pack)
        {
            PcPosMsg msgRequest = new PcPosMsg(Common.SSPMti);
            msgRequest.set(new ISOField(3, Common.SSPTimeout));
            msgRequest.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            msgRequest.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            msgRequest.set(new ISOField(25, "14"));
            msgRequest.setPackager(pack);
            byte[] macBytes = ISOUtil.CalculateMAC(Common.SSPkey, msgRequest.mac_pack());
            msgRequest.set(new ISOBinaryField(64, macBytes));
            msgRequest.setHeader(new byte[0]);
            return msgRequest;
        }

        /// <summary>
        /// Top-up message: the mobile number goes into field 60, and unlike the bill messages no
        /// field 46 is set.
        /// </summary>
        internal PcPosMsg CreateTopupCharge(string mobileNumber, string additionalData, string referenceData)
        {
            WaitForAckNak = false;
            DataReceived = false;
            string RRN = (SSPPosResult == null ? "" : SSPPosResult.Id.ToString());
            // Values over 100 characters are only logged; CheckReferenceData still decides what is
            // sent in field 56.
            if (referenceData != null && referenceData.Length > 100)
            {
                ev.addMessage("CreateTopupCharge referenceData Length Exceed." +
                "Id: " + RRN + " , " +
                "referenceData Length: " + referenceData.Length);

                logListener.log(ev, "10000");
            }
            PcPosMsg msgRequest = new PcPosMsg(Common.SSPMti);
            msgRequest.set(new ISOField(3, Common.SSPTopup));
            msgRequest.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            msgRequest.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            msgRequest.set(new ISOField(25, "14"));
            if (!string.IsNullOrEmpty(additionalData))
            {
                List<PrintItemResult> outResult;
                if (!Common.ConvertXmlToPrintResult(additionalData, out outResult))
                {
                    ev.addMessage("in CreateTopupCharge PcStarterPurchase additionalDataProblem." +
                      "Id: " + RRN + " , " +
                      "additionalData: " + additionalData);

                    logListener.log(ev, "10000");
                }
                else
                {
                    string printData = Common.CreatePrintMessage(outResult);
                    if (printData != null)
                    {
                        msgRequest.set(new ISOField(48, printData));
                    }
                }
            }
            msgRequest.set(new ISOField(49, Common.SSPCurrency));
            string checkedReferenceData = CheckReferenceData(referenceData);
            if (checkedReferenceData != null)
            {
                msgRequest.set(new ISOField(56, checkedReferenceData));
            }
            msgRequest.set(new ISOField(60, mobileNumber));
            msgRequest.setPackager(Pack);
            byte[] macBytes = ISOUtil.CalculateMAC(Common.SSPkey, msgRequest.mac_pack());
            msgRequest.set(new ISOBinaryField(64, macBytes));
            msgRequest.setHeader(new byte[0]);
            return msgRequest;
        }

        internal PcPosMsg CreateTransactionInquery(string rrnBuff)
        {
            WaitForAckNak = false;
            DataReceived = false;
            string RRN = (SSPPosResult == null ? "" : SSPPosResult.Id.ToString());
            PcPosMsg msgRequest = new PcPosMsg(Common.SSPMti);
            msgRequest.set(new ISOField(3, Common.SSPTransactionIquery));
            msgRequest.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            msgRequest.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            msgRequest.set(new ISOField(25, "14"));
            msgRequest.set(new ISOField(49, Common.SSPCurrency));
            // Field 48 carries the caller's RRN buffer only when it is non-empty; otherwise the
            // inquiry goes out without it.
            if (!string.IsNullOrEmpty(rrnBuff))
            {
                msgRequest.set(new ISOField(48, rrnBuff));
            }
            msgRequest.setPackager(Pack);
            byte[] macBytes = ISOUtil.CalculateMAC(Common.SSPkey, msgRequest.mac_pack());
            msgRequest.set(new ISOBinaryField(64, macBytes));
            msgRequest.setHeader(new byte[0]);
            return msgRequest;
        }

        /// <summary>
        /// Creation()
        /// This creation method shall setup the logger and the timers of the client device
        /// </summary>
        protected void Creation()
        {
             // A new logger and log event are created on every call, replacing any earlier ones.
             logListener = new SimpleLogListener2();
            logListener.Folder = "PcPos";

            ev = new LogEvent("PcPos");


            ReInitialization = true;
            // Both timers are created only while null, so calling Creation again neither replaces
            // them nor subscribes the handlers a second time.
            if (SepTimer == null)
            {
                this.SepTimer = new SepTimer();
                // When SepTimer expires, RaiseTimeoutPcPosMsg runs and sets the EndofTimer state
                // that the sync loops poll.
                this.SepTimer.SSPPosTimeout += RaiseTimeoutPcPosMsg;
                this.SepTimer.InitTimer();
            }
            if (AckNakTimer == null)
            {
                AckNakTimer = new SepTimer();
                // The ACK/NAK timer has its own handler, AckNakResultReceived, separate from the
                // overall transaction timeout.
                AckNakTimer.SSPPosTimeout += AckNakResultReceived;
                AckNakTimer.InitTimer();
            }
        }

        internal virtual void Dispose()
        {
            // Only a network channel has its socket closed; other media types keep their channel
            // untouched.
            if (SSPMediaType == MediaType.Network && Channel != null)
            {
                Channel.closeSocket();
            }
            // Timers are stopped and the state returned to Start only when a result object exists;
            // with SSPPosResult null, Dispose only closes the socket.
            if (SSPPosResult != null)
            {
                if (this.SepTimer != null)
                {
                    SepTimer.UnSetTimer();
                }
                if (AckNakTimer != null)
                {
                    AckNakTimer.UnSetTimer();
                }
                SSPMsgState = MsgState.Start;
            }
        }

        /// <summary>
        /// Starts the ACK/NAK timer at 1000 and, in Sync mode only, blocks until a reply or the
        /// overall timeout, then turns the outcome into SSPPosResult; in other modes it returns at
        /// once after starting the timer.
        /// </summary>
        private void DoSyncOperation(bool waitForConnClose, bool MultiStepTransaction = false)
        {
            AckNakTimer.SetTimer(1000);
            if (AsyncType == AsyncType.Sync)
            {
                PcPosMsg receiveData = null;
                // Polls every 100 ms; the only ways out are DataReceived or SepTimer.EndofTimer,
                // so the loop ends only when one of them is set elsewhere.
                while (true)
                {
                    if (DataReceived || SepTimer.EndofTimer)
                    {
                        break;
                    }
                    Thread.Sleep(100);
                }
                // On timeout a timeout message is built and sent to the terminal, and that same
                // message becomes the source of the result.
                if (SepTimer != null && SepTimer.EndofTimer)
                {
                    receiveData = CreateTimeoutPcPosMsg(Pack);
                    Channel.send(receiveData);
                }
                // Data that arrived but left Channel.PosMsg null is answered with a NAK, and the
                // NAK becomes the result source; otherwise a finished exchange (state End) uses
                // PcPosMsgResult, which replaces the timeout message if both apply.
                if (DataReceived && Channel != null && Channel.PosMsg == null)
                {
                    receiveData = CreateNakPcPosMsg(Pack, null);
                    Channel.send(receiveData);
                }
                else if (SSPMsgState == MsgState.End)
                {
                    receiveData = PcPosMsgResult;
                }
                // ConvertValidatedPosResult runs in every Sync case, even when receiveData stayed
                // null because none of the branches above applied.
                SSPPosResult = Pack.ConvertValidatedPosResult(receiveData, _language);
                // Multi-step transactions keep the connection and timers alive between steps; only
                // a single-step call that asks for it ends the transaction here.
                if (waitForConnClose && !(MultiStepTransaction))
                {
                    EndOfTransaction();
                }
            }
        }

        /// <summary>
        /// Resets the state to Start before Dispose, so the reset happens even when Dispose skips
        /// its own reset because SSPPosResult is null.
        /// </summary>
        private void EndOfTransaction()
        {
            SSPMsgState = MsgState.Start;
            Dispose();
        }

        /// <summary>
        /// Returns null when there is no channel; otherwise sends the authorized-operations request
        /// and, in Sync mode, waits for the answer itself instead of calling DoSyncOperation.
        /// </summary>
        internal PosResult GetAuthorizedOperations()
        {
            if (Channel != null)
            {
                SSPTransactionType = TransactionType.GetAuthorizedOperations;
                if (SSPMediaType == MediaType.Network && !(Channel.isConnected()))
                {
                    Channel.connect();
                }

                // The state is set to ResultReceived before sending, so a reply handled during or
                // right after the send sees the expected state.
                SSPMsgState = MsgState.ResultReceived;
                PcPosMsg msgRequest = CreateAuthorizedOperations();

                try
                {
                    Channel.send(msgRequest);
                }
                catch (Exception exp)
                {
                    if (this.SSPPosResult == null)
                    {
                        this.SSPPosResult = new PosResult();
                    }
                    this.SSPPosResult.ResponseDescription = exp.Message;
                    return SSPPosResult;
                }

                // This exchange waits 500 for ACK/NAK, half the 1000 that DoSyncOperation uses.
                AckNakTimer.SetTimer(500);

                if (AsyncType == AsyncType.Sync)
                {
                    PcPosMsg receiveData = null;
                    while (true)
                    {
                        if (DataReceived || SepTimer.EndofTimer)
                        {
                            break;
                        }
                        Thread.Sleep(100);
                    }
                    // Unlike DoSyncOperation, each branch converts its own message straight into
                    // SSPPosResult; when valid data arrived, SSPPosResult is returned exactly as
                    // it already stands.
                    if (SepTimer != null && SepTimer.EndofTimer)
                    {
                        receiveData = CreateTimeoutPcPosMsg(Pack);
                        if (Channel != null)
                        {
                            Channel.send(receiveData);
                        }
                        SSPPosResult = Pack.ConvertValidatedPosResult(receiveData, _language);
                    }
                    if (DataReceived && Channel != null && Channel.PosMsg == null)
                    {
                        receiveData = CreateNakPcPosMsg(Pack, null);
                        Channel.send(receiveData);
                        SSPPosResult = Pack.ConvertValidatedPosResult(receiveData, _language);
                    }
                    // In Sync mode the transaction is always ended here, whatever the outcome; in
                    // other modes the current SSPPosResult is returned immediately.
                    EndOfTransaction();
                }
                return SSPPosResult;
            }
            else return null;
        }

        /// <summary>
        /// Works only on the given ids and returns a new result without touching SSPPosResult or
        /// the channel.
        /// </summary>
        internal PosResult GetBillProperties(string billIds, string paymentIds)
        {
            PosResult Result = new PosResult();
            // A non-empty answer from ValidatePaymentId counts as valid; the bill type comes from
            // the bill id and the amount from the payment id.
            if (!string.IsNullOrEmpty(Common.ValidatePaymentId(billIds, paymentIds)))
            {
                string billType = Common.GetBillType(billIds);
                string amount = Common.GetBillAmount(paymentIds);
                Result.BillAmount = amount;
                Result.BillType = billType;

                return Result;
            }
            else
            {
                // An invalid pair gets response code "04" and the matching message text in the
                // current language.
                Result.ResponseCode = "04";
                Result.ResponseDescription = Common.GetResponseMessage(_language, Result.ResponseCode);
                return Result;
            }
        }

        internal PosResult GetGenerateBill()
        {
            // This local variable hides the field of the same name, so the instance's SSPPosResult
            // is left unchanged.
            PosResult SSPPosResult = new PosResult();
            Random random = new Random();
            int i1 = random.Next(1, 10);
            int i2 = random.Next(1, 10);
            int i3 = random.Next(1, 10);
            int i4 = random.Next(1, 10);
            int i5 = random.Next(1, 10);
            int i6 = random.Next(1, 10);
            int i7 = random.Next(1, 10);
            int i8 = random.Next(1, 10);
            int i9 = random.Next(1, 10);
            int i10 = random.Next(1, 10);
            int i11 = random.Next(1, 10);
            int i12 = random.Next(1, 7);

            // Check digit over the eight random digits followed by the fixed digits 0,6,2,3 (the
            // "062" and "3" segments), with weights cycling 7 down to 2. For digits 1 to 8 the sum
            // is 174 + 36 = 210, and 210 % 11 = 1.
            int billCD = (i1 * 7 + i2 * 6 + i3 * 5 + i4 * 4 + i5 * 3 + i6 * 2 + i7 * 7 + i8 * 6 + 0 * 5 + 6 * 4 + 2 * 3 + 3 * 2) % 11;
            // A remainder of 0 or 1 gives check digit 0; any other r gives 11 - r. In the example
            // r is 1, so billCD is 0 and the bill id is "1234567806230".
            billCD = ((billCD == 0) || (billCD == 1)) ? 0 : 11 - billCD;
            string firstSegment = i1.ToString() + i2.ToString() + i3.ToString() + i4.ToString() + i5.ToString() + i6.ToString()
                + i7.ToString() + i8.ToString();
            string secondSegment = "062";
            string thirdSegment = "3";
            string fourthSegment = billCD.ToString();
            int i13 = random.Next(1, 10);
            int i14 = random.Next(0, 2);
            int i15 = random.Next(1, 10);
            int payCD = 0;
            // payCD starts at 0, so this step always yields 0 and the fourth payment segment is
            // always "0".
            payCD = ((payCD == 0) || (payCD == 1)) ? 0 : 11 - payCD;
            // Payment check continues the bill sum with billCD*7 and the payment digits 1,1,0,1
            // and payCD. In the example: 210 + 0 + 6 + 5 + 0 + 3 + 0 = 224, and 224 % 11 = 4, so
            // paymentCD is 11 - 4 = 7.
            int paymentCD = (i1 * 7 + i2 * 6 + i3 * 5 + i4 * 4 + i5 * 3 + i6 * 2 + i7 * 7 + i8 * 6 + 0 * 5 + 6 * 4 + 2 * 3 + 3 * 2 + billCD * 7 + 1 * 6 + 1 * 5 + 0 * 4 + 1 * 3 + payCD * 2) % 11;
            paymentCD = ((paymentCD == 0) || (paymentCD == 1)) ? 0 : 11 - paymentCD;
            string firstSegmentPay = "1";
            string secondSegmentPay = "1";
            string thirdSegmentPay = "01";
            string fourthSegmentPay = payCD.ToString();
            string fithSegmentPay = paymentCD.ToString();

            string billId = firstSegment + secondSegment + thirdSegment + fourthSegment;
            // The payment id joins "1", "1", "01", payCD and paymentCD; in the example that gives
            // "110107".
            string payId = firstSegmentPay + secondSegmentPay + thirdSegmentPay + fourthSegmentPay + fithSegmentPay;
            SSPPosResult.BillId = billId;
            SSPPosResult.PayId = payId;

            return SSPPosResult;
        }
    }
}
