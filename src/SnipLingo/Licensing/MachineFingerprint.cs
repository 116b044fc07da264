using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace SnipLingo.Licensing;

/// <summary>
/// 获取当前设备的机器码 - 基于 CPU ID + 主板序列号 + 磁盘序列号组合哈希。
/// 安装系统、更换网卡、升级 Windows 都不影响机器码。
/// 更换 CPU、主板或磁盘时需要用户重新激活。
/// </summary>
internal static class MachineFingerprint
{
    /// <summary>
    /// Cached for the process lifetime; a hardware change is picked up only after restart.
    /// </summary>
    private static string? _cached;

    /// <summary>
    /// 获取机器指纹 - CPU ID + 主板序列号 + 磁盘序列号的 SHA-256，
    /// 取前 16 位小写十六进制字符，例如 "a1b2c3d4e5f60718"。
    /// </summary>
    public static string GetFingerprint()
    {
        if (_cached != null) return _cached;

        var sb = new StringBuilder();
        sb.Append(WmiQuery("Win32_Processor", "ProcessorId"));
        // The separator keeps adjacent values from running together, so "ab"+"c" and "a"+"bc" hash
        // differently.
        sb.Append('|');
        sb.Append(WmiQuery("Win32_BaseBoard", "SerialNumber"));
        sb.Append('|');
        sb.Append(WmiQuery("Win32_DiskDrive", "SerialNumber"));

        using var sha = SHA256.Create();
        // Uses the first 16 hex characters (64 bits) of the hash; missing WMI values become empty
        // strings, so the fingerprint is always produced.
        _cached = Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString())))[..16].ToLowerInvariant();

        return _cached;
    }

    /// <summary>
    /// 调用 WMI 查询并返回第一个有效的属性值。
    /// 使用第一个非空、非 OEM 占位符的值，确保跨越重启的稳定性。
    /// </summary>
    private static string WmiQuery(string className, string property)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher($"SELECT {property} FROM {className}");
            foreach (var obj in searcher.Get())
            {
                var val = obj[property]?.ToString()?.Trim();
                // Only the first usable instance counts, e.g. the first disk WMI enumerates.
                if (string.IsNullOrWhiteSpace(val) || val == "To be filled by O.E.M.") continue;
                return val;
            }
        }
        catch { }
        // Any WMI failure yields an empty string, not an exception.
        return string.Empty;
    }
}
