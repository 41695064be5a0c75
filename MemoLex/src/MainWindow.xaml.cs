/*
 * Connects the main window to its dialogs, its context-sentence store and the cloud notepads, and
 * keeps a back/forward history of views. The mistake-book, my-sentences, editor and quiz dialogs
 * get callbacks into this window; afterwards the review buttons and the current word's views are
 * redrawn. Context sentences are always saved or removed locally, and the cloud is called only
 * when the item belongs to the signed-in account. Async results are checked against counters
 * (_accountVersion, _wordVersion, _exampleVersion, _membershipVersion) so that stale replies are
 * dropped. Notepad reads share _notepadCache, _notepadLoads and _deletedNotepads.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using MemoLex.Core;
using MemoLex.Desktop;
using MemoLex.Services;
using Clipboard = System.Windows.Clipboard;
using Microsoft.Web.WebView2.Wpf;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using Application = System.Windows.Application;
using System.Windows.Automation;

namespace MemoLex;

public partial class MainWindow
{
    /// <summary>
    /// MarkViewed runs both before and after the modal dialog. The second call also covers entries
    /// recorded while the dialog was open, so they don't light the unread dot afterwards.
    /// </summary>
    private void OpenMistakeBookDialog()
    {
        var actions = new MistakeBookActions();
        actions.owner = this;
        if (!_ready) return;
        _mistakeBook.MarkViewed();
        UpdateContextReviewButtons();
        actions.activePad = NotepadCombo.SelectedItem as CloudNotepad;
        // The add-to-notepad callback is passed only when cloud use is allowed, a token exists and
        // a notepad is selected; otherwise the dialog gets null. The pad is fixed when the dialog
        // opens.
        var addToNotepad = _allowCloud && _tokens.HasToken && actions.activePad is not null
            ? new Func<IReadOnlyList<string>, Task<string>>(actions.AddWordsToNotepadAsync)
            : null;
        MistakeBookDialog.Build(this,
            actions.ListMistakes,
            actions.LookupWord,
            actions.LoadWord,
            actions.PlaySpeech,
            actions.RemoveMistake,
            actions.ShowSpellingQuiz,
            actions.PickNotepadForMistakesAsync,
            addToNotepad,
            actions.activePad?.Title,
            actions.RunMistakeBookSentenceQuizAsync).ShowDialog();
        _mistakeBook.MarkViewed();
        UpdateContextReviewButtons();
    }

    private void OpenMySentencesDialog()
    {
        if (!_ready) return;
        // Every list the dialog reads is limited to MnemonicAccountKey. Once the modal closes, the
        // current word's views are redrawn to show any edits.
        MySentencesDialog.Build(this,
            () => _contextSentences.List(accountKey: MnemonicAccountKey),
            word => LoadWordAsync(word, true, true),
            (btn, text) => SpeakExampleAsync(btn, text),
            (owner, item) => OpenContextSentenceEditor(item, item?.Word ?? (ValidWord(_word) ? _word : ""), owner, item is null),
            (owner, item) => DeleteContextSentenceAsync(item, dialogOwner: owner),
            (owner, deck, save) => OpenContextSentenceReviewAsync(deck, owner, save),
            () =>
            {
                // Load receives the ids currently listed for this account, compared
                // case-insensitively.
                var visible = _contextSentences.List(accountKey: MnemonicAccountKey).Select(x => x.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
                return ContextQuizProgressStore.Load(_tokens.ProfileDirectory, MnemonicAccountKey, visible);
            }).ShowDialog();
        RefreshContextSentenceViews(_word);
    }

    private void AddContextSentenceButton_Click(object sender, RoutedEventArgs e) => OpenContextSentenceEditor(null);

    /// <summary>
    /// The word comes from the original item, then explicitWord, then the current word, then empty.
    /// The account version and key are captured here so the save callback can tell whether the
    /// login changed while the editor was open.
    /// </summary>
    private void OpenContextSentenceEditor(ContextSentenceItem? original, string? explicitWord = null, Window? dialogOwner = null, bool allowEditWord = false)
    {
        var word = (original?.Word ?? explicitWord ?? _word ?? "").Trim();
        if (!_ready || (!allowEditWord && !ValidWord(word))) return;
        var account = _accountVersion;
        var accountKey = MnemonicAccountKey;
        var cloudEnabled = _allowCloud && _tokens.HasToken;
        var currentItem = original;
        var owner = dialogOwner ?? this;
        ContextSentenceEditor.Build(owner, word, currentItem, cloudEnabled, async (draft, sync) =>
        {
                // Saving always writes the local copy first and syncs only when asked. Failures
                // are thrown back into the editor as exceptions.
                var targetWord = ExampleText.NormalizeLookup(draft.Word).Trim();
                if (!ValidWord(targetWord))
                    throw new ArgumentException("请输入有效的英文单词或短语（最多 100 个字符）。");
                // A cloud id is reused only when the item belongs to the current account key.
                // Otherwise the local copy is saved with no cloud id and no account key.
                var existingCloudId = currentItem is not null && currentItem.AccountKey == accountKey ? currentItem.CloudId : null;
                var localSaved = _contextSentences.SaveEdit(currentItem?.Id, targetWord, draft.Sentence, draft.Translation,
                    draft.Source, draft.Tags, existingCloudId, "local", existingCloudId is null ? null : accountKey, currentItem?.MatchedForm);
                // Later saves in the same editor, and the delete callback that captures this
                // variable, act on the entry just written rather than creating another one.
                currentItem = localSaved;
                RefreshContextSentenceViews(targetWord);
                if (!sync)
                {
                    StatusText.Text = existingCloudId is null ? "例句已保存到本地。" : "例句已保存到本地（尚未同步到云端）。";
                    return;
                }
                // If the login changed after the editor opened, the sync is refused and the local
                // save stays in place.
                if (account != _accountVersion || accountKey is null)
                    throw new MaiMemoException("账号状态已变更，本地已保存，请重新打开例句后同步。");
                try
                {
                    // Reuses the loaded vocabulary when its spelling matches the target word
                    // case-insensitively; any other word is resolved through the API.
                    var target = _vocabulary?.Spelling.Equals(targetWord, StringComparison.OrdinalIgnoreCase) == true
                        ? _vocabulary
                        : await _api.ResolveWordAsync(targetWord, _accountCts.Token);
                    if (target is null) throw new MaiMemoException("墨墨暂未收录这个单词。", System.Net.HttpStatusCode.NotFound);
                    var remote = await _api.SavePhraseAsync(target.Id, existingCloudId, localSaved.Sentence, localSaved.Translation, localSaved.Tags, localSaved.Source, _accountCts.Token);
                    // Rewrites the same local id with the server's text, translation, origin, tags
                    // and id, marked "cloud" under the account key.
                    currentItem = _contextSentences.SaveEdit(localSaved.Id, targetWord, remote.Text, remote.Interpretation, remote.Origin, remote.Tags, remote.Id, "cloud", accountKey, localSaved.MatchedForm);
                    // The cache key is the credential key, or "offline", plus ":" and the
                    // lower-cased word, for example "offline:apple". Removing it stops a later
                    // read from returning the entry from before the save.
                    _cloudCache.Remove((_accountCredentialKey ?? "offline") + ":" + targetWord.ToLowerInvariant());
                    RefreshContextSentenceViews(targetWord);
                    StatusText.Text = "例句已同步到墨墨云端。";
                }
                catch (Exception ex)
                {
                    SetAccountError(ex);
                    // The local copy is kept; the message tells the user that only the sync
                    // failed.
                    throw new MaiMemoException("已保存到本地，未能同步到墨墨：" + UserError(ex));
                }
            },
            currentItem is null ? null : () => DeleteContextSentenceAsync(currentItem, true, owner), allowEditWord).ShowDialog();
    }

    /// <summary>
    /// Returns true only when the local item was removed. Only items with a cloud id under the
    /// current account ask for confirmation and call the API. rethrowOnError lets the editor show a
    /// failure inside its own dialog.
    /// </summary>
    private async Task<bool> DeleteContextSentenceAsync(ContextSentenceItem item, bool rethrowOnError = false, Window? dialogOwner = null)
    {
        var accountKey = MnemonicAccountKey;
        var hasCloudCopy = !string.IsNullOrWhiteSpace(item.CloudId) && item.AccountKey == accountKey;
        if (hasCloudCopy)
        {
            if (!InputDialog.Confirm(dialogOwner ?? this, "删除云端例句", "这条例句已同步到墨墨云端。确认后将同时从本机和墨墨云端删除，手机端也会同步移除。", "确认删除", "取消"))
                return false;
            if (!_allowCloud || !_tokens.HasToken)
            {
                StatusText.Text = "当前未登录墨墨账号，无法删除云端例句。";
                if (rethrowOnError) throw new MaiMemoException("当前未登录墨墨账号，无法删除云端例句。");
                return false;
            }
            try
            {
                var target = _vocabulary?.Spelling.Equals(item.Word, StringComparison.OrdinalIgnoreCase) == true
                    ? _vocabulary
                    : await _api.ResolveWordAsync(item.Word, _accountCts.Token);
                // target can be null when the word can't be resolved, and its null id is passed on
                // as is.
                await _api.DeletePhraseAsync(item.CloudId!, target?.Id, _accountCts.Token);
                _cloudCache.Remove((_accountCredentialKey ?? "offline") + ":" + item.Word.ToLowerInvariant());
            }
            catch (Exception ex)
            {
                SetAccountError(ex);
                var text = "删除云端例句失败：" + UserError(ex);
                StatusText.Text = text;
                if (rethrowOnError) throw new MaiMemoException(text);
                return false;
            }
        }
        // Reached only when there was no cloud copy or the cloud delete succeeded, so a failed
        // cloud delete leaves the local item in place.
        _contextSentences.Remove(item.Id);
        RefreshContextSentenceViews(_word);
        StatusText.Text = hasCloudCopy
            ? "已从本机和墨墨云端删除例句。"
            : "已删除例句。";
        return true;
    }

    /// <summary>
    /// The views are redrawn only when word is the displayed word, compared case-insensitively. The
    /// review buttons are always updated because counts change. Saving for "apple" while "banana"
    /// is shown only changes the tooltips.
    /// </summary>
    private void RefreshContextSentenceViews(string? word)
    {
        if (ValidWord(word) && word.Equals(_word, StringComparison.OrdinalIgnoreCase))
        {
            RenderSavedContexts(_word);
            RefreshExampleSaveButtons();
            UpdateContextCaptureBanner(_word);
        }
        UpdateContextReviewButtons();
    }

    /// <summary>
    /// Tooltips show the sentence and mistake counts and fall back to plain text at zero. The dot
    /// follows HasUnread. Each control is null-checked first.
    /// </summary>
    private void UpdateContextReviewButtons()
    {
        var visibleCount = _contextSentences.CountForAccount(MnemonicAccountKey);
        if (MySentencesButton is not null)
            MySentencesButton.ToolTip = visibleCount > 0 ? $"我的例句（共 {visibleCount} 条 · 浏览、编辑与例句自测）" : "我的例句（浏览、编辑与例句自测）";
        var spellingCount = _mistakeBook.List("spelling").Count;
        var sentenceCount = _mistakeBook.List("sentence").Count;
        if (MistakeBookButton is not null)
            MistakeBookButton.ToolTip = spellingCount + sentenceCount > 0
                ? $"错题本（拼写错题 {spellingCount} · 例句错题 {sentenceCount}）"
                : "错题本（拼写错题 / 例句错题分类巩固）";
        if (MistakeBookDot is not null)
            MistakeBookDot.Visibility = _mistakeBook.HasUnread ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// An empty deck only sets a status message, and an empty question list returns silently. After
    /// the modal closes, the buttons and the current word's saved contexts are refreshed.
    /// </summary>
    private async Task OpenContextSentenceReviewAsync(IReadOnlyList<ContextSentenceItem> deck, Window? dialogOwner = null, bool persistProgress = false, string? title = null)
    {
        var actions = new ContextQuizActions();
        actions.Owner = this;
        actions.dialogOwner = dialogOwner;
        if (deck.Count == 0)
        {
            StatusText.Text = "当前没有可用于自测的例句。";
            return;
        }
        actions.profile = _tokens.ProfileDirectory;
        actions.accountKey = MnemonicAccountKey;
        actions.orderedItems = deck.ToArray();
        var validIds = actions.orderedItems.Select(item => item.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var savedProgress = persistProgress ? ContextQuizProgressStore.Load(actions.profile, actions.accountKey, validIds) : null;
        // Saved progress is resumed only when progress is persisted, it has questions, and its
        // index is still inside them. For example, 10 questions with CurrentIndex 10 count as
        // finished, so fresh questions are built.
        var questions = savedProgress is { Questions.Length: > 0 } && savedProgress.CurrentIndex < savedProgress.Questions.Length
            ? savedProgress.Questions
            : await ContextSentenceQuiz.BuildQuestionsAsync(actions.orderedItems, _dictionary, _related, _mnemonics, actions.accountKey);
        if (questions.Count == 0) return;
        actions.byId = actions.orderedItems.ToDictionary(item => item.Id, StringComparer.OrdinalIgnoreCase);
        ContextSentenceQuizDialog.Build(actions.dialogOwner ?? this, questions,
            actions.BuildRetryQuestionsAsync,
            actions.RecordReview,
            actions.SpeakExample,
            actions.LoadWord,
            _mistakeBook, savedProgress, persistProgress,
            actions.SaveProgress,
            actions.RemoveProgress,
            // A saved quiz reads the sentences again for each round; a mistake quiz keeps its deck.
            persistProgress ? actions.BuildQuizQuestionsAsync : () => ContextSentenceQuiz.BuildQuestionsAsync(actions.orderedItems, _dictionary, _related, _mnemonics, actions.accountKey),
            title).ShowDialog();
        UpdateContextReviewButtons();
        if (ValidWord(_word)) RenderSavedContexts(_word);
    }

    /// <summary>
    /// The "updates" and "dictionary-browser" folders under the profile directory are handed to the
    /// cache actions that list and clear categories.
    /// </summary>
    private CacheMaintenanceHost BuildCacheMaintenance()
    {
        var actions = new CacheActions();
        actions.Owner = this;
        actions.profile = _tokens.ProfileDirectory;
        actions.updatesDir = Path.Combine(actions.profile, "updates");
        actions.browserDir = Path.Combine(actions.profile, "dictionary-browser");
        return new CacheMaintenanceHost(actions.BuildCacheCategories, actions.ClearCategory, actions.ClearAllCaches);
    }

    // ---- navigation history ----
    private ViewState CaptureView() => new(_word, _viewTarget,
        new ExampleSnapshot(_displayedPaperType, _shownExamples.ToArray(), _exampleOffset, _exampleTotal,
            _examplesHaveMore, _examplesLoaded, _examplesError, ExamplesHintText.Text),
        ResultScroll.VerticalOffset, SynonymsToggle.IsChecked == true, SimilarToggle.IsChecked == true,
        DerivativesToggle.IsChecked == true, PhrasesToggle.IsChecked == true, CaptureTranslation(), CaptureChinese());


    /// <summary>
    /// A view is recorded only when ready and not during a back/forward move, so restoring doesn't
    /// overwrite the entry being restored. It also needs something restorable: a translation or
    /// Chinese view, or a valid word.
    /// </summary>
    private void RememberCurrentView()
    {
        if (_ready && !_navigating && (_viewTarget is ViewTarget.Translation or ViewTarget.ChineseSearch || ValidWord(_word))) _navigation.UpdateCurrent(CaptureView());
    }

    private void ResultScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // ScrollChanged bubbles up from nested scroll viewers. Only real vertical scrolling of
        // ResultScroll itself, on a word or examples view, updates the stored offset.
        if (e.VerticalChange != 0 && ReferenceEquals(e.Source, ResultScroll) && _viewTarget is ViewTarget.Word or ViewTarget.Examples) RememberCurrentView();
    }

    private void UpdateHeader() => Title = (_viewTarget == ViewTarget.Translation ? "段落翻译"
        : _viewTarget == ViewTarget.ChineseSearch ? $"「{_chineseQuery}」的英文表达" : _word) + " · 墨墨搜词";

    /// <summary>
    /// Runs at Loaded priority, after layout has settled. It is skipped if another word loaded
    /// after the restore was queued.
    /// </summary>
    private void QueueViewRestore(int version, Action restore) => Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
    {
        if (version != _wordVersion)
            return;
        restore();
    });

    /// <summary>
    /// It is also skipped if the examples reloaded. The examples section is placed 8 px below the
    /// top of the viewport, with the offset clamped at 0.
    /// </summary>
    private void QueueExamplesScroll(int wordVersion, int exampleVersion) => QueueViewRestore(wordVersion, () =>
    {
        if (exampleVersion != _exampleVersion) return;
        ResultScroll.UpdateLayout();
        var position = ExamplesSection.TranslatePoint(new Point(), ResultScroll.Content as UIElement);
        ResultScroll.ScrollToVerticalOffset(Math.Max(0, position.Y - 8));
    });

    /// <summary>
    /// Labels for the back/forward tooltips; a word view shows only the word.
    /// </summary>
    private static string LocationLabel(ViewState state) => state.Target switch
    {
        ViewTarget.Translation => "段落翻译",
        ViewTarget.ChineseSearch => $"中文 · {state.Chinese?.Query}",
        ViewTarget.Examples => $"{state.Word} · 例句",
        _ => state.Word
    };

    private void UpdateNavigationButtons()
    {
        BackButton.IsEnabled = _navigation.CanGoBack;
        ForwardButton.IsEnabled = _navigation.CanGoForward;
        BackButton.ToolTip = _navigation.BackDestination is { } back ? $"后退到 {LocationLabel(back)}（{ShortcutLabel("back")}）" : $"后退（{ShortcutLabel("back")}）";
        ForwardButton.ToolTip = _navigation.ForwardDestination is { } forward ? $"前进到 {LocationLabel(forward)}（{ShortcutLabel("forward")}）" : $"前进（{ShortcutLabel("forward")}）";
    }

    /// <summary>
    /// The current view is saved first so the opposite move can return to it at the same scroll
    /// position. A negative direction goes back and any other goes forward. A null state means
    /// there is no entry that way.
    /// </summary>
    private async Task MoveNavigationAsync(int direction)
    {
        RememberCurrentView();
        var state = direction < 0 ? _navigation.GoBack() : _navigation.GoForward();
        if (state is null)
            return;
        if (state.Target == ViewTarget.Translation)
        {
            RestoreTranslationView(state);
            return;
        }
        if (state.Target == ViewTarget.ChineseSearch && state.Chinese is { } chinese)
        {
            await SearchChineseAsync(chinese.Query, false, false, chinese);
            return;
        }
        await LoadWordAsync(state.Word, false, false, state);
    }

    private async void BackButton_Click(object sender, RoutedEventArgs e) => await MoveNavigationAsync(-1);
    private async void ForwardButton_Click(object sender, RoutedEventArgs e) => await MoveNavigationAsync(1);

    /// <summary>
    /// Only the mouse side buttons are handled: XButton1 goes back and XButton2 goes forward.
    /// Marking the event handled stops it from routing further.
    /// </summary>
    private async void Window_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton is not MouseButton.XButton1 and not MouseButton.XButton2) return;
        e.Handled = true;
        await MoveNavigationAsync(e.ChangedButton == MouseButton.XButton1 ? -1 : 1);
    }

    private async Task OpenExamExamplesAsync(string paperType)
    {
        // _changingExampleFilter is raised only while the selection is set in code. First throws
        // if paperType is not one of PaperTypeChoice.All.
        _changingExampleFilter = true;
        ExamplePaperCombo.SelectedItem = PaperTypeChoice.All.First(type => type.Value == paperType);
        _changingExampleFilter = false;
        _preferences.ExamplePaperType = paperType;
        _preferences.Save();
        await LoadExamplesAsync(true, true);
    }

    /// <summary>
    /// The id is recorded as deleted so ReadNotepadAsync rejects late replies for it. Bumping
    /// _membershipVersion makes in-flight membership checks drop their results. The list falls back
    /// to the first remaining pad, and the saved NotepadId becomes null when none are left.
    /// </summary>
    private void RemoveNotepadSnapshot(string id)
    {
        _deletedNotepads.Add(id);
        _notepadCache.Remove(id);
        _membershipVersion++;
        _membershipWord = _membershipPad = "";
        var pads = NotepadCombo.Items.Cast<CloudNotepad>().Where(pad => pad.Id != id).ToArray();
        _changingLists = true;
        try { NotepadCombo.ItemsSource = pads; NotepadCombo.SelectedItem = pads.FirstOrDefault(); }
        finally { _changingLists = false; }
        _preferences.NotepadId = (NotepadCombo.SelectedItem as CloudNotepad)?.Id;
        _preferences.Save();
        CloudDetailText.Text = pads.Length == 0 ? "还没有云词本，点击新建" : $"{pads.Length} 个云词本";
        StatusText.Text = "云词本已删除。";
    }

    private void CacheNotepad(CloudNotepad pad) => _notepadCache[pad.Id] = (DateTime.UtcNow, pad);

    /// <summary>
    /// Swaps in the updated pad by id and keeps the same selection by id. _changingLists marks the
    /// reassignment as programmatic.
    /// </summary>
    private void ApplyNotepadSnapshot(CloudNotepad updated)
    {
        CacheNotepad(updated);
        var selected = (NotepadCombo.SelectedItem as CloudNotepad)?.Id;
        var pads = NotepadCombo.Items.Cast<CloudNotepad>().Select(pad => pad.Id == updated.Id ? updated : pad).ToArray();
        _changingLists = true;
        try { NotepadCombo.ItemsSource = pads; NotepadCombo.SelectedItem = pads.FirstOrDefault(pad => pad.Id == selected); }
        finally { _changingLists = false; }
    }

    /// <summary>
    /// Concurrent reads of one id share a single request. A reply is rejected if the account
    /// changed or the pad was deleted meanwhile. A cache entry written after this request started
    /// wins over the reply.
    /// </summary>
    private async Task<CloudNotepad> ReadNotepadAsync(string id)
    {
        if (_notepadLoads.TryGetValue(id, out var existing)) return await existing;
        var account = _accountVersion;
        var started = DateTime.UtcNow;
        var request = _api.GetNotepadAsync(id, _accountCts.Token);
        _notepadLoads[id] = request;
        try
        {
            var pad = await request;
            if (account != _accountVersion) throw new OperationCanceledException();
            if (_deletedNotepads.Contains(id)) throw new MaiMemoException("这个云词本已删除，请选择其他词本。");
            if (_notepadCache.TryGetValue(id, out var cached) && cached.Loaded > started) return cached.Notepad;
            CacheNotepad(pad);
            return pad;
        }
        finally { if (_notepadLoads.GetValueOrDefault(id) == request) _notepadLoads.Remove(id); }
    }

    /// <summary>
    /// The version, word and pad are captured at the start. Results are applied only if no newer
    /// call started and the word hasn't changed.
    /// </summary>
    private async Task UpdateMembershipAsync(bool force = false)
    {
        var version = ++_membershipVersion;
        var word = _word;
        var pad = NotepadCombo.SelectedItem as CloudNotepad;
        _membershipWord = _membershipPad = "";
        if (!_ready || !_allowCloud || !_tokens.HasToken)
        {
            AddButton.IsEnabled = _allowCloud && !_adding;
            return;
        }

        if (pad is null)
        {
            AddButton.Content = "＋ 新建词本并加入";
            AddButton.IsEnabled = !_adding && !_refreshing;
            EditNotepadButton.IsEnabled = false;
            return;
        }
        EditNotepadButton.IsEnabled = !_adding && !_refreshing;
        // Pending saves are keyed by pad id and the upper-cased word.
        if (_pendingNotepadWords.Contains((pad.Id, word.ToUpperInvariant())))
        {
            AddButton.Content = "正在保存…";
            AddButton.IsEnabled = false;
            return;
        }

        AddButton.Content = "正在加载词本…";
        AddButton.IsEnabled = false;
        try
        {
            CloudNotepad current;
            // A cached pad is used for 3 minutes unless force is set. One loaded 2 minutes ago is
            // reused; one loaded 4 minutes ago is fetched again.
            if (!force && _notepadCache.TryGetValue(pad.Id, out var cached) && DateTime.UtcNow - cached.Loaded < TimeSpan.FromMinutes(3))
                current = cached.Notepad;
            else
                current = await ReadNotepadAsync(pad.Id);
            if (version != _membershipVersion || word != _word) return;
            _membershipWord = word;
            _membershipPad = pad.Id;
            _isMember = MaiMemoClient.ContainsWord(current, word);
            AddButton.Content = _isMember ? "✓ 已收藏 · 点击移除" : "＋ 加入云词本";
            AddButton.ToolTip = (_isMember ? "从当前云词本移除这个单词" : "加入当前云词本") + $"（{ShortcutLabel("toggleWord")}）";
            // A member that is the pad's only word gets a warning tooltip in place of the usual
            // one.
            if (_isMember && NotepadContent.Words(current.Content).Count == 1)
                AddButton.ToolTip = "这是词本中的最后一个单词，移除时会询问是否删除整个词本。";
            AddButton.IsEnabled = !_adding && !_refreshing && ValidWord(word);
            UpdateRepeatedWordBanner();
        }
        catch (Exception ex)
        {
            // Errors from a superseded call are dropped so they don't overwrite the newer state.
            if (version != _membershipVersion) return;
            AddButton.Content = "重新加载词本";
            AddButton.IsEnabled = !_adding && !_refreshing;
            StatusText.Text = UserError(ex);
        }
    }
}
