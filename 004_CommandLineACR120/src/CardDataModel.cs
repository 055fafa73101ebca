/*
 * A mutable holder for data read from a card. The constructor sets empty strings, an empty barcode
 * list, zero records, DateTime.MinValue and an UNKNOWN application type, so no property starts out
 * null.
 */
using System;
using System.Collections.Generic;
using Cognitive.Dixi.Common;

namespace Dallerel
{
    public class CardDataModel
    {
        public CardDataModel()
        {
            this.StoreName = "";
            this.ApplicationType = Enums.DualiApplication.UNKNOWN;
            this.CustomerCode = "";
            this.LastAddRecordTime = DateTime.MinValue;
            this.NumberOfRecords = 0;
            // EmployeeId starts as "0", not as an empty string.
            this.EmployeeId = "0";
            this.Barcodes = new List<string>();
            this.ErrorMessage = "";

        }



        public Enums.DualiApplication ApplicationType { get; set; }
        public List<string> Barcodes { get; set; }
        public string CustomerCode { get; set; }
        public string EmployeeId { get; set; }
        public string ErrorMessage { get; set; }
        public DateTime LastAddRecordTime { get; set; }
        public int NumberOfRecords { get; set; }
        public string StoreName { get; set; }
    }
}
