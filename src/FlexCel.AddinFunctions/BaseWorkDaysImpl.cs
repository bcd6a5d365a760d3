/*
 * Implements the workday functions and their .INTL forms, plus a few standalone finance and math
 * functions. NetWorkDaysImpl and WorkDayImpl read their dates and build a weekend mask, either the
 * default or one from TryParseWeekend. They load holidays into a WorkDaysAggregator and call
 * CountWorkDays. WorkDayImpl then steps past the range until the remaining days are used up.
 * NominalImpl, QuotientImpl and RandBetweenImpl each validate two numbers and apply a formula.
 */
using System;
using System.Data.SqlClient;
using System.Web;
using FlexCel.Core;


namespace FlexCel.AddinFunctions
{
	/// <summary>
	/// Calculates the number of working days difference between 2 dates.
	/// </summary>
	public abstract class BaseWorkDaysImpl: TUserDefinedFunction
	{
		internal bool IsIntl;
		/// <summary>
		/// With _intl both names get .INTL and the second also gets a _xlfn. prefix; otherwise both
		/// are the bare name.
		/// </summary>
		protected BaseWorkDaysImpl(bool _intl, string name): base(_intl ? name + ".INTL" : name, _intl ? "_xlfn." + name + ".INTL" : name)
		{
			IsIntl = _intl;
		}

		/// <summary>
		/// Fills the weekend mask from a seven-character 0/1 string or from a code number. A string
		/// edits the given array in place, while a number replaces it through ref.
		/// </summary>
		internal static bool TryParseWeekend(ExcelFile Workbook, object parameter, ref bool[] weekend, out TFlxFormulaErrorValue err)
		{
			err = TFlxFormulaErrorValue.ErrValue;

			object val = GetSingleParameter(Workbook, parameter);
			string weekendString = val as string;
			if (weekendString != null)
			{
				if (weekendString.Length != 7) return false;
				for (int i = 0; i < 7; i++)
				{
					// Character i maps to DayOfWeek (i + 1) % 7, so the string starts on Monday:
					// "0000011" marks Saturday (6) and Sunday (0).
					if (weekendString[i] == '0') weekend[(i + 1) % 7] = false;
					else if (weekendString[i] == '1') weekend[(i + 1) % 7] = true;
					else return false;
				}
				return true;
			}
			if (val is double)
			{
				weekend = ParseWeekendNumber((double)val);
				if (weekend == null)
				{
					err = TFlxFormulaErrorValue.ErrNum;
					return false;
				}
				return true;
			}

			// An omitted parameter keeps the mask passed in. Any other value that is neither
			// string nor number fails: with ErrNum when it resolved to null, otherwise with
			// ErrValue.
			if (parameter == null) return true;
			if (val == null) err = TFlxFormulaErrorValue.ErrNum;
			return false;
		}

		private static bool[] ParseWeekendNumber(double weekend)
		{
			// The cast truncates, so 11.9 acts as 11. Each array is indexed by DayOfWeek, and an
			// unknown code gives null, which the caller turns into ErrNum.
			switch ((int)weekend)
			{
				case 1:
					return new bool[7] {true, false, false, false, false, false, true};
				case 2:
					return new bool[7] {true, true, false, false, false, false, false};
				case 3:
					return new bool[7] {false, true, true, false, false, false, false};
				case 4:
					return new bool[7] {false, false, true, true, false, false, false};
				case 5:
					return new bool[7] {false, false, false, true, true, false, false};
				case 6:
					return new bool[7] {false, false, false, false, true, true, false};
				case 7:
					return new bool[7] {false, false, false, false, false, true, true};
				case 11:
					return new bool[7] {true, false, false, false, false, false, false};
				case 12:
					return new bool[7] {false, true, false, false, false, false, false};
				case 13:
					return new bool[7] {false, false, true, false, false, false, false};
				case 14:
					return new bool[7] {false, false, false, true, false, false, false};
				case 15:
					return new bool[7] {false, false, false, false, true, false, false};
				case 16:
					return new bool[7] {false, false, false, false, false, true, false};
				case 17:
					return new bool[7] {false, false, false, false, false, false, true};
				default:
					return null;
			}
		}

		/// <summary>
		/// Counts the days from firstDate to lastDate inclusive that are neither weekend nor stored
		/// holiday; the count is negative when the dates arrive in reverse order.
		/// </summary>
		internal static int CountWorkDays(DateTime firstDate, DateTime lastDate, Aggregators.WorkDaysAggregator accumulator)
		{
			// Required before the trimming loops below, which would never end if every day were a
			// weekend.
			if (IsAllWeekend(accumulator.WeekendMask)) return 0;

			int ret = 1;
			if (lastDate < firstDate)
			{
				ret = -1;
				DateTime tmpsw = lastDate;
				lastDate = firstDate;
				firstDate = tmpsw;
			}

			// Pulling both ends onto working days gives the weekday counts a range whose ends are
			// never weekend days; if the ends cross, the range held only weekend days.
			while(accumulator.IsWeekend(lastDate))
				lastDate = lastDate.AddDays(-1);

			while(accumulator.IsWeekend(firstDate))
				firstDate = firstDate.AddDays(1);

			if (lastDate < firstDate) return 0;

			int tmp = 0;
			for (int i = 0; i < 7; i++)
			{
				if (accumulator.WeekendMask[i])
					tmp += CountWeeks(firstDate, lastDate, accumulator, (DayOfWeek)i);
			}
			// Example, default weekend, Monday to the next week's Friday: 12 days with one
			// Saturday and one Sunday, so the result is 10 minus holidays.
			return ret * (((lastDate - firstDate).Days + 1) - tmp - accumulator.HolidayCount());
		}

		internal static bool IsAllWeekend(bool[] weekend)
		{
			for (int i = 0; i < weekend.Length; i++)
				if (!weekend[i]) return false;
			return true;
		}

		private static int CountWeeks(DateTime first, DateTime last, Aggregators.WorkDaysAggregator accumulator, DayOfWeek day)
		{
			// ld is the last given weekday on or before last, and fd is the first one on or after
			// first. Their gap is a multiple of 7; when no such day lies in the range, ld is 7
			// days before fd and the count is 0.
			DateTime ld = last.AddDays(-((7 + (int)last.DayOfWeek - (int)day) % 7));
			DateTime fd = first.AddDays((7 + (int)day - (int)first.DayOfWeek) % 7);
			return 1 + (ld - fd).Days / 7;
		}

		internal static bool[] DefaultWeekend()
		{
			var db = new bool[7];
			db[0] = true;
			db[6] = true;
			return db;
		}
	}

	/// <summary>
	/// Calculates the number of working days difference between 2 dates.
	/// </summary>
	public class NetWorkDaysImpl: BaseWorkDaysImpl
	{
		public NetWorkDaysImpl(bool _intl): base(_intl, "NETWORKDAYS")
		{
		}

		override public object Evaluate(TUdfEventArgs arguments, Object[] parameters)
		{
			TFlxFormulaErrorValue err;
			if (!CheckParameters(parameters, -1, out err)) return err;
			if (parameters.Length < 2 || parameters.Length > 4) return TFlxFormulaErrorValue.ErrNA;

			DateTime start;
			if (!TryGetDate(arguments.Xls, parameters[0], true, out start, out err)) return err;
			DateTime end;
			if (!TryGetDate(arguments.Xls, parameters[1], true, out end, out err)) return err;

			bool[] weekend = DefaultWeekend();
			// In the .INTL form a third parameter is the weekend, so holidays start one index
			// later.
			int holIndex = 2;
			if (IsIntl && parameters.Length > 2)
			{
				holIndex++;
				if (!TryParseWeekend(arguments.Xls, parameters[2], ref weekend, out err)) return err;
			}

			Aggregators.WorkDaysAggregator accumulator = new Aggregators.WorkDaysAggregator(arguments.Xls, start, end, weekend);
			if (!TryGetDoubleList(arguments.Xls, parameters, holIndex, -1, accumulator, out err)) return err;

			// The original start and end are passed, not the ordered pair kept by the aggregator,
			// so a reversed range gives a negative count.
			return CountWorkDays(start,  end, accumulator);
		}

	}

	/// <summary>
	/// Calculates a date given a number of workdays count.
	/// </summary>
	public class WorkDayImpl: BaseWorkDaysImpl
	{
		public WorkDayImpl(bool _intl): base(_intl, "WORKDAY")
		{
		}

		override public object Evaluate(TUdfEventArgs arguments, Object[] parameters)
		{
			TFlxFormulaErrorValue err;
			if (!CheckParameters(parameters, -1, out err)) return err;
			if (parameters.Length < 2 || parameters.Length > 4) return TFlxFormulaErrorValue.ErrNA;

			DateTime start;
			if (!TryGetDate(arguments.Xls, parameters[0], true, out start, out err)) return err;
			double ndays;
			if (!TryGetDouble(arguments.Xls, parameters[1], out ndays, out err)) return err;
			ndays = Math.Floor(ndays);

			bool[] weekend = DefaultWeekend();
			int holIndex = 2;
			if (IsIntl && parameters.Length > 2)
			{
				holIndex++;
				if (!TryParseWeekend(arguments.Xls, parameters[2], ref weekend, out err)) return err;
			}

			// Rejected here because the loop below could never find a working day.
			if (IsAllWeekend(weekend)) return TFlxFormulaErrorValue.ErrValue;
			if (ndays == 0) return start;

			// end first moves by calendar days, the working days inside that span are counted, and
			// the loop steps past end for the rest. Example, default weekend, start Monday, ndays
			// 5: end is Saturday and the count is 5. Removing the working start leaves 4, so one
			// day remains, and the loop passes Sunday to land on the next Monday.
			DateTime end = start.AddDays(ndays);
			Aggregators.WorkDaysAggregator accumulator = new Aggregators.WorkDaysAggregator(arguments.Xls, start, end, weekend);
			if (!TryGetDoubleList(arguments.Xls, parameters, holIndex, -1, accumulator, out err)) return err;

			// Abs is needed because the count is negative for a negative ndays. start is not one
			// of the days moved over, so it is removed when it was counted.
			int offset = Math.Abs(CountWorkDays(start, end, accumulator));
			if (!accumulator.IsNonWorkingDay(start)) offset--;
			int remainingOffset = (int)Math.Abs(ndays) - offset;
			int step = Math.Sign(ndays);
			while(remainingOffset > 0)
			{
				end = end.AddDays(step);
				if (!accumulator.IsWeekend(end))
				{
					// Holidays inside the range were already subtracted by the count; only those
					// beyond it, stored as out-of-range, are skipped here.
					if (!accumulator.IsOutOfRange(end))
						remainingOffset--;
				}
			}
			return end;
		}
	}

	/// <summary>
	/// Calculates the nominal annual interest rate.
	/// </summary>
	public class NominalImpl: TUserDefinedFunction
	{
		public NominalImpl(): base("NOMINAL")
		{
		}

		override public object Evaluate(TUdfEventArgs arguments, Object[] parameters)
		{
			TFlxFormulaErrorValue err;
			if (!CheckParameters(parameters, 2, out err)) return err;

			double rate;
			if (!TryGetDouble(arguments.Xls, parameters[0], out rate, out err)) return err;
			double periods = 0;
			if (!TryGetDouble(arguments.Xls, parameters[1], out periods, out err)) return err;
			periods = Math.Floor(periods);

			if (rate <= 0) return TFlxFormulaErrorValue.ErrNum;
			if (periods < 1) return TFlxFormulaErrorValue.ErrNum;

			// Example: rate 0.1025 with 2 periods gives (1.05 - 1) * 2 = 0.10.
			return (Math.Pow(1 + rate, 1 / periods) - 1) * periods;
		}
	}

	/// <summary>
	/// Returns the integer part of a division
	/// </summary>
	public class QuotientImpl: TUserDefinedFunction
	{
		public QuotientImpl(): base("QUOTIENT")
		{
		}

		override public object Evaluate(TUdfEventArgs arguments, Object[] parameters)
		{
			TFlxFormulaErrorValue err;
			if (!CheckParameters(parameters, 2, out err)) return err;

			double n1;
			if (!TryGetDouble(arguments.Xls, parameters[0], out n1, out err)) return err;
			double n2;
			if (!TryGetDouble(arguments.Xls, parameters[1], out n2, out err)) return err;

			if (n2 == 0) return TFlxFormulaErrorValue.ErrDiv0;

			// Truncate rounds toward zero, so -7 / 2 gives -3, not -4.
			return Math.Truncate(n1 / n2);
		}
	}

	/// <summary>
	/// Returns a random number between the numbers you specify
	/// </summary>
	public class RandBetweenImpl : TUserDefinedFunction
	{
		internal readonly Random RandomSource = new Random();
		public RandBetweenImpl() : base("RANDBETWEEN")
		{
		}

		override public object Evaluate(TUdfEventArgs arguments, Object[] parameters)
		{
			TFlxFormulaErrorValue err;
			if (!CheckParameters(parameters, 2, out err)) return err;

			double lowerl;
			if (!TryGetDouble(arguments.Xls, parameters[0], out lowerl, out err)) return err;
			lowerl = Math.Truncate(lowerl);

			double upperl;
			if (!TryGetDouble(arguments.Xls, parameters[1], out upperl, out err)) return err;
			upperl = Math.Truncate(upperl);
			if (upperl < lowerl) return TFlxFormulaErrorValue.ErrNum;

			// NextDouble is below 1, so the floor runs from 0 to upper - lower; bounds 1 and 3
			// give 1, 2 or 3.
			return lowerl + Math.Floor(RandomSource.NextDouble() * (upperl - lowerl + 1));
		}
	}
}
