/*
 * Defines the JSON shapes of a license record and a trial record, each tied to a machine code,
 * plus enums for license state and translation kind. The JsonPropertyName attributes fix the
 * camel-case keys that System.Text.Json reads and writes.
 */
using System.Text.Json.Serialization;

namespace SnipLingo.Licensing;

/// <summary>
/// License file data structure.
/// </summary>
internal sealed record LicenseData
{
    /// <summary>
    /// Required members must be set by object initializers, and System.Text.Json deserialization
    /// fails when the key is missing.
    /// </summary>
    [JsonPropertyName("machineCode")]
    public required string MachineCode { get; init; }

    [JsonPropertyName("licenseId")]
    public string LicenseId { get; init; } = string.Empty;

    [JsonPropertyName("issuedAt")]
    public DateTime IssuedAt { get; init; }

    [JsonPropertyName("expiryDate")]
    public required DateTime ExpiryDate { get; init; }

    [JsonPropertyName("graceUntil")]
    public DateTime GraceUntil { get; init; }

    /// <summary>
    /// Stays 2 when the JSON omits the key, because the initializer value is kept unless
    /// deserialization overwrites it.
    /// </summary>
    [JsonPropertyName("version")]
    public int Version { get; init; } = 2;
}

/// <summary>
/// Trial data structure.
/// </summary>
internal sealed record TrialData
{
    [JsonPropertyName("firstRunDate")]
    public required DateTime FirstRunDate { get; init; }

    [JsonPropertyName("machineCode")]
    public required string MachineCode { get; init; }

    /// <summary>
    /// Machine-translation characters used.
    /// </summary>
    [JsonPropertyName("mtCharsUsed")]
    public long MtCharsUsed { get; init; }

    /// <summary>
    /// AI-translation characters used.
    /// </summary>
    [JsonPropertyName("aiCharsUsed")]
    public long AiCharsUsed { get; init; }
}

/// <summary>
/// Trial is the first member, so it is the enum's default value.
/// </summary>
internal enum LicenseStatus
{
    Trial,
    Active,
    Expired,
}

internal enum TranslationType
{
    MachineTranslation,
    AiTranslation,
}
