using System;

namespace FlexCel.Core
{
	public abstract partial class ExcelFile
	{
		/// <summary>A copy of the cell format XF.</summary>
		public abstract TFlxFormat GetFormat(int XF);
		/// <summary>Adds the format if there isn't one the same, and returns its XF.</summary>
		public abstract int AddFormat(TFlxFormat format);
		public abstract int FormatCount { get; }
		/// <summary>A copy of the format of cells with no format.</summary>
		public TFlxFormat GetDefaultFormat { get { return GetFormat(DefaultFormatId); } }

		/// <summary>The XF the cell shows.</summary>
		public int GetCellVisibleFormat(int row, int col) { return GetCellVisibleFormat(ActiveSheet, row, col); }
		public abstract int GetCellVisibleFormat(int sheet, int row, int col);
		public TFlxFormat GetCellVisibleFormatDef(int row, int col) { return GetFormat(GetCellVisibleFormat(row, col)); }
		public TFlxFormat GetCellVisibleFormatDef(int sheet, int row, int col) { return GetFormat(GetCellVisibleFormat(sheet, row, col)); }

		/// <summary>The format changed by the conditional formats that apply to the cell, or null when none applies.</summary>
		public abstract TFlxFormat ConditionallyModifyFormat(TFlxFormat format, int row, int col);

		public abstract void SetStyle(string name, TFlxFormat format);
		/// <summary>A copy of the named style; convertToCellFormat gives a cell format whose parent is the style.</summary>
		public abstract TFlxFormat GetStyle(string name, bool convertToCellFormat);

		/// <summary>A copy of the font fontIndex.</summary>
		public abstract TFlxFont GetFont(int fontIndex);
		/// <summary>Adds the font if there isn't one the same, and returns its index.</summary>
		public abstract int AddFont(TFlxFont font);
		public abstract int FontCount { get; }
	}
}
