/*
 * Maps an update-check JSON reply to its latest version and download URL, both empty strings when
 * absent.
 */
using System.Text.Json.Serialization;

namespace SnipLingo.Core.Backend;

public sealed record UpdateCheckResponse
{
    [JsonPropertyName("latestVersion")]
    public string LatestVersion { get; init; } = string.Empty;

    [JsonPropertyName("downloadUrl")]
    public string DownloadUrl { get; init; } = string.Empty;
}
