using System;
using System.Data;
using System.Runtime.InteropServices;

namespace WELRODOR.Utils
{
    [ComVisible(true)]
    public static class DataRowExtensions
    {
        /// <returns>the value of the column; the default when the row has no such column or it is NULL</returns>
        public static T GetColumnValue<T>(this DataRow row, string columnName, T defaultValue = default(T))
        {
            if (row == null || !row.Table.Columns.Contains(columnName) || row.IsNull(columnName))
            {
                return defaultValue;
            }
            object value = row[columnName];
            Type type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            return value is T ? (T)value : (T)Convert.ChangeType(value, type);
        }
    }
}
