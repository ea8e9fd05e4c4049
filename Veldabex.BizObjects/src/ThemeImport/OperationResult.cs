using System;
using System.Collections.Generic;
using System.Linq;

namespace Veldabex.BizObjects.ThemeImport
{
    /// <summary>
    /// Outcome of a manifest step: Successful stays null until a step decides it; errors and
    /// exceptions make it false and are kept for the caller.
    /// </summary>
    public class OperationResult
    {
        public bool? Successful { get; set; }

        public List<string> Messages { get; } = new List<string>();

        public List<Exception> Exceptions { get; } = new List<Exception>();

        public OperationResult Success()
        {
            Successful = true;
            return this;
        }

        public OperationResult AddError(string message)
        {
            Successful = false;
            Messages.Add(message);
            return this;
        }

        public OperationResult AddException(Exception exception)
        {
            Successful = false;
            Exceptions.Add(exception);
            return this;
        }

        /// <summary>
        /// The messages, then the exceptions' messages, joined by <paramref name="separator"/>.
        /// </summary>
        public string GetAllMessages(string separator)
        {
            return string.Join(separator, Messages.Concat(Exceptions.Select(e => e.Message)));
        }
    }
}
