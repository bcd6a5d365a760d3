/*
 * Included templates are filled as reports of their own and pasted into the host sheet.
 * LoadIncludeData reads the file bytes. Run opens those bytes as a workbook, fills it unless
 * static, and finds the named range. It then makes room in the host and copies the range's values
 * cell by cell, starting at the tag's cell.
 */
using System;
using System.Collections.Generic;
using System.IO;
using FlexCel.Core;
using FlexCel.Report;
using FlexCel.XlsAdapter;

namespace App.Reporting.Values
{
	/// <summary>
	/// A template an &lt;#include&gt; tag names: it is run as a report of its own with the same data, and the named
	/// range of its result is copied where the tag stands.
	/// </summary>
	internal class IncludedTemplate : IDisposable
	{
		private readonly byte[] data;
		private readonly string rangeName;
		private readonly WindowOption kind;
		private readonly int level;
		private readonly Dictionary<string, DataSetSource> sources;
		private readonly bool isStatic;
		private readonly FlexCelReport report;

		internal IncludedTemplate(byte[] includeData, string aRangeName, WindowOption aKind, ReportSection aSection, string parameters, int aLevel, Dictionary<string, DataSetSource> dataSources, string fileName, bool aStatic, FlexCelReport aReport)
		{
			data = includeData;
			rangeName = aRangeName.Trim();
			kind = aKind;
			level = aLevel;
			sources = dataSources;
			isStatic = aStatic;
			report = aReport;
		}

		/// <summary>Reads the file of the include, relative to the folder of the workbook being filled.</summary>
		internal static byte[] LoadIncludeData(GetIncludeEventArgs args, ExcelFile workbook)
		{
			string path = args.FileName;
			// A relative name is taken from the host workbook's folder. With no active file name
			// it is passed on unchanged, so File.ReadAllBytes resolves it against the current
			// directory.
			if (!Path.IsPathRooted(path) && !string.IsNullOrEmpty(workbook.ActiveFileName))
			{
				path = Path.Combine(Path.GetDirectoryName(workbook.ActiveFileName), path);
			}
			return File.ReadAllBytes(path);
		}

		internal void Run(ExcelFile workbook, IncludeRegion region)
		{
			XlsFile included = new XlsFile();
			using (MemoryStream ms = new MemoryStream(data))
			{
				included.Open(ms);
			}
			// A static include is copied exactly as it is in the template file. Otherwise it is
			// first filled by a nested report that shares the data sources, the parent report and
			// the level.
			if (!isStatic) new FlexCelReport(sources, report, level).Run(included);

			TXlsNamedRange range = included.GetNamedRange(rangeName, -1, 0);
			if (range == null) FlxMessages.ThrowException(FlxErr.ErrNamedRangeNotFound, rangeName);
			// GetCellValue reads from the active sheet, so the range's sheet must be made active
			// before the copy loop.
			included.ActiveSheet = range.SheetIndex;

			int rows = range.Bottom - range.Top + 1;
			int cols = range.Right - range.Left + 1;
			bool down = kind == WindowOption.RowExpanded || kind == WindowOption.RowRangeExpanded;
			bool full = kind == WindowOption.RowExpanded || kind == WindowOption.ColumnExpanded;
			// The tag's own row or column already exists, so rows - 1 rows are inserted below it,
			// or cols - 1 columns to its right. For example, with Top 3 and Bottom 5, rows is 3
			// and two rows are inserted. RowExpanded and ColumnExpanded insert whole rows or
			// columns; the range kinds shift only the cells under or beside the region. A one-row
			// range of a row kind inserts nothing.
			if (down && rows > 1)
			{
				TXlsCellRange insert = full ? new TXlsCellRange(region.Row + 1, 1, region.Row + rows - 1, FlxConsts.Max_Columns + 1) : new TXlsCellRange(region.Row + 1, region.Col, region.Row + rows - 1, region.Col + cols - 1);
				workbook.InsertAndCopyRange(insert, insert.Top, insert.Left, 1, TFlxInsertMode.ShiftRangeDown, TRangeCopyMode.None);
			}
			else if (!down && cols > 1)
			{
				TXlsCellRange insert = full ? new TXlsCellRange(1, region.Col + 1, FlxConsts.Max_Rows + 1, region.Col + cols - 1) : new TXlsCellRange(region.Row, region.Col + 1, region.Row + rows - 1, region.Col + cols - 1);
				workbook.InsertAndCopyRange(insert, insert.Top, insert.Left, 1, TFlxInsertMode.ShiftRangeRight, TRangeCopyMode.None);
			}

			for (int r = 0; r < rows; r++)
			{
				for (int c = 0; c < cols; c++)
				{
					workbook.SetCellValue(region.Row + r, region.Col + c, included.GetCellValue(range.Top + r, range.Left + c));
				}
			}
		}

		public void Dispose()
		{
			GC.SuppressFinalize(this);
		}
	}
}
