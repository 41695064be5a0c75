/*
 * Runs against the real data files placed next to the test assembly, loaded once through a shared
 * fixture. Tests cover lookup and suggestions, related words and phrases, and Chinese-to-English
 * reverse search with its refusal of a mismatched or premature index. They also cover vocabulary
 * extraction and word contrast. The fixture's setup order matters, because the Chinese index is
 * accepted only once the dictionary has loaded.
 */
using MemoLex.Core;

namespace MemoLex.Tests.Core;

/// <summary>The shipped data in the test output's data/ folder, loaded once in the app's order.</summary>
public sealed class ShippedData : IAsyncLifetime
{
    /// <summary>
    /// Folder of the shipped data files; tests that build their own instances read from it or copy
    /// it.
    /// </summary>
    public static string Directory => Path.Combine(ApplicationPaths.RuntimeDirectory, "data");
    public LocalDictionary Dictionary { get; } = new();
    public RelatedWords Related { get; private set; } = null!;
    public ChineseReverseSearch Chinese { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        // As in the app, RelatedWords is made before the dictionary has loaded.
        Related = new RelatedWords(Dictionary);
        await Dictionary.LoadAsync();
        await Related.LoadAsync();
        // Built only after the dictionary has loaded. The second half of
        // ChineseIndexOfAnotherDictionaryBuildIsNotUsed shows that an unloaded dictionary leaves
        // the search unavailable.
        Chinese = new ChineseReverseSearch(Dictionary);
        await Chinese.LoadAsync();
        Related.AttachChineseSearch(Chinese);
    }

    /// <summary>
    /// Disposes in the reverse order of creation.
    /// </summary>
    public Task DisposeAsync()
    {
        Chinese.Dispose();
        Related.Dispose();
        Dictionary.Dispose();
        return Task.CompletedTask;
    }
}

public class DictionaryTests(ShippedData data) : IClassFixture<ShippedData>
{
    [Fact]
    public void LookupIgnoresCaseAndMissesUnknownWords()
    {
        // Input is trimmed and matched without regard to case, and the entry's word comes back
        // lowercase.
        var apple = data.Dictionary.Lookup(" APPLE ")!;
        Assert.Equal("apple", apple.word);
        Assert.Contains("苹果", apple.translation);
        Assert.Null(data.Dictionary.Lookup("zzzzzzmemo_nonexistent"));
    }

    [Fact]
    public void PrefixSuggestionsAndDidYouMeanCorrections()
    {
        Assert.Contains("serendipity", data.Dictionary.Suggest("SEREND"));
        Assert.Empty(data.Dictionary.Suggest("  "));
        Assert.Equal("serendipity", data.Dictionary.SuggestSpellingCorrections("serendipty").First());
        // Chinese input and a two-letter word both yield no corrections.
        Assert.Empty(data.Dictionary.SuggestSpellingCorrections("快乐快乐"));
        Assert.Empty(data.Dictionary.SuggestSpellingCorrections("ap"));
    }

    [Fact]
    public async Task RelatedWordsGiveSynonymsLookAlikesDerivativesAndPhrases()
    {
        Assert.True(data.Related.Available);
        var talkative = await data.Related.LookupAsync("talkative");
        Assert.Contains(talkative.Synonyms, item => item.Word == "loquacious");
        var take = await data.Related.LookupAsync("take");
        var takeOff = Assert.Single(take.Phrases, item => item.Word == "take off");
        Assert.Contains("起飞", takeOff.Meaning);
        // Every phrase listed for take contains take as a whole space-separated word.
        Assert.All(take.Phrases, item => Assert.Contains("take", item.Word.Split(' ')));
        var adopt = await data.Related.LookupAsync("adopt");
        Assert.Contains(adopt.Similar, item => item.Word == "adapt");
        var insight = await data.Related.LookupAsync("insight");
        Assert.Contains(insight.Derivatives, item => item.Word == "insightful");
    }

    [Fact]
    public async Task RelatedMeaningsSplitIntoPartOfSpeechAndDefinition()
    {
        var talkative = await data.Related.LookupAsync("talkative");
        var loquacious = talkative.Synonyms.First(item => item.Word == "loquacious");
        var (pos, definition) = loquacious.Senses.First();
        // Each sense pairs a part-of-speech tag, here a., with a non-blank definition.
        Assert.Equal("a.", pos);
        Assert.False(string.IsNullOrWhiteSpace(definition));
    }

    [Fact]
    public async Task PhraseIndexIsBuiltOnlyOnceTheDictionaryHasLoaded()
    {
        using var dictionary = new LocalDictionary(ShippedData.Directory);
        using var related = new RelatedWords(dictionary, ShippedData.Directory);
        // Before the dictionary loads, phrase lookup returns nothing rather than failing.
        // Afterwards it matches case-insensitively, and a phrase itself has no phrases.
        Assert.Empty(related.LookupPhrases("take"));
        await dictionary.LoadAsync();
        Assert.Contains(related.LookupPhrases("TAKE"), item => item.Word == "take off");
        Assert.Empty(related.LookupPhrases("take off"));
    }

    [Fact]
    public async Task ChineseQueryFindsEnglishWordsWithTheirOwnMeanings()
    {
        Assert.True(data.Chinese.Available);
        var page = await data.Chinese.SearchAsync("快乐");
        Assert.Equal("快乐", page.Query);
        Assert.Contains(page.Items, item => item.Word == "happy");
        Assert.Contains(page.Items, item => item.Word == "cheerful");
        // Each result's meaning is the dictionary's own translation of that English word, and
        // Total may exceed the items on the page.
        Assert.All(page.Items, item => Assert.Equal(data.Dictionary.Lookup(item.Word)!.translation, item.Meaning));
        Assert.True(page.Total >= page.Items.Length);
        Assert.Empty((await data.Chinese.SearchAsync("的")).Items);
        // The single character 的 gives no items, and a query without Chinese is rejected with
        // ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => data.Chinese.SearchAsync("happy"));
    }

    [Fact]
    public async Task ChineseIndexOfAnotherDictionaryBuildIsNotUsed()
    {
        using var temp = new TempFolder();
        foreach (var file in Directory.GetFiles(ShippedData.Directory))
            File.Copy(file, temp.File(Path.GetFileName(file)));
        // Replaces the copied metadata file's dictionary hash; the search then reports itself
        // unavailable.
        File.WriteAllText(temp.File("chinese.meta.json"), "{\"dictionary_index_sha256\":\"00\"}");
        using var dictionary = new LocalDictionary(temp.Path);
        await dictionary.LoadAsync();
        using var chinese = new ChineseReverseSearch(dictionary, temp.Path);
        await chinese.LoadAsync();
        Assert.False(chinese.Available);

        // Nor is it used when the dictionary has not loaded first: the row count differs.
        using var unloaded = new ChineseReverseSearch(new LocalDictionary(ShippedData.Directory));
        await unloaded.LoadAsync();
        Assert.False(unloaded.Available);
        // Querying an unavailable search throws IOException.
        await Assert.ThrowsAsync<IOException>(() => unloaded.SearchAsync("快乐"));
    }

    [Fact]
    public void VocabularyExtractionPicksDictionaryWordsAndSkipsCommonOnes()
    {
        var items = VocabularyExtractor.Extract(
            "Serendipity gave her insight: the apples would taste bitter. Serendipity again.", data.Dictionary);
        var words = items.Select(item => item.Word).ToArray();
        Assert.Contains("serendipity", words);
        Assert.Contains("insight", words);
        // Repeated words appear once, would is skipped, every item carries a meaning, and limit
        // caps the count.
        Assert.Equal(words.Length, words.Distinct(StringComparer.OrdinalIgnoreCase).Count());
        Assert.DoesNotContain("would", words);
        Assert.All(items, item => Assert.False(string.IsNullOrWhiteSpace(item.Meaning)));
        Assert.Single(VocabularyExtractor.Extract("serendipity insight", data.Dictionary, limit: 1));
    }

    [Fact]
    public async Task WordContrastComparesTheWordWithItsSynonyms()
    {
        var report = await WordContrast.BuildAsync("talkative", null, data.Dictionary, data.Related);
        Assert.Equal("synonym", report!.Mode);
        Assert.Contains(report.Items, item => item.Word == "loquacious");
        // A null mode falls back to synonym comparison, and a blank word gives no report.
        Assert.Null(await WordContrast.BuildAsync("  ", "similar", data.Dictionary, data.Related));
    }
}
