namespace SnipLingo.Services;

/// <summary>
/// Download lifecycle of one OCR language model, mirrored by the UI row.
/// </summary>
internal enum OcrLanguageModelState
{
    NotInstalled,
    Downloading,
    Ready,
    Failed,
}
