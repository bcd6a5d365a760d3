/*
 * Formats a start and an optional end value as a single date, a range within one day or a range
 * over several days. The text follows DateRangeFormatOptions, whose defaults give "dd.MM.yyyy
 * HH:mm". The DataRow overload reads the named columns and uses the default options. The object
 * overload converts the values and chooses the case, and FormatDate writes each endpoint.
 */
using System;
using System.Data;
using System.Runtime.InteropServices;

namespace WELRODOR.Utils.DateFormatting
{
    /// <summary>how DateRangeFormatter writes dates and times (empty TimeFormat: dates only)</summary>
    [ComVisible(true)]
    public class DateRangeFormatOptions
    {
        public string DateFormat { get; set; } = "dd.MM.yyyy";
        public string TimeFormat { get; set; } = "HH:mm";
        public string DateTimeSeparator { get; set; } = " ";
        public string RangeSeparator { get; set; } = " - ";
    }

    /// <summary>
    /// writes a date or a range of dates: "01.02.2024 10:00", "01.02.2024 10:00 - 12:00" on one day,
    /// "01.02.2024 10:00 - 03.02.2024 12:00" over several days
    /// </summary>
    [ComVisible(true)]
    public static class DateRangeFormatter
    {
        public static string FormatDateRange(DataRow row, string startField, string endField = null)
        {
            // A null endField passes null as the end, which gives a single date.
            return FormatDateRange(row[startField], endField == null ? null : row[endField], null);
        }

        /// <param name="start">DateTime, DateTime? or a database value</param>
        /// <param name="end">DateTime, DateTime? or a database value, null for a single date</param>
        public static string FormatDateRange(object start, object end, DateRangeFormatOptions options)
        {
            // A boxed DateTime? that has a value boxes as DateTime and takes the direct cast.
            // Other values, such as database values, go through CommonHelper.GetDate.
            DateTime? from = start is DateTime ? (DateTime)start : CommonHelper.GetDate(start);
            DateTime? to = end is DateTime ? (DateTime)end : CommonHelper.GetDate(end);
            options = options ?? new DateRangeFormatOptions();
            if (from == null)
            {
                return string.Empty;
            }
            string text = FormatDate(from.Value, options);
            // A start and end that are exactly equal collapse to the single date.
            if (to == null || to.Value == from.Value)
            {
                return text;
            }
            if (to.Value.Date == from.Value.Date)
            {
                // On the same day only the end time is appended: 01.02.2024 10:00 and 12:00 give
                // "01.02.2024 10:00 - 12:00". With an empty TimeFormat both ends would read alike,
                // so only the start is returned.
                return string.IsNullOrEmpty(options.TimeFormat) ? text : text + options.RangeSeparator + to.Value.ToString(options.TimeFormat);
            }
            return text + options.RangeSeparator + FormatDate(to.Value, options);
        }

        private static string FormatDate(DateTime date, DateRangeFormatOptions options)
        {
            // An empty DateFormat falls back to the culture's short date pattern "d".
            string text = date.ToString(string.IsNullOrEmpty(options.DateFormat) ? "d" : options.DateFormat);
            return string.IsNullOrEmpty(options.TimeFormat) ? text : text + options.DateTimeSeparator + date.ToString(options.TimeFormat);
        }
    }
}
