using System.ComponentModel;
using System.Windows;

namespace MemoLex;

/// <summary>
/// One autocomplete line, pairing the spelling with its lookup count.
/// <c>SuggestRecall</c> shows the recall cue only for words already looked up
/// at least twice. The count can change while the line is shown (a lookup of the
/// word raises it), and every badge follows it.
/// </summary>
public sealed class WordSuggestionItem(string word, int lookupCount) : INotifyPropertyChanged
{
    private int _lookupCount = lookupCount;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Word { get; } = word;

    public int LookupCount
    {
        get => _lookupCount;
        set
        {
            // Setting an unchanged count raises no notifications.
            if (_lookupCount == value) return;
            _lookupCount = value;
            // The badge properties are computed from the count, so each one is raised here too.
            foreach (var name in new[] { nameof(LookupCount), nameof(IsRepeated), nameof(RepeatBadgeVisibility), nameof(RepeatBadge),
                         nameof(SuggestRecall), nameof(RecallVisibility), nameof(RecallBadge), nameof(RecallToolTip) })
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>
    /// The badge appears from the second lookup on; a count of 3 shows "3次".
    /// </summary>
    public bool IsRepeated => LookupCount >= 2;

    public Visibility RepeatBadgeVisibility => IsRepeated ? Visibility.Visible : Visibility.Collapsed;

    public string RepeatBadge => $"{LookupCount}次";

    /// <summary>
    /// Example: a count of 1 hides the cue; 2 or more shows it.
    /// </summary>
    public bool SuggestRecall => LookupCount >= 2;

    public Visibility RecallVisibility => SuggestRecall ? Visibility.Visible : Visibility.Collapsed;

    public string RecallBadge => $"查过 {LookupCount} 次 · Tab";

    public string RecallToolTip => $"你已查过 {LookupCount} 次，按 Tab 或点这里先花 2 秒回想意思";
}
