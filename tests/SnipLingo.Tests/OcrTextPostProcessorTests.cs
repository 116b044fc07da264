/*
 * Checks that OcrTextPostProcessor repairs misread English words using the en_words.txt list found
 * in the output folder, and that it returns the input unchanged when every word is already known.
 */
using SnipLingo.Models;
using SnipLingo.Services;

namespace SnipLingo.Tests;

public sealed class OcrTextPostProcessorTests
{
    [Theory]
    [InlineData("The goverment will decide.", "The government will decide.")]
    [InlineData("Tbe report is ready.", "The report is ready.")]
    [InlineData("It was a piece of cuke.", "It was a piece of cake.")]
    public void Apply_RepairsMisreadEnglish_WithTheShippedWordList(string misread, string expected)
    {
        // The default resource folder is the output folder, where the app finds en_words.txt.
        var processor = new OcrTextPostProcessor();

        // The one confidence value only lets the test show that a repaired result drops
        // CharConfidences and gains a warning.
        var result = processor.Apply(new OcrTextResult(misread, "en", false, ["en"], CharConfidences: [0.9f]));

        Assert.Equal(expected, result.Text);
        Assert.NotNull(result.WarningMessage);
        Assert.Null(result.CharConfidences);
        Assert.True(processor.IsKnownWord("government"));
    }

    [Fact]
    public void Apply_LeavesKnownWordsAlone()
    {
        var input = new OcrTextResult("The quick brown fox jumps over the lazy dog.", "en", false, ["en"]);

        // Assert.Same: when nothing needs repair, Apply returns the very same instance rather than
        // a copy.
        Assert.Same(input, new OcrTextPostProcessor().Apply(input));
    }
}
