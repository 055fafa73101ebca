/*
 * Gives a date's Persian calendar year, month and day as "yyyy/MM/dd", zero-padded, with
 * invariant-culture formatting.
 */
using System;
using System.Globalization;

namespace AlreLix.Helpers
{
    public static class ConversionFunctions
    {
        public static string ConvertToPersianCalendar(DateTime georgianDate)
        {
            var calendar = new PersianCalendar();
            return string.Format(CultureInfo.InvariantCulture, "{0:0000}/{1:00}/{2:00}",
                calendar.GetYear(georgianDate), calendar.GetMonth(georgianDate), calendar.GetDayOfMonth(georgianDate));
        }
    }
}
