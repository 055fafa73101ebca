/*
 * Carries the fields of one terminal operation's result as plain settable properties: amounts,
 * bill and payment IDs, card and charge details, per-operation flags, report data, the response
 * code and its text, and terminal identifiers. Construction stamps a fresh Id and the creation
 * time, and ToString renders the whole object as JSON.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace AlreLix.PCPOS.NewSaman.SSP1126.PcPos.Infrastructure
{
    public class PosResult
    {
        public string AffectiveAmount { get; set; }
        public string BillAmount { get; set; }
        public string BillId { get; set; }
        public string BillType { get; set; }
        public string CardNumberHash_Sha1 { get; set; }
        public string CardNumberHash_Sha2 { get; set; }
        public string CardNumberMask { get; set; }
        public string CardNumberPlain { get; set; }
        public string ChargeEmergencyNumber { get; set; }
        public string ChargePin { get; set; }
        public string ChargeSerial { get; set; }
        public DateTime CreatedDateTime { get; set; }
        public Guid Id { get; set; }
        public bool IsBalanceValidOperation { get; set; }
        public bool IsBillValidOperation { get; set; }
        public bool IsGetReportValidOperation { get; set; }
        public bool IsMCIBillValidOperation { get; set; }
        public bool IsPaymentServiceOperation { get; set; }
        public bool IsPinChargeValidOperation { get; set; }
        public bool IsPurchaseValidOperation { get; set; }
        public bool IsQROperation { get; set; }
        public bool IsTCIBillValidOperation { get; set; }
        public bool IsTopupChargeValidOperation { get; set; }
        public string PaidAmount { get; set; }
        public string PayId { get; set; }
        public string POS_Version { get; set; }
        public string PurchaseTypes { get; set; }
        /// <summary>
        /// Same type that Common.ConvertPurchaseTypes returns; that method gives null when its
        /// input fails to parse.
        /// </summary>
        public Dictionary<string, string> PurchaseTypesDictionary { get; set; }
        public List<string> ReportList { get; set; }
        public string ReportXml { get; set; }
        public string ReqAmount { get; set; }
        public string ResponseCode { get; set; }
        public string ResponseDescription { get; set; }
        public string RRN { get; set; }
        public string SerialId { get; set; }
        public string TerminalId { get; set; }
        public string TraceNumber { get; set; }
        public string TxnDate { get; set; }
        /// <summary>
        /// Each instance gets a new random Guid and the local time from DateTime.Now, not UTC.
        /// </summary>
        public PosResult()
        {
            this.Id = Guid.NewGuid();
            this.CreatedDateTime = DateTime.Now;
        }
        /// <summary>
        /// JavaScriptSerializer writes every public property, so a newly added property appears in
        /// this output automatically. CreatedDateTime comes out in the serializer's /Date(...)/
        /// form.
        /// </summary>
        public override string ToString()
        {
            return new JavaScriptSerializer().Serialize(this);
        }

    }
}
