/*
 * Tests EnglishSpellingCorrector, which is built from dictionary lines of a word and a count, plus
 * optional idiom lines. Process returns the corrected text and the number of words changed. It
 * fixes whole idioms first, then single words of three to fifteen letters, using a dictionary word
 * with the same first letter that clearly outnumbers its rivals. Case follows the typed word, and
 * punctuation, numbers and known words are left as written.
 */
using SnipLingo.Core.Text;

namespace SnipLingo.Tests;

public sealed class EnglishSpellingCorrectorTests
{
    /// <summary>
    /// Each line is a word and its frequency count. Against weld's 50, well's 8000 lets the
    /// dominance rule pick well for wel.
    /// </summary>
    private static readonly string[] Dictionary =
    [
        "the 100000", "receive 5000", "well 8000", "weld 50", "piece 3000", "peace 2000", "of 90000",
        "cake 1000", "cat 4000", "bat 4000", "quick 2000", "internationally 500"
    ];

    [Fact]
    public void Process_repairs_misspelt_words_and_keeps_everything_else()
    {
        var corrector = new EnglishSpellingCorrector(Dictionary);

        // Teh, recieve and quikc are the three changes. cat, 42, the dashes, the punctuation and
        // well stay as written.
        var result = corrector.Process("Teh cat, I recieve it -- quikc! 42 well");

        Assert.Equal(new TextCorrectionResult("The cat, I receive it -- quick! 42 well", 3), result);
    }

    /// <summary>
    /// A leading capital followed by lower case keeps its capital. Other mixes that contain a
    /// lower-case letter come back fully lower-cased, as teH and RECiEVE show.
    /// </summary>
    [Theory]
    [InlineData("teh", "the")]
    [InlineData("TEH", "TEH")] // capitals hold no lower-case vowel, so acronyms stay
    [InlineData("teH", "the")]
    [InlineData("RECiEVE", "receive")]
    [InlineData("Recieve", "Receive")]
    [InlineData("xat", "xat")] // the first letter must stay: no bat or cat
    [InlineData("wel", "well")] // 8000 dominates 50
    [InlineData("te", "te")] // under three letters
    [InlineData("internationallly", "internationallly")] // over fifteen letters
    [InlineData("", "")]
    public void Process_rules_for_single_words(string input, string expected)
    {
        var corrector = new EnglishSpellingCorrector(Dictionary);

        var result = corrector.Process(input);

        Assert.Equal(expected, result.Text);
        Assert.Equal(input == expected ? 0 : 1, result.ChangeCount);
    }

    /// <summary>
    /// A winner needs at least ten times the count of the next candidate; otherwise the word is
    /// left alone.
    /// </summary>
    [Theory]
    [InlineData("weld 400", "well")] // 5000 >= 400 * 10
    [InlineData("weld 600", "wel")] // 5000 < 600 * 10: no clear winner
    [InlineData("weld 100\nweld 600", "wel")] // a repeated word keeps its highest count
    [InlineData("weld", "well")] // a missing count reads as 1
    [InlineData("weld x", "well")]
    [InlineData("WELD 600", "wel")] // dictionary words are lower-cased
    public void Process_repairs_only_with_a_dominant_candidate(string weldLines, string expected)
    {
        var corrector = new EnglishSpellingCorrector(["well 5000", .. weldLines.Split('\n')]);

        Assert.Equal(expected, corrector.Process("wel").Text);
    }

    /// <summary>
    /// Dictionary words must be three to fifteen letters and nothing else, so c# and it's are
    /// skipped. Lookup ignores case, and lines are split on any whitespace.
    /// </summary>
    [Theory]
    [InlineData("Hello 5", "HELLO", true)]
    [InlineData("c# 3", "c#", false)]
    [InlineData("it's 3", "it's", false)]
    [InlineData("ab 9", "ab", false)]
    [InlineData("abcdefghijklmnop 9", "abcdefghijklmnop", false)]
    [InlineData("  tab\t7  ", "tab", true)]
    [InlineData("", " ", false)]
    public void Dictionary_keeps_three_to_fifteen_letter_words(string line, string word, bool known)
    {
        Assert.Equal(known, new EnglishSpellingCorrector([line]).IsKnownWord(word));
    }

    /// <summary>
    /// Inside an idiom, each changed word adds one to the count, so peice off cake gives 2.
    /// </summary>
    [Theory]
    [InlineData("a peace of cake", "a piece of cake", 1)] // known words are repaired inside an idiom
    [InlineData("Peace of cake", "Piece of cake", 1)]
    [InlineData("piece of cake", "piece of cake", 0)]
    [InlineData("peace of", "peace of", 0)] // too short for the idiom
    [InlineData("peice off cake", "piece of cake", 2)]
    [InlineData("rock n roll", "rock n roll", 0)] // an idiom with a non-letter word is dropped
    [InlineData("singel", "singel", 0)] // so is a one-word idiom
    public void Process_repairs_idioms_before_single_words(string input, string expected, int count)
    {
        var corrector = new EnglishSpellingCorrector(Dictionary, ["piece  of\tcake", "rock 'n roll", "single"]);

        Assert.Equal(new TextCorrectionResult(expected, count), corrector.Process(input));
    }

    [Theory]
    [InlineData("whan pigz flu today", "when pigs fly today")]
    [InlineData("whan pigz flu todat", "whan pigz flu todat")]
    public void Process_allows_at_most_three_wrong_words_per_idiom(string input, string expected)
    {
        // With an empty dictionary no single-word fix can apply, so only the idiom rule can change
        // the text.
        var corrector = new EnglishSpellingCorrector([], ["when pigs fly today"]);

        Assert.Equal(expected, corrector.Process(input).Text);
    }
}
