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
    /// Keys print only as &lt;empty&gt; or &lt;redacted&gt;, so logging a provider never shows the
    /// secret but still shows whether one is set.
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
    /// Region is printed as given because it is not a secret; both credential parts are masked.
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
    /// Region is optional here, so null is printed as &lt;empty&gt; rather than a blank.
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
    /// The AppId is masked too, even though only the secret key signs requests.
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
    public override string ToString()
        => "AliyunTranslationProvider { "
            + $"AccessKeyId = {(string.IsNullOrEmpty(AccessKeyId) ? "<empty>" : "<redacted>")}, "
            + $"AccessKeySecret = {(string.IsNullOrEmpty(AccessKeySecret) ? "<empty>" : "<redacted>")}, "
            + $"Region = {Region} }}";
}
