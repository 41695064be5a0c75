using System.Windows;

namespace MemoLex;

/// <summary>
/// One autocomplete line, pairing the spelling with its lookup count.
/// <c>SuggestRecall</c> shows the recall cue only for words already looked up
/// at least twice.
/// </summary>
public sealed record WordSuggestionItem(string Word, int LookupCount)
{
    /// <summary>
    /// Example: a count of 1 hides the cue; 2 or more shows it.
    /// </summary>
    public bool SuggestRecall => LookupCount >= 2;

    public Visibility RecallVisibility => SuggestRecall ? Visibility.Visible : Visibility.Collapsed;

    public string RecallBadge => $"查过 {LookupCount} 次 · Tab";

    public string RecallToolTip => $"你已查过 {LookupCount} 次，按 Tab 或点这里先花 2 秒回想意思";
}
