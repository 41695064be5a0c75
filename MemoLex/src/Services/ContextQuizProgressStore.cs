using MemoLex.Core;

namespace MemoLex.Services;

/// <summary>
/// Where a sentence self-test stands: the question set, how many have been answered
/// (CurrentIndex) and the sentence ids answered wrongly so far. Answered minus wrong gives the
/// number right.
/// </summary>
internal sealed record ContextQuizProgressSnapshot(
    ContextQuizQuestion[] Questions,
    int CurrentIndex,
    string[] WrongIds,
    DateTimeOffset? UpdatedAt = null);

/// <summary>
/// Saved sentence self-test progress, one JSON file per account in the profile directory, beside
/// the flashcard progress (FlashcardProgressStore counts and clears both).
/// </summary>
internal static class ContextQuizProgressStore
{
    internal const string Prefix = "context-quiz-";

    /// <summary>
    /// The saved progress with only the questions whose sentence id is in validIds; the index is
    /// moved back by the answered questions that dropped out. Null when nothing is saved, the
    /// file cannot be read, or no question is left.
    /// </summary>
    internal static ContextQuizProgressSnapshot? Load(string profileDir, string? accountKey, ISet<string> validIds)
    {
        var saved = FlashcardProgressStore.Read<ContextQuizProgressSnapshot>(PathFor(profileDir, accountKey));
        if (saved?.Questions is not { } questions) return null;
        var answered = Math.Clamp(saved.CurrentIndex, 0, questions.Length);
        var kept = questions.Where(q => q is { ItemId: not null, Options: not null } && validIds.Contains(q.ItemId)).ToArray();
        if (kept.Length == 0) return null;
        var keptAnswered = questions.Take(answered).Count(q => q is { ItemId: not null, Options: not null } && validIds.Contains(q.ItemId));
        var wrong = (saved.WrongIds ?? []).Where(id => id is not null && validIds.Contains(id)).ToArray();
        return saved with { Questions = kept, CurrentIndex = keptAnswered, WrongIds = wrong };
    }

    internal static void Save(string profileDir, string? accountKey, ContextQuizProgressSnapshot snap)
        => StubbornWordCache.Write(profileDir, PathFor(profileDir, accountKey), snap with { UpdatedAt = DateTimeOffset.UtcNow });

    internal static void Remove(string profileDir, string? accountKey)
        => StubbornWordCache.DeleteFile(PathFor(profileDir, accountKey));

    // Without an account the progress is kept under "local".
    private static string PathFor(string profileDir, string? accountKey)
        => StubbornWordCache.PathFor(profileDir, Prefix, accountKey ?? "local");
}
