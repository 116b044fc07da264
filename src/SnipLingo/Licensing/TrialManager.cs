/*
 * Tracks a trial through a first-run time and per-type character counters. The trial is active
 * while under seven days have passed and at least one quota remains. LoadOrCreate resolves state
 * once per instance, trying trial.json, then the registry, then creating new data. Every Save
 * updates the cache, the registry (first-run time and hashed fingerprint) and trial.json (full
 * data). The registry holds no counters, so data restored from it starts with default usage. The
 * file is rejected only when the registry hash exists but no longer matches the current machine.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace SnipLingo.Licensing;

/// <summary>
/// 试用 7 天/50k 机器翻译/30k AI 翻译。时间和配额存储在 Windows 注册表中，
/// 确保卸载重装也不会重置。注册表使用机器码哈希验证来抵御简单篡改。
/// </summary>
internal sealed class TrialManager
{
    /// <summary>注册表键路径（HKCU）。</summary>
    private const string RegistryKey = @"Software\SnipLingo";
    private const string RegistryValueFirstRun = "TrialFirstRunUtc";
    private const string RegistryValueMachineHash = "TrialMachineHash";

    /// <summary>
    /// Quotas count characters.
    /// </summary>
    private const long MtQuota = 50000;
    private const long AiQuota = 30000;
    private const int TrialDays = 7;

    /// <summary>
    /// Indented JSON, used only for trial.json.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions _jsonOptions =
        new System.Text.Json.JsonSerializerOptions { WriteIndented = true };

    private readonly string _dataDirectory;
    /// <summary>
    /// Never reloaded after the first load, so writes made by another instance are not seen.
    /// </summary>
    private TrialData? _cached;

    public TrialManager(string dataDirectory)
    {
        _dataDirectory = dataDirectory;
    }

    /// <summary>是否仍处于试用期内。</summary>
    public bool IsTrialActive()
    {
        var data = LoadOrCreate();
        // Both quotas must be used up to end the trial early: with MT at 50000 and AI at 10000 on
        // day 3, it is still active.
        return (DateTime.UtcNow - data.FirstRunDate).TotalDays < TrialDays
            && (data.MtCharsUsed < MtQuota || data.AiCharsUsed < AiQuota);
    }

    /// <summary>检查指定类型是否还有足够配额。</summary>
    public bool HasQuota(TranslationType type, int charCount)
    {
        var data = LoadOrCreate();
        // The limit is inclusive: with 49990 MT characters used, a request for 10 fits and a
        // request for 11 does not. An unknown type has no quota, and days are not checked here.
        return type switch
        {
            TranslationType.MachineTranslation => data.MtCharsUsed + charCount <= MtQuota,
            TranslationType.AiTranslation => data.AiCharsUsed + charCount <= AiQuota,
            _ => false
        };
    }

    /// <summary>试用期剩余天数。</summary>
    public int RemainingDays()
    {
        var data = LoadOrCreate();
        // The cast truncates: 2.3 days elapsed leaves 4.7, reported as 4; a negative result is
        // clamped to 0.
        var remaining = TrialDays - (DateTime.UtcNow - data.FirstRunDate).TotalDays;
        return Math.Max(0, (int)remaining);
    }

    /// <summary>试用期内各类型的剩余配额。</summary>
    public (long MtRemaining, long AiRemaining) RemainingQuota()
    {
        var data = LoadOrCreate();
        // Clamped because RecordUsage adds usage without checking quotas, so usage can exceed a
        // limit.
        return (
            Math.Max(0, MtQuota - data.MtCharsUsed),
            Math.Max(0, AiQuota - data.AiCharsUsed)
        );
    }

    /// <summary>记录翻译字符用量。</summary>
    public void RecordUsage(TranslationType type, int charCount)
    {
        var data = LoadOrCreate();
        var machineCode = data.MachineCode; // keep original
        // Records are immutable, so the updated copy replaces data before it is saved; an unknown
        // type saves the data unchanged.
        data = type switch
        {
            TranslationType.MachineTranslation => data with { MtCharsUsed = data.MtCharsUsed + charCount },
            TranslationType.AiTranslation => data with { AiCharsUsed = data.AiCharsUsed + charCount },
            _ => data
        };
        Save(data);
    }

    /// <summary>
    /// 加载或创建试用数据。先从文件读；如果文件不存在，再尝试从注册表恢复；
    /// 如果都没有，创建新的试用期。
    /// </summary>
    private TrialData LoadOrCreate()
    {
        if (_cached != null) return _cached;

        // The registry is used only when the file is missing or rejected; if both fail, a new
        // trial starts now.
        var data = LoadFromFile() ?? LoadFromRegistry() ?? CreateNew();
        _cached = data;
        return data;
    }

    /// <summary>创建全新的试用数据并持久化到注册表和文件。</summary>
    private TrialData CreateNew()
    {
        // Usage counters keep their defaults.
        var data = new TrialData
        {
            FirstRunDate = DateTime.UtcNow,
            MachineCode = MachineFingerprint.GetFingerprint()
        };
        Save(data);
        return data;
    }

    /// <summary>
    /// 从注册表读取试用数据。验证机器码哈希确认未被篡改。
    /// </summary>
    private TrialData? LoadFromRegistry()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryKey);
            if (key == null) return null;

            var firstRunStr = key.GetValue(RegistryValueFirstRun) as string;
            var machineHashStr = key.GetValue(RegistryValueMachineHash) as string;

            if (firstRunStr == null || machineHashStr == null) return null;

            // RoundtripKind keeps the UTC kind written by the "O" format in Save.
            if (!DateTime.TryParse(firstRunStr, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var firstRun)) return null;

            var machineCode = MachineFingerprint.GetFingerprint();
            var expectedHash = HashMachineCode(machineCode);

            // A hash from another machine, or an edited one, makes this return null, which leads
            // to CreateNew.
            if (!string.Equals(machineHashStr, expectedHash, StringComparison.Ordinal))
                return null;

            return new TrialData
            {
                FirstRunDate = firstRun,
                MachineCode = machineCode
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>从文件读取试用数据（作为对注册表的补充，便于多用户追踪）。</summary>
    private TrialData? LoadFromFile()
    {
        try
        {
            var path = GetTrialFilePath();
            if (!File.Exists(path)) return null;
            var json = File.ReadAllText(path);
            var data = System.Text.Json.JsonSerializer.Deserialize<TrialData>(json);
            if (data == null) return null;

            // 验证文件中的数据和注册表是否一致（防篡改）
            var registryHash = ReadRegistryMachineHash();
            // With no registry hash, the file is accepted without any check.
            if (registryHash != null)
            {
                var machineCode = MachineFingerprint.GetFingerprint();
                var expectedHash = HashMachineCode(machineCode);
                if (!string.Equals(registryHash, expectedHash, StringComparison.Ordinal))
                {
                    // 文件存在但和注册表不匹配 - 可疑，重置
                    return null;
                }
            }

            // The machine code stored in the file is replaced with the current fingerprint.
            return data with { MachineCode = MachineFingerprint.GetFingerprint() };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>读取注册表中的机器码哈希。</summary>
    private static string? ReadRegistryMachineHash()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryKey);
            // Returns null if the key or value is missing or is not a string.
            return key?.GetValue(RegistryValueMachineHash) as string;
        }
        catch { return null; }
    }

    /// <summary>保存试用数据到注册表和文件。</summary>
    private void Save(TrialData data)
    {
        // The cache is updated first, so in-memory usage still advances if both writes below fail
        // silently.
        _cached = data;

        // 保存到注册表（优先存储，确保卸载重装不丢失）
        try
        {
            // CreateSubKey opens the key or creates it.
            using var key = Registry.CurrentUser.CreateSubKey(RegistryKey);
            key?.SetValue(RegistryValueFirstRun, data.FirstRunDate.ToString("O"));
            key?.SetValue(RegistryValueMachineHash, HashMachineCode(data.MachineCode));
        }
        catch { }

        // 保存到文件（便于多用户区分和追踪）
        try
        {
            var path = GetTrialFilePath();
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Overwrites the whole file in place.
            File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(data, _jsonOptions));
        }
        catch { }
    }

    private string GetTrialFilePath() => Path.Combine(_dataDirectory, "trial.json");

    /// <summary>对机器码做 SHA-256 哈希，用于和注册表中存储的值比对。</summary>
    private static string HashMachineCode(string code)
    {
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(code));
        // Keeps the first 16 uppercase hex characters of the hash. Both sides of every comparison
        // come from this method, so the case is consistent.
        return Convert.ToHexString(hash)[..16]; // 16 位十六进制
    }
}
