using System;

namespace Aggregators
{
    /// <summary>
    /// Year, month and day of a date, used for 30/360 calculations.
    /// </summary>
    internal struct DateParts
    {
        internal int Year;
        internal int Month;
        internal int Day;

        internal DateParts(int aYear, int aMonth, int aDay)
        {
            Year = aYear;
            Month = aMonth;
            Day = aDay;
        }

        /// <summary>
        /// Drops any time of day, so only the calendar date counts.
        /// </summary>
        public static implicit operator DateParts(DateTime aDate)
        {
            return new DateParts(aDate.Year, aDate.Month, aDate.Day);
        }

        /// <summary>
        /// Days between Start and this date, counting 30 days per month and 360 per year.
        /// </summary>
        public double CountDays360(DateParts Start)
        {
            // No end-of-month adjustment is applied here: from Jan 31 to Mar 1 gives 2*30 + (1-31)
            // = 30.
            return (Year - Start.Year) * 360 + (Month - Start.Month) * 30 + (Day - Start.Day);
        }
    }
}
