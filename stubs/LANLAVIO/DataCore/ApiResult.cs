// Stand-in for the maker's DataCore client library (LANLAVIO.DataCore.Client): the result of one
// DataGate call, the error payload the server sends, and the error codes both sides know.
using System;
using System.Net;

namespace LANLAVIO.DataCore.Client
{
    public class ApiResult<TResult> where TResult : class
    {
        public bool IsSuccessful { get; set; }

        public HttpStatusCode HttpStatus { get; set; }

        public TResult Result { get; set; }

        public ApiError Error { get; set; }
    }

    /// <summary>
    /// Error payload of a failed call: the server's JSON body {"errorCode":n,"status":"text"}, or
    /// a ClientError made on this side.
    /// </summary>
    public class ApiError
    {
        public DataGateException.ErrorCode ErrorCode { get; set; }

        public string Status { get; set; }
    }

    /// <summary>
    /// Raised inside the client for failures on this side (unreadable reply, missing file); the
    /// client turns it into an ApiResult with a ClientError.
    /// </summary>
    public class DataGateException : Exception
    {
        public enum ErrorCode
        {
            Unknown = 0,
            ClientError = 1,
            InvalidCredentials = 2,
            TokenExpired = 3,
            NotFound = 4,
            ValidationFailed = 5,
            ServerError = 6,
            TokenInvalid = 7
        }

        public DataGateException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }
}
