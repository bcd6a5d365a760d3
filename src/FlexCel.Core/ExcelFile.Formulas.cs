using System;
using System.Collections.Generic;
using Support;

namespace FlexCel.Core
{
	/// <summary>
	/// What the formula engine needs from a workbook: evaluating cells, the sheets formulas point to, names and user defined functions.
	/// </summary>
	public abstract partial class ExcelFile
	{
		#region Evaluation
		/// <summary>
		/// Recalculates the cell and returns its value. Cells that aren't formulas return their value.
		/// </summary>
		public object RecalcCell(int sheet, int row, int col, bool forced)
		{
			// A fresh CellInfo means this calculation starts with no cells marked as in progress.
			return EvaluateCell(sheet, row, col, new EvalOptions(), new CellInfo());
		}

		internal object RecalcCellValue(int sheet, int row, int col, EvalOptions options, CellInfo cell)
		{
			return EvaluateCell(sheet, row, col, options, cell);
		}

		internal object GetEvaluatedCellValue(int sheet, int row, int col, EvalOptions options, CellInfo cell)
		{
			return EvaluateCell(sheet, row, col, options, cell);
		}

		/// <summary>
		/// The value of a cell, calculating it when it is a formula. A circular reference gives #N/A and is reported.
		/// </summary>
		internal object EvaluateCell(int sheet, int row, int col, EvalOptions options, CellInfo cell)
		{
			// XF is passed by ref. Its value after the call is the cell's format index.
			int XF = -1;
			object value = GetCellValue(sheet, row, col, ref XF);
			TFormula formula = value as TFormula;
			// A cell that isn't a formula returns its stored value without touching options or
			// cell.
			if (formula == null) return value;

			if (options == null) options = new EvalOptions();
			if (cell == null) cell = new CellInfo();
			// Enter returns false when this cell is already being evaluated further up the chain,
			// which means the formula depends on itself.
			if (!cell.Enter(sheet, row, col))
			{
				ReportUnsupportedFormula(TUnsupportedFormulaErrorType.CircularReference, GetSheetName(sheet));
				return TFlxFormulaErrorValue.ErrNA;
			}
			// Leave runs in finally, so the cell is unmarked even when evaluation throws.
			// Otherwise a later evaluation of the same cell would wrongly report a circular
			// reference.
			try
			{
				return EvaluateFormula(formula.Text, sheet, row, col, options, cell);
			}
			finally
			{
				cell.Leave(sheet, row, col);
			}
		}

		/// <summary>
		/// Parses the formula text and evaluates it as if it were in the cell sheet, row, col.
		/// </summary>
		internal object EvaluateFormula(string text, int sheet, int row, int col, EvalOptions options, CellInfo cell)
		{
			// The parser needs the start-formula token in front, so text without it gets it added.
			// Text that already has it is left unchanged.
			if (!text.StartsWith(TFormulaMessages.TokenString(TFormulaToken.fmStartFormula))) text = TFormulaMessages.TokenString(TFormulaToken.fmStartFormula) + text;
			FormulaParser parser = new FormulaParser(this, sheet, true, text, true);
			if (!OptionsR1C1) parser.ResetState(); //as a formula read from a file: a function not registered now gives #NAME? and is reported (ResetState would read R1C1 text as A1)
			parser.Parse();
			// The cell coordinates arrive 1 based and EvalContext takes them 0 based, so row 1,
			// col 1 becomes 0, 0.
			object result = parser.GetResult().EvaluateFormula(new EvalContext(this, sheet, row - 1, col - 1), options, cell);
			object[,] array = result as object[,];
			// A cell shows a single value, so an array result gives its top-left item. An empty
			// array gives #VALUE!.
			if (array != null) result = array.Length == 0 ? TFlxFormulaErrorValue.ErrValue : array[0, 0];
			// An empty result or a missing argument shows as the number 0.
			if (result == null || result is MissingArgument) return 0.0;
			return FormulaNode.ConvertToAllowedObject(result, OptionsDates1904);
		}

		internal bool GetRowHidden(int sheet, int row)
		{
			// ActiveSheet is switched so the per-sheet overload reads the right sheet. The finally
			// block restores it even if that read throws.
			int active = ActiveSheet;
			try
			{
				ActiveSheet = sheet;
				return GetRowHidden(row);
			}
			finally
			{
				ActiveSheet = active;
			}
		}

		internal int GetCellFormat(int sheet, int row, int col)
		{
			int XF = -1;
			GetCellValue(sheet, row, col, ref XF);
			return XF;
		}

		internal int GetColWidth(int sheet, int col, bool hiddenIsZero)
		{
			int active = ActiveSheet;
			try
			{
				ActiveSheet = sheet;
				return GetColWidth(col, hiddenIsZero);
			}
			finally
			{
				ActiveSheet = active;
			}
		}

		private readonly List<string> unsupportedFormulas = new List<string>();

		/// <summary>
		/// Keeps what a formula used that can't be calculated (missing functions, circular references...).
		/// </summary>
		internal void ReportUnsupportedFormula(TUnsupportedFormulaErrorType errorType, string name)
		{
			unsupportedFormulas.Add(errorType + ": " + name);
			// The reason is always kept in unsupportedFormulas. It is also added to
			// unsupportedList only when a list has been set.
			if (unsupportedList != null) unsupportedList.Add(new TUnsupportedFormula(errorType, recalcCell, name, ActiveFileName));
		}

		/// <summary>
		/// When true, A1 style references are shown as R1C1.
		/// </summary>
		internal bool OptionsR1C1 { get { return FormulaReferenceStyle == TReferenceStyle.R1C1; } }

		private FormulaOptions formulaOptions;

		/// <summary>
		/// The cache of function tokens the parser shares between the formulas of this workbook.
		/// </summary>
		internal FormulaOptions GetContextInfo()
		{
			// Created on first use, and the same instance is returned for the life of this
			// workbook.
			if (formulaOptions == null) formulaOptions = new FormulaOptions();
			return formulaOptions;
		}
		#endregion

		#region Sheets of references
		/// <summary>
		/// The sheets a 3D reference points to ("Sheet2", "Sheet1:Sheet3"), 0 based; File is the external book, or null.
		/// </summary>
		private class ExternSheet
		{
			internal int FirstSheet;
			internal int LastSheet;
			internal string File;
			internal string[] ExternalSheets;
		}

		private readonly List<ExternSheet> externSheets = new List<ExternSheet>();

		internal int GetAndCreateLocalSheet(string sheetName, bool allowUnknownNames)
		{
			bool isSelfReference;
			int sheetIndex;
			return GetAndCreateLocalSheet(sheetName, false, allowUnknownNames, out isSelfReference, out sheetIndex);
		}

		/// <summary>
		/// Returns the index of the sheet list a reference to sheetName uses, adding it when it isn't there.
		/// isSelfReference is true when the sheets are in this workbook; sheetIndex is then the first one, 0 based.
		/// </summary>
		internal int GetAndCreateLocalSheet(string sheetName, bool isExternal, bool allowUnknownNames, out bool isSelfReference, out int sheetIndex)
		{
			string file = null;
			string name = sheetName;
			int close = name.IndexOf(TFormulaMessages.TokenChar(TFormulaToken.fmWorkbookClose));
			// An external reference starts with the workbook-open token and contains a
			// workbook-close token after it. For example, if close is at index 5, the file is the
			// characters at indexes 1 to 4 and the sheet text is everything after index 5.
			if (name.Length > 0 && name[0] == TFormulaMessages.TokenChar(TFormulaToken.fmWorkbookOpen) && close > 0)
			{
				file = name.Substring(1, close - 1);
				name = name.Substring(close + 1);
			}

			int first = -1;
			int last = -1;
			if (file == null)
			{
				string[] sheets = name.Split(TFormulaMessages.TokenChar(TFormulaToken.fmRangeSep));
				// GetSheetIndex is 1 based, so 1 is subtracted to get a 0-based index. A sheet
				// that isn't found leaves a negative index, which throws unless allowUnknownNames
				// is set.
				first = GetSheetIndex(sheets[0], false) - 1;
				last = sheets.Length > 1 ? GetSheetIndex(sheets[1], false) - 1 : first;
				if ((first < 0 || last < 0) && !allowUnknownNames) FlxMessages.ThrowException(FlxErr.ErrFormulaSheetNotFound, sheetName);
			}

			// A reference is to this workbook only when it has no file part and its first sheet
			// was found.
			isSelfReference = file == null && first >= 0;
			sheetIndex = first;
			for (int i = 0; i < externSheets.Count; i++)
			{
				ExternSheet e = externSheets[i];
				// A local sheet that wasn't found is keyed by its name, which is stored in File.
				// An external one must also match its sheet names, joined by the range separator.
				// All comparisons ignore case, so "Sheet1" and "SHEET1" share one entry.
				if (e.FirstSheet == first && e.LastSheet == last && String.Equals(e.File, file == null && first < 0 ? name : file, StringComparison.InvariantCultureIgnoreCase)
					&& (file == null || (e.ExternalSheets != null && String.Equals(String.Join(TFormulaMessages.TokenString(TFormulaToken.fmRangeSep), e.ExternalSheets), name, StringComparison.InvariantCultureIgnoreCase)))) return i;
			}
			ExternSheet added = new ExternSheet();
			added.FirstSheet = first;
			added.LastSheet = last;
			added.File = file == null && first < 0 ? name : file;
			if (file != null) added.ExternalSheets = name.Split(TFormulaMessages.TokenChar(TFormulaToken.fmRangeSep));
			externSheets.Add(added);
			return externSheets.Count - 1;
		}

		/// <summary>
		/// The index of the sheet list for the sheet (1 based) of this workbook, adding it when it isn't there.
		/// </summary>
		internal int AddSheet(int sheet)
		{
			for (int i = 0; i < externSheets.Count; i++)
			{
				ExternSheet e = externSheets[i];
				// Only single-sheet entries of this workbook match. An entry that covers several
				// sheets or points to another file is never reused here.
				if (e.File == null && e.FirstSheet == sheet - 1 && e.LastSheet == sheet - 1) return i;
			}
			ExternSheet added = new ExternSheet();
			added.FirstSheet = sheet - 1;
			added.LastSheet = sheet - 1;
			externSheets.Add(added);
			return externSheets.Count - 1;
		}

		internal int ExternSheetCount()
		{
			return externSheets.Count;
		}

		/// <summary>The sheets of another workbook an extern sheet names, null for the sheets of this one.</summary>
		internal string[] GetExternalSheetNames(int externSheet)
		{
			return externSheets[externSheet].ExternalSheets;
		}

		internal void GetXlsTokenReferenceParts(int externSheet, out int firstSheet, out int lastSheet, out bool isExternal, out string externalFile)
		{
			ExternSheet e = externSheets[externSheet];
			firstSheet = e.FirstSheet;
			lastSheet = e.LastSheet;
			externalFile = e.File;
			isExternal = e.File != null;
			// When the external workbook is open, the sheet indexes are looked up from the stored
			// sheet names in that workbook. Otherwise they keep the values stored in the entry.
			ExcelFile ext = e.ExternalSheets == null ? null : GetExternalWorkbook(e.File);
			if (ext != null)
			{
				firstSheet = ext.GetSheetIndex(e.ExternalSheets[0], false) - 1;
				lastSheet = ext.GetSheetIndex(e.ExternalSheets[e.ExternalSheets.Length - 1], false) - 1;
			}
		}

		/// <summary>
		/// Other workbooks formulas point to: the ones of the Workspace, or null when there is none.
		/// </summary>
		internal ExcelFile GetExternalWorkbook(string fileName)
		{
			if (Workspace == null) return null;
			ExcelFile Result = Workspace[fileName];
			// The Workspace is asked to load a linked file only while a recalculation is running.
			// At other times an unopened book gives null.
			if (Result == null && recalcContext) Result = Workspace.FetchLinkedFile(fileName);
			return Result;
		}
		internal ExcelFile GetExternalFile(string fileName) { return GetExternalWorkbook(fileName); }
		internal ExcelFile GetLinkedFile(string fileName) { return GetExternalWorkbook(fileName); }
		internal ExcelFile GetLinkedWorkbook(string fileName) { return GetExternalWorkbook(fileName); }
		internal ExcelFile GetOrAddExternalWorkbook(string fileName) { return GetExternalWorkbook(fileName); }
		#endregion

		#region Names
		/// <summary>
		/// A name formulas use: a defined name with its formula, a function name (user defined functions) or an unknown name.
		/// </summary>
		private class FormulaName
		{
			internal string Name;
			internal int SheetIndex;
			internal string Formula;
			internal bool IsFunction;
			internal int ExternSheet = -1;
		}

		private class FormulaNameList : List<FormulaName>, IIndexedItems
		{
			public int GetCount() { return Count; }
			public string GetNameAt(int i) { return this[i].Name; }
			/// <summary>
			/// SheetIndex is 0 for a global name and 1 based for a local one, so this returns -1
			/// for a global name and a 0-based sheet otherwise.
			/// </summary>
			public int GetItemAt(int i) { return this[i].SheetIndex - 1; }
		}

		private readonly FormulaNameList formulaNames = new FormulaNameList();

		internal IIndexedItems GetNamedRangeList()
		{
			return formulaNames;
		}

		/// <summary>
		/// Index (0 based) of the name with this name and sheet (0 for a global name), -1 when there is none.
		/// </summary>
		internal int FindNamedRange(string name, int sheetIndex)
		{
			for (int i = 0; i < formulaNames.Count; i++)
			{
				// Names match without regard to case, using the invariant culture, and only within
				// the same sheet scope.
				if (formulaNames[i].SheetIndex == sheetIndex && String.Equals(formulaNames[i].Name, name, StringComparison.InvariantCultureIgnoreCase)) return i;
			}
			return -1;
		}

		private int FindFunctionName(string name, int sheetIndex)
		{
			for (int i = 0; i < formulaNames.Count; i++)
			{
				if (formulaNames[i].IsFunction && formulaNames[i].SheetIndex == sheetIndex && String.Equals(formulaNames[i].Name, name, StringComparison.InvariantCultureIgnoreCase)) return i;
			}
			return -1;
		}

		private int AddName(string name, int sheetIndex, bool isFunction, int externSheet)
		{
			int index = FindNamedRange(name, sheetIndex);
			// A function can have the same name as a defined name. In that case the entry that is
			// a function is looked up instead, so the defined name's entry is not reused.
			if (index >= 0 && isFunction && !formulaNames[index].IsFunction) index = FindFunctionName(name, sheetIndex);
			if (index >= 0 && (formulaNames[index].ExternSheet == externSheet || isFunction)) return index; //a function read from a file's names is the same one a formula calls
			FormulaName n = new FormulaName();
			n.Name = name;
			n.SheetIndex = sheetIndex;
			n.IsFunction = isFunction;
			n.ExternSheet = externSheet;
			formulaNames.Add(n);
			return formulaNames.Count - 1;
		}

		/// <summary>
		/// Defines a name (replacing the one with the same name and sheet): its formula is RangeFormula, or else the cells of the range on SheetIndex.
		/// </summary>
		public void SetNamedRange(TXlsNamedRange rangeData)
		{
			string formula = rangeData.RangeFormula;
			if (formula == null)
			{
				string sheet = GetSheetName(rangeData.SheetIndex);
				// With no formula given, the name is built as an absolute reference from the
				// top-left cell to the bottom-right cell of the range on SheetIndex.
				formula = TFormulaMessages.TokenString(TFormulaToken.fmStartFormula) + new TCellAddress(sheet, rangeData.Top, rangeData.Left, true, true).CellRef
					+ TFormulaMessages.TokenString(TFormulaToken.fmRangeSep) + new TCellAddress(rangeData.Bottom, rangeData.Right, true, true).CellRef;
			}
			// An existing name with the same scope is reused, so defining it again replaces its
			// formula instead of adding a duplicate.
			int index = AddName(rangeData.Name, rangeData.NameSheetIndex, false, -1);
			formulaNames[index].Formula = formula;
		}

		/// <summary>
		/// Forgets the names and sheet lists of the formulas of the workbook before, when a new one is created or opened.
		/// </summary>
		internal void ClearFormulaNames()
		{
			formulaNames.Clear();
			externSheets.Clear();
		}

		/// <summary>
		/// The names defined with SetNamedRange: name, sheet (0 for the workbook) and formula, for the writers.
		/// </summary>
		internal System.Collections.Generic.IEnumerable<Tuple<string, int, string>> GetDefinedNames()
		{
			foreach (FormulaName n in formulaNames)
			{
				if (n.Formula != null && !n.IsFunction) yield return Tuple.Create(n.Name, n.SheetIndex, n.Formula);
			}
		}

		/// <summary>
		/// A name a formula uses before it is defined. Evaluating it gives #NAME?.
		/// </summary>
		internal int AddUnknownName(string name, int sheetIndex)
		{
			return AddName(name, sheetIndex, false, -1);
		}

		internal void AddFunctionName(string name, bool builtIn, out int nameIndex)
		{
			nameIndex = AddName(name, 0, true, -1);
		}

		internal void AddExternalFunctionName(string name, out int externSheet, out int nameIndex)
		{
			bool isSelfReference;
			int sheetIndex;
			externSheet = GetAndCreateLocalSheet(String.Empty, true, true, out isSelfReference, out sheetIndex);
			nameIndex = AddName(name, 0, true, externSheet);
		}

		internal int GetAndCreateSheetDefinedName(int externSheet, string name)
		{
			return AddName(name, 0, false, externSheet);
		}

		internal int GetExternalDefinedNameFromR1C1(string name, int sheetIndex)
		{
			return AddUnknownName(name, sheetIndex);
		}

		/// <summary>
		/// The parsed formula of the name at nameIndex (1 based), its relative references as offsets from A1. For a function name, externalName is the function.
		/// </summary>
		internal ParsedTokens GetNameTokens(int nameIndex, out string externalName, out bool isFunction, out bool isInvalid)
		{
			externalName = null;
			isFunction = false;
			// nameIndex is 1 based, so 0 and anything above the count are invalid and give null.
			isInvalid = nameIndex < 1 || nameIndex > formulaNames.Count;
			if (isInvalid) return null;
			FormulaName n = formulaNames[nameIndex - 1];
			if (n.IsFunction)
			{
				externalName = n.Name;
				isFunction = true;
				return null;
			}
			if (n.Formula == null) return null;
			FormulaParser parser = new FormulaParser(this, n.SheetIndex, true, n.Formula, true, true); //an add-in function the name calls gets its sheet entry and name, as in a cell
			parser.Parse();
			return parser.GetResult();
		}

		internal ParsedTokens GetNameTokens(int externSheet, int nameIndex, out string fileName, out string externalName, out int nameSheet, out bool isFunction, out bool isInvalid)
		{
			fileName = null;
			nameSheet = -1;
			if (externSheet >= 0 && externSheet < externSheets.Count) fileName = externSheets[externSheet].File;
			return GetNameTokens(nameIndex, out externalName, out isFunction, out isInvalid);
		}

		/// <summary>
		/// The defined name with a range. Names here are the ones formulas created (functions, unknown names), which have no range.
		/// </summary>
		internal TXlsNamedRange GetNamedRange(string name, int refersToSheetIndex, int localSheetIndex)
		{
			for (int i = 1; i <= NamedRangeCount; i++)
			{
				TXlsNamedRange n = GetNamedRange(i);
				// NameSheetIndex must equal localSheetIndex. A negative refersToSheetIndex accepts
				// a name that refers to any sheet.
				if (string.Equals(n.Name, name, System.StringComparison.CurrentCultureIgnoreCase) && n.NameSheetIndex == localSheetIndex && (refersToSheetIndex < 0 || n.SheetIndex == refersToSheetIndex)) return n;
			}
			return null;
		}

		/// <summary>
		/// The what-if table (TABLE()) the cell is in. A workbook made in memory has none.
		/// </summary>
		internal TXlsCellRange GetWhatIfTable(int sheet, int row, int col, out TCellAddress rowInputCell, out TCellAddress colInputCell)
		{
			rowInputCell = null;
			colInputCell = null;
			return null;
		}

		internal object EvaluateNamedRange(int nameIndex, int sheetIndex, EvalStack stack, EvalOptions options, CellInfo cell)
		{
			string externalName;
			bool isFunction, isInvalid;
			// nameIndex arrives 0 based and GetNameTokens is 1 based, hence the + 1.
			ParsedTokens tokens = GetNameTokens(nameIndex + 1, out externalName, out isFunction, out isInvalid);
			if (tokens == null) return TFlxFormulaErrorValue.ErrName;
			// Evaluating at row 0, column 0 makes relative references in the name act as offsets
			// from A1. A sheet index below 1 uses the active sheet.
			return tokens.EvaluateFormula(new EvalContext(this, sheetIndex < 1 ? ActiveSheet : sheetIndex, 0, 0), stack, options, cell);
		}
		#endregion

		#region User defined functions
		private UdfRegistry udfRegistry;

		/// <summary>
		/// The functions formulas can call by name besides Excel's own: the Analysis ToolPak add-in, which is always there,
		/// and the ones added with AddUserDefinedFunction.
		/// </summary>
		private UdfRegistry Udfs
		{
			get
			{
				// Built on first use. The Analysis ToolPak functions are added first, and
				// functions from AddUserDefinedFunction go into the same registry.
				if (udfRegistry == null)
				{
					udfRegistry = new UdfRegistry();
					foreach (TUserDefinedFunction f in FlexCel.AddinFunctions.AnalysisToolPak.CreateFunctions())
					{
						udfRegistry.Add(new UdfRegistration(TUserDefinedFunctionLocation.External, f));
					}
				}
				return udfRegistry;
			}
		}

		internal void AddUserDefinedFunction(TUserDefinedFunctionLocation location, TUserDefinedFunction function)
		{
			Udfs.Add(new UdfRegistration(location, function));
		}

		internal UdfRegistration FindUdf(string functionName)
		{
			return Udfs.FindByAnyName(functionName);
		}

		internal bool IsDefinedFunction(string functionName)
		{
			return Udfs.GetValue(functionName) != null || FindUdf(functionName) != null;
		}

		internal object EvaluateUserDefinedFunction(string functionName, TUdfEventArgs arguments, object[] parameters)
		{
			UdfRegistration udf = Udfs.GetValue(functionName);
			// An exact lookup comes first. If it fails, any of the function's other names is
			// tried.
			if (udf == null) udf = FindUdf(functionName);
			if (udf == null) return TFlxFormulaErrorValue.ErrName; //the function's name token has reported it missing and given an error for its name
			return udf.Function.Evaluate(arguments, parameters);
		}

		private readonly Stack<ReadContext> callContexts = new Stack<ReadContext>();

		/// <summary>
		/// Keeps the state of the calculation while a user defined function runs, so the cells it reads are calculated with it.
		/// </summary>
		internal void PushCallContext(EvalOptions options, CellInfo cell)
		{
			ReadContext context = new ReadContext();
			context.Options = options;
			context.State = cell;
			// Every push must be matched by a PopCallContext, or later reads will pick up the
			// state of a finished call.
			callContexts.Push(context);
		}

		internal void PopCallContext()
		{
			callContexts.Pop();
		}

		/// <summary>
		/// The state of the calculation that is running, or a new one when none is.
		/// </summary>
		internal ReadContext GetReadContext()
		{
			// When no call is running, a new context is returned without being pushed, so nothing
			// needs to pop it.
			if (callContexts.Count > 0) return callContexts.Peek();
			ReadContext context = new ReadContext();
			context.State = new CellInfo();
			return context;
		}
		#endregion
	}
}
