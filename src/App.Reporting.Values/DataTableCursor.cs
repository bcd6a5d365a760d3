using System;
using System.Collections.Generic;
using FlexCel.Core;
using FlexCel.Report;

namespace App.Reporting.Values
{
	/// <summary>
	/// A table the report was given, under the name its tags use.
	/// </summary>
	internal class DataSetSource
	{
		private readonly string name;
		private readonly VirtualDataTable table;
		private readonly FlexCelReport report;

		internal DataSetSource(string aName, VirtualDataTable aTable, FlexCelReport aReport)
		{
			name = aName;
			table = aTable;
			report = aReport;
		}

		internal VirtualDataTable GetTable() { return table; }

		internal VirtualDataTable GetColumns() { return table; }

		/// <summary>A cursor over the rows of the table; when a relation joins it to the table of an enclosing section, only the rows of its current record.</summary>
		internal DataTableCursor CreateCursor(ReportSection parent, TableRelationCollection relations, TableRelationCollection extraRelations)
		{
			// The cursor is built with no sort.
			return new DataTableCursor(name, table, relations, extraRelations, parent, string.Empty, report);
		}
	}

	/// <summary>
	/// The position of a report section in the rows of its table.
	/// </summary>
	internal class DataTableCursor : IDisposable
	{
		private readonly string name;
		private readonly VirtualDataTable table;
		private readonly VirtualDataTableState state;
		private readonly ReportSection parent;
		private readonly List<TableRelationCollection> relationLists = new List<TableRelationCollection>();
		private List<int> rows = new List<int>();
		private int position;

		internal DataTableCursor(string aName, VirtualDataTable aTable, TableRelationCollection relations, TableRelationCollection extraRelations, ReportSection aParent, string sort, FlexCelReport report)
		{
			name = aName;
			table = aTable;
			parent = aParent;
			if (relations != null) relationLists.Add(relations);
			if (extraRelations != null) relationLists.Add(extraRelations);
			// The rows are filtered for the master's current record at once, so a new cursor
			// starts at record 0 of its matching rows.
			state = table.CreateState(sort);
			MoveMasterRecord();
		}

		internal string Name { get { return name; } }

		internal int ColumnCount { get { return table.ColumnCount; } }

		internal int Position { get { return position; } }

		/// <summary>Filters the rows again for the current record of the master table.</summary>
		internal void MoveMasterRecord()
		{
			// rows holds table row indexes in table order, and the position goes back to the first
			// of them.
			rows.Clear();
			for (int r = 0; r < state.RowCount; r++)
			{
				if (MatchesMaster(r)) rows.Add(r);
			}
			position = 0;
		}

		/// <summary>
		/// Only relations whose child is this table apply. A relation is skipped when its master
		/// cursor is not among the enclosing sections or is past its last record. With no usable
		/// relation, every row matches.
		/// </summary>
		private bool MatchesMaster(int row)
		{
			foreach (TableRelationCollection list in relationLists)
			{
				foreach (TableRelationInfo rel in list)
				{
					if (!string.Equals(rel.ChildTable, name, StringComparison.CurrentCultureIgnoreCase)) continue;
					DataTableCursor master = FindMaster(rel.ParentTable);
					if (master == null || master.Eof()) continue;
					for (int k = 0; k < rel.ChildColumns.Length; k++)
					{
						object childValue = state.GetValue(row, table.GetColumn(rel.ChildColumns[k]));
						object masterValue = master.GetValue(master.GetColumn(rel.ParentColumns[k]));
						// Values are compared by their string form, so the integer 1 and the text
						// "1" match.
						if (!Equals(Convert.ToString(childValue), Convert.ToString(masterValue))) return false;
					}
				}
			}
			return true;
		}

		private DataTableCursor FindMaster(string masterName)
		{
			// Searches the parent section and its ancestors, skipping this cursor itself.
			for (ReportSection s = parent; s != null; s = s.GetParentSection())
			{
				DataTableCursor c = s.GetRecordSource();
				if (c != null && c != this && string.Equals(c.Name, masterName, StringComparison.CurrentCultureIgnoreCase)) return c;
			}
			return null;
		}

		internal int GetRecordCount() { return rows.Count; }
		internal int GetRowCount() { return GetRecordCount(); }

		internal void First() { position = 0; }
		internal void MoveFirst() { First(); }

		internal void Next() { position++; }
		internal void MoveNext() { Next(); }

		internal bool Eof() { return position >= rows.Count; }

		internal void MoveTo(int record) { position = record; }

		/// <summary>Index of a column, -1 when the table has none of that name.</summary>
		internal int GetColumnIndex(string columnName) { return table.GetColumn(columnName); }

		internal int FindColumn(string columnName) { return GetColumnIndex(columnName); }

		internal int GetColumn(string columnName)
		{
			int result = GetColumnIndex(columnName);
			// Unlike GetColumnIndex, a missing name here is an error.
			if (result < 0) FlxMessages.ThrowException(FlxErr.ErrColumNotFound, columnName, name);
			return result;
		}

		/// <summary>The value of a column at the current record; column -1 gives the record count, -2 the record position.</summary>
		internal object GetValue(int column)
		{
			if (column == -1) return (double)rows.Count;
			if (column == -2) return (double)position;
			return GetValueAt(position, column);
		}

		internal object GetValueAt(int record, int column)
		{
			// record indexes the filtered rows, not the table. Anything out of range gives null.
			if (record < 0 || record >= rows.Count || column < 0 || column >= table.ColumnCount) return null;
			return state.GetValue(rows[record], column);
		}

		internal object GetCaptions(int column)
		{
			if (column < 0 || column >= table.ColumnCount) return null;
			return table.GetColumnCaption(column);
		}

		/// <summary>An aggregate the table computes itself; a VirtualDataTable keeps none, so the caller goes over the records.</summary>
		internal bool TryAggregate(TAggregateType aggregate, int column, out double? result)
		{
			result = null;
			return false;
		}

		public void Dispose()
		{
			state.Dispose();
			GC.SuppressFinalize(this);
		}
	}
}
