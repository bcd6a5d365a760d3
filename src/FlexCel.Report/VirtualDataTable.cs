using System;
using System.Data;
using System.Globalization;

namespace FlexCel.Report
{
	/// <summary>
	/// A table of data a report runs over: its columns, and states (cursors) that read its rows.
	/// </summary>
	public abstract class VirtualDataTable : IDisposable
	{
		private readonly string tableName;

		protected VirtualDataTable(string aTableName)
		{
			tableName = aTableName;
		}

		/// <summary>The name the report tags use for the table.</summary>
		public string TableName { get { return tableName; } }

		public abstract int ColumnCount { get; }

		/// <summary>Index of a column by name or caption, -1 when there is none.</summary>
		public abstract int GetColumn(string columnName);

		public abstract string GetColumnCaption(int columnIndex);

		/// <summary>A new cursor over the rows, ordered by sort (a column list as DataView.Sort takes it) when not empty.</summary>
		public abstract VirtualDataTableState CreateState(string sort);

		/// <summary>
		/// The value of resultColumn in the first row whose keyColumns hold keyValues; null when no row does.
		/// </summary>
		public virtual object Lookup(int resultColumn, int[] keyColumns, object[] keyValues)
		{
			using (VirtualDataTableState state = CreateState(string.Empty))
			{
				for (int row = 0; row < state.RowCount; row++)
				{
					bool found = true;
					for (int k = 0; k < keyColumns.Length && found; k++)
					{
						found = ValuesEqual(state.GetValue(row, keyColumns[k]), keyValues[k]);
					}
					if (found) return state.GetValue(row, resultColumn);
				}
			}
			return null;
		}

		/// <summary>Lookup with the key columns given by name, separated by commas.</summary>
		public object Lookup(int resultColumn, string keyColumns, object[] keyValues)
		{
			string[] names = keyColumns.Split(',');
			int[] columns = new int[names.Length];
			for (int i = 0; i < names.Length; i++)
			{
				columns[i] = GetColumn(names[i].Trim());
				if (columns[i] < 0) FlexCel.Core.FlxMessages.ThrowException(FlexCel.Core.FlxErr.ErrColumNotFound, names[i], TableName);
			}
			return Lookup(resultColumn, columns, keyValues);
		}

		private static bool ValuesEqual(object a, object b)
		{
			if (a == null || a == DBNull.Value) return b == null || b == DBNull.Value;
			if (b == null || b == DBNull.Value) return false;
			if (a is IConvertible && b is IConvertible && !(a is string) && !(b is string))
			{
				try
				{
					return Convert.ToDouble(a, CultureInfo.InvariantCulture) == Convert.ToDouble(b, CultureInfo.InvariantCulture);
				}
				catch (FormatException) { }
				catch (InvalidCastException) { }
			}
			return string.Equals(Convert.ToString(a, CultureInfo.InvariantCulture), Convert.ToString(b, CultureInfo.InvariantCulture), StringComparison.CurrentCultureIgnoreCase);
		}

		public virtual void Dispose()
		{
			GC.SuppressFinalize(this);
		}
	}

	/// <summary>
	/// A cursor over the rows of a VirtualDataTable.
	/// </summary>
	public abstract class VirtualDataTableState : IDisposable
	{
		private readonly VirtualDataTable tableData;

		protected VirtualDataTableState(VirtualDataTable aTableData)
		{
			tableData = aTableData;
		}

		public abstract int RowCount { get; }

		public abstract object GetValue(int row, int column);

		public virtual void Dispose()
		{
			GC.SuppressFinalize(this);
		}
	}

	/// <summary>
	/// A VirtualDataTable over an ADO.NET DataTable.
	/// </summary>
	internal class TAdoDotNetDataTable : VirtualDataTable
	{
		private readonly DataTable data;

		internal TAdoDotNetDataTable(string aTableName, DataTable aData) : base(aTableName)
		{
			data = aData;
		}

		internal DataTable Data { get { return data; } }

		public override int ColumnCount { get { return data.Columns.Count; } }

		public override int GetColumn(string columnName)
		{
			int result = data.Columns.IndexOf(columnName);
			if (result >= 0) return result;
			for (int i = 0; i < data.Columns.Count; i++)
			{
				if (string.Equals(data.Columns[i].Caption, columnName, StringComparison.CurrentCultureIgnoreCase)) return i;
			}
			return -1;
		}

		public override string GetColumnCaption(int columnIndex)
		{
			return data.Columns[columnIndex].Caption;
		}

		public override VirtualDataTableState CreateState(string sort)
		{
			DataView view = new DataView(data);
			if (!string.IsNullOrEmpty(sort)) view.Sort = sort;
			return new TAdoDotNetDataTableState(this, view);
		}
	}

	internal class TAdoDotNetDataTableState : VirtualDataTableState
	{
		private readonly DataView view;

		internal TAdoDotNetDataTableState(VirtualDataTable aTableData, DataView aView) : base(aTableData)
		{
			view = aView;
		}

		public override int RowCount { get { return view.Count; } }

		public override object GetValue(int row, int column)
		{
			object result = view[row][column];
			return result == DBNull.Value ? null : result;
		}

		public override void Dispose()
		{
			view.Dispose();
			base.Dispose();
		}
	}
}
