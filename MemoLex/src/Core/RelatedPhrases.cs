namespace MemoLex.Core;

/// <summary>
/// In-memory index of the dictionary's multi-word headwords, keyed by each of their words. It is
/// built on the first lookup after the dictionary has loaded, because RelatedWords creates it
/// before LocalDictionary.LoadAsync runs.
/// </summary>
public sealed class RelatedPhrases(LocalDictionary dictionary)
{
    private const int MaxResults = 12;
    private readonly object _gate = new();
    private Dictionary<string, List<string>>? _index;

    /// <summary>Phrases holding the word as one of their words, those starting with it first.</summary>
    public IReadOnlyList<RelatedWord> Lookup(string word, CancellationToken cancellationToken = default)
    {
        var key = word.Trim();
        if (key.Length == 0 || key.Contains(' ')) return [];
        var index = EnsureIndex(cancellationToken);
        if (index is null || !index.TryGetValue(key, out var phrases)) return [];
        var results = new List<RelatedWord>();
        // Phrases opening with the word come first, then shorter phrases, then the more frequent.
        foreach (var phrase in phrases
                     .OrderBy(value => value.StartsWith(key + " ", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                     .ThenBy(value => value.Count(character => character == ' '))
                     .ThenBy(dictionary.FrequencyRank)
                     .ThenBy(value => value, StringComparer.OrdinalIgnoreCase))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var entry = dictionary.Lookup(phrase);
            if (entry is null || string.IsNullOrWhiteSpace(entry.translation)) continue;
            results.Add(new RelatedWord(entry.word, entry.DisplayMeaning));
            if (results.Count >= MaxResults) break;
        }
        return results;
    }

    /// <summary>
    /// Phrase glosses often open by repeating the phrase itself ("take off：起飞"); the repeat is
    /// dropped from each line so only the meaning is shown.
    /// </summary>
    public static string CorrectMeaning(string phrase, string translation)
    {
        var head = phrase.Trim();
        if (head.Length == 0) return translation;
        var lines = translation.Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i].TrimStart();
            if (!line.StartsWith(head, StringComparison.OrdinalIgnoreCase)) continue;
            var rest = line[head.Length..].TrimStart(' ', ':', '：', '-', '—');
            // Only a repeat followed by a separator and more text is dropped, so a gloss that
            // merely starts with the same letters stays whole.
            if (rest.Length > 0 && rest.Length < line.Length - head.Length) lines[i] = rest;
        }
        return string.Join('\n', lines);
    }

    private Dictionary<string, List<string>>? EnsureIndex(CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            if (_index is not null) return _index;
            // Before the dictionary has loaded there are no rows; nothing is cached, so a later
            // lookup builds the index.
            var count = dictionary.SourceRowCount;
            if (count == 0) return null;
            var index = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (var id = 0; id < count; id++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var headword = dictionary.SourceWord(id).Trim();
                if (!headword.Contains(' ') || !seen.Add(headword)) continue;
                foreach (var part in headword.Split(' ', StringSplitOptions.RemoveEmptyEntries).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    if (!index.TryGetValue(part, out var list)) index[part] = list = [];
                    list.Add(headword);
                }
            }
            return _index = index;
        }
    }
}
