namespace FlexCel.Core
{
	/// <summary>
	/// A conditional format made of font, border and pattern changes. Each value is only applied when its Apply flag is set;
	/// a part (font, border, pattern) is kept in the record when any of its values is applied.
	/// </summary>
	public class TConditionalFormatDefStandard : TConditionalFormatDef
	{
		public bool ApplyFontSize20 { get; set; }
		public int FontSize20 { get; set; }
		public bool ApplyFontStyleBoldAndItalic { get; set; }
		public bool ApplyFontStyleStrikeout { get; set; }
		public bool ApplyFontStyleSubSuperscript { get; set; }
		public TFlxFontStyles FontStyle { get; set; }
		public bool ApplyFontUnderline { get; set; }
		public TFlxUnderline FontUnderline { get; set; }
		public bool ApplyFontColor { get; set; }
		public TExcelColor FontColor { get; set; }

		public bool ApplyBorderLeft { get; set; }
		public TFlxOneBorder BorderLeft { get; set; }
		public bool ApplyBorderRight { get; set; }
		public TFlxOneBorder BorderRight { get; set; }
		public bool ApplyBorderTop { get; set; }
		public TFlxOneBorder BorderTop { get; set; }
		public bool ApplyBorderBottom { get; set; }
		public TFlxOneBorder BorderBottom { get; set; }

		public bool ApplyPatternStyle { get; set; }
		public TFlxPatternStyle PatternStyle { get; set; }
		public bool ApplyPatternFg { get; set; }
		public TExcelColor PatternFgColor { get; set; }
		public bool ApplyPatternBg { get; set; }
		public TExcelColor PatternBgColor { get; set; }

		public bool HasFontBlock
		{
			get { return ApplyFontSize20 || ApplyFontStyleBoldAndItalic || ApplyFontStyleStrikeout || ApplyFontStyleSubSuperscript || ApplyFontUnderline || ApplyFontColor; }
		}

		public bool HasBorderBlock
		{
			get { return ApplyBorderLeft || ApplyBorderRight || ApplyBorderTop || ApplyBorderBottom; }
		}

		public bool HasPatternBlock
		{
			get { return ApplyPatternStyle || ApplyPatternFg || ApplyPatternBg; }
		}

		public bool HasFormat
		{
			get { return HasFontBlock || HasBorderBlock || HasPatternBlock; }
		}
	}
}
