/*
 * Tests a client that looks a word up on Wiktionary's definition API and translates the result
 * through a MyMemory-backed TranslationClient, with both going through one fake handler. The tests
 * expect the following. The leading senses of a usable English entry are translated one by one.
 * Without such an entry the word itself is translated. Spellings that are not English words never
 * reach the network. Meanings are cached case-insensitively until ClearCache, failures are not
 * cached, and a caller's cancellation surfaces as an exception.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using MemoLex.Services;

namespace MemoLex.Tests.Desktop;

public class OnlineDictionaryClientTests
{
    // Answers Wiktionary with the given status and body, and MyMemory from a table of
    // translations (status 503 for any text not in it).
    internal sealed class Web(HttpStatusCode wiktionaryStatus, string wiktionaryBody, Dictionary<string, string> translations) : HttpMessageHandler
    {
        /// <summary>
        /// Requests are added under a lock, so sends that overlap cannot corrupt the list. Tests
        /// read its order and count afterwards.
        /// </summary>
        internal List<Uri> Requests { get; } = new();

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var uri = request.RequestUri!;
            lock (Requests) Requests.Add(uri);
            if (uri.Host == "en.wiktionary.org")
                return Task.FromResult(Json(wiktionaryStatus, wiktionaryBody));
            // Any host other than Wiktionary is treated as a translation request whose text is in
            // the "q" query parameter.
            var query = System.Web.HttpUtility.ParseQueryString(uri.Query)["q"]!;
            // A hit follows MyMemory's reply shape: responseStatus plus
            // responseData.translatedText.
            return Task.FromResult(translations.TryGetValue(query, out var text)
                ? Json(HttpStatusCode.OK, JsonSerializer.Serialize(new { responseStatus = 200, responseData = new { translatedText = text } }))
                : Json(HttpStatusCode.ServiceUnavailable, "{}"));
        }

        private static HttpResponseMessage Json(HttpStatusCode status, string body) =>
            new(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
    }

    /// <summary>
    /// The first English sense has link markup to strip, the second is empty and must be skipped,
    /// the third has &amp;amp; to decode, and the fourth is past the two senses used. The "fr"
    /// section is ignored.
    /// </summary>
    internal const string SerendipityEntry = """
        {"en":[{"partOfSpeech":"Noun","language":"English","definitions":[
          {"definition":"An <a href=\"/wiki/unexpected\">unexpected</a> discovery.","examples":[]},
          {"definition":"","examples":[]},
          {"definition":"Good luck in finding things &amp; ideas.","examples":[]},
          {"definition":"A third sense.","examples":[]}]}],
         "fr":[{"partOfSpeech":"Noun","definitions":[{"definition":"sérendipité"}]}]}
        """;

    /// <summary>
    /// The keys are the exact cleaned texts expected to be sent. zzyzx maps to itself to model a
    /// translation that only hands the word back.
    /// </summary>
    internal static readonly Dictionary<string, string> Chinese = new()
    {
        ["An unexpected discovery."] = "意外的发现。",
        ["Good luck in finding things & ideas."] = "发现事物与想法的好运。",
        ["serendipity"] = "机缘巧合",
        ["zzyzx"] = "zzyzx",
    };

    private static (OnlineDictionaryClient Client, Web Web) Make(HttpStatusCode status, string body)
    {
        var web = new Web(status, body, Chinese);
        return (new OnlineDictionaryClient(new TranslationClient(web), web), web);
    }

    [Fact]
    public async Task AWiktionaryEntryIsTranslatedSenseBySense()
    {
        var (client, web) = Make(HttpStatusCode.OK, SerendipityEntry);
        using var _ = client;

        var definition = await client.LookupAsync(" serendipity ", default);

        Assert.NotNull(definition);
        // The senses are joined with "；" after the abbreviated part of speech "n.". The provider
        // is the translation service, and the source URL is the word's Wiktionary page.
        Assert.Equal("n. 意外的发现。；发现事物与想法的好运。", definition.Meaning);
        Assert.Equal("https://en.wiktionary.org/wiki/serendipity", definition.SourceUrl);
        Assert.Equal("MyMemory", definition.Provider);
        Assert.Equal("/api/rest_v1/page/definition/serendipity", web.Requests[0].AbsolutePath);
        // Only the two leading non-empty English senses were sent, never the word itself.
        Assert.Equal(3, web.Requests.Count);
    }

    [Theory]
    [InlineData(HttpStatusCode.NotFound, "{}")]
    [InlineData(HttpStatusCode.InternalServerError, "{}")]
    [InlineData(HttpStatusCode.OK, "not json")]
    [InlineData(HttpStatusCode.OK, """{"fr":[{"partOfSpeech":"Noun","definitions":[{"definition":"x"}]}]}""")]
    public async Task WithoutAUsableEntryTheWordItselfIsTranslated(HttpStatusCode status, string body)
    {
        var (client, _) = Make(status, body);
        using var __ = client;

        var definition = await client.LookupAsync("serendipity", default);

        // In each of these cases (404, 500, unparsable body, no "en" section) the word itself is
        // translated, and SourceUrl is null.
        Assert.Equal(new OnlineDefinition("机缘巧合", null, "MyMemory"), definition);
    }

    [Theory]
    [InlineData("zzyzx")]      // the translation hands the word back
    [InlineData("quokka")]     // the translation service fails
    public async Task NoMeaningGivesNullAndIsNotCached(string word)
    {
        var translations = new Dictionary<string, string>(Chinese);
        var web = new Web(HttpStatusCode.NotFound, "{}", translations);
        using var client = new OnlineDictionaryClient(new TranslationClient(web), web);

        // Both cases give null and leave nothing in the cache.
        Assert.Null(await client.LookupAsync(word, default));
        Assert.Equal(0, client.CachedCount);
        if (word != "quokka") return;
        // A failure is not remembered: once the service answers, the word gets its meaning.
        translations[word] = "短尾矮袋鼠";
        Assert.Equal("短尾矮袋鼠", (await client.LookupAsync(word, default))?.Meaning);
    }

    [Theory]
    [InlineData("苹果")]
    [InlineData("a/b")]
    [InlineData("")]
    public async Task ASpellingThatIsNoEnglishWordIsNotLookedUp(string word)
    {
        var (client, web) = Make(HttpStatusCode.OK, SerendipityEntry);
        using var _ = client;

        // Chinese text, a slash and an empty string are all refused before any request is sent.
        Assert.Null(await client.LookupAsync(word, default));
        Assert.Empty(web.Requests);
    }

    [Fact]
    public async Task AMeaningIsKeptUntilTheCacheIsCleared()
    {
        var (client, web) = Make(HttpStatusCode.NotFound, "{}");
        using var _ = client;

        await client.LookupAsync("serendipity", default);
        var requests = web.Requests.Count;
        // The second lookup, in a different case, is served from the cache, so the request count
        // does not change.
        Assert.Equal("机缘巧合", (await client.LookupAsync("SERENDIPITY", default))?.Meaning);
        Assert.Equal(requests, web.Requests.Count);
        Assert.Equal(1, client.CachedCount);

        client.ClearCache();
        Assert.Equal(0, client.CachedCount);
        await client.LookupAsync("serendipity", default);
        Assert.True(web.Requests.Count > requests);
    }

    [Fact]
    public async Task TheCallersCancellationIsNotSwallowed()
    {
        var (client, _) = Make(HttpStatusCode.NotFound, "{}");
        using var _ = client;

        // A token that is already cancelled makes LookupAsync throw an OperationCanceledException,
        // or a subclass of it, instead of returning null.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => client.LookupAsync("serendipity", new CancellationToken(true)));
    }
}
