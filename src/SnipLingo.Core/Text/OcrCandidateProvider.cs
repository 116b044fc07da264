/*
 * Suggests alternatives for a Han character at a caret, for correcting OCR text. It first offers
 * look-alike characters from the shape groups given at construction. Once a dictionary trie has
 * been loaded in the background, it also offers words of two to six Han characters that begin with
 * that character, highest frequency first. _trie, _loadTask and _loadFailed are shared and read or
 * written only under _loadGate. PrewarmAsync starts a single load, GetCandidates works before it
 * finishes with look-alikes only, and ReleaseUnused drops the trie so that the next PrewarmAsync
 * loads it again.
 */
namespace SnipLingo.Core.Text;

public sealed class OcrCandidateProvider
{
    public const int MaximumCandidates = 9;
    public const int MinimumCompletionFrequency = 400;
    private const int MaximumCompletionLength = 6;

    private readonly Dictionary<char, char[]> _shapeGroups;
    private readonly object _loadGate = new();
    private Task? _loadTask;
    private TrieNode? _trie;
    private bool _loadFailed;

    public OcrCandidateProvider(IEnumerable<string> shapeGroupLines)
    {
        ArgumentNullException.ThrowIfNull(shapeGroupLines);

        _shapeGroups = [];
        // Only the first character of each token counts. A line with tokens "ab" and "c" yields
        // the group ['a','c']. A character listed on several lines maps to the group from the last
        // such line.
        foreach (var line in shapeGroupLines)
        {
            var trimmed = line.Trim();
            if (trimmed.Length == 0)
            {
                continue;
            }

            var group = trimmed
                .Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries)
                .Select(token => token[0])
                .Distinct()
                .ToArray();
            if (group.Length < 2)
            {
                continue;
            }

            foreach (var character in group)
            {
                _shapeGroups[character] = group;
            }
        }
    }

    public bool IsReady
    {
        get
        {
            lock (_loadGate) return _trie is not null;
        }
    }

    public Task PrewarmAsync()
    {
        lock (_loadGate)
        {
            // LoadDictionary catches its own errors, so the task completes normally even when
            // loading fails. A failed or missing-file load keeps its finished task, so these calls
            // do not retry until ReleaseUnused clears the state.
            if (_trie is not null || _loadFailed) return _loadTask ?? Task.CompletedTask;
            _loadTask ??= Task.Run(() => LoadDictionary());
            return _loadTask;
        }
    }

    public void ReleaseUnused()
    {
        lock (_loadGate)
        {
            // A load still running when this is called can set _trie again when it finishes.
            _trie = null;
            _loadTask = null;
            _loadFailed = false;
        }
    }

    public IReadOnlyList<OcrCandidate> GetCandidates(string? text, int caretIndex,
        IReadOnlyList<float>? charConfidences = null, double highConfidenceThreshold = 0,
        int maxCount = MaximumCandidates)
    {
        if (string.IsNullOrEmpty(text) || maxCount <= 0) return [];

        // The caret may sit after the last character, so prefer the character at the caret and
        // then the one before it. For text "ab中" with caret 3, index 3 is past the end, so text[2]
        // is used.
        var characterIndex = Math.Clamp(caretIndex, 0, text.Length);
        char character;
        int index;
        if (characterIndex < text.Length && IsHanCharacter(text[characterIndex]))
        {
            character = text[characterIndex];
            index = characterIndex;
        }
        else if (characterIndex > 0 && IsHanCharacter(text[characterIndex - 1]))
        {
            character = text[characterIndex - 1];
            index = characterIndex - 1;
        }
        else
        {
            return [];
        }

        // A character recognized with confidence at or above the threshold needs no suggestions. A
        // threshold of 0 turns this check off.
        if (highConfidenceThreshold > 0 && charConfidences is { Count: > 0 }
            && index < charConfidences.Count && charConfidences[index] >= highConfidenceThreshold)
        {
            return [];
        }

        List<OcrCandidate> result = [];
        // Every look-alike is added; maxCount only limits how many completions follow them.
        if (_shapeGroups.TryGetValue(character, out var group))
        {
            foreach (var alternative in group)
            {
                if (alternative != character)
                {
                    result.Add(new OcrCandidate(alternative.ToString(), IsReplacement: true));
                }
            }
        }

        TrieNode? trie;
        // Taking a snapshot under the lock is enough, because a trie is fully built before it is
        // published and is never changed afterwards.
        lock (_loadGate) trie = _trie;
        if (trie is not null)
        {
            var prefix = character.ToString();
            if (TryNavigate(trie, prefix, out var start))
            {
                List<(string Word, int Frequency)> words = [];
                CollectCompletions(start, prefix, words);
                // List.Sort is not stable, so words with equal frequency may come back in any
                // order.
                words.Sort((left, right) => right.Frequency.CompareTo(left.Frequency));

                HashSet<string> seen = new(result.Select(candidate => candidate.Text), StringComparer.Ordinal);
                foreach (var (word, _) in words)
                {
                    if (result.Count >= maxCount) break;
                    if (seen.Add(word)) result.Add(new OcrCandidate(word, IsReplacement: false));
                }
            }
        }

        return result;
    }

    private void LoadDictionary()
    {
        // Words go into a local root that is published only after the whole file has been read. A
        // failure therefore leaves no half-built trie visible.
        TrieNode root = new();
        try
        {
            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SnipLingo", "Resources");
            Directory.CreateDirectory(directory);
            JiebaResourceExtractor.EnsureResourcesExtracted(directory);

            var path = Path.Combine(directory, "dict.txt");
            // With no file, the method returns without setting either _trie or _loadFailed.
            if (!File.Exists(path)) return;

            foreach (var line in File.ReadLines(path))
            {
                // Expected line shape: a word, one or more spaces or tabs, a frequency, then
                // optional further fields. "<word>\t500\tn" is kept when the word has two to six
                // Han characters, because 500 is at least 400.
                var separator = IndexOfSeparator(line, 0);
                if (separator <= 0) continue;

                var word = line[..separator];
                if (word.Length < 2 || word.Length > MaximumCompletionLength || !IsAllHan(word)) continue;

                var frequencyStart = SkipSeparators(line, separator);
                var frequencyEnd = IndexOfSeparator(line, frequencyStart);
                if (frequencyEnd < 0) frequencyEnd = line.Length;
                if (frequencyStart >= frequencyEnd) continue;
                if (!int.TryParse(line.AsSpan(frequencyStart, frequencyEnd - frequencyStart), out var frequency)
                    || frequency < MinimumCompletionFrequency) continue;

                Insert(root, word, frequency);
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            lock (_loadGate) _loadFailed = true;
            return;
        }

        lock (_loadGate) _trie = root;
    }

    private static int IndexOfSeparator(string line, int start)
    {
        for (var index = start; index < line.Length; index++)
        {
            var character = line[index];
            if (character == '\t' || character == ' ') return index;
        }

        return -1;
    }

    private static int SkipSeparators(string line, int start)
    {
        var index = start;
        while (index < line.Length && (line[index] == '\t' || line[index] == ' ')) index++;
        return index;
    }

    private static bool IsAllHan(string word)
    {
        foreach (var character in word)
        {
            if (!IsHanCharacter(character)) return false;
        }

        return true;
    }

    private static bool IsHanCharacter(char character)
        => character is >= '\u4E00' and <= '\u9FFF';

    private static bool TryNavigate(TrieNode root, string prefix, out TrieNode node)
    {
        node = root;
        foreach (var character in prefix)
        {
            if (!node.TryGetChild(character, out var child)) return false;
            node = child;
        }

        return true;
    }

    /// <summary>
    /// Walks depth-first and records each node that ends a word of length two or more. It stops at
    /// six characters, the same cap used on insert, which also bounds the recursion depth.
    /// </summary>
    private static void CollectCompletions(TrieNode node, string prefix, List<(string Word, int Frequency)> words)
    {
        if (node.Frequency > 0 && prefix.Length >= 2)
        {
            words.Add((prefix, node.Frequency));
        }

        if (prefix.Length >= MaximumCompletionLength) return;

        for (var index = 0; index < node.ChildCount; index++)
        {
            var child = node.GetChildAt(index, out var character);
            CollectCompletions(child, prefix + character, words);
        }
    }

    /// <summary>
    /// If a word appears twice, the later line's frequency overwrites the earlier one.
    /// </summary>
    private static void Insert(TrieNode root, string word, int frequency)
    {
        var node = root;
        foreach (var character in word)
        {
            node = node.GetOrAddChild(character);
        }

        node.Frequency = frequency;
    }

    /// <summary>
    /// Stores children in parallel arrays of characters and nodes, searched linearly. This suits
    /// the small fan-out per node. A Frequency of 0 means no word ends here, because only
    /// frequencies of at least 400 are inserted.
    /// </summary>
    private sealed class TrieNode
    {
        private char[] _chars = [];
        private TrieNode[] _children = [];
        private int _count;
        public int Frequency;

        public int ChildCount => _count;

        public bool TryGetChild(char character, out TrieNode child)
        {
            var chars = _chars;
            for (var index = 0; index < _count; index++)
            {
                if (chars[index] != character) continue;
                child = _children[index];
                return true;
            }

            child = null!;
            return false;
        }

        public TrieNode GetOrAddChild(char character)
        {
            var chars = _chars;
            for (var index = 0; index < _count; index++)
            {
                if (chars[index] == character) return _children[index];
            }

            // When the arrays are full they grow from zero to 4 and then double: 4, 8, 16. The
            // local chars is switched to the new array so the write below lands in it.
            if (_count == chars.Length)
            {
                var larger = Math.Max(4, _count * 2);
                var newChars = new char[larger];
                var newChildren = new TrieNode[larger];
                Array.Copy(chars, newChars, _count);
                Array.Copy(_children, newChildren, _count);
                _chars = newChars;
                _children = newChildren;
                chars = newChars;
            }

            var slot = _count++;
            chars[slot] = character;
            var child = new TrieNode();
            _children[slot] = child;
            return child;
        }

        public TrieNode GetChildAt(int index, out char character)
        {
            character = _chars[index];
            return _children[index];
        }
    }
}
