/*
 * Wraps a DataRow and reads its id, mandator_id and version columns on each access; the Guid casts
 * throw if a column holds DBNull.
 */
using System;
using System.Data;
using System.Runtime.InteropServices;

namespace Veldabex.BizObjects.Module
{
    /// <summary>a module (course) as sp_GetModule returns it</summary>
    [ComVisible(true)]
    public class Module
    {
        private readonly DataRow _row;

        public Module(DataRow row)
        {
            _row = row;
        }

        public Guid Id => (Guid)_row["id"];
        public Guid MandatorId => (Guid)_row["mandator_id"];
        /// <summary>
        /// Convert accepts any numeric column type here.
        /// </summary>
        public int Version => Convert.ToInt32(_row["version"]);
    }
}
