/*
 * Both values are normalized with ConvertToAllowedObject under the chosen date system before any
 * ordering rule applies. The two shared instances cover the 1900 and 1904 date systems.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using FlexCel.Core;

namespace XlsRecords
{
    /// <summary>
    /// Compares two cell values. A null value is considered greater than any other value,
    /// and an error value is considered greater than any other non-null value.
    /// </summary>
    internal class ValueComparer : IComparer
    {
        private bool date1904;
        internal ValueComparer(bool date1904)
        {
            this.date1904 = date1904;
        }
        #region IComparer Members

        public int Compare(object x, object y)
        {
            x = TExcelTypes.ConvertToAllowedObject(x, date1904);
            y = TExcelTypes.ConvertToAllowedObject(y, date1904);
            
            if (x == null)
            {
                if (y == null) return 0;
                return 1;

            }
            else
            {
                if (y == null) return -1;
                if (x is TFlxFormulaErrorValue)
                {
                    if (y is TFlxFormulaErrorValue) 
                        return ((int)x).CompareTo((int)y);
                    else
                        return 1;
                }
                if (y is TFlxFormulaErrorValue) return -1;

                object r = Support.FormulaNode.CompareValues(x, y);
                // Any result from CompareValues that is not an int counts as equal (0).
                if (r is int) return (int)r;
                else return 0;
            }
        }

        internal static readonly ValueComparer DefaultComparer = new ValueComparer(false);
        internal static readonly ValueComparer Date1904Comparer = new ValueComparer(true);
        #endregion

    }
}
