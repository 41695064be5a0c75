/*
 * Tests a capped back/forward history in which the equality callback, here a case-insensitive word
 * match, decides whether a navigation updates the current entry or adds a new one. Each test makes
 * Navigate calls and then walks GoBack and GoForward.
 */
using MemoLex.Core;

namespace MemoLex.Tests.Core;

public class NavigationJournalTests
{
    private sealed record View(string Word, int Scroll = 0);

    /// <summary>
    /// Capacity defaults to 120. Only the overflow test passes a smaller one.
    /// </summary>
    private static NavigationJournal<View> Journal(int capacity = 120) =>
        new((a, b) => a.Word.Equals(b.Word, StringComparison.OrdinalIgnoreCase), capacity);

    [Fact]
    public void BackAndForwardRetraceTheJumps()
    {
        var journal = Journal();
        journal.Navigate(new("apple"));
        journal.Navigate(new("taste"));
        journal.Navigate(new("bitter"));
        Assert.Equal("taste", journal.GoBack()!.Word);
        Assert.Equal("apple", journal.GoBack()!.Word);
        // At the oldest entry, GoBack returns null rather than throwing.
        Assert.Null(journal.GoBack());
        Assert.Equal("taste", journal.GoForward()!.Word);
    }

    [Fact]
    public void NewJumpAfterGoingBackDropsTheForwardHistory()
    {
        var journal = Journal();
        journal.Navigate(new("apple"));
        journal.Navigate(new("taste"));
        journal.GoBack();
        // Navigating after GoBack discards taste from the forward history.
        journal.Navigate(new("insight"));
        Assert.False(journal.CanGoForward);
        Assert.Equal(["apple", "insight"], new[] { journal.BackDestination!.Word, journal.Current!.Word });
    }

    [Fact]
    public void SameLocationReplacesTheEntryInPlace()
    {
        var journal = Journal();
        journal.Navigate(new("apple"));
        // "APPLE" equals "apple" under the comparer, so the entry is replaced in place: the count
        // stays 1 and the scroll becomes 40.
        journal.Navigate(new("APPLE", 40));
        Assert.Equal(1, journal.Count);
        Assert.Equal(40, journal.Current!.Scroll);
    }

    [Fact]
    public void OldestEntryIsDroppedPastCapacity()
    {
        var journal = Journal(capacity: 2);
        journal.Navigate(new("a1"));
        journal.Navigate(new("a2"));
        // With capacity 2, adding a3 pushes out a1, leaving a2 as the only step back.
        journal.Navigate(new("a3"));
        Assert.Equal(2, journal.Count);
        Assert.Equal("a2", journal.GoBack()!.Word);
        Assert.False(journal.CanGoBack);
    }
}
