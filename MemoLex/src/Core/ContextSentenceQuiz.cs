namespace MemoLex.Core;

/// <summary>
/// Builds the gap-fill questions of the sentence self-test: every saved sentence with its word
/// hidden, and up to four choices in random order, the word as the sentence spells it and
/// distractors taken first from its look-alikes, then its synonyms, the other words of the deck
/// and random dictionary words.
/// </summary>
public static class ContextSentenceQuiz
{
    private const string Blank = "______";
    private static readonly string[] Labels = ["A", "B", "C", "D"];
    private static readonly (string Key, string Name)[] FormNames =
    [
        ("p", "过去式"), ("d", "过去分词"), ("i", "现在分词"), ("3", "第三人称单数"),
        ("s", "复数"), ("r", "比较级"), ("t", "最高级")
    ];

    /// <summary>
    /// One question per item, in the items' order. An item is skipped when its word cannot be
    /// found in its sentence (there would be nothing to hide), when its id repeats, or when no
    /// distractor can be found at all.
    /// </summary>
    public static async Task<IReadOnlyList<ContextQuizQuestion>> BuildQuestionsAsync(
        IReadOnlyList<ContextSentenceItem> items,
        LocalDictionary dictionary,
        RelatedWords related,
        MnemonicStore mnemonics,
        string? accountKey)
    {
        var deckWords = items.Select(item => item.Word?.Trim() ?? "").Where(word => word.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var questions = new List<ContextQuizQuestion>();
        foreach (var item in items)
        {
            var word = item.Word?.Trim() ?? "";
            if (word.Length == 0 || string.IsNullOrWhiteSpace(item.Sentence) || !ids.Add(item.Id)) continue;
            var sentence = item.Sentence.Trim();
            var (blanked, display) = HideWord(sentence, word, item.MatchedForm);
            if (display is null) continue;

            var entry = dictionary.Lookup(word);
            var meaning = MeaningOf(entry?.translation, word, entry?.exchange);
            var formKey = FormKey(entry?.exchange, display);
            var relations = await related.LookupAsync(word);

            var answer = new ContextQuizOption("", display, word, entry?.phonetic ?? "", meaning, "正确答案",
                display.Equals(word, StringComparison.OrdinalIgnoreCase)
                    ? $"正确：{word} {Gloss(meaning)}，放回原句语义通顺。"
                    : $"正确：{display} 是 {word} 的{FormName(formKey)}，{word} {Gloss(meaning)}。",
                true);
            var distractors = PickDistractors(word, display, formKey, entry, relations, deckWords, dictionary);
            if (distractors.Count == 0) continue;

            var options = distractors.Prepend(answer).ToArray();
            Random.Shared.Shuffle(options);
            var mnemonic = mnemonics.Get(word, accountKey).FirstOrDefault()?.Text ?? "";
            questions.Add(new ContextQuizQuestion(
                item.Id, word, item.Source, blanked, sentence, item.Translation ?? "",
                display, word, entry?.phonetic ?? "", meaning, mnemonic,
                $"原句用的是 {display}" + (display.Equals(word, StringComparison.OrdinalIgnoreCase) ? "" : $"（{word} 的{FormName(formKey)}）")
                    + (meaning.Length > 0 ? $"：{meaning}" : "。"),
                options.Select((option, index) => option with { Label = Labels[index] }).ToArray()));
        }
        return questions;
    }

    /// <summary>
    /// The sentence with the word hidden and the text that was hidden (the first occurrence), or
    /// a null text when the word is not in the sentence. Single words follow
    /// ContextSentenceHelper.BlankOutWord (every exact match of the word or its matched form, else
    /// the first token sharing its stem); a phrase is matched as text.
    /// </summary>
    internal static (string Blanked, string? Display) HideWord(string sentence, string word, string? matchedForm)
    {
        if (word.Contains(' '))
        {
            foreach (var form in new[] { matchedForm, word })
            {
                if (string.IsNullOrWhiteSpace(form)) continue;
                var at = sentence.IndexOf(form.Trim(), StringComparison.OrdinalIgnoreCase);
                if (at < 0) continue;
                var display = sentence.Substring(at, form.Trim().Length);
                return (sentence.Replace(display, Blank, StringComparison.OrdinalIgnoreCase), display);
            }
            return (sentence, null);
        }
        var targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ExampleText.NormalizeLookup(word) };
        if (!string.IsNullOrWhiteSpace(matchedForm)) targets.Add(ExampleText.NormalizeLookup(matchedForm.Trim()));
        var stem = word.ToLowerInvariant();
        if (stem.Length > 4 && stem.EndsWith('e')) stem = stem[..^1];
        var tokens = ExampleText.Tokenize(sentence).Where(part => part.LookupWord is not null).ToArray();
        var hidden = tokens.FirstOrDefault(part => targets.Contains(part.LookupWord!))
            ?? (stem.Length >= 4 ? tokens.FirstOrDefault(part => part.LookupWord!.StartsWith(stem, StringComparison.OrdinalIgnoreCase)) : null);
        return hidden is null ? (sentence, null) : (ContextSentenceHelper.BlankOutWord(sentence, word, matchedForm), hidden.Text);
    }

    private static List<ContextQuizOption> PickDistractors(
        string word, string display, string? formKey, DictionaryEntry? entry, WordRelations relations,
        IReadOnlyList<string> deckWords, LocalDictionary dictionary)
    {
        // The answer's own inflections are never offered as wrong choices.
        var excluded = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { word, display };
        foreach (var (_, form) in Exchange(entry?.exchange)) excluded.Add(form);
        var isPhrase = word.Contains(' ');
        var picked = new List<ContextQuizOption>();

        bool TryAdd(string candidate, string kind, string? fallbackMeaning)
        {
            candidate = candidate.Trim();
            if (picked.Count >= 3 || candidate.Length == 0 || candidate.Contains(' ') != isPhrase
                || excluded.Contains(candidate)) return false;
            var other = dictionary.Lookup(candidate);
            var meaning = MeaningOf(other?.translation ?? fallbackMeaning, candidate, other?.exchange);
            if (meaning.Length == 0) return false;
            var shown = Inflect(candidate, formKey, other?.exchange, display);
            if (excluded.Contains(shown)) return false;
            excluded.Add(candidate);
            excluded.Add(shown);
            var analysis = kind switch
            {
                "形近词" => $"形近干扰：{candidate} 与 {word} 拼写相近，{Gloss(meaning)}。",
                "近义词" => $"近义干扰：{candidate} {Gloss(meaning)}，意思与 {word} 相近，但不是原句所用的词。",
                "收藏词" => $"{candidate} 是你收藏的另一个词，{Gloss(meaning)}，与本句语境不符。",
                _ => $"{candidate} {Gloss(meaning)}，与本句语境不符。"
            };
            picked.Add(new ContextQuizOption("", shown, candidate, other?.phonetic ?? "", meaning, kind, analysis, false));
            return true;
        }

        // At most two look-alikes and one synonym first, so the choices are not all of one kind;
        // the remaining slots are filled from every source in turn.
        foreach (var similar in relations.Similar.Take(2)) TryAdd(similar.Word, "形近词", similar.Meaning);
        foreach (var synonym in relations.Synonyms.Take(1)) TryAdd(synonym.Word, "近义词", synonym.Meaning);
        foreach (var similar in relations.Similar.Skip(2)) TryAdd(similar.Word, "形近词", similar.Meaning);
        foreach (var synonym in relations.Synonyms.Skip(1)) TryAdd(synonym.Word, "近义词", synonym.Meaning);
        if (picked.Count < 3)
            foreach (var other in deckWords.OrderBy(_ => Random.Shared.Next())) TryAdd(other, "收藏词", null);
        var rows = dictionary.SourceRowCount;
        for (var attempt = 0; picked.Count < 3 && rows > 0 && attempt < 60; attempt++)
            TryAdd(dictionary.SourceWord(Random.Shared.Next(rows)), "词典词", null);
        return picked;
    }

    /// <summary>
    /// The candidate in the same form as the answer (its past tense when the answer is a past
    /// tense, and so on) when its dictionary entry lists that form, capitalised when the answer is.
    /// </summary>
    private static string Inflect(string candidate, string? formKey, string? exchange, string display)
    {
        var shown = formKey is null ? candidate
            : Exchange(exchange).FirstOrDefault(pair => pair.Key == formKey).Form ?? candidate;
        return char.IsUpper(display[0]) && char.IsLower(shown[0]) ? char.ToUpperInvariant(shown[0]) + shown[1..] : shown;
    }

    private static string? FormKey(string? exchange, string display)
    {
        foreach (var (key, form) in Exchange(exchange))
            if (FormNames.Any(name => name.Key == key) && form.Equals(display, StringComparison.OrdinalIgnoreCase))
                return key;
        return null;
    }

    private static string FormName(string? key) => FormNames.FirstOrDefault(name => name.Key == key).Name ?? "变形";

    // Exchange items look like "p:abandoned/d:abandoned/i:abandoning"; malformed items are skipped.
    private static IEnumerable<(string Key, string Form)> Exchange(string? exchange)
    {
        if (string.IsNullOrWhiteSpace(exchange)) yield break;
        foreach (var item in exchange.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var separator = item.IndexOf(':');
            if (separator > 0 && separator < item.Length - 1)
                yield return (item[..separator], item[(separator + 1)..].Trim());
        }
    }

    // The quiz-safe meaning on one line: the word and its forms are kept out of it.
    private static string MeaningOf(string? translation, string word, string? exchange)
        => string.Join("；", QuizMeaningSanitizer.Sanitize(translation ?? "", word, exchange)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

    private static string Gloss(string meaning) => meaning.Length > 0 ? $"意为「{meaning}」" : "释义暂缺";
}
