/*
 * Exercises the account token store, the stubborn-word cache and rotation, the translation and
 * pronunciation HTTP clients, and the official login page parser. The HTTP clients run against
 * stub message handlers that record every request and answer by host. That lets a test assert
 * which service was asked, in what order and how often. Token store tests use an in-memory store
 * seeded with one token. Cache tests use a temporary profile folder that is deleted in a finally
 * block. Each test checks state after a fixed sequence of calls, so the order of steps inside a
 * test matters.
 */
using System.Net;
using System.Text;
using MemoLex.Services;

namespace MemoLex.Tests.Services;

public class TokenStoreTests
{
    /// <summary>
    /// Two different tokens whose fingerprints tell the accounts apart; the fingerprint of Second
    /// is later used as a key that does not belong to the active account.
    /// </summary>
    private const string First = "first-token-0123456789abcdef";
    private const string Second = "second-token-0123456789abcdef";

    [Fact]
    public void SavesSwitchesRenamesExpiresAndRemovesAccounts()
    {
        // The in-memory store starts with First as its only, active account, captured here before
        // the next save makes another account active.
        var store = TokenStore.InMemory(First);
        var first = store.ActiveAccount!;
        // Saving a new token adds an account, makes it active and names it; the expiry a week
        // ahead keeps it valid.
        var second = store.SaveAccountToken(Second, "lee@example.org", DateTimeOffset.UtcNow.AddDays(7), null);
        Assert.Equal((Second, "lee@example.org", true), (store.GetToken(), second.Name, second.Active));

        // Switching back makes CredentialKey the fingerprint of First, the key that ExpireActive
        // compares against below.
        store.SwitchAccount(first.Id);
        Assert.Equal(TokenStore.Fingerprint(First), store.CredentialKey);
        // The name is trimmed before it is stored, and a name that is blank after trimming throws.
        store.RenameAccount(first.Id, "  工作  ");
        Assert.Equal("工作", store.ActiveAccount!.Name);
        Assert.Throws<ArgumentException>(() => store.RenameAccount(first.Id, " "));

        // A key from another token changes nothing; the current one expires the account.
        Assert.False(store.ExpireActive(TokenStore.Fingerprint(Second)));
        // Expiring keeps the account listed but without a usable token: HasToken is false,
        // HasExpiredSession is true, ExpiredAccount points to it, and switching to it throws.
        Assert.True(store.ExpireActive(TokenStore.Fingerprint(First)));
        Assert.Equal((false, true, first.Id), (store.HasToken, store.HasExpiredSession, store.ExpiredAccount!.Id));
        Assert.Throws<InvalidOperationException>(() => store.SwitchAccount(first.Id));

        // Signing in again replaces the expired account's token instead of adding one.
        store.SaveAccountToken(First + "x", "", null, replacingId: first.Id);
        Assert.Equal(2, store.GetAccounts().Count);
        Assert.True(store.ActiveAccount!.Id == first.Id && !store.HasExpiredSession);

        // Removing the active account leaves one account but no active token, and the removed id
        // can no longer be switched to.
        store.RemoveAccount(first.Id);
        Assert.Equal((1, false), (store.GetAccounts().Count, store.HasToken));
        Assert.Throws<InvalidOperationException>(() => store.SwitchAccount(first.Id));
    }

    [Fact]
    public void MatchesAccountsByIdentityAndRefusesAnotherPersonsRelogin()
    {
        var store = TokenStore.InMemory(First);
        var lee = store.SaveAccountToken(Second, "lee", null, null);
        // A later save with a different token and the same name in other case returns the existing
        // account's id, so identity matching ignores case.
        Assert.Equal(lee.Id, store.SaveAccountToken(Second + "b", "LEE", null, null).Id);
        // Re-login into an existing account under a different name throws, so one identity's token
        // cannot overwrite another's account.
        Assert.Throws<InvalidOperationException>(() => store.SaveAccountToken(First, "kim", null, lee.Id));
        // A token containing whitespace is rejected with ArgumentException.
        Assert.Throws<ArgumentException>(() => store.SaveToken("has space"));
    }

    [Fact]
    public void ATokenPastItsExpiryNeedsLoginAndLogoutLeavesNoCurrentAccount()
    {
        var store = TokenStore.InMemory(First);
        // An expiry a minute in the past makes the new account need login at once, so there is no
        // usable token and it is reported as the expired account.
        var old = store.SaveAccountToken(Second, "lee", DateTimeOffset.UtcNow.AddMinutes(-1), null);
        Assert.Equal((false, true), (store.HasToken, store.GetAccounts().Single(a => a.Id == old.Id).NeedsLogin));
        Assert.Equal(old.Id, store.ExpiredAccount!.Id);

        // After switching to the still-valid account, logout clears the session but deletes no
        // account, and no expired session remains.
        store.SwitchAccount(store.GetAccounts().Single(a => a.Id != old.Id).Id);
        store.LogoutActive();
        Assert.Equal((false, false, 2), (store.HasToken, store.HasExpiredSession, store.GetAccounts().Count));
    }
}

public class StubbornWordTests
{
    [Fact]
    public void CachesListsPerAccountAndMeasuresAndRemovesThemAll()
    {
        // Each run gets its own temporary profile folder, removed recursively in the finally
        // block.
        var profile = Directory.CreateTempSubdirectory("memolex-").FullName;
        try
        {
            var list = new StubbornWordList([new("1", "apple", null)], 1, true);
            StubbornWordCache.Save(profile, "a", list);
            StubbornWordCache.Save(profile, "b", list);
            // This non-cache file must not be counted by MeasureAll and must survive RemoveAll;
            // the count of two covers only the lists saved for keys a and b.
            File.WriteAllText(Path.Combine(profile, "stubborn-notes.json"), "{}");
            Assert.Equal("apple", StubbornWordCache.Load(profile, "a")!.Words[0].Spelling);
            Assert.Equal(2, StubbornWordCache.MeasureAll(profile).Count);
            StubbornWordCache.RemoveAll(profile);
            // MeasureAll returns a pair of file count and byte total, both zero once everything is
            // removed.
            Assert.Equal((0, 0L), StubbornWordCache.MeasureAll(profile));
            Assert.True(File.Exists(Path.Combine(profile, "stubborn-notes.json")));
            // A list claiming fewer words than it holds is discarded.
            File.WriteAllText(Path.Combine(profile, "x.json"), "");
            // Total of 0 while the list holds one word makes Load return null instead of the list.
            StubbornWordCache.Save(profile, "c", list with { Total = 0 });
            Assert.Null(StubbornWordCache.Load(profile, "c"));
        }
        finally { Directory.Delete(profile, true); }
    }

    [Fact]
    public void RotatesByReviewDateKeepingTheCurrentWord()
    {
        var day = DateTimeOffset.UnixEpoch;
        var rotation = new StubbornWordRotation();
        // Review mode sorts by review date, earliest first and undated last: c at the epoch, b two
        // days later, a with none; C differs from c only in case and is dropped, leaving three
        // words.
        rotation.Reset([new("1", "b", day.AddDays(2)), new("2", "a", null), new("3", "c", day), new("4", "C", day)], StubbornSortMode.Review);
        Assert.Equal(["c", "b", "a"], rotation.Words.Select(word => word.Spelling));
        // Advance moves from c to b; re-sorting alphabetically to a, b, c with preserveCurrent
        // keeps b as the current word.
        rotation.Advance();
        rotation.Reset(rotation.Words, StubbornSortMode.Alphabetical, preserveCurrent: true);
        Assert.Equal("b", rotation.Current!.Spelling);
        // Two advances from b in a, b, c go to c and then wrap around to a.
        rotation.Advance();
        rotation.Advance();
        Assert.Equal("a", rotation.Current!.Spelling);
    }
}

public class TranslationClientTests
{
    /// <summary>
    /// Stub handler that records every request and returns the given answer; the lock keeps the
    /// list consistent if requests are sent concurrently.
    /// </summary>
    private sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        internal List<HttpRequestMessage> Requests { get; } = new();
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            lock (Requests) Requests.Add(request);
            return Task.FromResult(answer(request));
        }
    }

    private static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK)
        => new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    /// <summary>
    /// Minimal success body of the fallback service; the triple-dollar raw string keeps JSON braces
    /// literal while {{{text}}} interpolates.
    /// </summary>
    private static HttpResponseMessage MyMemory(string text)
        => Json($$$"""{"responseStatus":200,"responseData":{"translatedText":"{{{text}}}"}}""");

    [Fact]
    public async Task UsesDeepLWithAKeyAndFallsBackToMyMemory()
    {
        // Only the free API host of the keyed service gets a translations body; every other host
        // gets the fallback answer, so the result's provider shows which service was used.
        var handler = new Handler(request => request.RequestUri!.Host == "api-free.deepl.com"
            ? Json("""{"translations":[{"text":"苹果"}]}""") : MyMemory("备用"));
        using var client = new TranslationClient(handler, () => "key:fx");
        Assert.Equal(new TranslationResult("苹果", "DeepL"), await client.TranslateAsync("apple"));
        // The key goes into the Authorization header as a scheme prefix followed by the raw key.
        Assert.Equal("DeepL-Auth-Key key:fx", handler.Requests[0].Headers.Authorization!.ToString());
        // A successful translation adds one cache entry per text, and ClearCache empties it.
        Assert.Equal(1, client.CachedCount);
        client.ClearCache();
        Assert.Equal(0, client.CachedCount);

        // With the bundled key source the fallback service answers and is reported as the
        // preferred provider.
        using var keyless = new TranslationClient(handler, BundledTranslationKey.Get);
        Assert.Equal(("备用", "MyMemory"), ((await keyless.TranslateAsync("apple")).Text, keyless.PreferredProvider));

        // A DeepL refusal falls back, and the key is paused rather than tried again at once.
        var refusing = new Handler(request => request.RequestUri!.Host.Contains("deepl")
            ? Json("{}", HttpStatusCode.Forbidden) : MyMemory("备用"));
        // After one 403 from the keyed service, the next translation skips it, so only one request
        // across both calls reaches that host.
        using var paused = new TranslationClient(refusing, () => "key");
        Assert.Equal("MyMemory", (await paused.TranslateAsync("one")).Provider);
        await paused.TranslateAsync("two");
        Assert.Single(refusing.Requests, request => request.RequestUri!.Host.Contains("deepl"));
    }

    [Fact]
    public async Task SendsLongTextInPiecesAndJoinsTheirTranslations()
    {
        // The reply varies with query length modulo 7, so each piece gets its own text.
        var handler = new Handler(request => MyMemory("译" + request.RequestUri!.Query.Length % 7));
        using var client = new TranslationClient(handler);
        var text = string.Join(" ", Enumerable.Repeat("word", 200));
        // 200 words joined by spaces are 999 characters, so they need several pieces, each at most
        // 450 UTF-8 bytes; concatenating the pieces restores the exact text, so separators stay
        // inside pieces.
        Assert.All(TranslationClient.SplitSegments(text), piece => Assert.True(Encoding.UTF8.GetByteCount(piece) <= 450));
        Assert.Equal(text, string.Concat(TranslationClient.SplitSegments(text)));
        await client.TranslateAsync(text);
        // No key is given, so each piece costs exactly one request to the fallback.
        Assert.Equal(TranslationClient.SplitSegments(text).Count, handler.Requests.Count);
    }

    /// <summary>
    /// Rows cover a 429, a quota-finished flag on a 200, a responseStatus of 403 given as a string,
    /// a 500, and a 200 without translatedText; each must throw instead of returning text.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.TooManyRequests, "{}")]
    [InlineData(HttpStatusCode.OK, """{"responseStatus":200,"quotaFinished":true,"responseData":{"translatedText":"x"}}""")]
    [InlineData(HttpStatusCode.OK, """{"responseStatus":"403","responseData":{"translatedText":"x"}}""")]
    [InlineData(HttpStatusCode.InternalServerError, "{}")]
    [InlineData(HttpStatusCode.OK, """{"responseStatus":200,"responseData":{}}""")]
    public async Task AQuotaOrErrorAnswerIsATranslationError(HttpStatusCode status, string body)
    {
        using var client = new TranslationClient(new Handler(_ => Json(body, status)));
        await Assert.ThrowsAsync<TranslationException>(() => client.TranslateAsync("apple"));
    }
}

public class PronunciationClientTests
{
    private static readonly byte[] Mp3 = [0xFF, 0xFB, 0x90, 0x00, 0x01];

    private sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        internal List<string> Hosts { get; } = new();
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Host and query are stored together so tests can check query parameters such as the
            // accent.
            lock (Hosts) Hosts.Add(request.RequestUri!.Host + request.RequestUri.Query);
            return Task.FromResult(answer(request));
        }
    }

    private static HttpResponseMessage Audio(byte[] bytes, string type = "audio/mpeg")
    {
        var content = new ByteArrayContent(bytes);
        content.Headers.ContentType = new(type);
        return new HttpResponseMessage(HttpStatusCode.OK) { Content = content };
    }

    [Theory]
    [InlineData("audio/mpeg", true, true)]
    [InlineData("text/html", true, false)]
    [InlineData("audio/mpeg", false, false)]
    public async Task AcceptsOnlyRealMp3Audio(string type, bool mp3, bool accepted)
    {
        // Rows accept audio bytes under an audio type, refuse them under an HTML type, and refuse
        // HTML bytes under an audio type, so both checks are needed.
        var handler = new Handler(_ => Audio(mp3 ? Mp3 : "<html>"u8.ToArray(), type));
        using var client = new PronunciationClient(handler);
        Assert.Equal(accepted, await client.DownloadAsync("apple", EnglishAccent.British, default) is not null);
        // The British accent is sent as lan=uk in the query.
        Assert.Contains("lan=uk", handler.Hosts[0]);
        // A non-English word returns null without sending a request, so only one host is recorded.
        Assert.Null(await client.DownloadAsync("苹果", EnglishAccent.American, default));
        Assert.Single(handler.Hosts);
    }

    [Fact]
    public async Task FallsBackToTheRelayForSentencesAndCachesTheResult()
    {
        // Every host but the relay answers 503, so sentence audio must fall back to the relay.
        var handler = new Handler(request => request.RequestUri!.Host == "speech-relay.example"
            ? Audio(Mp3) : new HttpResponseMessage(HttpStatusCode.ServiceUnavailable));
        using var client = new PronunciationClient(handler);
        // The leading label and repeated spaces are removed from the sentence; the second call
        // with the clean text leaves a single cache entry, so both forms share one key.
        Assert.Equal(Mp3, await client.DownloadSentenceAsync("Q:  An   apple a day.", default));
        // The primary host is tried before the relay.
        Assert.Equal(["fanyi.baidu.com", "speech-relay.example"], handler.Hosts.Select(host => host.Split('?')[0]));
        Assert.Equal(Mp3, await client.DownloadSentenceAsync("An apple a day.", default));
        Assert.Equal((1, (long)Mp3.Length), (client.CachedCount, client.CachedBytes));
        client.ClearCache();
        Assert.Equal(0, client.CachedCount);
        // A sentence without English text returns null.
        Assert.Null(await client.DownloadSentenceAsync("一天一个苹果", default));
    }
}

public class OfficialLoginProtocolTests
{
    /// <summary>
    /// Only this exact https address is accepted; the http scheme or another host makes Parse
    /// return null.
    /// </summary>
    private const string Page = "https://open.maimemo.com/open/api/v1/tokens/openapi";
    private const string Token = "abcdefghijklmnopqrstuvwxyz012345";
    /// <summary>
    /// A fixed clock keeps the expected expiries exact.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2025, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Rows cover a quoted token and a bare token (seven days when no expiry is given), nested data
    /// with expires_in, an absolute expires_at a day after Now, and an HTML page with a span and a
    /// script variable.
    /// </summary>
    [Theory]
    [InlineData("\"" + Token + "\"", 7 * 24 * 3600)]
    [InlineData("{\"data\":{\"openapi_token\":\"" + Token + "\",\"expires_in\":3600}}", 3600)]
    [InlineData("{\"token\":\"" + Token + "\",\"expires_at\":\"2025-01-02T00:00:00Z\"}", 24 * 3600)]
    [InlineData("<div id=\"tokenBox\"><span id=\"tokenText\">" + Token + "</span></div><script>var expiresIn = 60;\n</script>", 60)]
    [InlineData(Token, 7 * 24 * 3600)]
    public void ReadsEachTokenPageShape(string content, int seconds)
    {
        var authorization = OfficialLoginProtocol.Parse(Page, content, Now);
        Assert.Equal(new OfficialAuthorization(Token, Now.AddSeconds(seconds)), authorization);
    }

    /// <summary>
    /// Refused rows: plain http, another host, an expires_at before Now, a tokenText span outside
    /// the tokenBox container, and a token that is too short.
    /// </summary>
    [Theory]
    [InlineData("http://open.maimemo.com/open/api/v1/tokens/openapi", "\"" + Token + "\"")]
    [InlineData("https://evil.example/open/api/v1/tokens/openapi", "\"" + Token + "\"")]
    [InlineData(Page, "{\"token\":\"" + Token + "\",\"expires_at\":\"2024-12-31T00:00:00Z\"}")]
    [InlineData(Page, "<span id=\"tokenText\">" + Token + "</span>")]
    [InlineData(Page, "{\"token\":\"short\"}")]
    public void RefusesOtherPagesExpiredOrMalformedTokens(string address, string content)
        => Assert.Null(OfficialLoginProtocol.Parse(address, content, Now));
}
