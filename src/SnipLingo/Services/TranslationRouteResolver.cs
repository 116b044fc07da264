/*
 * Decides which translation provider serves a request, and whether it goes straight to that
 * provider with the user's own credentials or through a managed proxy. A provider counts as usable
 * only when each field it needs holds non-blank text. The OpenAI-compatible kind also needs its
 * base URL to pass endpoint validation. With Auto, the first usable provider in a fixed priority
 * list wins. Otherwise the requested provider is used if it is usable, else a managed fallback
 * route is used. The result is an immutable record, and the two managed routes are shared
 * instances.
 */
using SnipLingo.Core.Models;
using SnipLingo.Core.Translation;

namespace SnipLingo.Services;

internal static class TranslationRouteResolver
{
    /// <summary>
    /// Sets the priority for Auto and the order of GetConfiguredProviders. Reordering it changes
    /// which provider Auto picks when several are configured.
    /// </summary>
    internal static IReadOnlyList<TranslationProviderKind> AutoOrder { get; } =
    [
        TranslationProviderKind.OpenAiCompatible,
        TranslationProviderKind.TencentCloud,
        TranslationProviderKind.MicrosoftTranslator,
        TranslationProviderKind.BaiduGeneral,
        TranslationProviderKind.Aliyun,
        TranslationProviderKind.HuaweiCloud,
        TranslationProviderKind.Volcengine,
        TranslationProviderKind.NiuTrans,
        TranslationProviderKind.Youdao,
        TranslationProviderKind.Iflytek,
        TranslationProviderKind.GoogleCloud,
        TranslationProviderKind.Yandex
    ];

    internal static TranslationRoute Resolve(
        TranslationProviderKind requestedProvider,
        AppSettings settings,
        TranslationCredentials credentials)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(credentials);

        // Example: with only Baidu and Google credentials filled in, the loop skips the first
        // three entries and returns a direct Baidu route.
        if (requestedProvider == TranslationProviderKind.Auto)
        {
            foreach (var provider in AutoOrder)
            {
                if (IsComplete(provider, settings, credentials))
                {
                    return TranslationRoute.Direct(provider);
                }
            }

            // No provider is complete, so Auto falls back to the managed NiuTrans route.
            return TranslationRoute.ManagedNiuTrans;
        }

        // A provider chosen by name is never swapped for another configured provider. If it is
        // incomplete, the request goes to a managed route instead.
        return IsComplete(requestedProvider, settings, credentials)
            ? TranslationRoute.Direct(requestedProvider)
            : ManagedRouteFor(requestedProvider);
    }

    /// <summary>
    /// Only OpenAiCompatible maps to the managed AI route. Every other incomplete kind maps to
    /// managed NiuTrans.
    /// </summary>
    private static TranslationRoute ManagedRouteFor(TranslationProviderKind kind) =>
        kind == TranslationProviderKind.OpenAiCompatible ? TranslationRoute.ManagedAi : TranslationRoute.ManagedNiuTrans;

    /// <summary>
    /// Auto and any kind not listed here fall to the default arm, so they count as incomplete.
    /// </summary>
    internal static bool IsComplete(
        TranslationProviderKind provider,
        AppSettings settings,
        TranslationCredentials credentials) => provider switch
    {
        TranslationProviderKind.OpenAiCompatible => HasText(settings.BaseUrl) && HasText(settings.Model) && Core.Translation.EndpointValidator.TryValidate(settings.BaseUrl, out _, out _),
        TranslationProviderKind.TencentCloud => HasText(credentials.TencentSecretId) && HasText(credentials.TencentSecretKey),
        TranslationProviderKind.MicrosoftTranslator => HasText(credentials.MicrosoftSubscriptionKey),
        TranslationProviderKind.BaiduGeneral => HasText(credentials.BaiduAppId) && HasText(credentials.BaiduSecretKey),
        TranslationProviderKind.Aliyun => HasText(credentials.AliyunAccessKeyId) && HasText(credentials.AliyunAccessKeySecret),
        TranslationProviderKind.HuaweiCloud => HasText(credentials.HuaweiAccessKey) && HasText(credentials.HuaweiSecretKey) && HasText(credentials.HuaweiProjectId),
        TranslationProviderKind.Volcengine => HasText(credentials.VolcengineAccessKeyId) && HasText(credentials.VolcengineSecretAccessKey),
        TranslationProviderKind.NiuTrans => HasText(credentials.NiuTransAppId) && HasText(credentials.NiuTransApiKey),
        TranslationProviderKind.Youdao => HasText(credentials.YoudaoAppKey) && HasText(credentials.YoudaoAppSecret),
        TranslationProviderKind.Iflytek => HasText(credentials.IflytekAppId) && HasText(credentials.IflytekApiKey) && HasText(credentials.IflytekApiSecret),
        TranslationProviderKind.GoogleCloud => HasText(credentials.GoogleApiKey),
        TranslationProviderKind.Yandex => HasText(credentials.YandexApiKey),
        _ => false
    };

    /// <summary>
    /// Keeps AutoOrder's order, so the first element, if there is one, is the provider Auto would
    /// resolve to. An empty array means Auto would take the managed NiuTrans route.
    /// </summary>
    internal static IReadOnlyList<TranslationProviderKind> GetConfiguredProviders(AppSettings settings, TranslationCredentials credentials) =>
        AutoOrder.Where(provider => IsComplete(provider, settings, credentials)).ToArray();

    /// <summary>
    /// Null, empty and whitespace-only values all count as missing.
    /// </summary>
    private static bool HasText(string? value) => !string.IsNullOrWhiteSpace(value);
}

/// <summary>
/// In the routes built here, UsesManagedProxy and IsUserConfigured are always opposite: Direct sets
/// them to false and true, and both managed routes set them to true and false.
/// </summary>
internal sealed record TranslationRoute(
    TranslationProviderKind ProviderKind,
    bool UsesManagedProxy,
    bool IsUserConfigured)
{
    internal static TranslationRoute Direct(TranslationProviderKind providerKind) =>
        new(providerKind, false, true);

    /// <summary>
    /// These are created once and reused. Being a record, a route still compares by value.
    /// </summary>
    internal static TranslationRoute ManagedNiuTrans { get; } = new(TranslationProviderKind.NiuTrans, true, false);
    internal static TranslationRoute ManagedAi { get; } = new(TranslationProviderKind.OpenAiCompatible, true, false);
}
