/*
 * Lets any object, such as a value read from a database row, call the CommonHelper readers as
 * extension methods (value.GetInt()); each method passes the value and any default straight to
 * CommonHelper.
 */
using System;
using System.Runtime.InteropServices;

namespace WELRODOR.Utils
{
    /// <summary>reads database values (DBNull, strings, boxed values) the way CommonHelper does</summary>
    [ComVisible(true)]
    public static class ObjectExtensions
    {
        public static int GetInt(this object value, int defaultValue = 0) => CommonHelper.GetInt(value, defaultValue);

        public static Guid GetGuid(this object value) => CommonHelper.GetGuid(value);

        public static Guid GetGuid(this object value, Guid defaultValue) => CommonHelper.GetGuid(value, defaultValue);

        public static Guid? GetGuidNullable(this object value) => CommonHelper.GetGuidNullable(value);

        public static DateTime? GetDate(this object value) => CommonHelper.GetDate(value);
    }
}
