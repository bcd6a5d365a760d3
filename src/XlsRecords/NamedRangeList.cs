/*
 * Keeps the workbook's defined names as a list of NameRecord, each scoped to a sheet index or to
 * -1 for a workbook-wide name. Inserting and deleting sheets shifts those indexes. Removals go
 * through a ChangeNotice from SheetHost: PrepareNameDeletion first, then removals marked on the
 * notice, then ApplyNameDeletion when anything was removed. Names the notice reports as referenced
 * are kept instead, either made global or duplicated. Name comparisons ignore case.
 */
using System;
using FlexCel.Core;
using Support;

namespace XlsRecords
{
	internal partial class NamedRangeList : ItemList<NameRecord>, IIndexedItems
	{
		/// <summary>
		/// Option bit that marks a built-in name. When it is set, ApplyOptionFlags calls
		/// ClearHeaderFooter on the workbook.
		/// </summary>
		private const int BuiltInNameOption = 32;
		private WorkbookModel sheetContext;
		/// <summary>The workbook the names belong to.</summary>
		internal WorkbookModel Workbook { get { return sheetContext; } }

		public NamedRangeList(WorkbookModel globals) :base()
		{
			sheetContext = globals;
		}
		#region Helper functions

		internal static void ApplyOptionFlags(int tOptionFlags, WorkbookModel globals)
		{
			if ((tOptionFlags & BuiltInNameOption) != 0) globals.ClearHeaderFooter();
		}

        /// <summary>
        /// Passes the move to the formula of every non-null name. NotifyRangeCopied does the same
        /// through ApplyFormulaUnchecked.
        /// </summary>
        internal void NotifyRangeMoved(FlexCel.Core.TXlsCellRange range, int cpToUpdateBound, int cpChange, ObjectLinkInfo ifmtFilePos)
        {
            int count = Count;
            for (int i = 0; i < count; i++)
            {
                NameRecord name = this[i];
                if (name != null) name.ApplyFormula(range, cpToUpdateBound, cpChange, ifmtFilePos);
            }
        }

        internal void NotifyRangeCopied(FlexCel.Core.TXlsCellRange range, int ccpToUpdateBound, int ccpChange, ObjectLinkInfo ifmtFilePos)
        {
            int count = Count;
            for (int i = 0; i < count; i++)
            {
                NameRecord name = this[i];
                if (name != null) name.ApplyFormulaUnchecked(range, ccpToUpdateBound, ccpChange, ifmtFilePos);
            }
        }


        /// <summary>
        /// Copies names scoped to sheetIndex into blockSize new sheets starting at blockPosition.
        /// Every existing name's sheet index first goes through ShiftSheetIndex for the inserted
        /// block. The source count is read once, so the loop bound stays fixed.
        /// </summary>
        internal void CopyNamesToRange(int sheetIndex, int blockPosition, int blockSize, ObjectLinkInfo ifmtFilePos, bool updateFilter)
		{
			int oldFormatsCount = ifmtFilePos.GetPrimaryRange().Count;
			int count = Count;
			for (int i = count - 1; i >= 0; i--) this[i].ShiftSheetIndex(blockPosition, blockSize);
            for (int i = 0; i < oldFormatsCount; i++)
            {
                // A source name qualifies when it is scoped to sheetIndex, or when it is global,
                // its formula maps to FirstIndex and SecondIndex holds no name of that name. The
                // internal filter database name is copied only when updateFilter is set.
                if (sheetIndex >= 0 && IsNameForSheet(sheetIndex, ifmtFilePos, i)
                    && ( updateFilter || ifmtFilePos.GetPrimaryRange()[i].get_Name() != FlexCel.Core.TXlsNamedRange.GetInternalName(FlexCel.Core.InternalNameRange.Filter_DataBase) 
                  ))
                {
                    for (int j = 0; j < blockSize; j++)
                    {
                        // ObjectId selects the target sheet before each clone. A clone is added
                        // only when SecondIndex has no name of that name yet, but the option flags
                        // are applied for every copy.
                        ifmtFilePos.ObjectId = blockPosition + j;
                        NameRecord nfmt = (BiffRecord.Clone(ifmtFilePos.GetPrimaryRange()[i], ifmtFilePos) as NameRecord).ApplyFormulaContext(ifmtFilePos);
                        if (!ExistsNameInSheet(ifmtFilePos.SecondIndex, nfmt.get_Name())) Add(nfmt);
                        ApplyOptionFlags(ifmtFilePos.GetPrimaryRange()[i].get_OptionFlags(), ifmtFilePos.Workbook);
                    }
                }
            }
        }
			

		private bool IsNameForSheet(int sheetIndex, ObjectLinkInfo ifmtFilePos, int i)
		{
			return (ifmtFilePos.GetPrimaryRange()[i].SheetIndex == sheetIndex || ifmtFilePos.GetPrimaryRange()[i].SheetIndex == -1 && ifmtFilePos.GetPrimaryRange()[i].MapSingleRefIndex(ifmtFilePos.GetPrimaryFormula()) == ifmtFilePos.FirstIndex && !ExistsNameInSheet(ifmtFilePos.SecondIndex, ifmtFilePos.GetPrimaryRange()[i].get_Name()));
		}

		/// <summary>
		/// True when a global name other than the one at index matches name.
		/// </summary>
		private bool ExistsGlobalNameExcept(int index, string name)
		{
			for (int i = Count - 1; i >= 0; i--)	
			{
				if (i == index) continue;
				if (this[i].SheetIndex == -1 && string.Equals(this[i].get_Name(), name, StringComparison.InvariantCultureIgnoreCase)) return true;
			}
			return false;
		}

		private bool ExistsNameInSheet(int sheetIndex, string name)
		{
			for (int i = Count - 1; i >= 0; i--)	
			{
				if (this[i].SheetIndex == sheetIndex && string.Equals(this[i].get_Name(), name, StringComparison.InvariantCultureIgnoreCase)) return true;
			}
			return false;
		}

		/// <summary>
		/// These lookups scan from the end, so with duplicate names the last one wins.
		/// IndexOfNameInSheet returns -1 when the name is absent.
		/// </summary>
		internal NameRecord FindNameInSheet(int sheetIndex, string name)
		{
			for (int i = Count - 1; i >= 0; i--) if (this[i].SheetIndex == sheetIndex && string.Equals(this[i].get_Name(), name, StringComparison.InvariantCultureIgnoreCase)) return this[i] ;
			return null;
		}
		
		internal int IndexOfNameInSheet(int sheetIndex, string name)
		{
			for (int i = Count - 1; i >= 0; i--) if (this[i].SheetIndex == sheetIndex && string.Equals(this[i].get_Name(), name, StringComparison.InvariantCultureIgnoreCase)) return i;
			return -1;
		}

		/// <summary>
		/// Renames entry i only when another global name clashes with it. It tries ref?0_Name,
		/// ref?1_Name and so on, each built from the original name, until one is free.
		/// </summary>
		private void MakeUniqueGlobalName(int i)
		{
			int num = 0;
			string currName = this[i].get_Name();
			string name = currName;
			while (ExistsGlobalNameExcept(i, name))
			{
				name = "ref?" + num + "_" + currName;
				++num;
			}
			if (num == 0) return;
			this[i].set_Name(name);
		}

		private void DuplicateNameAt(int i)
		{
			this[i] = this[i].Duplicate();
		}

		/// <summary>
		/// Always returns true, so removal depends only on whether the ChangeNotice reports the
		/// name as referenced.
		/// </summary>
		internal static bool CanRemoveAt(int tSheetIndex)
		{
			return true;
		}

		/// <summary>
		/// Deletes quantityToDelete sheets from positionStartDelete. Scanning backwards leaves the
		/// indexes below i unchanged after RemoveAt, so i still matches the index the notice was
		/// prepared with. An unreferenced name scoped to a deleted sheet is removed; a referenced
		/// one is renamed uniquely and made global. Every other name's sheet index goes through
		/// ShiftSheetIndex with -quantityToDelete.
		/// </summary>
		internal void RemoveRangeAndShift(int positionStartDelete, int quantityToDelete, SheetHost sheet)
		{
			ChangeNotice deletedNames = sheet.PrepareNameDeletion(positionStartDelete, quantityToDelete);
			for (int i = Count - 1; i >= 0; i--)
			{
				if (this[i].SheetIndex >= positionStartDelete && this[i].SheetIndex < positionStartDelete + quantityToDelete )
				{
					if (!deletedNames.IsReferenced(i) && CanRemoveAt(i))
					{
						items.RemoveAt(i);
						deletedNames.MarkDeleted(i);
					}
					else
					{
						MakeUniqueGlobalName(i);
						this[i].SheetIndex = -1;
					}
				}
				else
				{
					this[i].ShiftSheetIndex(positionStartDelete, -quantityToDelete);
				}
			}

			if (deletedNames.HasDeletions()) sheet.ApplyNameDeletion(positionStartDelete, quantityToDelete, deletedNames);
		}

		/// <summary>
		/// Runs ApplyFormulaVisitor with the deletion notice on every name scoped outside the
		/// deleted block.
		/// </summary>
		internal void ApplyShiftOutside(int positionStartDelete, int quantityToDelete, ChangeNotice deletedNames)
		{
			for (int i = Count - 1; i >= 0; i--)
			{
				if (this[i].SheetIndex < positionStartDelete || this[i].SheetIndex >= positionStartDelete + quantityToDelete)
				{
					this[i].ApplyFormulaVisitor(deletedNames);
				}
			}
		}

		/// <summary>
		/// Replaces a name with the same scope and name in place and returns its index, or appends
		/// a new name and returns Count - 1. The match uses CurrentCultureIgnoreCase and returns
		/// before the validity check, so only an appended name can raise ErrInvalidName.
		/// </summary>
		internal int SetNamedRange(FlexCel.Core.TXlsNamedRange range, FlexCel.Core.ExcelFile xls, WorkbookModel globals)
		{
			int count = Count;
			bool resetValid;

            bool validName = FlexCel.Core.TXlsNamedRange.IsValidRangeName(range.Name, out resetValid);
			// When IsValidRangeName sets resetValid, the built-in bit is added before any record
			// is built.
			if (resetValid) range.OptionFlags |= BuiltInNameOption;

			for (int i = 0; i < count; i++)
			{
				int sheetIndex = this[i].SheetIndex;
				if (sheetIndex == range.NameSheetIndex && string.Equals(this[i].get_Name(), range.Name, StringComparison.CurrentCultureIgnoreCase))
				{
					this[i] = new NameRecord(range, xls, globals);
					return i;
				}

			}
            if (!validName)
            {
                ErrorHandler.ThrowException(FlexCel.XlsAdapter.XlsErr.ErrInvalidName, new object[] { Convert.ToString(range.Name) });
            }
			Add(new NameRecord(range, xls, globals));
			ApplyOptionFlags(range.OptionFlags, globals);
			return Count - 1;
		}

		/// <summary>
		/// Returns false with the index of an existing entry of the same scope and name. Otherwise
		/// it appends the name and returns true with the new index.
		/// </summary>
		internal bool TryAddName(NameRecord name, out int index)
		{
			int count = Count;
			for (int i = 0; i < count; i++)
			{
				int sheetIndex = this[i].SheetIndex;
				if (sheetIndex == name.SheetIndex && string.Equals(this[i].get_Name(), name.get_Name(), StringComparison.CurrentCultureIgnoreCase))
				{
					index = i;
					return false;
				}
			}

			Add(name);
			index = Count - 1;
			return true;
		}
		
		
		/// <summary>
		/// The name is checked before the index, so an invalid name is reported even when the index
		/// is also out of range.
		/// </summary>
		internal void ReplaceNamedRangeAt(int index, FlexCel.Core.TXlsNamedRange range, FlexCel.Core.ExcelFile xls, WorkbookModel globals)
		{
            bool resetValid;
            bool validName = FlexCel.Core.TXlsNamedRange.IsValidRangeName(range.Name, out resetValid);
            if (!validName)
            {
                ErrorHandler.ThrowException(FlexCel.XlsAdapter.XlsErr.ErrInvalidName, new object[] { Convert.ToString(range.Name) });
            }

			if (index < 0 || index >= Count)
			    ErrorHandler.ThrowException(FlexCel.XlsAdapter.XlsErr.ErrInvalidIndex, new object[] { index, "Index", 0, this.Count - 1 });
            if (resetValid) range.OptionFlags |= BuiltInNameOption;
			this[index] = new NameRecord(range, xls, globals);
            ApplyOptionFlags(range.OptionFlags, globals);
		}

        /// <summary>
        /// An unreferenced name is removed and the deletion is applied at once. A referenced name
        /// stays, replaced by its Duplicate().
        /// </summary>
        internal void RemoveNameAt(int i, SheetHost sheet)
        {
            if (i < 0 || i >= Count)
                ErrorHandler.ThrowException(FlexCel.XlsAdapter.XlsErr.ErrInvalidIndex, new object[] { i, "Index", 0, this.Count - 1 });

            ChangeNotice deletedNames = sheet.PrepareNameDeletion(-1, 0);

            if (!deletedNames.IsReferenced(i) && CanRemoveAt(i))
            {
                items.RemoveAt(i);
                deletedNames.MarkDeleted(i);
                sheet.ApplyNameDeletion(-1, 0, deletedNames);
                return;
            }

            DuplicateNameAt(i);

        }

        /// <summary>
        /// Removes names that are neither referenced nor have a formula. It scans backwards over
        /// the notice's count so that each removal leaves the indexes still to be checked
        /// unchanged.
        /// </summary>
        internal void RemoveUnusedNames(SheetHost sheet)
        {
            ChangeNotice deletedNames = sheet.PrepareNameDeletion(-1, 0);
            for (int i = deletedNames.get_Count() - 1; i >= 0; i--)
            {
                if (!deletedNames.IsReferenced(i) && !this[i].get_HasFormula() && CanRemoveAt(i))
                {
                    items.RemoveAt(i);
                    deletedNames.MarkDeleted(i);
                }
            }

            if (deletedNames.HasDeletions()) sheet.ApplyNameDeletion(-1, 0, deletedNames);
        }

		#endregion

		#region IIndexedItems Members

		public int GetCount()
		{
			return Count;
		}

		public string GetNameAt(int i)
		{
			return this[i].get_Name();
		}

		/// <summary>
		/// The item reported for a name is its sheet index, which is -1 for global names.
		/// </summary>
		public int GetItemAt(int i)
		{
			return this[i].SheetIndex;
		}

	
		#endregion

        /// <summary>
        /// Matches only procedure names. If none has this name, a name from CreateNamedWithError is
        /// appended, even when a non-procedure name of that name exists.
        /// </summary>
        internal int FindOrAddName(string name, bool builtIn)
        {
            for (int i = 0; i < Count; i++)
            {
                NameRecord range = this[i];
                if (!range.get_IsProcedure()) continue;
                if (String.Equals(range.get_Name(), name, StringComparison.InvariantCultureIgnoreCase))
                {
                    return i;
                }
            }
            Add(NameRecord.CreateNamedWithError(name, builtIn));
            return Count - 1;
        }

        /// <summary>
        /// Gives namedRange.Text to the first matching name that has no comment yet, so repeated
        /// calls fill same-named entries in order. A comment with no free match is dropped.
        /// </summary>
        internal void ApplyComment(TextPairRecord namedRange)
        {
            if (namedRange == null) return;
            int c = Count;
            if (c == 0) return;
            for (int i = 0; i < c; i++)
            {
                NameRecord rg = this[i];
                if (rg.Comment != null) continue;
                if (String.Equals(rg.get_Name(), namedRange.Name, StringComparison.InvariantCultureIgnoreCase))
                {
                    rg.Comment = namedRange.Text;
                    return;
                }
            }
        }

    }

}
