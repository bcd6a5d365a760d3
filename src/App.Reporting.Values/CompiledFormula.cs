/*
 * Compiles a report expression into formula tokens in which each embedded report tag becomes a
 * custom token, and evaluates those tokens against a report cell position. The constructor makes
 * sure the text starts with the start-formula token and runs ReportTagFormulaParser. That parser
 * hands each tag it finds to ReportTagParser and wraps the resulting value in a
 * CellValueFormulaToken. Evaluate and EvaluateBoolean write the position, offsets and cell context
 * into one EvalContext that is kept for the object's life, and CellValueFormulaToken reads those
 * same fields back when it runs. ReportSection forms a tree of parent, next and child sections,
 * each with an optional record cursor, ranges and shift maps. Moving a section's cursor resets its
 * children, and disposing a section disposes its whole subtree.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using FlexCel.Core;
using FlexCel.Report;
using Support;

namespace App.Reporting.Values
{
	#region Relations

	/// <summary>
	/// Holds parent and child table names and their column-name arrays; the arrays are kept by
	/// reference exactly as the caller passed them.
	/// </summary>
	internal class TableRelationInfo
	{
		private string parentTable;
		private string childTable;
		private string[] parentColumns;
		private string[] childColumns;

		public TableRelationInfo(string parentTable, string childTable, string[] parentColumns, string[] childColumns)
		{
			this.parentTable = parentTable;
			this.childTable = childTable;
			this.parentColumns = parentColumns;
			this.childColumns = childColumns;
		}

		public string[] ParentColumns { get { return parentColumns; } }

		public string[] ChildColumns { get { return childColumns; } }

		public string ParentTable { get { return parentTable; } }

		public string ChildTable { get { return childTable; } }
	}

	/// <summary>
	/// Thin wrapper over a list; both the generic and the non-generic enumerators come from that
	/// list, so foreach yields items in insertion order, duplicates included.
	/// </summary>
	internal sealed class TableRelationCollection : IEnumerable, IEnumerable<TableRelationInfo>
	{
		private List<TableRelationInfo> list;

		public TableRelationCollection()
		{
			list = new List<TableRelationInfo>();
		}

		public void Clear()
		{
			list.Clear();
		}

		public void Add(TableRelationInfo value)
		{
			list.Add(value);
		}

		public TableRelationInfo this[int index]
		{
			get
			{
				return list[index];
			}
		}

		#region IEnumerable<TableRelationInfo> Members

		IEnumerator<TableRelationInfo> IEnumerable<TableRelationInfo>.GetEnumerator()
		{
			return list.GetEnumerator();
		}

		#endregion

		#region IEnumerable Members

		IEnumerator IEnumerable.GetEnumerator()
		{
			return list.GetEnumerator();
		}

		#endregion
	}
	#endregion

	#region Calculation
	internal class CompiledFormula
	{
		private ParsedTokens ancestorRef;
		/// <summary>
		/// Created once in the constructor and overwritten on every Evaluate call;
		/// CellValueFormulaToken.Evaluate reads the Report* fields set here.
		/// </summary>
		private EvalContext reportRef;

		internal CompiledFormula(string expression, ExcelFile xls, ReportSection state, FlexCelReport report, ReportContext fullCalc)
		{
			// Prepends the start-formula token text only when it is missing, so an expression
			// given with or without it parses the same way; a null expression is passed to the
			// parser unchanged.
			if (expression != null && !expression.StartsWith(TFormulaMessages.TokenString(TFormulaToken.fmStartFormula)))
				expression = TFormulaMessages.TokenString(TFormulaToken.fmStartFormula) + expression;

			ReportTagFormulaParser p = new ReportTagFormulaParser(xls, expression, state, report, fullCalc);
			// Built with zero positions; the real report coordinates are filled in per call by
			// Evaluate and EvaluateBoolean.
			reportRef = new EvalContext(xls, xls.ActiveSheet, 0, 0, 0, 0, 0, 0, false);
			p.Parse();
			ancestorRef = p.GetResult();
		}

		/// <summary>
		/// Sets the same six context fields as Evaluate, then converts the result with
		/// Convert.ToBoolean in the current culture, so a non-zero number gives true and the string
		/// "False" gives false.
		/// </summary>
		internal bool EvaluateBoolean(int row, int col, int row2, int col2, CellContext dataCol, int maxLevels)
		{
			reportRef.ReportRow = row;
			reportRef.ReportCol = col;
			reportRef.ReportRowOffset = row2;
			reportRef.ReportColOffset = col2;
			reportRef.ReportCellContext = dataCol;
			reportRef.ReportDataColumnOffset = maxLevels;
			return Convert.ToBoolean(ancestorRef.EvaluateFormula(reportRef, new EvalOptions(), default(CellInfo)), CultureInfo.CurrentCulture);
		}

		/// <summary>
		/// maxLevels is stored as ReportDataColumnOffset and dataCol as ReportCellContext, which
		/// CellValueFormulaToken copies into its EvaluationContext.
		/// </summary>
		internal object Evaluate(int row, int col, int row2, int col2, CellContext dataCol, int maxLevels)
		{
			reportRef.ReportRow = row;
			reportRef.ReportCol = col;
			reportRef.ReportRowOffset = row2;
			reportRef.ReportColOffset = col2;
			reportRef.ReportDataColumnOffset = maxLevels;
			reportRef.ReportCellContext = dataCol;

			return ancestorRef.EvaluateFormula(reportRef, new EvalOptions(), default(CellInfo));
		}
	}

	internal class CellValueFormulaToken : FormulaNode
	{
		private TOneCellValue oneCellValue;

		internal CellValueFormulaToken(TOneCellValue oneCellValue) : base(0)
		{
			this.oneCellValue = oneCellValue;
		}

		internal override FontIndex GetTokenType()
		{
			return FontIndex.ptgCustom;
		}

		/// <summary>
		/// Builds a fresh EvaluationContext from the Report* fields of the shared EvalContext, lets
		/// the wrapped cell value compute at row/col plus the row/column offsets, and converts what
		/// it produced into a type the formula engine accepts.
		/// </summary>
		internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
		{
			EvaluationContext o = new EvaluationContext();
			o.CurrentColumnOffset = context.ReportDataColumnOffset;
			o.CurrentWorkbook = context.ReportWorkbook;
			o.CurrentContext = context.ReportCellContext;

			oneCellValue.Evaluate(context.ReportRow, context.ReportCol, context.ReportRowOffset, context.ReportColOffset, o);

			return FormulaNode.ConvertToAllowedObject(o.CurrentValue);
		}

		/// <summary>
		/// Always false, so a tag token is never merged with or treated as equal to another node,
		/// not even an identical one.
		/// </summary>
		internal override bool IsEquivalentTo(FormulaNode other)
		{
			return false;
		}
	}
	#endregion

	#region ParseCalc

	internal class ReportTagFormulaParser : FormulaParser
	{
		private ReportSection reportState;
		private FlexCelReport fr;
		private ReportContext fullCalc;

		internal ReportTagFormulaParser(ExcelFile xls, string s, ReportSection reportState, FlexCelReport fr, ReportContext fullCalc) :
			base(xls, xls.ActiveSheet, false, s, true)
		{
			maxLength = 0xFFFF;
			this.reportState = reportState;
			this.fr = fr;
			this.fullCalc = fullCalc;
		}

		/// <summary>
		/// The base parser gets the first chance at the character; tag scanning runs only when it
		/// declines.
		/// </summary>
		protected override bool ParseUnknownToken(char ftitmp)
		{
			if (base.ParseUnknownToken(ftitmp)) return true;
			// Remembered so the position can be rewound, whitespace skip included, when the text
			// is not a tag.
			int lastCharPosition = position;

			SkipWhitespace();
			string id = RemainingText();
			int countchars = 0;
			// The text must be longer than the open and close markers together and must start with
			// the open marker, so a bare open+close pair with nothing between is not taken as a
			// tag.
			if (id.Length > ReportTag.StrOpen.Length + ReportTag.StrClose.Length && id.StartsWith(ReportTag.StrOpen))
			{
				// countchars ends as the index of the tag's last character: the code takes
				// countchars+1 characters as the tag text and advances the parser by the same
				// count.
				ReportTagParser.ScanTagBody(id, ref countchars, true);

				TOneCellValue cellData = ReportTagParser.GetCellValue(id.Substring(0, countchars + 1), this.workbook, fullCalc, -1, reportState, fr);

				for (int i = 0; i < countchars + 1; i++)
				{
					Advance();
				}

				AddToken(new CellValueFormulaToken(cellData));
				return true;
			}

			// Rewinds and returns false so the caller handles the character as an unknown token.
			RestorePosition(lastCharPosition);

			return false;
		}
	}

	#endregion

	#region ReportSection
	internal class ReportSection : IComparable, IDisposable, IPosition
	{
		private DataTableCursor recordSource;
		/// <summary>
		/// Number of Dispose calls to absorb: while it is positive, each Dispose only decrements it
		/// and releases nothing.
		/// </summary>
		internal int pendingDisposals;

		private ReportSection parentSection;
		private ReportSection nextSection;
		private SectionList children;

		private TXlsCellRange range;
		/// <summary>
		/// Unwidened copy of the range; GetExtendedRange returns it, and CompareTo uses it as a
		/// tiebreaker.
		/// </summary>
		private TXlsCellRange originalRange;
		private WindowOption scope;
		private string name;
		private string reportTag;
		private bool generated;

		internal CellValueBuffers[] drawObjects;
		internal CellCache cellBuffer;
		internal bool isSuppressed;
		internal int horizontalShift;
		internal int verticalShift;
		internal int totalCount;
		internal int sortIndex;

		/// <summary>
		/// Created lazily by a child's ShiftHorizontal/ShiftVertical, based on this section's range
		/// Left or Top.
		/// </summary>
		internal OffsetMap horizontalShifts;
		internal OffsetMap verticalShifts;

		internal bool hasFixedRange;
		/// <summary>
		/// Subtracted from the record count in GetActiveRowCount.
		/// </summary>
		internal int rowOffset;

		internal ReportSection(DataTableCursor recordSource, ReportSection parentSection, ReportSection nextSection, TXlsCellRange range,
			string name, WindowOption scope, bool generated, string reportTag, bool fixRows)
		{
			this.recordSource = recordSource;
			this.parentSection = parentSection;
			this.nextSection = nextSection;
			this.children = new SectionList();
			this.scope = scope;
			this.name = name;
			this.reportTag = reportTag;
			this.generated = generated;

			// Both ranges are clones, so later edits to the caller's range do not reach this
			// section. With fixRows, header and footer scopes are widened to every row, and band
			// scopes to every column, in range only; originalRange stays as given.
			if (range != null)
			{
				this.range = (TXlsCellRange)range.Clone();
				this.originalRange = (TXlsCellRange)range.Clone();
				if (fixRows)
				{
					if (GetScope() == WindowOption.DataFooter || GetScope() == WindowOption.DataHeader)
					{
						this.range.Top = 1;
						this.range.Bottom = FlxConsts.Max_Rows + 1;
					}
					if (GetScope() == WindowOption.DataBand || GetScope() == WindowOption.MasterBand)
					{
						this.range.Left = 1;
						this.range.Right = FlxConsts.Max_Columns + 1;
					}
				}
			}
			else
			{
				originalRange = null;
				this.range = null;
			}
		}

		/// <summary>
		/// Uses the parent section as the next section too.
		/// </summary>
		internal ReportSection(DataTableCursor recordSource, ReportSection parentSection, TXlsCellRange range, string name, WindowOption scope, bool generated, string reportTag, bool fixRows)
			: this(recordSource, parentSection, parentSection, range, name, scope, generated, reportTag, fixRows)
		{
		}

		internal DataTableCursor GetRecordSource() { return recordSource; }
		internal void SetRecordSource(DataTableCursor value) { recordSource = value; }

		internal int GetRecordCount()
		{
			// A section without a record source counts as one record, so it still renders once.
			if (GetRecordSource() == null) return 1;
			return GetRecordSource().GetRowCount();
		}

		internal int GetActiveRowCount()
		{
			// Clamped to at least one: for example, 5 records with rowOffset 7 gives -2, which
			// becomes 1.
			int count = GetRecordCount() - rowOffset;
			if (count < 1) count = 1;
			return count;
		}

		/// <summary>
		/// Adds to this section's own total and records the shift at (row, col) in the parent's
		/// map; the parent needs a non-null range the first time, because the map is created from
		/// its Left.
		/// </summary>
		internal void ShiftHorizontal(int added, int row, int col)
		{
			horizontalShift += added;
			if (GetParentSection() != null)
			{
				if (GetParentSection().horizontalShifts == null)
					GetParentSection().horizontalShifts = new OffsetMap(GetParentSection().GetRange().Left);
				GetParentSection().horizontalShifts.Add(row, col, added);
			}
		}

		internal void ShiftVertical(int added, int row, int col)
		{
			verticalShift += added;
			if (GetParentSection() != null)
			{
				if (GetParentSection().verticalShifts == null)
					GetParentSection().verticalShifts = new OffsetMap(GetParentSection().GetRange().Top);
				GetParentSection().verticalShifts.Add(row, col, added);
			}
		}

		/// <summary>
		/// Rewinds the own cursor. Down stops there; otherwise each child's cursor is re-aligned to
		/// the master record and rewound. A Left move becomes Down for the children, so only one
		/// level is reset; any other direction recurses through all descendants.
		/// </summary>
		internal void MoveFirst(SelectionKind direct)
		{
			if (GetRecordSource() != null)
			{
				GetRecordSource().MoveFirst();
			}

			if (direct == SelectionKind.Down) return;

			SelectionKind newDir = direct;
			if (direct == SelectionKind.Left)
				newDir = SelectionKind.Down;

			for (int i = 0; i < GetChildren().Count; i++)
			{
				DataTableCursor n = GetChildren()[i].GetRecordSource();
				if (n != null) n.MoveMasterRecord();

				GetChildren()[i].MoveFirst(newDir);
			}
		}

		internal void MoveNext(SelectionKind direct)
		{
			// Unlike MoveFirst, with no record source nothing moves and the children are not reset
			// either.
			if (GetRecordSource() == null) return;
			GetRecordSource().MoveNext();

			if (direct == SelectionKind.Down) return;

			SelectionKind newDir = direct;
			if (direct == SelectionKind.Left)
				newDir = SelectionKind.Down;

			for (int i = 0; i < GetChildren().Count; i++)
			{
				DataTableCursor n = GetChildren()[i].GetRecordSource();
				if (n != null) n.MoveMasterRecord();

				GetChildren()[i].MoveFirst(newDir);
			}
		}

		/// <summary>
		/// Pushes the flag through the whole subtree, visiting children from last to first.
		/// </summary>
		internal void SetSuppressed(bool value)
		{
			isSuppressed = value;
			if (GetChildren() != null)
			{
				for (int i = GetChildren().Count - 1; i >= 0; i--)
					GetChildren()[i].SetSuppressed(value);
			}
		}

		internal TXlsCellRange GetRange() { return range; }

		internal TXlsCellRange GetExtendedRange() { return originalRange; }

		internal ReportSection GetParentSection() { return parentSection; }

		internal void SetParentSection(ReportSection value) { parentSection = value; }

		internal ReportSection GetNextSection() { return nextSection; }

		internal void SetNextSection(ReportSection value) { nextSection = value; }

		internal SectionList GetChildren() { return children; }

		internal WindowOption GetScope() { return scope; }

		internal void SetScope(WindowOption value) { scope = value; }

		internal bool IsGenerated() { return generated; }

		public string GetReportTag() { return reportTag; }

		public string Name { get { return name; } }

		/// <summary>
		/// Compares current ranges first, then original ranges. CompareRanges orders by Left and
		/// Top ascending, then Right and Bottom descending, so an enclosing range sorts before
		/// ranges it contains: (L1,T1,R10,B10) comes before (L1,T1,R5,B5) because 10 &gt; 5 gives
		/// -1.
		/// </summary>
		public int CompareTo(object obj)
		{
			TXlsCellRange o2 = ((ReportSection)obj).GetRange();
			int res = CompareRanges(range, o2);
			if (res != 0) return res;

			TXlsCellRange oo2 = ((ReportSection)obj).GetExtendedRange();
			return CompareRanges(originalRange, oo2);
		}

		private static int CompareRanges(TXlsCellRange oo1, TXlsCellRange oo2)
		{
			if (oo1.Left < oo2.Left) return -1;
			if (oo1.Left > oo2.Left) return 1;
			if (oo1.Top < oo2.Top) return -1;
			if (oo1.Top > oo2.Top) return 1;
			if (oo1.Right > oo2.Right) return -1;
			if (oo1.Right < oo2.Right) return 1;
			if (oo1.Bottom > oo2.Bottom) return -1;
			if (oo1.Bottom < oo2.Bottom) return 1;
			return 0;
		}

		public int Top { get { return GetRange().Top; } }
		public int Left { get { return GetRange().Left; } }

		/// <summary>
		/// Releases the cursor, draw buffers, cell cache and then every child recursively; a
		/// child's own pendingDisposals can absorb that call.
		/// </summary>
		public void Dispose()
		{
			if (pendingDisposals > 0) { pendingDisposals--; return; }

			if (recordSource != null)
			{
				recordSource.Dispose();
			}

			if (drawObjects != null)
			{
				foreach (CellValueBuffers rec in drawObjects)
				{
					if (rec != null) rec.Dispose();
				}
			}

			if (cellBuffer != null) cellBuffer.Dispose();

			for (int i = 0; i < GetChildren().Count; i++)
			{
				ReportSection f = GetChildren()[i];
				f.Dispose();
			}

			GC.SuppressFinalize(this);
		}
	}

	/// <summary>
	/// Orders by Top, then Left, unlike ReportSection.CompareTo, which checks Left first.
	/// </summary>
	internal class SectionTopLeftComparer : IComparer<IPosition>
	{
		public int Compare(IPosition o1, IPosition o2)
		{
			if (o1.Top != o2.Top) return o1.Top.CompareTo(o2.Top);
			return o1.Left.CompareTo(o2.Left);
		}
	}

	internal class SectionList
	{
		protected List<ReportSection> sections;
		internal static readonly SectionTopLeftComparer TopLeftComparer = new SectionTopLeftComparer();

		internal SectionList()
		{
			sections = new List<ReportSection>();
		}

		internal void Add(ReportSection b)
		{
			sections.Add(b);
		}

		internal ReportSection this[int index]
		{
			get
			{
				return sections[index];
			}
			set
			{
				sections[index] = value;
			}
		}

		internal int Count { get { return sections.Count; } }

		internal void RemoveAt(int index)
		{
			sections.RemoveAt(index);
		}

		/// <summary>
		/// Uses ReportSection.CompareTo through the default comparer, not TopLeftComparer.
		/// </summary>
		internal void Sort()
		{
			sections.Sort();
		}
	}
	#endregion
}
