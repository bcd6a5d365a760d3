/*
 * Compares values for equality with lenient rules: null and empty strings, lists or dictionaries
 * count as equal, and lists can be compared as multisets that ignore order.
 * ValueEqualityExtensions exposes some of these comparisons as extension methods, plus a string
 * hash taken from HashUtilities.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace WELRODOR.Utils
{
    /// <summary>value comparisons for the equality comparers of the view models (null and empty count as equal)</summary>
    [ComVisible(true)]
    public static class ValueEquality
    {
        public static bool AreStringsEqual(string x, string y)
        {
            // Null and "" are interchangeable, so AreStringsEqual(null, "") is true; any other
            // pair is compared ordinally, so "a" and "A" differ.
            if (string.IsNullOrEmpty(x) && string.IsNullOrEmpty(y))
            {
                return true;
            }
            return string.Equals(x, y, StringComparison.Ordinal);
        }

        /// <summary>
        /// Uses the static object.Equals: two nulls are equal, a single null is not, and otherwise
        /// x.Equals(y) decides.
        /// </summary>
        public static bool AreObjectsEqual(object x, object y) => Equals(x, y);

        public static bool AreNullableIntsEqual(int? x, int? y) => x == y;

        public static bool AreNullableGuidsEqual(Guid? x, Guid? y) => x == y;

        public static bool AreNullableDateTimesEqual(DateTime? x, DateTime? y) => x == y;

        public static bool AreNullableTimeSpansEqual(TimeSpan? x, TimeSpan? y) => x == y;

        /// <param name="orderMatters">false: the lists hold the same elements in any order</param>
        public static bool AreListsEqual<T>(IEnumerable<T> x, IEnumerable<T> y, bool orderMatters = false)
        {
            return AreListsEqual(x, y, EqualityComparer<T>.Default, orderMatters);
        }

        /// <param name="orderMatters">false: the lists hold the same elements in any order</param>
        public static bool AreListsEqual<T>(IEnumerable<T> x, IEnumerable<T> y, IEqualityComparer<T> comparer, bool orderMatters)
        {
            // ToList makes private copies, so a null list counts as empty and the RemoveAt below
            // never changes the caller's collections.
            List<T> first = x == null ? new List<T>() : x.ToList();
            List<T> second = y == null ? new List<T>() : y.ToList();
            if (first.Count != second.Count)
            {
                return false;
            }
            if (orderMatters)
            {
                return first.SequenceEqual(second, comparer);
            }
            // Each element of first uses up one matching element of second, so duplicates must
            // occur equally often. For [1,1,2] against [1,2,2], the first 1 removes the 1, the
            // second 1 finds no match, and the result is false. The search takes time quadratic in
            // the list length.
            foreach (T element in first)
            {
                int index = second.FindIndex(other => comparer.Equals(element, other));
                if (index < 0)
                {
                    return false;
                }
                second.RemoveAt(index);
            }
            return true;
        }

        public static bool AreDictionariesEqual<TKey, TValue>(IDictionary<TKey, TValue> x, IDictionary<TKey, TValue> y)
        {
            // A null dictionary counts as empty. With equal counts, finding every key of x in y
            // with an equal value proves the dictionaries equal, because y can hold no extra keys;
            // keys are looked up by y's own lookup.
            int countX = x == null ? 0 : x.Count, countY = y == null ? 0 : y.Count;
            if (countX != countY)
            {
                return false;
            }
            if (countX == 0)
            {
                return true;
            }
            foreach (KeyValuePair<TKey, TValue> pair in x)
            {
                TValue value;
                if (!y.TryGetValue(pair.Key, out value) || !EqualityComparer<TValue>.Default.Equals(pair.Value, value))
                {
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>the comparisons of ValueEquality as extension methods (x.AreStringsEqual(y))</summary>
    [ComVisible(true)]
    public static class ValueEqualityExtensions
    {
        public static bool AreStringsEqual(this string x, string y) => ValueEquality.AreStringsEqual(x, y);

        public static bool AreNullableGuidsEqual(this Guid? x, Guid? y) => ValueEquality.AreNullableGuidsEqual(x, y);

        public static bool AreNullableDateTimesEqual(this DateTime? x, DateTime? y) => ValueEquality.AreNullableDateTimesEqual(x, y);

        public static int HashString(this string value) => HashUtilities.HashString(value);
    }
}
