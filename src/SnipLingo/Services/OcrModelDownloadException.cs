/*
 * Exception type that carries a message and, optionally, the underlying exception that caused it.
 */
namespace SnipLingo.Services;

internal sealed class OcrModelDownloadException : Exception
{
    internal OcrModelDownloadException(string message)
        : base(message)
    {
    }

    internal OcrModelDownloadException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
