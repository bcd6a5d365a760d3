/*
 * Exception for a stored procedure that returned an error code. It keeps the procedure name and
 * code as properties and also puts both into the message text.
 */
using System;
using System.Runtime.InteropServices;

namespace Veldabex.BizObjects.Exceptions
{
    /// <summary>a stored procedure returned an error code</summary>
    [ComVisible(true)]
    public class DatabaseException : Exception
    {
        public string StoredProcedure { get; private set; }
        public int ErrorCode { get; private set; }

        public DatabaseException(string storedProcedure, int errorCode)
            : this("Error in database", storedProcedure, errorCode)
        {
        }

        /// <summary>
        /// The message is trimmed before formatting, so it must not be null. For example, ("Error
        /// in database", "sp_X", 5) gives "Error in database: sp_X returned 5".
        /// </summary>
        public DatabaseException(string message, string storedProcedure, int errorCode)
            : base(string.Format("{0}: {1} returned {2}", message.Trim(), storedProcedure, errorCode))
        {
            StoredProcedure = storedProcedure;
            ErrorCode = errorCode;
        }
    }
}
