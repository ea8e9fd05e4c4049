/*
 * Wraps a stored procedure's failing return code in an exception that names the procedure and the
 * code.
 */
using System;

namespace Veldabex.BizObjects.Exceptions
{
    /// <summary>
    /// A stored procedure reported failure through its return code.
    /// </summary>
    [Serializable]
    public class DatabaseException : Exception
    {
        public DatabaseException(string procedureName, int returnCode)
            : this(null, procedureName, returnCode)
        {
        }

        /// <summary>
        /// A message such as "Save failed " gives "Save failed: sp_X returned 3", while a null or
        /// empty message leaves "sp_X returned 3".
        /// </summary>
        public DatabaseException(string message, string procedureName, int returnCode)
            : base(string.Format("{0}{1} returned {2}", string.IsNullOrEmpty(message) ? "" : message.TrimEnd() + ": ", procedureName, returnCode))
        {
        }
    }
}
