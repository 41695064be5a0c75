/*
 * Downloads a word's spoken pronunciation from Baidu's translation text-to-speech endpoint and
 * returns the MP3 bytes, or null when the word or reply is unusable. The constructor sets one
 * HttpClient with a short timeout, a size cap, and no redirects or cookies. DownloadAsync
 * normalizes and validates the spelling, builds the query, then checks the status, media type and
 * leading bytes.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using MemoLex.Core;

namespace MemoLex.Services;

internal sealed class BaiduPronunciationClient : IDisposable
{
    private const string Endpoint = "https://fanyi.baidu.com/gettts";
    /// <summary>
    /// Accepts 1 to 100 characters starting with a Latin letter, followed by letters, spaces,
    /// periods, apostrophes or hyphens; anything else returns null without a request.
    /// </summary>
    private static readonly Regex Headword = new(@"\A[A-Za-zÀ-ÖØ-öø-ÿĀ-ž][A-Za-zÀ-ÖØ-öø-ÿĀ-ž .’'\-]{0,99}\z");
    private readonly HttpClient _http;

    public BaiduPronunciationClient() : this(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { }
    internal BaiduPronunciationClient(HttpMessageHandler handler)
    {
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(5), MaxResponseContentBufferSize = 512 * 1024 };
        _http.DefaultRequestHeaders.Accept.ParseAdd("audio/mpeg");
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("MemoLex/" + typeof(BaiduPronunciationClient).Assembly.GetName().Version?.ToString(3));
    }

    public async Task<byte[]?> DownloadAsync(string spelling, EnglishAccent accent, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        string text = ExampleText.NormalizeLookup(spelling).Trim();
        if (!Headword.IsMatch(text)) return null;
        // Any accent other than British maps to "en".
        string lan = accent == EnglishAccent.British ? "uk" : "en";
        string url = $"{Endpoint}?lan={lan}&text={Uri.EscapeDataString(text)}&spd=3&source=web";
        try
        {
            using var response = await _http.GetAsync(url, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode || !string.Equals(response.Content.Headers.ContentType?.MediaType, "audio/mpeg", StringComparison.OrdinalIgnoreCase))
                return null;
            byte[] data = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
            // Keeps only data of at least four bytes that opens with an ID3 tag or an MPEG frame
            // sync (0xFF, then a byte with its top three bits set).
            return data.Length >= 4 && (data.AsSpan().StartsWith("ID3"u8) || (data[0] == 0xFF && (data[1] & 0xE0) == 0xE0)) ? data : null;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // A cancellation the caller did not request, such as the 5-second timeout, yields
            // null, while caller cancellation propagates.
            return null;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            return null;
        }
    }
    public void Dispose() => _http.Dispose();
}
