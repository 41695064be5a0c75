/*
 * Covers ContextSentenceStore, a JSON-file store of saved example sentences, and the
 * ContextSentenceHelper functions that cut a sentence and its translation out of longer text.
 * Tests reopen a store on the same path to prove data persists. They check duplicates, edits,
 * per-account cloud entries and cloud merges, and what happens when the file is locked or
 * malformed.
 */
using MemoLex.Core;

namespace MemoLex.Tests.Core;

public class ContextSentenceTests
{
    [Fact]
    public void SavedSentenceIsReadBackAndResavingMovesItToTheFront()
    {
        using var temp = new TempFolder();
        var path = temp.File("context-sentences.json");
        var store = new ContextSentenceStore(path);
        var first = store.Save("taste", "A  matter of\ttaste.", "口味问题。", tags: ["food", "FOOD", " "]);
        store.Save("bitter", "It was bitter.");
        // This resave matches the first entry despite the word's case and the collapsed
        // whitespace. It keeps that Id and takes the new sentence text. It also keeps the old
        // translation, because an empty one does not clear it on Save. The duplicate and blank
        // tags were dropped earlier, leaving only food.
        var again = store.Save("TASTE", "a matter of taste.", "");

        var reread = new ContextSentenceStore(path);
        Assert.Equal(2, reread.Count);
        var latest = reread.FindLatestForWord("taste")!;
        Assert.Equal((first.Id, "taste", "a matter of taste.", "口味问题。"), (latest.Id, latest.Word, latest.Sentence, latest.Translation));
        Assert.Equal(["food"], latest.Tags);
        Assert.Equal(again.Id, reread.List()[0].Id);
        // Properties are written in camel case.
        Assert.Contains("\"word\":", File.ReadAllText(path));
        Assert.Throws<ArgumentException>(() => store.Save("taste", "   "));
    }

    [Fact]
    public void EditReplacesTheTextAndAnEmptyTranslationClearsIt()
    {
        using var temp = new TempFolder();
        var store = new ContextSentenceStore(temp.File("c.json"));
        var saved = store.Save("taste", "Bitter taste.", "苦味。", matchedForm: "taste");
        // Unlike Save, SaveEdit with an empty translation clears it, and the MatchedForm given at
        // save time comes back null.
        var edited = store.SaveEdit(saved.Id, "taste", "Sweet tastes.", "");
        Assert.Equal(saved.Id, edited.Id);
        Assert.Equal(("Sweet tastes.", "", null), (edited.Sentence, edited.Translation, edited.MatchedForm));
        Assert.Equal(1, store.Count);
    }

    [Fact]
    public void AWordClickedInATranslationKeepsItsSentenceAndTheMatchingTranslation()
    {
        const string english = "Mr. Smith likes tea. She was running late.";
        var sentence = ContextSentenceHelper.ExtractSentenceForWord(english, "run", "running");
        Assert.Equal("She was running late.", sentence);
        // The hint is the Chinese sentence that corresponds to the extracted English one, here the
        // second of two.
        Assert.Equal("她快迟到了。", ContextSentenceHelper.ExtractTranslationHint(english, "史密斯先生喜欢茶。她快迟到了。", sentence));
    }

    [Fact]
    public void CloudSentencesAreSeenOnlyByTheirAccount()
    {
        using var temp = new TempFolder();
        var store = new ContextSentenceStore(temp.File("c.json"));
        store.Save("taste", "Local taste.");
        // A null id with a cloud id creates a cloud entry owned by one account. The local entry is
        // counted for every account and for null, but the cloud one only for its owner, whose list
        // shows it as cloud: plus the cloud id.
        store.SaveEdit(null, "taste", "Cloud taste.", cloudId: "p1", origin: "cloud", accountKey: "alice");
        Assert.Equal(2, store.CountForAccount("alice"));
        Assert.Equal(1, store.CountForAccount("bob"));
        Assert.Equal(1, store.CountForAccount(null));
        Assert.False(store.Contains("taste", "Cloud taste.", "bob"));
        Assert.Equal("cloud:p1", store.List("taste", "alice").Single(item => item.IsCloud).Id);
    }

    [Fact]
    public void MergingCloudCopiesAdoptsLocalTwinsAndKeepsUnsyncedEdits()
    {
        using var temp = new TempFolder();
        var store = new ContextSentenceStore(temp.File("c.json"));
        var local = store.Save("taste", "A matter of taste.", "口味问题。");
        store.SaveEdit(null, "taste", "Old cloud line.", cloudId: "gone", origin: "cloud", accountKey: "alice");
        var edited = store.SaveEdit(null, "taste", "Edited offline.", cloudId: "kept", origin: "local", accountKey: "alice");
        Assert.True(edited.HasUnsyncedCloudEdit);

        // The first cloud copy matches the local sentence ignoring case and spacing, so the local
        // entry is adopted with its Id and translation kept. The entry with an unsynced edit keeps
        // its offline text. The entry missing from the cloud list is removed, and the repeated
        // cloud id yields a single entry.
        var merged = store.MergeCloud("taste",
            [new("p9", "a  matter of taste.", ""), new("kept", "Cloud text.", "云端。"), new("p9", "duplicate")], "alice");

        var adopted = merged.Single(item => item.CloudId == "p9");
        Assert.Equal((local.Id, "cloud", "口味问题。"), (adopted.Id, adopted.Origin, adopted.Translation));
        Assert.Equal("Edited offline.", merged.Single(item => item.CloudId == "kept").Sentence);
        Assert.DoesNotContain(merged, item => item.CloudId == "gone");
        Assert.Equal(2, store.Count);
        Assert.Empty(store.List("taste", "bob"));
    }

    [Fact]
    public void AFileThatCannotBeReadIsNotWrittenOver()
    {
        using var temp = new TempFolder();
        var path = temp.File("c.json");
        new ContextSentenceStore(path).Save("taste", "A matter of taste.");
        var saved = File.ReadAllText(path);
        // While the file is held open without sharing, a second store cannot read it, and its save
        // leaves the file untouched.
        using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            new ContextSentenceStore(path).Save("bitter", "It was bitter.");
        Assert.Equal(saved, File.ReadAllText(path));

        // A trailing number makes the array unreadable as entries, so the store starts empty and
        // copies the old text to a .bad file.
        var malformed = "[" + saved[1..^1] + ",5]";
        File.WriteAllText(path, malformed);
        var store = new ContextSentenceStore(path);
        store.Save("bitter", "It was bitter.");
        Assert.Equal(1, store.Count);
        Assert.Equal(malformed, File.ReadAllText(Assert.Single(Directory.GetFiles(temp.Path, "*.bad"))));
    }
}
