/*
 * Checks the provider that offers replacements for the Han character at the caret. It offers the
 * other members of the character's look-alike group first, then dictionary words that start with
 * the character once PrewarmAsync has loaded the dictionary. ReleaseUnused drops the dictionary
 * until the next prewarm. Per-character confidences with a threshold can suppress suggestions, and
 * maxCount caps the list.
 */
using SnipLingo.Core.Text;

namespace SnipLingo.Tests;

public sealed class OcrCandidateProviderTests
{
    // Every 2-6 character word of the jieba dictionary that starts with 未 and has frequency >= 400,
    // highest first (未及 has 325).
    private static readonly string[] WeiWords = ["未来", "未必", "未能", "未免", "未曾", "未经", "未知", "未有", "未尝"];

    [Fact]
    public async Task Suggests_look_alikes_then_common_dictionary_words()
    {
        var provider = new OcrCandidateProvider(["己 已 巳", "未 末"]);

        // Before this call only look-alikes are offered, as the theories below, which don't
        // prewarm, show.
        await provider.PrewarmAsync();

        Assert.True(provider.IsReady);
        // For 已, its group mates come first in group order with the flag true, then dictionary
        // words with the flag false.
        Assert.Equal(
            [new OcrCandidate("己", true), new OcrCandidate("巳", true), new OcrCandidate("已经", false), new OcrCandidate("已有", false),
             new OcrCandidate("已然", false), new OcrCandidate("已知", false), new OcrCandidate("已成", false)],
            provider.GetCandidates("已经", 0));
        // The list holds one look-alike and then eight of the nine words, because the default
        // count cuts off the last word.
        Assert.Equal(["末", .. WeiWords[..8]], provider.GetCandidates("未", 0).Select(candidate => candidate.Text));
    }

    [Fact]
    public async Task Keeps_only_two_to_six_character_han_words_of_frequency_400_or_more()
    {
        var provider = new OcrCandidateProvider([]);
        await provider.PrewarmAsync();

        // Caret 1 lies past the only character yet still picks 未, and maxCount 100 exceeds the
        // nine qualifying words.
        Assert.Equal(WeiWords, provider.GetCandidates("未", 1, maxCount: 100).Select(candidate => candidate.Text));
        var renmin = provider.GetCandidates("人", 0, maxCount: 10_000).Select(candidate => candidate.Text).ToList();
        Assert.Contains("人民代表大会", renmin);
        Assert.DoesNotContain("人民英雄纪念碑", renmin);
        Assert.DoesNotContain("人民代表大会常务委员会", renmin);
        Assert.DoesNotContain("人", renmin);
    }

    [Fact]
    public async Task Released_dictionary_is_loaded_again_on_prewarm()
    {
        var provider = new OcrCandidateProvider([]);
        await provider.PrewarmAsync();

        provider.ReleaseUnused();
        Assert.False(provider.IsReady);
        // With no look-alike groups and no dictionary, nothing is offered.
        Assert.Empty(provider.GetCandidates("未", 0));

        await provider.PrewarmAsync();
        Assert.Equal(3, provider.GetCandidates("未", 0, maxCount: 3).Count);
    }

    /// <summary>
    /// The character at the caret is used if it is Han, otherwise the one before it. A caret past
    /// the end falls back to the last character, while a negative caret finds nothing.
    /// </summary>
    [Theory]
    [InlineData("己", 0)]
    [InlineData("己", 1)] // after the last character
    [InlineData("己", 99)]
    [InlineData("a己b", 1)]
    [InlineData("a己b", 2)] // the character before the caret
    [InlineData("a己", -5, false)]
    [InlineData("ab", 1, false)]
    [InlineData("", 0, false)]
    [InlineData(null, 0, false)]
    [InlineData("𠀀己", 0, false)] // extension characters are not Han here
    public void Picks_the_han_character_at_or_before_the_caret(string? text, int caret, bool found = true)
    {
        var provider = new OcrCandidateProvider(["己 已 巳"]);

        var candidates = provider.GetCandidates(text, caret);

        Assert.Equal(found ? new[] { "已", "巳" } : [], candidates.Select(candidate => candidate.Text));
    }

    /// <summary>
    /// Tokens are split on spaces and tabs. Multi-character tokens and repeats are dropped, groups
    /// left with fewer than two characters are ignored, and a later group that contains 己 replaces
    /// an earlier one.
    /// </summary>
    [Theory]
    [InlineData(new[] { "己 已 巳" }, new[] { "已", "巳" })]
    [InlineData(new[] { "己已 巳\t己" }, new[] { "巳" })] // one character per token, repeats dropped
    [InlineData(new[] { "己", "己 己", "  " }, new string[0])] // fewer than two characters
    [InlineData(new[] { "己 已", "己 巳 乙" }, new[] { "巳", "乙" })] // the last group wins
    public void Reads_look_alike_groups(string[] lines, string[] expected)
    {
        var provider = new OcrCandidateProvider(lines);

        Assert.Equal(expected, provider.GetCandidates("己", 0).Select(candidate => candidate.Text));
    }

    /// <summary>
    /// Suggestions stop once the confidence reaches the threshold, equality included.
    /// </summary>
    [Theory]
    [InlineData(0.875f, 0.75, false)]
    [InlineData(0.75f, 0.75, false)]
    [InlineData(0.5f, 0.75, true)]
    [InlineData(0.95f, 0, true)] // a zero threshold turns the check off
    public void Skips_characters_read_with_high_confidence(float confidence, double threshold, bool suggested)
    {
        var provider = new OcrCandidateProvider(["己 已"]);

        var candidates = provider.GetCandidates("a己", 1, [0.2f, confidence], threshold);

        Assert.Equal(suggested, candidates.Count > 0);
        // A confidence array too short to cover the character counts as having no confidence for
        // it.
        Assert.NotEmpty(provider.GetCandidates("a己", 1, [0.99f], threshold)); // no confidence for it
        Assert.Empty(provider.GetCandidates("a己", 1, maxCount: 0));
    }
}
