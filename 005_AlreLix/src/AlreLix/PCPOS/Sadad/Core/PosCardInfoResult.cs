using System;

namespace AlreLix.PCPOS.Sadad.Core
{
    public class PosCardInfoResult : EventArgs
    {
        private string cardNo = string.Empty,
            pan = string.Empty;
        /// <summary>
        /// Resets every field and writable property through reflection. Null becomes an empty
        /// string, values accepted by IsNumericType become "0" before conversion to the member
        /// type, and PosResult members get a new instance. String members therefore start as ""
        /// rather than null.
        /// </summary>
        public PosCardInfoResult()
        {
            try
            {
                var fields = this.GetType().GetFields(System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                foreach (var fi in fields)
                {
                    var value = fi.GetValue(this) ?? "";
                    if (value.IsNumericType())
                        value = "0";
                    if (fi.FieldType == typeof(PosResult))
                        fi.SetValue(this, Activator.CreateInstance(fi.FieldType));
                    else
                        fi.SetValue(this, Convert.ChangeType(value, fi.FieldType));
                }
                var props = this.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.SetProperty);
                foreach (var pi in props)
                {
                    if (pi.CanWrite)
                    {
                        var value = pi.GetValue(this, null) ?? "";
                        if (value.IsNumericType())
                            value = "0";
                        if (pi.PropertyType == typeof(PosResult))
                            pi.SetValue(this, Activator.CreateInstance(pi.PropertyType), null);
                        else
                            pi.SetValue(this, Convert.ChangeType(value, pi.PropertyType), null);
                    }
                }
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                // Rethrows after logging, so a failed reset never yields a partly reset object.
                throw;
            }
        }
        public string CardInfo { get; set; }
        /// <summary>
        /// The hash is taken from the masked number, not the full one.
        /// </summary>
        public string CardInfoN16 => CardNo.ToN16Hash();

        public string TerminalId { get; set; }
        public string MerchantId { get; set; }

        /// <summary>
        /// Only values of 12 to 16 characters are kept, masked as first six, "**", last four:
        /// "1234567890123456" becomes "123456**3456". Any other length stores an empty string.
        /// </summary>
        public string CardNo
        {
            get => cardNo;
            set
            {
                if (value.Length >= 12 && value.Length <= 16)
                    this.cardNo = $"{value.Substring(0, 6)}**{value.Substring(value.Length - 4)}";
                else
                    this.cardNo = string.Empty;
            }
        }
        /// <summary>
        /// Pan is stored as given, without masking.
        /// </summary>
        public string Pan { get => pan; set => pan = value; }

        /// <summary>
        ///  دستگاه با موفقیت سرویس را انجام داده در صورت ناموفق بودن کد خطا ابزارکارتخوان بانکی در محتوای فیلد خروجی
        /// </summary>
        public string PcPosStatus { get => Utility.ErrorMessage(PcPosStatusCode); }
        /// <summary>
        /// 0 => دستگاه با موفقیت سرویس را انجام داده در صورت ناموفق بودن کد خطا ابزارکارتخوان بانکی در محتوای فیلد خروجی
        /// </summary>
        public int PcPosStatusCode { get; set; }
        public string ResponseCode { get; set; }
        /// <summary>
        /// The setter ignores its value; the text always follows ResponseCode.
        /// </summary>
        public string ResponseCodeMessage { get => Utility.GetResponseCodeMessage(ResponseCode); set { } }
        /// <summary>
        /// <para>فیلد اختیاری</para>
        /// <para>ارجاع یک فاکتور</para>
        /// <para>در صورت ارسال موفق و عدم موفقیت در دریافت کد برگشتی کاربرمی تواند با ارسال مجدد</para>
        /// <para>در صورت عدم موفقیت در دریافت کد برگشتی کاربر میتواند با ارسال مجدد</para>
        /// </summary>
        public string OrderId { get; set; }
    }
}
