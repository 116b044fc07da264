using System.Net;

namespace SnipLingo.Services;

/// <summary>
/// The backend answered with a status other than success, or could not be asked at all (offline
/// or timed out); StatusCode carries the status the callers map to their messages.
/// </summary>
internal sealed class BackendRequestException : Exception
{
    public BackendRequestException(HttpStatusCode statusCode, string message)
        : base(message)
    {
        StatusCode = statusCode;
    }

    public HttpStatusCode StatusCode { get; }
}
