/*
 * Checks an SMS request and then refuses it. Recipients must be non-null, the text must be
 * non-blank, at least one trimmed non-blank number must be present, and the text must fit in
 * MaxSegments segments. Once all checks pass, an InvalidOperationException is still thrown, so
 * SendMessage never returns an SmsSendResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using AlreLix.Models;

namespace AlreLix.Services
{
    internal static class SmsSender
    {
        private const string LogTag = "SmsSender";
        /// <summary>
        /// With the limits in SmsHelper, three segments allow up to 459 GSM characters (3 × 153) or
        /// 201 other characters (3 × 67).
        /// </summary>
        public const int MaxSegments = 3;

        internal sealed class SmsSendResult
        {
            public SmsSendResult(int recipientCount, int segmentCount)
            {
                RecipientCount = recipientCount;
                SegmentCount = segmentCount;
            }

            public int RecipientCount { get; }

            public int SegmentCount { get; }
        }

        public static SmsSendResult SendMessage(IEnumerable<string> recipients, string message)
        {
            if (recipients == null)
            {
                throw new ArgumentNullException(nameof(recipients));
            }

            if (string.IsNullOrWhiteSpace(message))
            {
                throw new InvalidOperationException("متن پیامک نمی‌تواند خالی باشد.");
            }

            // Blank entries are ignored and duplicates after trimming count once; only whether any
            // number remains is checked.
            if (recipients.Select(r => r?.Trim()).Where(r => !string.IsNullOrWhiteSpace(r)).Distinct(StringComparer.Ordinal).Count() == 0)
            {
                throw new InvalidOperationException("حداقل یک شماره گیرنده معتبر لازم است.");
            }

            var segmentCount = SmsHelper.CalculateSegmentCount(message);
            if (segmentCount > MaxSegments)
            {
                throw new InvalidOperationException($"طول پیامک نمی‌تواند بیش از {MaxSegments} بخش باشد.");
            }

            throw new InvalidOperationException("امکان دسترسی به سرویس پیامک وجود ندارد.");
        }
    }
}
