using System;
using System.Collections.Generic;

namespace AlreLix.PCPOS.Sadad.Core
{
    /// <summary>
    /// PcPosStatus has no setter and is recomputed from PcPosStatusCode on every read.
    /// </summary>
    public class PosReportResult : EventArgs
    {
        /// <summary>
        /// Keeps the caller's list itself, not a copy, so Items is null when null is passed.
        /// </summary>
        public PosReportResult(List<PosReport> obj)
        {
            Items = obj;
        }
        public List<PosReport> Items { get; set; }

        /// <summary>
        ///  دستگاه با موفقیت سرویس را انجام داده در صورت ناموفق بودن کد خطا ابزارکارتخوان بانکی در محتوای فیلد خروجی
        /// </summary>
        public string PcPosStatus { get => Utility.ErrorMessage(PcPosStatusCode); }
        /// <summary>
        /// 0 => دستگاه با موفقیت سرویس را انجام داده در صورت ناموفق بودن کد خطا ابزارکارتخوان بانکی در محتوای فیلد خروجی
        /// </summary>
        public int PcPosStatusCode { get; set; }
        /// <summary>
        /// <para>فیلد اختیاری</para>
        /// <para>ارجاع یک فاکتور</para>
        /// <para>در صورت ارسال موفق و عدم موفقیت در دریافت کد برگشتی کاربرمی تواند با ارسال مجدد</para>
        /// <para>در صورت عدم موفقیت در دریافت کد برگشتی کاربر میتواند با ارسال مجدد</para>
        /// </summary>
        public string OrderId { get; set; }
    }

}
