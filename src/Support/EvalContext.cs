using System;
using System.Collections.Generic;
using FlexCel.Core;

namespace Support
{
	/// <summary>
	/// Where a formula is being evaluated: the workbook, the sheet (1-based) and the cell (0-based row and column),
	/// and the offset at which it is evaluated when the same formula applies to many cells.
	/// </summary>
	internal class EvalContext
	{
		internal ExcelFile Workbook;
		internal int SheetIndex;
		internal int CellRow;
		internal int CellCol;
		internal int RowOffset;
		internal int ColOffset;

		internal bool IsArrayFormula;
		internal int ArrayRows;
		internal int ArrayCols;
		internal bool IsArrayConstant;
		internal int EvaluationDepth;
		internal bool PreserveRelativeReferences;
		internal int ResolveRelativeReferenceDepth;

		internal EvalContext(ExcelFile workbook, int sheetIndex, int row, int col)
		{
			Workbook = workbook;
			SheetIndex = sheetIndex;
			CellRow = row;
			CellCol = col;
		}

		/// <summary>
		/// A context for a formula that applies to many cells (a criteria, a conditional format): the cell, the top left of the
		/// cells it applies to, and the offset of the cell being evaluated from there.
		/// </summary>
		internal EvalContext(ExcelFile workbook, int sheetIndex, int row, int col, int firstRow, int firstCol, int rowOffset, int colOffset, bool isArrayFormula)
			: this(workbook, sheetIndex, row, col)
		{
			RowOffset = rowOffset;
			ColOffset = colOffset;
			IsArrayFormula = isArrayFormula;
		}

		/// <summary>
		/// These aliases read and write the same fields: setting ReportRow also moves Row and
		/// DestinationRow.
		/// </summary>
		internal ExcelFile Xls { get { return Workbook; } set { Workbook = value; } }
		internal ExcelFile ExcelFile { get { return Workbook; } set { Workbook = value; } }
		internal int CurrentSheet { get { return SheetIndex; } }
		internal int Sheet { get { return SheetIndex; } }
		internal int Row { get { return CellRow; } }
		internal int Col { get { return CellCol; } }
		internal bool ArrayEvaluation { get { return IsArrayFormula; } }

		//The cell a report tag formula is evaluated for, and the values of the report cell it stands in.
		internal int ReportRow { get { return CellRow; } set { CellRow = value; } }
		internal int ReportCol { get { return CellCol; } set { CellCol = value; } }
		internal int ReportRowOffset { get { return RowOffset; } set { RowOffset = value; } }
		internal int ReportColOffset { get { return ColOffset; } set { ColOffset = value; } }
		internal ExcelFile ReportWorkbook { get { return Workbook; } }
		internal App.Reporting.Values.CellContext ReportCellContext;
		internal int ReportDataColumnOffset;

		//Relative references (shared formulas, conditional formats) are resolved against the cell and moved by the offset.
		internal int DestinationRow { get { return CellRow; } }
		internal int DestinationCol { get { return CellCol; } }
		internal int DeltaRows { get { return RowOffset; } }
		internal int DeltaCols { get { return ColOffset; } }

		/// <summary>
		/// Shallow copy: the workbook and ReportCellContext are shared with the copy.
		/// </summary>
		internal EvalContext Clone()
		{
			return (EvalContext)MemberwiseClone();
		}

		internal EvalContext CloneContext()
		{
			return Clone();
		}

		/// <summary>
		/// Tells the workbook the formula uses something that can't be calculated.
		/// </summary>
		internal void AddUnsupported(TUnsupportedFormulaErrorType errorType, string name)
		{
			if (Workbook != null) Workbook.ReportUnsupportedFormula(errorType, name);
		}
	}

	/// <summary>
	/// A cell a what-if table puts its input values in. Row 0 means there is none.
	/// </summary>
	internal struct WhatIfInputCell
	{
		internal int Row;
		internal int Col;

		/// <summary>
		/// Either coordinate at 0 or below makes it empty, so a default WhatIfInputCell is empty.
		/// </summary>
		internal bool IsEmpty()
		{
			return Row <= 0 || Col <= 0;
		}
	}

	/// <summary>
	/// How ranges are aggregated (SUBTOTAL and AGGREGATE skip hidden rows, errors, other subtotals) and the state of what-if tables.
	/// </summary>
	internal class EvalOptions
	{
		internal bool ignoreHidden;
		internal bool collapseErrorRanges;
		internal bool IgnoreSubtotals;
		internal bool onlyOneRowOrCol;
		internal bool Aborted;
		//A formula met itself while it calculated: a circular reference.
		internal bool HasCircularReference;

		internal int WhatIfSheet;
		internal int WhatIfRow;
		internal int WhatIfCol;
		internal WhatIfInputCell RowInputCell;
		internal WhatIfInputCell ColInputCell;
		internal object RowInputValue;
		internal object ColInputValue;

		/// <summary>
		/// Shallow copy: the input cells are copied as values, but the RowInputValue and
		/// ColInputValue objects are shared.
		/// </summary>
		internal EvalOptions Clone()
		{
			return (EvalOptions)MemberwiseClone();
		}
	}

	/// <summary>
	/// The chain of cells being calculated, to find circular references.
	/// </summary>
	internal class CellInfo
	{
		private readonly HashSet<long> calculating = new HashSet<long>();

		/// <summary>
		/// Col takes the low 16 bits, row the next 24 and sheet the rest. Values must be
		/// non-negative, with col below 65536 and row below 16777216, or keys collide. Sheet 1, row
		/// 3, col 2: 1099511627776 + 196608 + 2 = 1099511824386.
		/// </summary>
		private static long Key(int sheet, int row, int col)
		{
			return ((long)sheet << 40) | ((long)row << 16) | (long)col;
		}

		/// <summary>
		/// Marks the cell as being calculated. Returns false when it already was: the formula is circular.
		/// </summary>
		internal bool Enter(int sheet, int row, int col)
		{
			return calculating.Add(Key(sheet, row, col));
		}

		/// <summary>
		/// Each Enter that returned true needs a Leave, or the cell stays marked and later reads of
		/// it look circular.
		/// </summary>
		internal void Leave(int sheet, int row, int col)
		{
			calculating.Remove(Key(sheet, row, col));
		}
	}

	/// <summary>
	/// The state of a running calculation, for user defined functions that read cells.
	/// </summary>
	internal class ReadContext
	{
		internal EvalOptions Options;
		internal CellInfo State;
	}

	/// <summary>
	/// A list of ranges, each one its first and last corner, as "A1:B2,C5" evaluates to.
	/// </summary>
	internal class AreaCollection
	{
		private readonly List<global::CellReference[]> areas;

		internal AreaCollection()
		{
			areas = new List<global::CellReference[]>();
		}

		/// <summary>
		/// Keeps the given list itself, so later changes to that list show here.
		/// </summary>
		internal AreaCollection(List<global::CellReference[]> list)
		{
			areas = list;
		}

		internal int Count { get { return areas.Count; } }

		internal global::CellReference[] this[int index] { get { return areas[index]; } }

		internal void Add(global::CellReference[] area)
		{
			areas.Add(area);
		}

		internal void Add(AreaCollection other)
		{
			areas.AddRange(other.areas);
		}

		/// <summary>
		/// Adds what a reference evaluated to: a cell, a range or a list of ranges.
		/// </summary>
		internal void AddReference(object reference)
		{
			// A single cell becomes a range with both corners the same; a value of any other kind,
			// such as an error, is ignored.
			global::CellReference single = reference as global::CellReference;
			if (single != null) { Add(new global::CellReference[] { single, single }); return; }
			global::CellReference[] range = reference as global::CellReference[];
			if (range != null) { Add(range); return; }
			AreaCollection list = reference as AreaCollection;
			if (list != null) Add(list);
		}

		/// <summary>
		/// True when some area goes across workbooks, which a formula can't use.
		/// </summary>
		internal bool IsInvalid()
		{
			foreach (global::CellReference[] area in areas)
			{
				// Corners are compared by workbook identity, not equality; every area needs at
				// least two entries.
				if (!object.ReferenceEquals(area[0].Workbook, area[1].Workbook)) return true;
			}
			return false;
		}
	}

	/// <summary>
	/// Keeps the function tokens a parser created, so the same function with the same arguments is shared by all formulas.
	/// </summary>
	internal class FormulaOptions
	{
		private readonly Dictionary<long, DependentFunction> functions = new Dictionary<long, DependentFunction>();

		/// <summary>
		/// argCount keeps only its low 8 bits, token starts at bit 8 and index at bit 24, so 256
		/// arguments match 0. Index 1, token 5, 2 arguments: 16777216 + 1280 + 2 = 16778498.
		/// </summary>
		private static long Key(int index, FontIndex token, int argCount)
		{
			return ((long)index << 24) | ((long)(int)token << 8) | (long)(argCount & 0xff);
		}

		internal bool TryGet(int index, FontIndex token, int argCount, out DependentFunction function)
		{
			return functions.TryGetValue(Key(index, token, argCount), out function);
		}

		/// <summary>
		/// A function already kept under the same key is replaced.
		/// </summary>
		internal void Add(int index, FontIndex token, int argCount, DependentFunction function)
		{
			functions[Key(index, token, argCount)] = function;
		}

		/// <summary>
		/// Only looks up; returns false unless Add stored a function under this key.
		/// </summary>
		internal bool TryCreateFunction(int index, FontIndex token, int argCount, out DependentFunction function)
		{
			return TryGet(index, token, argCount, out function);
		}

		/// <summary>
		/// Creates the attribute token that keeps spaces or new lines written in the formula.
		/// </summary>
		internal FormulaNode CreateWhitespaceToken(CellAlignmentKind kind, int count, bool isNegated)
		{
			return new ConstantReference(kind, count, isNegated);
		}
	}
}
