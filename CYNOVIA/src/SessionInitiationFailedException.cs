using System;

namespace CYNOVIA
{
    /// <summary>
    /// A session (an outgoing call, a REFER) was not established: the final status of the remote side,
    /// its reason text and the headers of the response (Contact of a 3xx response).
    /// </summary>
    public class SessionInitiationFailedException : Exception
    {
        public readonly StatusCode statusCode;
        public readonly string statusText;
        public readonly MessageHeaders headers;

        public SessionInitiationFailedException(StatusCode statusCode, string statusText, string message, MessageHeaders headers)
            : base(string.Format("{0}: {1} {2}", message, (int)statusCode, statusText))
        {
            this.statusCode = statusCode;
            this.statusText = statusText;
            this.headers = headers ?? new MessageHeaders();
        }
    }
}
