/*
 * Corrects English misspellings in text offline, using a lexicon of words with frequencies and an
 * optional list of multi-word idioms. The constructor packs the lowercased lexicon into one
 * ordinally sorted, null-separated string with parallel offset and frequency arrays, and maps each
 * idiom word to the idioms that contain it. Process splits the text into runs of ASCII letters and
 * first repairs near-miss idiom phrases. It then fixes remaining single words whose one-edit
 * variants yield a single dominant lexicon hit, and rebuilds the text with every non-letter gap
 * copied unchanged. Each replacement is given the casing pattern of the token it replaces.
 */
using System.Text;

namespace SnipLingo.Core.Text;

/// <summary>
/// Applies offline spelling repairs based on a word-frequency dictionary.
/// </summary>
public sealed class EnglishSpellingCorrector
{
    // Require a clearly dominant candidate for automatic repair. This prevents
    // common English words (for example, "well") from being changed when there are
    // multiple close dictionary neighbours.
    private const long DominanceFactor = 10;
    /// <summary>
    /// Caps both the number of words in an accepted idiom and the look-ahead window of tokens
    /// searched for idiom candidates.
    /// </summary>
    private const int MaxIdiomLength = 10;
    /// <summary>
    /// Largest Levenshtein distance allowed between an equal-length token and its idiom word.
    /// </summary>
    private const int MaxIdiomEditDistance = 2;
    /// <summary>
    /// An idiom is rejected on its fourth mismatched word, so at most three words of one phrase are
    /// repaired.
    /// </summary>
    private const int MaxIdiomMismatches = 3;

    /// <summary>
    /// Each lexicon word is followed by '\0', in ordinal order; _wordOffsets[i] is where word i
    /// starts and _frequencies[i] is its count.
    /// </summary>
    private readonly string _allWords;
    private readonly int[] _wordOffsets;
    private readonly long[] _frequencies;
    /// <summary>
    /// _idiomsByWord holds indexes into _idioms, so both must stay in step; an idiom that repeats a
    /// word lists its index twice.
    /// </summary>
    private readonly string[][] _idioms;
    private readonly Dictionary<string, List<int>> _idiomsByWord;

    /// <summary>
    /// Each line is a word, optionally followed by a space or tab and a frequency.
    /// </summary>
    public EnglishSpellingCorrector(IEnumerable<string> lines, IEnumerable<string>? idioms = null)
    {
        ArgumentNullException.ThrowIfNull(lines);
        var entries = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (var rawLine in lines)
        {
            var line = rawLine.Trim();
            if (line.Length == 0) continue;
            // Only the first space or tab separates the word, and the rest of the line is parsed
            // as the frequency.
            var separatorIndex = line.IndexOfAny([' ', '\t']);
            var word = (separatorIndex < 0 ? line : line[..separatorIndex]).ToLowerInvariant();
            // Words outside 3 to 15 ASCII letters are dropped, so such lines add nothing.
            if (!IsDictionaryWord(word)) continue;
            long frequency = 1;
            // A missing, unparsable or non-positive frequency becomes 1; "hello 0" stores 1, while
            // "hello 42" stores 42.
            if (separatorIndex >= 0 && long.TryParse(line[(separatorIndex + 1)..].Trim(), out var parsed) && parsed > frequency)
            {
                frequency = parsed;
            }
            // Duplicates, including case variants that lowercase to the same word, keep the
            // highest frequency.
            if (!entries.TryGetValue(word, out var current) || frequency > current)
            {
                entries[word] = frequency;
            }
        }
        // Ordinal order is required because FindWordIndex binary-searches with CompareOrdinal.
        var sorted = entries.OrderBy(pair => pair.Key, StringComparer.Ordinal).ToArray();
        _wordOffsets = new int[sorted.Length];
        _frequencies = new long[sorted.Length];
        var joined = new StringBuilder(sorted.Sum(pair => pair.Key.Length + 1));
        for (var index = 0; index < sorted.Length; index++)
        {
            // The offset is taken before appending; for "cat" and "dog" the string is "cat\0dog\0"
            // with offsets 0 and 4.
            _wordOffsets[index] = joined.Length;
            joined.Append(sorted[index].Key);
            joined.Append('\0');
            _frequencies[index] = sorted[index].Value;
        }
        _allWords = joined.ToString();
        var normalizedIdioms = new List<string[]>();
        if (idioms is not null)
        {
            foreach (var raw in idioms)
            {
                // Idioms are split on whitespace, and only phrases of 2 to MaxIdiomLength words
                // are kept.
                var parts = raw.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2 || parts.Length > MaxIdiomLength) continue;
                var normalized = new string[parts.Length];
                var valid = true;
                for (var index = 0; index < parts.Length; index++)
                {
                    normalized[index] = parts[index].ToLowerInvariant();
                    // One word with a character outside a-z rejects the whole idiom.
                    if (normalized[index].Any(character => character is < 'a' or > 'z'))
                    {
                        valid = false;
                        break;
                    }
                }
                if (valid) normalizedIdioms.Add(normalized);
            }
        }
        _idioms = [.. normalizedIdioms];
        _idiomsByWord = new Dictionary<string, List<int>>(StringComparer.Ordinal);
        for (var index = 0; index < _idioms.Length; index++)
        {
            foreach (var word in _idioms[index])
            {
                if (!_idiomsByWord.TryGetValue(word, out var indexes))
                {
                    indexes = [];
                    _idiomsByWord[word] = indexes;
                }
                indexes.Add(index);
            }
        }
    }

    public TextCorrectionResult Process(string text)
    {
        // A null input yields an empty string with a count of zero.
        if (string.IsNullOrEmpty(text)) return new TextCorrectionResult(text ?? string.Empty, 0);

        var tokens = TokenizeWords(text);
        var replacements = new string[tokens.Length];
        var count = 0;
        for (var index = 0; index < tokens.Length; index++)
        {
            // The replacements array is passed in so that a later overlapping idiom cannot rewrite
            // a word that an earlier idiom already fixed.
            var idiomCorrection = FindIdiomCorrection(tokens, index, replacements);
            if (idiomCorrection is null) continue;
            foreach (var (replacementIndex, replacement) in idiomCorrection)
            {
                replacements[replacementIndex] = replacement;
                count++;
            }
        }
        for (var index = 0; index < tokens.Length; index++)
        {
            // Words already changed by an idiom skip the single-word pass.
            if (replacements[index] is not null) continue;
            var candidate = FindCorrection(tokens[index].Text);
            if (candidate is null) continue;
            replacements[index] = ApplyCase(tokens[index].Text, candidate);
            count++;
        }

        // When nothing changed, the original string instance is returned.
        if (count == 0) return new TextCorrectionResult(text, 0);

        var builder = new StringBuilder(text.Length);
        var cursor = 0;
        for (var index = 0; index < tokens.Length; index++)
        {
            // Copies the gap before this token (spaces, digits, punctuation) verbatim.
            builder.Append(text, cursor, tokens[index].Start - cursor);
            builder.Append(replacements[index] ?? tokens[index].Text);
            cursor = tokens[index].Start + tokens[index].Length;
        }
        builder.Append(text, cursor, text.Length - cursor);
        return new TextCorrectionResult(builder.ToString(), count);
    }

    /// <summary>
    /// Finds the best idiom that starts exactly at index and that the following tokens nearly
    /// match, returning absolute token positions with cased replacements, or null.
    /// </summary>
    private (int Index, string Replacement)[]? FindIdiomCorrection(WordToken[] tokens, int index, string?[] fixes)
    {
        var candidateIndexes = new HashSet<int>();
        // Candidates come from any token in the window, so an idiom whose first word is misspelled
        // is still found through one of its later correct words.
        var maxLength = Math.Min(MaxIdiomLength, tokens.Length - index);
        for (var length = 0; length < maxLength; length++)
        {
            if (_idiomsByWord.TryGetValue(tokens[index + length].Lower, out var indexes))
            {
                foreach (var idiomIndex in indexes) candidateIndexes.Add(idiomIndex);
            }
        }
        string[]? bestIdiom = null;
        List<int>? bestMismatches = null;
        var bestDistance = int.MaxValue;
        foreach (var idiomIndex in candidateIndexes)
        {
            var idiom = _idioms[idiomIndex];
            if (index + idiom.Length > tokens.Length) continue;
            var mismatches = new List<int>();
            var canBeFuzzy = true;
            for (var offset = 0; offset < idiom.Length; offset++)
            {
                if (string.Equals(tokens[index + offset].Lower, idiom[offset], StringComparison.Ordinal)) continue;
                // Rejects the idiom on a fourth mismatch, on a token already fixed, or on a word
                // that IsNearMatch refuses.
                if (mismatches.Count >= MaxIdiomMismatches || fixes[index + offset] is not null ||
                    !IsNearMatch(tokens[index + offset].Lower, idiom[offset]))
                {
                    canBeFuzzy = false;
                    break;
                }
                mismatches.Add(offset);
            }
            // An exact match has nothing to correct and is skipped.
            if (!canBeFuzzy || mismatches.Count == 0) continue;
            var distance = 0;
            foreach (var mismatch in mismatches)
            {
                distance += LevenshteinDistance(tokens[index + mismatch].Lower, idiom[mismatch]);
            }
            var bestCount = bestMismatches?.Count ?? int.MaxValue;
            // Fewer mismatched words wins, and a tie goes to the smaller summed distance; a full
            // tie keeps the candidate seen first.
            if (mismatches.Count < bestCount || (mismatches.Count == bestCount && distance < bestDistance))
            {
                bestIdiom = idiom;
                bestMismatches = mismatches;
                bestDistance = distance;
            }
        }
        if (bestIdiom is null || bestMismatches is null) return null;
        var replacements = new (int Index, string Replacement)[bestMismatches.Count];
        for (var replacement = 0; replacement < bestMismatches.Count; replacement++)
        {
            var offset = bestMismatches[replacement];
            replacements[replacement] = (index + offset, ApplyCase(tokens[index + offset].Text, bestIdiom[offset]));
        }
        return replacements;
    }

    private string? FindCorrection(string token)
    {
        // ContainsVowel only checks lowercase letters, so an all-caps token such as "HELO" is
        // never corrected here.
        if (token.Length is < 3 or > 15 || !ContainsVowel(token) || IsKnownWord(token)) return null;

        var valid = new List<(string Word, long Frequency)>();
        foreach (var variant in GenerateEditDistanceOneVariants(token))
        {
            var wordIndex = FindWordIndex(variant);
            // A variant counts only if it is a lexicon word of at least 3 letters that starts with
            // the token's first letter in lowercase.
            if (variant.Length >= 3 && wordIndex >= 0 && variant[0] == char.ToLowerInvariant(token[0]))
                valid.Add((variant, _frequencies[wordIndex]));
        }
        if (valid.Count == 0) return null;
        // A lone candidate is accepted whatever its frequency.
        if (valid.Count == 1) return valid[0].Word;
        valid.Sort((left, right) => right.Frequency.CompareTo(left.Frequency));
        var best = valid[0];
        var runnerUp = valid[1];
        // Example: frequencies 5000 and 400 repair, since 5000 >= 400 * 10; 5000 and 600 do not.
        return best.Frequency >= runnerUp.Frequency * DominanceFactor ? best.Word : null;
    }

    /// <summary>
    /// Null or whitespace input returns false, and the lookup is case-insensitive through
    /// lowercasing.
    /// </summary>
    public bool IsKnownWord(string word) => !string.IsNullOrWhiteSpace(word) && FindWordIndex(word.ToLowerInvariant()) >= 0;

    /// <summary>
    /// Returns the lexicon index of an exact lowercase word, or -1 when it is absent.
    /// </summary>
    private int FindWordIndex(string word)
    {
        // Binary search over the joined, ordinal-sorted lexicon.
        var low = 0;
        var high = _wordOffsets.Length - 1;
        while (low <= high)
        {
            // The unsigned shift keeps the midpoint correct even if low + high overflows int.
            var middle = (low + high) >>> 1;
            var start = _wordOffsets[middle];
            // A word's length runs to the next offset minus its terminator; the last word ends one
            // character before the string's end.
            var candidateLength = (middle + 1 < _wordOffsets.Length ? _wordOffsets[middle + 1] : _allWords.Length) - start - 1;
            var comparison = string.CompareOrdinal(_allWords, start, word, 0, Math.Min(candidateLength, word.Length));
            // If one word is a prefix of the other, the shorter sorts first, so "cat" precedes
            // "cats".
            if (comparison == 0 && candidateLength != word.Length) comparison = candidateLength < word.Length ? -1 : 1;
            if (comparison < 0) low = middle + 1;
            else if (comparison > 0) high = middle - 1;
            else return middle;
        }
        return -1;
    }

    private readonly struct WordToken(string text, int start, int length)
    {
        public string Text { get; } = text;
        /// <summary>
        /// Cached lowercase form used for idiom lookups and comparisons.
        /// </summary>
        public string Lower { get; } = text.ToLowerInvariant();
        public int Start { get; } = start;
        public int Length { get; } = length;
    }

    /// <summary>
    /// Tokens are maximal runs of ASCII letters, so "don't" gives "don" and "t", and accented
    /// letters split words.
    /// </summary>
    private static WordToken[] TokenizeWords(string text)
    {
        var tokens = new List<WordToken>();
        var index = 0;
        while (index < text.Length)
        {
            if (!IsAsciiLetter(text[index]))
            {
                index++;
                continue;
            }
            var start = index;
            while (index < text.Length && IsAsciiLetter(text[index])) index++;
            tokens.Add(new WordToken(text[start..index], start, index - start));
        }
        return [.. tokens];
    }

    private static bool IsNearMatch(string left, string right)
    {
        // Equal-length words may differ by up to MaxIdiomEditDistance but must share the first
        // letter; lengths differing by one allow distance 2 only with a shared run of 3 letters.
        if (Math.Abs(left.Length - right.Length) > 1) return false;
        // For example, "tehy" and "they" have distance 2 and share the first letter, so they
        // match.
        if (left.Length == right.Length)
        {
            if (left[0] != right[0]) return false;
            return LevenshteinDistance(left, right) <= MaxIdiomEditDistance;
        }
        // For example, "quikly" and "quickly" differ by one insertion, so they match.
        var editDistance = LevenshteinDistance(left, right);
        return editDistance == 1 || (editDistance == 2 && HasSharedRun(left, right, 3));
    }

    /// <summary>
    /// Brute-force test for any run of at least minimum equal consecutive characters in both
    /// strings; a string shorter than minimum returns false.
    /// </summary>
    private static bool HasSharedRun(string left, string right, int minimum)
    {
        for (var leftStart = 0; leftStart <= left.Length - minimum; leftStart++)
        {
            for (var rightStart = 0; rightStart <= right.Length - minimum; rightStart++)
            {
                var matched = 0;
                while (leftStart + matched < left.Length && rightStart + matched < right.Length &&
                       left[leftStart + matched] == right[rightStart + matched]) matched++;
                if (matched >= minimum) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Two-row dynamic programming with a cost of 1 for insertion, deletion and substitution, using
    /// O(len(right)) memory.
    /// </summary>
    private static int LevenshteinDistance(string left, string right)
    {
        if (left.Length == 0) return right.Length;
        if (right.Length == 0) return left.Length;
        var previous = new int[right.Length + 1];
        var current = new int[right.Length + 1];
        for (var index = 0; index <= right.Length; index++) previous[index] = index;
        for (var row = 1; row <= left.Length; row++)
        {
            current[0] = row;
            for (var column = 1; column <= right.Length; column++)
            {
                var cost = left[row - 1] == right[column - 1] ? 0 : 1;
                current[column] = Math.Min(Math.Min(current[column - 1] + 1, previous[column] + 1), previous[column - 1] + cost);
            }
            (previous, current) = (current, previous);
        }
        // After the final swap, previous holds the last computed row.
        return previous[right.Length];
    }

    private static string ApplyCase(string original, string corrected)
    {
        if (original.Length == 0) return corrected;
        // An all-uppercase original, which only idiom repairs can reach, yields an uppercase
        // replacement.
        if (original.All(char.IsUpper)) return corrected.ToUpperInvariant();
        // A title-case original capitalizes the replacement, while mixed case such as "iPhone"
        // leaves it lowercase.
        if (char.IsUpper(original[0]) && original[1..].All(char.IsLower))
            return char.ToUpperInvariant(corrected[0]) + corrected[1..];
        return corrected;
    }

    /// <summary>
    /// Builds deletions, adjacent swaps, substitutions and insertions over a-z; a token of length n
    /// yields at most n + (n-1) + 25n + 26(n+1) variants before the set removes duplicates.
    /// </summary>
    private static IEnumerable<string> GenerateEditDistanceOneVariants(string token)
    {
        var variants = new HashSet<string>(StringComparer.Ordinal);
        var lower = token.ToLowerInvariant();
        var length = lower.Length;
        for (var index = 0; index < length; index++)
            variants.Add(lower.Remove(index, 1));
        for (var index = 0; index < length - 1; index++)
        {
            // Swapping two equal letters would reproduce the token itself.
            if (lower[index] == lower[index + 1]) continue;
            var chars = lower.ToCharArray();
            (chars[index], chars[index + 1]) = (chars[index + 1], chars[index]);
            variants.Add(new string(chars));
        }
        for (var index = 0; index < length; index++)
        {
            for (var c = 'a'; c <= 'z'; c++)
            {
                if (lower[index] == c) continue;
                var chars = lower.ToCharArray();
                chars[index] = c;
                variants.Add(new string(chars));
            }
        }
        for (var index = 0; index <= length; index++)
        {
            for (var c = 'a'; c <= 'z'; c++)
                variants.Add(lower.Insert(index, c.ToString()));
        }
        return variants;
    }

    /// <summary>
    /// Uppercase is accepted here, although callers pass lowercased words.
    /// </summary>
    private static bool IsDictionaryWord(string word) =>
        word.Length is >= 3 and <= 15 && word.All(character =>
            character is >= 'a' and <= 'z' || character is >= 'A' and <= 'Z');

    private static bool IsAsciiLetter(char character) =>
        character is >= 'a' and <= 'z' or >= 'A' and <= 'Z';

    private static bool ContainsVowel(string token) =>
        token.Any(character => character is 'a' or 'e' or 'i' or 'o' or 'u');
}
