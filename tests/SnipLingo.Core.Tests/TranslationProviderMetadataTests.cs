/*
 * Checks the tables that give each TranslationProviderKind its display name, short name,
 * description and dropdown position, including the fallbacks for an undefined enum value.
 */
using SnipLingo.Core.Translation;

namespace SnipLingo.Tests;

public sealed class TranslationProviderMetadataTests
{
    [Fact]
    public void Every_kind_has_its_own_names()
    {
        var kinds = Enum.GetValues<TranslationProviderKind>();

        // A distinct count equal to the number of enum values means no two kinds share a display
        // name or a short name.
        Assert.Equal(kinds.Length, kinds.Select(TranslationProviderMetadata.DisplayName).Distinct().Count());
        Assert.Equal(kinds.Length, kinds.Select(TranslationProviderMetadata.ShortName).Distinct().Count());
        Assert.Equal("百度通用文本翻译", TranslationProviderMetadata.DisplayName(TranslationProviderKind.BaiduGeneral));
        Assert.Equal("AI 翻译", TranslationProviderMetadata.ShortName(TranslationProviderKind.OpenAiCompatible));
    }

    [Fact]
    public void Unlisted_kind_falls_back_to_its_number_and_no_description()
    {
        // A value outside the declared members: both names fall back to its number as text, and
        // the description falls back to empty.
        var unknown = (TranslationProviderKind)42;

        Assert.Equal("42", TranslationProviderMetadata.DisplayName(unknown));
        Assert.Equal("42", TranslationProviderMetadata.ShortName(unknown));
        Assert.Equal(string.Empty, TranslationProviderMetadata.Description(unknown));
        // Yandex is a declared kind with no description, while Auto has one.
        Assert.Equal(string.Empty, TranslationProviderMetadata.Description(TranslationProviderKind.Yandex));
        Assert.NotEmpty(TranslationProviderMetadata.Description(TranslationProviderKind.Auto));
    }

    [Fact]
    public void Dropdown_offers_auto_first_and_only_the_supported_kinds()
    {
        // The order is checked exactly: Auto first, and kinds outside this list are not offered.
        Assert.Equal(
            [TranslationProviderKind.Auto, TranslationProviderKind.TencentCloud, TranslationProviderKind.BaiduGeneral,
             TranslationProviderKind.NiuTrans, TranslationProviderKind.OpenAiCompatible],
            TranslationProviderMetadata.DropdownOrder);
    }
}
