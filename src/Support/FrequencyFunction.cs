/*
 * Counts how many data values fall into each bin. Create reads the bin bounds from an array into a
 * list sorted by value, with each entry keeping its position among the numeric bins. The resulting
 * object then puts each data value into the smallest bound at or above it. Range and array
 * evaluations both return a one-column array with one row per bin, in the bins' original order,
 * plus a last row for values above every bound. Partial results cannot be merged: CombineValues
 * gives #N/A.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FlexCel.Core;

namespace Support

#pragma warning restore 1591
{
    /// <summary>
    /// Used by <see cref="FrequencyFunction"/>.
    /// </summary>
    internal struct IndexedValue : IComparable<IndexedValue>, IComparable
    {
        /// <summary>
        /// Position of the bin among the numeric bins in their original array order, used to put
        /// its count back in that order after sorting.
        /// </summary>
        public int Index;
        public double Value;
        public IndexedValue(int pos, double value)
        {
            this.Index = pos;
            this.Value = value;
        }

        #region IComparable<IndexedValue> Members

        /// <summary>
        /// Any object that is not an IndexedValue compares as greater than this one.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (!(obj is IndexedValue)) return -1;
            return this.CompareTo((IndexedValue)obj);
        }

        /// <summary>
        /// Only Value is compared, so sorting and BinarySearch order the bins by bound and ignore
        /// Index.
        /// </summary>
        public int CompareTo(IndexedValue other)
        {
            return this.Value.CompareTo(other.Value);
        }
        #endregion
    }

    /// <summary>
    /// Counts how many values fall into each bucket of a sorted list of bins.
    /// </summary>
    internal class FrequencyFunction : EvalStack
    {
        private List<IndexedValue> histogram;

        private FrequencyFunction(List<IndexedValue> histogram)
        {
            this.histogram = histogram;
        }

        /// <summary>
        /// Returns null when the bin array holds an error, so callers must check before using the
        /// result.
        /// </summary>
        public static FrequencyFunction Create(object[,] array)
        {
            List<IndexedValue> histogram = GetHistogram(array);
            if (histogram == null) return null;

            return new FrequencyFunction(histogram);
        }

        private static List<IndexedValue> GetHistogram(object[,] array)
        {
            int rows = array.GetLength(0);
            int cols = array.GetLength(1);
            List<IndexedValue> values = new List<IndexedValue>(rows * cols);
            for (int i = 0; i < rows; i++)
            {
                for (int j = 0; j < cols; j++)
                {
                    if (array[i, j] is TFlxFormulaErrorValue) return null;
                    if (array[i, j] is double)
                    {
                        // Taking values.Count before the Add gives each numeric bin a running
                        // index, so non-numeric elements leave no gap.
                        values.Add(new IndexedValue(values.Count, (double)array[i, j]));
                    }
                }
            }
            // With no numeric bins, a single bound of 0 is used, so the output has two rows:
            // values at or below 0 and values above 0.
            if (values.Count == 0) values.Add(new IndexedValue(0, 0));
            // BucketNumber's BinarySearch needs this ascending order.
            values.Sort();
            return values;
        }

        internal override object EvaluateRange(EvalContext context, int firstSheet, int lastSheet, int firstRow, int firstCol, int lastRow, int lastCol, EvalOptions options, CellInfo cellInfo)
        {
            // One bucket per bin, plus a final one for values above the largest bound.
            double[] buckets = new double[this.histogram.Count + 1];

            EvalStack.GetRange(ref firstSheet, ref lastSheet, ref firstRow, ref firstCol, ref lastRow, ref lastCol);

            for (int s = firstSheet; s <= lastSheet; s++)
            {
                int maxRow = context.Workbook.GetRowCount(s);
                for (int r = firstRow; r <= lastRow; r++)
                {
                    if (r > maxRow) break;
                    if (options.ignoreHidden && context.Workbook.GetRowHidden(s, r)) continue;
                    for (int i = context.Workbook.ColToIndex(s, r, lastCol); i > 0; i--)
                    {
                        int c = context.Workbook.ColFromIndex(s, r, i);
                        if (c > lastCol) continue;
                        if (c == 0) continue;
                        if (c < firstCol) break;

                        // The raw cell value is used without ConvertToAllowedObject, and only
                        // doubles are bucketed.
                        object arg = context.Workbook.EvaluateCell(s, r, c, options, cellInfo);
                        if (arg is TFlxFormulaErrorValue)
                        {
                            if (!options.collapseErrorRanges) return arg;
                            continue;
                        }

                        if (arg is double)
                        {
                            double d = (double)arg;
                            BucketNumber(buckets, d);
                        }
                    }
                }
            }
            return BucketsToDataCell(buckets);
        }

        private void BucketNumber(double[] buckets, double d)
        {
            // For example, bins read as [3, 1] sort to {1 (Index 1), 3 (Index 0)}. Here d = 2 is
            // not found, fi becomes 1, and buckets[0], the row for bin 3, grows; d = 5 gives fi =
            // 2, the last bucket.
            int fi = this.histogram.BinarySearch(new IndexedValue(0, d));
            if (fi < 0) fi = ~fi; //If not found returns the negation of the next element of the list.
            if (fi == this.histogram.Count)
                buckets[fi]++; //greater than all values.
            else
                buckets[this.histogram[fi].Index]++;
        }

        private static object[,] BucketsToDataCell(double[] buckets)
        {
            // Counts are stored as doubles, one per row of a single column.
            object[,] data = new object[buckets.Length, 1];
            for (int j = 0; j < buckets.Length; j++)
            {
                data[j, 0] = buckets[j];
            }
            return data;
        }

        internal override object CombineValues(object a, object b)
        {
            return TFlxFormulaErrorValue.ErrNA;
        }

        internal override object EvaluateArray(object[,] array)
        {
            double[] buckets = new double[this.histogram.Count + 1];
            for (int i = 0; i < array.GetLength(0); i++)
            {
                for (int j = 0; j < array.GetLength(1); j++)
                {
                    // Any error element in the data is returned at once; there are no options here
                    // to skip it.
                    if (array[i, j] is TFlxFormulaErrorValue) return array[i, j];
                    if (array[i, j] is double)
                    {
                        BucketNumber(buckets, (double)array[i, j]);
                    }
                }
            }
            return BucketsToDataCell(buckets);
        }
    }
}
