/*
 * Keeps the header and footer cell values together with a column count so they can be released at
 * once. Dispose walks both arrays, skipping null arrays and null entries, and disposes each cell
 * value. ColumnCount is only stored and plays no part in disposal.
 */
using System;
using FlexCel.Report;

namespace App.Reporting.Values
{
        //Holds cell values that might need disposal.
        internal class CellValueBuffers: IDisposable
        {
            #region Variables
            internal TOneCellValue[] HeaderCells;
            internal int ColumnCount;
            internal TOneCellValue[] FooterCells;

            #endregion

            #region IDisposable Members

            public void Dispose()
            {
                if (HeaderCells != null)
                {
                    foreach (TOneCellValue o in HeaderCells)
                    {
                        if (o != null) o.Dispose();
                    }
                }

                if (FooterCells != null)
                {
                    foreach (TOneCellValue o in FooterCells)
                    {
                        if (o != null) o.Dispose();
                    }
                }
                GC.SuppressFinalize(this);
            }

            #endregion

        }
}
