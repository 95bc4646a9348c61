/*
 * Reads clock times typed in 12-hour or 24-hour form and turns them into the time elapsed since
 * then, or into a uniform 12-hour display string.
 */
using System;
using System.Globalization;

namespace PokerWaitList
{
    public static class CallInTime
    {
        static readonly string[] Formats = { "h:mm tt", "hh:mm tt", "H:mm", "HH:mm" };

        public static bool TryParse(string text, out DateTime time)
        {
            // Null text is treated as empty, so it fails to parse instead of throwing.
            return DateTime.TryParseExact(
                (text ?? "").Trim(), Formats,
                CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out time);
        }

        public static TimeSpan Elapsed(string text, DateTime now)
        {
            DateTime called;
            if (!TryParse(text, out called))
                throw new FormatException("Enter a time such as 7:21 PM.");
            DateTime start = now.Date.Add(called.TimeOfDay);
            // A time later than now is taken as the previous day: at 1:00 AM, 11:30 PM gives
            // 1h30m.
            if (start > now) start = start.AddDays(-1);
            return now - start;
        }

        public static string Display(string text)
        {
            DateTime called;
            // Text that fails to parse is returned unchanged rather than rejected.
            if (!TryParse(text, out called)) return text;
            return called.ToString("h:mm tt", CultureInfo.InvariantCulture);
        }
    }
}
