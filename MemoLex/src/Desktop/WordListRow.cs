using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Input;
using MemoLex.Services;

namespace MemoLex.Desktop;

/// <summary>
/// One word of a word list (stubborn words, today's plan, flashcard backs) with its meaning,
/// which the list may conceal for self-testing. A row without a local meaning fetches one through
/// the online dictionary the first time its meaning is shown.
/// </summary>
internal sealed class WordListRow : INotifyPropertyChanged
{
    internal const string ConcealedText = "点击显示释义";
    internal const string LoadingText = "正在获取释义…";
    internal const string MissingText = "暂无释义";

    private readonly OnlineDictionaryClient? _online;
    private bool _fetchStarted;
    private bool _fetching;

    /// <summary>
    /// legacyPlaceholder marks a row made before its list was read, which a refresh rebuilds.
    /// </summary>
    internal WordListRow(string word, string meaning, OnlineDictionaryClient? online, bool legacyPlaceholder, bool concealed)
    {
        Word = word;
        Meaning = meaning.Trim();
        _online = online;
        IsLegacyPlaceholder = legacyPlaceholder;
        IsConcealed = concealed;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Word { get; }

    /// <summary>The local meaning, or the online one once fetched; empty while neither is known.</summary>
    public string Meaning { get; private set; }

    public string Id { get; init; } = "";

    public string Kind { get; init; } = "";

    public bool IsLegacyPlaceholder { get; }

    public bool IsConcealed { get; private set; }

    /// <summary>A row with no meaning, and none on its way, has nothing to show or hide.</summary>
    public bool CanToggleMeaning => Meaning.Length > 0 || _fetching || (_online is not null && !_fetchStarted);

    public string DisplayMeaning
    {
        get
        {
            // A concealed row with nothing to reveal says so rather than inviting a click.
            if (IsConcealed && CanToggleMeaning) return ConcealedText;
            if (Meaning.Length > 0) return Meaning;
            FetchMeaning();
            // A meaning already cached by the online dictionary arrives before this line.
            return Meaning.Length > 0 ? Meaning : _fetching ? LoadingText : MissingText;
        }
    }

    public string MeaningTooltip => IsConcealed && CanToggleMeaning
        ? ConcealedText
        : Meaning.Length > 0 ? Meaning + "\n点击遮住释义" : DisplayMeaning;

    /// <summary>Shows a concealed meaning or hides a shown one; a row with nothing to show stays as it is.</summary>
    public void ToggleMeaning()
    {
        if (!CanToggleMeaning) return;
        SetConceal(!IsConcealed);
    }

    /// <summary>The list-wide switch: conceals or shows this row's meaning.</summary>
    public void SetConceal(bool concealed)
    {
        if (IsConcealed == concealed) return;
        IsConcealed = concealed;
        Changed(nameof(IsConcealed));
    }

    // Runs once, on the first showing of a row without a meaning. The row is updated on the
    // context that showed it.
    private async void FetchMeaning()
    {
        if (_online is null || _fetchStarted) return;
        _fetchStarted = _fetching = true;
        OnlineDefinition? definition = null;
        try { definition = await _online.LookupAsync(Word, CancellationToken.None); }
        catch (ObjectDisposedException) { }
        _fetching = false;
        if (definition is not null) Meaning = definition.Meaning.Trim();
        Changed(nameof(Meaning));
    }

    private void Changed(string property)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
        foreach (var derived in new[] { nameof(DisplayMeaning), nameof(MeaningTooltip), nameof(CanToggleMeaning) })
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(derived));
    }
}

/// <summary>
/// The meaning cell of a word list: dimmed and in italics while concealed, and with a hand cursor
/// while a click can toggle it. It follows the WordListRow it is bound to.
/// </summary>
public sealed class WordListMeaningText : TextBlock
{
    public WordListMeaningText()
    {
        DataContextChanged += (_, args) =>
        {
            if (args.OldValue is WordListRow old) old.PropertyChanged -= RowChanged;
            if (args.NewValue is WordListRow row) row.PropertyChanged += RowChanged;
            Follow();
        };
    }

    private void RowChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName is nameof(WordListRow.IsConcealed) or nameof(WordListRow.CanToggleMeaning))
            Dispatcher.Invoke(Follow);
    }

    private void Follow()
    {
        if (DataContext is not WordListRow row)
        {
            ClearValue(OpacityProperty);
            ClearValue(CursorProperty);
            ClearValue(FontStyleProperty);
            return;
        }
        Opacity = row.IsConcealed ? 0.7 : 1;
        FontStyle = row.IsConcealed ? System.Windows.FontStyles.Italic : System.Windows.FontStyles.Normal;
        Cursor = row.CanToggleMeaning ? Cursors.Hand : null;
    }
}
