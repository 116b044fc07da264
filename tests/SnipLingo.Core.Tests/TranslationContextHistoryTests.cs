/*
 * Tests the in-memory history of recent source and translation pairs that GetForTargetLanguage
 * returns per target language. Add trims and truncates text, drops blank pairs, replaces a
 * repeated source within the same language, and evicts the oldest entries across all languages
 * once MaximumEntryCount is reached. Language lookup ignores case and surrounding spaces, while
 * the stored language keeps its original casing.
 */
using SnipLingo.Core.Translation;

namespace SnipLingo.Tests;

public sealed class TranslationContextHistoryTests
{
    [Fact]
    public void Returns_entries_of_one_language_oldest_first()
    {
        var history = new TranslationContextHistory();
        history.Add(" one ", " 一 ", "zh-CN");
        history.Add("hello", "bonjour", "fr");
        // This matches the first entry's language despite different case and padding; it is stored
        // trimmed but not lower-cased, as the expected tuple shows.
        history.Add("two", "二", " ZH-cn ");

        var entries = history.GetForTargetLanguage("zh-cn");

        Assert.Equal([("one", "一", "zh-CN"), ("two", "二", "ZH-cn")],
            entries.Select(entry => (entry.SourceText, entry.TranslatedText, entry.TargetLanguage)));
        Assert.Equal(3, history.Count);
        history.Clear();
        Assert.Equal(0, history.Count);
        Assert.Empty(history.GetForTargetLanguage("zh-CN"));
    }

    [Theory]
    [InlineData("", "译文")]
    [InlineData("  ", "译文")]
    [InlineData("source", "\n")]
    [InlineData(null, "译文")]
    [InlineData("source", null)]
    public void Ignores_blank_source_or_translation(string? source, string? translated)
    {
        var history = new TranslationContextHistory();

        // Null inputs pass through the null-forgiving operator to show that Add skips them rather
        // than throwing.
        history.Add(source!, translated!, "en");

        Assert.Equal(0, history.Count);
    }

    [Fact]
    public void Repeated_source_replaces_the_old_entry_and_moves_to_newest()
    {
        var history = new TranslationContextHistory();
        history.Add("cat", "猫", "zh");
        history.Add("dog", "狗", "zh");
        // Matching ignores language case, so this replaces the first cat entry and moves it after
        // dog. The French cat below is a separate entry, which gives a count of three.
        history.Add("cat", "猫咪", "ZH");
        history.Add("cat", "chat", "fr");

        Assert.Equal(["dog", "cat"], history.GetForTargetLanguage("zh").Select(entry => entry.SourceText));
        Assert.Equal("猫咪", history.GetForTargetLanguage("zh")[1].TranslatedText);
        Assert.Equal(3, history.Count);
    }

    [Fact]
    public void Keeps_the_eight_newest_entries_across_languages()
    {
        var history = new TranslationContextHistory();
        history.Add("old", "旧", "zh");
        // Together with the zh entry this adds one more than the limit, so the zh entry, as the
        // oldest, is evicted, and the fr entries start at text 0.
        for (var index = 0; index < TranslationContextHistory.MaximumEntryCount; index++)
        {
            history.Add($"text {index}", $"texte {index}", "fr");
        }

        Assert.Equal(TranslationContextHistory.MaximumEntryCount, history.Count);
        Assert.Empty(history.GetForTargetLanguage("zh"));
        Assert.Equal("text 0", history.GetForTargetLanguage("fr")[0].SourceText);
    }

    [Fact]
    public void Truncates_trimmed_text_and_matches_duplicates_on_the_stored_text()
    {
        var history = new TranslationContextHistory();
        var longText = new string('a', TranslationContextHistory.MaximumStoredTextLength);
        // After trimming, both sources are longText plus one extra character, which truncation
        // removes. The second Add is therefore a duplicate and replaces the first.
        history.Add("  " + longText + "b", new string('译', 900), "en");
        history.Add(longText + "c", "second", "en");

        var entry = Assert.Single(history.GetForTargetLanguage("en"));
        Assert.Equal(longText, entry.SourceText);
        Assert.Equal("second", entry.TranslatedText);
    }

    [Fact]
    public void Blank_languages_share_one_group()
    {
        var history = new TranslationContextHistory();
        // Null and whitespace languages are stored as the empty string, and lookups with null,
        // empty or blank keys all reach that same group.
        history.Add("a", "1", null!);
        history.Add("b", "2", "  ");
        history.Add("c", "3", "en");

        Assert.Equal(["a", "b"], history.GetForTargetLanguage(null!).Select(entry => entry.SourceText));
        Assert.Equal(2, history.GetForTargetLanguage("").Count);
        Assert.Equal(string.Empty, history.GetForTargetLanguage(" ")[0].TargetLanguage);
    }
}
