/*
 * Exercises a store that combines a bundled notes file with a per-user notes file, plus the parser
 * for formula-style notes and the root/affix guide built on the store. Most tests go through
 * LoadAsync, which may write a bundle into a TempFolder and then loads a store whose user file
 * sits beside it. A store has to be loaded before any save is accepted. Tests read notes back by
 * word, in either case, reload from disk to check what persisted, and open the user file directly
 * to check type-name rewrites, migration of generated notes, and that an unreadable file is left
 * as it was. The tests that build the store with only a user path depend on the constructor's
 * default bundle.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MemoLex.Core;

namespace MemoLex.Tests.Core;

public class MnemonicTests
{
    /// <summary>
    /// Writes the same word-to-notes map shape that the store reads, for both the bundle file and
    /// the user file.
    /// </summary>
    private static void WriteNotes(string path, Dictionary<string, StoredMnemonic[]> notes) =>
        File.WriteAllText(path, JsonSerializer.Serialize(notes));

    /// <summary>
    /// When bundled is null, nothing new is written, but a mnemonics.json left by an earlier call
    /// in the same folder is still read. The reload test depends on this.
    /// </summary>
    private static async Task<MnemonicStore> LoadAsync(TempFolder temp, Dictionary<string, StoredMnemonic[]>? bundled = null)
    {
        var bundledPath = temp.File("mnemonics.json");
        if (bundled is not null) WriteNotes(bundledPath, bundled);
        var store = new MnemonicStore(temp.File("mnemonics.user.json"), bundledPath);
        await store.LoadAsync();
        return store;
    }

    /// <summary>
    /// A single bundled note for apple with id b1. The migration test hashes this id and word.
    /// </summary>
    private static readonly Dictionary<string, StoredMnemonic[]> Bundle = new()
    {
        ["apple"] = [new("b1", "联想", "an apple a day", Origin: "builtin")],
    };

    [Fact]
    public async Task ShippedBundleGivesNotesAndRootFamilies()
    {
        using var temp = new TempFolder();
        var store = new MnemonicStore(temp.File("mnemonics.user.json"));
        await store.LoadAsync();
        // This exact count ties the test to the contents of the default bundle, so editing that
        // bundle changes the expected number.
        Assert.Equal(20, store.BundledCount);
        Assert.Equal(["联想", "固定搭配"], store.Get("TASTE").Select(note => note.NoteType));

        // The meaning callback prefixes each word, so the assertions can show that members take
        // their meanings from the callback. The word passed in, inspect, is not among the returned
        // members.
        var family = store.FindMorphemeFamily("spect", "看", "inspect", word => "释义 " + word);
        Assert.Equal(["expect", "respect"], family.Select(member => member.Word).Order());
        Assert.All(family, member => Assert.StartsWith("释义 ", member.Meaning));
        var guide = RootAffixGuide.BuildGuideItems(store, word => word, "spect");
        var spect = Assert.Single(guide, item => item.Entry.PrimaryKey == "spect");
        Assert.Equal(3, spect.FamilyCount);
        Assert.True(spect.CanPractice);
        // Reading notes and building the guide create no user file. Only a save writes it.
        Assert.False(File.Exists(temp.File("mnemonics.user.json")));
    }

    [Fact]
    public async Task UserNotesOverBundledNotesSurviveAReload()
    {
        using var temp = new TempFolder();
        var store = await LoadAsync(temp, Bundle);
        Assert.Equal(1, store.BundledCount);
        Assert.Equal("an apple a day", store.Get("APPLE").Single().Text);

        // Save replaces apple's notes, so Get returns the user note alone rather than alongside
        // bundled b1. The reload below proves it reached disk.
        store.Save("apple", [new StoredMnemonic("u1", "谐音", "阿婆")]);
        var reloaded = await LoadAsync(temp);
        Assert.Equal("阿婆", reloaded.Get("apple").Single().Text);
        // A null warning means the file Save wrote was parsed back without trouble.
        Assert.Null(reloaded.LoadWarning);
    }

    [Fact]
    public async Task AnEditReplacesTheNoteWithTheSameId()
    {
        using var temp = new TempFolder();
        var store = await LoadAsync(temp, Bundle);
        store.Save("taste", [new StoredMnemonic("n1", "联想", "first"), new StoredMnemonic("n2", "联想", "second")]);
        // The edit carries id n1, so it takes the place of the earlier n1 and is placed after n2,
        // which gives the order "second", "edited". Its old type name "词根" comes back as "词根词缀".
        store.SaveEdit("taste", new StoredMnemonic("n1", "词根", "edited"), "alice");
        var notes = store.Get("taste");
        Assert.Equal(["second", "edited"], notes.Select(note => note.Text));
        Assert.Equal("词根词缀", notes[1].NoteType);
    }

    [Fact]
    public async Task EditingOneBundledNoteKeepsTheOthers()
    {
        using var temp = new TempFolder();
        var store = new MnemonicStore(temp.File("mnemonics.user.json"));
        await store.LoadAsync();
        // Taste has two notes in the default bundle. Editing the first must keep the second, so
        // the count stays at 2 and does not shrink to the edited note alone.
        store.SaveEdit("taste", store.Get("taste", "alice")[0] with { Text = "edited", Origin = "user" }, "alice");
        Assert.Equal(2, store.Get("taste", "alice").Count);
    }

    [Fact]
    public async Task CloudNotesAreSeenOnlyByTheirAccount()
    {
        using var temp = new TempFolder();
        var store = await LoadAsync(temp, Bundle);
        // Cloud notes are stored per account. Any other account, or a null account, still sees the
        // bundled note.
        store.SaveCloud("apple", [new StoredMnemonic("c1", "联想", "alice's note", CloudId: "9")], "alice");
        store.SaveCloud("apple", [new StoredMnemonic("c2", "联想", "bob's note", CloudId: "8")], "bob");
        Assert.Equal("alice's note", store.Get("apple", "alice").Single().Text);
        Assert.Equal("bob's note", store.Get("apple", "bob").Single().Text);
        Assert.Equal("an apple a day", store.Get("apple", "carol").Single().Text);
        Assert.Equal("an apple a day", store.Get("apple", null).Single().Text);
    }

    [Fact]
    public async Task UnreadableUserFileWarnsAndBlocksEverySave()
    {
        using var temp = new TempFolder();
        // A corrupt user file still lets the bundle load, but it sets LoadWarning. Save then
        // throws IOException instead of overwriting, and the file keeps its exact content.
        File.WriteAllText(temp.File("mnemonics.user.json"), "{ broken");
        var store = await LoadAsync(temp, Bundle);
        Assert.NotNull(store.LoadWarning);
        Assert.Equal("an apple a day", store.Get("apple").Single().Text);
        Assert.Throws<IOException>(() => store.Save("apple", [new StoredMnemonic("u1", "联想", "x")]));
        Assert.Equal("{ broken", File.ReadAllText(temp.File("mnemonics.user.json")));
    }

    [Fact]
    public void SavingBeforeLoadingIsRefused()
    {
        using var temp = new TempFolder();
        var store = new MnemonicStore(temp.File("u.json"), temp.File("b.json"));
        // Calling Save before LoadAsync throws InvalidOperationException and creates no file.
        Assert.Throws<InvalidOperationException>(() => store.Save("apple", [new StoredMnemonic("u1", "联想", "x")]));
        Assert.False(File.Exists(temp.File("u.json")));
    }

    [Fact]
    public async Task OldTypeNamesInTheUserFileAreRewritten()
    {
        using var temp = new TempFolder();
        // An old type name in the user file is rewritten both in memory and on disk. The raw read
        // of the file below confirms the disk copy.
        WriteNotes(temp.File("mnemonics.user.json"), new() { ["taste"] = [new("u1", "词根", "t(触)+aste")] });
        var store = await LoadAsync(temp, Bundle);
        Assert.Equal("词根词缀", store.Get("taste").Single().NoteType);
        var onDisk = JsonSerializer.Deserialize<Dictionary<string, StoredMnemonic[]>>(File.ReadAllText(temp.File("mnemonics.user.json")))!;
        Assert.Equal("词根词缀", onDisk["taste"].Single().NoteType);
    }

    [Fact]
    public async Task KnownGeneratedNotesMigrateToTheNewBundleAndKeepPersonalOnes()
    {
        using var temp = new TempFolder();
        var store = await LoadAsync(temp, Bundle);
        // The user file is written after the first load. It pairs a note identical in id to
        // bundled b1 with a personal note u1.
        WriteNotes(temp.File("mnemonics.user.json"), new()
        {
            ["apple"] = [new("b1", "联想", "old generated"), new("u1", "谐音", "mine")],
        });
        // Hash gives uppercase hex SHA-256 of UTF-8 text. The revisions file records the bundle's
        // hash and, per word, hashes of "word\0id\0text" for notes known to be generated.
        string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
        File.WriteAllText(temp.File("mnemonics.revisions.json"), JsonSerializer.Serialize(new
        {
            Schema = 1,
            BundleSha256 = Hash(File.ReadAllText(temp.File("mnemonics.json"))),
            KnownGeneratedNotes = new Dictionary<string, string[]> { ["apple"] = [Hash("apple\0b1\0old generated")] },
        }));

        // On this load, the apple/b1/"old generated" note matches a known hash and is replaced by
        // the bundle's b1, while u1 is kept. Exactly one *.bak file is written.
        var migrated = await LoadAsync(temp);
        Assert.Equal(["an apple a day", "mine"], migrated.Get("apple").Select(note => note.Text));
        Assert.Single(Directory.GetFiles(temp.Path, "*.bak"));
    }

    [Fact]
    public void FormulaNotesSplitIntoPartsWithRolesAndLeaveTheStory()
    {
        // The parts come from the text before the first arrow, split on '+', each written as
        // form(meaning). The line after the newline becomes RemainingText.
        var analysis = MnemonicParts.Analyze("insight", "词根",
            "in(向内)+sight(看)→向内看→洞察力\n看到事物内部。");
        var breakdown = Assert.Single(analysis.Breakdowns);
        Assert.Equal(["in", "sight"], breakdown.Parts.Select(part => part.Form));
        Assert.Equal(["向内", "看"], breakdown.Parts.Select(part => part.Meaning));
        Assert.Equal("看到事物内部。", analysis.RemainingText);
        // A parenthesised letter inside a form, as in "-(a)tion", stays part of the form.
        var suffix = Assert.Single(MnemonicParts.Analyze("nation", "词根", "nat(出生)+-(a)tion(名词后缀)→nation").Breakdowns);
        Assert.Equal(["nat", "-(a)tion"], suffix.Parts.Select(part => part.Form));
        // Neither a 谐音 note nor a formula using '=' rather than an arrow produces any breakdown.
        Assert.Empty(MnemonicParts.Analyze("apple", "谐音", "a+b→c").Breakdowns);
        Assert.Empty(MnemonicParts.Analyze("apple", "词根词缀", "a+b=c").Breakdowns);
    }

    [Theory]
    [InlineData("-ness", "名词后缀")]
    [InlineData("un-", "否定前缀")]
    public void AffixRolesFollowTheirPosition(string form, string role) =>
        Assert.Equal(role, MnemonicParts.ClassifyRole(form, form == "un-" ? "不" : "性质", form == "un-" ? 0 : 1, 2));

    [Fact]
    public void RootAffixGuideFindsEntriesAndBuildsAnsweredQuizzes()
    {
        // The entry found by its exact form is also among the results of a prefix search for "un".
        var un = RootAffixGuide.FindByForm("un-")!;
        Assert.Contains(un, RootAffixGuide.Search("un"));
        // Every question must have its correct index within its options and no duplicate options.
        // A second build with the same seed must give the same prompts.
        var quiz = RootAffixGuide.BuildStarterQuiz(count: 6, seed: 3);
        Assert.Equal(6, quiz.Count);
        Assert.All(quiz, question =>
        {
            Assert.InRange(question.CorrectIndex, 0, question.Options.Count - 1);
            Assert.Equal(question.Options.Count, question.Options.Distinct().Count());
        });
        Assert.Equal(
            RootAffixGuide.BuildStarterQuiz(count: 6, seed: 3).Select(q => q.Prompt),
            quiz.Select(q => q.Prompt));
    }
}
