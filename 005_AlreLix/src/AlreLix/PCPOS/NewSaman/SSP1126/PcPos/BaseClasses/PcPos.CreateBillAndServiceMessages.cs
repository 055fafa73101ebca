/*
 * Builds the outgoing request and control messages sent to the SSP1126 PC-POS device, each as a
 * PcPosMsg carrying ISO-style numbered fields. Every builder stamps the same base fields: the MTI
 * from Common.SSPMti, a processing code in field 3, local time in field 12, date in field 13, and
 * field 25. It then adds its own fields, attaches a packager, computes a MAC over mac_pack() with
 * Common.SSPkey into binary field 64, and sets an empty header. Request builders use the
 * instance's Pack packager and first clear the shared WaitForAckNak and DataReceived flags. The
 * dispose, invalid-data and NAK builders take a packager argument and leave those flags untouched.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using AlreLix.PCPOS.NewSaman.MessageEngine;
using System.Timers;
using AlreLix.PCPOS.NewSaman.SamanLogger;
using AlreLix.PCPOS.NewSaman.SSP1126.PcPos.Infrastructure;

namespace AlreLix.PCPOS.NewSaman.SSP1126.PcPos.BaseClasses
{
    internal abstract partial class PcPos
    {
        /// <summary>
        /// Balance request, with only the base fields plus the currency in field 49; it takes no
        /// caller input.
        /// </summary>
        internal PcPosMsg CreateBalance()
        {
            // Clears the shared receive flags so no earlier exchange's WaitForAckNak or
            // DataReceived state carries into this request; the same reset opens every builder
            // that uses Pack.
            WaitForAckNak = false;
            DataReceived = false;
            var id = SSPPosResult != null ? SSPPosResult.Id.ToString() : "";

            var t0 = new PcPosMsg(Common.SSPMti);
            t0.set(new ISOField(3, Common.SSPBalance));
            t0.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            t0.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            t0.set(new ISOField(25, "14"));
            t0.set(new ISOField(49, Common.SSPCurrency));
            // The packager is attached before mac_pack() is called, and field 64 is set only after
            // the MAC is computed, so the MAC is taken over the fields set above; a field added
            // after the MAC line would not be part of it.
            t0.setPackager(Pack);
            var y0 = ISOUtil.CalculateMAC(Common.SSPkey, t0.mac_pack());
            t0.set(new ISOBinaryField(64, y0));
            t0.setHeader(new byte[] { });

            return t0;
        }
        /// <summary>
        /// When Common.ValidatePaymentId returns null or empty for the two ids, returns null with
        /// valideData false; otherwise valideData is true and a full bill-payment message is
        /// returned.
        /// </summary>
        internal PcPosMsg CreateBillPayment(string billId, string paymentId, string additionalData, string referenceData, out bool valideData)
        {
            WaitForAckNak = false;
            DataReceived = false;

            var id = SSPPosResult != null ? SSPPosResult.Id.ToString() : "";
            if (!string.IsNullOrEmpty(Common.ValidatePaymentId(billId, paymentId)))
            {
                // Reference data longer than 100 characters is only logged; building continues,
                // and the value still goes through CheckReferenceData below.
                if (referenceData != null && referenceData.Length > 100)
                {
                    ev.addMessage("CreateBillPayment referenceData Length Exceed." +
                                 "Id: " + id + " " +
                                 ", referenceData Length: " + referenceData.Length.ToString() +
                                 ""
                               );
                    logListener.log(ev, "10000");
                }

                valideData = true;
                var t0 = new PcPosMsg(Common.SSPMti);
                t0.set(new ISOField(3, Common.SSPBill));
                t0.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
                t0.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
                t0.set(new ISOField(25, "14"));
                // Field 46 separates this payment ("200") from CreateBillRequest ("300"), which
                // uses the same field-3 code.
                t0.set(new ISOField(46, "200"));

                // Print items are optional: empty additionalData, XML that
                // Common.ConvertXmlToPrintResult rejects, or a null result from CreatePrintMessage
                // all leave field 48 unset, and only the rejection is logged.
                if (!string.IsNullOrEmpty(additionalData))
                {
                    List<PrintItemResult> printItemResult;
                    if (!Common.ConvertXmlToPrintResult(additionalData, out printItemResult))
                    {
                        ev.addMessage("in CreateBillPayment method - pcStarterPurchase additionalDataProblem." +
                                 "Id: " + id +
                                 " ,  additionalData: " + additionalData + ""
                               );
                        logListener.log(ev, "10000");
                    }
                    else
                    {
                        var items0 = Common.CreatePrintMessage(printItemResult);
                        if (items0 != null)
                        {
                            t0.set(new ISOField(48, items0));
                        }
                    }
                }
                t0.set(new ISOField(49, Common.SSPCurrency));

                // Field 56 is set only when CheckReferenceData returns a non-null value for the
                // input.
                var referenceData0 = CheckReferenceData(referenceData);
                if (referenceData0 != null)
                {
                    t0.set(new ISOField(56, referenceData0));
                }
                // Once validated, the bill and payment ids go unchanged into fields 60 and 61.
                t0.set(new ISOField(60, billId));
                t0.set(new ISOField(61, paymentId));
                t0.setPackager(Pack);
                var y0 = ISOUtil.CalculateMAC(Common.SSPkey, t0.mac_pack());
                t0.set(new ISOBinaryField(64, y0));
                t0.setHeader(new byte[] { });


                return t0;
            }

            else
            {
                valideData = false;
                return null;
            }
        }
        /// <summary>
        /// Bill request: shares the field-3 code with CreateBillPayment but sends "300" in field 46
        /// and carries no bill data.
        /// </summary>
        internal PcPosMsg CreateBillRequest()
        {
            WaitForAckNak = false;
            DataReceived = false;

            var id = SSPPosResult != null ? SSPPosResult.Id.ToString() : "";
         


            var t0 = new PcPosMsg(Common.SSPMti);
            t0.set(new ISOField(3, Common.SSPBill));
            t0.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            t0.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            t0.set(new ISOField(25, "14"));
            t0.set(new ISOField(46, "300"));
            t0.set(new ISOField(49, Common.SSPCurrency));

            t0.setPackager(Pack);
            var y0 = ISOUtil.CalculateMAC(Common.SSPkey, t0.mac_pack());
            t0.set(new ISOBinaryField(64, y0));
            t0.setHeader(new byte[] { });

            return t0;

        }
        /// <summary>
        /// Connection test, carrying only the base fields and the currency.
        /// </summary>
        internal PcPosMsg CreateConnectionTest()
        {
            WaitForAckNak = false;
            DataReceived = false;
            var id = SSPPosResult != null ? SSPPosResult.Id.ToString() : "";

            var t0 = new PcPosMsg(Common.SSPMti);
            t0.set(new ISOField(3, Common.SSPConnection));
            t0.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            t0.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            t0.set(new ISOField(25, "14"));
            t0.set(new ISOField(49, Common.SSPCurrency));
            t0.setPackager(Pack);
            var y0 = ISOUtil.CalculateMAC(Common.SSPkey, t0.mac_pack());
            t0.set(new ISOBinaryField(64, y0));
            t0.setHeader(new byte[] { });

            return t0;
    
        }
        /// <summary>
        /// Dispose message: built with the supplied packager, it has no field 49 and does not touch
        /// WaitForAckNak or DataReceived, so the current exchange state is left as it is.
        /// </summary>
        internal PcPosMsg CreateDisposePcPosMsg(HypercomPackager pack)
        {
            var t0 = new PcPosMsg(Common.SSPMti);
            t0.set(new ISOField(3, Common.SSPCancle));
            t0.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            t0.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            t0.set(new ISOField(25, "14"));
            t0.setPackager(pack);
            var y0 = ISOUtil.CalculateMAC(Common.SSPkey, t0.mac_pack());
            t0.set(new ISOBinaryField(64, y0));
            t0.setHeader(new byte[] { });
            return t0;
        }
        /// <summary>
        /// Logs every argument, then builds a report request whose fields 57 to 62 depend on the
        /// action and the filter type.
        /// </summary>
        internal PcPosMsg CreateGetReport(ReportAction reportAction, ReportFilterType reportFilterType,
            string reportFromDate, string reportToDate, string serialId, string terminalPin, string fromTime,
            string toTime)
        {
            WaitForAckNak = false;
            DataReceived = false;
            var id = SSPPosResult != null ? SSPPosResult.Id.ToString() : "";
            ev.addMessage("CreateGetReport Called." +
                          "Id: " + id + " ," +
                          "ReportAction: " + reportAction.ToString() + ", " +
                          "reportFilterType : " + reportFilterType.ToString() + ", " +
                          "reportFromDate: " + reportFromDate + ", " +
                          "reportToDate : " + reportToDate + ", " +
                          "serialId: " + serialId + ", " +
                          "terminalPin: " + (string.IsNullOrEmpty(terminalPin) ? terminalPin : "****") + ", " +
                          "fromTime: " + fromTime + ", " +
                          "toTime: " + toTime + ""
                );

            logListener.log(ev, "10000");


            var t0 = new PcPosMsg(Common.SSPMti);
            t0.set(new ISOField(3, Common.SSPReport));
            t0.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            t0.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            t0.set(new ISOField(25, "14"));

            // Field 48 is "200" only for ReportAction.Sum and "100" for every other action.
            if (reportAction != ReportAction.Sum)
            {
                t0.set(new ISOField(48, "100"));
            }
            else if (reportAction == ReportAction.Sum)
            {
                t0.set(new ISOField(48, "200"));
            }

            t0.set(new ISOField(49, Common.SSPCurrency));
            // Field 57 is the action's underlying enum value minus one; for example, an action
            // with value 3 is sent as "2".
            t0.set(new ISOField(57, ((int)reportAction - 1).ToString()));

            // ByDate and ByTime call Trim on their range strings, which throws
            // NullReferenceException if any of them is null. BySerial sends serialId untrimmed,
            // and any other filter type leaves fields 58 to 60 and 62 unset.
            if (reportFilterType == ReportFilterType.ByDate)
            {
                t0.set(new ISOField(58, "100"));
                t0.set(new ISOField(59, reportFromDate.Trim()));
                t0.set(new ISOField(60, reportToDate.Trim()));
            }
            else if (reportFilterType == ReportFilterType.BySerial)
            {
                t0.set(new ISOField(58, "200"));
                t0.set(new ISOField(59, serialId));
            }
            else if (reportFilterType == ReportFilterType.ByTime)
            {
                t0.set(new ISOField(58, "300"));
                t0.set(new ISOField(59, fromTime.Trim()));
                t0.set(new ISOField(60, toTime.Trim()));
                // ByTime also sends reportFromDate, untrimmed, in field 62.
                t0.set(new ISOField(62, reportFromDate));

            }

            // Field 61 carries the PIN only when it is non-empty.
            if (!string.IsNullOrEmpty(terminalPin))
            {
                t0.set(new ISOField(61, terminalPin));
            }

            t0.setPackager(Pack);
            var y0 = ISOUtil.CalculateMAC(Common.SSPkey, t0.mac_pack());
            t0.set(new ISOBinaryField(64, y0));
            t0.setHeader(new byte[] { });

            return t0;

        }
        /// <summary>
        /// Invalid-data reply: like the dispose message, it uses the given packager, has no
        /// currency field and leaves the flags alone.
        /// </summary>
        internal PcPosMsg CreateInvalidDataPcPosMsg(HypercomPackager pack)
        {
            var t0 = new PcPosMsg(Common.SSPMti);
            t0.set(new ISOField(3, Common.SSPInvalid));
            t0.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            t0.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            t0.set(new ISOField(25, "14"));
            t0.setPackager(pack);
            var y0 = ISOUtil.CalculateMAC(Common.SSPkey, t0.mac_pack());
            t0.set(new ISOBinaryField(64, y0));
            t0.setHeader(new byte[] { });

            return t0;
        }
        /// <summary>
        /// MCI bill inquiry: sends "100" in field 46, the number in field 60, and the bill type's
        /// underlying integer as text in field 61; for example, a value of 2 becomes "2".
        /// </summary>
        internal PcPosMsg CreateMCIBillInquery(string mciNumber, PhoneBillType mciBillType)
        {
            WaitForAckNak = false;
            DataReceived = false;
            var id = SSPPosResult != null ? SSPPosResult.Id.ToString() : "";

            var t0 = new PcPosMsg(Common.SSPMti);
            t0.set(new ISOField(3, Common.SSPMCIBill));
            t0.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            t0.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            t0.set(new ISOField(25, "14"));
            t0.set(new ISOField(46, "100"));
            t0.set(new ISOField(49, Common.SSPCurrency));
            t0.set(new ISOField(60, mciNumber));
            t0.set(new ISOField(61, ((int)mciBillType).ToString()));

            t0.setPackager(Pack);
            var y0 = ISOUtil.CalculateMAC(Common.SSPkey, t0.mac_pack());
            t0.set(new ISOBinaryField(64, y0));
            t0.setHeader(new byte[] { });

            return t0;

        }
        /// <summary>
        /// Same flow as CreateBillPayment but with no id validation, so it always returns a
        /// message; it sends "200" in field 46 and the number and bill type in fields 60 and 61.
        /// </summary>
        internal PcPosMsg CreateMCIBillPayment(string mciNumber, PhoneBillType mciBillType, string additionalData, string referenceData)
        {

            WaitForAckNak = false;
            DataReceived = false;

            var id = SSPPosResult != null ? SSPPosResult.Id.ToString() : "";
            if (referenceData != null && referenceData.Length > 100)
            {
                // Like the bill payment, an over-long referenceData is only logged and the message
                // is still built.
                ev.addMessage("CreateMCIBillPayment referenceData Length Exceed." +
                             "Id: " + id + " " +
                             ", referenceData Length: " + referenceData.Length.ToString() +
                             ""
                           );
                logListener.log(ev, "10000");
            }


            var t0 = new PcPosMsg(Common.SSPMti);
            t0.set(new ISOField(3, Common.SSPMCIBill));
            t0.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            t0.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            t0.set(new ISOField(25, "14"));
            t0.set(new ISOField(46, "200"));

            if (!string.IsNullOrEmpty(additionalData))
            {
                List<PrintItemResult> printItemResult;
                if (!Common.ConvertXmlToPrintResult(additionalData, out printItemResult))
                {
                    ev.addMessage("in CreateMCIBillPayment method - PcStarterPurchase additionalDataProblem." +
                             "Id: " + id +
                             " , additionalData: " + additionalData + ""
                           );
                    logListener.log(ev, "10000");
                }
                else
                {
                    var items0 = Common.CreatePrintMessage(printItemResult);
                    if (items0 != null)
                    {
                        t0.set(new ISOField(48, items0));
                    }
                }
            }
            t0.set(new ISOField(49, Common.SSPCurrency));

            var referenceData0 = CheckReferenceData(referenceData);
            if (referenceData0 != null)
            {
                t0.set(new ISOField(56, referenceData0));
            }
            t0.set(new ISOField(60, mciNumber));
            t0.set(new ISOField(61, ((int)mciBillType).ToString()));
            t0.setPackager(Pack);
            var y0 = ISOUtil.CalculateMAC(Common.SSPkey, t0.mac_pack());
            t0.set(new ISOBinaryField(64, y0));
            t0.setHeader(new byte[] { });


            return t0;
        }

        /// <summary>
        /// Request form of the MCI bill code: sends "300" in field 46, with no number or bill type.
        /// </summary>
        internal PcPosMsg CreateMCIBillRequest()
        {
            WaitForAckNak = false;
            DataReceived = false;
            var id = SSPPosResult != null ? SSPPosResult.Id.ToString() : "";

            var t0 = new PcPosMsg(Common.SSPMti);
            t0.set(new ISOField(3, Common.SSPMCIBill));
            t0.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            t0.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            t0.set(new ISOField(25, "14"));
            t0.set(new ISOField(46, "300"));
            t0.set(new ISOField(49, Common.SSPCurrency));

            t0.setPackager(Pack);
            var y0 = ISOUtil.CalculateMAC(Common.SSPkey, t0.mac_pack());
            t0.set(new ISOBinaryField(64, y0));
            t0.setHeader(new byte[] { });

            return t0;

        }

        /// <summary>
        /// NAK reply built with the given packager; it has no currency field and does not reset the
        /// flags.
        /// </summary>
        internal PcPosMsg CreateNakPcPosMsg(HypercomPackager pack, PcPosMsg posMsg)
        {
            var t0 = new PcPosMsg(Common.SSPMti);
            t0.set(new ISOField(3, Common.SSPNack));
            t0.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            t0.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            t0.set(new ISOField(25, "14"));
            // Echoes field 41 of the received message, left-padded with '0' to 8 characters; for
            // example, "1234" becomes "00001234". Longer values pass unchanged because PadLeft
            // never truncates, and a null message or one lacking field 41 gives a NAK without that
            // field.
            if (posMsg != null && posMsg.hasField(41))
            {
                t0.set(new ISOField(41, posMsg.getString(41).PadLeft(8, '0')));
            }
            t0.setPackager(pack);
            var y0 = ISOUtil.CalculateMAC(Common.SSPkey, t0.mac_pack());
            t0.set(new ISOBinaryField(64, y0));
            t0.setHeader(new byte[] { });
            return t0;
        }
        /// <summary>
        /// Payment-service request: sends Common.SSPStep1 in field 46 instead of a literal code.
        /// </summary>
        internal PcPosMsg CreatePaymentServiceRequest()
        {
            WaitForAckNak = false;
            DataReceived = false;
            var id = SSPPosResult != null ? SSPPosResult.Id.ToString() : "";


            var t0 = new PcPosMsg(Common.SSPMti);
            t0.set(new ISOField(3, Common.SSPPaymentService));
            t0.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            t0.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            t0.set(new ISOField(25, "14"));
            t0.set(new ISOField(46, Common.SSPStep1));
            t0.set(new ISOField(49, Common.SSPCurrency));
            t0.setPackager(Pack);
            var y0 = ISOUtil.CalculateMAC(Common.SSPkey, t0.mac_pack());
            t0.set(new ISOBinaryField(64, y0));
            t0.setHeader(new byte[] { });

            return t0;
        }
    }
}
