using System;
using System.Text;
using Eltarel.Lib.Sadad.Core.Properties;

namespace AlreLix.PCPOS.Sadad.Core
{
    /// <summary>
    /// Result of a PC-POS exchange, also usable as event data. The constructor leaves string
    /// members as "" and numeric ones as 0 rather than null.
    /// </summary>
    public class PosResult : EventArgs
    {
        string _pan, _optionalField, _responseCode;
        public PosResult()
        {
            try
            {
                // Declared fields of every access level, including private backing fields such as
                // _pan, get "" for null and "0" for numeric types, converted back to the field
                // type.
                var fields = this.GetType().GetFields(System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                foreach (var fi in fields)
                {
                    var value = fi.GetValue(this) ?? "";
                    if (value.IsNumericType())
                        value = "0";
                    fi.SetValue(this, Convert.ChangeType(value, fi.FieldType));
                }
                var props = this.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.SetProperty);
                foreach (var pi in props)
                {
                    // Read-only members such as ResponseCodeMessage and PcPosStatus are skipped.
                    // Reading each writable property runs its getter, so the CardNo and
                    // OptionalField getters execute during construction.
                    if (pi.CanWrite)
                    {
                        var value = pi.GetValue(this, null) ?? "";
                        if (value.IsNumericType())
                            value = "0";
                        pi.SetValue(this, Convert.ChangeType(value, pi.PropertyType), null);
                    }
                }
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                throw;
            }
        }
        public string PacketType { get; set; }
        public string ResponseCode
        {
            get => _responseCode;
            set => _responseCode = value;
        }
        public string ResponseCodeMessage => Utility.GetResponseCodeMessage(ResponseCode);
        public string Amount { get; set; }
        public string CardNo
        {
            get
            {
                try
                {
                    // An unfilled device buffer starts with NUL, and that counts as no card.
                    if (string.IsNullOrEmpty(_pan) || _pan.StartsWith('\0'))
                    {
                        return string.Empty;
                    }
                    else
                    {
                        // Keeps the first 6 and last 4 characters: "1234567890123456" gives
                        // "123456******3456". A value shorter than 6 characters throws, and the
                        // exception is logged and rethrown.
                        return _pan.Substring(0, 6) + "******" + _pan.Substring(_pan.Length - 4, 4);
                    }
                }
                catch (Exception ex)
                {


                    Utility.LogPcPos(ex);
                    throw;


                }

            }
            set
            {
                _pan = value;
            }
        }
        public string ProcessingCode { get; set; }
        public string TransactionNo { get; set; }
        public string TransactionTime { get; set; }
        public string TransactionDate { get; set; }
        public string Rrn { get; set; }
        public string ApprovalCode { get; set; }
        public string TerminalId { get; set; }
        public string MerchantId { get; set; }
        public string OptionalField
        {
            get
            {
                // The description lookup applies only when PcPosStatusCode is 4, the value
                // Deserialize sets after parsing a device reply.
                if (PcPosStatus != Utility.ErrorMessage(4))
                    return string.Empty;
                var rm = ResEn.ResourceManager.GetResourceSet(System.Globalization.CultureInfo.CurrentCulture, true, true);
                var d = rm.GetString($"SwitchCode_{ResponseCode}");
                if (string.IsNullOrEmpty(d))
                    d = rm.GetString($"PosCode_{ResponseCode}");
                if (string.IsNullOrEmpty(d))
                {
                    // This retries with the code normalised as an integer, so "0051" becomes "51".
                    // It also rewrites ResponseCode itself.
                    if (int.TryParse(ResponseCode, out int value))
                    {
                        ResponseCode = value.ToString();
                    }
                    d = rm.GetString($"SwitchCode_{ResponseCode}");
                    if (string.IsNullOrEmpty(d))
                        d = rm.GetString($"PosCode_{ResponseCode}");
                }
                // Text received from the device wins over the resource description.
                if (!string.IsNullOrEmpty(_optionalField))
                {
                    return _optionalField;
                }
                if (!string.IsNullOrEmpty(d))
                    return d;
                return string.Empty;
            }
            set => _optionalField = value;
        }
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
        /// <summary>
        /// یک عدد ۶ رقمی، که توسط پی سی پوس ارجاع و تولید می گردد و برای ارجاع تراکنش از این شماره (تهی:شماره پی سی پوس) استفاده می گردد
        /// </summary>
        public string SaleId { get; set; }
    }
}
