/*
 * Tests that TranslationTextSplitter.Split cuts text into pieces no longer than the maximum,
 * ending a piece after a line break where one fits and never separating a CRLF or a surrogate
 * pair.
 */
using SnipLingo.Core.Translation;

namespace SnipLingo.Tests;

public sealed class TranslationTextSplitterTests
{
    [Fact]
    public void Split_cuts_long_text_after_line_breaks()
    {
        var text = "first line\nsecond line\nthird";

        // With a limit of 15, the first window ends inside the word second, so the cut falls after
        // the last newline in it, giving the 11-unit piece first line plus newline.
        var parts = TranslationTextSplitter.Split(text, 15);

        Assert.Equal(["first line\n", "second line\n", "third"], parts);
        Assert.Equal([text], TranslationTextSplitter.Split(text, text.Length));
    }

    /// <summary>
    /// In abc CRLF def, abc plus CR would fit in four units but would split the CRLF, so the CRLF
    /// becomes its own piece. Likewise, abc plus a high surrogate would split the emoji, so the
    /// whole pair starts the next piece. A lone CR also counts as a break.
    /// </summary>
    [Theory]
    [InlineData("abcdef", 4, new[] { "abcd", "ef" })]
    [InlineData("ab\ncdef", 4, new[] { "ab\n", "cdef" })]
    [InlineData("ab\rcdef", 4, new[] { "ab\r", "cdef" })]
    [InlineData("a\r\nbcdef", 4, new[] { "a\r\n", "bcde", "f" })]
    [InlineData("abc\r\ndef", 4, new[] { "abc", "\r\n", "def" })]
    [InlineData("a\nbc\r\ndefg", 4, new[] { "a\n", "bc\r\n", "defg" })]
    [InlineData("abc\U0001F600d", 4, new[] { "abc", "\U0001F600d" })]
    [InlineData("", 4, new string[0])]
    public void Split_never_breaks_crlf_or_surrogate_pairs(string text, int maximum, string[] expected)
    {
        var parts = TranslationTextSplitter.Split(text, maximum);

        Assert.Equal(expected, parts);
        // Every piece is non-empty and within the limit, and joining them reproduces the input
        // exactly.
        Assert.All(parts, part => Assert.InRange(part.Length, 1, maximum));
        Assert.Equal(text, string.Concat(parts));
    }
}
