/*
 * Builds an array value from the tag's parameters and, at evaluation time, evaluates each item
 * into an object array. CreateArray splits the parameters into item texts and parses every item
 * into its own cell value. Evaluate then runs those item values in order against the caller's cell
 * context and stores the results in the same order.
 */
namespace App.Reporting.Values
{
    using System.Collections.Generic;
    using FlexCel.Core;
    using FlexCel.Report;

    /// <summary>
    /// Returns an array with the evaluated items.
    /// </summary>
    internal class ArrayValue : CellValueBase
    {
        internal TOneCellValue[] items;

        internal ArrayValue(string tagText, TOneCellValue parentValue, TOneCellValue[] arrayItems)
            : base(tagText, TValueType.Array, -1)
        {
            items = arrayItems;
        }

        internal static ArrayValue CreateArray(ExcelFile workbook, ReportContext context, ReportSection section, FlexCelReport report, TOneCellValue parentValue, TRichString tag, TRichString parameters)
        {
            List<TRichString> itemTexts = new List<TRichString>();
            // This format index is passed by reference to every ParseArgument call. Whatever value
            // one call leaves is the starting value for the next item.
            int itemFormat = -1;
            ReportTagParser.SplitToList(tag, parameters, itemTexts);

            TOneCellValue[] values = new TOneCellValue[itemTexts.Count];
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = ReportTagParser.GetCellValue(ReportTagParser.ParseArgument(workbook, itemTexts[i], ref itemFormat), workbook, context, itemFormat, section, report);
            }

            return new ArrayValue(tag.ToString(), parentValue, values);
        }

        protected override void Evaluate(int row, int col, int rowOffset, int colOffset, EvaluationContext evaluation)
        {
            object[] values = new object[items.Length];
            // One evaluation is reused for all items. It is cleared and given the caller's cell
            // context before each item, and only its Value is kept.
            EvaluationContext itemEvaluation = new EvaluationContext();
            for (int i = 0; i < values.Length; i++)
            {
                itemEvaluation.Clear();
                itemEvaluation.Context = evaluation.Context;
                items[i].Evaluate(row, col, rowOffset, colOffset, itemEvaluation);
                values[i] = itemEvaluation.Value;
            }

            evaluation.Value = values;
            evaluation.FormatIndex = FormatIndex;
        }
    }
}
