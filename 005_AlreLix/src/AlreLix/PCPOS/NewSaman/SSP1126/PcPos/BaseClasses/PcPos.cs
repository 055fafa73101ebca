/*
 * Validates the amounts and options of purchase and PIN-charge requests, builds the matching
 * message, sends it over Channel and returns the result held in SSPPosResult. Each request method
 * sets SSPTransactionType, checks its parameters, then calls TransactionInitialization with the
 * message state it expects, creates the message, sends it and calls DoSyncOperation before reading
 * SSPPosResult. Failures go through SSPRaiseError, which fills SSPPosResult with a code and a
 * localized text. In Sync mode SSPRaiseError returns that result. In Async mode it hands the
 * result to PosResultReceived, which raises SSPPosResultReceived, and then returns null.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using AlreLix.PCPOS.NewSaman.MessageEngine;
using AlreLix.PCPOS.NewSaman.SamanLogger;
using AlreLix.PCPOS.NewSaman.SSP1126.PcPos.Infrastructure;

#endregion

namespace AlreLix.PCPOS.NewSaman.SSP1126.PcPos.BaseClasses
{
    internal abstract partial class PcPos
    {


        /// <summary>
        /// QR purchase started from the PC side. The format of amounts depends on ShebaRepository:
        /// when it is empty, amounts is a comma list whose sum must equal mainAmount. Otherwise it
        /// is a semicolon list of value/amount pairs that is turned into the comma list further
        /// down.
        /// </summary>
        internal PosResult PcStarterPurchase_QR(string mainAmount, string amounts, string additionalData,
            string referenceData, string QRCode, string ValidTerminalID = null, string PurchaseID = null)
        {
            // Set before any check, so even an early error is reported against a Purchase
            // transaction.
            SSPTransactionType = TransactionType.Purchase;
            int tempInt;

            #region Param Check

            // A null or empty mainAmount skips every check and ends in error 04 at the else
            // branch.
            if (!string.IsNullOrEmpty(mainAmount))
            {
                try
                {
                    // Any parse failure or overflow here or in the loop below lands in the catch
                    // and becomes 04, for example mainAmount "12a".
                    var tempmain = long.Parse(mainAmount);
                    if (tempmain < Common.MinimumAmount)
                        return SSPRaiseError("02");

                    if (!string.IsNullOrEmpty(amounts))
                    {
                        // With Sheba entries present, amounts holds pairs such as "X;500" rather
                        // than numbers, so summing it as a comma list would throw; that check is
                        // deferred to the pair mapping below.
                        if (ShebaRepository.Count <= 0)
                        {
                            var tempAmounts = amounts.Split(',');
                            long sumAmounts = 0;
                            for (var i = 0; i < tempAmounts.Length; i++)
                            {
                                // Example: amounts "1000,2000" with mainAmount "3000" sums to 3000
                                // and passes; "1000,1500" gives 2500 and returns 04.
                                sumAmounts = sumAmounts + long.Parse(tempAmounts[i]);
                            }

                            if (sumAmounts != tempmain)
                                return SSPRaiseError("04");

                            if (sumAmounts < Common.MinimumAmount)
                                return SSPRaiseError("02");
                        }
                    }
                }
                catch (Exception)
                {
                    return SSPRaiseError("04"); //general error
                }

                // If initialization fails, no error is raised and the method reaches the final
                // return null.
                if (TransactionInitialization(MsgState.ResultReceived))
                {
                    // The terminal ID is optional. A non-blank value must parse as an int and be
                    // at most 8 characters, otherwise 71 is recorded. The SSPRaiseError result is
                    // discarded in that case, so the caller receives null from the last line.
                    var tmpTid = int.TryParse(ValidTerminalID, out tempInt);
                    if (ValidTerminalID != null && ValidTerminalID.Trim() != string.Empty &&
                        (!tmpTid || ValidTerminalID.Length > 8))
                        SSPRaiseError("71");
                    else
                    {
                        if (amounts != null && ShebaRepository.Count > 0)
                        {
                            try
                            {
                                long totalAmount = 0;
                                var mmainAmount = long.Parse(mainAmount);

                                // Pairs are read two at a time: even positions hold a value looked
                                // up in ShebaRepository, odd positions hold its amount. An odd
                                // count makes the i + 1 index throw, which is caught as 73.
                                var amountArray = amounts.Split(';');
                                // One slot per repository entry, all defaulting to "0". The
                                // matched entry's Key is used as the slot index, so a key outside
                                // 0..Count-1 also throws into the catch.
                                var strAmnt = new string[ShebaRepository.Count];
                                for (var i = 0; i < strAmnt.Length; i++)
                                    strAmnt[i] = "0";

                                for (var i = 0; i < amountArray.Length; i = i + 2)
                                {
                                    // SingleOrDefault throws when two entries share the value
                                    // (caught as 73). It returns a default pair with a null Value
                                    // when none matches, which the next check reports as 73.
                                    var tmep2 = ShebaRepository.SingleOrDefault(x => x.Value.CompareTo(amountArray[i]) == 0);
                                    if (tmep2.Value == null || tmep2.Value == string.Empty)
                                    {
                                        SSPRaiseError("73");
                                        return null;
                                    }

                                    totalAmount += long.Parse(amountArray[i + 1]);
                                    strAmnt[tmep2.Key] = amountArray[i + 1];
                                }
                                // Example: three entries keyed 0, 1 and 2, with amounts
                                // "A;500;C;300" where A is key 0 and C is key 2, give "500,0,300"
                                // with a total of 800, which must equal mainAmount.
                                amounts = string.Join(",", strAmnt);

                                if (totalAmount != mmainAmount)
                                    return SSPRaiseError("04"); //general error
                            }
                            catch (Exception)
                            {
                                SSPRaiseError("73");
                                return null;
                            }
                        }
                        var tempMsg = CreatePcStarterPurchase_QR(mainAmount, amounts, additionalData,
                            referenceData, QRCode, ValidTerminalID, PurchaseID);
                        try
                        {
                            // On a send failure only the description of the existing SSPPosResult
                            // is replaced by the exception text; its response code is left as it
                            // was.
                            Channel.send(tempMsg);
                        }
                        catch (Exception ex)
                        {
                            SSPPosResult.ResponseDescription = ex.Message;
                            return SSPPosResult;
                        }

                        DoSyncOperation(true);
                        return SSPPosResult;
                    }
                }
            }
            else
                return SSPRaiseError("04"); //general error

            #endregion

            return null;

        }

        /// <summary>
        /// PIN charge request, which expects the CardSwiped state instead of ResultReceived. A
        /// failed initialization is reported as 03.
        /// </summary>
        internal PosResult PinCharge(string additionalData, string referenceData)
        {
            SSPTransactionType = TransactionType.PinCharge;

            #region Transaction Processing

            if (TransactionInitialization(MsgState.CardSwiped))
            {
                var tempMsg = CreatePinCharge(additionalData, referenceData);
                try
                {
                    Channel.send(tempMsg);
                }
                catch (Exception ex)
                {
                    SSPPosResult.ResponseDescription = ex.Message;
                    return SSPPosResult;
                }

                DoSyncOperation(true);
                return SSPPosResult;
            }
            return SSPRaiseError("03");

            #endregion
        }

        /// <summary>
        /// Finishes a transaction. EndOfTransaction runs first, then the result is built from
        /// posMsg or kept as already set, the event is raised and the result is returned. Returns
        /// null when Pack is null.
        /// </summary>
        internal PosResult PosResultReceived(PcPosMsg posMsg, bool sendSepAck = true)
        {
            try
            {
                EndOfTransaction();

                if (Pack != null)
                {
                    // When sendSepAck is false, posMsg is not converted and SSPPosResult keeps the
                    // value SSPRaiseError just stored; that is how errors reach subscribers in
                    // Async mode.
                    if (sendSepAck)
                        SSPPosResult = Pack.ConvertValidatedPosResult(posMsg, _language);

                    if (SSPPosResultReceived != null)
                        SSPPosResultReceived(SSPPosResult);

                    if (!string.IsNullOrEmpty(SSPPosResult.TerminalId))
                    {
                        ev.addMessage($"result is : {SSPPosResult.ToString()}"); logListener.log(ev, "10000");
                    }
                    if (sendSepAck == false)
                    {
                        ev.addMessage($"SSPRaiseError : {SSPPosResult.ToString()}"); logListener.log(ev, "10000");
                    }
                    return SSPPosResult;
                }
                else return null;
            }
            catch (Exception ex)
            {
                // After an exception, SSPPosResult is reset to code 100 with its localized text,
                // yet null is returned, so callers must read SSPPosResult to see the failure.
                ev.addMessage($"exception occured in pos result : {ex.Message}"); logListener.log(ev, "10000");


                SSPPosResult = new PosResult()
                {
                    ResponseCode = "100",
                    ResponseDescription = Common.GetResponseMessage(_language, "100")
                };
                return null;
            }
        }
        /// <summary>
        /// Card purchase from the POS side, with optional multi-purchase IDs and per-IBAN amounts.
        /// Unlike the QR variant started from the PC, amounts is always treated as a comma list.
        /// </summary>
        internal PosResult PosStarterPurchase(string mainAmount, string amounts, string additionalData,
            string referenceData, int purchaseType, string ValidTerminalID = null, string PurchaseID = null, string ReserveData = null, int ReserveFlag = -1, string Amount_Iban = null, long totalAmount = -1)
        {
            int tempInt;
            var finalAmonutØIban = string.Empty;
            SSPTransactionType = TransactionType.Purchase;

            if (!string.IsNullOrEmpty(PurchaseID))
            {
                // A PurchaseID of up to 30 characters is a single ID. A longer one is treated as a
                // multi-ID list and must pass the two checks below. SSPpurchaseType is set even if
                // later validation fails.
                if (PurchaseID.Length <= 30)
                    SSPpurchaseType = MultiPurchaseID.PurchaseMD;
                else
                {
                    SSPpurchaseType = MultiPurchaseID.MultiPurchadeMID;
                    // Split count minus one equals the number of semicolons. Example: "A;B" gives
                    // 2 parts, so 1 and it passes; a string with no semicolon gives 0 and returns
                    // 12.
                    if (PurchaseID.Split(';').Count() - 1 < 1) return SSPRaiseError("12");
                    // Any non-zero result from CheckPurchaseID is reported as 04, not as the value
                    // it returned.
                    if (CheckPurchaseID(PurchaseID) != 0) return SSPRaiseError("04");
                }
            }

            if (!string.IsNullOrEmpty(mainAmount))
            {
                #region Param Check

                try
                {
                    var tempmain = long.Parse(mainAmount);
                    if (tempmain < Common.MinimumAmount)
                    {
                        ev.addMessage("minimum amount is wrong in PosStarterPurchase"); logListener.log(ev, "10000");

                        return SSPRaiseError("02");
                    }

                    if (!string.IsNullOrEmpty(amounts))
                    {
                        var tempAmounts = amounts.Split(',');
                        long sumAmounts = 0;
                        for (var i = 0; i < tempAmounts.Length; i++)
                        {
                            sumAmounts = sumAmounts + long.Parse(tempAmounts[i]);
                        }

                        if (sumAmounts != tempmain)
                        {
                            ev.addMessage("total amount is wrong in PosStarterPurchase"); logListener.log(ev, "10000");

                            return SSPRaiseError("04");
                        }

                        if (sumAmounts < Common.MinimumAmount)
                            return SSPRaiseError("02");
                    }
                }
                catch (Exception ex)
                {
                    ev.addMessage($"exception occured in PosStarterPurchase = {ex.Message}"); logListener.log(ev, "10000");
                    return SSPRaiseError("04"); //general error
                }

                #endregion
                // A finished transaction leaves the state at End, which is moved back to Start
                // before TransactionInitialization checks it.
                if (SSPMsgState == MsgState.End)
                    SSPMsgState = MsgState.Start;
                if (TransactionInitialization(MsgState.ResultReceived))
                {
                    var tmpTid = int.TryParse(ValidTerminalID, out tempInt);
                    if (ValidTerminalID != null && ValidTerminalID.Trim() != string.Empty &&
                        (!tmpTid || ValidTerminalID.Length > 8))
                    {
                        ev.addMessage("terminal number is wrong in PosStarterPurchase"); logListener.log(ev, "10000");

                        // As in the PC-side method, the 71 result is discarded and the method
                        // falls through to the final return null.
                        SSPRaiseError("71");
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(Amount_Iban))
                        {
                            var ErrorCode = -1;
                            // amountIBanValidityCheck checks Amount_Iban against totalAmount and
                            // fills finalAmonutØIban through the ref argument. That string stays
                            // empty when Amount_Iban is not given. A non-zero code is raised as
                            // the response code itself, and null is returned.
                            ErrorCode = amountIBanValidityCheck(Amount_Iban, totalAmount, ref finalAmonutØIban);
                            if (ErrorCode != 0)
                            {
                                ev.addMessage("Amount_Iban is wrong in PosStarterPurchase"); logListener.log(ev, "10000");

                                SSPRaiseError(ErrorCode.ToString());
                                return null;
                            }
                        }
                        var tempMsg = CreatePosStarterPurchase(mainAmount, amounts, additionalData,
                            referenceData, purchaseType, ValidTerminalID, PurchaseID, ReserveData, ReserveFlag, finalAmonutØIban);
                        try
                        {
                            Channel.send(tempMsg);
                        }
                        catch (Exception ex)
                        {
                            ev.addMessage($"exception occured in sending in PosStarterPurchase = {ex.Message}"); logListener.log(ev, "10000");

                            SSPPosResult.ResponseDescription = ex.Message;
                            return SSPPosResult;
                        }

                        DoSyncOperation(true);
                        // The result is logged only when the terminal filled in a terminal ID.
                        if (!string.IsNullOrEmpty(SSPPosResult.TerminalId))
                        {
                            ev.addMessage($"PosStarterPurchase is : {SSPPosResult.ToString()}"); logListener.log(ev, "10000");
                        }
                        return SSPPosResult;
                    }
                }
            }
            else
            {
                ev.addMessage("main amount is wrong in PosStarterPurchase"); logListener.log(ev, "10000");
                return SSPRaiseError("04"); //general error
            }
            return null;
        }
        /// <summary>
        /// QR purchase from the POS side. It has the same amount and terminal-ID checks as
        /// PosStarterPurchase but no PurchaseID or IBAN handling and no Sheba mapping.
        /// </summary>
        internal PosResult PosStarterPurchase_QR(string mainAmount, string amounts, string additionalData,
            string referenceData, int purchaseType, string QRCode,
            string ValidTerminalID = null, string PurchaseID = null)
        {
            SSPTransactionType = TransactionType.Purchase;
            int tempInt;
            #region Param Check

            if (!string.IsNullOrEmpty(mainAmount))
            {
                try
                {
                    var tempmain = long.Parse(mainAmount);
                    if (tempmain < Common.MinimumAmount)
                        return SSPRaiseError("02");

                    if (!string.IsNullOrEmpty(amounts))
                    {
                        var tempAmounts = amounts.Split(',');
                        long sumAmounts = 0;
                        for (var i = 0; i < tempAmounts.Length; i++)
                        {
                            sumAmounts = sumAmounts + long.Parse(tempAmounts[i]);
                        }

                        if (sumAmounts != tempmain)
                            return SSPRaiseError("04"); //general error

                        if (sumAmounts < Common.MinimumAmount)
                            return SSPRaiseError("02");
                    }

                }
                catch (Exception)
                {
                    return SSPRaiseError("04"); //general error
                }

                // Resets a finished state so that a new transaction can initialize, matching
                // PosStarterPurchase; PcStarterPurchase_QR does not do this.
                if (SSPMsgState == MsgState.End)
                    SSPMsgState = MsgState.Start;

                if (TransactionInitialization(MsgState.ResultReceived))
                {
                    var tmpTid = int.TryParse(ValidTerminalID, out tempInt);
                    if (ValidTerminalID != null && ValidTerminalID.Trim() != string.Empty &&
                        (!tmpTid || ValidTerminalID.Length > 8))
                        SSPRaiseError("71");
                    else
                    {
                        var tempMsg = CreatePosStarterPurchase_QR(mainAmount, amounts,
                            additionalData, referenceData,
                            purchaseType, QRCode, ValidTerminalID, PurchaseID);
                        try
                        {
                            Channel.send(tempMsg);
                        }
                        catch (Exception ex)
                        {
                            SSPPosResult.ResponseDescription = ex.Message;
                            return SSPPosResult;
                        }
                        DoSyncOperation(true);
                        return SSPPosResult;
                    }
                }
            }
            else
                return SSPRaiseError("04"); //general error

            #endregion

            return null;
        }

        /// <summary>
        /// Sends a purchase initialization message in the CardSwiped state and passes false to
        /// DoSyncOperation, unlike the other request methods.
        /// </summary>
        internal PosResult PosStarterPurchaseInit()
        {
            SSPTransactionType = TransactionType.Purchase;

            #region Transcation Processing

            if (TransactionInitialization(MsgState.CardSwiped))
            {
                var tempMsg = CreatePurchaseInit();

                try
                {
                    Channel.send(tempMsg);
                }
                catch (Exception ex)
                {
                    SSPPosResult.ResponseDescription = ex.Message;
                    return SSPPosResult;
                }

                DoSyncOperation(false);
                // Adds a fixed 200 ms pause after DoSyncOperation before the result is returned.
                Thread.Sleep(200);

                return SSPPosResult;
            }

            return SSPRaiseError("03");

            #endregion
        }

        #region Send & Receive

        /// <summary>
        /// Builds a timeout message from Pack. In Async mode it is converted and delivered through
        /// PosResultReceived. In Sync mode only the DataReceived flag is set, leaving the wait to
        /// pick up the outcome.
        /// </summary>
        internal void RaiseTimeoutPcPosMsg()
        {
            var messageTimeOut = CreateTimeoutPcPosMsg(Pack);
            // Reads the _asyncType field, whereas SSPRaiseError switches on the AsyncType member.
            if (_asyncType == AsyncType.Async)
                PosResultReceived(messageTimeOut, true);
            else
                DataReceived = true;
        }
        /// <summary>
        /// Stores an error in SSPPosResult and delivers it by mode, creating the result object on
        /// first use so the request methods can write into it afterwards.
        /// </summary>
        private PosResult SSPRaiseError(string responseCode)
        {
            if (SSPPosResult == null)
                SSPPosResult = new PosResult();

            SSPPosResult.ResponseCode = responseCode;
            // The description is looked up from the code in the current _language, so a code with
            // no entry depends entirely on what GetResponseMessage returns.
            SSPPosResult.ResponseDescription = Common.GetResponseMessage(_language, SSPPosResult.ResponseCode);

            switch (AsyncType)
            {
                case AsyncType.Sync:
                    ev.addMessage($"SSPRaiseError : {SSPPosResult.ToString()}"); logListener.log(ev, "10000");
                    return SSPPosResult;
                case AsyncType.Async:
                    // Passing false keeps the code just set instead of converting a message; the
                    // result reaches the caller only through SSPPosResultReceived, and null is
                    // returned.
                    PosResultReceived(null, false);
                    return null;
            }
            // Reached when AsyncType is neither Sync nor Async; the error stays in SSPPosResult,
            // but nothing is logged or raised.
            return null;
        }
        #endregion

    }
}
