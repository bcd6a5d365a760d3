/*
 * Holds the workbook's BOUNDSHEET records, a name table over them and the sheet ids of the TABID
 * record, and keeps the three in step as sheets are read, inserted and deleted. The name table is
 * told of each change before the sheet list itself changes.
 */
using System.Collections.Generic;

namespace XlsRecords
{
	/// <summary>
	/// The sheets of the workbook: their BOUNDSHEET records, their names, and their ids in the TABID record.
	/// </summary>
	internal class SheetStore
	{
		private SheetNameList sheets;
		private SheetNameTable sheetNames;
		private List<uint> tabIds;

		internal SheetStore()
		{
			sheets = new SheetNameList();
			sheetNames = new SheetNameTable();
			tabIds = new List<uint>();
		}

		internal SheetNameList GetSheets()
		{
			return sheets;
		}

		internal SheetNameList GetBoundSheets()
		{
			return sheets;
		}

		internal SheetNameTable get_SheetNames()
		{
			return sheetNames;
		}

		internal void AddSheet(SheetInfo sheet)
		{
			// Count before the add is the new sheet's index, so with three sheets already present
			// the new one goes to position 3.
			sheetNames.Add(sheets, sheets.Count, sheet.SheetName, sheets.Count);
			sheets.Add(sheet);
		}

		internal void AddTabId(uint tabId)
		{
			tabIds.Add(tabId);
		}

		/// <summary>Inserts a new sheet, with the next free id.</summary>
		internal void InsertSheet(int index, int optionFlags, string name)
		{
			SheetInfo sheet = new SheetInfo(0, optionFlags, name);
			sheetNames.Add(sheets, index, name, index);
			sheets.InsertAt(index, sheet);
			// The new id is one past the highest in use: ids 1, 3, 2 give 4, and no ids give 1.
			uint id = 1;
			foreach (uint t in tabIds) if (t >= id) id = t + 1;
			// The id list can be shorter than the sheet list, so the insert place is capped at its
			// end.
			tabIds.Insert(System.Math.Min(index, tabIds.Count), id);
		}

		internal void DeleteSheet(int index)
		{
			sheetNames.DeleteSheet(sheets[index].SheetName, sheets, index);
			sheets.RemoveAt(index);
			if (index < tabIds.Count) tabIds.RemoveAt(index);
		}

		/// <summary>Size of the TABID record.</summary>
		internal long GetTabIdSize()
		{
			if (tabIds.Count == 0) return 0;
			// Four header bytes plus two per id, so three sheets make 10 bytes.
			return 4 + 2 * tabIds.Count;
		}

		internal void WriteTabId(IBinaryWriter writer)
		{
			if (tabIds.Count == 0) return;
			writer.WriteKeyedPair(0x13D, (ushort)(2 * tabIds.Count));
			foreach (uint id in tabIds) writer.WriteUInt16((ushort)id);
		}

		internal long GetSheetsSize()
		{
			return sheets.TotalRecordSize();
		}

		internal long GetSheetSize(int sheet)
		{
			return sheets[sheet].GetRecordSize();
		}

		internal void WriteSheets(IBinaryWriter writer, RecordWriteContext context)
		{
			sheets.WriteRecords(writer, context, 0);
		}

		internal void WriteSheet(IBinaryWriter writer, RecordWriteContext context, int sheet)
		{
			sheets[sheet].WriteTo(writer, context, 0);
		}

		internal void SaveSheets(BiffWriter writer, WorkbookHelper helper)
		{
			sheets.SaveTo(writer, 0, helper);
		}
	}
}
