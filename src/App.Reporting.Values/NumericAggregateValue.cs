/*
 * Computes a sum, average, maximum or minimum over the records of a data set, from one column or
 * from a value formula, optionally limited by a filter formula. CreateAggregate reads the
 * aggregate name and creates a full-data-set section for the named data set under the parent. It
 * compiles the formulas against that section. Evaluate first offers a plain, unfiltered column
 * aggregate to the cursor's TryAggregate. Otherwise it walks every record, skipping filtered-out
 * records and nulls, converting each remaining value to a number and folding it into the running
 * result.
 */
namespace App.Reporting.Values
{
    using System;
    using FlexCel.Core;
    using FlexCel.Report;
    using Support;

    /// <summary>
    /// Calculates the sum, average, maximum or minimum of a column over a data set.
    /// </summary>
    internal class NumericAggregateValue : AggregateBase
    {
        /// <summary>
        /// Chosen once from the tag's first argument and used by both the quick path and the record
        /// loop.
        /// </summary>
        private TAggregateType aggregateType;

        private NumericAggregateValue(string tagText, TOneCellValue parentValue, ReportSection section, int column, CompiledFormula valueFormula, CompiledFormula filterFormula, string filterText, TAggregateType aggregate, TValueType valueType)
            : base(tagText, parentValue, section, column, valueFormula, filterFormula, filterText, valueType)
        {
            aggregateType = aggregate;
        }

        internal static CellValueBase CreateAggregate(ExcelFile workbook, ReportContext context, int formatIndex, TOneCellValue parentValue, TRichString tag, TRichString parameters, ReportSection parent, FlexCelReport report)
        {
            TRichString[] parts = new TRichString[4];
            ReportTagParser.SplitToArray(tag, parameters, parts, true);
            // The first part names the aggregate. ParseAggregateType compares it
            // case-insensitively with the sum, average, maximum and minimum names and raises an
            // invalid aggregate error for anything else.
            TAggregateType aggregate = ParseAggregateType(ValueConverter.ToString(parts[0]));

            string dataSetName, columnName;
            TRichString remainder;
            DataSetCellValue.SplitDataSetTag(parts[1], out dataSetName, out columnName, out remainder, parts[2] != null);

            DataSetSource dataSource = report.GetDataSource(dataSetName, parts[1].ToString());
            ReportSection section = new ReportSection(dataSource.CreateCursor(parent, report.Relations, report.ExtraRelations), parent, new TXlsCellRange(1, 1, 1, 1), dataSetName, WindowOption.FullDataSet, false, dataSetName, false);
            // The new section is added to the parent's children, like the other full-data-set
            // sections created by these values.
            parent.GetChildren().Add(section);

            CompiledFormula valueFormula = null;
            if (parts[2] != null && parts[2].ToString().Trim().Length > 0)
            {
                valueFormula = new CompiledFormula(parts[2].ToString(), workbook, section, report, context);
            }

            CompiledFormula filterFormula = null;
            if (parts[3] != null && parts[3].ToString().Trim().Length > 0)
            {
                filterFormula = new CompiledFormula(parts[3].ToString(), workbook, section, report, context);
            }

            int column = -1;
            // Without a value formula the column is resolved by name once, here; with a value
            // formula it stays -1.
            if (valueFormula == null)
            {
                column = section.GetRecordSource().GetColumn(columnName);
            }

            return new NumericAggregateValue(tag.ToString(), parentValue, section, column, valueFormula, filterFormula, ValueConverter.ToString(parts[2]), aggregate, TValueType.Aggregate);
        }

        private static TAggregateType ParseAggregateType(string aggregateName)
        {
            if (string.Equals(aggregateName, ReportTag.StrAggSum, StringComparison.InvariantCultureIgnoreCase))
            {
                return TAggregateType.Sum;
            }
            if (string.Equals(aggregateName, ReportTag.StrAggAvg, StringComparison.InvariantCultureIgnoreCase))
            {
                return TAggregateType.Average;
            }
            if (string.Equals(aggregateName, ReportTag.StrAggMax, StringComparison.InvariantCultureIgnoreCase))
            {
                return TAggregateType.Max;
            }
            if (string.Equals(aggregateName, ReportTag.StrAggMin, StringComparison.InvariantCultureIgnoreCase))
            {
                return TAggregateType.Min;
            }

            FlxMessages.ThrowException(FlxErr.ErrInvalidAggregate, ValueConverter.ToString(aggregateName));
            return TAggregateType.Sum;
        }

        protected override void Evaluate(int row, int col, int rowOffset, int colOffset, EvaluationContext evaluation)
        {
            evaluation.FormatIndex = FormatIndex;
            DataTableCursor cursor = range.GetRecordSource();

            double? quickResult;
            // The quick path applies only to a plain column with no filter, and only when the
            // cursor reports that it can aggregate that column itself. A null quick result becomes
            // an empty value.
            if (valueExpression == null && criteria == null && cursor.TryAggregate(aggregateType, GetColumnOffset(evaluation), out quickResult))
            {
                if (!quickResult.HasValue)
                {
                    evaluation.Value = null;
                    return;
                }
                evaluation.Value = quickResult.Value;
                return;
            }

            double result = 0d;
            // The cursor is rewound because the loop below leaves it at the end, and a later
            // evaluation must start again from the first record.
            cursor.First();
            int count = 0;
            // For Min and Max, the first counted number seeds the result. This way a data set of
            // only negative numbers does not report the starting 0 as its maximum.
            bool first = true;
            while (!cursor.Eof())
            {
                try
                {
                    // The finally block advances the cursor even on continue and on the early
                    // error return below.
                    if (IsExcluded(cursor, row, col, rowOffset, colOffset, evaluation))
                    {
                        continue;
                    }

                    object value = GetValue(cursor, row, col, rowOffset, colOffset, evaluation);
                    // Nulls and database nulls are skipped and not counted, so they do not lower
                    // an average.
                    if (Convert.IsDBNull(value) || value == null)
                    {
                        continue;
                    }

                    // The count is raised before the number check, so it counts every non-null
                    // value that reaches the conversion.
                    count++;

                    double number;
                    // A value that cannot be converted to a number stops the aggregate at once
                    // with a #NUM! error value.
                    if (!FormulaNode.TryConvertToDouble(value, out number))
                    {
                        evaluation.Value = TFlxFormulaErrorValue.ErrNum;
                        return;
                    }

                    switch (aggregateType)
                    {
                        case TAggregateType.Sum:
                        case TAggregateType.Average:
                            result += number;
                            break;
                        case TAggregateType.Min:
                            if (first)
                            {
                                result = number;
                                first = false;
                            }
                            if (number < result)
                            {
                                result = number;
                            }
                            break;
                        case TAggregateType.Max:
                            if (first)
                            {
                                result = number;
                                first = false;
                            }
                            if (number > result)
                            {
                                result = number;
                            }
                            break;
                    }
                }
                finally
                {
                    cursor.Next();
                }
            }

            // Average divides the sum by the counted values: for 2, null and 4 the sum is 6, the
            // count is 2 and the result is 3. With no counted values the result is a #DIV/0! error
            // value.
            if (aggregateType == TAggregateType.Average)
            {
                if (count <= 0)
                {
                    evaluation.Value = TFlxFormulaErrorValue.ErrDiv0;
                    return;
                }
                result /= count;
            }

            // With no counted values, Sum returns 0, and so do Min and Max, because the result is
            // never seeded.
            evaluation.Value = result;
        }
    }
}
