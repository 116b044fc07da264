namespace SnipLingo.Services;

/// <summary>Separates absent OCR packages/models from a valid capture containing no readable text.</summary>
internal sealed class OcrUnavailableException : Exception
{
    /// <summary>
    /// Defaults to permanent, which makes FallbackOcrService stop trying the primary; pass false
    /// for failures that may clear on retry. canInstall marks a failure the user can mend by
    /// installing a Windows OCR language pack; nothing reads it yet.
    /// </summary>
    public OcrUnavailableException(string message, bool isPermanent = true, bool canInstall = false) : base(message)
    {
        IsPermanent = isPermanent;
    }

    public OcrUnavailableException(string message, Exception innerException, bool isPermanent = true)
        : base(message, innerException)
    {
        IsPermanent = isPermanent;
    }

    /// <summary>
    /// True means retrying the same engine is pointless for the rest of the session.
    /// </summary>
    public bool IsPermanent { get; }
}
