/*
 * Computes the week number of a date from its serial value, with an optional return type that
 * selects the weekday a week starts on. GetWeekOfYear maps that type to a start day and a calendar
 * week rule, and the Gregorian calendar counts the week.
 */
using System;
using System.Data.SqlClient;
using System.Web;
using FlexCel.Core;


namespace FlexCel.AddinFunctions
{
	/// <summary>
	/// Returns the week number of a date
	/// </summary>
	public class WeekNumImpl: TUserDefinedFunction
	{
		public WeekNumImpl() : base("WEEKNUM")
		{
		}

		override public object Evaluate(TUdfEventArgs arguments, Object[] parameters)
		{
			TFlxFormulaErrorValue err;
			if (!CheckParameters(parameters, -1, out err)) return err;
			if (parameters.Length < 1 || parameters.Length > 2) return TFlxFormulaErrorValue.ErrValue;

			DateTime serialDate;
			if (!TryGetDate(arguments.Xls, parameters[0], true, out serialDate, out err)) return err;

			double returnType = 1;
			if (parameters.Length > 1 && !TryGetDouble(arguments.Xls, parameters[1], out returnType, out err)) return err;
			// Fractions are truncated, so 2.5 acts as 2. Types inside the range without a case,
			// such as 3 or 18, reach the switch default and give ErrNum.
			if (returnType <= 0 || returnType > 21 ) return TFlxFormulaErrorValue.ErrNum;

			return GetWeekOfYear(serialDate, (int)returnType);

		}

		private object GetWeekOfYear(DateTime serialDate, int returnType)
		{
			// Every type except 21 uses FirstDay, where week 1 is the possibly partial week
			// holding January 1.
			System.Globalization.CalendarWeekRule cwr = System.Globalization.CalendarWeekRule.FirstDay;
			DayOfWeek dof = DayOfWeek.Sunday;

			switch (returnType)
			{
				case 1:
					break;
				case 2:
				case 11:
					dof = DayOfWeek.Monday;
					break;
				case 12:
					dof = DayOfWeek.Tuesday;
					break;
				case 13:
					dof = DayOfWeek.Wednesday;
					break;
				case 14:
					dof = DayOfWeek.Thursday;
					break;
				case 15:
					dof = DayOfWeek.Friday;
					break;
				case 16:
					dof = DayOfWeek.Saturday;
					break;
				case 17:
					dof = DayOfWeek.Sunday;
					break;

				case 21:
					dof = DayOfWeek.Monday;
					cwr = System.Globalization.CalendarWeekRule.FirstFourDayWeek;
					// Moving Monday to Wednesday three days ahead keeps each date in its own
					// Monday-started week, on its Thursday to Saturday. With the four-day rule,
					// the week is then numbered by its Thursday, as in ISO 8601.
					if (serialDate.DayOfWeek >= DayOfWeek.Monday && serialDate.DayOfWeek <= DayOfWeek.Wednesday) serialDate = serialDate.AddDays(3);
					break;
				default:
					return TFlxFormulaErrorValue.ErrNum;
			}

			System.Globalization.Calendar calendar = new System.Globalization.GregorianCalendar();
			return calendar.GetWeekOfYear(serialDate, cwr, dof);
		}
	}
}
