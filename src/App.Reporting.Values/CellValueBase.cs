using System;
using FlexCel.Report;

namespace App.Reporting.Values
{
	/// <summary>
	/// One part of the value of a template cell: a literal text, a tag value or a tag action.
	/// The base gives no value; a tag it doesn't know more of (a comment, a format tag) evaluates to nothing.
	/// </summary>
	internal class CellValueBase : IDisposable
	{
		internal readonly string TagText;
		internal readonly TValueType ValueKind;
		internal int forcedFontIndex;

		internal CellValueBase(string tagText, TValueType valueType, int formatIndex)
		{
			TagText = tagText;
			ValueKind = valueType;
			forcedFontIndex = formatIndex;
		}

		internal int FormatIndex { get { return forcedFontIndex; } }

		internal TValueType VariantResultType { get { return ValueKind; } }

		/// <summary>Called by TOneCellValue for each of its parts.</summary>
		internal void Calculate(int row, int col, int rowOffset, int colOffset, EvaluationContext evaluation)
		{
			Evaluate(row, col, rowOffset, colOffset, evaluation);
		}

		protected virtual void Evaluate(int row, int col, int rowOffset, int colOffset, EvaluationContext evaluation)
		{
			Apply(row, col, rowOffset, colOffset, evaluation);
		}

		protected virtual void Apply(int row, int col, int rowOffset, int colOffset, EvaluationContext evaluation)
		{
		}

		internal virtual TOneCellValue ResolveValue(int row, int col, int rowOffset, int colOffset, CellContext cellContext, int columnOffset)
		{
			return null;
		}

		internal virtual ReportSection GetDataSet()
		{
			return null;
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool isDisposing)
		{
		}
	}

	/// <summary>
	/// The literal text between the tags of a cell.
	/// </summary>
	internal class CellLiteralSegment : CellValueBase
	{
		private readonly object literal;

		internal CellLiteralSegment(TOneCellValue parentValue, object value)
			: base(null, TValueType.Property, -1)
		{
			literal = value;
		}

		protected override void Evaluate(int row, int col, int rowOffset, int colOffset, EvaluationContext evaluation)
		{
			evaluation.Value = literal;
		}
	}
}
