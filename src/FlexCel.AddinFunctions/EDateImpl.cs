using System;
using FlexCel.Core;

namespace FlexCel.AddinFunctions
{
    /// <summary>
    /// Implementation of the EDATE function: the date a number of months before or after a start date.
    /// </summary>
    public class EDateImpl : TUserDefinedFunction
    {
        /// <summary>
        /// Creates the function.
        /// </summary>
        public EDateImpl() : base("EDATE")
        {
        }

        /// <summary>
        /// Evaluates the function.
        /// </summary>
        public override object Evaluate(TUdfEventArgs arguments, object[] parameters)
        {
            TFlxFormulaErrorValue Err;
            if (!CheckParameters(parameters, 2, out Err)) return Err;

            DateTime StartDate;
            if (!TryGetDate(arguments.Xls, parameters[0], true, out StartDate, out Err)) return Err;

            double Months;
            if (!TryGetDouble(arguments.Xls, parameters[1], out Months, out Err)) return Err;

            // Truncation toward zero turns 1.9 into 1 and -1.9 into -1. AddMonths clamps the day,
            // so January 31 plus one month gives the last day of February.
            DateTime ResultDate = StartDate.AddMonths(Convert.ToInt32(Math.Truncate(Months)));
            double Result;
            // A date that has no serial number in the workbook's 1900 or 1904 date system gives
            // #VALUE.
            if (!FlxDateTime.TryToOADate(ResultDate, arguments.Xls.OptionsDates1904, out Result)) return TFlxFormulaErrorValue.ErrValue;
            return Result;
        }
    }
}
