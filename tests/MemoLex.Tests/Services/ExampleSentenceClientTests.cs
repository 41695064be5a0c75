/*
 * Tests the example-sentence search client against a stub handler that parses each request body as
 * JSON and then answers with a fixed status and body or throws a given failure. It covers the
 * request fields, parsing of a page with highlight markup, blank rows and cloze options, the
 * per-query cache, and how failures and cancellation reach the caller.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using MemoLex.Services;

namespace MemoLex.Tests.Services;

public class ExampleSentenceClientTests
{
    // Answers every request with the given status and body, or throws the given failure.
    private sealed class Service(HttpStatusCode status, string body, Exception? failure = null) : HttpMessageHandler
    {
        /// <summary>
        /// Clone detaches each root element from its JsonDocument so it stays readable later.
        /// </summary>
        internal List<JsonElement> Requests { get; } = new();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Throws before recording, so a call with a cancelled token leaves no recorded
            // request.
            cancellationToken.ThrowIfCancellationRequested();
            Requests.Add(JsonDocument.Parse(await request.Content!.ReadAsStringAsync(cancellationToken)).RootElement.Clone());
            if (failure is not null) throw failure;
            return new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        }
    }

    /// <summary>
    /// Three rows: a sentence with highlight spans in both languages, a blank row with a string id,
    /// and an option row with numbered blanks and aligned set to false.
    /// </summary>
    private const string SecondPage = """
        {"total": 23, "items": [
          {"id": 7, "english": "Exports <span class=\"hl\">rose</span> by 5%.", "translation": "出口<span>增长</span>了5%。", "source": "2019年6月 CET4"},
          {"id": "8", "english": "  "},
          {"id": "9", "english": "B. to |1| goods", "option": " B ", "context": "They plan |2| more.", "contextTranslation": "他们计划出口更多。", "aligned": false}
        ]}
        """;

    [Fact]
    public async Task APageIsReadFromTheServiceAndKeptUntilTheCacheIsCleared()
    {
        var service = new Service(HttpStatusCode.OK, SecondPage);
        using var client = new ExampleSentenceClient(service);

        // The padded word is sent trimmed, together with offset 10 and count 10.
        var page = await client.SearchAsync(" export ", "CET4", 10, 10, default);

        var request = service.Requests.Single();
        Assert.Equal(("export", "CET4", 10, 10), (request.GetProperty("word").GetString(), request.GetProperty("paperType").GetString(),
            request.GetProperty("offset").GetInt32(), request.GetProperty("count").GetInt32()));
        // The blank row is received but not shown, so the next page starts at 13.
        Assert.Equal((10, 3, 23, true), (page.Offset, page.ReceivedCount, page.Total, page.HasMore));
        Assert.Equal(2, page.Items.Count);
        var first = page.Items[0];
        // Span tags are removed from both texts and their contents are kept as matched words, and
        // the numeric id 7 becomes the string "7".
        Assert.Equal(("7", "Exports rose by 5%.", "出口增长了5%。", "2019年6月 CET4"), (first.Id, first.English, first.Translation, first.Source));
        Assert.Equal(new[] { "rose" }, first.MatchedWords);
        Assert.Equal(new[] { "增长" }, first.MatchedTranslations);
        Assert.True(first.TranslationAligned && !first.IsOption);
        var option = page.Items[1];
        // The option label is trimmed, the |1| and |2| markers become blanks of four underscores,
        // and aligned false is carried through.
        Assert.Equal((true, "B", "B. to ____ goods", "They plan ____ more.", false),
            (option.IsOption, option.OptionLabel, option.English, option.ContextEnglish, option.TranslationAligned));

        // A different case without padding hits the same cache entry: the same instance comes back
        // and no request is sent.
        Assert.Same(page, await client.SearchAsync("Export", "CET4", 10, 10, default));
        Assert.Equal((1, 1), (service.Requests.Count, client.CachedCount));
        client.ClearCache();
        await client.SearchAsync("export", "CET4", 10, 10, default);
        Assert.Equal(2, service.Requests.Count);
    }

    [Fact]
    public async Task ThePageReachingTheTotalHasNoMore()
    {
        // With a total of 13, offset 10 plus 3 received rows reaches the end, so HasMore is false.
        using var client = new ExampleSentenceClient(new Service(HttpStatusCode.OK, SecondPage.Replace("\"total\": 23", "\"total\": 13")));
        Assert.False((await client.SearchAsync("export", "ALL", 10, 10, default)).HasMore);
    }

    [Theory]
    [InlineData(HttpStatusCode.TooManyRequests, "{}", "频繁")]
    [InlineData(HttpStatusCode.BadGateway, "{}", "502")]
    [InlineData(HttpStatusCode.OK, "<html>", "无法识别")]
    [InlineData(HttpStatusCode.OK, """{"total": 3}""", "无法识别")]
    public async Task AFailedAnswerIsAnExampleLookupExceptionAndIsNotCached(HttpStatusCode status, string body, string message)
    {
        using var client = new ExampleSentenceClient(new Service(status, body));

        var error = await Assert.ThrowsAsync<ExampleLookupException>(() => client.SearchAsync("export", "ALL", 0, 10, default));

        Assert.Contains(message, error.Message);
        // Nothing is cached after a failure, so the next call asks the service again.
        Assert.Equal(0, client.CachedCount);
    }

    [Fact]
    public async Task ANetworkFailureIsExplainedButTheCallersCancellationIsNot()
    {
        using var offline = new ExampleSentenceClient(new Service(HttpStatusCode.OK, "{}", new HttpRequestException("down")));
        // An HttpRequestException is wrapped in an ExampleLookupException whose message mentions
        // the network.
        Assert.Contains("网络", (await Assert.ThrowsAsync<ExampleLookupException>(() => offline.SearchAsync("export", "ALL", 0, 10, default))).Message);

        using var client = new ExampleSentenceClient(new Service(HttpStatusCode.OK, SecondPage));
        // An already cancelled token surfaces as OperationCanceledException, not as a lookup
        // error.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => client.SearchAsync("export", "ALL", 0, 10, new CancellationToken(true)));
    }
}
