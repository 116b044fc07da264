/*
 * Describes how to reach each full-text translation service: an abstract record carries only the
 * service kind, and each sealed record adds the fields one service needs. Each derived record
 * passes a fixed kind to the base, so the Kind always matches the concrete type. Each one also
 * overrides ToString so that logged or printed values never show credentials. A credential prints
 * as "<empty>" when it is null or "", and as "<redacted>" otherwise, so a whitespace-only key
 * still shows as redacted. Non-secret fields such as BaseUrl, Model and Region are printed as they
 * are. Record equality still compares every field, including the secrets.
 */
namespace SnipLingo.Core.Translation;

/// <summary>
/// 翻译服务配置的抽象基类，各具体翻译服务的配置都继承它。
/// Full-text translation channel. Each sealed record holds the settings of one provider;
/// its string form hides the credentials.
/// </summary>
public abstract record TranslationProvider(TranslationProviderKind Kind);

/// <summary>
/// OpenAI 兼容端点。
/// </summary>
public sealed record TranslationEndpoint(
    string BaseUrl,
    string Model,
    string? ApiKey = null)
    : TranslationProvider(TranslationProviderKind.OpenAiCompatible)
{
    /// <summary>
    /// Doubled braces are literal braces in the interpolated string. Only ApiKey is masked; BaseUrl
    /// and Model are shown in full.
    /// </summary>
    public override string ToString()
        => $"TranslationEndpoint {{ BaseUrl = {BaseUrl}, Model = {Model}, "
            + $"ApiKey = {(string.IsNullOrEmpty(ApiKey) ? "<empty>" : "<redacted>")} }}";
}

/// <summary>腾讯云机器翻译 TMT。</summary>
public sealed record TencentCloudTranslationProvider(
    string SecretId,
    string SecretKey,
    string Region = "ap-guangzhou")
    : TranslationProvider(TranslationProviderKind.TencentCloud)
{
    /// <summary>
    /// SecretId is masked as well as SecretKey. Region is printed and is "ap-guangzhou" when the
    /// caller does not pass one.
    /// </summary>
    public override string ToString()
        => "TencentCloudTranslationProvider { "
            + $"SecretId = {(string.IsNullOrEmpty(SecretId) ? "<empty>" : "<redacted>")}, "
            + $"SecretKey = {(string.IsNullOrEmpty(SecretKey) ? "<empty>" : "<redacted>")}, "
            + $"Region = {Region} }}";
}

/// <summary>微软 Azure Translator。</summary>
public sealed record MicrosoftTranslatorProvider(
    string SubscriptionKey,
    string? Region = null)
    : TranslationProvider(TranslationProviderKind.MicrosoftTranslator)
{
    /// <summary>
    /// Region is optional here. A null Region prints as "&lt;empty&gt;", but an empty string prints
    /// as nothing.
    /// </summary>
    public override string ToString()
        => "MicrosoftTranslatorProvider { "
            + $"SubscriptionKey = {(string.IsNullOrEmpty(SubscriptionKey) ? "<empty>" : "<redacted>")}, "
            + $"Region = {Region ?? "<empty>"} }}";
}

/// <summary>百度通用翻译 API。</summary>
public sealed record BaiduGeneralTranslationProvider(
    string AppId,
    string SecretKey)
    : TranslationProvider(TranslationProviderKind.BaiduGeneral)
{
    /// <summary>
    /// AppId and SecretKey are both masked, so this output only shows which of the two are set.
    /// </summary>
    public override string ToString()
        => "BaiduGeneralTranslationProvider { "
            + $"AppId = {(string.IsNullOrEmpty(AppId) ? "<empty>" : "<redacted>")}, "
            + $"SecretKey = {(string.IsNullOrEmpty(SecretKey) ? "<empty>" : "<redacted>")} }}";
}

/// <summary>阿里云机器翻译 Alimt。</summary>
public sealed record AliyunTranslationProvider(
    string AccessKeyId,
    string AccessKeySecret,
    string Region = "cn-hangzhou")
    : TranslationProvider(TranslationProviderKind.Aliyun)
{
    /// <summary>
    /// Both access values are masked. Region is printed and is "cn-hangzhou" when not passed.
    /// </summary>
    public override string ToString()
        => "AliyunTranslationProvider { "
            + $"AccessKeyId = {(string.IsNullOrEmpty(AccessKeyId) ? "<empty>" : "<redacted>")}, "
            + $"AccessKeySecret = {(string.IsNullOrEmpty(AccessKeySecret) ? "<empty>" : "<redacted>")}, "
            + $"Region = {Region} }}";
}

/// <summary>
/// Holds an access key pair, a project id, and a region that is "cn-north-4" when not passed.
/// </summary>
public sealed record HuaweiTranslationProvider(
    string AccessKey,
    string SecretKey,
    string ProjectId,
    string Region = "cn-north-4") : TranslationProvider(TranslationProviderKind.HuaweiCloud)
{
    /// <summary>
    /// ProjectId is masked along with both keys, so Region is the only value shown.
    /// </summary>
    public override string ToString() =>
        $"HuaweiTranslationProvider {{ AccessKey = {(string.IsNullOrEmpty(AccessKey) ? "<empty>" : "<redacted>")}, " +
        $"SecretKey = {(string.IsNullOrEmpty(SecretKey) ? "<empty>" : "<redacted>")}, " +
        $"ProjectId = {(string.IsNullOrEmpty(ProjectId) ? "<empty>" : "<redacted>")}, " +
        $"Region = {Region} }}";
}

/// <summary>
/// Holds an access key pair and a region that is "cn-north-1" when not passed.
/// </summary>
public sealed record VolcengineTranslationProvider(
    string AccessKeyId,
    string SecretAccessKey,
    string Region = "cn-north-1") : TranslationProvider(TranslationProviderKind.Volcengine)
{
    public override string ToString() =>
        $"VolcengineTranslationProvider {{ AccessKeyId = {(string.IsNullOrEmpty(AccessKeyId) ? "<empty>" : "<redacted>")}, " +
        $"SecretAccessKey = {(string.IsNullOrEmpty(SecretAccessKey) ? "<empty>" : "<redacted>")}, " +
        $"Region = {Region} }}";
}

/// <summary>
/// ApiKey is required and AppId is optional.
/// </summary>
public sealed record NiuTransTranslationProvider(
    string ApiKey,
    string? AppId = null) : TranslationProvider(TranslationProviderKind.NiuTrans)
{
    /// <summary>
    /// AppId is printed before ApiKey, the reverse of the declaration order, and both are masked.
    /// </summary>
    public override string ToString() =>
        $"NiuTransTranslationProvider {{ AppId = {(string.IsNullOrEmpty(AppId) ? "<empty>" : "<redacted>")}, " +
        $"ApiKey = {(string.IsNullOrEmpty(ApiKey) ? "<empty>" : "<redacted>")} }}";
}

public sealed record YoudaoTranslationProvider(
    string AppKey,
    string AppSecret) : TranslationProvider(TranslationProviderKind.Youdao)
{
    public override string ToString() =>
        $"YoudaoTranslationProvider {{ AppKey = {(string.IsNullOrEmpty(AppKey) ? "<empty>" : "<redacted>")}, " +
        $"AppSecret = {(string.IsNullOrEmpty(AppSecret) ? "<empty>" : "<redacted>")} }}";
}

/// <summary>
/// Each of the three fields is a credential and all are masked, so no raw value appears in the
/// output.
/// </summary>
public sealed record IflytekTranslationProvider(
    string AppId,
    string ApiKey,
    string ApiSecret) : TranslationProvider(TranslationProviderKind.Iflytek)
{
    public override string ToString() =>
        $"IflytekTranslationProvider {{ AppId = {(string.IsNullOrEmpty(AppId) ? "<empty>" : "<redacted>")}, " +
        $"ApiKey = {(string.IsNullOrEmpty(ApiKey) ? "<empty>" : "<redacted>")}, " +
        $"ApiSecret = {(string.IsNullOrEmpty(ApiSecret) ? "<empty>" : "<redacted>")} }}";
}

/// <summary>
/// A single ApiKey is the only setting, so the output only shows whether it is set.
/// </summary>
public sealed record GoogleCloudTranslationProvider(string ApiKey)
    : TranslationProvider(TranslationProviderKind.GoogleCloud)
{
    public override string ToString() =>
        $"GoogleCloudTranslationProvider {{ ApiKey = {(string.IsNullOrEmpty(ApiKey) ? "<empty>" : "<redacted>")} }}";
}

/// <summary>
/// Like the Google Cloud record, this holds one ApiKey, and its output only shows whether that key
/// is set.
/// </summary>
public sealed record YandexTranslationProvider(string ApiKey)
    : TranslationProvider(TranslationProviderKind.Yandex)
{
    public override string ToString() =>
        $"YandexTranslationProvider {{ ApiKey = {(string.IsNullOrEmpty(ApiKey) ? "<empty>" : "<redacted>")} }}";
}
