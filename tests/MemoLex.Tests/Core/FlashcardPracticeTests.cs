/*
 * Drives FlashcardPractice, which works through a word list in groups of ten and moves each card
 * forward or back by the answer given. Progress can be saved and restored through snapshots. The
 * restore tests check that a snapshot is matched against the current list despite case changes,
 * removed words and new arrivals.
 */
using MemoLex.Core;

namespace MemoLex.Tests.Core;

public class FlashcardPracticeTests
{
    private static readonly string[] Words = Enumerable.Range(1, 25).Select(i => "word" + i).ToArray();

    [Fact]
    public void GroupsOfTenAreWorkedThroughUntilEveryCardIsKnown()
    {
        // The padded duplicate of word1 and the empty string are dropped, leaving 25 words in
        // groups of 10, 10 and 5. The next group cannot start until the current one is finished.
        var practice = new FlashcardPractice(Words.Append(" WORD1 ").Append(""));
        Assert.Equal(25, practice.TotalWordCount);
        Assert.Equal(3, practice.GroupCount);
        Assert.False(practice.StartNextGroup());
        while (practice.Current is not null) practice.Answer(FlashcardAnswer.Known);
        Assert.Equal(10, practice.MasteredCount);
        Assert.True(practice.StartNextGroup());
        Assert.Equal("word11", practice.Current);
        Assert.Equal(2, practice.GroupNumber);
    }

    [Fact]
    public void VagueCardsComeBackSoonAndForgottenOnesLast()
    {
        var practice = new FlashcardPractice(Words.Take(5));
        practice.Answer(FlashcardAnswer.Vague);
        Assert.Equal("word2", practice.Current);
        // Vague put word1 back at the fourth place: behind word2, word3 and word4.
        for (var i = 0; i < 3; i++) practice.Answer(FlashcardAnswer.Known);
        Assert.Equal("word1", practice.Current);
        practice.Answer(FlashcardAnswer.Forgotten);
        // Forgotten sends the card to the end of the queue; only the three Known cards count as
        // mastered.
        Assert.Equal(["word5", "word1"], practice.ExportSnapshot().Queue);
        Assert.Equal(3, practice.MasteredCount);
    }

    [Fact]
    public void SnapshotRestoresTheQueueAgainstTheCurrentList()
    {
        var first = new FlashcardPractice(Words.Take(12));
        first.Answer(FlashcardAnswer.Known);
        first.Answer(FlashcardAnswer.Forgotten);
        var snapshot = first.ExportSnapshot();

        // word3 was removed from the list and NEW arrived since the snapshot.
        var current = Words.Take(12).Where(w => w != "word3").Select(w => w.ToUpperInvariant()).Append("new");
        // The queue was word3 to word10, then word2. With word3 gone, it resumes at WORD4 in the
        // current list's casing, with 8 cards left: word4 to word10 plus word2. The new word is
        // added after the existing ones.
        var restored = new FlashcardPractice(current, snapshot);
        Assert.True(restored.HasProgress);
        Assert.Equal("WORD4", restored.Current);
        Assert.Equal(8, restored.Remaining);
        Assert.Equal(1, restored.MasteredCount);
        Assert.Equal(["WORD11", "WORD12", "new"], restored.ExportSnapshot().Words[^3..]);
    }

    [Fact]
    public void SnapshotSharingNoWordIsIgnored()
    {
        var snapshot = new FlashcardPractice(["alpha", "beta"]).ExportSnapshot();
        var practice = new FlashcardPractice(Words.Take(3), snapshot);
        Assert.False(practice.HasProgress);
        Assert.Equal("word1", practice.Current);
    }
}
