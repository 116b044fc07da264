namespace SnipLingo.Core.Translation;

/// <summary>
/// Equality is by value over all four settings plus Kind, so two instances with the same keys
/// compare equal; Region defaults to "cn-north-4" when omitted.
/// </summary>
public sealed record HuaweiTranslationProvider(
    string AccessKey,
    string SecretKey,
    string ProjectId,
    string Region = "cn-north-4") : TranslationProvider(TranslationProviderKind.HuaweiCloud)
{
    /// <summary>
    /// Overrides the record-generated ToString, which would print every positional value; each
    /// credential shows only as &lt;empty&gt; when null or empty and &lt;redacted&gt; otherwise,
    /// while Region is printed as is.
    /// </summary>
    public override string ToString() =>
        $"HuaweiTranslationProvider {{ AccessKey = {(string.IsNullOrEmpty(AccessKey) ? "<empty>" : "<redacted>")}, " +
        $"SecretKey = {(string.IsNullOrEmpty(SecretKey) ? "<empty>" : "<redacted>")}, " +
        $"ProjectId = {(string.IsNullOrEmpty(ProjectId) ? "<empty>" : "<redacted>")}, " +
        $"Region = {Region} }}";
}

/// <summary>
/// Region defaults to "cn-north-1"; Kind is fixed by the base call, so it cannot disagree with the
/// record type.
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

public sealed record NiuTransTranslationProvider(
    string ApiKey,
    string? AppId = null) : TranslationProvider(TranslationProviderKind.NiuTrans)
{
    /// <summary>
    /// AppId is optional and null prints as &lt;empty&gt;, so a missing AppId and an empty one look
    /// the same in logs.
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
/// With a single key, the printed form only tells whether ApiKey is set.
/// </summary>
public sealed record GoogleCloudTranslationProvider(string ApiKey)
    : TranslationProvider(TranslationProviderKind.GoogleCloud)
{
    public override string ToString() =>
        $"GoogleCloudTranslationProvider {{ ApiKey = {(string.IsNullOrEmpty(ApiKey) ? "<empty>" : "<redacted>")} }}";
}

public sealed record YandexTranslationProvider(string ApiKey)
    : TranslationProvider(TranslationProviderKind.Yandex)
{
    public override string ToString() =>
        $"YandexTranslationProvider {{ ApiKey = {(string.IsNullOrEmpty(ApiKey) ? "<empty>" : "<redacted>")} }}";
}
