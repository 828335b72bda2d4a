/*
 * Converts between DateTime or TimeSpan values and 25-character fixed-width strings, in both
 * directions. ToDateTime reads fixed character positions, letting asterisk fields fall back to
 * DateTime.MinValue parts, and then moves the result from the string's minute offset to the local
 * zone's offset. ToDmtfDateTime writes the wall-clock fields as given and appends the local zone's
 * offset for that moment, so its output read back by ToDateTime gives the same wall time, cut to
 * whole microseconds. ToTimeSpan and ToDmtfTimeInterval do the same for intervals with a fixed
 * ":000" suffix. The class holds no state; every call reads TimeZoneInfo.Local afresh.
 */
using System;

namespace CytaTro.Server.DraroTec
{
    /// <summary>
    /// Converts fixed-width management strings. Dates use yyyymmddHHMMSS.ffffff plus a sign and
    /// three-digit minute offset. Intervals use ddddddddHHMMSS.ffffff:000.
    /// </summary>
    public static class RoyalManagementDateTimeConverter
    {
        /// <summary>
        /// Date and interval strings both have exactly 25 characters.
        /// </summary>
        private const int dateTimeStringLength = 25;

        private const int MAX_MS = 999;

        /// <summary>
        /// Largest number an eight-digit day field can hold; ToDmtfTimeInterval compares
        /// timeSpan.Days against it.
        /// </summary>
        private const long MAX_DMTF_DAY_INTERVAL = 99999999;

        /// <summary>
        /// A field of asterisks keeps the component of DateTime.MinValue: year 1, month 1, day 1,
        /// zero time. Any parse failure surfaces as ArgumentOutOfRangeException.
        /// </summary>
        public static DateTime ToDateTime(string dmtfDateTime)
        {
            DateTime tmpDateTime = DateTime.MinValue;

            // Stays 0, so the constructor adds no milliseconds; the whole fraction comes from
            // ticks added afterwards.
            int milliSec = 0;
            int second = DateTime.MinValue.Second;
            int minute = DateTime.MinValue.Minute;
            int hour = DateTime.MinValue.Hour;
            int day = DateTime.MinValue.Day;
            int month = DateTime.MinValue.Month;
            int year = DateTime.MinValue.Year;

            var dmtf = dmtfDateTime;
            var dateTimeResult = DateTime.MinValue;

            // The length is checked before any Substring call, so positions 0 to 24 can be read
            // safely below.
            if (dmtf == null)
            {
                throw new ArgumentOutOfRangeException(nameof(dmtfDateTime));
            }
            else if (dmtf.Length == 0)
            {
                throw new ArgumentOutOfRangeException(nameof(dmtfDateTime));
            }
            else if (dmtf.Length != dateTimeStringLength)
            {
                throw new ArgumentOutOfRangeException(nameof(dmtfDateTime));
            }

            // A freshly constructed NumberFormatInfo does not depend on any culture, so parsing
            // gives the same result whatever the thread's culture.
            IFormatProvider formatProvider = new System.Globalization.NumberFormatInfo();

            long ticks = 0;
            try
            {
                string str = string.Empty;
                // Layout: year 0-3, month 4-5, day 6-7, hour 8-9, minute 10-11, second 12-13,
                // separator 14, microseconds 15-20, sign 21, offset minutes 22-24.
                str = dmtf.Substring(0, 4);
                if ("****" != str)
                {
                    year = int.Parse(str, formatProvider);
                }

                str = dmtf.Substring(4, 2);
                if ("**" != str)
                {
                    month = int.Parse(str, formatProvider);
                }

                str = dmtf.Substring(6, 2);
                if ("**" != str)
                {
                    day = int.Parse(str, formatProvider);
                }

                str = dmtf.Substring(8, 2);
                if ("**" != str)
                {
                    hour = int.Parse(str, formatProvider);
                }

                str = dmtf.Substring(10, 2);
                if ("**" != str)
                {
                    minute = int.Parse(str, formatProvider);
                }

                str = dmtf.Substring(12, 2);
                if ("**" != str)
                {
                    second = int.Parse(str, formatProvider);
                }

                // Position 14 is never read, so any character is accepted there.
                str = dmtf.Substring(15, 6);
                if ("******" != str)
                {
                    // The six-digit microsecond field times 10 gives ticks, e.g. "123456" gives
                    // 1,234,560 ticks, which is 0.123456 s.
                    ticks = long.Parse(str, formatProvider) * 10;
                }

                // int.Parse accepts a leading minus sign, so a two-character field such as "-5"
                // parses to -5 and is rejected here.
                if ((year < 0) || (month < 0) || (day < 0) || (hour < 0) || (minute < 0) || (second < 0) || (ticks < 0))
                {
                    throw new ArgumentOutOfRangeException(nameof(dmtfDateTime));
                }
            }
            catch
            {
                // This catch-all also catches the exception thrown just above and rethrows a new
                // one, so every format error reaches callers as ArgumentOutOfRangeException.
                throw new ArgumentOutOfRangeException(nameof(dmtfDateTime));
            }

            // Components are not range-checked before this call, so a value such as month 13
            // throws here.
            tmpDateTime = new DateTime(year, month, day, hour, minute, second, milliSec);
            dateTimeResult = tmpDateTime.AddTicks(ticks);
            // The result is shifted by the local offset minus the string's offset, making it local
            // wall time. Example: string +060 with a local offset of +120 gives UtcDiff -60, so 60
            // minutes are added. The local offset is taken at the unshifted time.
            var localTZ = TimeZoneInfo.Local;
            var localOffset = localTZ.GetUtcOffset(dateTimeResult);
            // Whole minutes, to match the string's field; for example, a +05:30 zone gives 330.
            var localOffsetMinutes = localOffset.Ticks / TimeSpan.TicksPerMinute;

            var utcOffset = 0;
            // Only the three digits are tested for asterisks; if they are "***", no shift is
            // applied and the parsed wall time is returned as it stands.
            var sign = dmtf.Substring(22, 3);
            long UtcDiff = 0;
            if ("***" != sign)
            {
                // Characters 21 to 24 hold a signed minute offset, e.g. "-300" is -300 minutes.
                sign = dmtf.Substring(21, 4);
                try
                {
                    utcOffset = int.Parse(sign, formatProvider);
                }
                catch
                {
                    throw new ArgumentOutOfRangeException();
                }

                // Example: string "-300" with a local offset of +60 gives UtcDiff -360, so 360
                // minutes are added; 12:00 at UTC-5 becomes 18:00 at UTC+1.
                UtcDiff = utcOffset - localOffsetMinutes;
                // A shift beyond DateTime's range throws ArgumentOutOfRangeException from
                // AddMinutes, outside any try block.
                dateTimeResult = dateTimeResult.AddMinutes(UtcDiff * -1);
            }

            return dateTimeResult;
        }

        public static string ToDmtfDateTime(DateTime dateTime)
        {
            string utcOffsetText = string.Empty;
            var localTZ = TimeZoneInfo.Local;

            // The offset is the one in force at dateTime, so a summer date gets the
            // daylight-saving offset.
            var ts = localTZ.GetUtcOffset(dateTime);
            var utcOffset = ts.Ticks / TimeSpan.TicksPerMinute;

            IFormatProvider formatProvider = new System.Globalization.NumberFormatInfo();
            // The sign is followed by three digits; for example, +60 minutes gives "+060" and -330
            // gives "-330".
            utcOffsetText = (utcOffset < 0 ? "-" : "+") + Math.Abs(utcOffset).ToString("000", formatProvider);
            string tmpDateTimeStr = dateTime.Year.ToString("0000", formatProvider);
            tmpDateTimeStr += dateTime.Month.ToString("00", formatProvider);
            tmpDateTimeStr += dateTime.Day.ToString("00", formatProvider);
            tmpDateTimeStr += dateTime.Hour.ToString("00", formatProvider);
            tmpDateTimeStr += dateTime.Minute.ToString("00", formatProvider);
            tmpDateTimeStr += dateTime.Second.ToString("00", formatProvider);
            tmpDateTimeStr += ".";

            // dtmp is dateTime with its fraction dropped; only its Ticks are used, to isolate the
            // sub-second part.
            var dtmp = new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, dateTime.Hour, dateTime.Minute, dateTime.Second, 0);

            // Sub-second ticks times 1000 divided by 10,000 gives microseconds, e.g. 1,234,567
            // ticks gives 123456 and the seventh digit is truncated.
            var microseconds = ((dateTime.Ticks - dtmp.Ticks) * 1000) / TimeSpan.TicksPerMillisecond;
            var tickString = microseconds.ToString(formatProvider);

            if (tickString.Length > 6)
            {
                tickString = tickString.Substring(0, 6);
            }

            // PadLeft restores leading zeros; 5,000 ticks give 500 microseconds and so "000500".
            tmpDateTimeStr += tickString.PadLeft(6, '0');
            // 14 digits, the dot, 6 fraction digits and 4 offset characters give the 25 characters
            // that ToDateTime requires.
            tmpDateTimeStr += utcOffsetText;
            return tmpDateTimeStr;
        }

        /// <summary>
        /// Requires the ":000" suffix and parses days from eight digits. The other fields are not
        /// range-checked individually. The TimeSpan constructor carries overflow, so minutes 75
        /// become 1 h 15 min.
        /// </summary>
        public static TimeSpan ToTimeSpan(string timeInterval)
        {
            int days = 0;
            int hours = 0;
            int minutes = 0;
            int seconds = 0;
            long ticks = 0L;
            IFormatProvider formatProvider = new System.Globalization.NumberFormatInfo();
            var timestamp = timeInterval;
            TimeSpan timespanResult = TimeSpan.MinValue;

            // As in ToDateTime, null, empty and wrong-length input all throw before any Substring
            // call.
            if (timestamp == null)
            {
                throw new ArgumentOutOfRangeException(nameof(timeInterval));
            }
            else if (timestamp.Length == 0)
            {
                throw new ArgumentOutOfRangeException(nameof(timeInterval));
            }
            else if (timestamp.Length != dateTimeStringLength)
            {
                throw new ArgumentOutOfRangeException(nameof(timeInterval));
            }
            else if (timestamp.Substring(21, 4) != ":000")
            {
                throw new ArgumentOutOfRangeException(nameof(timeInterval));
            }

            try
            {
                string str = string.Empty;
                str = timestamp.Substring(0, 8);
                // No asterisk fields are allowed here; "********" fails int.Parse and surfaces as
                // ArgumentOutOfRangeException.
                days = int.Parse(str, formatProvider);
                str = timestamp.Substring(8, 2);
                hours = int.Parse(str, formatProvider);
                str = timestamp.Substring(10, 2);
                minutes = int.Parse(str, formatProvider);
                str = timestamp.Substring(12, 2);
                seconds = int.Parse(str, formatProvider);
                str = timestamp.Substring(15, 6);
                // Microseconds times 10 give ticks; for example, "500000" gives 5,000,000 ticks,
                // which is 0.5 s.
                ticks = long.Parse(str, formatProvider) * 10;
            }
            catch
            {
                throw new ArgumentOutOfRangeException(nameof(timeInterval));
            }

            // This check sits outside the try block, so its exception is thrown directly rather
            // than wrapped.
            if ((days < 0) || (hours < 0) || (minutes < 0) || (seconds < 0) || (ticks < 0))
            {
                throw new ArgumentOutOfRangeException(nameof(timeInterval));
            }

            // Eight digits allow up to 99,999,999 days, far beyond TimeSpan's range of about 10.6
            // million days, so large day counts throw ArgumentOutOfRangeException here.
            timespanResult = new TimeSpan(days, hours, minutes, seconds, 0);
            // The fraction is added separately because this constructor takes only whole
            // milliseconds.
            var tickSpan = new TimeSpan(ticks);
            timespanResult += tickSpan;
            return timespanResult;
        }

        public static string ToDmtfTimeInterval(TimeSpan timeSpan)
        {
            string dmtfInterval;

            IFormatProvider formatProvider = new System.Globalization.NumberFormatInfo();

            // Days are formatted before the range check; if the check throws, this text is
            // discarded.
            dmtfInterval = timeSpan.Days.ToString("00000000", formatProvider);

            // Negative spans are rejected.
            if ((timeSpan.Days > MAX_DMTF_DAY_INTERVAL || (timeSpan < TimeSpan.Zero)))
            {
                throw new ArgumentOutOfRangeException();
            }

            // Hours, Minutes and Seconds are components limited to 0-23 and 0-59, so each fits two
            // digits.
            dmtfInterval += timeSpan.Hours.ToString("00", formatProvider);
            dmtfInterval += timeSpan.Minutes.ToString("00", formatProvider);
            dmtfInterval += timeSpan.Seconds.ToString("00", formatProvider);
            dmtfInterval += ".";

            // Only the sub-second remainder feeds the fraction. Example: 1 day 2 h 3 min 4.5 s
            // gives 5,000,000 ticks, which becomes "500000". The full string is
            // "00000001020304.500000:000", 25 characters.
            var tmpTimeSpan = new TimeSpan(timeSpan.Days, timeSpan.Hours, timeSpan.Minutes, timeSpan.Seconds, 0);

            // For a non-negative span the remainder is below 10,000,000 ticks, so the result is at
            // most 999,999.
            var microseconds = ((timeSpan.Ticks - tmpTimeSpan.Ticks) * 1000) / TimeSpan.TicksPerMillisecond;

            string tickString = microseconds.ToString(formatProvider);

            if (tickString.Length > 6)
            {
                tickString = tickString.Substring(0, 6);
            }

            dmtfInterval += tickString.PadLeft(6, '0');
            // This is the suffix that ToTimeSpan demands, so the output parses back to the same
            // span, cut to whole microseconds.
            dmtfInterval += ":000";

            return dmtfInterval;
        }
    }
}
