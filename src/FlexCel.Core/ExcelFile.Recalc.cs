using System;

namespace FlexCel.Core
{
	/// <summary>
	/// Recalculation of all the formulas of a workbook, alone or with the workbooks of its workspace.
	/// </summary>
	public abstract partial class ExcelFile
	{
		/// <summary>The linked workbooks this one is calculated with; set by TWorkspace.Add.</summary>
		public TWorkspace Workspace { get; set; }

		private bool recalcContext;
		private TUnsupportedFormulaList unsupportedList;
		private TCellAddress recalcCell;

		/// <summary>True when formulas that refer to themselves are calculated by iterations.</summary>
		public bool OptionsRecalcCircularReferences { get; set; }

		/// <summary>The most iterations a calculation of circular references makes.</summary>
		public int OptionsRecalcMaxIterations { get; set; } = 100;

		/// <summary>The iterations stop once no value changes more than this.</summary>
		public double OptionsRecalcMaxChange { get; set; } = 0.001;

		/// <summary>The cell being calculated: what its formula can't calculate is reported at it.</summary>
		internal void SetRecalcCell(TCellAddress cell)
		{
			recalcCell = cell;
		}

		/// <summary>Every recalculation here calculates all the formulas, so there are no cells to mark as changed.</summary>
		internal void ForceGlobalRecalc()
		{
		}

		/// <summary>True while a workspace recalculates: linked files the workspace doesn't hold yet are asked for with LoadLinkedFile.</summary>
		internal void SetRecalcContext(bool value)
		{
			recalcContext = value;
		}

		public void Recalc()
		{
			Recalc(true);
		}

		/// <summary>Calculates every formula of the workbook (of all the workspace when it is in one) and keeps the results in the formulas.</summary>
		public void Recalc(bool forced)
		{
			if (Workspace != null) Workspace.Recalc(forced);
			else Recalc(forced, null);
		}

		/// <summary>Recalculates and returns the formulas that could not be calculated (missing functions, circular references, missing linked files).</summary>
		public TUnsupportedFormulaList RecalcAndVerify()
		{
			if (Workspace != null) return Workspace.RecalcAndVerify();
			TUnsupportedFormulaList Result = new TUnsupportedFormulaList();
			Recalc(true, Result);
			return Result;
		}

		internal void Recalc(bool forced, TUnsupportedFormulaList aUnsupportedFormulas)
		{
			int active = ActiveSheet;
			unsupportedList = aUnsupportedFormulas;
			try
			{
				for (int sheet = 1; sheet <= SheetCount; sheet++)
				{
					ActiveSheet = sheet;
					int rows = GetRowCount(sheet);
					for (int row = 1; row <= rows; row++)
					{
						int cols = ColCountInRow(row);
						for (int index = 1; index <= cols; index++)
						{
							int col = ColFromIndex(sheet, row, index);
							int XF = -1;
							TFormula f = GetCellValue(sheet, row, col, ref XF) as TFormula;
							if (f == null) continue;
							recalcCell = new TCellAddress(GetSheetName(sheet), row, col, false, false);
							f.Result = EvaluateCell(sheet, row, col, null, null);
						}
					}
				}
			}
			finally
			{
				ActiveSheet = active;
				unsupportedList = null;
				recalcCell = null;
			}
		}

		/// <summary>Lets formulas of this workbook call userDefinedFunction by its name.</summary>
		public void AddUserDefinedFunction(TUserDefinedFunction userDefinedFunction)
		{
			AddUserDefinedFunction(Support.TUserDefinedFunctionLocation.Internal, userDefinedFunction);
		}
	}
}
