using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MemoLex.Services;

/// <summary>
/// A meaning for a word the local dictionary lacks. The English Wiktionary entry comes first: its
/// leading senses, per part of speech, are put into Chinese through the translation client. A
/// word without an entry (or when Wiktionary cannot be reached) gets a machine translation of the
/// word itself. Results are kept in memory; failures give null and are not kept.
/// </summary>
internal sealed partial class OnlineDictionaryClient : IDisposable
{
    private const int ResponseLimit = 1024 * 1024;
    private const int CacheLimit = 200;
    private const int PartsOfSpeech = 3;
    private const int SensesPerPart = 2;
    private const int SenseLength = 300;
    private readonly HttpClient _http;
    private readonly TranslationClient _translation;
    private readonly Dictionary<string, OnlineDefinition> _cache = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _state = new();

    internal OnlineDictionaryClient(TranslationClient translation)
        : this(translation, new HttpClientHandler { AllowAutoRedirect = false })
    {
    }

    internal OnlineDictionaryClient(TranslationClient translation, HttpMessageHandler handler)
    {
        _translation = translation;
        _http = new HttpClient(handler)
        {
            BaseAddress = new Uri("https://en.wiktionary.org/"),
            Timeout = Timeout.InfiniteTimeSpan
        };
        // Wikimedia asks every client to name itself.
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("MemoLex/" + typeof(OnlineDictionaryClient).Assembly.GetName().Version?.ToString(3));
    }

    internal int CachedCount
    {
        get { lock (_state) return _cache.Count; }
    }

    internal void ClearCache()
    {
        lock (_state) _cache.Clear();
    }

    /// <summary>
    /// Null for a spelling that is no English word or phrase, and when neither source gives a
    /// meaning. Only the caller's own cancellation throws.
    /// </summary>
    internal async Task<OnlineDefinition?> LookupAsync(string word, CancellationToken cancellation)
    {
        word = word.Trim();
        if (!Headword().IsMatch(word)) return null;
        lock (_state)
        {
            if (_cache.TryGetValue(word, out var cached)) return cached;
        }
        var definition = await FromWiktionaryAsync(word, cancellation).ConfigureAwait(false)
            ?? await FromTranslationAsync(word, cancellation).ConfigureAwait(false);
        if (definition is null) return null;
        lock (_state)
        {
            // The cache holds at most CacheLimit words; a full cache drops one entry first.
            if (_cache.Count >= CacheLimit) _cache.Remove(_cache.Keys.First());
            _cache[word] = definition;
        }
        return definition;
    }

    public void Dispose() => _http.Dispose();

    private async Task<OnlineDefinition?> FromWiktionaryAsync(string word, CancellationToken cancellation)
    {
        var title = Uri.EscapeDataString(word.Replace(' ', '_'));
        List<(string Part, string Sense)> senses;
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
        {
            timeout.CancelAfter(TimeSpan.FromSeconds(6));
            try
            {
                using var response = await _http.GetAsync("api/rest_v1/page/definition/" + title,
                    HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
                // 404 is a word without an entry; any other failure also falls back to translation.
                if (!response.IsSuccessStatusCode) return null;
                await response.Content.LoadIntoBufferAsync(ResponseLimit).WaitAsync(timeout.Token).ConfigureAwait(false);
                await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
                using var document = await JsonDocument.ParseAsync(stream, cancellationToken: timeout.Token).ConfigureAwait(false);
                senses = EnglishSenses(document.RootElement);
            }
            catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
            {
                return null;
            }
            catch (Exception error) when (error is HttpRequestException or IOException or JsonException or InvalidOperationException)
            {
                return null;
            }
        }
        if (senses.Count == 0) return null;
        TranslationBatchResult translated;
        try
        {
            translated = await _translation.TranslateBatchAsync(senses.Select(sense => sense.Sense).ToArray(), "en|zh-CN", cancellation).ConfigureAwait(false);
        }
        catch (TranslationException)
        {
            return null;
        }
        // One line per part of speech, "n. 译文；译文", in the order Wiktionary lists them.
        var lines = senses.Select((sense, index) => (sense.Part, Text: translated.Texts[index].Trim()))
            .GroupBy(sense => sense.Part)
            .Select(group => (group.Key.Length > 0 ? group.Key + " " : "") + string.Join("；", group.Select(sense => sense.Text)));
        return new OnlineDefinition(string.Join("\n", lines), "https://en.wiktionary.org/wiki/" + title, translated.Provider);
    }

    private async Task<OnlineDefinition?> FromTranslationAsync(string word, CancellationToken cancellation)
    {
        TranslationResult result;
        try
        {
            result = await _translation.TranslateAsync(word, "en|zh-CN", cancellation).ConfigureAwait(false);
        }
        catch (TranslationException)
        {
            return null;
        }
        var text = result.Text.Trim();
        // A service that does not know the word hands it back unchanged, which is no meaning.
        return text.Length == 0 || text.Equals(word, StringComparison.OrdinalIgnoreCase)
            ? null
            : new OnlineDefinition(text, null, result.Provider);
    }

    // The English section's first senses with their part of speech as the dictionary abbreviates
    // it, markup removed. Empty senses (headers of sub-senses) are skipped.
    private static List<(string Part, string Sense)> EnglishSenses(JsonElement root)
    {
        var senses = new List<(string, string)>();
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("en", out var english) || english.ValueKind != JsonValueKind.Array)
            return senses;
        foreach (var part in english.EnumerateArray().Take(PartsOfSpeech))
        {
            if (part.ValueKind != JsonValueKind.Object || !part.TryGetProperty("definitions", out var definitions) || definitions.ValueKind != JsonValueKind.Array)
                continue;
            var name = part.TryGetProperty("partOfSpeech", out var pos) && pos.ValueKind == JsonValueKind.String ? pos.GetString()! : "";
            var taken = 0;
            foreach (var definition in definitions.EnumerateArray())
            {
                if (taken == SensesPerPart) break;
                if (definition.ValueKind != JsonValueKind.Object || !definition.TryGetProperty("definition", out var html) || html.ValueKind != JsonValueKind.String)
                    continue;
                var text = Whitespace().Replace(WebUtility.HtmlDecode(Markup().Replace(html.GetString()!, "")), " ").Trim();
                if (text.Length == 0) continue;
                senses.Add((Abbreviation(name), text.Length > SenseLength ? text[..SenseLength] : text));
                taken++;
            }
        }
        return senses;
    }

    private static string Abbreviation(string partOfSpeech) => partOfSpeech.ToLowerInvariant() switch
    {
        "noun" or "proper noun" => "n.",
        "verb" => "v.",
        "adjective" => "adj.",
        "adverb" => "adv.",
        "pronoun" => "pron.",
        "preposition" => "prep.",
        "conjunction" => "conj.",
        "interjection" => "int.",
        "numeral" => "num.",
        "article" or "determiner" => "det.",
        "" => "",
        var other => other + "."
    };

    [GeneratedRegex(@"\A[A-Za-z][A-Za-z'’\- ]{0,63}\z", RegexOptions.CultureInvariant)]
    private static partial Regex Headword();

    [GeneratedRegex("<[^>]*>")]
    private static partial Regex Markup();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Whitespace();
}
