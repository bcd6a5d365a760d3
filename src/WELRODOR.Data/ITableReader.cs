using System;
using System.Runtime.InteropServices;

namespace WELRODOR.Data
{
    /// <summary>a table read from a file: fields (columns) by name or index, rows by index</summary>
    [ComVisible(true)]
    public interface ITableReader
    {
    }
}
