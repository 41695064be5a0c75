/*
 * Tests drive MaiMemoClient against MaiMemoOpenApiHandler, an in-process fake of the open API that
 * serves one accepted token, while the client reads its credentials from an in-memory TokenStore
 * holding the same token. Each test calls Connect for a fresh client, fake and store, then seeds
 * the fake's words, notes, notepads or study records directly. It then checks what the client's
 * calls return or throw. The last tests link client and store through the AuthenticationResult
 * event, which is wired to ExpireActive so that a refused token marks the account as needing
 * login.
 */
using System.Net;
using MemoLex.Services;
using MemoLex.Stubs;

namespace MemoLex.Tests.Services;

public class MaiMemoClientTests
{
    /// <summary>
    /// The fake and the store share this token, so requests are accepted until the fake's Token is
    /// changed. It is short and has no whitespace, so SaveAccountToken accepts it.
    /// </summary>
    private const string Token = "token-0123456789abcdefghijkl";

    private static (MaiMemoClient Client, MaiMemoOpenApiHandler Api, TokenStore Tokens) Connect()
    {
        var api = new MaiMemoOpenApiHandler(Token);
        // An in-memory store writes no accounts.json, so tests leave the user's profile untouched.
        var tokens = TokenStore.InMemory(Token);
        return (new MaiMemoClient(tokens, api, TimeSpan.Zero), api, tokens);
    }

    [Fact]
    public async Task ResolvesAKnownWordAndGivesNullForAnUnknownOne()
    {
        var (client, api, _) = Connect();
        var id = api.Word("apple");
        // The padded spelling is expected to resolve to the same vocabulary as the bare word.
        Assert.Equal(new Vocabulary(id, "apple"), await client.ResolveWordAsync(" apple "));
        Assert.Null(await client.ResolveWordAsync("zzxq"));
    }

    [Fact]
    public async Task SavesNotesAndReadsThemBackWithoutDeletedOnes()
    {
        var (client, api, _) = Connect();
        var id = api.Word("apple");
        var note = await client.SaveNoteAsync(id, null, "联想", "  a + pple ");
        // Passing note.Id edits the first note in place, so only one live note remains.
        await client.SaveNoteAsync(id, note.Id, "谐音", "阿婆");
        // A note seeded with DELETED status must be left out of GetNotesAsync, as the single
        // remaining note shows.
        api.Notes.Add(new(api.NewId("note"), id, "联想", "old", "DELETED"));
        var notes = await client.GetNotesAsync(id);
        Assert.Equal(("谐音", "阿婆"), (Assert.Single(notes).NoteType, notes[0].Text));
        await Assert.ThrowsAsync<ArgumentException>(() => client.SaveNoteAsync(id, null, "not a type", "x"));
    }

    [Fact]
    public async Task SavesReadsAndDeletesPhrases()
    {
        var (client, api, _) = Connect();
        var id = api.Word("apple");
        // The repeated tag is expected back once, both from the save and from a later read.
        var saved = await client.SavePhraseAsync(id, null, "An apple a day.", "一天一苹果。", ["diet", "diet"], "自建例句");
        Assert.Equal(("An apple a day.", "一天一苹果。", "自建例句"), (saved.Text, saved.Interpretation, saved.Origin));
        Assert.Equal(["diet"], saved.Tags!);
        Assert.Equal(["diet"], Assert.Single(await client.GetPhrasesAsync(id)).Tags!);
        var edited = await client.SavePhraseAsync(id, saved.Id, "Apples are red.", "", null, "自建例句");
        Assert.Equal(saved.Id, edited.Id);
        Assert.Equal("Apples are red.", Assert.Single(await client.GetPhrasesAsync(id)).Text);
        await client.DeletePhraseAsync(saved.Id, id);
        Assert.Empty(await client.GetPhrasesAsync(id));
        // Deleting the same phrase again is expected to surface the fake's 404 as
        // MaiMemoException.
        Assert.Equal(HttpStatusCode.NotFound,
            (await Assert.ThrowsAsync<MaiMemoException>(() => client.DeletePhraseAsync(saved.Id, id))).StatusCode);
    }

    [Fact]
    public async Task KeepsNotepadsThroughTheirWholeLife()
    {
        var (client, api, _) = Connect();
        // A FAVORITE notepad is seeded, yet the list below holds only the created one, so such
        // notepads are expected to be left out.
        api.Notepads.Add(new("fav", "收藏", "", [], "PUBLISHED", "", "FAVORITE"));
        var pad = await client.CreateNotepadAsync("考研", "apple");
        Assert.Equal(pad.Id, Assert.Single(await client.ListNotepadsAsync()).Id);

        Assert.False((await client.AddToNotepadAsync(pad.Id, "banana")).AlreadyExisted);
        // Adding BANANA after banana reports AlreadyExisted, so spellings are expected to match
        // without regard to case.
        Assert.True((await client.AddToNotepadAsync(pad.Id, "BANANA")).AlreadyExisted);
        Assert.Equal("apple\nbanana", (await client.GetNotepadAsync(pad.Id)).Content);
        Assert.False((await client.RemoveFromNotepadAsync(pad.Id, "apple")).AlreadyAbsent);
        // Removing the last word is refused, and the exception carries the notepad, whose content
        // still holds that word.
        var last = await Assert.ThrowsAsync<EmptyNotepadException>(() => client.RemoveFromNotepadAsync(pad.Id, "banana"));
        Assert.Equal("banana", last.Notepad.Content);

        var current = await client.GetNotepadAsync(pad.Id);
        var updated = await client.UpdateNotepadAsync(current, "考研词汇", "brief", "banana\ncherry");
        Assert.Equal(["banana", "cherry"], updated.Words);
        // An edit made from a stale copy is refused rather than overwriting the newer one.
        await Assert.ThrowsAsync<MaiMemoException>(() => client.UpdateNotepadAsync(current, "x", "", "y"));

        await client.DeleteNotepadAsync(updated);
        Assert.Empty(await client.ListNotepadsAsync());
        Assert.Equal(HttpStatusCode.NotFound,
            (await Assert.ThrowsAsync<MaiMemoException>(() => client.GetNotepadAsync(pad.Id))).StatusCode);
    }

    [Fact]
    public async Task AddsWordsToTodayAndReadsStatusAndPlan()
    {
        var (client, api, _) = Connect();
        var apple = new Vocabulary(api.Word("apple"), "apple");
        var learned = new Vocabulary(api.Word("pear"), "pear");
        // A record marked FAMILIAR makes the word count as learned, so AddToTodayAsync reports
        // AlreadyLearned rather than adding it.
        api.Records[learned.Id] = new(learned.Id, 3, "FAMILIAR", [], null);

        Assert.Equal(TodayStudyStatus.NotAdded, await client.GetTodayStudyStatusAsync(apple));
        Assert.Equal(TodayStudyStatus.Added, (await client.AddToTodayAsync(apple)).Status);
        Assert.Equal(TodayStudyStatus.AlreadyToday, await client.GetTodayStudyStatusAsync(apple));
        Assert.Equal(TodayStudyStatus.AlreadyLearned, (await client.AddToTodayAsync(learned)).Status);

        api.Word("cherry");
        // Of the four spellings, apple is already in today's list, pear is learned and nosuchword
        // is unknown. That gives 3 excluded and leaves only cherry.
        var candidates = await client.GetTodayCandidatesAsync(null, "apple, cherry, pear, nosuchword");
        Assert.Equal(["cherry"], candidates.Words.Select(word => word.Spelling));
        Assert.Equal(3, candidates.Excluded);
        var batch = await client.AddTodayBatchAsync(candidates.Words.Select(word => word.Id).ToArray(), MaiMemoClient.TodayPlanDay());
        Assert.Equal(1, batch.Added);

        var plan = await client.GetTodayPlanAsync();
        // Target 2 counts apple and cherry, the two words added today, both still pending.
        Assert.Equal((2, 0, 2, false, false), (plan.Target, plan.Finished, plan.PendingNewCount, plan.NeedsSync, plan.IsTruncated));
        Assert.Equal(0, plan.NewWordsNeeded);
    }

    [Fact]
    public async Task ReadsStubbornWordsAcrossDateBoundaries()
    {
        var (client, api, _) = Connect();
        var day = new DateTimeOffset(2025, 1, 1, 0, 0, 0, TimeSpan.Zero);
        // 1001 sticking words over two dates: the first page of 1000 cuts through the second
        // date, which is then read on its own.
        for (var i = 0; i < 1001; i++)
        {
            var id = api.Word("w" + i.ToString("D4"));
            // The first 600 words fall on the first date and the remaining 401 on the next, all
            // with the STICKING tag.
            api.Records[id] = new(id, 2, "", ["STICKING"], day.AddDays(i < 600 ? 0 : 1));
        }
        // A record without STICKING is not counted, so the total stays 1001.
        api.Records[api.Word("plain")] = new(api.Word("plain"), 1, "", [], day);
        var list = await client.GetStubbornWordsAsync();
        Assert.Equal((1001, 1001, true), (list.Words.Count, list.Total, list.Complete));
    }

    [Fact]
    public async Task ARefusedTokenExpiresTheActiveAccountAndABriefRefusalIsRetried()
    {
        var (client, api, tokens) = Connect();
        api.Word("apple");
        // Only a refusal expires the account, and only when its key matches the current token's
        // fingerprint.
        client.AuthenticationResult += (key, accepted) => { if (!accepted) tokens.ExpireActive(key); };

        // A 401 whose credential check then passes is sent again once, for a read.
        api.RefuseNext = 1;
        Assert.NotNull(await client.ResolveWordAsync("apple"));
        Assert.True(tokens.HasToken);
        // So is a read answered 200 with success false and an unauthorized code.
        var refusing = new RefusedInBody(api) { RefuseNext = 1 };
        Assert.NotNull(await new MaiMemoClient(tokens, refusing, TimeSpan.Zero).ResolveWordAsync("apple"));

        // From here the stored token is refused every time, so the handler clears it. The account
        // stays current but is no longer usable, which makes it ExpiredAccount.
        api.Token = "another-token-0123456789abcdef";
        var refused = await Assert.ThrowsAsync<MaiMemoException>(() => client.ResolveWordAsync("apple"));
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        Assert.False(tokens.HasToken);
        Assert.NotNull(tokens.ExpiredAccount);
    }

    /// <summary>
    /// Wraps the fake and answers the next RefuseNext requests with 200 OK and a body reporting
    /// success false with UNAUTHORIZED; later requests pass through to the fake.
    /// </summary>
    private sealed class RefusedInBody(HttpMessageHandler inner) : DelegatingHandler(inner)
    {
        internal int RefuseNext { get; set; }

        protected override Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request, CancellationToken cancellationToken)
            => RefuseNext-- > 0
                ? Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new StringContent("{\"success\":false,\"errors\":\"UNAUTHORIZED\"}")
                })
                : base.SendAsync(request, cancellationToken);
    }

    [Fact]
    public async Task ARateLimitIsReportedAs429()
    {
        var (client, api, _) = Connect();
        // The rate-limited fake is expected to surface as MaiMemoException with status 429.
        api.RateLimited = true;
        var error = await Assert.ThrowsAsync<MaiMemoException>(() => client.ListNotepadsAsync());
        Assert.Equal(HttpStatusCode.TooManyRequests, error.StatusCode);
    }
}
