using System.Globalization;

namespace Veldabex.Core
{
    /// <summary>
    /// Outcome of an operation: success, or failure with an error text. A success may carry a
    /// warning that does not fail the operation.
    /// </summary>
    public class Result
    {
        protected Result(bool success, string error, string warning)
        {
            Success = success;
            Error = error;
            Warning = warning;
        }

        public bool Success { get; }

        public bool Failure => !Success;

        public string Error { get; }

        public string Warning { get; }

        public static Result Ok()
        {
            return new Result(true, null, null);
        }

        public static Result<T> Ok<T>(T data)
        {
            return new Result<T>(data, true, null, null);
        }

        /// <summary>A success whose value comes with a warning text, such as the participants that were skipped.</summary>
        public static Result<T> Ok<T>(T data, string warning)
        {
            return new Result<T>(data, true, null, warning);
        }

        public static Result Fail(string message)
        {
            return new Result(false, message, null);
        }

        /// <summary>A failure whose error text is <paramref name="message"/> formatted with <paramref name="args"/>.</summary>
        public static Result Fail(string message, params object[] args)
        {
            return new Result(false, Format(message, args), null);
        }

        /// <summary>
        /// Keeps Fail("... {0}", otherResult.Error) a formatted error text; without it the call would
        /// bind to Fail&lt;string&gt;(value, message).
        /// </summary>
        public static Result Fail(string message, string arg)
        {
            return new Result(false, Format(message, new object[] { arg }), null);
        }

        public static Result<T> Fail<T>(string message)
        {
            return new Result<T>(default(T), false, message, null);
        }

        public static Result<T> Fail<T>(string message, params object[] args)
        {
            return new Result<T>(default(T), false, Format(message, args), null);
        }

        /// <summary>
        /// A failure that still hands a value to the caller: false for "not saved", or an action result
        /// that describes the failure.
        /// </summary>
        public static Result<T> Fail<T>(T value, string message = null)
        {
            return new Result<T>(value, false, message, null);
        }

        private static string Format(string message, object[] args)
        {
            return args == null || args.Length == 0 || message == null
                ? message
                : string.Format(CultureInfo.InvariantCulture, message, args);
        }
    }
}
