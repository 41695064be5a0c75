/*
 * Fetches MP3 pronunciations over HTTP. Single words go to one domestic source, while example
 * sentences race a domestic request against an overseas fallback that starts after a delay. Every
 * request passes through DownloadAudioAsync, which applies a per-request deadline and accepts only
 * successful audio/mpeg responses whose bytes look like MP3. Sentence audio is kept in memory for
 * up to 32 sentences, evicted oldest first, and word audio is not cached.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using MemoLex.Core;

namespace MemoLex.Services;

/// 单词只走国内源，例句国内主源优先并可海外兜底；有效 MP3 短期缓存于内存。
internal sealed partial class PronunciationClient : IDisposable
{
    /// 主源还没回复时才启动备用源，延迟发生在计时之前。
    private static readonly TimeSpan BackupDelay = TimeSpan.FromSeconds(1.75);
    private static readonly TimeSpan SentenceTimeout = TimeSpan.FromSeconds(9);
    private const string Baidu = "https://fanyi.baidu.com/gettts";
    private const string ExampleVoice = "https://speech-relay.example/api/example-audio";
    private const string DirectVoice = "https://api.deepgram.com/v1/speak?model=aura-2-arcas-en&encoding=mp3";
    /// <summary>
    /// Sentences longer than this many characters skip the domestic source and go straight to the
    /// fallback path.
    /// </summary>
    private const int BaiduSentenceLimit = 500;
    private const int CachedSentenceLimit = 32;
    private const int MaxCachedAudioBytes = 512 * 1024;
    private static readonly Regex Headword = HeadwordPattern();
    private static readonly Regex SentenceWhitespace = WhitespacePattern();
    private static readonly Regex ExamSpeakerLabel = ExamSpeakerLabelPattern();
    private readonly HttpClient _http;
    /// <summary>
    /// Keyed by the normalized sentence. _cachedSentences records the insertion order used for
    /// eviction, so both collections must change under the same lock.
    /// </summary>
    private readonly Dictionary<string, byte[]> _sentenceCache = new(StringComparer.Ordinal);
    private readonly Queue<string> _cachedSentences = new();

    /// <summary>
    /// The number of cached sentences and the bytes of their audio.
    /// </summary>
    public int CachedCount
    {
        get { lock (_sentenceCache) return _sentenceCache.Count; }
    }

    public long CachedBytes
    {
        get { lock (_sentenceCache) return _sentenceCache.Values.Sum(audio => (long)audio.Length); }
    }

    public void ClearCache()
    {
        lock (_sentenceCache)
        {
            _sentenceCache.Clear();
            _cachedSentences.Clear();
        }
    }

    /// <summary>
    /// Redirects and cookies are turned off for the default handler, and the internal overload lets
    /// another handler be supplied.
    /// </summary>
    public PronunciationClient() : this(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
    {
    }

    internal PronunciationClient(HttpMessageHandler handler)
    {
        // The client timeout is infinite because each call sets its own deadline in
        // DownloadAudioAsync, and response bodies over 2 MiB are refused while buffering.
        _http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan, MaxResponseContentBufferSize = 2 * 1024 * 1024 };
        _http.DefaultRequestHeaders.Accept.ParseAdd("audio/mpeg");
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("MemoLex/" + typeof(PronunciationClient).Assembly.GetName().Version?.ToString(3));
    }

    public async Task<byte[]?> DownloadAsync(string spelling, EnglishAccent accent, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        string normalized = ExampleText.NormalizeLookup(spelling).Trim();
        // Only input that starts with a Latin letter (accented forms included) and uses letters,
        // spaces, periods, apostrophes and hyphens, at most 100 characters in all, is sent;
        // anything else returns null without a request.
        if (!Headword.IsMatch(normalized))
        {
            return null;
        }
        // British maps to the "uk" voice, and every other accent maps to "en".
        string language = accent == EnglishAccent.British ? "uk" : "en";
        using HttpRequestMessage request = BaiduRequest(normalized, language, 3);
        return await DownloadAudioAsync(request, TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(false);
    }

    internal async Task<byte[]?> DownloadSentenceAsync(string text, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        string sentence = ExamSpeakerLabel.Replace(SentenceWhitespace.Replace(text.Trim(), " "), "");
        int length = sentence.Length;
        if (length == 0 || length > 2000 || !sentence.Any(char.IsAsciiLetter))
        {
            return null;
        }
        lock (_sentenceCache)
        {
            if (_sentenceCache.TryGetValue(sentence, out byte[]? cached))
            {
                return cached;
            }
        }
        using CancellationTokenSource requests = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        try
        {
            Task<byte[]?> primary = DownloadDomesticSentenceAsync(sentence, requests.Token);
            Task delay = Task.Delay(BackupDelay, requests.Token);
            // If the domestic request finishes within the delay with audio, it wins. If it
            // finishes with null, for example because the sentence exceeds 500 characters, the
            // fallback starts at once instead of waiting.
            if (await Task.WhenAny(primary, delay).ConfigureAwait(false) == primary)
            {
                byte[]? quickAudio = await primary.ConfigureAwait(false);
                if (quickAudio != null)
                {
                    return CacheSentence(sentence, quickAudio);
                }
            }

            // The delay task only ends early when the token is cancelled, and WhenAny does not
            // throw, so cancellation is raised here before the fallback starts.
            cancellationToken.ThrowIfCancellationRequested();
            Task<byte[]?> backup = DownloadOverseasSentenceAsync(sentence, requests.Token);
            Task<byte[]?> completed = await Task.WhenAny(primary, backup).ConfigureAwait(false);
            Task<byte[]?> other = ReferenceEquals(completed, primary) ? backup : primary;
            // The first source to answer is used unless it gives null, in which case the other is
            // awaited; a primary that already returned null just defers to the fallback.
            byte[]? audio = await completed.ConfigureAwait(false) ?? await other.ConfigureAwait(false);
            // Checked again so that audio arriving after cancellation is neither cached nor
            // returned.
            cancellationToken.ThrowIfCancellationRequested();
            return audio == null ? null : CacheSentence(sentence, audio);
        }
        finally
        {
            // Cancelling the linked source stops whichever request is still running, once a result
            // is chosen or an exception leaves.
            requests.Cancel();
        }
    }

    private byte[] CacheSentence(string sentence, byte[] audio)
    {
        if (audio.Length > MaxCachedAudioBytes)
        {
            // Audio above 512 KiB is still returned but is never cached.
            return audio;
        }
        lock (_sentenceCache)
        {
            // A sentence already cached, for example by a concurrent call for the same text, keeps
            // its first entry and is not queued twice.
            if (!_sentenceCache.TryAdd(sentence, audio))
            {
                return audio;
            }
            _cachedSentences.Enqueue(sentence);
            // First-in, first-out eviction: the 33rd insertion removes the oldest sentence, which
            // keeps the count at 32.
            if (_cachedSentences.Count > CachedSentenceLimit)
            {
                _sentenceCache.Remove(_cachedSentences.Dequeue());
            }
        }
        return audio;
    }

    private async Task<byte[]?> DownloadDomesticSentenceAsync(string sentence, CancellationToken cancellationToken)
    {
        if (sentence.Length > BaiduSentenceLimit)
        {
            return null;
        }
        using HttpRequestMessage request = BaiduRequest(sentence, "en", 3);
        return await DownloadAudioAsync(request, TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(false);
    }

    private async Task<byte[]?> DownloadOverseasSentenceAsync(string sentence, CancellationToken cancellationToken)
    {
        string? token = Environment.GetEnvironmentVariable("MEMOLEX_DEEPGRAM_API_KEY")?.Trim();
        // The key must be 1 to 256 printable ASCII characters with no spaces. If it is not, or if
        // that request yields nothing, the hosted relay is tried with its longer 9-second timeout.
        if (token is { Length: > 0 and <= 256 } && token.All(character => character is > (char)32 and < (char)127))
        {
            using (var request = new HttpRequestMessage(HttpMethod.Post, DirectVoice) { Content = JsonContent.Create(new { text = sentence }) })
            {
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Token", token);
                byte[]? audio = await DownloadAudioAsync(request, TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(false);
                if (audio != null)
                {
                    return audio;
                }
            }
        }
        return await DownloadHostedSentenceAsync(ExampleVoice, sentence, cancellationToken).ConfigureAwait(false);
    }

    private async Task<byte[]?> DownloadHostedSentenceAsync(string url, string sentence, CancellationToken cancellationToken)
    {
        using var hosted = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = JsonContent.Create(new { text = sentence })
        };
        return await DownloadAudioAsync(hosted, SentenceTimeout, cancellationToken).ConfigureAwait(false);
    }

    private static HttpRequestMessage BaiduRequest(string text, string language, int speed)
    {
        var uri = $"{Baidu}?lan={language}&text={Uri.EscapeDataString(text)}&spd={speed}&source=web";
        return new HttpRequestMessage(HttpMethod.Get, uri);
    }

    private async Task<byte[]?> DownloadAudioAsync(HttpRequestMessage request, TimeSpan timeout, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The deadline is linked to the caller's token, so either a cancel from the caller or the
        // timeout aborts both the send and the body read.
        deadline.CancelAfter(timeout);
        try
        {
            using HttpResponseMessage response = await _http.SendAsync(request, deadline.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode || !string.Equals(response.Content.Headers.ContentType?.MediaType, "audio/mpeg", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            byte[] bytes = await response.Content.ReadAsByteArrayAsync(deadline.Token).ConfigureAwait(false);
            // Accepts only data of at least four bytes that begins with an ID3 tag or an MPEG
            // frame sync (0xFF followed by three set bits); anything else gives null.
            return bytes.Length >= 4 && (bytes.AsSpan().StartsWith("ID3"u8) || (bytes[0] == 0xFF && (bytes[1] & 0xE0) == 0xE0)) ? bytes : null;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return null;
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException)
        {
            return null;
        }
    }

    public void Dispose() => _http.Dispose();

    [GeneratedRegex(@"\A[A-Za-zÀ-ÖØ-öø-ÿĀ-ž][A-Za-zÀ-ÖØ-öø-ÿĀ-ž .’'\-]{0,99}\z")]
    private static partial Regex HeadwordPattern();

    [GeneratedRegex(@"\s+")]
    private static partial Regex WhitespacePattern();

    [GeneratedRegex(@"\A[QA][:：]\s*(?=[A-Z])", RegexOptions.CultureInvariant)]
    private static partial Regex ExamSpeakerLabelPattern();
}
