/*
 * Tests the flashcard and sentence-quiz progress stores in a temporary folder: saving and loading
 * by key, measuring and removing, and filtering reloaded quiz progress down to the sentences that
 * are still available.
 */
using MemoLex.Core;
using MemoLex.Services;
using MemoLex.Tests.Core;

namespace MemoLex.Tests.Services;

public class ProgressStoreTests
{
    /// <summary>
    /// Builds a question whose option A is correct and option B wrong, so reloads can check that
    /// the correct flag survives.
    /// </summary>
    private static ContextQuizQuestion Question(string id) => new(id, "w" + id, "", "______.", "w" + id + ".", "", "w" + id, "w" + id, "", "", "", "",
        [new ContextQuizOption("A", "w" + id, "w" + id, "", "", "正确答案", "", true), new ContextQuizOption("B", "x", "x", "", "", "词典词", "", false)]);

    [Fact]
    public void FlashcardProgressIsKeptPerKeyAndCountedAndClearedWithTheSentenceQuizzes()
    {
        using var temp = new TempFolder();
        var snapshot = new FlashcardProgressSnapshot(["apple", "taste"], 2, 1, 2, ["taste"]);
        FlashcardProgressStore.Save(temp.Path, "account", snapshot);
        FlashcardProgressStore.Save(temp.Path, "notepad:7", snapshot with { Queue = [] });
        ContextQuizProgressStore.Save(temp.Path, "account", new([Question("a")], 0, []));
        // An unrelated file that must be neither counted nor removed by the flashcard store.
        File.WriteAllText(temp.File("flashcards-notes.json"), "{}");

        var loaded = FlashcardProgressStore.Load(temp.Path, "account")!;
        Assert.Equal(["apple", "taste"], loaded.Words);
        Assert.Equal((2, "taste"), (loaded.Cursor, Assert.Single(loaded.Queue)));
        Assert.Empty(FlashcardProgressStore.Load(temp.Path, "notepad:7")!.Queue);
        Assert.Null(FlashcardProgressStore.Load(temp.Path, "other"));
        // The count of three covers the two flashcard keys and the quiz progress, but not the
        // notes file.
        Assert.Equal(3, FlashcardProgressStore.MeasureAll(temp.Path).Count);

        FlashcardProgressStore.Remove(temp.Path, "account");
        Assert.Null(FlashcardProgressStore.Load(temp.Path, "account"));
        FlashcardProgressStore.RemoveAll(temp.Path);
        Assert.Equal((0, 0L), FlashcardProgressStore.MeasureAll(temp.Path));
        // RemoveAll also removes the saved quiz progress.
        Assert.Null(ContextQuizProgressStore.Load(temp.Path, "account", new HashSet<string> { "a" }));
        Assert.True(File.Exists(temp.File("flashcards-notes.json")));
    }

    [Fact]
    public void SentenceQuizProgressKeepsOnlyListedSentencesAndMovesTheIndexBack()
    {
        using var temp = new TempFolder();
        // A null key stores progress without an account: index 2 and wrong ids a and b.
        ContextQuizProgressStore.Save(temp.Path, null, new([Question("a"), Question("b"), Question("c")], 2, ["a", "b"]));

        // The allowed set ignores case; dropping a moves the index from 2 to 1 so it still points
        // at c, and leaves b as the only wrong id.
        var loaded = ContextQuizProgressStore.Load(temp.Path, null, new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "B", "c" })!;
        Assert.Equal(["b", "c"], loaded.Questions.Select(q => q.ItemId));
        Assert.Equal((1, "b"), (loaded.CurrentIndex, Assert.Single(loaded.WrongIds)));
        Assert.True(loaded.Questions[0].Options[0].IsCorrect);
        Assert.NotNull(loaded.UpdatedAt);
        // No allowed sentence or a different key gives null.
        Assert.Null(ContextQuizProgressStore.Load(temp.Path, null, new HashSet<string> { "z" }));
        Assert.Null(ContextQuizProgressStore.Load(temp.Path, "someone", new HashSet<string> { "a" }));

        ContextQuizProgressStore.Remove(temp.Path, null);
        Assert.Null(ContextQuizProgressStore.Load(temp.Path, null, new HashSet<string> { "a" }));
    }
}
