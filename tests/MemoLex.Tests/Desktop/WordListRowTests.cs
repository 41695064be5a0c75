/*
 * Tests a word-list row whose meaning can be concealed, revealed per row with ToggleMeaning or for
 * the whole list with SetConceal, and which raises PropertyChanged when what it shows changes. A
 * row with an empty meaning and an online client fetches the meaning later, using the fake handler
 * from the dictionary client tests.
 */
using System.Net;
using MemoLex.Desktop;
using MemoLex.Services;

namespace MemoLex.Tests.Desktop;

public class WordListRowTests
{
    [Fact]
    public void AConcealedMeaningIsShownAndHiddenByClicksAndByTheListSwitch()
    {
        // The shown meaning is trimmed. While the meaning is concealed, the tooltip must not
        // contain it.
        var row = new WordListRow("abandon", " v. 放弃 ", null, false, concealed: true);
        var changed = new List<string?>();
        row.PropertyChanged += (_, args) => changed.Add(args.PropertyName);

        Assert.Equal(WordListRow.ConcealedText, row.DisplayMeaning);
        Assert.DoesNotContain("放弃", row.MeaningTooltip);
        Assert.True(row.CanToggleMeaning);

        row.ToggleMeaning();
        Assert.False(row.IsConcealed);
        Assert.Equal("v. 放弃", row.DisplayMeaning);
        Assert.Contains(nameof(WordListRow.DisplayMeaning), changed);

        row.SetConceal(true);
        Assert.Equal(WordListRow.ConcealedText, row.DisplayMeaning);
        changed.Clear();
        // Setting the concealed state it already has raises no events.
        row.SetConceal(true);
        Assert.Empty(changed);
        row.ToggleMeaning();
        row.ToggleMeaning();
        Assert.True(row.IsConcealed);
    }

    [Fact]
    public void ARowWithNothingToRevealCannotBeToggled()
    {
        // With an empty meaning and no client there is nothing to reveal. The row shows
        // MissingText even though it is concealed, and toggling does nothing.
        var row = new WordListRow("xyzzy", "", null, false, concealed: true);

        Assert.False(row.CanToggleMeaning);
        Assert.Equal(WordListRow.MissingText, row.DisplayMeaning);
        row.ToggleMeaning();
        Assert.True(row.IsConcealed);
    }

    [Fact]
    public async Task AMissingMeaningIsFetchedOnlineWhenTheRowIsFirstShown()
    {
        var web = new OnlineDictionaryClientTests.Web(HttpStatusCode.NotFound, "{}", OnlineDictionaryClientTests.Chinese);
        using var online = new OnlineDictionaryClient(new TranslationClient(web), web);
        var row = new WordListRow("serendipity", "", online, false, concealed: true);
        var fetched = new TaskCompletionSource();
        row.PropertyChanged += (_, args) => { if (args.PropertyName == nameof(WordListRow.Meaning)) fetched.TrySetResult(); };

        // Concealed, the row fetches nothing yet; revealing it starts the fetch.
        Assert.Equal(WordListRow.ConcealedText, row.DisplayMeaning);
        Assert.Empty(web.Requests);
        row.ToggleMeaning();
        _ = row.DisplayMeaning;
        // The meaning arrives asynchronously, so the test waits for PropertyChanged on Meaning,
        // with a ten-second limit.
        await fetched.Task.WaitAsync(TimeSpan.FromSeconds(10));

        // Because Wiktionary answers 404, the meaning is the translation of the word itself. Once
        // there is a meaning, the row can be toggled.
        Assert.Equal("机缘巧合", row.Meaning);
        Assert.Equal("机缘巧合", row.DisplayMeaning);
        Assert.True(row.CanToggleMeaning);
    }
}
