/*
 * Tests saving and loading preferences as JSON in a TempFolder, fallback to defaults for unknown
 * or malformed values, the lookup history, and the merging of words into notepad text. Load does
 * not throw on a missing or malformed file and returns defaults. Save writes back to the path Load
 * was given.
 */
using MemoLex.Core;

namespace MemoLex.Tests.Core;

public class PreferencesTests
{
    [Fact]
    public void SavedPreferencesAreReadBack()
    {
        using var temp = new TempFolder();
        var path = temp.File("preferences.json");
        var preferences = Preferences.Load(path);
        preferences.RecallModeEnabled = true;
        preferences.HoverDelayMs = 900;
        preferences.RecordLookup("apple");
        preferences.Save();

        var read = Preferences.Load(path);
        Assert.True(read.RecallModeEnabled);
        Assert.Equal(900, read.HoverDelayMs);
        Assert.Equal(["apple"], read.History);
        // Save goes through a ".tmp" file beside the target, and no ".tmp" file may be left
        // behind.
        Assert.False(File.Exists(path + ".tmp"));
    }

    [Fact]
    public void UnknownValuesFallBackToDefaults()
    {
        using var temp = new TempFolder();
        var path = temp.File("preferences.json");
        // An unknown sort and theme, a whitespace-only exam name and an empty shortcut map are all
        // replaced by defaults. The map is refilled with one entry per definition. Properties
        // missing from the file keep their defaults.
        File.WriteAllText(path, """{"StubbornSort":"sideways","ThemeMode":"neon","ExamName":"  ","Shortcuts":{}}""");
        var read = Preferences.Load(path);
        Assert.Equal("review", read.StubbornSort);
        Assert.Equal("light", read.ThemeMode);
        Assert.Equal("考试", read.ExamName);
        Assert.Equal(ShortcutDefinitions.All.Count, read.Shortcuts.Count);
        Assert.False(read.RecallModeEnabled);
        Assert.True(read.StubbornReadAloud);
    }

    [Fact]
    public void MalformedFileGivesDefaultsAndIsOverwrittenOnSave()
    {
        using var temp = new TempFolder();
        var path = temp.File("preferences.json");
        // A malformed file gives defaults without throwing, and Save overwrites it with JSON that
        // loads again.
        File.WriteAllText(path, "{ not json");
        var read = Preferences.Load(path);
        Assert.Equal("light", read.ThemeMode);
        read.Save();
        Assert.Equal("light", Preferences.Load(path).ThemeMode);
    }

    [Fact]
    public void RepeatedLookupMovesToFrontAndCountsOnce()
    {
        using var temp = new TempFolder();
        var preferences = Preferences.Load(temp.File("p.json"));
        preferences.RecordLookup("apple");
        preferences.RecordLookup("taste");
        // Lookups are deduplicated case-insensitively. "APPLE" replaces "apple" at the front with
        // the latest spelling, and its lookup count goes to 2.
        preferences.RecordLookup("APPLE");
        Assert.Equal(["APPLE", "taste"], preferences.History);
        Assert.Equal(2, preferences.SearchHistory[0].LookupCount);
        // A whitespace-only lookup is ignored and leaves the history unchanged.
        preferences.RecordLookup("   ");
        Assert.Equal(2, preferences.History.Count);
    }

    [Fact]
    public void WordsAddedToANotepadSkipThoseAlreadyThere()
    {
        // Batch-adding extracted words or mistakes merges them into the notepad's content.
        Assert.Equal("# 第一章\r\napple\r\nbanana\r\ncherry",
            NotepadContent.AddWords("# 第一章\r\napple", ["Apple", "banana", "BANANA", "cherry"]));
        // As the first assertion shows, words are compared case-insensitively against existing
        // lines and against earlier words in the same batch, and new words are appended in order
        // with CRLF. Here the only word already exists, so the text comes back unchanged with no
        // trailing separator.
        Assert.Equal("apple", NotepadContent.AddWords("apple", ["APPLE"]));
    }
}
