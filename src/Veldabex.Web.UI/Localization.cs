/*
 * Builds date and time format options for one language, looking up each format string through a
 * delegate supplied by the caller. Every property read calls the delegate again and returns a new
 * options object. The short and long variants differ only in the date key, and the date-only
 * variants leave TimeFormat empty.
 */
namespace Veldabex.Web.UI
{
    using System;
    using System.Runtime.InteropServices;

    [ComVisibleAttribute(true)]
    public class Localization
    {
        int _language_id;

        /// <summary>
        /// Called as (language id, resource key) and expected to return the format string; it is
        /// called once or twice on every property read.
        /// </summary>
        Func<int, string, string> _resourceString;

        bool _excludeTimeForSeparateDays;

        public const string DATE_FORMAT_KEY = "ShortDateFormatString";
        public const string TIME_FORMAT_KEY = "TimeOnlyString";
        public const string LONG_DATE_NO_WEEK_FORMAT_KEY = "LongDateNoWeekFormatString";


        /// <summary>
        /// The delegate is stored without a null check, so a null delegate fails only on the first
        /// property read, with a NullReferenceException.
        /// </summary>
        public Localization(int languageId, Func<int, string, string> resourceString)
        {
            _language_id = languageId;
            _resourceString = resourceString;
        }

        public WELRODOR.Utils.DateFormatting.DateRangeFormatOptions ShortDateTimeFormat
        {
            get
            {
                return new WELRODOR.Utils.DateFormatting.DateRangeFormatOptions()
                {
                    DateFormat = _resourceString(_language_id, DATE_FORMAT_KEY),
                    TimeFormat = _resourceString(_language_id, TIME_FORMAT_KEY)
                };
            }
        }

        public WELRODOR.Utils.DateFormatting.DateRangeFormatOptions ShortDateOnlyFormat
        {
            get
            {
                // TimeFormat is set to an empty string rather than null; this is what marks the
                // options as date-only.
                return new WELRODOR.Utils.DateFormatting.DateRangeFormatOptions()
                {
                    DateFormat = _resourceString(_language_id, DATE_FORMAT_KEY),
                    TimeFormat = string.Empty
                };
            }
        }

        public WELRODOR.Utils.DateFormatting.DateRangeFormatOptions LongDateTimeNoWeekFormat
        {
            get
            {
                return new WELRODOR.Utils.DateFormatting.DateRangeFormatOptions()
                {
                    DateFormat = _resourceString(_language_id, LONG_DATE_NO_WEEK_FORMAT_KEY),
                    TimeFormat = _resourceString(_language_id, TIME_FORMAT_KEY)
                };
            }
        }

        public WELRODOR.Utils.DateFormatting.DateRangeFormatOptions LongDateOnlyNoWeekFormat
        {
            get
            {
                return new WELRODOR.Utils.DateFormatting.DateRangeFormatOptions()
                {
                    DateFormat = _resourceString(_language_id, LONG_DATE_NO_WEEK_FORMAT_KEY),
                    TimeFormat = string.Empty
                };
            }
        }
    }
}
