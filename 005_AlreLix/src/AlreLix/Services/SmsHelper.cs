/*
 * Estimates how many SMS segments a text needs. If every character is in the fixed GSM 7-bit set
 * below, a single message holds 160 characters and each part of a longer message holds 153.
 * Otherwise the UCS-2 limits of 70 and 67 apply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;

namespace AlreLix.Services
{
    public static class SmsHelper
    {
        /// <summary>
        /// Lookup set for the 7-bit check. A character absent from it, such as a Persian letter or
        /// a bracket, moves the whole message to the UCS-2 limits.
        /// </summary>
        private static readonly HashSet<char> Gsm7BitChars = new HashSet<char>(
            string.Concat(
                "@",
                "£",
                "$",
                "¥",
                "è",
                "é",
                "ù",
                "ì",
                "ò",
                "Ç",
                "\n",
                "Ø",
                "ø",
                "\r",
                "Å",
                "å",
                "Δ",
                "_",
                "Φ",
                "Γ",
                "Λ",
                "Ω",
                "Π",
                "Ψ",
                "Σ",
                "Θ",
                "Ξ",
                " ",
                "!",
                "\"",
                "#",
                "¤",
                "%",
                "&",
                "'",
                "(",
                ")",
                "*",
                "+",
                ",",
                "-",
                ".",
                "/",
                "0",
                "1",
                "2",
                "3",
                "4",
                "5",
                "6",
                "7",
                "8",
                "9",
                ":",
                ";",
                "<",
                "=",
                ">",
                "?",
                "¡",
                "A",
                "B",
                "C",
                "D",
                "E",
                "F",
                "G",
                "H",
                "I",
                "J",
                "K",
                "L",
                "M",
                "N",
                "O",
                "P",
                "Q",
                "R",
                "S",
                "T",
                "U",
                "V",
                "W",
                "X",
                "Y",
                "Z",
                "Ä",
                "Ö",
                "Ñ",
                "Ü",
                "§",
                "¿",
                "a",
                "b",
                "c",
                "d",
                "e",
                "f",
                "g",
                "h",
                "i",
                "j",
                "k",
                "l",
                "m",
                "n",
                "o",
                "p",
                "q",
                "r",
                "s",
                "t",
                "u",
                "v",
                "w",
                "x",
                "y",
                "z",
                "ä",
                "ö",
                "ñ",
                "ü",
                "à").ToCharArray());

        /// <summary>
        /// محاسبه تعداد بخش‌های یک پیامک
        /// </summary>
        /// <param name="message">متن پیامک</param>
        /// <returns>تعداد بخش‌ها (Segment Count)</returns>
        public static int CalculateSegmentCount(string message)
        {
            // Null and empty text need no segment.
            if (string.IsNullOrEmpty(message)) return 0;

            // بررسی اینکه آیا کل پیام در کاراکترهای GSM-7 است یا خیر
            // اگر حتی یک کاراکتر فارسی باشد کل پیام انکد UCS-2 می‌شود
            bool isGsm = message.All(c => Gsm7BitChars.Contains(c));

            // The smaller multi-part limits leave room for the header that each part of a
            // concatenated message carries.
            int singleMsgLimit = isGsm ? 160 : 70;
            int multiMsgLimit = isGsm ? 153 : 67;

            // Length counts UTF-16 code units, so a character outside the Basic Multilingual Plane
            // counts as two.
            int length = message.Length;

            // The single-message limit applies only when the whole text fits in one message; past
            // that, every segment uses the smaller limit.
            int segmentLimit = length <= singleMsgLimit ? singleMsgLimit : multiMsgLimit;

            // For example, 160 GSM characters give 1, 161 give ceil(161/153) = 2 and 307 give 3;
            // 70 Persian characters give 1 and 71 give ceil(71/67) = 2.
            return (int)Math.Ceiling((double)length / segmentLimit);
        }
    }
}
