/*
 * Tests MistakeBookStore, a weighted list of wrong answers kept per word and category. It also
 * tests SpellingMistakeAnalyzer and SpellingMistakeStore, which track recognisable spelling slips
 * until they are drilled away. Stores are reopened on the same path to prove persistence. The last
 * tests check that a damaged ledger is set aside and a locked one is not written over.
 */
using MemoLex.Core;

namespace MemoLex.Tests.Core;

public class MistakeTests
{
    [Fact]
    public void WrongAnswersRaiseTheWeightAndRightAnswersWorkItOff()
    {
        using var temp = new TempFolder();
        var path = temp.File("mistake-book.json");
        var book = new MistakeBookStore(path);
        book.RecordWrong("taste", "拼写错误", "tast");
        // This entry matches despite padding and case. Each wrong answer adds 3 to the weight, and
        // the last typed input is kept.
        book.RecordWrong(" Taste ", "拼写错误", "taist");
        Assert.True(book.HasUnread);

        var reread = new MistakeBookStore(path);
        var item = reread.Get("TASTE")!;
        Assert.Equal((6, 2, "taist"), (item.Weight, item.WrongCount, item.LastWrongInput));
        // Each right answer takes 1 off, so the sixth brings 6 to 0 and removes the entry. A
        // further right answer finds nothing.
        for (var i = 0; i < 5; i++) Assert.False(reread.RecordRight("taste").Removed);
        Assert.Equal(new MistakeRightResult(true, 0, true), reread.RecordRight("taste"));
        Assert.Equal(0, reread.Count);
        Assert.Equal(new MistakeRightResult(false, 0, false), reread.RecordRight("taste"));
    }

    [Fact]
    public void SpellingAndSentenceMistakesAreKeptApart()
    {
        using var temp = new TempFolder();
        var book = new MistakeBookStore(temp.File("m.json"));
        book.RecordWrong("bitter", "例句填空", contextSentence: "The coffee was bitter.");
        book.RecordWrong("bitter");
        // The first reason files under CategorySentence and the default reason under the
        // uncategorised lookup, giving two entries. This third reason records nothing and returns
        // null.
        Assert.Null(book.RecordWrong("bitter", "听力"));
        Assert.Equal(2, book.Count);
        Assert.Equal("例句填空", book.Get("bitter", MistakeBookStore.CategorySentence)!.LastReason);
        Assert.Equal("拼写错误", book.Get("bitter")!.LastReason);
        book.RecordRight("bitter", "sentence");
        // One right answer in the sentence category lowers that entry's weight from 3 to 2.
        Assert.Equal(2, book.Get("bitter", "sentence")!.Weight);
        Assert.Throws<ArgumentException>(() => book.RecordWrong("  "));
    }

    [Fact]
    public void ViewingClearsTheBadgeUntilTheNextMistake()
    {
        using var temp = new TempFolder();
        var book = new MistakeBookStore(temp.File("m.json"));
        book.RecordWrong("apple");
        book.MarkViewed();
        Assert.False(book.HasUnread);
        book.RecordWrong("apple");
        Assert.True(book.HasUnread);
        Assert.Equal(1, book.Clear());
        Assert.False(book.HasUnread);
        // Clear returns how many entries it removed, and the file is left empty.
        Assert.Equal(0L, book.FileSizeBytes);
    }

    [Fact]
    public void SentenceDeckUsesSavedSentenceOrTheMistakesOwnSnapshot()
    {
        var saved = new ContextSentenceItem("s1", "taste", "A matter of taste.");
        var mistakes = new[]
        {
            new MistakeBookItem("taste", 3, 1, 0, ContextItemId: "s1"),
            new MistakeBookItem("bitter", 3, 1, 0, ContextSentence: " It tasted bitter. ", ContextTranslation: "尝起来很苦。"),
            new MistakeBookItem("insight", 3, 1, 0),
            new MistakeBookItem("TASTE", 3, 1, 0, ContextSentence: "a matter of taste."),
        };
        // The first mistake links to the saved sentence and reuses that very object. bitter falls
        // back to its own trimmed snapshot under a mistake: id. insight has no sentence and is
        // skipped. The last repeats the saved sentence up to case and is left out.
        var deck = MistakeBookStore.BuildSentenceDeck(mistakes, [saved]);
        Assert.Equal(2, deck.Count);
        Assert.Same(saved, deck[0]);
        Assert.Equal(("mistake:bitter", "It tasted bitter.", "例句错题"), (deck[1].Id, deck[1].Sentence, deck[1].Source));
    }

    [Theory]
    [InlineData("receive", "recieve", "Transposition")]
    [InlineData("apple", "banana", null)]
    [InlineData("insight", "ins", null)]
    [InlineData("bitter", "bitter", null)]
    public void OnlyBelievableSlipsAreAnalysed(string word, string typed, string? kind) =>
        Assert.Equal(kind, SpellingMistakeAnalyzer.Analyze(word, typed)?.Kind);

    [Fact]
    public void SpellingDrillStaysUntilTwoCleanSuccesses()
    {
        using var temp = new TempFolder();
        var path = temp.File("spelling-mistakes.json");
        var store = new SpellingMistakeStore(path);
        // An unrelated answer is not a recognisable slip, so nothing is recorded and null comes
        // back.
        Assert.Null(store.RecordMistake("apple", "banana"));
        store.RecordMistake("receive", "recieve");
        store.RecordMistake("receive", "recieve");
        var drill = new SpellingMistakeStore(path).GetActiveDrill("RECEIVE")!;
        // The drill pits the correct ei against the mistyped ie.
        Assert.Equal((2, "ei", "ie"), (drill.MistakeCount, drill.CorrectOption, drill.WrongOption));

        store.RecordCleanSuccess("receive");
        Assert.Equal(1, store.ActiveCount);
        store.RecordCleanSuccess("receive");
        // The word leaves the active set only on the second clean success.
        Assert.Equal(0, store.ActiveCount);
        Assert.Null(new SpellingMistakeStore(path).GetActiveDrill("receive"));
    }

    [Fact]
    public void ClearingSpellingMistakesDeletesTheLedger()
    {
        using var temp = new TempFolder();
        var path = temp.File("spelling-mistakes.json");
        var store = new SpellingMistakeStore(path);
        store.RecordMistake("receive", "recieve");
        Assert.True(store.FileSizeBytes > 0);
        store.Clear();
        Assert.Equal(0, store.ActiveCount);
        Assert.False(File.Exists(path));
        Assert.Equal(0, new SpellingMistakeStore(path).ActiveCount);
    }

    [Fact]
    public void DamagedLedgerStartsClean()
    {
        using var temp = new TempFolder();
        var path = temp.File("spelling-mistakes.json");
        // This text cannot be parsed. The store starts empty and saves normally, and the old text
        // is kept unchanged in a .bad file.
        File.WriteAllText(path, "[{broken");
        var store = new SpellingMistakeStore(path);
        Assert.Equal(0, store.ActiveCount);
        Assert.NotNull(store.RecordMistake("receive", "recieve"));
        Assert.Single(new SpellingMistakeStore(path).ListActive());
        Assert.Equal("[{broken", File.ReadAllText(Assert.Single(Directory.GetFiles(temp.Path, "*.bad"))));
    }

    [Fact]
    public void ALedgerThatCannotBeReadIsNotWrittenOver()
    {
        using var temp = new TempFolder();
        var path = temp.File("spelling-mistakes.json");
        new SpellingMistakeStore(path).RecordMistake("receive", "recieve");
        using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            new SpellingMistakeStore(path).RecordMistake("believe", "beleive");
        Assert.Equal("receive", Assert.Single(new SpellingMistakeStore(path).ListActive()).Word);
    }
}
