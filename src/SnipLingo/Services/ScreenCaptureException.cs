namespace SnipLingo.Services;

/// <summary>
/// Signals that no screen image could be obtained by either capture route.
/// </summary>
internal sealed class ScreenCaptureException : Exception
{
    public ScreenCaptureException(string message)
        : base(message)
    {
    }

    public ScreenCaptureException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
