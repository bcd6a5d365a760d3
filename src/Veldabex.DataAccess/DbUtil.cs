/*
 * Turns .NET values into shapes that SQL Server procedures accept: one-column DataTables sent as
 * table valued parameters through either ADO.NET or Dapper, two-column tables for key/value pairs,
 * and LIKE patterns built from search text. Param and DapperParam share ConvertToDataTable and
 * ListTypeName, so both paths send the same column named "value". SplitSeachPattern splits a name
 * and runs each part through WildcardSearch.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

using Dapper;

namespace Veldabex.DataAccess
{
    /// <summary>
    /// Helpers for the parameters of stored procedures: table valued lists, LIKE patterns.
    /// </summary>
    [ComVisible(true)]
    public static class DbUtil
    {
        /// <summary>a list as table valued parameter (dbo.typeIntList, dbo.typeGuidList, dbo.typeStringList)</summary>
        public static SqlParameter Param<T>(string name, IEnumerable<T> values)
        {
            // A null list becomes an empty array, so the procedure receives an empty table rather
            // than a missing parameter.
            return new SqlParameter(name, SqlDbType.Structured)
            {
                TypeName = ListTypeName(typeof(T)),
                Value = ConvertToDataTable(values ?? new T[0], "value")
            };
        }

        /// <summary>a list as table valued parameter for Dapper</summary>
        public static SqlMapper.ICustomQueryParameter DapperParam<T>(IEnumerable<T> values)
        {
            return ConvertToDataTable(values ?? new T[0], "value").AsTableValuedParameter(ListTypeName(typeof(T)));
        }

        private static string ListTypeName(Type type)
        {
            if (type == typeof(Guid))
                return "dbo.typeGuidList";
            if (type == typeof(string))
                return "dbo.typeStringList";
            // Every type other than Guid and string falls through to the int list, long and
            // DateTime included.
            return "dbo.typeIntList";
        }

        /// <summary>
        /// one column table of the values; for values of a class the column holds the property propertyToReadFrom
        /// </summary>
        public static DataTable ConvertToDataTable<T>(IEnumerable<T> values, string propertyToReadFrom)
        {
            Type type = typeof(T);
            // Simple types fill the column with the value itself; for other types the named
            // property is read, and when T has no such property the column falls back to type T
            // and holds the objects themselves.
            PropertyInfo property = IsSimple(type) ? null : type.GetProperty(propertyToReadFrom);
            Type columnType = property != null ? property.PropertyType : type;
            DataTable table = new DataTable();
            // DataTable columns can't be typed Nullable<T>, so int? becomes an int column and
            // nulls are stored as DBNull.
            table.Columns.Add(propertyToReadFrom, Nullable.GetUnderlyingType(columnType) ?? columnType);
            if (values != null)
            {
                foreach (T value in values)
                {
                    table.Rows.Add(property != null ? property.GetValue(value) ?? DBNull.Value : (object)value ?? DBNull.Value);
                }
            }
            return table;
        }

        public static DataTable ConvertPairsToDataTable<TKey, TValue>(IEnumerable<KeyValuePair<TKey, TValue>> pairs, string keyName = "key", string valueName = "value")
        {
            DataTable table = new DataTable();
            table.Columns.Add(keyName, Nullable.GetUnderlyingType(typeof(TKey)) ?? typeof(TKey));
            table.Columns.Add(valueName, Nullable.GetUnderlyingType(typeof(TValue)) ?? typeof(TValue));
            if (pairs != null)
            {
                foreach (KeyValuePair<TKey, TValue> pair in pairs)
                {
                    table.Rows.Add(pair.Key, (object)pair.Value ?? DBNull.Value);
                }
            }
            return table;
        }

        private static bool IsSimple(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(Guid) || type == typeof(decimal) || type == typeof(DateTime);
        }

        public static T GetColumnValue<T>(DataRow row, string columnName, T defaultValue)
        {
            // A null row, an absent column and a DBNull cell all give defaultValue.
            if (row == null || !row.Table.Columns.Contains(columnName) || row[columnName] == DBNull.Value)
            {
                return defaultValue;
            }
            // The target type is unwrapped from Nullable because Convert.ChangeType can't convert
            // to it; a decimal cell read as int? is converted to int, and the cast then yields
            // int?.
            return (T)Convert.ChangeType(row[columnName], Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T));
        }

        /// <summary>
        /// search term for LIKE: '*' and '?' as wildcards, '[' '%' '_' escaped,
        /// with addLike a leading '%', with addLikeToEnd a trailing '%'; null for an empty term
        /// </summary>
        public static string WildcardSearch(string search, bool isColumnNvarchar = false, bool addLike = false, bool addLikeToEnd = false)
        {
            if (string.IsNullOrWhiteSpace(search))
            {
                return null;
            }
            // '[' is escaped first because the later replacements insert '['; '%' and '_' are
            // escaped before '*' and '?' are turned into them, so the new wildcards stay
            // unescaped: "a_b*" becomes "a[_]b%".
            string pattern = search.Trim().Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]").Replace('*', '%').Replace('?', '_');
            if (!isColumnNvarchar)
            {
                // characters a varchar column can't hold match any character
                pattern = new string(pattern.Select(c => c > 255 ? '_' : c).ToArray());
            }
            // A term that already starts with a wildcard is not given a second one: "*abc" becomes
            // "%abc" either way.
            if (addLike && !pattern.StartsWith("%"))
            {
                pattern = "%" + pattern;
            }
            if (addLikeToEnd && !pattern.EndsWith("%"))
            {
                pattern = pattern + "%";
            }
            return pattern;
        }

        /// <summary>
        /// splits a search text into two LIKE patterns ("first second" or "second, first"),
        /// e.g. for first and last name; Item2 is null for a single word
        /// </summary>
        public static Tuple<string, string> SplitSeachPattern(string search, bool isColumnNvarchar = false)
        {
            if (string.IsNullOrWhiteSpace(search))
            {
                return new Tuple<string, string>(null, null);
            }
            string text = search.Trim();
            string first = text, second = null;
            int comma = text.IndexOf(',');
            // A comma wins over a space and reverses the order: "Smith, John" gives first "John"
            // and second "Smith".
            if (comma >= 0)
            {
                first = text.Substring(comma + 1).Trim();
                second = text.Substring(0, comma).Trim();
            }
            else
            {
                // Only the first space splits, so "Anna Maria Lee" gives "Anna" and "Maria Lee".
                int space = text.IndexOf(' ');
                if (space >= 0)
                {
                    first = text.Substring(0, space).Trim();
                    second = text.Substring(space + 1).Trim();
                }
            }
            // Both parts get a leading and a trailing '%'; an empty or null part, as in "Smith,",
            // comes back as null from WildcardSearch.
            return new Tuple<string, string>(WildcardSearch(first, isColumnNvarchar, true, true), WildcardSearch(second, isColumnNvarchar, true, true));
        }
    }
}
