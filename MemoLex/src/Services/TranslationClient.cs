/*
 * Translates text between English and Simplified Chinese, trying DeepL first when a key is
 * supplied and falling back to MyMemory otherwise. TranslateBatchAsync validates the input and
 * checks a small shared cache. It calls DeepL under its own deadline, and on DeepLUnavailable it
 * pauses that key for a cooldown before using the fallback. The fallback cuts each text into
 * segments of at most 450 UTF-8 bytes, translates them in parallel behind a semaphore shared by
 * all calls, and reassembles them with the original whitespace. One lock guards the cache and the
 * pause state, and every request goes through one HttpClient whose deadlines come from linked
 * cancellation tokens rather than its Timeout.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace MemoLex.Services;

public sealed class TranslationClient : IDisposable
{
    /// <summary>
    /// Caps each buffered response body at 1,048,576 bytes in ReadJsonAsync; a larger body fails
    /// while it is being buffered instead of being parsed.
    /// </summary>
    private const int ResponseLimit = 1024 * 1024;
    /// <summary>
    /// Used both as the semaphore size and as the per-text parallel degree; because the semaphore
    /// is shared, at most four fallback requests are in flight across all concurrent calls on this
    /// instance.
    /// </summary>
    private const int BackupConcurrency = 4;
    private const string DeepL = "DeepL";
    private const string Backup = "MyMemory";
    private readonly HttpClient _http;
    /// <summary>
    /// Guards _cache, _retryAfter and _failedCredential, which concurrent batches read and write.
    /// </summary>
    private readonly object _state = new();
    /// <summary>
    /// Invoked on every batch and by PreferredProvider, so a changed or cleared key takes effect on
    /// the next call.
    /// </summary>
    private readonly Func<string?> _deepLKey;
    private readonly TimeSpan _deepLTimeout;
    private readonly TimeSpan _retryCooldown;
    private readonly SemaphoreSlim _backupSlots = new(BackupConcurrency);
    /// <summary>
    /// Keyed by pair, content, text count and key hash; Remember caps it at 64 entries.
    /// </summary>
    private readonly Dictionary<CacheKey, TranslationBatchResult> _cache = new();
    private DateTimeOffset _retryAfter;
    /// <summary>
    /// Holds the SHA-256 hash of the only key currently paused; requests with a different key are
    /// not held back.
    /// </summary>
    private string? _failedCredential;

    /// <summary>
    /// The number of cached translation results.
    /// </summary>
    public int CachedCount
    {
        get { lock (_state) return _cache.Count; }
    }

    public void ClearCache()
    {
        lock (_state) _cache.Clear();
    }

    /// <summary>
    /// Reports only whether a key exists; it ignores any active pause, so it can say DeepL while
    /// calls are actually going to the fallback.
    /// </summary>
    public string PreferredProvider => string.IsNullOrEmpty(_deepLKey()) ? Backup : DeepL;
    public TranslationClient() : this(BundledTranslationKey.Get) { }

    /// <summary>
    /// With redirects off, a 3xx reply counts as non-success, which becomes DeepLUnavailable on the
    /// DeepL path and a service-unavailable TranslationException on the fallback path.
    /// </summary>
    public TranslationClient(Func<string?> keyProvider) : this(new HttpClientHandler { AllowAutoRedirect = false }, keyProvider) { }

    /// <summary>
    /// A null key provider means DeepL is never tried; the DeepL deadline defaults to 6 s and the
    /// pause cooldown to 25 s.
    /// </summary>
    internal TranslationClient(
        HttpMessageHandler handler,
        Func<string?>? keyProvider = null,
        TimeSpan? deepLTimeout = null,
        TimeSpan? retryCooldown = null)
    {
        // The base address serves the relative fallback URL; DeepL requests use absolute URIs. The
        // infinite timeout leaves every deadline to the linked token sources.
        _http = new HttpClient(handler)
        {
            BaseAddress = new Uri("https://api.mymemory.translated.net/"),
            Timeout = Timeout.InfiniteTimeSpan
        };
        _deepLKey = keyProvider ?? (() => null);
        _deepLTimeout = deepLTimeout ?? TimeSpan.FromSeconds(6);
        _retryCooldown = retryCooldown ?? TimeSpan.FromSeconds(25);
        _http.DefaultRequestHeaders.UserAgent.ParseAdd($"MemoLex/{typeof(TranslationClient).Assembly.GetName().Version?.ToString(3)}");
    }

    /// <summary>
    /// A one-element batch uses the raw text as cache content, so this shares cache entries with
    /// single-text batch calls.
    /// </summary>
    public async Task<TranslationResult> TranslateAsync(string text, string pair = "en|zh-CN", CancellationToken cancellationToken = default)
    {
        var batch = await TranslateBatchAsync([text], pair, cancellationToken).ConfigureAwait(false);
        return new TranslationResult(batch.Texts[0], batch.Provider);
    }

    internal async Task<TranslationBatchResult> TranslateBatchAsync(
        IReadOnlyList<string> texts,
        string pair = "en|zh-CN",
        CancellationToken cancellationToken = default)
    {
        // Accepts 1 to 50 non-blank texts whose UTF-16 lengths total at most 5000, summed as long
        // so the total cannot overflow; 50 texts of 100 characters pass, while 51 short texts fail
        // on count.
        if (texts.Count == 0 || texts.Count > 50 || texts.Any(string.IsNullOrWhiteSpace) || texts.Sum(static text => (long)text.Length) > 5000)
        {
            throw new ArgumentException("请输入 1–5000 个字符的段落。");
        }
        if (pair is not ("en|zh-CN" or "zh-CN|en"))
        {
            throw new ArgumentException("请选择英译中或中译英。");
        }
        cancellationToken.ThrowIfCancellationRequested();
        // TextCount in the key keeps a single text that looks like an array apart from a batch:
        // the text ["a","b"] has count 1, while the batch a, b serializes to the same string with
        // count 2.
        var content = texts.Count == 1 ? texts[0] : JsonSerializer.Serialize(texts);
        var secret = _deepLKey();
        if (!string.IsNullOrEmpty(secret))
        {
            // The cache and the pause state store a hash rather than the key, and different keys
            // get separate cache entries.
            var credential = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(secret)));
            var primary = new CacheKey(pair, content, texts.Count, credential);
            if (Cached(primary) is { } cached)
            {
                return cached;
            }
            // While this key is paused, no DeepL request is made and control goes straight to the
            // fallback.
            if (CanUseDeepL(credential))
            {
                try
                {
                    var deepLTexts = await TranslateDeepLAsync(texts, pair, secret, cancellationToken).ConfigureAwait(false);
                    return Remember(primary, new TranslationBatchResult(deepLTexts, DeepL));
                }
                catch (DeepLUnavailable unavailable)
                {
                    // If the caller cancelled, its OperationCanceledException wins over pausing
                    // the key and falling back.
                    cancellationToken.ThrowIfCancellationRequested();
                    // Without a hint from the response, the pause is the 25 s default cooldown.
                    PauseDeepL(credential, unavailable.RetryAfter ?? _retryCooldown);
                    // Continue below to the independent provider.
                }
            }
        }

        // The empty credential makes fallback results shared across all keys. This cache is
        // consulted only after DeepL was skipped or failed.
        var fallback = new CacheKey(pair, content, texts.Count, "");
        if (Cached(fallback) is { } cachedFallback)
        {
            return cachedFallback;
        }
        // Every text is translated concurrently; one TranslationException fails the whole batch
        // and nothing is cached.
        var translated = await Task.WhenAll(texts.Select(text => TranslateBackupAsync(text, pair, cancellationToken))).ConfigureAwait(false);
        return Remember(fallback, new TranslationBatchResult(translated, Backup));
    }

    private TranslationBatchResult? Cached(CacheKey key)
    {
        lock (_state) return _cache.GetValueOrDefault(key);
    }

    private TranslationBatchResult Remember(CacheKey key, TranslationBatchResult result)
    {
        lock (_state)
        {
            if (_cache.Count >= 64)
            {
                _cache.Remove(_cache.Keys.First());
            }
            _cache[key] = result;
            return result;
        }
    }

    private bool CanUseDeepL(string credential)
    {
        // DeepL may be used if the paused hash is a different key or the pause has elapsed.
        lock (_state) return _failedCredential != credential || DateTimeOffset.UtcNow >= _retryAfter;
    }

    private void PauseDeepL(string credential, TimeSpan interval)
    {
        lock (_state)
        {
            var retry = DateTimeOffset.UtcNow + interval;
            // For the same key, a pause is only extended, never shortened: a 5-minute pause after
            // a 401 is not cut to 25 s by a later failure.
            if (_failedCredential == credential && retry <= _retryAfter)
            {
                return;
            }
            _failedCredential = credential;
            _retryAfter = retry;
        }
    }

    /// <summary>
    /// Signals a fallback with an optional pause length; TranslateBatchAsync catches it, so it does
    /// not reach callers.
    /// </summary>
    private sealed class DeepLUnavailable(TimeSpan? retryAfter = null) : Exception
    {
        internal TimeSpan? RetryAfter { get; } = retryAfter;
    }

    private readonly record struct CacheKey(string Pair, string Text, int TextCount, string Credential);

    private async Task<string[]> TranslateDeepLAsync(IReadOnlyList<string> texts, string pair, string secret, CancellationToken cancellation)
    {
        // One 6 s deadline, linked to the caller's token, covers sending, buffering and parsing.
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        budget.CancelAfter(_deepLTimeout);
        try
        {
            // Keys ending in ":fx" go to the free endpoint; all other keys go to the paid one.
            var endpoint = secret.EndsWith(":fx", StringComparison.Ordinal)
                ? "https://api-free.deepl.com/v2/translate"
                : "https://api.deepl.com/v2/translate";
            using var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
            request.Headers.Authorization = new("DeepL-Auth-Key", secret);
            request.Content = new StringContent(JsonSerializer.Serialize(new
            {
                text = texts,
                source_lang = pair == "en|zh-CN" ? "EN" : "ZH",
                target_lang = pair == "en|zh-CN" ? "ZH-HANS" : "EN-US",
                show_billed_characters = true
            }), Encoding.UTF8, "application/json");
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, budget.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // 401, 403 and 456 pause DeepL for 5 minutes. A 429 with a Retry-After delta is
                // clamped to 10–120 s (300 becomes 120, 3 becomes 10). A missing or date-form
                // header, or any other status, yields null and the default cooldown.
                TimeSpan? retry = response.StatusCode switch
                {
                    HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or (HttpStatusCode)456 => TimeSpan.FromMinutes(5),
                    HttpStatusCode.TooManyRequests => response.Headers.RetryAfter?.Delta is { } delta
                        ? TimeSpan.FromSeconds(Math.Clamp(delta.TotalSeconds, 10, 120))
                        : null,
                    _ => null
                };
                throw new DeepLUnavailable(retry);
            }
            using var document = await ReadJsonAsync(response, budget.Token).ConfigureAwait(false);
            // The translations array must match the input count so that results map to texts by
            // index.
            if (document.RootElement.ValueKind != JsonValueKind.Object ||
                !document.RootElement.TryGetProperty("translations", out var items) ||
                items.ValueKind != JsonValueKind.Array ||
                items.GetArrayLength() != texts.Count)
            {
                throw new DeepLUnavailable();
            }
            var translated = new string[texts.Count];
            var index = 0;
            foreach (var item in items.EnumerateArray())
            {
                // A single missing or blank translation discards the whole DeepL result rather
                // than mixing providers.
                if (item.ValueKind != JsonValueKind.Object ||
                    !item.TryGetProperty("text", out var value) ||
                    value.ValueKind != JsonValueKind.String ||
                    string.IsNullOrWhiteSpace(value.GetString()))
                {
                    throw new DeepLUnavailable();
                }
                translated[index++] = value.GetString()!;
            }
            // A caller cancellation that arrives after parsing still throws instead of returning
            // and caching.
            cancellation.ThrowIfCancellationRequested();
            return translated;
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            throw new DeepLUnavailable();
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or JsonException)
        {
            throw new DeepLUnavailable();
        }
    }

    private async Task<string> TranslateBackupAsync(string text, string pair, CancellationToken cancellation)
    {
        var segments = SplitSegments(text);
        var translations = new string?[segments.Count];
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // A 12 s budget covers the whole text, including time spent queued on the semaphore; each
        // request also gets its own 5 s.
        budget.CancelAfter(TimeSpan.FromSeconds(12));
        try
        {
            await Parallel.ForEachAsync(
                Enumerable.Range(0, segments.Count),
                new ParallelOptions { MaxDegreeOfParallelism = BackupConcurrency, CancellationToken = budget.Token },
                async (index, token) =>
                {
                    var content = segments[index].Trim();
                    if (content.Length == 0)
                    {
                        // Whitespace-only segments stay null and are copied verbatim during
                        // reassembly.
                        return;
                    }
                    translations[index] = await TranslateSegmentAsync(content, pair, token).ConfigureAwait(false);
                }).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            throw new TranslationException("翻译服务未能及时返回，请重试。");
        }
        cancellation.ThrowIfCancellationRequested();
        var output = new StringBuilder();
        for (var i = 0; i < segments.Count; i++)
        {
            var segment = segments[i];
            var translated = translations[i];
            if (translated is null)
            {
                output.Append(segment);
                continue;
            }
            // Segments were trimmed before sending, so the original leading whitespace goes before
            // the translation and the trailing whitespace after it.
            output.Append(segment.AsSpan(0, segment.Length - segment.TrimStart().Length));
            // Chinese segments split without spaces can yield English pieces that touch, so
            // "Hello" followed by "world" becomes "Hello world". translated[0] exists because
            // TranslateSegmentAsync rejects blank results.
            if (pair == "zh-CN|en" && output.Length > 0 && char.IsAsciiLetterOrDigit(output[^1]) && char.IsAsciiLetterOrDigit(translated[0]))
            {
                output.Append(' ');
            }
            output.Append(translated);
            output.Append(segment.AsSpan(segment.TrimEnd().Length));
        }
        return output.ToString();
    }

    private async Task<string> TranslateSegmentAsync(string content, string pair, CancellationToken cancellation)
    {
        // The slot is taken before the 5 s timer starts, so queue time counts only toward the
        // caller's 12 s budget. The release sits in finally, reached only after a successful wait.
        await _backupSlots.WaitAsync(cancellation).ConfigureAwait(false);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromSeconds(5));
        try
        {
            var url = $"get?q={Uri.EscapeDataString(content)}&langpair={Uri.EscapeDataString(pair)}";
            using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
            // HTTP 403 and 429, and the same codes in responseStatus or a true quotaFinished, all
            // map to the rate-limit message.
            if (response.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.TooManyRequests)
            {
                throw new TranslationException("备用翻译服务已限流或达到额度，请稍后重试。");
            }
            if (!response.IsSuccessStatusCode)
            {
                throw new TranslationException("备用翻译服务暂时不可用，请稍后重试。");
            }
            using var document = await ReadJsonAsync(response, timeout.Token).ConfigureAwait(false);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                throw new TranslationException("备用翻译服务未返回有效译文，请重试。");
            }
            // ToString yields the text for both numeric and string responseStatus values.
            var status = root.TryGetProperty("responseStatus", out var value) ? value.ToString() : "";
            if (status is "403" or "429" || (root.TryGetProperty("quotaFinished", out var quota) && quota.ValueKind == JsonValueKind.True))
            {
                throw new TranslationException("备用翻译服务已限流或达到额度，请稍后重试。");
            }
            if (status != "200" ||
                !root.TryGetProperty("responseData", out var data) ||
                data.ValueKind != JsonValueKind.Object ||
                !data.TryGetProperty("translatedText", out var translation) ||
                translation.ValueKind != JsonValueKind.String)
            {
                throw new TranslationException("备用翻译服务未返回有效译文，请重试。");
            }
            // The service returns HTML entities, which are decoded before the blank check.
            var result = WebUtility.HtmlDecode(translation.GetString());
            return string.IsNullOrWhiteSpace(result) ? throw new TranslationException("备用翻译服务未返回有效译文，请重试。") : result;
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            throw new TranslationException("翻译服务未能及时返回，请重试。");
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or JsonException)
        {
            throw new TranslationException("暂未获取到译文，请检查网络后重试。");
        }
        finally
        {
            _backupSlots.Release();
        }
    }

    private static async Task<JsonDocument> ReadJsonAsync(HttpResponseMessage response, CancellationToken token)
    {
        // WaitAsync lets the token abort buffering of a slow body.
        await response.Content.LoadIntoBufferAsync(ResponseLimit).WaitAsync(token).ConfigureAwait(false);
        var stream = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
        await using (stream)
        {
            return await JsonDocument.ParseAsync(stream, cancellationToken: token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Cuts text into consecutive pieces that concatenate back to the input. Each piece holds at
    /// most 450 UTF-8 bytes and never splits a rune, so a piece holds 150 Chinese characters or 450
    /// ASCII characters. Except for the last piece, a cut moves back to just after the last
    /// newline, space or listed punctuation when that falls past the piece's midpoint. With 450
    /// ASCII characters, a last space at 300 cuts there, but one at 200 keeps the full 450.
    /// </summary>
    internal static IReadOnlyList<string> SplitSegments(string text)
    {
        var parts = new List<string>();
        for (var start = 0; start < text.Length;)
        {
            var bytes = 0;
            var end = start;
            var preferredEnd = -1;
            foreach (var rune in text.AsSpan(start).EnumerateRunes())
            {
                if (bytes + rune.Utf8SequenceLength > 450)
                {
                    break;
                }
                bytes += rune.Utf8SequenceLength;
                end += rune.Utf16SequenceLength;
                if (rune.Value is '\n' or ' ' or '。' or '！' or '？' or '.' or '!' or '?')
                {
                    preferredEnd = end;
                }
            }
            if (end < text.Length && preferredEnd > start + (end - start) / 2)
            {
                end = preferredEnd;
            }

            parts.Add(text[start..end]);
            start = end;
        }
        return parts;
    }

    /// <summary>
    /// Disposes the HttpClient, which also disposes the handler passed to it.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
