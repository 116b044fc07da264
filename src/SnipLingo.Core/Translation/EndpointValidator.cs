namespace SnipLingo.Core.Translation;

/// <summary>
/// Checks an OpenAI-compatible base address: an absolute http(s) URL, trimmed, whose path ends in
/// '/' so that relative endpoint paths are appended to it rather than replacing its last segment.
/// </summary>
public static class EndpointValidator
{
    public static Uri ValidateAndNormalize(string baseUrl)
    {
        if (!TryValidate(baseUrl, out var normalized, out var errorMessage))
        {
            throw new ArgumentException(errorMessage, nameof(baseUrl));
        }

        return normalized!;
    }

    public static bool TryValidate(string baseUrl, out Uri? normalized, out string? errorMessage)
    {
        normalized = null;
        var trimmed = baseUrl?.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            errorMessage = "接口地址不能为空。";
            return false;
        }

        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            || string.IsNullOrEmpty(uri.Host))
        {
            errorMessage = "接口地址必须是以 http:// 或 https:// 开头的完整网址。";
            return false;
        }

        var builder = new UriBuilder(uri) { Query = string.Empty, Fragment = string.Empty };
        if (!builder.Path.EndsWith('/'))
        {
            builder.Path += "/";
        }

        normalized = builder.Uri;
        errorMessage = null;
        return true;
    }
}
