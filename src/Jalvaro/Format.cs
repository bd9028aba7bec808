/*
 * Turns counts and durations into short readable strings. Byte sizes step by 1024 and speeds by
 * 1000, each with a unit letter to which the speed helpers add "B" or "b". Numbers use the
 * caller's NumberFormatInfo or a default with zero decimals, and AsTimeSpan writes English words
 * for the largest nonzero unit and at most one smaller unit.
 */
using System;
using System.Globalization;
using System.Text;

namespace Jalvaro
{
    public class Format
    {
        private class ByteSize
        {
            public const long Kilo = 1024L;
            public const long Mega = 1048576L;
            public const long Giga = 1073741824L;
            public const long Tera = 1099511627776L;
            public const long Peta = 1125899906842624L;
        }

        private class MetricSize
        {
            public const long Kilo = 1000L;
            public const long Mega = 1000000L;
            public const long Giga = 1000000000L;
            public const long Tera = 1000000000000L;
            public const long Peta = 1000000000000000L;
        }

        /// <summary>
        /// NumberDecimalDigits is what the bare "{0:F}" in AsBytes picks up; the other settings
        /// keep invariant defaults such as "." as decimal separator.
        /// </summary>
        private static NumberFormatInfo m_OneDigitInfo = new NumberFormatInfo() { NumberDecimalDigits = 1 };
        private static NumberFormatInfo m_DefaultFormatInfo = new NumberFormatInfo() { NumberDecimalDigits = 0 };

        public static string AsBitSpeed(long bytes, NumberFormatInfo info = null)
        {
            // bytes * 8 must fit in a long, so bytes must stay below long.MaxValue / 8.
            if (info == null && bytes > ByteSize.Giga)
            {
                info = m_OneDigitInfo;
            }

            // Example: 125000 bytes is 1000000 bits, which is not below Mega, so AsSpeed gives
            // "1.0 M" and the result is "1.0 Mb".
            return string.Format("{0}b", AsSpeed(bytes * 8L, info));
        }

        public static string AsByteSpeed(long bytes, NumberFormatInfo info = null)
        {
            // Example: 1610612736 bytes exceeds Giga, gets one decimal, and AsBytes gives "1.5 G",
            // returned as "1.5 GB".
            if (info == null && bytes > ByteSize.Giga)
            {
                info = m_OneDigitInfo;
            }

            return string.Format("{0}B", AsBytes(bytes, info));
        }

        public static string AsSpeed(long bitsOrBytes, NumberFormatInfo info = null)
        {
            if (info == null)
            {
                info = m_DefaultFormatInfo;
            }

            string str;

            // Values below 1000, negatives included, are printed unscaled.
            if (bitsOrBytes < MetricSize.Kilo)
            {
                str = string.Format(info, "{0} ", bitsOrBytes, CultureInfo.CurrentCulture);
            }
            else if (bitsOrBytes < MetricSize.Mega)
            {
                // Integer division truncates, so 1999 becomes "1 K"; the higher branches fix 1, 2
                // or 3 decimals, e.g. 2500000 gives "2.5 M".
                str = string.Format(info, "{0} K", bitsOrBytes / MetricSize.Kilo, CultureInfo.CurrentCulture);
            }
            else if (bitsOrBytes < MetricSize.Giga)
            {
                str = string.Format(info, "{0:F1} M", bitsOrBytes / (double)MetricSize.Mega, CultureInfo.CurrentCulture);
            }
            else if (bitsOrBytes < MetricSize.Tera)
            {
                str = string.Format(info, "{0:F2} G", bitsOrBytes / (double)MetricSize.Giga, CultureInfo.CurrentCulture);
            }
            else
            {
                str = string.Format(info, "{0:F3} T", bitsOrBytes / (double)MetricSize.Tera, CultureInfo.CurrentCulture);
            }

            return str;
        }

        public static string AsBytes(long bytes, NumberFormatInfo info = null)
        {
            if (info == null)
            {
                info = m_DefaultFormatInfo;
            }

            string str;

            if (bytes < ByteSize.Kilo)
            {
                str = string.Format(info, "{0} ", bytes, CultureInfo.CurrentCulture);
            }
            else if (bytes < ByteSize.Mega)
            {
                // Truncating integer division: 1536 bytes shows as "1 K".
                str = string.Format(info, "{0} K", bytes / ByteSize.Kilo, CultureInfo.CurrentCulture);
            }
            else if (bytes < ByteSize.Giga)
            {
                // Bare "F" takes its decimals from info, so 1835008 bytes (1.75 MiB) shows as "2
                // M" with the default info.
                str = string.Format(info, "{0:F} M", bytes / (double)ByteSize.Mega, CultureInfo.CurrentCulture);
            }
            else if (bytes < ByteSize.Tera)
            {
                str = string.Format(info, "{0:F} G", bytes / (double)ByteSize.Giga, CultureInfo.CurrentCulture);
            }
            else if (bytes < ByteSize.Peta)
            {
                str = string.Format(info, "{0:F} T", bytes / (double)ByteSize.Tera, CultureInfo.CurrentCulture);
            }
            else
            {
                str = string.Format(info, "{0:F} P", bytes / (double)ByteSize.Peta, CultureInfo.CurrentCulture);
            }

            return str;
        }

        private static void AppendHours(ref StringBuilder sb, int value)
        {
            // Zero writes nothing, which is why the callers add the separating space only after
            // checking the value is positive.
            if (value > 0)
            {
                sb.AppendFormat("{0} {1}", value, (value == 1 ? "hour" : "hours"));
            }
        }

        private static void AppendMinutes(ref StringBuilder sb, int value)
        {
            if (value > 0)
            {
                sb.AppendFormat("{0} {1}", value, (value == 1 ? "minute" : "minutes"));
            }
        }

        private static void AppendSeconds(ref StringBuilder sb, int value)
        {
            if (value > 0)
            {
                sb.AppendFormat("{0} {1}", value, (value == 1 ? "second" : "seconds"));
            }
        }

        public static string AsTimeSpan(TimeSpan span)
        {
            if (span == TimeSpan.MaxValue || span == TimeSpan.Zero)
            {
                return string.Empty;
            }

            StringBuilder sb = new StringBuilder();

            // From 24 total hours on, only days and hours are shown: 1 day 2 hours 30 minutes
            // gives "1 day 2 hours".
            if ((int)span.TotalHours >= 24)
            {
                sb.AppendFormat("{0} {1}", span.Days, (span.Days == 1 ? "day" : "days"));

                if (span.Hours > 0)
                {
                    sb.Append(" ");
                    AppendHours(ref sb, span.Hours);
                }
            }
            else if ((int)span.TotalHours > 0)
            {
                // TotalHours is truncated, so 90 minutes (1.5 hours) takes this branch and gives
                // "1 hour 30 minutes".
                AppendHours(ref sb, span.Hours);

                if (span.Minutes > 0)
                {
                    sb.Append(" ");
                    AppendMinutes(ref sb, span.Minutes);
                }
            }
            else if (span.Minutes > 0)
            {
                AppendMinutes(ref sb, span.Minutes);

                if (span.Seconds > 0)
                {
                    sb.Append(" ");
                    AppendSeconds(ref sb, span.Seconds);
                }
            }
            else if (span.Seconds > 0)
            {
                AppendSeconds(ref sb, span.Seconds);
            }
            else
            {
                // Reached for spans under one second and for every negative span, which then shows
                // only its millisecond part: -500 ms gives "-500 milliseconds".
                sb.AppendFormat("{0} {1}", span.Milliseconds, (span.Milliseconds == 1 ? "millisecond" : "milliseconds"));
            }

            return sb.ToString();
        }
    }
}
