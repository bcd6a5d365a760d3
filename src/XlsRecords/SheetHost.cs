namespace XlsRecords
{
	/// <summary>
	/// The workbook the sheets live in: finds which defined names formulas still use before names are deleted,
	/// and moves the name references once they are.
	/// </summary>
	internal class SheetHost
	{
		private WorkbookModel workbook;

		internal SheetHost(WorkbookModel aWorkbook)
		{
			workbook = aWorkbook;
		}

		internal WorkbookModel GetWorkbookModel()
		{
			return workbook;
		}

		/// <summary>
		/// First pass: the names are still in place, so the notice can find the formulas that use
		/// them.
		/// </summary>
		internal ChangeNotice PrepareNameDeletion(int firstSheet, int sheetCount)
		{
			NamedRangeList names = workbook.GetNamedRanges();
			ChangeNotice notice = new ChangeNotice(names.Count, workbook.GetExternSheets(), names);
			workbook.UpdateForDeletedNames(firstSheet, sheetCount, notice);
			return notice;
		}

		internal void ApplyNameDeletion(int firstSheet, int sheetCount, ChangeNotice notice)
		{
			// Second pass: it must get the same notice PrepareNameDeletion returned, now marked as
			// deleted.
			notice.NamesDeleted = true;
			workbook.UpdateForDeletedNames(firstSheet, sheetCount, notice);
		}
	}
}
