/*
 * Loads the signed-in account's stubborn-word list from the cloud and shows it in a modal dialog
 * with filtering, sorting, hidden meanings and a flashcard self-test. It also applies the result
 * of an account credential check and holds the controls of a study-planner dialog.
 * RefreshStubbornWordsAsync writes its progress, error, timestamps and the word list into
 * MainWindow fields. It then updates the card and raises StubbornChanged.
 * StubbornListDialog.Render reads those same fields, such as _stubbornWords, _stubbornRotation and
 * _stubbornLoading, each time it runs. A load stamps itself with a version, account version and
 * credential key, and drops its results once any of them has moved on.
 */
using MemoLex.Core;
using MemoLex.Desktop;
using MemoLex.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;

namespace MemoLex;
public partial class MainWindow
{
    private async Task RefreshStubbornWordsAsync(bool forceRefresh = false)
    {
        // A refresh that is already running wins; a second call returns at once instead of
        // queueing, so the forceRefresh flag of that call has no effect.
        if (_stubbornLoading) return;
        // Without the cloud there is nothing to load; a failed load is not retried before its
        // hold-off ends, and a fresh list (under 15 minutes old) is kept unless forced.
        if (!_ready || !_allowCloud || !_tokens.HasToken) { UpdateStubbornCard(); return; }
        if (!forceRefresh && _stubbornRetryAt is { } retry && DateTimeOffset.UtcNow < retry) return;
        if (!forceRefresh && _stubbornFetched is { } fetched &&
            DateTimeOffset.UtcNow - fetched < TimeSpan.FromMinutes(15)) return;
        // Each load gets its own token source, stored in _stubbornCts; once that token is
        // cancelled, Current() reports this load as stale.
        var token = (_stubbornCts = new CancellationTokenSource()).Token;
        // If _stubbornVersion later moves past this value, Current() turns false and every later
        // write from this load is skipped.
        var version = ++_stubbornVersion;
        var account = _accountVersion;
        // The key is taken from the last verified account when there is one, otherwise from the
        // token store, and Current() compares it against the live token key.
        var key = _accountCredentialKey ?? _tokens.CredentialKey;
        var accountId = _tokens.ActiveAccount?.Id;
        // All four checks must hold: the load is not cancelled, no newer load has started, the
        // account has not switched, and the credential has not changed.
        bool Current() => !token.IsCancellationRequested &&
            version == _stubbornVersion && account == _accountVersion && key == _tokens.CredentialKey;
        _stubbornLoading = true;
        _stubbornError = null;
        // Counters are zeroed so the card shows no count left over from an earlier load until the
        // first progress report arrives.
        _stubbornLoaded = _stubbornTotal = 0;
        await LoadAsync();

        async Task LoadAsync()
        {
            try
            {
                // Progress<T> runs this callback on the context captured when it was built. The
                // _stubbornLoading check drops reports that arrive after the load has already
                // finished.
                var progress = new Progress<StubbornLoadProgress>(value =>
                {
                    if (!Current() || !_stubbornLoading) return;
                    _stubbornLoaded = value.Loaded; _stubbornTotal = value.Total;
                    UpdateStubbornCard(); StubbornChanged?.Invoke();
                });
                var refreshed = await _api!.GetStubbornWordsAsync(progress, token);
                if (!Current()) return;
                _stubbornFetched = DateTimeOffset.UtcNow;
                _stubbornRetryAt = null;
                // A partial result replaces the list only when the previous list was also partial
                // or absent. For example, 480 of 500 words received while the old list is complete
                // leaves the old list in place and sets the message instead.
                if (!refreshed.Complete && _stubbornWords?.Complete == true) _stubbornError = $"本次只收到 {refreshed.Words.Count}/{refreshed.Total} 个单词，仍显示上次的列表。";
                else
                {
                    // The result is written to the on-disk cache only when an account id was known
                    // at the start.
                    if (accountId is not null) StubbornWordCache.Save(_tokens.ProfileDirectory, accountId, refreshed);
                    _stubbornWords = refreshed;
                    // Replacing _stubbornWords gives Render a new reference, so the dialog's row
                    // cache is cleared on its next render.
                    ApplyStubbornOrder(true);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception exception)
            {
                if (Current())
                {
                    // Clearing the fetch time keeps the 15-minute freshness check from hiding the
                    // failure. The hold-off is 65 seconds after HTTP 429 and 45 seconds after any
                    // other error.
                    _stubbornFetched = default;
                    _stubbornRetryAt = DateTimeOffset.UtcNow.AddSeconds(
                        exception is MaiMemoException { StatusCode: HttpStatusCode.TooManyRequests } ? 65 : 45);
                    _stubbornError = UserError(exception);
                    SetAccountError(exception);
                }
            }
            finally
            {
                // Only a load that is still current clears _stubbornLoading and repaints; a
                // superseded load leaves both untouched.
                if (Current()) { _stubbornLoading = false; UpdateStubbornCard(); StubbornChanged?.Invoke(); }
            }
        }
    }

    /// <summary>
    /// A verification result counts only if its key matches both the verified account key and the
    /// live token key, so replies for an earlier credential are ignored. When a rejected credential
    /// can be expired, the expired-account path takes over. If expiring throws or returns false,
    /// the account is only marked rejected.
    /// </summary>
    private void ApplyAccountVerification(string key, bool accepted)
    {
        if (key != _accountCredentialKey || key != _tokens.CredentialKey) return;
        if (!accepted)
        {
            try
            {
                if (_tokens.ExpireActive(key))
                {
                    HandleExpiredAccount();
                    return;
                }
            }
            catch
            {
            }
        }
        _accountAuthenticated = accepted;
        _accountRejected = !accepted;
        SetAccountStatus(accepted ? "已连接" : "登录失效");
    }

    /// <summary>
    /// Holds the stubbornness list dialog's controls and render cache. Its handlers act on the
    /// owning MainWindow's stubborn-word state, and the chosen word is left in chosen when the
    /// dialog closes with a true result.
    /// </summary>
    private sealed class StubbornListDialog
    {
        public MainWindow owner = null!;
        public string? chosen;
        public Window dialog = null!;
        public GridViewColumn meaningColumn = null!;
        public ListView list = null!;
        public TextBox filter = null!;
        public IReadOnlyList<StubbornWord>? renderedOrder;
        public string? renderedFilter;
        public bool definitionsReady;
        public StubbornWordList? displayed;
        public Dictionary<string, WordListRow> entries = null!;
        public int visibleCount;
        public TextBlock count = null!;
        public Button refresh = null!;
        public Button practiceButton = null!;
        public TextBlock hint = null!;
        public ComboBox sort = null!;
        public Button direction = null!;
        public CheckBox conceal = null!;

        public void Choose(object button, RoutedEventArgs args)
        {
            // The button's Tag carries the spelling. Setting DialogResult also closes the dialog
            // when it was shown with ShowDialog.
            if (button is Button { Tag: string word })
            {
                chosen = word;
                dialog.DialogResult = true;
            }
        }

        /// <summary>
        /// Other columns take 218 pixels. A 600-pixel list gives a 382-pixel meaning column, and
        /// any list narrower than 418 pixels keeps it at 200.
        /// </summary>
        public void ResizeMeaningColumn(object sender, SizeChangedEventArgs args) =>
            meaningColumn.Width = Math.Max(200, list.ActualWidth - 218);

        /// <summary>
        /// The rows are rebuilt only when the rotation's list reference, the trimmed filter or the
        /// dictionary readiness changes. Otherwise only the count, the buttons and the hint are
        /// updated.
        /// </summary>
        public void Render()
        {
            var filterText = filter.Text.Trim();
            if (!ReferenceEquals(renderedOrder, owner._stubbornRotation.Words) || filterText != renderedFilter ||
                definitionsReady != owner._ready)
            {
                // Rows keep the online dictionary only if it was ready when they were built, so
                // the cache is dropped whenever the word list object or readiness changes.
                if (!ReferenceEquals(displayed, owner._stubbornWords) || definitionsReady != owner._ready) entries.Clear();
                displayed = owner._stubbornWords;
                renderedOrder = owner._stubbornRotation.Words;
                renderedFilter = filterText;
                definitionsReady = owner._ready;
                // An empty filter matches every row, because Contains with an empty string is
                // true. Otherwise the filter matches case-insensitively on either the spelling or
                // the meaning.
                var rows = renderedOrder.Select(Row).Where(item =>
                    item.Word.Contains(filterText, StringComparison.OrdinalIgnoreCase) ||
                    item.Meaning.Contains(filterText, StringComparison.OrdinalIgnoreCase)).ToArray();
                list.ItemsSource = rows;
                visibleCount = rows.Length;
            }
            // The loaded/total suffix appears only once a progress report has given a positive
            // total.
            var progress = owner._stubbornTotal > 0 ? $" · {owner._stubbornLoaded}/{owner._stubbornTotal}" : "";
            // Without a token the list can only have come from the local cache, so the count, the
            // button and the hint all switch to their cached wording.
            var cached = !owner._tokens.HasToken;
            count.Text = owner._stubbornLoading
                ? "刷新中…" + progress
                : $"{(owner._tokens.ActiveAccount ?? owner._tokens.ExpiredAccount)?.Name ?? "当前账号"} · {visibleCount} 个单词" +
                    (cached ? " · 本地缓存" : "");
            refresh.Content = cached ? "重新登录" : owner._stubbornLoading ? "刷新中…" : "刷新";
            refresh.IsEnabled = !owner._stubbornLoading;
            practiceButton.IsEnabled = visibleCount > 0;
            // The first matching case wins: cached data, then a refresh error, then a partial
            // list, then an empty list, then the hidden-meaning hint, then the default hint.
            hint.Text = cached ? "当前显示本地缓存。重新登录后可刷新" :
                owner._stubbornError is not null ? "刷新未完成：" + owner._stubbornError :
                displayed is not null && !displayed.Complete
                    ? $"已获取 {displayed.Words.Count}/{displayed.Total}，部分记录受接口单次上限影响，可稍后刷新。" :
                entries.Count == 0 && !owner._stubbornLoading ? "还没有已同步的顽固单词，在墨墨 App 同步后刷新。" :
                owner._preferences.HideStubbornMeanings ? "点击释义区域揭示答案，点击单词查词。" :
                "点击单词查词；手机端同步学习数据后刷新。";
        }

        private WordListRow Row(StubbornWord word)
        {
            // Rows are cached by spelling, so repeated spellings share one row and keep their
            // reveal state across renders.
            if (!entries.TryGetValue(word.Spelling, out var row))
            {
                entries[word.Spelling] = row = new WordListRow(word.Spelling, owner.StubbornMeaning(word.Spelling),
                    owner._ready ? owner._onlineDictionary : null, false, owner._preferences.HideStubbornMeanings);
            }
            return row;
        }

        public void Practice(object sender, RoutedEventArgs args)
        {
            // Only the rows that passed the current filter go into the self-test.
            if (list.ItemsSource is not WordListRow[] { Length: > 0 } rows) return;
            var accountId = (owner._tokens.ActiveAccount ?? owner._tokens.ExpiredAccount)?.Id ?? "default";
            // Saved progress is loaded only for an unfiltered list; a filtered session starts
            // fresh but still saves under the same account id, or under "default" when no account
            // is known.
            var resume = string.IsNullOrWhiteSpace(filter.Text);
            var saved = resume ? FlashcardProgressStore.Load(owner._tokens.ProfileDirectory, accountId) : null;
            StubbornFlashcards.Build(dialog, rows.Select(row => row.Word), owner._dictionary, owner._onlineDictionary,
                word => owner._mnemonics.Get(word, owner.MnemonicAccountKey).FirstOrDefault()?.Text, saved,
                snapshot => FlashcardProgressStore.Save(owner._tokens.ProfileDirectory, accountId, snapshot),
                () => FlashcardProgressStore.Remove(owner._tokens.ProfileDirectory, accountId),
                resume, "顽固单词 · 卡片自测",
                (word, accent) => owner.PlaySpeechAsync(word, accent, false),
                word => owner._mnemonics.Get(word, owner.MnemonicAccountKey),
                owner._mnemonics, owner._preferences, owner._spellingMistakes, owner._contextSentences, null,
                owner.MnemonicAccountKey, owner._mistakeBook).ShowDialog();
            // The self-test can record mistakes, so the review buttons are refreshed once it closes.
            owner.UpdateContextReviewButtons();
        }

        public void ChangeSort(object sender, SelectionChangedEventArgs args)
        {
            if (sort.SelectedValue is not string value) return;
            owner._preferences.StubbornSort = value;
            owner._preferences.Save();
            // The A–Z/Z–A button is shown only for alphabetical sorting.
            direction.Visibility = value == "alphabetical" ? Visibility.Visible : Visibility.Collapsed;
            owner.ApplyStubbornOrder(false);
        }

        public void ToggleDirection(object sender, RoutedEventArgs args)
        {
            owner._preferences.StubbornAlphabetDescending = !owner._preferences.StubbornAlphabetDescending;
            owner._preferences.Save();
            direction.Content = owner._preferences.StubbornAlphabetDescending ? "Z–A" : "A–Z";
            owner.ApplyStubbornOrder(false);
        }

        public void ToggleConceal(object sender, RoutedEventArgs args)
        {
            owner._preferences.HideStubbornMeanings = conceal.IsChecked == true;
            owner._preferences.Save();
            // Cached rows are updated in place, and Render is still called so the hint reflects
            // the new setting.
            foreach (var row in entries.Values) row.SetConceal(owner._preferences.HideStubbornMeanings);
            Render();
        }

        public async void RefreshClicked(object sender, RoutedEventArgs args)
        {
            // With a token the refresh is forced past the freshness and retry checks; without one,
            // the dialog closes and the account settings open.
            if (owner._tokens.HasToken)
            {
                await owner.RefreshStubbornWordsAsync(true);
                return;
            }
            dialog.Close();
            // BeginInvoke defers opening the settings until the dialog's close has been processed.
            owner.Dispatcher.BeginInvoke(new Action(() => owner.EditSettings("墨墨账号")));
        }

        public void FilterChanged(object sender, TextChangedEventArgs args) => Render();
    }

    private sealed partial class StudyPlannerPanel
    {
        public MainWindow Host = null!;
        public Window dialog = null!;
        public DockPanel manualRow = null!;
        public Button manualButton = null!;
        public TextBox input = null!;
        public ListView choices = null!;
        public TextBlock selection = null!;
        public Button confirm = null!;
        public bool busy;
        public Button selectAll = null!;
        public Button clear = null!;
        public Button refresh = null!;
        public ComboBox pads = null!;
        public TextBox count = null!;
        public Button loadPad = null!;
        public Button random = null!;
        public Button stageWords = null!;
        public int tab;
        public TextBox search = null!;
        public string[] queries = null!;
        public WordListRow[] candidateRows = null!;
        public bool updatingSelection;
        public TextBlock choicesEmpty = null!;
        public WordListRow[] dueRows = null!;
        public int dueFilter;
        public ListView due = null!;
        public TextBlock dueEmpty = null!;
        public TodayStudyPlan? plan;
        public Dictionary<string, string> meanings = null!;
        public CancellationToken cancellation;
        public CheckBox conceal = null!;
        public Dictionary<string, Vocabulary> eligible = null!;
        public Grid duePanel = null!;
        public Grid addPanel = null!;
        public Border studyTrack = null!;
        public Border studyFill = null!;
        public TextBlock overview = null!;
        public bool writing;
        public TextBlock status = null!;
        public HashSet<string> cloudIds = null!;
        public HashSet<string> submitted = null!;
        public string? loadedPad;
        public CancellationTokenSource? session;
        // Delegates made once per dialog and reused on every later call.
        public Func<Task>? CheckInputAction;
        public Func<Vocabulary, bool>? EligibilityFilter;
        public Action? FocusChoicesAction;
        public Func<string, string>? MeaningLookup;

        /// <summary>
        /// The close is queued on the dispatcher, and the visibility check skips it if the dialog
        /// has already closed by then.
        /// </summary>
        public void CloseLater() =>
            Host.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (dialog.IsVisible) dialog.Close();
            }));

        /// <summary>
        /// Focus moves to the input when it opens, and back to the toggle button when it collapses,
        /// so focus is never left inside the hidden row.
        /// </summary>
        public void ShowManualInput(bool visible)
        {
            manualRow.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            manualButton.Content = visible ? "收起输入" : "手动输入";
            if (visible)
            {
                input.Focus();
                return;
            }
            manualButton.Focus();
        }

        public void ToggleManualInput(object sender, RoutedEventArgs args) =>
            ShowManualInput(manualRow.Visibility != Visibility.Visible);

        /// <summary>
        /// OfType skips any selected item that is not a WordListRow, and the ids come back in
        /// selection order.
        /// </summary>
        public string[] SelectedIds() =>
            choices.SelectedItems.OfType<WordListRow>().Select(item => item.Id).ToArray();
    }
}
