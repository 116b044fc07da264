/*
 * Handles offline activation codes that pair a one-line JSON license with a Base64 RSA signature,
 * given either as raw text or as one Base64 block. Activate checks the code's size, signature,
 * fields, machine fingerprint and dates. On success it writes the code to a "license" file and
 * clears any invalidation marker. IsLicensed, IsWithinOfflineGrace and GetExpiryDate all go
 * through LoadAndVerify, which re-runs the same checks on the stored file and caches the result
 * for five minutes. Invalidate sets an in-memory flag, writes a ".invalidated" marker and deletes
 * the file. The marker blocks loading, even in a new process, until a later successful Activate
 * removes it.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SnipLingo.Licensing;

/// <summary>
/// 许可证管理器 - 负责验证签名、离线激活、宽限期管理。
/// 激活码使用 RSA 私钥签名（只有你能生成），客户端只持有公钥（只能验证）。
/// </summary>
internal sealed class LicenseManager
{
    // 内置公钥 - 泄露也无法生成激活码，安全。
    private const string PublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEA1Rp978Ort5gjSWXod+Gd\n" +
        "ksIO1yE2Po7df/b/7IaY47Yird6wl4wNl1xKPEuEK/DQmieBvJ37OyBl6aEZz+6B\n" +
        "EUHJgOJVNLY1osYYd0IaqgRtcJpZ/Tmhh54xbTtmLtl7ZP+zhSwP2KHR289cRrHx\n" +
        "JZDtDahoVWj5DwtYcOecI9YNWa1JOq2x+BSGl8wVTJVljyQ+vzdTluTnjtZGqHQD\n" +
        "YS2J97hy0oXGLMdlx9uItFwHbSaufzhspaosoZS3uAtJMh8uKjwoQvYJLo+w/1TW\n" +
        "ECJKYZV21/OiL5JWX2ya/EkpT0r40Ntbcj6YOTd8e5ZptDlzViT6e7Dlqg2e0mw3\n" +
        "vQIDAQAB\n" +
        "-----END PUBLIC KEY-----";

    /// <summary>
    /// Length cap checked before any Base64 decoding or RSA work, both in Activate after trimming
    /// and in TryReadSignedLicense.
    /// </summary>
    private const int MaxActivationCodeCharacters = 30000;

    private readonly string _dataDirectory;
    private readonly string _publicKeyPem;
    /// <summary>
    /// _cached and _lastVerified form a five-minute cache for LoadAndVerify; _invalidated
    /// short-circuits it and is cleared only by a successful Activate.
    /// </summary>
    private LicenseData? _cached;
    private DateTime? _lastVerified;
    private volatile bool _invalidated;

    public LicenseManager(string dataDirectory, string? publicKeyPem = null)
    {
        _dataDirectory = dataDirectory;
        // A null or whitespace argument falls back to the embedded key.
        _publicKeyPem = string.IsNullOrWhiteSpace(publicKeyPem) ? PublicKeyPem : publicKeyPem;
    }

    /// <summary>检查是否已激活且未过期。</summary>
    public bool IsLicensed()
    {
        var license = LoadAndVerify();
        // LoadAndVerify accepts an expired but otherwise valid license, so expiry is enforced here
        // with a strict comparison against current UTC.
        return license != null && license.ExpiryDate > DateTime.UtcNow;
    }

    /// <summary>检查是否在离线宽限期内（过期后最多 7 天有效）。</summary>
    public bool IsWithinOfflineGrace(DateTime? now = null)
    {
        var license = LoadAndVerify();
        if (license == null) return false;
        
        var effectiveNow = now ?? DateTime.UtcNow;
        // An unset GraceUntil (DateTime.MinValue) falls back to ExpiryDate. Example: grace ends
        // three days after expiry and now is two days after expiry, so this returns true while
        // IsLicensed returns false. The optional now only moves this comparison; caching and
        // IssuedAt checks still use the real clock.
        var limit = license.GraceUntil > DateTime.MinValue ? license.GraceUntil : license.ExpiryDate;
        return limit > effectiveNow;
    }

    public void Invalidate()
    {
        // Memory state is cleared before the disk work, and the marker is written before the
        // deletes, so loading stays blocked even if a delete fails.
        _invalidated = true; _cached = null; _lastVerified = null;
        TryWriteInvalidationMarker();
        TryDelete(GetLicenseFilePath());
        // Also removes a temp file left by an interrupted Save.
        TryDelete(GetLicenseFilePath() + ".tmp");
    }

    public DateTime? GetExpiryDate() => LoadAndVerify()?.ExpiryDate;

    /// <summary>
    /// An invalidated install still counts as having activated, because the marker or the flag
    /// remains.
    /// </summary>
    public bool HasEverActivated()
        => _invalidated || File.Exists(GetInvalidationMarkerPath()) || File.Exists(GetLicenseFilePath());

    /// <summary>
    /// 离线激活 - 粘贴激活码即完成许可激活，无需联网。
    /// </summary>
    public ActivationResult Activate(string activationCode)
    {
        try
        {
            activationCode = activationCode.Trim();
            if (activationCode.Length > MaxActivationCodeCharacters)
            {
                return new ActivationResult(false, "激活码格式无效。");
            }

            // Accepts the raw two-line form or the same text Base64-encoded as a whole.
            if (!TryReadSignedLicense(activationCode, out var signedJson, out var signatureBase64)
                || !TryVerifyAndNormalize(signedJson, signatureBase64, out var licenseJson))
            {
                return new ActivationResult(false, "激活码签名无效，请检查是否输入正确。");
            }

            var data = NormalizeLicenseData(JsonSerializer.Deserialize<LicenseData>(licenseJson));
            // These field rules are repeated in LoadAndVerify; both copies must change together or
            // a saved license may stop loading.
            if (data == null || data.Version < 2 ||
                string.IsNullOrWhiteSpace(data.LicenseId) || data.LicenseId.Length > 64 ||
                data.LicenseId.Any(char.IsControl))
            {
                return new ActivationResult(false, "激活码数据损坏。");
            }

            // 验证机器码匹配
            var machineCode = MachineFingerprint.GetFingerprint();
            // The fingerprint is 16 lowercase hex characters, and this comparison is
            // case-sensitive.
            if (!string.Equals(data.MachineCode, machineCode, StringComparison.Ordinal))
            {
                return new ActivationResult(false, "激活码与当前设备不匹配。");
            }

            // 验证未过期
            if (data.IssuedAt > DateTime.UtcNow.AddMinutes(5) ||
                data.IssuedAt > data.ExpiryDate ||
                data.ExpiryDate <= DateTime.UtcNow || data.GraceUntil < data.ExpiryDate)
            {
                return new ActivationResult(false, "激活码已过期。");
            }

            // Saving comes first: if it throws, the catch returns failure, and the marker and
            // cache stay as they were.
            Save(signedJson, signatureBase64);
            TryDelete(GetInvalidationMarkerPath());
            _cached = data; _lastVerified = DateTime.UtcNow; _invalidated = false;

            return new ActivationResult(true, $"激活成功！有效期至 {data.ExpiryDate:yyyy-MM-dd}。");
        }
        catch (FormatException)
        {
            return new ActivationResult(false, "激活码格式无效，请检查输入。");
        }
        catch (Exception ex)
        {
            // Catches JSON parse errors, file errors from Save and a null code; the exception
            // message is shown to the user.
            return new ActivationResult(false, "激活失败: " + ex.Message);
        }
    }

    private LicenseData? LoadAndVerify()
    {
        if (_invalidated) return null;
        // A cache hit skips disk, signature and fingerprint work, so outside changes to the file
        // are noticed only after five minutes.
        if (_cached != null && _lastVerified.HasValue && (DateTime.UtcNow - _lastVerified.Value).TotalMinutes < 5)
        {
            return _cached;
        }

        try
        {
            // The on-disk marker keeps an invalidation in force across restarts, when _invalidated
            // starts out false.
            if (File.Exists(GetInvalidationMarkerPath())) return null;

            var path = GetLicenseFilePath();
            if (!File.Exists(path))
            {
                return null;
            }

            if (!TryReadSignedLicense(File.ReadAllText(path), out var signedJson, out var signatureBase64)
                || !TryVerifyAndNormalize(signedJson, signatureBase64, out var licenseJson))
            {
                return null;
            }

            var data = NormalizeLicenseData(JsonSerializer.Deserialize<LicenseData>(licenseJson));
            // Unlike Activate, there is no ExpiryDate-in-the-future check here, so grace-period
            // checks can still read an expired license.
            if (data == null || data.Version < 2 || string.IsNullOrWhiteSpace(data.LicenseId) ||
                data.LicenseId.Length > 64 || data.LicenseId.Any(char.IsControl) ||
                data.IssuedAt > DateTime.UtcNow.AddMinutes(5) || data.IssuedAt > data.ExpiryDate || data.GraceUntil < data.ExpiryDate)
            {
                return null;
            }
            var machineCode = MachineFingerprint.GetFingerprint();
            if (!string.Equals(data.MachineCode, machineCode, StringComparison.Ordinal))
            {
                return null;
            }

            _cached = data;
            _lastVerified = DateTime.UtcNow;
            return data;
        }
        catch
        {
            // Any failure counts as unlicensed; the cache is not updated, so the next call tries
            // again.
            return null;
        }
    }

    /// <summary>
    /// Tries the raw form first; only if that fails is the whole text Base64-decoded as UTF-8 and
    /// split again.
    /// </summary>
    private static bool TryReadSignedLicense(string value, out string licenseJson, out string signatureBase64)
    {
        licenseJson = string.Empty;
        signatureBase64 = string.Empty;

        if (string.IsNullOrWhiteSpace(value) || value.Length > MaxActivationCodeCharacters)
        {
            return false;
        }

        var trimmed = value.Trim().TrimStart('\uFEFF');
        if (TrySplitSignedPayload(trimmed, out licenseJson, out signatureBase64))
        {
            return true;
        }

        try
        {
            var decodedBytes = Convert.FromBase64String(trimmed);
            var decoded = Encoding.UTF8.GetString(decodedBytes);
            return TrySplitSignedPayload(decoded, out licenseJson, out signatureBase64);
        }
        catch (FormatException)
        {
            return false;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    private static bool TrySplitSignedPayload(string value, out string licenseJson, out string signatureBase64)
    {
        licenseJson = string.Empty;
        signatureBase64 = string.Empty;

        // The first newline separates license from signature, so the JSON must be on a single
        // line. Example: "{"a":1}\nABC=" splits at index 7 into "{"a":1}" and "ABC=".
        var text = value.TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
        if (!text.StartsWith("{", StringComparison.Ordinal))
        {
            return false;
        }

        var separatorIndex = text.IndexOf('\n');
        // An index of 0 cannot occur after the '{' check; the upper bound rejects a trailing
        // newline with no signature after it.
        if (separatorIndex <= 0 || separatorIndex >= text.Length - 1)
        {
            return false;
        }

        // Removing the \r accepts CRLF text; trimming the signature ignores the newline that Save
        // appends.
        var licensePart = text[..separatorIndex].TrimEnd('\r');
        var signaturePart = text[(separatorIndex + 1)..].Trim();
        if (licensePart.Length == 0 || signaturePart.Length == 0)
        {
            return false;
        }

        licenseJson = licensePart;
        signatureBase64 = signaturePart;
        return true;
    }

    /// <summary>
    /// Verifies the exact text first, then a BOM-stripped copy; the JSON handed back for parsing is
    /// BOM-stripped either way.
    /// </summary>
    private bool TryVerifyAndNormalize(string signedJson, string signatureBase64, out string licenseJson)
    {
        licenseJson = string.Empty;

        if (VerifySignature(signedJson, signatureBase64))
        {
            licenseJson = signedJson.TrimStart('\uFEFF');
            return true;
        }

        // Notepad and some clipboard tools may prepend a BOM when pasting UTF-8 text.
        var normalizedSignedJson = signedJson.TrimStart('\uFEFF');
        // The second check runs only when stripping actually changed the text, which avoids a
        // repeat RSA verification.
        if (!string.Equals(normalizedSignedJson, signedJson, StringComparison.Ordinal)
            && VerifySignature(normalizedSignedJson, signatureBase64))
        {
            licenseJson = normalizedSignedJson;
            return true;
        }

        return false;
    }

    private static LicenseData? NormalizeLicenseData(LicenseData? data)
    {
        // SpecifyKind relabels the Kind without converting, so timestamps read with no offset
        // compare as UTC against DateTime.UtcNow.
        return data is null
            ? null
            : data with
            {
                IssuedAt = DateTime.SpecifyKind(data.IssuedAt, DateTimeKind.Utc),
                ExpiryDate = DateTime.SpecifyKind(data.ExpiryDate, DateTimeKind.Utc),
                GraceUntil = DateTime.SpecifyKind(data.GraceUntil, DateTimeKind.Utc)
            };
    }

    /// <summary>
    /// Writes to ".tmp" and then moves it over the target, so an interrupted write leaves the old
    /// file in place. The signed JSON is kept byte-for-byte, written as UTF-8 without a BOM, so
    /// re-verification on load matches.
    /// </summary>
    private void Save(string signedJson, string signatureBase64)
    {
        var path = GetLicenseFilePath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporaryPath = path + ".tmp";
        var signedLicense = signedJson + "\n" + signatureBase64.Trim();
        File.WriteAllText(temporaryPath, signedLicense + Environment.NewLine, new UTF8Encoding(false));
        File.Move(temporaryPath, path, overwrite: true);
    }

    private static void TryDelete(string path)
    {
        // Deleting a missing file does not throw; only the listed I/O-type errors are swallowed.
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException) { }
    }
    private void TryWriteInvalidationMarker()
    {
        try
        {
            var path = GetInvalidationMarkerPath();
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Only the marker's existence is checked; the timestamp inside it is informational.
            var marker = DateTime.UtcNow.ToString("O");
            File.WriteAllText(path, marker, Encoding.UTF8);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException) { }
    }

    /// <summary>
    /// Creates a new RSA instance per call and verifies PKCS#1 v1.5 with SHA-256 over the exact
    /// UTF-8 bytes, so any whitespace change fails. A bad PEM or bad Base64 returns false.
    /// </summary>
    private bool VerifySignature(string data, string signatureBase64)
    {
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(_publicKeyPem);
            var dataBytes = Encoding.UTF8.GetBytes(data);
            var sigBytes = Convert.FromBase64String(signatureBase64);
            return rsa.VerifyData(dataBytes, sigBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch
        {
            return false;
        }
    }

    private string GetLicenseFilePath() => Path.Combine(_dataDirectory, "license");
    private string GetInvalidationMarkerPath() => GetLicenseFilePath() + ".invalidated";
}

/// <summary>
/// Activate always reports its outcome through this result; the Message is text meant for the user.
/// </summary>
internal sealed record ActivationResult(bool Success, string Message);
