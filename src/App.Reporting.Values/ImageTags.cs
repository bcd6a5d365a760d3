/*
 * Image size and position tags keep one parsed value per tag parameter. Each time the cell is
 * filled, they evaluate all of these into an object array that goes onto the evaluation context,
 * as ImageSize or ImagePosition. ImgPosTag reuses the parsing, evaluation and disposal of
 * ImgSizeTag. It changes only the parameter limit, the value type and the context field it sets.
 */
using System.Collections.Generic;
using FlexCel.Core;
using FlexCel.Report;

namespace App.Reporting.Values
{
	/// <summary>
	/// &lt;#imgsize(...)&gt; and &lt;#imgpos(...)&gt;: the size and the position of the image a cell gives, each parameter
	/// a value of its own; the evaluated parameters go to the image of the cell.
	/// </summary>
	internal class ImgSizeTag : CellValueBase
	{
		private readonly TOneCellValue[] args;

		protected ImgSizeTag(string tag, TValueType valueType, TOneCellValue[] arguments)
			: base(tag, valueType, -1)
		{
			args = arguments;
		}

		protected static TOneCellValue[] ParseArgs(ExcelFile workbook, ReportContext context, ReportSection section, FlexCelReport report, TRichString tag, TRichString parameters, int maxCount)
		{
			List<TRichString> items = new List<TRichString>();
			ReportTagParser.SplitToList(tag, parameters, items);
			// More parameters than maxCount throw. Fewer are accepted, so the evaluated array is
			// as long as the number actually given: at most 2 for size and 4 for position.
			if (items.Count > maxCount) FlxMessages.ThrowException(FlxErr.ErrTagWithTooManyParameters, tag);
			TOneCellValue[] result = new TOneCellValue[items.Count];
			for (int i = 0; i < items.Count; i++)
			{
				// Each argument starts its parse at -1; the position is passed by reference to
				// ParseArgument and then handed to GetCellValue.
				int position = -1;
				result[i] = ReportTagParser.GetCellValue(ReportTagParser.ParseArgument(workbook, items[i], ref position), workbook, context, position, section, report);
			}
			return result;
		}

		internal static ImgSizeTag Create(ExcelFile workbook, ReportContext context, ReportSection section, FlexCelReport report, TOneCellValue next, TRichString tag, TRichString parameters)
		{
			return new ImgSizeTag(tag.ToString(), TValueType.ImgSize, ParseArgs(workbook, context, section, report, tag, parameters, 2));
		}

		protected object[] EvaluateArgs(int row, int col, int rowOffset, int colOffset)
		{
			object[] result = new object[args.Length];
			for (int i = 0; i < args.Length; i++)
			{
				// Each argument gets its own context, so one argument's value cannot carry into
				// the next.
				EvaluationContext e = new EvaluationContext();
				args[i].Evaluate(row, col, rowOffset, colOffset, e);
				result[i] = e.Value;
			}
			return result;
		}

		protected override void Apply(int row, int col, int rowOffset, int colOffset, EvaluationContext context)
		{
			context.ImageSize = EvaluateArgs(row, col, rowOffset, colOffset);
		}

		protected override void Dispose(bool isDisposing)
		{
			// The parsed argument values belong to the tag and are disposed with it.
			if (isDisposing) foreach (TOneCellValue a in args) a.Dispose();
			base.Dispose(isDisposing);
		}
	}

	internal class ImgPosTag : ImgSizeTag
	{
		private ImgPosTag(string tag, TOneCellValue[] arguments)
			: base(tag, TValueType.ImgPos, arguments)
		{
		}

		internal static new ImgPosTag Create(ExcelFile workbook, ReportContext context, ReportSection section, FlexCelReport report, TOneCellValue next, TRichString tag, TRichString parameters)
		{
			return new ImgPosTag(tag.ToString(), ParseArgs(workbook, context, section, report, tag, parameters, 4));
		}

		protected override void Apply(int row, int col, int rowOffset, int colOffset, EvaluationContext context)
		{
			context.ImagePosition = EvaluateArgs(row, col, rowOffset, colOffset);
		}
	}
}
