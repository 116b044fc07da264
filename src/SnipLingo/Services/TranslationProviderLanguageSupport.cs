using SnipLingo.Core.Models;
using SnipLingo.Core.Translation;

namespace SnipLingo.Services;

/// <summary>The target languages offered for each translation service.</summary>
internal static class TranslationProviderLanguageSupport
{
    /// <summary>
    /// Tencent gets its own checked list; every other kind, Auto included, gets the complete list,
    /// since any service may end up serving it. Neither list is empty.
    /// </summary>
    public static IReadOnlyList<TargetLanguage> For(TranslationProviderKind kind) =>
        kind == TranslationProviderKind.TencentCloud ? LanguageCatalog.Tencent : LanguageCatalog.Complete;

    /// <summary>The complete list is not checked per service, so it comes with a note that some languages may fail.</summary>
    public static bool SupportNoteNeeded(TranslationProviderKind kind) => kind != TranslationProviderKind.TencentCloud;
}
