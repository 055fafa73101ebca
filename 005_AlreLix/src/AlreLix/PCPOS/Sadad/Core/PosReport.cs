/*
 * Holds one transaction record from a card reader report and formats its raw values on read. The
 * setters store values unchanged, and the getters convert amounts, dates, times, card numbers,
 * reference numbers and transaction types. The constructor uses reflection to give every declared
 * field and writable property an initial empty string, or zero for numeric values.
 */
using System;

namespace AlreLix.PCPOS.Sadad.Core
{
    public class PosReport
    {
        /// <summary>
        /// Raw values as received; only the matching property getters reformat them.
        /// </summary>
        string _amount, _pan, _rrn, _transactionDate, _transactionTime, _transactionType;
        public PosReport()
        {
            try
            {
                // In the first pass, each field declared here turns null into "" and a numeric
                // value into "0", then converts it back to the field's type. The second pass reads
                // each writable property through its getter and writes the result back through its
                // setter. A new property must therefore have a type that Convert.ChangeType can
                // reach from "" or "0"; otherwise the constructor logs the error and rethrows it.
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
        public string TransactionType
        {
            get
            {
                // Null or empty is returned unchanged.
                if (string.IsNullOrEmpty(_transactionType))
                    return _transactionType;
                try
                {
                    // اول با نام عضو (member name) تلاش کن
                    var parsed = (TransactionType)Enum.Parse(typeof(TransactionType), _transactionType, true);
                    return Utility.GetEnumDescription(parsed) ?? _transactionType;
                }
                catch (Exception)
                {
                    string input = _transactionType;

                    try
                    {
                        // اگر نام عضو کار نکرده باشه، با توضیحات
                        var found = EnumHelpers.ParseByDescription<TransactionType>(input, out var parsedByDescription);
                        var description = Utility.GetEnumDescription(parsedByDescription);
                        return found ? description ?? _transactionType : "";
                    }
                    catch
                    {
                        return "";
                    }
                }
            }
            set
            {
                _transactionType = value;
            }
        }
        public string Amount
        {
            get
            {
                // long.Parse drops leading zeros, so "000125000" reads as "125000"; text that is
                // not a whole number throws.
                if (!string.IsNullOrEmpty(_amount))
                    return long.Parse(_amount).ToString();
                return string.Empty;
            }
            set
            {
                _amount = value;
            }
        }
        public string TransactionNo { get; set; }
        public string TransactionTime
        {
            get
            {
                if (string.IsNullOrEmpty(_transactionTime))
                    return string.Empty;
                // Values that already contain ':' pass through; six digits such as "093015" become
                // "09:30:15", and other shapes throw.
                if (_transactionTime.Contains(":"))
                    return _transactionTime;
                else
                    return DateTime.ParseExact(_transactionTime, "HHmmss", System.Globalization.CultureInfo.InvariantCulture).ToString("HH:mm:ss");
            }
            set
            {
                _transactionTime = value;
            }
        }
        public string TransactionDate
        {
            get
            {
                if (string.IsNullOrEmpty(_transactionDate))
                    return string.Empty;
                // Dates containing '/' are taken as already formatted. "yyyyMMdd" values go
                // through Utility.GetPersianPcDate, and a value that does not parse is logged and
                // returned raw.
                if (_transactionDate.Contains("/"))
                    return _transactionDate;
                else
                {
                    try
                    {
    return Utility.GetPersianPcDate(DateTime.ParseExact(_transactionDate, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture));
                    }
                    catch (Exception ex)
                    {

                       Logger.Error(ex);
                        return _transactionDate;
                    }
                }
            }
            set
            {
                _transactionDate = value;
            }
        }
        public string CardNo
        {
            get
            {
                try
                {
                    // A value starting with a NUL character is treated as no card.
                    if (string.IsNullOrEmpty(_pan) || _pan.StartsWith('\0'))
                    {
                        return string.Empty;
                    }
                    else
                    {
                        // Keeps the first six and last four digits, so "6037991234567890" becomes
                        // "603799******7890"; a value shorter than six characters throws, and the
                        // error is logged and rethrown.
                        return _pan.Substring(0, 6) + "******" + _pan.Substring(_pan.Length - 4, 4);
                    }
                }
                catch (Exception ex)
                {


                    Utility.LogPcPos(ex);
                    throw;


                }

            }
            // Stores the full number and masks it only on read; the separate Pan property is not
            // linked to this value.
            set
            {
                _pan = value;
            }
        }
        public string OrderId { get; set; }
        public string Rrn
        {
            get
            {
                if (string.IsNullOrEmpty(_rrn))
                    return string.Empty;
                // An all-zero reference such as "000000000000" is reported as "0", any other value
                // keeps its leading zeros, and text that is not a whole number throws.
                if (long.Parse(_rrn) != 0)
                    return _rrn;

                else
                    return "0";
            }
            set
            {
                _rrn = value;
            }
        }
        public string ResponseCode { get; set; }
        public string ResponseCodeMessage => Utility.GetResponseCodeMessage(ResponseCode);
        public string Pan { get; set; }
        public string TerminalId { get; set; }
        public string MerchantId { get; set; }
        public string TransactionStatus { get; set; }
    }
}
