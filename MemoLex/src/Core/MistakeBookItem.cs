namespace MemoLex.Core;

/// <summary>
/// Unset timestamps stay default(DateTimeOffset); LastReason defaults to the spelling-error label.
/// </summary>
public sealed record MistakeBookItem(
    string Word,
    int Weight,
    int WrongCount,
    int RightCount,
    string LastReason = "拼写错误",
    string? LastWrongInput = null,
    string? ContextSentence = null,
    string? ContextTranslation = null,
    DateTimeOffset FirstWrongAt = default,
    DateTimeOffset UpdatedAt = default,
    string? Category = null,
    string? ContextItemId = null);

public sealed record MistakeRightResult(bool WasInBook, int RemainingWeight, bool Removed);
