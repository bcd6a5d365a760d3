/*
 * Keeps a workbook's list of external book records and the sheet-reference entries that point into
 * them; each entry holds a book index plus a first and last sheet index. Formulas address sheets
 * by an entry's position (sheetRef). The find-or-add methods return existing positions for
 * repeated requests instead of adding duplicates. One book may be the self-reference, whose
 * position is cached in localBookIndex and which makes an entry count as local; negative book
 * indexes count as local too. Import methods copy references from the table returned by
 * link.GetPrimaryFormula() into this one, and Write emits the entries after the books only when at
 * least one book exists.
 */
using System;
using FlexCel.Core;

namespace XlsRecords
{
    internal class ExternSheetTable
    {
        private ExternalBookList externalBooks;
        private ExternSheetEntryList sheetEntries;
        /// <summary>
        /// Position of the self-reference book in externalBooks, or -1 until AddSupBook adds one.
        /// </summary>
        private int localBookIndex;

        internal ExternSheetTable()
        {
            externalBooks = new ExternalBookList();
            sheetEntries = new ExternSheetEntryList();
            localBookIndex = -1;
        }

        internal long GetSize()
        {
            long size = externalBooks.TotalRecordSize();
            // Entries are counted only when a book exists, matching Write, which skips them
            // otherwise.
            if (externalBooks.Count > 0) size += sheetEntries.GetDataSize();
            return size;
        }

        internal int Count
        {
            get { return sheetEntries.Count; }
        }

        internal ExternalBookList SupBooks()
        {
            return externalBooks;
        }

        internal void Write(IBinaryWriter writer, RecordWriteContext context)
        {
            externalBooks.WriteRecords(writer, context, 0);

            if (externalBooks.Count > 0)
            {
                sheetEntries.WriteEntries(writer, context);
            }
        }

        internal void AddSupBook(ExternalBookRecord book)
        {
            externalBooks.Add(book);
            // A later self-reference book replaces the cached position.
            if (book.IsSelfReference()) localBookIndex = externalBooks.Count - 1;
        }

        internal void AddXtiEntry(ExternSheetRecord record)
        {
            sheetEntries.ReadEntries(record);
        }

        internal void AddExternalName(DefinedNameRecord name)
        {
            // External names attach to the most recently added book, so a book must be loaded
            // before its names. With no book the file is rejected as invalid.
            if (externalBooks.Count <= 0) ErrorHandler.ThrowException(FlexCel.XlsAdapter.XlsErr.ErrExcelInvalid);
            externalBooks[externalBooks.Count - 1].AddExternalName(name);
        }

        internal void FindOrAddNameRef(string name, out int sheetRef, out int nameIndex)
        {
            int bookIndex = GetAddInBookIndex();

            nameIndex = FindOrAddAddInName(bookIndex, name);
            // The reference uses an entry for the add-in book with both sheet indexes 65534, which
            // is added once and then reused.
            sheetRef = FindEntry(bookIndex, 65534, 65534);
            if (sheetRef < 0) sheetRef = sheetEntries.Add(new ExternSheetEntry(bookIndex, 65534, 65534));
        }

        internal void UpdateLastBookRange(int sheetIndex, int sheetCount)
        {
            sheetEntries.AdjustSheetIndexes(sheetIndex, sheetCount, externalBooks);
            // Besides the entries being remapped, the self-reference book's own sheet count is
            // updated when that book exists.
            if (localBookIndex >= 0) externalBooks[localBookIndex].SetSheetCount(sheetCount);
        }

        private bool IsLocalBook(int bookIndex)
        {
            // A negative book index counts as local, which covers localBookIndex still being -1
            // when there is no self-reference book.
            if (bookIndex < 0) return true;
            if (bookIndex >= externalBooks.Count) return false;

            return externalBooks[bookIndex].IsSelfReference();
        }

        private string GetBookName(int bookIndex)
        {
            if (bookIndex < 0) return null;
            if (bookIndex >= externalBooks.Count) return null;

            return externalBooks[bookIndex].GetFirstName();
        }

        internal bool IsInternalSheet(int sheetRef)
        {
            if (sheetRef >= sheetEntries.Count) ErrorHandler.ThrowException(FlexCel.XlsAdapter.XlsErr.ErrInvalidNamedRange, sheetRef, "Sheet Reference", 0, sheetEntries.Count - 1);
            return IsLocalBook(sheetEntries[sheetRef].BookIndex);
        }

        private bool IsAddInBook(int bookIndex)
        {
            if (bookIndex < 0 || bookIndex >= externalBooks.Count) return false;
            return externalBooks[bookIndex].IsAddIn();
        }

        internal bool IsAddInSheet(int sheetRef)
        {
            if (sheetRef >= sheetEntries.Count) ErrorHandler.ThrowException(FlexCel.XlsAdapter.XlsErr.ErrInvalidNamedRange, sheetRef, "Sheet Reference", 0, sheetEntries.Count - 1);
            return IsAddInBook(sheetEntries[sheetRef].BookIndex);
        }

        internal int GetSingleSheetIndex(int sheetRef)
        {
            // 65535 and -1 mean no sheet reference and give -1, the same result as a range or an
            // external entry.
            if (sheetRef == 65535 || sheetRef == -1) return -1;
            if (sheetRef >= sheetEntries.Count) ErrorHandler.ThrowException(FlexCel.XlsAdapter.XlsErr.ErrInvalidNamedRange, sheetRef, "Sheet Reference", 0, sheetEntries.Count - 1);

            // A sheet index is returned only for a local entry that covers exactly one sheet.
            if (IsLocalBook(sheetEntries[sheetRef].BookIndex) && sheetEntries[sheetRef].FirstSheet == sheetEntries[sheetRef].LastSheet) return sheetEntries[sheetRef].FirstSheet;

            return -1;
        }

        internal IndexPair GetSheetRange(int sheetRef)
        {
            if (sheetRef >= sheetEntries.Count) ErrorHandler.ThrowException(FlexCel.XlsAdapter.XlsErr.ErrInvalidNamedRange, sheetRef, "Sheet Reference", 0, sheetEntries.Count - 1);
            if (IsLocalBook(sheetEntries[sheetRef].BookIndex)) return new IndexPair(sheetEntries[sheetRef].FirstSheet, sheetEntries[sheetRef].LastSheet);
            // A non-local entry gives first 0 and last -1, an empty range.
            return new IndexPair(0, -1);
        }

        internal void EnsureSelfBook(int sheetCount)
        {
            // A self-reference book is added only when none is cached, so repeated calls add at
            // most one.
            if (localBookIndex < 0) AddSupBook(new ExternalBookRecord(sheetCount));
        }

        private int GetAddInBookIndex()
        {
            for (int i = 0; i < externalBooks.Count; i++)
            {
                // Reuses the first add-in book; otherwise a new one is appended at the end.
                if (IsAddInBook(i)) return i;
            }
            AddSupBook(ExternalBookRecord.CreateAddInBook());
            return externalBooks.Count - 1;
        }

        private int FindOrAddExternalBook(string fileName, string firstSheet, string lastSheet, out int firstIndex, out int lastIndex)
        {
            int bookIndex;

            for (bookIndex = 0; bookIndex < externalBooks.Count; bookIndex++)
            {
                ExternalBookRecord book = externalBooks[bookIndex];
                // File names match ignoring case, and add-in books are skipped even when their
                // first name matches.
                if (!book.IsAddIn() && String.Equals(book.GetFirstName(), fileName, StringComparison.InvariantCultureIgnoreCase))
                {
                    // The sheet names are found or appended in that book, and their positions
                    // become the entry's first and last indexes.
                    firstIndex = book.FindOrAddSheetName(firstSheet);
                    lastIndex = book.FindOrAddSheetName(lastSheet);
                    return bookIndex;
                }
            }

            ExternalBookRecord newBook = ExternalBookRecord.CreateWorkbookLink(fileName, firstSheet);
            AddSupBook(newBook);
            firstIndex = newBook.FindOrAddSheetName(firstSheet);
            lastIndex = newBook.FindOrAddSheetName(lastSheet);
            return externalBooks.Count - 1;
        }

        private int FindOrAddAddInName(int bookIndex, string name)
        {
            for (int i = 0; i < externalBooks[bookIndex].ExternalNames.Count; i++)
            {
                DefinedNameRecord definedName = externalBooks[bookIndex].ExternalNames[i];
                if (String.Equals(definedName.Name, name, StringComparison.InvariantCultureIgnoreCase)) return i;
            }

            // New names are stored upper-cased with the invariant culture, and lookups ignore
            // case, so names that differ only in case share one slot.
            externalBooks[bookIndex].ExternalNames.Add(DefinedNameRecord.CreateNameWithTrailer(name.ToUpper(System.Globalization.CultureInfo.InvariantCulture)));
            return externalBooks[bookIndex].ExternalNames.Count - 1;
        }

        internal int FindOrAddLocalName(int sheetRef, string name) //gets externan name idx
        {
            // The stored sheet index is one above the sheet. FirstSheet 2 gives 3, and FirstSheet
            // 65534 gives 65535, which becomes 0.
            int sheetIndex = sheetEntries[sheetRef].FirstSheet + 1; //we will always go down one.
            if (sheetIndex == 65535) sheetIndex = 0;

            int bookIndex = sheetEntries[sheetRef].BookIndex;
            for (int i = 0; i < externalBooks[bookIndex].ExternalNames.Count; i++)
            {
                DefinedNameRecord definedName = externalBooks[bookIndex].ExternalNames[i];
                // A match needs the same stored sheet index and the same name ignoring case; the
                // result is a 0-based position in the book's name list.
                if (definedName.ReadSheetIndex() == sheetIndex && String.Equals(definedName.Name, name, StringComparison.InvariantCultureIgnoreCase)) return i;
            }

            externalBooks[bookIndex].ExternalNames.Add(DefinedNameRecord.CreateNameWithIndex(sheetIndex, name.ToUpper(System.Globalization.CultureInfo.InvariantCulture)));
            return externalBooks[bookIndex].ExternalNames.Count - 1;
        }

        private int FindEntry(int bookIndex, int firstSheet, int lastSheet)
        {
            for (int i = 0; i < sheetEntries.Count; i++)
            {
                if (sheetEntries[i].BookIndex == bookIndex && sheetEntries[i].FirstSheet == firstSheet && sheetEntries[i].LastSheet == lastSheet) return i;
            }
            return -1;
        }

        private int FindExternalName(int bookIndex, DefinedNameRecord name)
        {
            DefinedNameCollection names = externalBooks[bookIndex].ExternalNames;
            for (int i = 0; i < names.Count; i++)
            {
                // Names are compared by their raw record bytes, so any difference in stored data
                // keeps them distinct.
                if (ByteBufferHelper.BytesEqual(names[i].fData, name.fData)) return i;
            }

            return -1;
        }

        internal int AddSheet(int sheetCount, int sheet)
        {
            return AddSheet(sheetCount, sheet, sheet);
        }

        internal int AddSheet(int sheetCount, int firstSheet, int lastSheet)
        {
            // An existing local entry is looked up before the self-reference book is ensured, so a
            // match returns without any change to the table.
            int entryIndex = FindEntry(localBookIndex, firstSheet, lastSheet);
            if (entryIndex >= 0) return entryIndex;

            EnsureSelfBook(sheetCount);
            sheetEntries.Add(new ExternSheetEntry(localBookIndex, firstSheet, lastSheet));
            return sheetEntries.Count - 1;
        }

        internal int GetOrAddExternalSheet(string fileName, string firstSheet, string lastSheet)
        {
            int firstIndex;
            int lastIndex;
            // The book and its sheet names are found or appended first; then an entry with the
            // resulting sheet positions is reused or appended.
            int bookIndex = FindOrAddExternalBook(fileName, firstSheet, lastSheet, out firstIndex, out lastIndex);

            int entryIndex = FindEntry(bookIndex, firstIndex, lastIndex);
            if (entryIndex >= 0) return entryIndex;

            sheetEntries.Add(new ExternSheetEntry(bookIndex, firstIndex, lastIndex));
            return sheetEntries.Count - 1;
        }

        internal int GetOrAddSheetRange(int bookIndex, string firstSheet, string lastSheet)
        {
            // Unlike GetOrAddExternalSheet, the book must already exist at bookIndex.
            int firstIndex = externalBooks[bookIndex].FindOrAddSheetName(firstSheet);
            int lastIndex = externalBooks[bookIndex].FindOrAddSheetName(lastSheet);

            int entryIndex = FindEntry(bookIndex, firstIndex, lastIndex);
            if (entryIndex >= 0) return entryIndex;

            sheetEntries.Add(new ExternSheetEntry(bookIndex, firstIndex, lastIndex));
            return sheetEntries.Count - 1;
        }

        internal int ImportXti(int sheetRef, ObjectLinkInfo link)
        {
            // Values below 0, or at 65535 and above, are not entry positions and pass through
            // unchanged.
            if (sheetRef < 0 || sheetRef >= 65535) return sheetRef; //No idx change if this is not a ExternSheet.

            // The entry is read from the source table, not from this one.
            ExternSheetEntry entry = link.GetPrimaryFormula().sheetEntries[sheetRef];
            if (link.GetPrimaryFormula().IsLocalBook(entry.BookIndex))
            {
                // A single-sheet reference to link.FirstIndex maps straight to link.SecondIndex in
                // the destination.
                if (entry.FirstSheet == link.FirstIndex && entry.LastSheet == link.FirstIndex) return AddSheet(link.DestinationWorkbook.get_SheetCount(), link.SecondIndex);
                int first = Math.Min(entry.FirstSheet, entry.LastSheet);
                int last = Math.Max(entry.FirstSheet, entry.LastSheet);
                if (last >= link.SourceWorkbook.get_SheetCount()) return -1;

                // Any other local range is located by name. Its first sheet must be found in the
                // destination by an exact name match, and each later sheet must follow in the same
                // order with the same name.
                String sname = link.SourceWorkbook.GetSheetName(first);

                int curPos = -1;
                for (int i = 0; i < link.DestinationWorkbook.get_SheetCount(); i++)
                {
                    if (link.DestinationWorkbook.GetSheetName(i) == sname)
                    {
                        curPos = i;
                        break;
                    }
                }
                if (curPos < 0) return -1;

                int shift = curPos + 1;
                for (int i = first + 1; i <= last; i++)
                {
                    // A gap, a reordering, or running past either workbook's sheet count makes the
                    // range unmappable, and -1 is returned.
                    if (shift >= link.DestinationWorkbook.get_SheetCount() || i >= link.SourceWorkbook.get_SheetCount() || link.DestinationWorkbook.GetSheetName(shift) != link.SourceWorkbook.GetSheetName(i)) return -1;
                    shift++;
                }

                // For example, source sheets 1 to 3 named B, C and D, with B at destination
                // position 4, require C at 5 and D at 6 and give an entry for 4 to 6.
                return AddSheet(link.DestinationWorkbook.get_SheetCount(), curPos, curPos + last - first);
            }

            // External references reuse or copy the source book, then keep the source entry's
            // sheet indexes unchanged.
            int bookIndex = ImportSupBook(link, entry);

            int entryIndex = FindEntry(bookIndex, entry.FirstSheet, entry.LastSheet);
            if (entryIndex >= 0) return entryIndex;

            return sheetEntries.Add(new ExternSheetEntry(bookIndex, entry.FirstSheet, entry.LastSheet));
        }

        private int ImportSupBook(ObjectLinkInfo link, ExternSheetEntry entry)
        {
            int bookIndex = -1;
            ExternalBookRecord sourceBook = link.GetPrimaryFormula().externalBooks[entry.BookIndex];
            for (int i = 0; i < externalBooks.Count; i++)
            {
                // Books are matched by their raw record bytes; a source book with no identical
                // copy here is cloned and appended.
                if (ByteBufferHelper.BytesEqual(externalBooks[i].fData, sourceBook.fData))
                {
                    bookIndex = i;
                    break;
                }
            }

            if (bookIndex < 0)
            {
                ExternalBookRecord copy = (ExternalBookRecord)BiffRecord.Clone(sourceBook, link);
                bookIndex = externalBooks.Count;
                externalBooks.Add(copy);
            }

            return bookIndex;
        }

        internal int GetSupBookIndex(int sheetRef)
        {
            return sheetEntries[sheetRef].BookIndex;
        }

        internal int LastSupBookIndex()
        {
            // Gives the self-reference book's position, or -1 when there is none.
            return localBookIndex;
        }

        internal void GetXtiInfo(int sheetRef, out int firstSheet, out int lastSheet, out bool isExternal, out string fileName)
        {
            // fileName is null when the book index is negative or past the end; a negative index
            // still counts as local.
            isExternal = !IsLocalBook(sheetEntries[sheetRef].BookIndex);
            fileName = GetBookName(sheetEntries[sheetRef].BookIndex);
            firstSheet = sheetEntries[sheetRef].FirstSheet;
            lastSheet = sheetEntries[sheetRef].LastSheet;
        }

        internal string GetNameText(int sheetRef, int nameIndex, WorkbookModel workbook, bool builtInText)
        {
            // A negative sheetRef means no entry, so the self-reference book is used. When there
            // is none its index is -1, which still counts as local.
            int bookIndex = localBookIndex; if (sheetRef >= 0)
            {
                if (sheetRef >= sheetEntries.Count) ErrorHandler.ThrowException(FlexCel.XlsAdapter.XlsErr.ErrInvalidNamedRange, sheetRef, "Sheet Reference", 0, sheetEntries.Count - 1);
                bookIndex = sheetEntries[sheetRef].BookIndex;
            }

            if (IsLocalBook(bookIndex))
            {
                // Local names index the workbook's defined names directly, 0-based.
                if (nameIndex < 0 || nameIndex >= workbook.GetDefinedNames().Count) ErrorHandler.ThrowException(FlexCel.XlsAdapter.XlsErr.ErrInvalidNamedRange, nameIndex, "NameIndex", 0, workbook.GetDefinedNames().Count - 1);
                String name = workbook.GetDefinedNames()[nameIndex].get_Name();
                if (builtInText) name = TXlsNamedRange.ToBuiltInNameText(name);
                return name;
            }
            else
            {
                if (bookIndex < 0 || bookIndex >= externalBooks.Count) ErrorHandler.ThrowException(FlexCel.XlsAdapter.XlsErr.ErrInvalidNamedRange, bookIndex, "idx", 0, externalBooks.Count - 1);
                if (nameIndex < 0 || nameIndex >= externalBooks[bookIndex].ExternalNames.Count) ErrorHandler.ThrowException(FlexCel.XlsAdapter.XlsErr.ErrInvalidNamedRange, nameIndex, "NameIndex", 0, externalBooks[bookIndex].ExternalNames.Count - 1);

                String name = externalBooks[bookIndex].ExternalNames[nameIndex].Name;
                bool onlyLetters;
                // External names that are not valid range names are returned quoted.
                if (!TXlsNamedRange.IsValidRangeName(name, out onlyLetters)) return TCellAddress.QuoteSheet(name);
                return name;
            }
        }

        internal String GetNameScopeSheet(int sheetRef, int nameIndex, WorkbookModel workbook)
        {
            int bookIndex = localBookIndex; if (sheetRef >= 0)
            {
                if (sheetRef >= sheetEntries.Count) ErrorHandler.ThrowException(FlexCel.XlsAdapter.XlsErr.ErrInvalidNamedRange, sheetRef, "Sheet Reference", 0, sheetEntries.Count - 1);
                bookIndex = sheetEntries[sheetRef].BookIndex;
            }

            if (IsLocalBook(bookIndex))
            {
                if (nameIndex < 0 || nameIndex >= workbook.GetDefinedNames().Count) ErrorHandler.ThrowException(FlexCel.XlsAdapter.XlsErr.ErrInvalidNamedRange, nameIndex, "NameIndex", 0, workbook.GetDefinedNames().Count - 1);
                int sheetIdx = workbook.GetDefinedNames()[nameIndex].SheetIndex;
                // A negative sheet index gives an empty string instead of a sheet name.
                if (sheetIdx < 0) return String.Empty;
                return workbook.GetSheetName(sheetIdx);
            }
            else
            {
                if (bookIndex < 0 || bookIndex >= externalBooks.Count) ErrorHandler.ThrowException(FlexCel.XlsAdapter.XlsErr.ErrInvalidNamedRange, bookIndex, "idx", 0, externalBooks.Count - 1);
                if (nameIndex < 0 || nameIndex >= externalBooks[bookIndex].ExternalNames.Count) ErrorHandler.ThrowException(FlexCel.XlsAdapter.XlsErr.ErrInvalidNamedRange, nameIndex, "NameIndex", 0, externalBooks[bookIndex].ExternalNames.Count - 1);

                // Subtracting 1 undoes the one-above storage used by FindOrAddLocalName, so a
                // stored 0 becomes negative and gives an empty string.
                int isht = externalBooks[bookIndex].ExternalNames[nameIndex].ReadSheetIndex() - 1;
                if (isht < 0) return String.Empty;
                return externalBooks[bookIndex].GetNameAt(isht, workbook);
            }
        }

        internal string GetSheetName(int sheetRef, WorkbookModel workbook, bool useIndexes)
        {
            if (sheetRef >= sheetEntries.Count) ErrorHandler.ThrowException(FlexCel.XlsAdapter.XlsErr.ErrInvalidNamedRange, sheetRef, "Sheet Reference", 0, sheetEntries.Count);
            int bookIndex = sheetEntries[sheetRef].BookIndex;

            // Builds the sheet part from the entry's book, adding the range separator and the last
            // sheet only when the entry spans more than one sheet.
            System.Text.StringBuilder result = new System.Text.StringBuilder(externalBooks[bookIndex].GetNameAt(sheetEntries[sheetRef].FirstSheet, workbook));
            if (sheetEntries[sheetRef].FirstSheet != sheetEntries[sheetRef].LastSheet)
                result.Append(TFormulaMessages.TokenString(TFormulaToken.fmRangeSep) + externalBooks[bookIndex].GetNameAt(sheetEntries[sheetRef].LastSheet, workbook));
            return GetSheetName(bookIndex, result.ToString(), workbook, useIndexes);
        }

        internal string GetSheetName(int bookIndex, string sheetName, WorkbookModel workbook, bool useIndexes)
        {
            System.Text.StringBuilder result = new System.Text.StringBuilder();
            string quote = TFormulaMessages.TokenString(TFormulaToken.fmSingleQuote);

            if (!IsLocalBook(bookIndex))
            {
                if (useIndexes)
                {
                    // External books are numbered from 1 by skipping the self-reference slot. For
                    // example, with localBookIndex 2, books 0, 1 and 3 become 1, 2 and 3.
                    int bookNumber = (bookIndex < localBookIndex ? bookIndex + 1 : bookIndex);
                    // Add-in books get no book number, only the sheet part.
                    if (!IsAddInBook(bookIndex))
                    {
                        result.Append(TFormulaMessages.TokenString(TFormulaToken.fmWorkbookOpen));
                        result.Append(bookNumber.ToString(System.Globalization.CultureInfo.InvariantCulture));
                        result.Append(TFormulaMessages.TokenString(TFormulaToken.fmWorkbookClose));
                    }
                }
                else
                {
                    // Without indexes the book's file name is used. The workbook open and close
                    // tokens are added only when there is a sheet name, and they enclose only the
                    // part after the last backslash.
                    result.Append(externalBooks[bookIndex].GetFirstName());
                    if (sheetName.Length > 0)
                    {
                        int slashPos = result.ToString().LastIndexOf("\\");
                        if (slashPos >= 0) result.Insert(slashPos + 1, TFormulaMessages.TokenString(TFormulaToken.fmWorkbookOpen));
                        else result.Insert(0, TFormulaMessages.TokenString(TFormulaToken.fmWorkbookOpen));
                        result.Append(TFormulaMessages.TokenString(TFormulaToken.fmWorkbookClose));
                    }
                }
            }
            else if (useIndexes && String.IsNullOrEmpty(sheetName))
            {
                // A local reference with indexes and no sheet name is shown as book number 0.
                result.Append(TFormulaMessages.TokenString(TFormulaToken.fmWorkbookOpen));
                result.Append(0.ToString(System.Globalization.CultureInfo.InvariantCulture));
                result.Append(TFormulaMessages.TokenString(TFormulaToken.fmWorkbookClose));
            }

            result.Append(sheetName);
            string text = result.ToString();
            // Each quote token in the text is replaced by two apostrophes before the whole text is
            // wrapped in quotes.
            if (text.Length > 0 && quote.Length > 0)
                text = text.Replace(quote, "''");

            // An empty result, such as a local book without indexes and with an empty sheet name,
            // gives an empty string with no quotes and no external-reference token.
            if (result.Length > 0)
                return quote + text + quote + TFormulaMessages.TokenString(TFormulaToken.fmExternalRef);
            else return String.Empty;
        }

        internal int ImportName(int sheetRef, ref int nameIndex, ObjectLinkInfo link)
        {
            ExternSheetEntry entry = link.GetPrimaryFormula().sheetEntries[sheetRef];
            ExternalBookRecord sourceBook = link.GetPrimaryFormula().externalBooks[entry.BookIndex];
            // nameIndex is 1-based here, so the source name is at nameIndex - 1.
            DefinedNameRecord sourceName = sourceBook.ExternalNames[nameIndex - 1];

            int bookIndex = ImportSupBook(link, entry);

            int existing = FindExternalName(bookIndex, sourceName);
            // The updated nameIndex is also 1-based: a byte-identical name at position 3 gives 4,
            // and an appended name gives the new count.
            if (existing >= 0) nameIndex = existing + 1;
            else
            {
                externalBooks[bookIndex].ExternalNames.Add((DefinedNameRecord)BiffRecord.Clone(sourceName, link));
                nameIndex = externalBooks[bookIndex].ExternalNames.Count;
            }

            // The entry keeps the source entry's sheet indexes but points at this table's book
            // position.
            int entryIndex = FindEntry(bookIndex, entry.FirstSheet, entry.LastSheet);
            if (entryIndex >= 0) return entryIndex;

            return sheetEntries.Add(new ExternSheetEntry(bookIndex, entry.FirstSheet, entry.LastSheet));
        }

        internal string GetNameInfo(int sheetRef, int nameIndex, out string fileName, out int sheetIndex)
        {
            ExternSheetEntry entry = sheetEntries[sheetRef];
            ExternalBookRecord book = externalBooks[entry.BookIndex];
            fileName = book.GetFirstName();
            // nameIndex is 1-based, and sheetIndex is returned as stored, without the -1 that
            // GetNameScopeSheet applies.
            sheetIndex = book.ExternalNames[nameIndex - 1].ReadSheetIndex();
            return book.ExternalNames[nameIndex - 1].Name;
        }
    }
}
