/*
 * Collects holiday dates for the workday functions, sorting each into a set inside the start–end
 * range or a set outside it, and answers weekend and holiday questions during day counting. Start
 * and end are stored in ascending order, whatever order they arrive in. The weekend mask is
 * indexed by DayOfWeek, so index 0 is Sunday.
 */
using System.Collections.Generic;
using FlexCel.Core;


namespace Aggregators
{
    internal class WorkDaysAggregator : IUserDefinedFunctionAggregator
    {
        /// <summary>
        /// Holds only in-range dates that fall on a working day, so HolidayCount can be subtracted
        /// from a day count without counting a weekend twice.
        /// </summary>
        private Dictionary<System.DateTime, System.DateTime> holidays = new Dictionary<System.DateTime, System.DateTime>();
        private Dictionary<System.DateTime, System.DateTime> outOfRangeHolidays = new Dictionary<System.DateTime, System.DateTime>();

        private ExcelFile xls;
        private System.DateTime startDate;
        private System.DateTime endDate;
        internal bool[] WeekendMask;

        public WorkDaysAggregator(ExcelFile xls, System.DateTime start, System.DateTime end, bool[] weekend)
        {
            this.xls = xls;
            if (start <= end)
            {
                startDate = start;
                endDate = end;
            }
            else
            {
                startDate = end;
                endDate = start;
            }
            WeekendMask = weekend;
        }


        public bool Process(double value, out TFlxFormulaErrorValue err)
        {
            err = TFlxFormulaErrorValue.ErrNA;

            System.DateTime dt;
            // A negative or unconvertible serial stops with ErrNum; the workbook's 1904 date
            // setting decides the conversion.
            if (value < 0 || !FlxDateTime.TryFromOADate(System.Math.Floor(value), xls.OptionsDates1904, out dt))
            {
                err = TFlxFormulaErrorValue.ErrNum;
                return false;
            }
            if (dt < startDate || dt > endDate)
            {
                outOfRangeHolidays[dt] = dt;
                return true;
            }

            // Also skips a date that is already stored, so a repeated holiday never reaches Add.
            if (IsNonWorkingDay(dt)) return true;

            holidays.Add(dt, dt);
            return true;
        }

        public bool IsNonWorkingDay(System.DateTime d)
        {
            return IsWeekend(d) || holidays.ContainsKey(d);
        }

        public bool IsWeekend(System.DateTime d)
        {
            return WeekendMask[(int)d.DayOfWeek];
        }

        public bool IsOutOfRange(System.DateTime d)
        {
            return outOfRangeHolidays.ContainsKey(d);
        }

        public int HolidayCount()
        {
            return holidays.Count;
        }

    }
}
