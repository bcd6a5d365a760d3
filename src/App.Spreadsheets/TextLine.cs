using System.Collections.Generic;
using System.Drawing;
using FlexCel.Core;

namespace App.Spreadsheets
{
	/// <summary>
	/// A line of the text of a cell, as the layout breaks it: its text, whether it was broken off a longer line, and
	/// its size in points.
	/// </summary>
	internal class TextLine
	{
		internal TRichString TextStr;
		internal bool IsLifted;
		internal float TextWidth;
		internal float TextHeight;
		internal readonly TAdaptativeFormats FormatCodes;

		internal TextLine(TRichString aText, bool aIsLifted, float aWidth, float aHeight, TAdaptativeFormats aFormatCodes)
		{
			TextStr = aText;
			IsLifted = aIsLifted;
			TextWidth = aWidth;
			TextHeight = aHeight;
			FormatCodes = aFormatCodes;
		}
	}

	internal class TextLineList : List<TextLine>
	{
	}

	/// <summary>
	/// The descent of each line of a text.
	/// </summary>
	internal class LineOffsets : List<float>
	{
	}

	/// <summary>
	/// How a run of text with super or subscript is drawn: smaller, and raised or lowered.
	/// </summary>
	internal struct FontStyleMetrics
	{
		private const float ScriptSize = 2f / 3f;
		private readonly TFlxFontStyles style;

		internal FontStyleMetrics(TFlxFontStyles aStyle)
		{
			style = aStyle;
		}

		private bool IsScript { get { return (style & (TFlxFontStyles.Superscript | TFlxFontStyles.Subscript)) != 0; } }

		/// <summary>The size of the run's font against the cell's.</summary>
		internal float SizeMultiplier { get { return IsScript ? ScriptSize : 1f; } }

		/// <summary>How far down (up when negative) the run goes from the line, in points.</summary>
		internal float Offset(GraphicsContext g, Font font)
		{
			if ((style & TFlxFontStyles.Superscript) != 0) return -font.SizeInPoints / 2f;
			if ((style & TFlxFontStyles.Subscript) != 0) return g.FontDescent(font);
			return 0;
		}
	}

	/// <summary>
	/// Where a text goes vertically in its box.
	/// </summary>
	internal enum CalcMode
	{
		Default,
		Top,
		Center,
		Bottom
	}

	/// <summary>
	/// Where a text goes horizontally in its box; TA_DEFAULT leaves it to the kind of value.
	/// </summary>
	internal enum HorizontalAlign
	{
		TA_DEFAULT,
		Left,
		Center,
		Right
	}
}
