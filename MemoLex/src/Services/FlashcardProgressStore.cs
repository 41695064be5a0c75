using System.IO;
using System.Text.Json;
using MemoLex.Core;

namespace MemoLex.Services;

/// <summary>
/// Saved flashcard progress (the snapshot StubbornFlashcards exports after every answer), one
/// JSON file per key in the profile directory: an account id for the stubborn words, or
/// "notepad:&lt;id&gt;" for a cloud notepad.
/// </summary>
internal static class FlashcardProgressStore
{
    private const string Prefix = "flashcards-";
    private const long MaxFileBytes = 16 * 1024 * 1024;

    /// <summary>
    /// Null when nothing is saved, or the file is empty, over 16 MB, unreadable or lacks its word
    /// list or queue.
    /// </summary>
    internal static FlashcardProgressSnapshot? Load(string profile, string accountId)
    {
        var snapshot = Read<FlashcardProgressSnapshot>(StubbornWordCache.PathFor(profile, Prefix, accountId));
        return snapshot is { Words: not null, Queue: not null } ? snapshot : null;
    }

    internal static void Save(string profile, string accountId, FlashcardProgressSnapshot snapshot)
        => StubbornWordCache.Write(profile, StubbornWordCache.PathFor(profile, Prefix, accountId), snapshot);

    internal static void Remove(string profile, string accountId) => StubbornWordCache.DeleteFile(StubbornWordCache.PathFor(profile, Prefix, accountId));

    /// <summary>
    /// Counts every saved self-test progress in the profile, the sentence quizzes'
    /// (ContextQuizProgressStore) included, and their total size in bytes.
    /// </summary>
    internal static (int Count, long Bytes) MeasureAll(string profile) => StubbornWordCache.Measure(ProgressFiles(profile));

    internal static void RemoveAll(string profile)
    {
        foreach (var file in ProgressFiles(profile)) StubbornWordCache.DeleteFile(file);
    }

    /// <summary>
    /// Only names PathFor makes are matched: one of the two prefixes, 64 hex characters, ".json".
    /// </summary>
    private static string[] ProgressFiles(string profile)
        => StubbornWordCache.ProfileFiles(profile, Prefix, ContextQuizProgressStore.Prefix);

    internal static T? Read<T>(string path) where T : class
    {
        try
        {
            using var stream = File.OpenRead(path);
            if (stream.Length is < 1 or > MaxFileBytes) return null;
            return JsonSerializer.Deserialize<T>(stream);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            return null;
        }
    }
}
