// Stand-in for the Microsoft Graph service and its 4.x client: request options and service errors.
using System;
using System.Net;

namespace Microsoft.Graph
{
    public abstract class Option
    {
        protected Option(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }
        public string Value { get; private set; }
    }

    public class HeaderOption : Option
    {
        public HeaderOption(string name, string value) : base(name, value) { }
    }

    public class QueryOption : Option
    {
        public QueryOption(string name, string value) : base(name, value) { }
    }

    public class Error
    {
        public string Code { get; set; }
        public string Message { get; set; }

        public override string ToString()
        {
            return $"Code: {Code}\r\nMessage: {Message}\r\n";
        }
    }

    public class ServiceException : Exception
    {
        public ServiceException(Error error, Exception innerException = null)
            : base(error?.ToString(), innerException)
        {
            Error = error;
        }

        public ServiceException(Error error, HttpStatusCode statusCode) : this(error)
        {
            StatusCode = statusCode;
        }

        public Error Error { get; private set; }
        public HttpStatusCode StatusCode { get; private set; }

        public bool IsMatch(string errorCode)
        {
            return string.Equals(Error?.Code, errorCode, StringComparison.OrdinalIgnoreCase);
        }

        internal static ServiceException NotFound(string what)
        {
            return new ServiceException(new Error { Code = "NotFound", Message = $"{what} was not found." }, HttpStatusCode.NotFound);
        }

        internal static ServiceException BadRequest(string message)
        {
            return new ServiceException(new Error { Code = "BadRequest", Message = message }, HttpStatusCode.BadRequest);
        }
    }
}
