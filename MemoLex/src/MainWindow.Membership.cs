/*
 * Keeps the add button and notepad picker in step with whether the current word is in the selected
 * cloud notepad. UpdateMembershipAsync gets a notepad snapshot from a three-minute cache or
 * through ReadNotepadAsync, which shares one in-flight request per id through _notepadLoads.
 * Results are dropped when _membershipVersion, _word or _accountVersion has moved on in the
 * meantime. Edits and deletions made in the notepad editor come back through ApplyNotepadSnapshot
 * and RemoveNotepadSnapshot, which rebuild the combo's items while _changingLists is set. The
 * _adding and _refreshing flags gate the button states.
 */
using System.Windows;
using System.Windows.Controls;
using MemoLex.Core;
using MemoLex.Desktop;
using MemoLex.Services;

namespace MemoLex;

public partial class MainWindow
{
    private async Task OpenExamExamplesAsync(string paperType)
    {
        // The flag is raised only while the combo selection is set here. First throws if paperType
        // matches no PaperTypeChoice.All entry.
        _changingExampleFilter = true;
        ExamplePaperCombo.SelectedItem = PaperTypeChoice.All.First(type => type.Value == paperType);
        _changingExampleFilter = false;
        _preferences.ExamplePaperType = paperType;
        _preferences.Save();
        await LoadExamplesAsync(loadFirst: true, includeExperimental: true);
    }

    /// <summary>
    /// Marking the id deleted makes a pending ReadNotepadAsync for it throw instead of returning.
    /// Bumping _membershipVersion makes any running UpdateMembershipAsync discard its result.
    /// </summary>
    private void RemoveNotepadSnapshot(string id)
    {
        _deletedNotepads.Add(id);
        _notepadCache.Remove(id);
        _membershipVersion++;
        _membershipWord = _membershipPad = "";
        var remaining = NotepadCombo.Items.Cast<CloudNotepad>().Where(pad => pad.Id != id).ToArray();
        _changingLists = true;
        try
        {
            NotepadCombo.ItemsSource = remaining;
            // Selects the first remaining pad, or null when none are left, so the saved NotepadId
            // below also becomes null.
            NotepadCombo.SelectedItem = remaining.FirstOrDefault();
        }
        finally { _changingLists = false; }
        _preferences.NotepadId = (NotepadCombo.SelectedItem as CloudNotepad)?.Id;
        _preferences.Save();
        CloudDetailText.Text = remaining.Length == 0 ? "还没有云词本，点击新建" : $"{remaining.Length} 个云词本";
        StatusText.Text = "云词本已删除。";
    }

    /// <summary>
    /// Fetch time is stored in UTC for the three-minute freshness check and for ReadNotepadAsync's
    /// newer-snapshot check.
    /// </summary>
    private void CacheNotepad(CloudNotepad pad) =>
        _notepadCache[pad.Id] = (DateTime.UtcNow, pad);

    /// <summary>
    /// Swaps in the pad with the matching id and reselects the previously selected id. If that id
    /// is not in the list, only the cache changes.
    /// </summary>
    private void ApplyNotepadSnapshot(CloudNotepad updated)
    {
        CacheNotepad(updated);
        var selected = (NotepadCombo.SelectedItem as CloudNotepad)?.Id;
        var pads = NotepadCombo.Items.Cast<CloudNotepad>()
            .Select(pad => pad.Id == updated.Id ? updated : pad).ToArray();
        _changingLists = true;
        try
        {
            NotepadCombo.ItemsSource = pads;
            NotepadCombo.SelectedItem = pads.FirstOrDefault(pad => pad.Id == selected);
        }
        finally { _changingLists = false; }
    }

    private async Task<CloudNotepad> ReadNotepadAsync(string id)
    {
        // Concurrent callers for the same id await one shared task instead of issuing a second
        // request.
        if (_notepadLoads.TryGetValue(id, out var running)) return await running;
        var account = _accountVersion;
        var started = DateTime.UtcNow;
        var request = _api.GetNotepadAsync(id, _accountCts!.Token);
        _notepadLoads[id] = request;
        try
        {
            var pad = await request;
            // A switch of account while waiting is reported as cancellation, so the old account's
            // data is never returned.
            if (account != _accountVersion) throw new OperationCanceledException();
            if (_deletedNotepads.Contains(id))
                throw new MaiMemoException("这个云词本已删除，请选择其他词本。");
            // A snapshot cached after this request started wins. For example, if the request
            // starts at t=0s and the editor caches an update at t=2s, the cached pad is returned
            // and the fetched one is discarded.
            if (_notepadCache.TryGetValue(id, out var newer) && newer.FetchedAt > started) return newer.Pad;
            CacheNotepad(pad);
            return pad;
        }
        finally
        {
            // Removes the entry only if it is still this request, so a newer request stored under
            // the same id is not evicted.
            if (_notepadLoads.GetValueOrDefault(id) == request) _notepadLoads.Remove(id);
        }
    }

    private async Task UpdateMembershipAsync(bool force = false)
    {
        // Each call takes a new version number, and earlier calls compare against it to drop their
        // results.
        var version = ++_membershipVersion;
        var word = _word;
        var pad = NotepadCombo.SelectedItem as CloudNotepad;
        // Cleared until this call confirms which word and pad the button state refers to.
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

        // Pending saves are keyed by pad id and the upper-cased word, so a save already in flight
        // for this word locks the button.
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
            var cached = _notepadCache.TryGetValue(pad.Id, out var entry);
            // The cache is used only when force is false and the entry is under three minutes old.
            // A snapshot fetched 2m59s ago is reused, while one fetched 3m ago is read again.
            var snapshot = !force && cached && DateTime.UtcNow - entry.FetchedAt < TimeSpan.FromMinutes(3)
                ? entry.Pad
                : await ReadNotepadAsync(pad.Id);
            // A newer call or a word change makes this result stale, so the button is left to the
            // newer call.
            if (version != _membershipVersion || word != _word) return;
            _membershipWord = word;
            _membershipPad = pad.Id;
            _isMember = MaiMemoClient.ContainsWord(snapshot, word);
            AddButton.Content = _isMember ? "✓ 已收藏 · 点击移除" : "＋ 加入云词本";
            AddButton.ToolTip = (_isMember ? "从当前云词本移除这个单词" : "加入当前云词本") + "（" + ShortcutLabel("toggleWord") + "）";
            // When the word is the last one in the notepad, the shortcut tooltip is replaced with
            // a deletion warning.
            if (_isMember && NotepadContent.Words(snapshot.Content).Count == 1)
                AddButton.ToolTip = "这是词本中的最后一个单词，移除时会询问是否删除整个词本。";
            AddButton.IsEnabled = !_adding && !_refreshing && ValidWord(word);
            UpdateRepeatedWordBanner();
        }
        catch (Exception error)
        {
            // Only the latest call reports errors, so an outdated failure cannot overwrite a newer
            // state.
            if (version != _membershipVersion) return;
            AddButton.Content = "重新加载词本";
            AddButton.IsEnabled = !_adding && !_refreshing;
            StatusText.Text = UserError(error);
        }
    }

    private async void EditNotepadButton_Click(object sender, RoutedEventArgs e)
    {
        // Re-entry guard: the editor does not open while a write or refresh runs, or when no
        // notepad is selected.
        if (_adding || _refreshing || NotepadCombo.SelectedItem is not CloudNotepad selected) return;
        _adding = true;
        SetCloudWriteBusy(true);
        AddButton.IsEnabled = false;
        try
        {
            // Fetches the full notepad directly, bypassing the cache and shared loads, then caches
            // it.
            var full = await _api.GetNotepadAsync(selected.Id);
            CacheNotepad(full);
            NotepadEditor.Build(this, full, _api,
                updated =>
                {
                    ApplyNotepadSnapshot(updated);
                    StatusText.Text = "云词本修改已保存。";
                },
                _dictionary,
                word => LoadWordAsync(word, true, true, null, false, false),
                RemoveNotepadSnapshot,
                ConfirmNotepadDeletion,
                _onlineDictionary,
                (w, words, persist) =>
                {
                    // Flashcard progress is stored per notepad id. With persist false nothing is
                    // loaded and the session starts fresh.
                    var scopeKey = "notepad:" + full.Id;
                    var snapshot = persist
                        ? FlashcardProgressStore.Load(_tokens.ProfileDirectory, scopeKey)
                        : null;
                    StubbornFlashcards.Build(w, words, _dictionary, _onlineDictionary,
                        word => _mnemonics.Get(word, MnemonicAccountKey).FirstOrDefault()?.Text,
                        snapshot,
                        value => FlashcardProgressStore.Save(_tokens.ProfileDirectory, scopeKey, value),
                        () => FlashcardProgressStore.Remove(_tokens.ProfileDirectory, scopeKey),
                        persist,
                        full.Title + " · 卡片自测",
                        (text, accent) => PlaySpeechAsync(text, accent, false),
                        word => _mnemonics.Get(word, MnemonicAccountKey),
                        _mnemonics,
                        _preferences,
                        _spellingMistakes,
                        _contextSentences).ShowDialog();
                }).ShowDialog();
        }
        catch (Exception error) { ShowError(error); }
        finally
        {
            _adding = false;
            SetCloudWriteBusy(false);
            // Membership is re-checked afterwards because the editor may have changed or deleted
            // the notepad.
            await UpdateMembershipAsync();
        }
    }

    /// <summary>
    /// Non-null only when the stored credential key equals the token store's current one and an
    /// active account exists. The key combines the account id and the credential key.
    /// </summary>
    private string? MnemonicAccountKey => _accountCredentialKey is not null &&
        _accountCredentialKey == _tokens.CredentialKey && _tokens.ActiveAccount is { } account
            ? account.Id + ":" + _accountCredentialKey : null;
}
