using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using MemoLex.Core;
using MemoLex.Desktop;

namespace MemoLex;

public partial class MainWindow
{
    /// <summary>Results shown per step of the Chinese view; the reverse search returns at most 120.</summary>
    private const int ChinesePageSize = 40, ChineseResultLimit = 120;

    /// <summary>When set, Haici requests go to this handler and no dictionary window opens.</summary>
    internal Action<string>? HaiciDictionaryRequested { get; set; }

    private void HaiciButton_Click(object sender, RoutedEventArgs e) => OpenHaici(_word);

    /// <summary>True while no account switch has happened since <paramref name="account"/> was read.</summary>
    private bool IsAccountGeneration(int account) => account == _accountVersion;

    /// <summary>
    /// The search box's dispatcher. ClipboardLookup sorts the text: an English word, or a phrase the
    /// dictionary holds, opens the word page; a short Chinese query lists English expressions; other
    /// text is translated. preferDictionary is true for a lookup the user asked for (Enter, the
    /// search button, a history or stubborn-word pick), which is recorded in the search history;
    /// the startup call passes false, so showing the last lookup again neither counts it nor masks
    /// it for recall.
    /// </summary>
    private async Task SearchAsync(string text, bool preferDictionary)
    {
        if (!_ready) return;
        var request = ClipboardLookup.Classify(text, candidate => _dictionary.Lookup(candidate) is not null);
        switch (request.Kind)
        {
            case ClipboardLookupKind.Word:
                await LoadWordAsync(request.Text, preferDictionary);
                break;
            case ClipboardLookupKind.Chinese:
                await SearchChineseAsync(request.Text, preferDictionary);
                break;
            case ClipboardLookupKind.Paragraph:
                await TranslateClipboardAsync(request.Text, request.Direction, "段落翻译");
                break;
            default:
                StatusText.Text = "请输入英文单词、中文含义或要翻译的句子。";
                break;
        }
    }

    /// <summary>
    /// Fills the suggestion list: dictionary spellings by prefix, each with its lookup count from
    /// the history, or English expressions when the text is a short Chinese query. A newer call
    /// drops the results of an older one.
    /// </summary>
    private async Task UpdateSuggestionsAsync(string text)
    {
        _suggestionCts?.Cancel();
        _suggestionCts?.Dispose();
        _suggestionCts = new CancellationTokenSource();
        var token = _suggestionCts.Token;
        var query = text.Trim();
        IEnumerable? items = null;
        if (query.Length > 0 && ClipboardLookup.Classify(query, _ => false).Kind == ClipboardLookupKind.Chinese)
        {
            try { items = (await _chinese.SearchAsync(query, 8, token)).Items; }
            catch (OperationCanceledException) { return; }
            // The query rule or missing Chinese data leaves the list empty; searching shows the message.
            catch (Exception error) when (error is ArgumentException or IOException) { }
            if (token.IsCancellationRequested) return;
        }
        else if (query.Length > 0)
        {
            items = _dictionary.Suggest(query)
                .Select(word => new WordSuggestionItem(word, _preferences.SearchHistory
                    .FirstOrDefault(h => h.Word.Equals(word, StringComparison.OrdinalIgnoreCase))?.LookupCount ?? 0))
                .ToList();
        }
        // Replacing the items must not start a lookup through SuggestionList_SelectionChanged.
        _changingLists = true;
        SuggestionList.ItemsSource = items;
        _changingLists = false;
    }

    /// <summary>
    /// Shows the English expressions for a Chinese meaning. The parameters mirror LoadWordAsync: a
    /// restore with ready results shows them again at the saved scroll offset instead of searching.
    /// </summary>
    private async Task SearchChineseAsync(string raw, bool recordHistory = true, bool addNavigationEntry = true, ChineseSnapshot? restore = null)
    {
        if (!_ready) return;
        var query = raw.Trim();
        StopPronunciation();
        StopRecallMode();
        // The outgoing view is saved before any state below changes.
        if (addNavigationEntry) RememberCurrentView();
        CancelChineseSearch();
        CancelTranslation();
        _lookupCts?.Cancel();
        _examplesCts?.Cancel();
        // Bumping these versions drops pending word, membership and scroll work of the last view.
        var version = ++_wordVersion;
        _membershipVersion++;

        _navigating = true;
        _viewTarget = ViewTarget.ChineseSearch;
        _chineseQuery = query;
        ResultScroll.Visibility = Visibility.Collapsed;
        TranslationView.Visibility = Visibility.Collapsed;
        ChineseSearchView.Visibility = Visibility.Visible;
        SearchBox.Text = query;
        ChineseQueryTitle.Text = $"「{query}」的英文表达";
        UpdateHeader();
        if (recordHistory)
        {
            _preferences.RecordLookup(query);
            _preferences.Save();
            UpdateHistory();
        }
        if (restore is { Ready: true }) ShowChineseResults(restore.Items, restore.Total);
        else ShowChineseResults([], 0, false);
        _navigating = false;
        if (addNavigationEntry) _navigation.Navigate(CaptureView());
        UpdateNavigationButtons();

        if (restore is { Ready: true })
        {
            QueueViewRestore(version, () =>
            {
                ChineseSearchScroll.UpdateLayout();
                ChineseSearchScroll.ScrollToVerticalOffset(restore.ScrollOffset);
            });
            return;
        }
        ChineseSearchScroll.ScrollToTop();
        await LoadChineseResultsAsync(ChinesePageSize);
    }

    /// <summary>Searches the current query again for up to <paramref name="limit"/> results.</summary>
    private async Task LoadChineseResultsAsync(int limit)
    {
        CancelChineseSearch();
        _chineseCts = new CancellationTokenSource();
        var token = _chineseCts.Token;
        _chineseReady = false;
        MoreChineseResultsButton.IsEnabled = false;
        ChineseSearchHint.Text = "正在查找对应的英文单词…";
        try
        {
            var page = await _chinese.SearchAsync(_chineseQuery, limit, token);
            // The search runs on a worker and does not stop once started, so a late page is dropped here.
            if (token.IsCancellationRequested) return;
            ShowChineseResults(page.Items, page.Total);
            // Re-saved so the history entry holds the results.
            RememberCurrentView();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error) when (error is ArgumentException or IOException)
        {
            // Both messages are written for the user: the query rule, or the missing Chinese data.
            if (token.IsCancellationRequested) return;
            ChineseSearchHint.Text = error.Message;
            MoreChineseResultsButton.IsEnabled = true;
        }
    }

    private void ShowChineseResults(ChineseSearchResult[] items, int total, bool ready = true)
    {
        _chineseItems = items;
        _chineseTotal = total;
        _chineseReady = ready;
        ChineseResultsPanel.Children.Clear();
        ChineseSearchHint.Text = items.Length == 0 ? "没有找到对应的英文单词，换个说法试试。"
            : total > items.Length ? $"找到 {total} 个英文表达，先显示最相关的 {items.Length} 个。"
            : $"找到 {total} 个英文表达。";
        for (var index = 0; index < items.Length; index++)
            ChineseResultsPanel.Children.Add(ChineseResultRow(items[index], index == items.Length - 1));
        MoreChineseResultsButton.Visibility = items.Length < total && items.Length < ChineseResultLimit
            ? Visibility.Visible : Visibility.Collapsed;
        MoreChineseResultsButton.IsEnabled = true;
    }

    /// <summary>One result: the word (a link to its page) with how it matched, then its meaning.</summary>
    private Border ChineseResultRow(ChineseSearchResult item, bool last)
    {
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MaxWidth = 200 });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2.25, GridUnitType.Star) });
        var head = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 14, LineHeight = 22, Margin = new Thickness(0, 0, 16, 0) };
        var link = new Hyperlink(new Run(item.Word))
        {
            Foreground = Brush("#087FAF"),
            TextDecorations = null,
            FontWeight = FontWeights.SemiBold,
            ToolTip = "查询 " + item.Word,
            ContextMenu = HaiciWordMenu(item.Word),
        };
        link.Click += async (_, _) => await LoadWordAsync(item.Word);
        head.Inlines.Add(link);
        head.Inlines.Add(new LineBreak());
        head.Inlines.Add(new Run(item.Reason) { FontSize = 11, Foreground = Brush("#627B90") });
        row.Children.Add(head);
        var meaning = new TextBlock
        {
            Text = item.Meaning,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13,
            LineHeight = 21,
            Foreground = Brush("#355771"),
            ToolTip = "匹配释义：" + item.Sense,
        };
        Grid.SetColumn(meaning, 1);
        row.Children.Add(meaning);
        return new Border
        {
            Child = row,
            Padding = new Thickness(0, 8, 0, 8),
            BorderBrush = Brush("#E4EEF6"),
            BorderThickness = new Thickness(0, 0, 0, last ? 0 : 1),
        };
    }

    private void CancelChineseSearch()
    {
        _chineseCts?.Cancel();
        _chineseCts?.Dispose();
        _chineseCts = null;
    }

    private ChineseSnapshot CaptureChinese() =>
        new(_chineseQuery, _chineseItems, _chineseTotal, _chineseReady, ChineseSearchScroll.VerticalOffset);

    private async void MoreChineseResultsButton_Click(object sender, RoutedEventArgs e)
    {
        if (_viewTarget != ViewTarget.ChineseSearch) return;
        await LoadChineseResultsAsync(Math.Min(_chineseItems.Length + ChinesePageSize, ChineseResultLimit));
    }

    private void ChineseSearchScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // Only the results pane's own vertical scrolling, while it is the view shown, is recorded.
        if (e.VerticalChange == 0 || !ReferenceEquals(e.Source, ChineseSearchScroll) || _viewTarget != ViewTarget.ChineseSearch)
            return;
        RememberCurrentView();
    }

    /// <summary>
    /// Opens 近义辨析 (kind "synonym") or 形近区分 ("similar") for a word; focusWord, from a related
    /// word's own button, is put first.
    /// </summary>
    private async Task OpenWordContrastAsync(string word, string kind, string? focusWord = null)
    {
        if (!_ready) return;
        var version = _wordVersion;
        WordContrastReport? report;
        try
        {
            report = await WordContrast.BuildAsync(word, kind, _dictionary, _related, _mnemonics,
                MnemonicAccountKey, focusWord, _lookupCts?.Token ?? CancellationToken.None);
        }
        catch (OperationCanceledException) { return; }
        catch (Exception error)
        {
            ShowError(error);
            return;
        }
        // Another view has replaced the word meanwhile.
        if (version != _wordVersion) return;
        if (report is null || report.Items.Count == 0)
        {
            StatusText.Text = kind == "similar" ? "暂无可区分的形近词。" : "暂无可辨析的近义词。";
            return;
        }
        WordContrastDialog.Build(this, report, target => _ = LoadWordAsync(target),
            (target, accent) => PlaySpeechAsync(target, accent), focusWord).ShowDialog();
    }

    /// <summary>
    /// The mnemonic editor's save: stored locally first, then synced to MaiMemo when asked, for the
    /// word and account captured when the editor opened.
    /// </summary>
    private Task SaveLocalMnemonicAsync(string word, int account, string? accountKey, StoredMnemonic note,
        string typeName, string content, bool syncCloud) =>
        new MnemonicEditorContext { Owner = this, word = word, account = account, accountKey = accountKey, note = note }
            .AddMnemonicAsync(typeName, content, syncCloud);
}
