using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SnipLingo.Licensing;

/// <summary>
/// 正式订阅的本月用量：每月机翻 30 万字符、AI 翻译 10 万字符（设置窗口订阅页按同样的总额显示）。
/// 用量记在 usage.json（UsageData），按 UTC 月份重置，并以本机机器码做 HMAC 签名；
/// 本月的文件读不出或签名不符时，按本月额度已用完计。
/// </summary>
internal sealed class UsageTracker
{
    private const long MonthlyMtQuota = 300_000;
    private const long MonthlyAiQuota = 100_000;
    private const string UsageFileName = "usage.json";

    private readonly string _usagePath;
    private readonly string _machineCode;

    public UsageTracker(string dataDir, string machineCode)
    {
        _usagePath = Path.Combine(dataDir, UsageFileName);
        _machineCode = machineCode;
    }

    /// <summary>本月各类型的剩余字符。</summary>
    public (long MtRemaining, long AiRemaining) RemainingQuota()
    {
        var usage = Load();
        return (
            Math.Max(0, MonthlyMtQuota - usage.MtCharsUsed),
            Math.Max(0, MonthlyAiQuota - usage.AiCharsUsed));
    }

    /// <summary>
    /// charCount is added before comparing, like TrialManager, so a request that would overrun
    /// the month's quota is refused.
    /// </summary>
    public bool HasQuota(TranslationType type, int charCount)
    {
        var usage = Load();
        return type switch
        {
            TranslationType.MachineTranslation => usage.MtCharsUsed + charCount <= MonthlyMtQuota,
            TranslationType.AiTranslation => usage.AiCharsUsed + charCount <= MonthlyAiQuota,
            _ => false
        };
    }

    private UsageData Load()
    {
        var month = DateTime.UtcNow.ToString("yyyy-MM", CultureInfo.InvariantCulture);
        if (!File.Exists(_usagePath))
        {
            return new UsageData { Month = month };
        }

        UsageData? data = null;
        try
        {
            data = JsonSerializer.Deserialize<UsageData>(File.ReadAllText(_usagePath));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
        }

        // A file from an earlier month starts the new month at zero.
        if (data is not null && data.Month != month)
        {
            return new UsageData { Month = month };
        }
        return data is not null && string.Equals(data.Signature, Sign(data), StringComparison.Ordinal)
            ? data
            : new UsageData { Month = month, MtCharsUsed = MonthlyMtQuota, AiCharsUsed = MonthlyAiQuota };
    }

    private string Sign(UsageData data)
    {
        var payload = string.Create(CultureInfo.InvariantCulture, $"{data.Month}|{data.MtCharsUsed}|{data.AiCharsUsed}");
        return Convert.ToHexString(HMACSHA256.HashData(
            Encoding.UTF8.GetBytes(_machineCode), Encoding.UTF8.GetBytes(payload)));
    }
}

/// <summary>
/// Usage record as persisted; Month keys the per-month counters and Signature stays null unless a
/// writer sets it.
/// </summary>
internal sealed record UsageData
{
    [JsonPropertyName("month")]
    public required string Month { get; init; }

    [JsonPropertyName("mtCharsUsed")]
    public long MtCharsUsed { get; init; }

    [JsonPropertyName("aiCharsUsed")]
    public long AiCharsUsed { get; init; }

    [JsonPropertyName("signature")]
    public string? Signature { get; init; }
}

/// <summary>
/// Per-key monthly character count; Month pairs the count with the month it belongs to.
/// </summary>
internal sealed record KeyUsageEntry
{
    [JsonPropertyName("keyId")]
    public required string KeyId { get; init; }

    [JsonPropertyName("monthlyChars")]
    public long MonthlyChars { get; init; }

    [JsonPropertyName("month")]
    public required string Month { get; init; }
}
