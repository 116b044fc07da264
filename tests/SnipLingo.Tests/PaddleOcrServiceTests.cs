/*
 * Calls the private static IsHanCharacter through reflection to confirm that it accepts Han and
 * CJK compatibility ideographs and rejects Hangul and private-use characters.
 */
using System.Reflection;
using SnipLingo.Services;

namespace SnipLingo.Tests;

public sealed class PaddleOcrServiceTests
{
    [Theory]
    [InlineData('中', true)]
    [InlineData('\uF900', true)] // first CJK compatibility ideograph
    [InlineData('한', false)]    // Hangul syllable
    [InlineData('\uE000', false)] // private use
    public void IsHanCharacter_CoversHanAndCompatibilityIdeographsOnly(char character, bool expected)
    {
        // Binding by name ties the test to the exact name and to static non-public binding; after
        // a rename GetMethod returns null and the test fails.
        var method = typeof(PaddleOcrService).GetMethod("IsHanCharacter", BindingFlags.NonPublic | BindingFlags.Static)!;

        Assert.Equal(expected, (bool)method.Invoke(null, [character])!);
    }
}
