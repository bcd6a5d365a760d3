using System;
using System.Runtime.InteropServices;

namespace WELRODOR.Data
{
    /// <summary>a table read from a file: fields (columns) by name or index, rows by index</summary>
    [ComVisible(true)]
    public interface ITableReader
    {
        int FieldCount { get; }
        int RowCount { get; }
        int GetFieldIndex(string fieldName);
        string GetFieldName(int index);
        string GetStringValue(string fieldName, int row);
        string GetStringValue(int fieldIndex, int row);
        DateTime GetDateValue(string fieldName, int row);
        int GetIntValue(string fieldName, int row);
        double GetDoubleValue(string fieldName, int row);
    }
}
