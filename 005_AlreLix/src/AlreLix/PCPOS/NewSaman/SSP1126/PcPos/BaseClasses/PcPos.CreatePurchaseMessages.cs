/*
 * Builds the outgoing request messages for the PC-POS link: a payment-service request, PC-side and
 * POS-side purchases, a QR purchase, a QR inquiry and a PIN charge. Each builder clears the
 * WaitForAckNak and DataReceived flags it shares with the rest of the class, then fills one
 * PcPosMsg created with Common.SSPMti field by field, and returns it without sending it. Every
 * builder keeps the same closing order: all data fields first, then setPackager with this.Pack,
 * then a MAC over msg.mac_pack() keyed with Common.SSPkey and stored as binary field 64, then an
 * empty header. Optional inputs are added only when present, and in most builders bad reference or
 * print data is logged through ev and logListener while the message is still built.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using AlreLix.PCPOS.NewSaman.MessageEngine;
using AlreLix.PCPOS.NewSaman.SamanLogger;
using AlreLix.PCPOS.NewSaman.SSP1126.PcPos.Infrastructure;

namespace AlreLix.PCPOS.NewSaman.SSP1126.PcPos.BaseClasses
{

abstract partial class PcPos
    {
        /// <summary>
        /// Builds a payment-service request (field 3 is Common.SSPPaymentService). It carries the
        /// amount in field 4, optional split amounts in field 47, optional print lines in field 48
        /// and optional reference data in field 56. An over-long referenceData is only logged, not
        /// rejected, so a message is still returned.
        /// </summary>
        internal PcPosMsg CreatePaymentServiceSendAmount(string mainAmount, string amounts, string additionalData, string referenceData)
        {
            // Holds the Id of the current SSPPosResult for the log lines. It is an empty string
            // when no result exists yet, so logging never dereferences null.
            string idStr = SSPPosResult == null ? "" : SSPPosResult.Id.ToString();
            ev.addMessage("CreatePaymentServiceSendAmount Called." +
            "Id: " + idStr +
            " , main amount: " + mainAmount +
            ", additionalData : " + additionalData +
            ", referenceData: " + referenceData);
            logListener.log(ev, "10000");
            // Both shared flags are reset before the new request is built, so the exchange that
            // follows starts from false rather than from values left by an earlier message.
            WaitForAckNak = false;
            DataReceived = false;
            // The limit here is 100 characters, against 150 in the purchase builders. Exceeding it
            // only writes a log entry, and referenceData still reaches CheckReferenceData below
            // unchanged.
            if (referenceData != null && referenceData.Length > 100)
            {
                ev.addMessage("CreatePaymentServiceSendAmount referenceData Length Exceed." +
                    "Id: " + idStr +
                    " , referenceData Length: " + referenceData.Length.ToString());
                logListener.log(ev, "10000");
            }
            // Every field below is added to this one message object; nothing is transmitted from
            // this method.
            PcPosMsg msg = new PcPosMsg(Common.SSPMti);
            //------------------------------------------
            msg.set(new ISOField(3, Common.SSPPaymentService));
            //------------------------------------------
            msg.set(new ISOField(4, mainAmount));
            //------------------------------------------
            msg.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            //------------------------------------------
            msg.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            //------------------------------------------
            msg.set(new ISOField(25, "14"));
            //------------------------------------------
            msg.set(new ISOField(46, "200"));
            //------------------------------------------
            if (!string.IsNullOrEmpty(amounts))
            {
                //add split info to Field No.47
                if (!amounts.EndsWith(","))
                {
                    // Split amounts must end with a comma. For example, "5000,3000" becomes
                    // "5000,3000,", while "5000,3000," is left as is. Null or empty amounts skip
                    // field 47 entirely.
                    amounts = amounts + ",";
                }
                msg.set(new ISOField(47, amounts));
            }
            //------------------------------------------
            if (!string.IsNullOrEmpty(additionalData))
            {
                // This list is filled by ConvertXmlToPrintResult and used only when that call
                // reports success.
                List<PrintItemResult> additionalDataResult;
                // When additionalData cannot be converted, the failure is logged and field 48 is
                // left out; the rest of the message is still built.
                if (!Common.ConvertXmlToPrintResult(additionalData, out additionalDataResult))
                {
                    ev.addMessage("CreatePaymentServiceSendAmount additionalDataProblem." +
                        "Id: " + idStr +
                        " , additionalData: " + additionalData);
                    logListener.log(ev, "10000");
                }
                else
                {
                    // CreatePrintMessage can return null, and in that case field 48 is omitted as
                    // well.
                    string printMsg = Common.CreatePrintMessage(additionalDataResult);
                    if (printMsg != null)
                    {
                        msg.set(new ISOField(48, printMsg));
                    }
                }
            }
            //------------------------------------------
            msg.set(new ISOField(49, Common.SSPCurrency));
            //------------------------------------------

            string refData = CheckReferenceData(referenceData);
            // CheckReferenceData decides what goes into field 56, and a null result leaves the
            // field out.
            if (refData != null)
            {
                msg.set(new ISOField(56, refData));
            }

            // Every data field is already set at this point. A new field must be added above this
            // line so it is part of the content passed to mac_pack just below.
            msg.setPackager(this.Pack);

            // The MAC is computed over the message as it stands after packaging, using the shared
            // Common.SSPkey. It goes into field 64 as raw bytes through ISOBinaryField, not as
            // text.
            byte[] vMac = ISOUtil.CalculateMAC(Common.SSPkey, msg.mac_pack());
            msg.set(new ISOBinaryField(64, vMac));

            // Sets a zero-length header explicitly, so the message carries no header bytes.
            msg.setHeader(new byte[]{});

            // The message is returned unsent, with the flags already reset for the reply.
            return msg;

        }

        /// <summary>
        /// Builds a PC-initiated purchase. Besides the common amount, split, print and reference
        /// fields, it can add a terminal id (field 41), the assembly version (field 57), a purchase
        /// id (field 63) and reserve data (field 58). A field63 value switches the request to the
        /// type-002 form. Optional parameters default to null, and ReserveFlag defaults to -1,
        /// which leaves field 58 out.
        /// </summary>
        internal PcPosMsg CreatePcStarterPurchase(string mainAmount, string amounts, string additionalData, string referenceData, string ValidTerminalID = null, string PurchaseID = null, string ReserveData = null, int ReserveFlag = -1, string field63 = null)
        {
            // This Id is empty when SSPPosResult is null.
            string idStr = SSPPosResult == null ? "" : SSPPosResult.Id.ToString();
            // All inputs are logged before any checks, so the log shows what the caller passed
            // even when a later step drops a field.
            ev.addMessage("CreatePcStarterPurchase Called." +
                "Id: " + idStr +
            " , main amount: " + mainAmount +
            ", additionalData : " + additionalData +
            ", referenceData: " + referenceData +
            ", ValidTerminalID : " + ValidTerminalID +
            ", PurchaseID: " + PurchaseID +
            ", ReserveData: " + ReserveData +
            ", ReserveFlag: " + ReserveFlag.ToString() +
            ", field63: " + field63);
            logListener.log(ev, "10000");

            // Purchase requests allow 150 characters of referenceData. A longer value is only
            // logged and is still passed on to CheckReferenceData.
            if (referenceData != null && referenceData.Length > 150)
            {
                ev.addMessage("CreatePcStarterPurchase referenceData Length Exceed." +
                    "Id: " + idStr +
                    " , referenceData Length: " + referenceData.Length.ToString());
                logListener.log(ev, "10000");
            }
            // The shared flags are cleared before the request is built, as in every builder here.
            WaitForAckNak = false;
            DataReceived = false;
            PcPosMsg msg = new PcPosMsg(Common.SSPMti);
            //------------------------------------------
            msg.set(new ISOField(3, Common.SSPPurchase));
            //------------------------------------------
            msg.set(new ISOField(4, mainAmount));
            //------------------------------------------
            msg.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            //------------------------------------------
            msg.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            //===================================
            //Field No.24, Shahray Barnameh Kaarhaye POS
            //001 =  MSID (Multi Purchase Id)
            //002 = Purchase Id (NO_PAY)
            //Valid 2 bytes
            //===================================
            if (SSPpurchaseType == MultiPurchaseID.MultiPurchadeMID)
            {
                // Field 24 is set here only for the MultiPurchadeMID type. The field63 branch
                // further down sets it again when field63 is supplied.
                msg.set(new ISOField(24, "001"));
            }
            //------------------------------------------
            if (SSPpurchaseType != MultiPurchaseID.MultiPurchadeMID)
            {
                // Field 25 is "14" for ordinary purchases and "15" for the MultiPurchadeMID type.
                // The field63 branch below sets it to "16".
                msg.set(new ISOField(25, "14"));
            }
            else
            {
                msg.set(new ISOField(25, "15"));
            }
            //------------------------------------------
            if (ValidTerminalID != null && ValidTerminalID.Trim() != string.Empty)
            {
                // ValidTerminalID goes into field 41 only when it has non-whitespace content. This
                // method treats a value such as "  " like null.
                msg.set(new ISOField(41, ValidTerminalID));
            }
            //------------------------------------------
            msg.set(new ISOField(46, "300"));
            //------------------------------------------
            if (!string.IsNullOrEmpty(amounts))
            {
                //add split info to Field No.47
                if (!amounts.EndsWith(","))
                {
                    // Applies the same trailing-comma rule as the other builders, so "1000" is
                    // sent as "1000,".
                    amounts = amounts + ",";
                }
                msg.set(new ISOField(47, amounts));
            }
            //------------------------------------------
            if (!string.IsNullOrEmpty(additionalData))
            {
                List<PrintItemResult> additionalDataResult;
                // A conversion failure is logged with the raw XML, and field 48 is omitted.
                if (!Common.ConvertXmlToPrintResult(additionalData, out additionalDataResult))
                {
                    ev.addMessage("CreatePcStarterPurchase additionalDataProblem." +
                        "Id: " + idStr +
                        " , additionalData: " + additionalData);
                    logListener.log(ev, "10000");
                }
                else
                {
                    string printMsg = Common.CreatePrintMessage(additionalDataResult);
                    if (printMsg != null)
                    {
                        msg.set(new ISOField(48, printMsg));
                    }
                }
            }
            //------------------------------------------
            msg.set(new ISOField(49, Common.SSPCurrency));
            //------------------------------------------
            string refData = CheckReferenceData(referenceData);
            // Field 56 is added only when CheckReferenceData returns a non-null value.
            if (refData != null)
            {
                msg.set(new ISOField(56, refData));
            }
            //------------------------------------------
            string bversion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            msg.set(new ISOField(57, bversion));
            //------------------------------------------
            if (PurchaseID != null && PurchaseID.Trim() != string.Empty)
            {
                // PurchaseID is written to field 63 only when it is non-blank. A non-empty field63
                // argument sets field 63 again further down.
                msg.set(new ISOField(63, PurchaseID));
            }
            //==================================================
            //Field 58
            //First 1 Bytes : Salak : (0: Master OR 1: Slave) : (2, 1 bytes is used for future)
            //Valid 13 Bytes : Rakame Salak do dakham daryafte shode az DB
            //    Or            00
            //==================================================
            if (ReserveFlag == 0 || ReserveFlag == 1)
            {
                // Field 58 is built only when ReserveFlag is 0 or 1 and ReserveData is non-empty.
                // The default of -1 skips it.
                if (!string.IsNullOrEmpty(ReserveData))
                {
                    // Adding an int to a string puts the flag digit in front. ReserveFlag 1 with
                    // ReserveData "0000000012345" gives "10000000012345", which is 14 characters.
                    string balanceStr = ReserveFlag + ReserveData;
                    msg.set(new ISOField(58, balanceStr));
                }
            }
            //==================================================
            //Field 63
            //   Valid  8 Bytes : PurchaseId
            // OR Valid 24 Bytes : PaymentId
            //==================================================
            if (!string.IsNullOrEmpty(field63))
            {
                // This block runs after the purchase-type and PurchaseID steps, so when field63 is
                // given, its values for fields 24, 25 and 63 are set last, after the ones chosen
                // above.
                msg.set(new ISOField(24, "002"));
                msg.set(new ISOField(25, "16"));
                msg.set(new ISOField(63, field63));
            }
            //--------------------------------------------------
            //pack Message
            msg.setPackager(this.Pack);
            //add MAC
            byte[] vMac = ISOUtil.CalculateMAC(Common.SSPkey, msg.mac_pack());
            // The MAC is computed after the packager is attached and every field is set, and it is
            // stored in field 64 as bytes.
            msg.set(new ISOBinaryField(64, vMac));

            // No header bytes are used for this message.
            msg.setHeader(new byte[] { });
            //--------------------------------------------------
            return msg;

        }

        /// <summary>
        /// Builds a QR inquiry request: the QR code in field 62 plus the fixed time, date, field
        /// 25, field 46 and currency fields, with field 4 sent as an empty string. Unlike the other
        /// builders, it records SSPTransactionType as a QR inquiry and writes no log entry.
        /// </summary>
        internal PcPosMsg CreatePcStarterPurchase_Inquery_QR(string QRCode)
        {
            // The amount is always empty for an inquiry, so field 4 is present but blank.
            string mainAmount = string.Empty;
            string posTerminalId = string.Empty;
            WaitForAckNak = false;
            DataReceived = false;
            // This is the only builder in this file that changes SSPTransactionType. The value is
            // set before the message object exists.
            SSPTransactionType = TransactionType.QRInqueryTransaction;

            PcPosMsg msg = new PcPosMsg(Common.SSPMti);
            //------------------------------------------
            msg.set(new ISOField(3, Common.SSPQRInquery));
            //------------------------------------------
            msg.set(new ISOField(4, mainAmount));
            //------------------------------------------
            msg.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            //------------------------------------------
            msg.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            //------------------------------------------
            msg.set(new ISOField(25, "14"));
            //------------------------------------------
            if (posTerminalId != null && posTerminalId.Trim() != string.Empty)
            {
                msg.set(new ISOField(41, posTerminalId));
            }
            //------------------------------------------
            msg.set(new ISOField(46, "300"));
            //------------------------------------------
            msg.set(new ISOField(49, Common.SSPCurrency));
            //------------------------------------------
            if (QRCode != null && QRCode.Trim() != string.Empty)
            {
                // The QR code is added only when it has non-whitespace content. A null or blank
                // code yields an inquiry without field 62.
                msg.set(new ISOField(62, QRCode));
            }
            // The packager is attached after all fields are in place, just ahead of the MAC step.
            msg.setPackager(this.Pack);
            // Computes the MAC the same way as the other builders: over mac_pack() with
            // Common.SSPkey, stored in field 64.
            byte[] vMac = ISOUtil.CalculateMAC(Common.SSPkey, msg.mac_pack());
            msg.set(new ISOBinaryField(64, vMac));

            msg.setHeader(new byte[] { });

            return msg;
        }

        /// <summary>
        /// Builds a QR-based purchase with the same amount, split, print, reference, version and
        /// purchase-id fields as the PC purchase. Field 25 is fixed to "17" and the QR code goes
        /// into field 62. This builder has no referenceData length check, and it does not log a
        /// print-data conversion failure.
        /// </summary>
        internal PcPosMsg CreatePcStarterPurchase_QR(string mainAmount, string amounts, string additionalData, string referenceData, string QRCode, string ValidTerminalID = null, string PurchaseID = null)
        {
            // This Id is empty when SSPPosResult is null and is used only in the log line below.
            string idStr = SSPPosResult == null ? "" : SSPPosResult.Id.ToString();
            ev.addMessage("CreatePcStarterPurchase_QR Called." +
                "Id: " + idStr +
            " , main amount: " + mainAmount +
            ", additionalData : " + additionalData +
            ", referenceData: " + referenceData +
            ", ValidTerminalID : " + ValidTerminalID +
            ", PurchaseID: " + PurchaseID);
            logListener.log(ev, "10000");
            WaitForAckNak = false;
            DataReceived = false;
            PcPosMsg msg = new PcPosMsg(Common.SSPMti);
            //------------------------------------------
            msg.set(new ISOField(3, Common.SSPPurchase));
            //------------------------------------------
            msg.set(new ISOField(4, mainAmount));
            //------------------------------------------
            msg.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            //------------------------------------------
            msg.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            //------------------------------------------
            msg.set(new ISOField(25, "17"));
            //------------------------------------------
            if (!string.IsNullOrEmpty(ValidTerminalID))
            {
                // This uses a null-or-empty test, so a whitespace-only ValidTerminalID is still
                // sent in field 41, unlike in CreatePcStarterPurchase.
                msg.set(new ISOField(41, ValidTerminalID));
            }
            //------------------------------------------
            msg.set(new ISOField(46, "300"));
            //------------------------------------------
            if (!string.IsNullOrEmpty(amounts))
            {
                //add split info to Field No.47
                if (!amounts.EndsWith(","))
                {
                    // Applies the same trailing-comma rule for split amounts as the other
                    // builders.
                    amounts = amounts + ",";
                }
                msg.set(new ISOField(47, amounts));
            }
            //------------------------------------------
            if (!string.IsNullOrEmpty(additionalData))
            {
                List<PrintItemResult> additionalDataResult;
                // A conversion failure here is silent: no log entry is written and no field 48 is
                // added.
                if (Common.ConvertXmlToPrintResult(additionalData, out additionalDataResult))
                {
                    string printMsg = Common.CreatePrintMessage(additionalDataResult);
                    if (printMsg != null)
                    {
                        msg.set(new ISOField(48, printMsg));
                    }
                }
            }
            //------------------------------------------
            msg.set(new ISOField(49, Common.SSPCurrency));
            //------------------------------------------
            string refData = CheckReferenceData(referenceData);
            if (refData != null)
            {
                msg.set(new ISOField(56, refData));
            }
            //------------------------------------------
            string bversion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            // Field 57 holds the executing assembly's version string, as in the PC purchase.
            msg.set(new ISOField(57, bversion));
            //------------------------------------------
            if (!string.IsNullOrEmpty(QRCode))
            {
                // The QR code goes into field 62 only when it is non-empty.
                msg.set(new ISOField(62, QRCode));
            }
            //------------------------------------------
            if (PurchaseID != null && PurchaseID.Trim() != string.Empty)
            {
                // PurchaseID goes into field 63 only when it has non-whitespace content.
                msg.set(new ISOField(63, PurchaseID));
            }
            //--------------------------------------------------
            //pack Message
            msg.setPackager(this.Pack);
            //add MAC
            byte[] vMac = ISOUtil.CalculateMAC(Common.SSPkey, msg.mac_pack());
            // The MAC covers everything set above and goes into field 64 as raw bytes.
            msg.set(new ISOBinaryField(64, vMac));

            msg.setHeader(new byte[] { });
            //--------------------------------------------------
            return msg;
        }

        /// <summary>
        /// Builds a PIN-charge request. It carries no amount, split or terminal fields, only the
        /// time, date, field 25 and currency fields plus optional print data (field 48) and
        /// reference data (field 56). The referenceData limit is 100 characters, as in the
        /// payment-service builder.
        /// </summary>
        internal PcPosMsg CreatePinCharge(string additionalData, string referenceData)
        {
            WaitForAckNak = false;
            DataReceived = false;
            string idStr = SSPPosResult == null ? "" : SSPPosResult.Id.ToString();
            // Exceeding 100 characters only produces a log entry; the value is still passed to
            // CheckReferenceData.
            if (referenceData != null && referenceData.Length > 100)
            {
                ev.addMessage("CreatePinCharge referenceData Length Exceed." +
                    "Id: " + idStr +
                " , referenceData Length: " + referenceData.Length.ToString());
                logListener.log(ev, "10000");
            }
            PcPosMsg msg = new PcPosMsg(Common.SSPMti);
            //------------------------------------------
            msg.set(new ISOField(3, Common.SSPPinCharge));
            //------------------------------------------
            msg.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            //------------------------------------------
            msg.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            //------------------------------------------
            msg.set(new ISOField(25, "14"));
            //------------------------------------------
            if (!string.IsNullOrEmpty(additionalData))
            {
                List<PrintItemResult> additionalDataResult;
                // A conversion failure is logged, and the request is built without field 48.
                if (!Common.ConvertXmlToPrintResult(additionalData, out additionalDataResult))
                {
                    ev.addMessage("in CreatePinCharge " +
                        "PcStarterPurchase additionalDataProblem." +
                        "Id: " + idStr +
                        " , additionalData: " + additionalData);
                    logListener.log(ev, "10000");
                }
                else
                {
                    string printMsg = Common.CreatePrintMessage(additionalDataResult);
                    if (printMsg != null)
                    {
                        msg.set(new ISOField(48, printMsg));
                    }
                }
            }
            //------------------------------------------
            msg.set(new ISOField(49, Common.SSPCurrency));
            //------------------------------------------
            string refData = CheckReferenceData(referenceData);
            // Field 56 is omitted when CheckReferenceData returns null.
            if (refData != null)
            {
                msg.set(new ISOField(56, refData));
            }

            msg.setPackager(this.Pack);

            // The MAC is computed after the packager is set, so field 64 reflects the fields added
            // above.
            byte[] vMac = ISOUtil.CalculateMAC(Common.SSPkey, msg.mac_pack());
            msg.set(new ISOBinaryField(64, vMac));

            msg.setHeader(new byte[] { });
            //--------------------------------------------------
            return msg;
        }

        /// <summary>
        /// Builds a POS-initiated purchase that follows CreatePcStarterPurchase field for field,
        /// with three differences. Field 46 is "200" instead of "300". Field 41 uses a
        /// null-or-empty test. A non-negative purchaseType is written as decimal text into field
        /// 55, while a negative purchaseType omits that field.
        /// </summary>
        internal PcPosMsg CreatePosStarterPurchase(string mainAmount, string amounts, string additionalData, string referenceData, int purchaseType, string ValidTerminalID = null, string PurchaseID = null, string ReserveData = null, int ReserveFlag = -1, string field63 = null)
        {
            string idStr = SSPPosResult == null ? "" : SSPPosResult.Id.ToString();
            ev.addMessage("CreatePosStarterPurchase Called." +
                "Id: " + idStr +
            " , main amount: " + mainAmount +
            ", additionalData : " + additionalData +
            ", referenceData: " + referenceData +
            ", ValidTerminalID : " + ValidTerminalID +
            ", PurchaseID: " + PurchaseID +
            ", ReserveData: " + ReserveData +
            ", ReserveFlag: " + ReserveFlag.ToString() +
            ", field63: " + field63);
            logListener.log(ev, "10000");
            WaitForAckNak = false;
            DataReceived = false;
            // Purchase requests allow 150 characters of referenceData. Going over only writes a
            // log entry.
            if (referenceData != null && referenceData.Length > 150)
            {
                ev.addMessage("CreatePosStarterPurchase referenceData Length Exceed." +
                    "Id: " + idStr +
                    " , referenceData Length: " + referenceData.Length.ToString());
                logListener.log(ev, "10000");
            }
            PcPosMsg msg = new PcPosMsg(Common.SSPMti);
            //------------------------------------------
            msg.set(new ISOField(3, Common.SSPPurchase));
            //------------------------------------------
            msg.set(new ISOField(4, mainAmount));
            //------------------------------------------
            msg.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            //------------------------------------------
            msg.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            //===================================
            //Field No.24, Shahray Barnameh Kaarhaye POS
            //001 =  MSID (Multi Purchase Id)
            //002 = Purchase Id (NO_PAY)
            //Valid 2 bytes
            //===================================
            if (SSPpurchaseType == MultiPurchaseID.MultiPurchadeMID)
            {
                // Field 24 is "001" only for the MultiPurchadeMID type. The field63 branch below
                // sets it to "002".
                msg.set(new ISOField(24, "001"));
            }
            //------------------------------------------
            if (SSPpurchaseType != MultiPurchaseID.MultiPurchadeMID)
            {
                // Field 25 is "14" normally and "15" for MultiPurchadeMID, until the field63
                // branch sets "16".
                msg.set(new ISOField(25, "14"));
            }
            else
            {
                msg.set(new ISOField(25, "15"));
            }
            //------------------------------------------
            if (!string.IsNullOrEmpty(ValidTerminalID))
            {
                // A whitespace-only ValidTerminalID passes this test and is sent in field 41.
                msg.set(new ISOField(41, ValidTerminalID));
            }
            //------------------------------------------
            msg.set(new ISOField(46, "200"));
            //------------------------------------------
            if (!string.IsNullOrEmpty(amounts))
            {
                //add split info to Field No.47
                if (!amounts.EndsWith(","))
                {
                    // Split amounts get a trailing comma when missing, so "7000,2000" becomes
                    // "7000,2000,".
                    amounts = amounts + ",";
                }
                msg.set(new ISOField(47, amounts));
            }
            //------------------------------------------
            if (!string.IsNullOrEmpty(additionalData))
            {
                List<PrintItemResult> additionalDataResult;
                // A conversion failure is logged and field 48 is skipped; the message is still
                // completed.
                if (!Common.ConvertXmlToPrintResult(additionalData, out additionalDataResult))
                {
                    ev.addMessage("CreatePosStarterPurchase additionalDataProblem." +
                        "Id: " + idStr +
                        " , additionalData: " + additionalData);
                    logListener.log(ev, "10000");
                }
                else
                {
                    string printMsg = Common.CreatePrintMessage(additionalDataResult);
                    if (printMsg != null)
                    {
                        msg.set(new ISOField(48, printMsg));
                    }
                }
            }
            //------------------------------------------
            msg.set(new ISOField(49, Common.SSPCurrency));
            //------------------------------------------
            if (purchaseType >= 0)
            {
                // For example, purchaseType 3 is sent as "3", while -1 leaves field 55 out.
                msg.set(new ISOField(55, purchaseType.ToString()));
            }
            //------------------------------------------
            string refData = CheckReferenceData(referenceData);
            if (refData != null)
            {
                msg.set(new ISOField(56, refData));
            }
            //------------------------------------------
            string bversion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            msg.set(new ISOField(57, bversion));
            //------------------------------------------
            if (PurchaseID != null && PurchaseID.Trim() != string.Empty)
            {
                // PurchaseID goes into field 63 only when non-blank. The field63 branch below sets
                // field 63 again if it is given.
                msg.set(new ISOField(63, PurchaseID));
            }
            //==================================================
            //Field 58
            //First 1 Bytes : Salak : (0: Master OR 1: Slave) : (2, 1 bytes is used for future)
            //Valid 13 Bytes : Rakame Salak do dakham daryafte shode az DB
            //    Or            00
            //==================================================
            if (ReserveFlag == 0 || ReserveFlag == 1)
            {
                // Both conditions must hold: ReserveFlag is 0 or 1, and ReserveData is non-empty.
                if (!string.IsNullOrEmpty(ReserveData))
                {
                    // The flag digit is put in front of the data, so ReserveFlag 0 with "123"
                    // gives "0123".
                    string balanceStr = ReserveFlag + ReserveData;
                    msg.set(new ISOField(58, balanceStr));
                }
            }

            //==================================================
            //Field 63
            //   Valid  8 Bytes : PurchaseId
            // OR Valid 24 Bytes : PaymentId
            //==================================================
            if (!string.IsNullOrEmpty(field63))
            {
                // This runs last among the field steps, so fields 24, 25 and 63 end with "002",
                // "16" and field63 whenever field63 is non-empty.
                msg.set(new ISOField(24, "002"));
                msg.set(new ISOField(25, "16"));
                msg.set(new ISOField(63, field63));
            }
            //--------------------------------------------------
            //pack Message
            msg.setPackager(this.Pack);
            //add MAC
            byte[] vMac = ISOUtil.CalculateMAC(Common.SSPkey, msg.mac_pack());
            // Field 64 receives the MAC of the finished field set as bytes.
            msg.set(new ISOBinaryField(64, vMac));

            // Sets a zero-length header before the message is returned.
            msg.setHeader(new byte[] { });
            //--------------------------------------------------
            return msg;

        }

    }
}
