namespace SnipLingo.Services;

/// <summary>
/// The secrets of every translation service, kept in Windows Credential Manager; its string form
/// hides them, as the provider records do.
/// </summary>
internal sealed record TranslationCredentials(
    string OpenAiApiKey,
    string TencentSecretId,
    string TencentSecretKey,
    string MicrosoftSubscriptionKey,
    string BaiduAppId,
    string BaiduSecretKey,
    string AliyunAccessKeyId,
    string AliyunAccessKeySecret,
    string HuaweiAccessKey,
    string HuaweiSecretKey,
    string HuaweiProjectId,
    string VolcengineAccessKeyId,
    string VolcengineSecretAccessKey,
    string NiuTransApiKey,
    string NiuTransAppId,
    string YoudaoAppKey,
    string YoudaoAppSecret,
    string IflytekAppId,
    string IflytekApiKey,
    string IflytekApiSecret,
    string GoogleApiKey,
    string YandexApiKey)
{
    public override string ToString() => $"{nameof(TranslationCredentials)} {{ <redacted> }}";
}
