/*
 * Fills each sheet of a workbook from registered tables and values. Run visits the sheets in turn,
 * and RunSheet finds the bands, which are named ranges "__Name__" on the active sheet. FillBands
 * repeats each band once per record and calls FillCells on each copy, recursing for nested bands.
 * Both work from the bottom of a range upward, so rows inserted for one band never move rows still
 * to be handled. Tags do not delete, include or autofit while cells are filled: they add requests
 * to a SheetState, which RunSheet carries out once the sheet is done.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using FlexCel.Core;
using App.Reporting.Values;

namespace FlexCel.Report
{
	/// <summary>
	/// Fills a template workbook: the &lt;#...&gt; tags of its cells are replaced by the values they name, and the rows of
	/// each range named "__Table__" are repeated once for each record of the table.
	/// </summary>
	public class FlexCelReport
	{
		private const string BandMark = "__";

		/// <summary>
		/// Keys compare without case, so "Orders" and "ORDERS" name the same source.
		/// </summary>
		private readonly Dictionary<string, DataSetSource> dataSources = new Dictionary<string, DataSetSource>(StringComparer.InvariantCultureIgnoreCase);
		internal readonly VariableDictionary Variables = new VariableDictionary();
		internal readonly ParameterValueDictionary ParameterValues = new ParameterValueDictionary();
		internal readonly UserFunctionDictionary UserFunctions = new UserFunctionDictionary();
		internal readonly FormatDictionary Formats = new FormatDictionary();
		internal readonly TableRelationCollection Relations = new TableRelationCollection();
		/// <summary>
		/// Relations gets the relations of added DataSets and ExtraRelations those of
		/// AddRelationship; FillBands hands both to every cursor it creates.
		/// </summary>
		internal readonly TableRelationCollection ExtraRelations = new TableRelationCollection();
		private readonly FlexCelReportProgress progress = new FlexCelReportProgress();
		private int includeLevel;

		/// <summary>Asks for the data of a template an &lt;#include&gt; tag names; when left empty the file is read.</summary>
		public event EventHandler<GetIncludeEventArgs> GetInclude;

		public FlexCelReport()
		{
		}

		/// <summary>
		/// Shares the parent's variables, parameter values, functions and relations, so values set
		/// on either report are seen by both. Formats and progress are new. GetInclude copies the
		/// handlers the parent has now, so handlers added to the parent later are not called.
		/// </summary>
		internal FlexCelReport(Dictionary<string, DataSetSource> sources, FlexCelReport parentReport, int level)
		{
			dataSources = sources;
			Variables = parentReport.Variables;
			UserFunctions = parentReport.UserFunctions;
			ParameterValues = parentReport.ParameterValues;
			Relations = parentReport.Relations;
			ExtraRelations = parentReport.ExtraRelations;
			includeLevel = level;
			GetInclude = parentReport.GetInclude;
		}

		public FlexCelReportProgress Progress { get { return progress; } }

		public void AddTable(string tableName, DataTable table)
		{
			// A table added under a name already used replaces the earlier source.
			dataSources[tableName] = new DataSetSource(tableName, new TAdoDotNetDataTable(tableName, table), this);
		}

		/// <summary>Adds every table of the data set, and its relations as master-detail links.</summary>
		public void AddTable(DataSet data)
		{
			// Tables are added before relations; relations are stored by table and column names
			// only.
			foreach (DataTable table in data.Tables) AddTable(table.TableName, table);
			foreach (DataRelation rel in data.Relations)
			{
				Relations.Add(new TableRelationInfo(rel.ParentTable.TableName, rel.ChildTable.TableName, ColumnNames(rel.ParentColumns), ColumnNames(rel.ChildColumns)));
			}
		}

		private static string[] ColumnNames(DataColumn[] columns)
		{
			string[] result = new string[columns.Length];
			for (int i = 0; i < columns.Length; i++) result[i] = columns[i].ColumnName;
			return result;
		}

		public void AddRelationship(string masterTable, string detailTable, string[] masterKeyFields, string[] detailKeyFields)
		{
			ExtraRelations.Add(new TableRelationInfo(masterTable, detailTable, masterKeyFields, detailKeyFields));
		}

		public void SetValue(string name, object value)
		{
			Variables[name] = value;
		}

		public void SetUserFunction(string name, TFlexCelUserFunction function)
		{
			UserFunctions[name] = function;
		}

		internal DataSetSource TryGetDataSource(string name)
		{
			DataSetSource result;
			if (dataSources.TryGetValue(name, out result)) return result;
			return null;
		}

		internal DataSetSource GetDataSource(string name)
		{
			return GetDataSource(name, name);
		}

		internal DataSetSource GetDataSource(string name, string tag)
		{
			DataSetSource result = TryGetDataSource(name);
			// Throws when no source has the name; tag is the text named in the error, "__Orders__"
			// when a band asks.
			if (result == null) FlxMessages.ThrowException(FlxErr.ErrDataSetNotFound, name, tag);
			return result;
		}

		internal Dictionary<string, DataSetSource> GetDataSources() { return dataSources; }

		internal int GetIncludeLevel() { return includeLevel; }

		internal void OnGetInclude(GetIncludeEventArgs e)
		{
			if (GetInclude != null) GetInclude(this, e);
		}

		/// <summary>Fills every sheet of the workbook.</summary>
		public void Run(ExcelFile workbook)
		{
			progress.Clear();
			progress.SetPhase(FlexCelReportProgressPhase.ProcessTemplate);
			// The sheet active before the run is restored, and the phase reset, even when filling
			// a sheet throws.
			int activeSheet = workbook.ActiveSheet;
			try
			{
				for (int sheet = 1; sheet <= workbook.SheetCount; sheet++)
				{
					workbook.ActiveSheet = sheet;
					progress.SetSheet(sheet);
					RunSheet(workbook);
				}
			}
			finally
			{
				workbook.ActiveSheet = activeSheet;
				progress.SetPhase(FlexCelReportProgressPhase.NotRunning);
			}
		}

		/// <summary>
		/// Rows Top to Bottom, both inclusive and 1-based; Table is the range name without its
		/// marks.
		/// </summary>
		private class Band
		{
			internal string Table;
			internal int Top;
			internal int Bottom;
		}

		/// <summary>
		/// Requests that tags add while the sheet is filled; RunSheet applies them after all bands
		/// and cells are done.
		/// </summary>
		private class SheetState
		{
			internal List<DeleteRegion> Deletes = new List<DeleteRegion>();
			internal List<IncludeRegion> Includes = new List<IncludeRegion>();
			internal AutofitSettings Autofit = new AutofitSettings();
		}

		internal void RunSheet(ExcelFile workbook)
		{
			List<Band> bands = new List<Band>();
			for (int i = 1; i <= workbook.NamedRangeCount; i++)
			{
				TXlsNamedRange name = workbook.GetNamedRange(i);
				string n = name.Name;
				// Keeps only names on the active sheet that start and end with "__" and have text
				// between the marks: "__Orders__" (10 characters) gives table "Orders", while
				// "____" is skipped.
				if (name.SheetIndex != workbook.ActiveSheet || n.Length <= 2 * BandMark.Length || !n.StartsWith(BandMark) || !n.EndsWith(BandMark)) continue;
				Band b = new Band();
				b.Table = n.Substring(BandMark.Length, n.Length - 2 * BandMark.Length);
				b.Top = name.Top;
				b.Bottom = name.Bottom;
				bands.Add(b);
			}

			SheetState st = new SheetState();
			// The root section spans one row and column past the sheet maximum, so every cell lies
			// inside it.
			using (ReportSection root = new ReportSection(null, null, null, new TXlsCellRange(1, 1, FlxConsts.Max_Rows + 1, FlxConsts.Max_Columns + 1), string.Empty, WindowOption.Unknown, false, string.Empty, false))
			{
				List<Band> filled = new List<Band>();
				FillBands(workbook, root, 1, workbook.RowCount, bands, st, filled);
				// RowCount is read again here, after the bands have grown, so the added rows are
				// covered; filled makes FillCells skip the rows the bands already did.
				FillCells(workbook, root, 1, workbook.RowCount, st, filled);
			}

			// Includes run bottom row first, and deletes go by descending position, so rows one of
			// them adds or removes do not shift the rows of those still pending.
			st.Includes.Sort(delegate(IncludeRegion a, IncludeRegion b) { return b.Row.CompareTo(a.Row); });
			foreach (IncludeRegion inc in st.Includes) inc.Template.Run(workbook, inc);
			foreach (DeleteRegion d in st.Deletes.OrderByDescending(d => d.Position)) d.Delete(workbook);
			if (st.Autofit.Kind == GridKind.All)
			{
				for (int r = 1; r <= workbook.RowCount; r++) workbook.AutofitRow(r, false, st.Autofit.Adjustment);
			}
			// The row and column queues of the workbook are cleared after use, so the next sheet
			// starts with none.
			foreach (KeyValuePair<int, float> r in workbook.RowsToAutofit) workbook.AutofitRow(r.Key, true, r.Value);
			foreach (KeyValuePair<int, float> c in workbook.ColsToAutofit) workbook.AutofitCol(c.Key, c.Key, false, c.Value);
			workbook.RowsToAutofit.Clear();
			workbook.ColsToAutofit.Clear();
		}

		/// <summary>Repeats each band in [top, bottom] once per record, bottom band first; gives the rows added, and the rows filled in filled.</summary>
		private int FillBands(ExcelFile workbook, ReportSection section, int top, int bottom, List<Band> bands, SheetState st, List<Band> filled)
		{
			List<Band> outer = new List<Band>();
			foreach (Band b in bands)
			{
				if (b.Top < top || b.Bottom > bottom) continue;
				bool contained = false;
				foreach (Band o in bands)
				{
					// b is dropped when another band in range covers its rows and is taller; two
					// bands over exactly the same rows are both kept, as neither is taller.
					if (o != b && o.Top >= top && o.Bottom <= bottom && o.Top <= b.Top && o.Bottom >= b.Bottom && (o.Bottom - o.Top > b.Bottom - b.Top)) contained = true;
				}
				if (!contained) outer.Add(b);
			}
			// Bottom band first, so the rows inserted for it lie below the bands still to be
			// filled.
			outer.Sort(delegate(Band a, Band b) { return b.Top.CompareTo(a.Top); });

			int added = 0;
			foreach (Band band in outer)
			{
				DataSetSource source = GetDataSource(band.Table, BandMark + band.Table + BandMark);
				DataTableCursor cursor = source.CreateCursor(section, Relations, ExtraRelations);
				TXlsCellRange rows = new TXlsCellRange(band.Top, 1, band.Bottom, FlxConsts.Max_Columns + 1);
				ReportSection bandSection = new ReportSection(cursor, section, rows, band.Table, WindowOption.DataBand, false, band.Table, false);
				section.GetChildren().Add(bandSection);

				int height = band.Bottom - band.Top + 1;
				int count = cursor.GetRecordCount();
				// Band rows 5 to 6 (height 2) with 3 records: bandAdded = 4, and the copies go to
				// rows 7 to 10. With 0 records, rows 5 to 6 are deleted and bandAdded = -2. With 1
				// record no rows change.
				int bandAdded = (count - 1) * height;
				if (count == 0)
				{
					workbook.DeleteRange(rows, TFlxInsertMode.ShiftRangeDown);
				}
				else if (count > 1) workbook.InsertAndCopyRange(rows, band.Bottom + 1, 1, count - 1, TFlxInsertMode.ShiftRangeDown);

				// Copies are filled last to first: copy 2 starts at 5 + 2 * 2 = 9. Rows a copy
				// grows by only push copies already done.
				for (int i = count - 1; i >= 0; i--)
				{
					cursor.MoveTo(i);
					int first = band.Top + i * height;
					List<Band> nested = new List<Band>();
					foreach (Band b in bands)
					{
						// Bands inside this band are moved by i * height into copy i; the
						// recursive call then picks the outermost of them.
						if (b == band || b.Top < band.Top || b.Bottom > band.Bottom) continue;
						Band moved = new Band();
						moved.Table = b.Table;
						moved.Top = b.Top + i * height;
						moved.Bottom = b.Bottom + i * height;
						nested.Add(moved);
					}
					List<Band> nestedFilled = new List<Band>();
					int grown = FillBands(workbook, bandSection, first, first + height - 1, nested, st, nestedFilled);
					// The range includes the rows copy i grew by, and nestedFilled keeps FillCells
					// off the rows its nested bands filled.
					FillCells(workbook, bandSection, first, first + height - 1 + grown, st, nestedFilled);
					bandAdded += grown;
				}

				// Bands filled earlier lie below this one, so they move by its growth; done then
				// covers all its output rows, so the caller's FillCells skips them.
				foreach (Band f in filled)
				{
					f.Top += bandAdded;
					f.Bottom += bandAdded;
				}
				Band done = new Band();
				done.Top = band.Top;
				done.Bottom = band.Bottom + bandAdded;
				filled.Add(done);
				added += bandAdded;
			}
			return added;
		}

		private void FillCells(ExcelFile workbook, ReportSection section, int top, int bottom, SheetState st, List<Band> filled)
		{
			for (int row = top; row <= bottom; row++)
			{
				if (filled.Exists(f => f.Top <= row && row <= f.Bottom)) continue;
				// Visits only the used cells of the row, last to first.
				for (int index = workbook.ColCountInRow(row); index >= 1; index--)
				{
					int col = workbook.ColFromIndex(row, index);
					int xf = -1;
					object value = workbook.GetCellValue(workbook.ActiveSheet, row, col, ref xf);
					// Only text containing "<#" is evaluated; numbers, dates and plain text stay
					// as they are.
					if (!(value is string) && !(value is TRichString)) continue;
					if (value.ToString().IndexOf(ReportTag.StrOpen, StringComparison.Ordinal) < 0) continue;

					EvaluationContext result = Evaluate(workbook, section, value, row, col, st);
					// The cell format wins, then the image caption, then the image start; if none
					// is present and enabled, the xf read with the value is kept.
					FormatEntry format = result.CellFormat ?? result.ImageCaptionCachedValue ?? result.ImageStartCachedValue;
					if (format != null && format.Enabled) xf = format.FormatIndex;
					workbook.SetCellValue(workbook.ActiveSheet, row, col, result.Value, xf);
				}
			}

			// A picture whose name is a tag gets the image its value holds, evaluated at its top left cell.
			for (int i = workbook.ObjectCount; i >= 1; i--)
			{
				// Shapes go last to first, so DeleteObject(i) does not renumber shapes not yet
				// visited.
				TShapeProperties shape = workbook.GetObjectProperties(i, false);
				if (shape.Anchor == null || shape.ShapeName == null || shape.Anchor.Row1 < top || shape.Anchor.Row1 > bottom) continue;
				if (filled.Exists(f => f.Top <= shape.Anchor.Row1 && shape.Anchor.Row1 <= f.Bottom)) continue;
				if (shape.ShapeName.IndexOf(ReportTag.StrOpen, StringComparison.Ordinal) < 0) continue;
				EvaluationContext result = Evaluate(workbook, section, shape.ShapeName, shape.Anchor.Row1, shape.Anchor.Col1, st);
				byte[] data = result.Value as byte[];
				// A picture is removed when its tag asks for it or its value is not a non-empty
				// byte array.
				if (result.DeleteImage || data == null || data.Length == 0) workbook.DeleteObject(i);
				else workbook.SetImage(i, data);
			}
		}

		private EvaluationContext Evaluate(ExcelFile workbook, ReportSection section, object value, int row, int col, SheetState st)
		{
			// Every evaluation gets a new ReportContext and TextDictionary, so nothing carries
			// between cells through them.
			using (TOneCellValue cellValue = ReportTagParser.GetCellValue(value, workbook, new ReportContext(new TextDictionary(), null), -1, section, this))
			{
				EvaluationContext result = new EvaluationContext(workbook);
				result.Context = new CellContext();
				// These are the sheet's own lists, so requests from every cell accumulate for
				// RunSheet.
				result.DeleteRanges = st.Deletes;
				result.IncludeRegions = st.Includes;
				result.AutofitSettings = st.Autofit;
				// Converts the 1-based row and column to zero-based.
				cellValue.Evaluate(row - 1, col - 1, 0, 0, result);
				return result;
			}
		}
	}
}
