using System;
using FlexCel.Core;
using FlexCel.AddinFunctions;

namespace Aggregators
{
    /// <summary>
    /// Reads the day count basis parameter used by financial functions.
    /// </summary>
    internal static class DayCountHelper
    {
        /// <summary>
        /// Returns null if the basis is valid, or the error to return from the function otherwise.
        /// When the parameter is missing, the basis is US (NASD) 30/360.
        /// </summary>
        internal static object ParseDayCountBasis(ExcelFile Xls, object[] Parameters, int Index, out TDayCountBasis Basis)
        {
            // The out value must be set before the early error returns below.
            Basis = TDayCountBasis.UsPsa30_360;
            double Value = 0;
            if (Parameters.Length > Index)
            {
                TFlxFormulaErrorValue Err;
                if (!TUserDefinedFunction.TryGetDouble(Xls, Parameters[Index], out Value, out Err)) return Err;
                // Flooring happens before the range check, so 4.7 becomes 4, but -0.5 becomes -1
                // and is rejected.
                Value = Math.Floor(Value);
            }

            // A missing parameter leaves Value at 0, which passes this check.
            if (Value < 0 || Value > 4) return TFlxFormulaErrorValue.ErrNum;

            Basis = (TDayCountBasis)(int)Value;
            return null;
        }
    }
}
