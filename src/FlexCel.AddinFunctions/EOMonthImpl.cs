using System;
using System.Data.SqlClient;
using System.Web;
using FlexCel.Core;


namespace FlexCel.AddinFunctions
{
	/// <summary>
	/// Returns the serial number of the last day of the month a given number of months before/after a date.
	/// </summary>
	public class EOMonthImpl: TUserDefinedFunction
	{
		public EOMonthImpl(): base("EOMONTH")
		{
		}

		override public object Evaluate(TUdfEventArgs arguments, Object[] parameters)
		{
			TFlxFormulaErrorValue err;
			if (!CheckParameters(parameters, 2, out err)) return err;

			DateTime date;
			if (!TryGetDate(arguments.Xls, parameters[0], true, out date, out err)) return err;

			double months;
			if (!TryGetDouble(arguments.Xls, parameters[1], out months, out err)) return err;
			// Truncated toward zero, so -1.7 months becomes -1.
			months = Math.Truncate(months);

			DateTime dt = date.AddMonths((int)months);
			// Moving to month end after shifting means AddMonths' day clamping has no effect on
			// the result.
			dt = BaseBondsImpl.LastDayOfMonth(dt);

			double ret;
			// An unrepresentable serial date gives #NUM here.
			if (!FlxDateTime.TryToOADate(dt, arguments.Xls.OptionsDates1904, out ret)) return TFlxFormulaErrorValue.ErrNum;
			return ret;
		}
	}

}
