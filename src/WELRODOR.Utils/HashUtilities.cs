/*
 * Hash helpers meant to agree with ValueEquality, so equal values hash alike. CombineHashCodes
 * mixes values in order, HashString treats null and "" the same, and HashEnumerableValues sums
 * element hashes so order does not matter. HashDictionaryValues combines each key with its value
 * and then sums those, independent of enumeration order.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace WELRODOR.Utils
{
    /// <summary>hash codes that fit ValueEquality (null and empty hash alike)</summary>
    [ComVisible(true)]
    public static class HashUtilities
    {
        public static int CombineHashCodes(params object[] values)
        {
            // Overflow wraps instead of throwing, which the multiply-and-add relies on.
            unchecked
            {
                // Trace: CombineHashCodes(null) gives 17*31+0 = 527. Swapping two values generally
                // changes the result, because each step multiplies by 31.
                int hash = 17;
                foreach (object value in values)
                {
                    hash = hash * 31 + (value == null ? 0 : value.GetHashCode());
                }
                return hash;
            }
        }

        public static int HashString(string value)
        {
            // Null and empty both give 0, so they hash equal.
            return string.IsNullOrEmpty(value) ? 0 : value.GetHashCode();
        }

        /// <summary>independent of the order of the values, like ValueEquality.AreListsEqual without order</summary>
        public static int HashEnumerableValues(IEnumerable values)
        {
            unchecked
            {
                // Addition is commutative, so {a, b} and {b, a} give the same sum. A null
                // sequence, an empty one and one holding only nulls all give 0.
                int hash = 0;
                if (values != null)
                {
                    foreach (object value in values)
                    {
                        hash += value == null ? 0 : value.GetHashCode();
                    }
                }
                return hash;
            }
        }

        public static int HashDictionaryValues<TKey, TValue>(IDictionary<TKey, TValue> values)
        {
            // Each pair is first combined in key-then-value order, so swapping a key and its value
            // changes the hash, but the order of the pairs does not.
            return values == null ? 0 : HashEnumerableValues(values.Select(pair => CombineHashCodes(pair.Key, pair.Value)));
        }
    }
}
