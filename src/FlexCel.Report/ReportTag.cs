/*
 * Names the kinds of report tags and holds the texts templates are read with: delimiters,
 * separators, fixed parameter words, and a table from tag names to kinds. FlexCelReport looks for
 * StrOpen to decide whether a cell or picture name holds a tag at all. TryGetTag looks a name up
 * in the table without regard to case.
 */
using System;
using System.Collections.Generic;

namespace FlexCel.Report
{
	/// <summary>
	/// The kind of a report tag, or of the value a tag gives.
	/// </summary>
	internal enum TValueType
	{
		Comment,
		IF,
		Evaluate,
		Equal,
		Preprocess,
		Defined,
		DefinedFormat,
		FormatCell,
		Html,
		FormatRange,
		FormatRow,
		FormatCol,
		RowHeight,
		ColumnWidth,
		AutofitSettings,
		DeleteRange,
		DeleteRow,
		DeleteCol,
		MergeRange,
		Formula,
		Ref,
		ImgSize,
		ImgPos,
		ImgFit,
		ImgDelete,
		Lookup,
		Array,
		Include,
		Regex,
		HPageBreak,
		VPageBreak,
		AutoPageBreaks,
		Aggregate,
		List,
		DbValue,
		/// <summary>
		/// DataSet, FullDataSet, FullDataSetCaptions and Property have no entry in Tags, so
		/// TryGetTag never gives them.
		/// </summary>
		DataSet,
		FullDataSet,
		FullDataSetCaptions,
		Property
	}

	/// <summary>
	/// The texts of the report tags: delimiters, tag names and their parameters.
	/// </summary>
	internal static class ReportTag
	{
		/// <summary>
		/// FlexCelReport.FillCells searches for this with ordinal comparison, so a cell without
		/// "&lt;#" is never evaluated.
		/// </summary>
		internal const string StrOpen = "<#";
		internal const string StrClose = ">";
		internal const char StrOpenParen = '(';
		internal const char StrCloseParen = ')';
		internal const char StrQuote = '"';
		/// <summary>
		/// Separates the parameters of a tag.
		/// </summary>
		internal const char ParamDelim = ';';
		internal const string DbSeparator = ".";

		internal const string StrFullDs = "*";
		/// <summary>
		/// "**" begins with "*", so a prefix test for StrFullDs also matches StrFullDsCaptions.
		/// </summary>
		internal const string StrFullDsCaptions = "**";
		internal const string StrRowCountColumn = "#RowCount";
		internal const string StrRowPosColumn = "#RowPos";

		internal const string StrFullDelete = "Full";
		internal const string StrRelativeDelete = "Relative";
		internal const string RowRange1 = "Up";
		internal const string ColRange1 = "Left";
		internal const string RowFull1 = "FullUp";
		internal const string ColFull1 = "FullLeft";

		internal const string StrAggSum = "Sum";
		internal const string StrAggAvg = "Average";
		internal const string StrAggMax = "Max";
		internal const string StrAggMin = "Min";

		internal const string StrShow = "Show";
		internal const string StrHide = "Hide";
		internal const string StrAutofit = "Autofit";
		internal const string StrDontShrink = "DontShrink";
		internal const string StrDontGrow = "DontGrow";
		internal const string StrInRow = "InRow";
		internal const string StrInCol = "InCol";
		internal const string StrAutofitOn = "On";
		internal const string StrAutofitOff = "Off";
		internal const string StrKeepAutofit = "Keep";
		internal const string StrDontKeepAutofit = "DontKeep";
		internal const string StrAutofitModeNone = "None";
		internal const string StrAutofitModeBalanced = "Balanced";
		internal const string StrAutofitModeFirst = "First";
		internal const string StrAutofitModeLast = "Last";

		internal const string StrDefinedGlobal = "Global";
		internal const string StrDefinedLocal = "Local";
		internal const string StrStaticInclude = "Static";
		internal const string StrDynamicInclude = "Dynamic";
		internal const string StrCopyRows = "R";
		internal const string StrCopyCols = "C";
		internal const string StrCopyRowsAndCols = "RC";

		/// <summary>
		/// Built once, when ReportTag is first used. Dictionary.Add throws on a repeated key, so a
		/// name added twice makes type initialization fail and leaves ReportTag unusable.
		/// </summary>
		private static readonly Dictionary<string, TValueType> Tags = CreateTags();

		private static Dictionary<string, TValueType> CreateTags()
		{
			// Case is ignored, so "Delete Range" finds DeleteRange, but the spaces inside a name
			// must match exactly.
			Dictionary<string, TValueType> d = new Dictionary<string, TValueType>(StringComparer.InvariantCultureIgnoreCase);
			d.Add("//", TValueType.Comment);
			d.Add("IF", TValueType.IF);
			d.Add("EVALUATE", TValueType.Evaluate);
			d.Add("=", TValueType.Equal);
			d.Add("PREPROCESS", TValueType.Preprocess);
			d.Add("DEFINED", TValueType.Defined);
			// Looked up by whole name, so "DEFINED FORMAT" and "DEFINED" do not conflict.
			d.Add("DEFINED FORMAT", TValueType.DefinedFormat);
			d.Add("FORMAT CELL", TValueType.FormatCell);
			d.Add("HTML", TValueType.Html);
			d.Add("FORMAT RANGE", TValueType.FormatRange);
			d.Add("FORMAT ROW", TValueType.FormatRow);
			d.Add("FORMAT COL", TValueType.FormatCol);
			d.Add("ROW HEIGHT", TValueType.RowHeight);
			d.Add("COLUMN WIDTH", TValueType.ColumnWidth);
			d.Add("AUTOFIT SETTINGS", TValueType.AutofitSettings);
			d.Add("DELETE RANGE", TValueType.DeleteRange);
			d.Add("DELETE ROW", TValueType.DeleteRow);
			d.Add("DELETE COLUMN", TValueType.DeleteCol);
			d.Add("MERGE RANGE", TValueType.MergeRange);
			d.Add("FORMULA", TValueType.Formula);
			d.Add("REF", TValueType.Ref);
			d.Add("IMGSIZE", TValueType.ImgSize);
			d.Add("IMGPOS", TValueType.ImgPos);
			d.Add("IMGFIT", TValueType.ImgFit);
			d.Add("IMGDELETE", TValueType.ImgDelete);
			d.Add("LOOKUP", TValueType.Lookup);
			d.Add("ARRAY", TValueType.Array);
			d.Add("INCLUDE", TValueType.Include);
			d.Add("REGEX", TValueType.Regex);
			d.Add("HPAGEBREAK", TValueType.HPageBreak);
			d.Add("VPAGEBREAK", TValueType.VPageBreak);
			d.Add("AUTO PAGE BREAKS", TValueType.AutoPageBreaks);
			d.Add("AGGREGATE", TValueType.Aggregate);
			d.Add("LIST", TValueType.List);
			d.Add("DBVALUE", TValueType.DbValue);
			return d;
		}

		/// <summary>
		/// The kind of the tag with this name (upper case, without its parameters); false when it is no tag name.
		/// </summary>
		internal static bool TryGetTag(string name, out TValueType valueType)
		{
			// For an unknown name this returns false and valueType is left at its default,
			// Comment, so callers must check the result.
			return Tags.TryGetValue(name, out valueType);
		}
	}
}
