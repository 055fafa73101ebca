/*
 * Describes one settlement row and renders it as fixed-width text: a two-digit row type, a
 * four-digit index, the sale id with a two-digit length prefix, and a twelve-digit amount.
 */
using System;

namespace AlreLix.PCPOS.Sadad.Core
{
    public class SaleIdData
    {
        public RowType RowType { get; set; }

        public int Index { get; set; }
        public string SaleId { get; set; }

        public decimal Amount { get; set; }

        internal TLV SaleIdTlv { get; set; }
        /// <summary>
        /// سازنده ردیف سطر تسویه ها
        /// </summary>
        /// <param name="saleId">کد شماره تسویه - کاراکتر</param>
        /// <param name="amount">مبلغ - عدد</param>
        public SaleIdData(int index, string saleId,decimal amount,RowType rowType=RowType.Private)
        {
            this.RowType = rowType;
            Index = index;
            SaleIdTlv = new TLV(saleId,"D2");
            SaleId = saleId;
            Amount = amount;
        }

        /// <summary>
        /// Example: index 3, sale id "12345" and amount 1500.75 give the row-type digits followed
        /// by "0003", "0512345" and "000000001500". The cast to long drops the fraction.
        /// </summary>
        public override string ToString()
        {
            return $"{((int)RowType).ToString("D2")}{Index.ToString("D4")}{SaleIdTlv.Data}{((long)Amount).ToString("D12")}";
        }

        /// <summary>
        /// Differs from ToString only in taking the sale id from the TLV's ToBcdString.
        /// </summary>
        public string ToBcdString()
        {
            return $"{((int)RowType).ToString("D2")}{Index.ToString("D4")}{SaleIdTlv.ToBcdString()}{((long)Amount).ToString("D12")}";
        }
    }
}
