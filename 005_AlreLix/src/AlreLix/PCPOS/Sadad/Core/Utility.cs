/*
 * Static helpers for the Sadad PC-POS code: texts for status and switch codes, Persian calendar
 * dates, byte and BCD conversions, IP checks, a JSON web-service call, a card-number digest and
 * thread-pool invocation of delegates. No state is kept beyond the fixed status-text table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Eltarel.Lib.Sadad.Core.Properties;
using Newtonsoft.Json;

namespace AlreLix.PCPOS.Sadad.Core
{
    internal static class Utility
    {
        /// <summary>
        /// Indexed by PcPosStatusCode: 0 not connected, 1 timeout, 2 rejected, 3 cancelled, 4
        /// response received, 5 failure, 6 busy, 7 not performed; PcPosActivity.Analyse sets codes
        /// 1 to 4.
        /// </summary>
        private static readonly string[] StatusMessages =
        {
            "ارتباط با دستگاه پوز برقرار نشد",
            "پاسخی در زمان مقرر از دستگاه پوز دریافت نشد",
            "دستگاه پوز پیام را نپذیرفت",
            "عملیات لغو شد",
            "پاسخ دستگاه پوز دریافت شد",
            "خطا در انجام عملیات",
            "دستگاه پوز در حال انجام عملیات دیگری است",
            "دستگاه پوز عملیات را انجام نداد"
        };

        public static void LogPcPos(Exception exception)
        {
            Logger.Error(exception.Message, exception);
        }

        /// <summary>
        /// متن کد وضعیت عملیات (PcPosStatusCode)
        /// </summary>
        public static string ErrorMessage(int pcPosStatusCode)
        {
            // Codes outside 0 to 7 give an empty string rather than throwing.
            return pcPosStatusCode >= 0 && pcPosStatusCode < StatusMessages.Length ? StatusMessages[pcPosStatusCode] : string.Empty;
        }

        /// <summary>
        /// متن کد پاسخ سوییچ از منابع (SwitchCode_n)
        /// </summary>
        public static string GetResponseCodeMessage(string responseCode)
        {
            // Parsing drops leading zeros, so "05" looks up SwitchCode_5; a non-numeric code or a
            // missing resource gives an empty string.
            return int.TryParse(responseCode, out var code) ? ResEn.ResourceManager.GetString($"SwitchCode_{code}") ?? string.Empty : string.Empty;
        }

        public static string GetEnumDescription(Enum value)
        {
            // Values with no EnumDescription attribute, or combined flag values that match no
            // single field, fall back to ToString.
            var attribute = value.GetType().GetField(value.ToString())?.GetCustomAttribute<EnumDescription>();
            return attribute?.Text ?? value.ToString();
        }

        public static string GetPersianPcDate()
        {
            return GetPersianPcDate(DateTime.Now);
        }

        public static string GetPersianPcDate(DateTime date)
        {
            var calendar = new PersianCalendar();
            // Four-digit year and two-digit month and day, all in the Persian calendar; the
            // overload without an argument uses the local clock.
            return $"{calendar.GetYear(date):D4}/{calendar.GetMonth(date):D2}/{calendar.GetDayOfMonth(date):D2}";
        }

        public static string GetPersianPcTime()
        {
            return DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// تاریخ شمسی دستگاه: سال، ماه، روز، ساعت، دقیقه، ثانیه
        /// </summary>
        public static PosDateTime GetPersianPosDate(short[] dateTime)
        {
            // Expects at least six elements in the order year, month, day, hour, minute, second;
            // fewer throws IndexOutOfRangeException.
            return new PosDateTime($"{dateTime[0]:D4}/{dateTime[1]:D2}/{dateTime[2]:D2}", $"{dateTime[3]:D2}:{dateTime[4]:D2}:{dateTime[5]:D2}");
        }

        public static short[] ByteArrayToInt16Array(byte[] bytes)
        {
            // An odd trailing byte is dropped: 5 bytes give 2 shorts. Byte order follows the
            // machine's own, as BlockCopy copies raw memory.
            var result = new short[bytes.Length / 2];
            Buffer.BlockCopy(bytes, 0, result, 0, result.Length * 2);
            return result;
        }

        /// <summary>
        /// هر دو رقم در یک بایت؛ در طول فرد، صفر از چپ (padLeft) یا از راست افزوده می شود
        /// </summary>
        public static byte[] ConvertToBinaryCodedDecimal(bool padLeft, string digits)
        {
            if (digits.Length % 2 == 1)
            {
                // Example: "123" with padLeft becomes "0123", giving 0x01 0x23; without it, "1230"
                // gives 0x12 0x30.
                digits = padLeft ? "0" + digits : digits + "0";
            }

            var result = new byte[digits.Length / 2];
            for (var i = 0; i < result.Length; i++)
            {
                // The even-position digit goes in the high nibble; non-digit characters are masked
                // to four bits, not rejected.
                result[i] = (byte)(((digits[2 * i] - '0') & 0x0F) << 4 | ((digits[2 * i + 1] - '0') & 0x0F));
            }

            return result;
        }

        public static bool ValidateIpAddress(string ip)
        {
            // IPAddress.TryParse alone also accepts short forms such as "1" and IPv6, so the
            // four-part split limits this to dotted IPv4.
            return !string.IsNullOrWhiteSpace(ip) && ip.Split('.').Length == 4 && IPAddress.TryParse(ip, out _);
        }

        public static IEnumerable<PosDevice> Distinct(IEnumerable<PosDevice> devices)
        {
            return devices.Distinct();
        }

        public static T RequestPcPosWebService<T>(string url, string data) where T : new()
        {
            using (var client = new HttpClient())
            {
                var response = client.PostAsync(url, new StringContent(data, Encoding.ASCII, "application/json")).Result;
                // Posts the data as ASCII JSON and blocks for the reply; a "null" body gives a new
                // T instead of null.
                return JsonConvert.DeserializeObject<T>(response.Content.ReadAsStringAsync().Result) ?? new T();
            }
        }

        public static bool IsNumericType(this object value)
        {
            return value is byte || value is sbyte || value is short || value is ushort || value is int || value is uint
                || value is long || value is ulong || value is float || value is double || value is decimal;
        }

        /// <summary>
        /// چکیده شانزده رقمی شماره کارت
        /// </summary>
        public static string ToN16Hash(this string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            using (var sha = SHA256.Create())
            {
                // Eight hash bytes, each reduced to two decimal digits, make 16 digits; a byte
                // 0xC8 (200) gives "00".
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(value)).Take(8).Select(b => (b % 100).ToString("D2")));
            }
        }

        // Delegate.BeginInvoke is not supported on .NET (Core): the same call, run on the thread pool.
        internal static Task InvokeAsync<T>(this Action<T> action, T argument) => Task.Run(() => action(argument));

        /// <summary>
        /// Runs the handler on the thread pool and returns at once; exceptions surface only through
        /// the returned Task.
        /// </summary>
        internal static Task InvokeAsync<T>(this EventHandler<T> handler, object sender, T e) => Task.Run(() => handler(sender, e));
    }
}
