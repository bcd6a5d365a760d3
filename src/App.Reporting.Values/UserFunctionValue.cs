/*
 * Calls a user function with arguments parsed from the tag. CreateUserFunction splits the tag
 * parameters into argument texts and parses each one into its own cell value. Evaluate evaluates
 * every argument in order into an object array and passes that array to the function's Evaluate;
 * the function's result becomes this value. Dispose releases the argument values.
 */
namespace App.Reporting.Values
{
    using System.Collections.Generic;
    using FlexCel.Core;
    using FlexCel.Report;

    /// <summary>
    /// Calls a user defined function with the evaluated arguments.
    /// </summary>
    internal class UserFunctionValue : CellValueBase
    {
        internal TFlexCelUserFunction userFunction;
        internal TOneCellValue[] arguments;

        internal UserFunctionValue(string tagText, TOneCellValue parentValue, TFlexCelUserFunction function, TOneCellValue[] functionArguments, int formatIndex)
            : base(tagText, TValueType.Array, formatIndex)
        {
            // A missing function raises an undefined user function error while the value is being
            // built, rather than during evaluation.
            if (function == null)
            {
                FlxMessages.ThrowException(FlxErr.ErrUndefinedUserFunction);
            }
            userFunction = function;
            arguments = functionArguments;
        }

        internal static UserFunctionValue CreateUserFunction(ExcelFile workbook, ReportContext context, ReportSection section, FlexCelReport report, TFlexCelUserFunction function, TOneCellValue parentValue, TRichString tag, TRichString parameters, int formatIndex)
        {
            List<TRichString> argumentTexts = new List<TRichString>();
            // One format index is passed by reference through every argument parse, so whatever
            // one ParseArgument call leaves is where the next one starts. The function's result
            // uses the caller's format index instead.
            int argumentFormat = -1;
            ReportTagParser.SplitToList(tag, parameters, argumentTexts);

            TOneCellValue[] values = new TOneCellValue[argumentTexts.Count];
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = ReportTagParser.GetCellValue(ReportTagParser.ParseArgument(workbook, argumentTexts[i], ref argumentFormat), workbook, context, argumentFormat, section, report);
            }

            return new UserFunctionValue(tag.ToString(), parentValue, function, values, formatIndex);
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                {
                    foreach (TOneCellValue argument in arguments)
                    {
                        if (argument != null)
                        {
                            argument.Dispose();
                        }
                    }
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        protected override void Evaluate(int row, int col, int rowOffset, int colOffset, EvaluationContext evaluation)
        {
            object[] values = new object[arguments.Length];
            // One evaluation is reused for all arguments. It is cleared and given the caller's
            // cell context before each argument, and only its Value is kept.
            EvaluationContext argumentEvaluation = new EvaluationContext();
            for (int i = 0; i < values.Length; i++)
            {
                argumentEvaluation.Clear();
                argumentEvaluation.Context = evaluation.Context;
                arguments[i].Evaluate(row, col, rowOffset, colOffset, argumentEvaluation);
                values[i] = argumentEvaluation.Value;
            }

            // Arguments keep the order they had in the tag, so the first tag argument arrives as
            // the first element of the array.
            evaluation.Value = userFunction.Evaluate(values);
            evaluation.FormatIndex = FormatIndex;
        }
    }
}
