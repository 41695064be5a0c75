/*
 * Records hold saved context sentences and cloud phrases; on a saved item, Origin together with
 * CloudId sets its sync state.
 */
namespace MemoLex.Core;

public sealed record ContextSentenceItem(
    string Id,
    string Word,
    string Sentence,
    string Translation = "",
    string Source = "查词保存",
    string? MatchedForm = null,
    DateTimeOffset SavedAt = default,
    int ReviewCount = 0,
    DateTimeOffset? LastReviewedAt = null,
    string? CloudId = null,
    string Origin = "local",
    string? AccountKey = null,
    IReadOnlyList<string>? Tags = null)
{
    /// <summary>
    /// True only when Origin is "cloud" in any case and CloudId is not blank.
    /// </summary>
    public bool IsCloud => string.Equals(Origin, "cloud", StringComparison.OrdinalIgnoreCase)
        && !string.IsNullOrWhiteSpace(CloudId);
    /// <summary>
    /// A CloudId with a non-cloud Origin, such as "local", marks an edit not yet synced; this and
    /// IsCloud are never true together.
    /// </summary>
    public bool HasUnsyncedCloudEdit => !string.Equals(Origin, "cloud", StringComparison.OrdinalIgnoreCase)
        && !string.IsNullOrWhiteSpace(CloudId);
}

public sealed record CloudPhraseRecord(
    string Id,
    string Sentence,
    string Translation = "",
    string Origin = "",
    IReadOnlyList<string>? Tags = null);
