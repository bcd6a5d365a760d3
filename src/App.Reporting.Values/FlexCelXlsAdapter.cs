/*
 * Supplies the name-keyed containers a report run uses: case-insensitive dictionaries of parameter
 * values and texts, a context pairing texts with variables, and registries of data adapters and
 * database parameters that enumerate their names. The two registries handle a missing name
 * differently: the adapter registry returns null, while the parameter registry passes
 * ErrInvalidParameterName to FlxMessages.ThrowException. OffsetMap stands apart and keeps an
 * integer step function in a sorted list. Each key's value holds until the next key; Add raises a
 * range of positions by a width, and MaxValueBefore reads the largest step before a position.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Collections;
using FlexCel.Core;
using FlexCel.Report;
using FlexCel.Render;
using FlexCel.XlsAdapter;

namespace App.Reporting.Values
{
#pragma warning disable 1591

    /// <summary>
    /// Keys compare with the invariant culture ignoring case, so "Total" and "TOTAL" name one
    /// entry; the other dictionaries and collections here are built with the same comparer.
    /// </summary>
    internal sealed class ParameterValueDictionary : Dictionary<string, ParameterValue>
    {
        public ParameterValueDictionary()
            : base(StringComparer.InvariantCultureIgnoreCase)
        {
        }
    }

    internal class ParameterValue
    {
        internal string[] Names;
        internal object Value;

        public ParameterValue(string[] names, object value)
        {
            Names = names;
            Value = value;
        }
    }

    internal sealed class TextDictionary : Dictionary<string, string>
    {
        public TextDictionary()
            : base(StringComparer.InvariantCultureIgnoreCase)
        {
        }
    }

    internal class ReportContext
    {
        internal TextDictionary Strings;
        internal VariableDictionary Variables;

        internal ReportContext(TextDictionary strings, VariableDictionary variables)
        {
            Strings = strings;
            Variables = variables;
        }
    }

    internal class AdapterInfo
    {
        internal IDbDataAdapter Adapter;
        internal CultureInfo Culture;
        internal bool KeepOpen;

        internal AdapterInfo(IDbDataAdapter adapter, CultureInfo culture, bool keepOpen)
        {
            Adapter = adapter;
            Culture = culture;
            KeepOpen = keepOpen;
        }
    }

    internal class DataAdapterCollection : System.Collections.Generic.IEnumerable<string>
    {
        private Dictionary<string, AdapterInfo> adapters;
        internal DataAdapterCollection()
        {
            adapters = new Dictionary<string, AdapterInfo>(StringComparer.InvariantCultureIgnoreCase);
        }

        internal void Clear()
        {
            adapters.Clear();
        }

        internal void Add(string name, AdapterInfo adapter)
        {
            // Indexer assignment replaces an entry with the same name, compared without case,
            // instead of throwing as Dictionary.Add would.
            adapters[name] = adapter;
        }

        internal AdapterInfo this[string name]
        {
            get
            {
                // An unknown name yields null rather than an exception, so callers must test the
                // result.
                AdapterInfo adapter = null;

                if (adapters.TryGetValue(name, out adapter))
                    return adapter;

                return null;
            }
        }

        #region IEnumerable<string> Members

        IEnumerator<string> IEnumerable<string>.GetEnumerator()
        {
            return adapters.Keys.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return adapters.Keys.GetEnumerator();
        }

        #endregion
    }

    internal class DbParameterCollection : System.Collections.Generic.IEnumerable<string>
    {
        private Dictionary<string, IDbDataParameter> parameters;
        internal DbParameterCollection()
        {
            parameters = new Dictionary<string, IDbDataParameter>(StringComparer.InvariantCultureIgnoreCase);
        }

        internal void Clear()
        {
            parameters.Clear();
        }

        internal void Add(string name, IDbDataParameter parameter)
        {
            parameters[name] = parameter;
        }

        internal IDbDataParameter this[string name]
        {
            get
            {
                IDbDataParameter parameter = null;
                // A missing name is not quietly returned as null; it goes to
                // FlxMessages.ThrowException with ErrInvalidParameterName and the name.
                if (!parameters.TryGetValue(name, out parameter))
                    FlxMessages.ThrowException(FlxErr.ErrInvalidParameterName, name);

                return parameter;
            }
        }
        #region IEnumerable<string> Members

        public IEnumerator<string> GetEnumerator()
        {
            return parameters.Keys.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return parameters.Keys.GetEnumerator();
        }

        #endregion
    }

    /// <summary>
    /// Piecewise-constant map: a key k with value v means every position from k up to the next key
    /// has value v. The constructor seeds one step at initialSize with value 0.
    /// </summary>
    internal class OffsetMap
    {
        System.Collections.Generic.SortedList<int, int> colsSizes;

        public OffsetMap(int initialSize)
        {
            colsSizes = new System.Collections.Generic.SortedList<int, int>();
            colsSizes.Add(initialSize, 0);
        }

        /// <summary>
        /// Adds width to every position in first..last by splitting steps at both ends. Example
        /// from new OffsetMap(0) = {0:0}: Add(2,4,10) gives {0:0, 2:10, 5:0}; then Add(3,6,5)
        /// inserts 7 with 0 and 3 with 10 copied from key 2, adds 5 to keys 3 and 5, and gives
        /// {0:0, 2:10, 3:15, 5:5, 7:0}.
        /// </summary>
        public void Add(int first, int last, int width)
        {
            //长度为0，直接退出
            if (width == 0)
                return;

            //检查colsSizes.Keys是否包含last + 1，如果不存在，则添加到colsSizes.Keys
            int nextIndex;
            // The new step at last+1 inherits the value that applied there before, so the addition
            // below ends at last and later positions keep their old value.
            if (!colsSizes.ContainsKey(last + 1))
            {
                colsSizes.Add(last + 1, 0);
                nextIndex = colsSizes.IndexOfKey(last + 1);
                if (nextIndex > 0)
                    colsSizes[last + 1] = colsSizes.Values[nextIndex - 1];
            }

            //检查colsSizes.Keys是否包含first，如果不存在，则添加到colsSizes.Keys
            int existing = 0;
            bool found = colsSizes.TryGetValue(first, out existing);
            int firstIndex;
            if (!found)
            {
                colsSizes[first] = 0;
                firstIndex = colsSizes.IndexOfKey(first);
                // A new first likewise inherits the value of the step it splits. Index 0 means
                // there is no lower key, so the step starts at 0 before width is added; the check
                // for last+1 above follows the same rule.
                if (firstIndex > 0)
                    colsSizes[first] = colsSizes.Values[firstIndex - 1];
            }

            //values中的first位置，加上width值
            colsSizes[first] += width;

            //查找first在keys中的位置
            int start = colsSizes.IndexOfKey(first);

            //从first的下一个位置开始（确保不会尝试访问不存在的索引）
            for (int k = start + 1; k < colsSizes.Count; k++)
            {
                //如果下一个位置的X值超过last，计算结束
                if (colsSizes.Keys[k] > last)
                    break;
                //否则，Values中该X位置，都加上width值
                colsSizes[colsSizes.Keys[k]] += width;
            }
        }

        /// <summary>
        /// 返回首项及键小于col的各项中的最大值。
        /// </summary>
        /// <param name="col"></param>
        /// <returns></returns>
        public int MaxValueBefore(int col)
        {
            if (colsSizes.Count == 0) return 0;
            // The first entry's value counts whatever its key, even one at or above col; later
            // entries count only when their key is below col. On {0:0, 2:10, 3:15, 5:5}, col 3
            // gives 10 and col 4 gives 15.
            int maxSize = colsSizes.Values[0];
            for (int i = 1; i < colsSizes.Count; i++)
            {
                if (colsSizes.Values[i] > maxSize && colsSizes.Keys[i] < col)
                    maxSize = colsSizes.Values[i];
            }
            return maxSize;
        }

        /// <summary>
        /// Keys and Values hand out the sorted list's own views, ordered by key, so they reflect
        /// later Add calls.
        /// </summary>
        public System.Collections.Generic.IList<int> Keys
        {
            get
            {
                return colsSizes.Keys;
            }
        }
        public System.Collections.Generic.IList<int> Values
        {
            get
            {
                return colsSizes.Values;
            }
        }
        public int Count
        {
            get
            {
                return colsSizes.Count;
            }
        }
    }
}
