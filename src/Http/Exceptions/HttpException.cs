/*
 * Exceptions that carry an HTTP error status and the response body, with one subclass per status.
 * Each subclass fixes its status code, taken from the HttpResponseCode constants or, for the
 * license case, the literal 402, and passes the body and message through. A catch block can match
 * a specific subclass or read StatusCode from the base type.
 */
namespace Shared.Http.Exceptions
{
    /// <summary>
    /// A response with an error status; <see cref="Body"/> holds what the server sent.
    /// </summary>
    public class HttpException : Exception
    {
        public HttpException(int statusCode, string? body, string? message = null)
            : base(message ?? $"HTTP status {statusCode}")
        {
            StatusCode = statusCode;
            // A null body is stored as an empty string, so Body is never null and readers need no
            // check.
            Body = body ?? "";
        }

        public int StatusCode { get; }

        public string Body { get; }
    }

    public class HttpSeeOtherException : HttpException
    {
        public HttpSeeOtherException(string? body, string? message = null) : base(HttpResponseCode.SeeOther, body, message)
        {
        }
    }

    public class HttpUnauthorizedException : HttpException
    {
        public HttpUnauthorizedException(string? body, string? message = null) : base(HttpResponseCode.Unauthorized, body, message)
        {
        }
    }

    public class HttpLicenseException : HttpException
    {
        /// <summary>
        /// 402 is the HTTP Payment Required status, used here for the license exception.
        /// </summary>
        public HttpLicenseException(string? body, string? message = null) : base(402, body, message)
        {
        }
    }

    public class HttpNotFoundException : HttpException
    {
        public HttpNotFoundException(string? body, string? message = null) : base(HttpResponseCode.NotFound, body, message)
        {
        }
    }

    public class HttpNotAllowedException : HttpException
    {
        public HttpNotAllowedException(string? body, string? message = null) : base(HttpResponseCode.NotAllowed, body, message)
        {
        }
    }

    public class HttpNotAcceptableException : HttpException
    {
        public HttpNotAcceptableException(string? body, string? message = null) : base(HttpResponseCode.NotAcceptable, body, message)
        {
        }
    }

    public class HttpPreconditionFailedException : HttpException
    {
        public HttpPreconditionFailedException(string? body, string? message = null) : base(HttpResponseCode.PreconditionFailed, body, message)
        {
        }
    }

    public class HttpInternalServerError : HttpException
    {
        public HttpInternalServerError(string? body, string? message = null) : base(HttpResponseCode.InternalServerError, body, message)
        {
        }
    }
}
