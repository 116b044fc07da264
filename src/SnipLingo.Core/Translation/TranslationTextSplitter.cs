/*
 * Cuts text into consecutive pieces of at most a given number of UTF-16 characters that join back
 * to the input. Each piece prefers to end just after a line break and avoids separating a
 * surrogate pair or a CR LF pair.
 */
namespace SnipLingo.Core.Translation;

internal static class TranslationTextSplitter
{
    public static IReadOnlyList<string> Split(
        string text,
        int maximumCharacters)
    {
        // maximumCharacters must be positive, since zero divides by zero here. Empty text returns
        // an empty list.
        var parts = new List<string>(text.Length / maximumCharacters + 1);
        var offset = 0;
        while (offset < text.Length)
        {
            var remaining = text.Length - offset;
            var length = Math.Min(remaining, maximumCharacters);
            if (remaining > maximumCharacters)
            {
                length = FindPreferredSplitLength(text, offset, length);
            }

            // If the cut falls between a high and a low surrogate, the piece is shortened by one
            // so the pair moves whole into the next piece. The length < remaining test keeps the
            // lookahead index in range.
            if (length < remaining &&
                char.IsHighSurrogate(text[offset + length - 1]) &&
                char.IsLowSurrogate(text[offset + length]))
            {
                length--;
            }

            parts.Add(text[offset..(offset + length)]);
            offset += length;
        }

        return parts;
    }

    private static int FindPreferredSplitLength(
        string text,
        int offset,
        int maximumLength)
    {
        // Scans backward from the last allowed character for an LF or a lone CR. A CR LF counts
        // only when both characters fit. Example: "ab\r\ncd" with limit 3 finds the CR at index 2,
        // but its LF lies outside, so the fallback returns 2, giving "ab", "\r\n", "cd".
        var maximumEnd = offset + maximumLength;
        for (var index = maximumEnd - 1; index >= offset; index--)
        {
            if (text[index] == '\n')
            {
                return index - offset + 1;
            }

            if (text[index] != '\r')
            {
                continue;
            }

            if (index + 1 < text.Length && text[index + 1] == '\n')
            {
                if (index + 1 < maximumEnd)
                {
                    return index - offset + 2;
                }
            }
            else
            {
                return index - offset + 1;
            }
        }

        // With no usable break the full width is cut, minus one when that would strand a CR at the
        // end of one piece and its LF at the start of the next.
        return text[maximumEnd - 1] == '\r' && text[maximumEnd] == '\n'
            ? maximumLength - 1
            : maximumLength;
    }
}
