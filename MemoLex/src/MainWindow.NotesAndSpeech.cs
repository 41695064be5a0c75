/*
 * Loads and shows a word's mnemonic notes, plays word and sentence pronunciation, runs the
 * first-use spotlight tour, opens the root/affix guide and morpheme practice, and fills the
 * related-words panels. A lookup calls LoadLocalAndCloudNotesAsync, which first renders locally
 * stored notes. When cloud use is allowed it resolves the word remotely, fetches notes and
 * phrases, caches them for five minutes, and writes cloud notes back to the local store. Version
 * counters and IsCurrentLookupRequest make stale async results return without touching the UI.
 * Speech flows from PlaySpeechAsync to PlayPronunciation through a temp MP3 file;
 * _pronunciationRequest, _pronunciationPlayer and _pronunciationFile track the single active
 * playback that StopPronunciation and ClearPronunciationPlayer tear down.
 */
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using MemoLex.Core;
using MemoLex.Desktop;
using MemoLex.Services;
using Clipboard = System.Windows.Clipboard;
using CloseMessageBox = System.Windows.MessageBox;
using Cursors = System.Windows.Input.Cursors;
using IOPath = System.IO.Path;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Orientation = System.Windows.Controls.Orientation;
using PixelFormat = System.Windows.Media.PixelFormat;

namespace MemoLex;

public partial class MainWindow
{
    /// <summary>
    /// Gathers the words that morpheme practice should favour: search history entries,
    /// stubborn-word spellings and every word in each cached notepad. The set ignores case, so
    /// "Export" and "export" count once, and blank entries are skipped.
    /// </summary>
    private HashSet<string> BuildPriorityWordSet()
    {
        var words = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in _preferences.SearchHistory)
        {
            if (!string.IsNullOrWhiteSpace(entry.Word)) words.Add(entry.Word);
        }
        // _stubbornWords may be null, in which case only history and notepads contribute.
        if (_stubbornWords != null)
        {
            foreach (var word in _stubbornWords.Words)
            {
                if (!string.IsNullOrWhiteSpace(word.Spelling)) words.Add(word.Spelling);
            }
        }
        // Only the notepad held in the second element of each cache value is used; the key and the
        // other element are discarded.
        foreach (var (_, (_, notepad)) in _notepadCache)
        {
            foreach (var entry in NotepadContent.Words(notepad.Content))
                words.Add(entry);
        }
        return words;
    }

    private void RootAffixGuideButton_Click(object sender, RoutedEventArgs e) => OpenRootAffixGuide();

    /// <summary>
    /// The guide gets callbacks for looking up a meaning, for loading a word with history recorded
    /// (the task is discarded, fire-and-forget), and for opening morpheme practice with no current
    /// word; focusEntryId is passed straight to the dialog builder.
    /// </summary>
    private void OpenRootAffixGuide(string? focusEntryId = null)
    {
        RootAffixGuideDialog.Build(
            this,
            _mnemonics,
            word => _dictionary.Lookup(word)?.DisplayMeaning,
            word => _ = LoadWordAsync(word, recordHistory: true),
            (form, meaning) => OpenMorphemePractice(form, meaning, "")
        ,
            focusEntryId).ShowDialog();
    }

    private void OpenMorphemePractice(string form, string meaning, string currentWord)
    {
        var group = MorphemeGroupPractice.Build(
            _mnemonics,
            form,
            meaning,
            currentWord,
            word => _dictionary.Lookup(word)?.DisplayMeaning,
            BuildPriorityWordSet());
        // A null group means too few words share this morpheme to build a practice set, so only
        // the status bar reports it.
        if (group == null)
        {
            StatusText.Text = $"「{form}」同根词数量不足，暂无法组成辨析练习。";
            return;
        }

        MemoLex.Desktop.MorphemeGroupPracticeDialog.Build(
            this,
            group,
            (word, accent) => PlaySpeechAsync(word, accent),
            word => _ = LoadWordAsync(word, recordHistory: true),
            _mistakeBook).ShowDialog();
        // ShowDialog blocks until the practice dialog closes, so this refresh sees anything the
        // practice changed, for example through the mistake book passed in.
        UpdateContextReviewButtons();
    }

    private string LocalNotesHint() => _displayedNotes.Length == 0
        ? "暂无助记，点击「编辑助记」添加。"
        : $"本地助记 · {_displayedNotes.Length} 条";

    /// <summary>
    /// Cancelling and replacing the previous source stops any earlier notes load; linking to the
    /// caller's token means either the caller or a newer load can cancel this one.
    /// </summary>
    private async Task LoadLocalAndCloudNotesAsync(string word, CancellationToken cancellation)
    {
        _notesCts?.Cancel();
        _notesCts?.Dispose();
        _notesCts = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        var token = _notesCts.Token;
        // Each load takes a new version; together with the account version snapshot,
        // IsCurrentLookupRequest later decides whether this result is still the one to show.
        var version = ++_notesVersion;
        var accountVersion = _accountVersion;
        var credential = _accountCredentialKey;
        // If the window's credential no longer matches the token store, the account changed
        // underneath, so the expiry check runs and nothing is rendered.
        if (credential != _tokens.CredentialKey)
        {
            CheckAccountExpiry();
            return;
        }
        // The key joins credential and lowercased word, e.g. "offline:export" when there is no
        // credential, so different accounts never share cached notes and case variants do.
        var cacheKey = (credential ?? "offline") + ":" + word.ToLowerInvariant();
        var accountKey = MnemonicAccountKey;

        // Local notes are shown immediately so the panel is filled before any network call
        // finishes.
        RenderNotes(word, _mnemonics.Get(word, accountKey));
        NotesHintText.Text = LocalNotesHint();

        if (!_allowCloud || !_tokens.HasToken)
        {
            SetAccountStatus(!_allowCloud ? "离线模式" : InactiveAccountStatus);
            StatusText.Text = "查词完成。";
            if (_mnemonics.LoadWarning != null)
                NotesHintText.Text += " · " + _mnemonics.LoadWarning;
            return;
        }

        NotesHintText.Text = "正在加载云端助记…";
        var studyStarted = false;
        var studyTask = Task.CompletedTask;
        try
        {
            IReadOnlyList<MemoPhrase> phrases = [];
            bool phrasesLoaded;
            Vocabulary? voc;
            IReadOnlyList<MemoNote> notes;
            // A cache entry is reused only while younger than five minutes: one loaded at 10:00:00
            // serves until just before 10:05:00, then a fresh fetch happens.
            if (_cloudCache.TryGetValue(cacheKey, out var cached) && DateTime.UtcNow - cached.Loaded < TimeSpan.FromMinutes(5))
            {
                voc = cached.Vocabulary;
                notes = cached.Notes;
                phrases = cached.Phrases;
                phrasesLoaded = cached.Board;
            }
            else
            {
                voc = await _api.ResolveWordAsync(word, token);
                token.ThrowIfCancellationRequested();
                if (!IsCurrentLookupRequest(word, version, accountVersion))
                    return;

                // The study-status load starts as soon as the vocabulary is known, so it runs
                // alongside the notes request.
                _vocabulary = voc;
                studyTask = LoadTodayStudyStatusAsync(word, voc);
                studyStarted = true;
                notes = voc == null ? [] : await _api.GetNotesAsync(voc.Id, token);
                token.ThrowIfCancellationRequested();
                if (!IsCurrentLookupRequest(word, version, accountVersion))
                    return;
                // Phrases are cached empty with the loaded flag set only when no vocabulary was
                // found, because there is then nothing to fetch phrases for; otherwise the flag
                // stays false until the phrase fetch succeeds.
                _cloudCache[cacheKey] = (DateTime.UtcNow, voc, notes, [], voc == null);
                phrasesLoaded = voc == null;
            }

            // Repeated here because the cache-hit branch skips the checks inside the network
            // branch.
            if (!IsCurrentLookupRequest(word, version, accountVersion))
                return;

            _vocabulary = voc;
            // Only the cache-hit path reaches this with the study load not yet started.
            if (!studyStarted)
            {
                studyTask = LoadTodayStudyStatusAsync(word, voc);
                studyStarted = true;
            }

            SetAccountStatus("已连接");

            // Blank cloud notes are dropped before conversion, so a word whose cloud notes are all
            // empty falls through to the local view.
            var records = notes.Where(note => !string.IsNullOrWhiteSpace(note.Text))
                .Select(note => ToStoredMnemonic(note, accountKey))
                .ToArray();
            if (records.Length > 0)
            {
                RenderNotes(word, records, true);
                NotesHintText.Text = $"云端助记 · {records.Length} 条";
                try
                {
                    // Cloud notes are copied into the local store for this account; a disk or
                    // permission failure only appends a hint, and the cloud notes stay on screen.
                    if (accountKey != null) _mnemonics.SaveCloud(word, records, accountKey);
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                {
                    NotesHintText.Text += " · 未能保存到本机";
                }
            }
            else
            {
                // An empty cloud result is recorded for the account, then the panel is re-rendered
                // from the local store.
                if (accountKey != null) _mnemonics.SaveCloud(word, [], accountKey);
                RenderNotes(word, _mnemonics.Get(word, accountKey));
                NotesHintText.Text = LocalNotesHint();
            }
            StatusText.Text = "查词完成";

            if (voc != null && accountKey != null)
            {
                // Phrases are fetched after notes, and only when no earlier fetch for this cache
                // entry has succeeded.
                if (!phrasesLoaded)
                {
                    try
                    {
                        phrases = await _api.GetPhrasesAsync(voc.Id, token);
                        token.ThrowIfCancellationRequested();
                        if (!IsCurrentLookupRequest(word, version, accountVersion))
                            return;
                        phrasesLoaded = true;
                        // The cache entry is refreshed with the phrases and the loaded flag, so a
                        // repeat lookup within five minutes skips this request.
                        _cloudCache[cacheKey] = (DateTime.UtcNow, voc, notes, phrases, true);
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is rethrown so the outer handler ends the method quietly
                        // instead of the phrase catch swallowing it.
                        throw;
                    }
                    catch (Exception)
                    {
                        // Notes are the primary lookup result; phrase sync can recover later.
                    }
                }
                // The current-request check runs again so cached phrases are not merged for a word
                // the user has already left.
                if (phrasesLoaded && IsCurrentLookupRequest(word, version, accountVersion))
                {
                    var cloudRecords = phrases.Select(p => new CloudPhraseRecord(p.Id, p.Text, p.Interpretation, p.Origin, p.Tags)).ToArray();
                    _contextSentences.MergeCloud(word, cloudRecords, accountKey);
                    RenderSavedContexts(word);
                    RefreshExampleSaveButtons();
                    UpdateContextCaptureBanner(word);
                    UpdateContextReviewButtons();
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error)
        {
            // A failure from a superseded request is ignored so it cannot overwrite the newer
            // word's hints or account status.
            if (!IsCurrentLookupRequest(word, version, accountVersion))
                return;
            NotesHintText.Text = LocalNotesHint() + " · " + UserError(error);
            SetAccountError(error);
            // When the study load never started, its failure is reported directly so that part of
            // the UI does not wait forever.
            if (!studyStarted) FailTodayStudyLookup(word, error);
        }
        finally
        {
            // The study task is awaited on every exit path, including early returns; it is
            // Task.CompletedTask when it never started.
            await studyTask;
        }
    }

    private void EditNotesButton_Click(object sender, RoutedEventArgs e)
    {
        // Edits the first displayed note, or a new one when none are shown.
        OpenMnemonicEditor(_displayedNotes.FirstOrDefault());
    }

    private void OpenMnemonicEditor(StoredMnemonic? original)
        => CreateMnemonicEditor(original)?.ShowDialog();

    /// <summary>
    /// Returns null when the window is not ready or the current word is invalid. Word, account
    /// version and account key are captured now so the save callback targets the word that was open
    /// even if the user navigates away.
    /// </summary>
    internal Window? CreateMnemonicEditor(StoredMnemonic? original)
    {
        if (!_ready || !ValidWord(_word)) return null;
        var word = _word;
        var account = _accountVersion;
        var accountKey = MnemonicAccountKey;
        // A new note gets an id of "local:" plus a 32-hex-digit GUID and the root/affix type.
        var note = original ?? new StoredMnemonic("local:" + Guid.NewGuid().ToString("N"),
            "词根词缀", "", null, "local", null);
        // Bumping the version and cancelling the notes source ends any in-flight load, so its late
        // result is not treated as current while the editor is open.
        _notesVersion++;
        _notesCts?.Cancel();
        NotesHintText.Text = LocalNotesHint();
        // The primary part of speech, taken from the dictionary meaning, is passed to the editor.
        var pos = MnemonicParts.ExtractPrimaryPos(_dictionary.Lookup(word)?.DisplayMeaning);
        return MnemonicEditor.Build(
            this,
            word,
            note.NoteType,
            note.Text,
            _allowCloud && _tokens.HasToken,
            (typeName, content, syncCloud) =>
                SaveLocalMnemonicAsync(word, account, accountKey, note, typeName, content, syncCloud),
            pos,
            focusEntryId => OpenRootAffixGuide(focusEntryId));
    }

    internal bool IsOnboardingOpen => _onboardingTour?.IsActive ?? false;

    /// <summary>
    /// Refuses to start while a tour is already open, before the window is ready, or while adding
    /// or refreshing. Non-word views are closed first so the highlighted controls are on screen.
    /// </summary>
    internal void StartOnboarding()
    {
        if (IsOnboardingOpen || !_ready || _adding || _refreshing) return;
        if (_viewTarget != ViewTarget.Word)
        {
            CancelChineseSearch();
            // 翻译可能异步运行；先切回词条区再高亮词条操作，避免用户在错误页面看到引导。
            CancelTranslation();
            _viewTarget = ViewTarget.Word;
            ResultScroll.Visibility = Visibility.Visible;
            TranslationView.Visibility = Visibility.Collapsed;
            ChineseSearchView.Visibility = Visibility.Collapsed;
        }
        // The scroll offset is saved so the completion callback can put the result view back where
        // it was.
        var originalOffset = ResultScroll.VerticalOffset;

        // Each step supplies a function returning the controls to spotlight, so they are looked up
        // when the step is shown rather than now.
        var steps = new[]
        {
            new OnboardingStep(
                "查单词，再试试能否想起它",
                "在搜索框输入 export 查释义，也可以输入「出口」反查英文。打开「先回想」后，再查同一个词时会先遮住释义，想好后按空格揭晓。",
                () => [SearchHeadingRow, SearchBox], SpotlightPlacement.Right),
            new OnboardingStep(
                "拆开 export，记住一组词",
                "在词条的「我的助记」里点「词根入门」。port 表示「搬运」。加上向外的 ex-，export 就是「出口」。换成向内的 im-，import 就是「进口」。",
                () => [RootAffixGuideButton], SpotlightPlacement.Left, onPrevious: () =>
                {
                    // Going back from the second step leaves recall mode, which the first step's
                    // text invites the user to turn on.
                    if (_recallModeActive) StopRecallMode();
                }),
            new OnboardingStep(
                "把读过的句子变成填空题",
                "用「段落翻译」或「截图翻译」读文章。右键点击重点生词，选「收藏所在例句」。在「我的例句」点「开始自测」，从四个选项里填回原词。",
                () => [MySentencesButton], SpotlightPlacement.Right),
            new OnboardingStep(
                "把生词带到墨墨里复习",
                "登录墨墨后，在这里选好云词本，再到词条页点「加入云词本」。想今天就学，点「今日新学」，随后可在「今日学习」查看。",
                () => [CloudNotepadCard], SpotlightPlacement.Right)
        };

        // On completion the tour reference is cleared, the scroll position is restored, completion
        // is saved to preferences, and any pending update notice is queued after the tour.
        _onboardingTour = new SpotlightTourController(OnboardingHost, steps, () =>
        {
            _onboardingTour = null;
            ResultScroll.ScrollToVerticalOffset(originalOffset);
            _preferences.OnboardingCompleted = true;
            _preferences.Save();
            QueuePendingUpdateNotice();
        });
        _onboardingTour.Start();
    }

    private bool HandleOnboardingKey(Key key) => _onboardingTour?.HandleKey(key) == true;

    /// <summary>
    /// Closing the window during the tour still marks onboarding as completed before the tour is
    /// stopped.
    /// </summary>
    private void StopOnboardingOnExit()
    {
        if (_onboardingTour != null)
        {
            _preferences.OnboardingCompleted = true;
            _onboardingTour.Stop();
            _onboardingTour = null;
        }
    }

    private async void SpeakButton_Click(object sender, RoutedEventArgs e)
    {
        var word = _word;
        // Speaking is allowed only in the word or examples view; any sender other than the British
        // button plays American pronunciation.
        if (_viewTarget is not (ViewTarget.Word or ViewTarget.Examples) || !ValidWord(word)) return;
        var accent = sender == SpeakBritishButton
            ? EnglishAccent.British
            : EnglishAccent.American;
        await PlaySpeechAsync(word, accent);
    }

    private async Task SpeakExampleAsync(Button button, string sentence)
    {
        // Returning for a disabled button stops a second click from starting another load while
        // one is running.
        if (!button.IsEnabled || string.IsNullOrWhiteSpace(sentence)) return;
        var rotation = new RotateTransform();
        var icon = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse("M 11,6 A 5,5 0 1 1 6,1"),
            Width = 12,
            Height = 12,
            Stroke = Brush("#087FAF"),
            StrokeThickness = 1.5,
            RenderTransform = rotation,
            RenderTransformOrigin = new Point(.5, .5),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 0)
        };
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(icon);
        content.Children.Add(new TextBlock { Text = "朗读", VerticalAlignment = VerticalAlignment.Center });
        // The spinner only rotates when client-area animation is on and high contrast is off;
        // otherwise the static arc is shown.
        if (SystemParameters.ClientAreaAnimation && !SystemParameters.HighContrast)
            rotation.BeginAnimation(
                RotateTransform.AngleProperty,
                new System.Windows.Media.Animation.DoubleAnimation(0, 360, TimeSpan.FromMilliseconds(850))
                { RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever });
        var originalContent = button.Content;
        button.IsEnabled = false;
        button.Content = content;
        AutomationProperties.SetName(button, "正在加载例句语音");
        try
        {
            await PlaySpeechAsync(sentence, EnglishAccent.American, isSentence: true);
        }
        finally
        {
            rotation.BeginAnimation(RotateTransform.AngleProperty, null);
            button.Content = originalContent;
            button.ClearValue(AutomationProperties.NameProperty);
            button.IsEnabled = true;
        }
    }

    /// <summary>
    /// Any current playback is stopped first, so at most one pronunciation request or player is
    /// active. The token source is stored in _pronunciationRequest so a later StopPronunciation or
    /// new request can cancel this download.
    /// </summary>
    private async Task PlaySpeechAsync(string text, EnglishAccent accent, bool isSentence = false)
    {
        StopPronunciation();
        if (!_allowCloud)
        {
            StatusText.Text = "离线时无法播放语音。";
            return;
        }

        var label = isSentence ? "例句" : AccentLabel(accent);
        using var request = new CancellationTokenSource();
        _pronunciationRequest = request;
        StatusText.Text = isSentence ? "正在加载例句语音…" : "正在加载发音…";
        try
        {
            var audio = isSentence
                ? await _pronunciation.DownloadSentenceAsync(text, request.Token)
                : await _pronunciation.DownloadAsync(text, accent, request.Token);
            // A newer request or stop may have cancelled this one during the download; its audio
            // is then discarded.
            if (request.IsCancellationRequested) return;
            if (audio == null)
            {
                StatusText.Text = "在线语音暂不可用，请稍后重试。";
                return;
            }
            PlayPronunciation(audio, label);
        }
        catch (OperationCanceledException) when (request.IsCancellationRequested)
        {
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or InvalidOperationException or NotSupportedException)
        {
            if (!request.IsCancellationRequested)
            {
                ClearPronunciationPlayer();
                StatusText.Text = "未能播放语音，请稍后重试。";
            }
        }
        finally
        {
            // The field is cleared only if it still points at this request, so a newer request
            // that replaced it keeps its own entry.
            if (ReferenceEquals(_pronunciationRequest, request)) _pronunciationRequest = null;
        }
    }

    private void PlayPronunciation(byte[] audio, string label)
    {
        // A GUID file name and FileMode.CreateNew mean an existing file with the same name makes
        // the open throw rather than be overwritten.
        var path = IOPath.Combine(IOPath.GetTempPath(), $"MemoLex-{Guid.NewGuid():N}.mp3");
        // 临时文件紧贴写入，最大化缩小其它进程先行创建同名文件的时间窗口。
        using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write))
        {
            // The path is recorded before writing, so if the write fails the caller's error
            // handling can still delete the partial file.
            _pronunciationFile = path;
            stream.Write(audio);
        }
        var player = _pronunciationPlayer = new System.Windows.Media.MediaPlayer();
        var playingText = "正在播放" + label;
        // Every handler checks that this player is still the current one, so events from a
        // replaced or stopped player are ignored.
        player.MediaOpened += (_, _) =>
        {
            if (ReferenceEquals(_pronunciationPlayer, player))
                StatusText.Text = playingText;
        };
        player.MediaEnded += (_, _) =>
        {
            if (!ReferenceEquals(_pronunciationPlayer, player)) return;
            ClearPronunciationPlayer();
            // The finished message replaces the status only if it still shows this playback's
            // text, so messages set meanwhile are kept.
            if (StatusText.Text == playingText) StatusText.Text = label + "播放完毕";
        };
        player.MediaFailed += (_, _) =>
        {
            if (!ReferenceEquals(_pronunciationPlayer, player)) return;
            ClearPronunciationPlayer();
            StatusText.Text = "未能播放语音，请稍后重试。";
        };
        player.Open(new Uri(path));
        player.Play();
    }

    private void StopPronunciation()
    {
        _pronunciationRequest?.Cancel();
        _pronunciationRequest = null;
        ClearPronunciationPlayer();
    }

    /// <summary>
    /// Closes the player and deletes the temp file; a delete that fails for disk or permission
    /// reasons leaves the file behind without error.
    /// </summary>
    private void ClearPronunciationPlayer()
    {
        var player = _pronunciationPlayer;
        _pronunciationPlayer = null;
        player?.Close();
        var file = _pronunciationFile;
        if (file == null) return;
        _pronunciationFile = null;
        try { File.Delete(file); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static string AccentLabel(EnglishAccent accent) =>
        accent == EnglishAccent.American ? "美音" : "英音";

    /// <summary>
    /// Panels and toggle labels are reset and contrast buttons hidden before the lookup, so the
    /// previous word's relations never show for the new word.
    /// </summary>
    private async Task LoadRelationsAsync(string word, int version, CancellationToken cancellation)
    {
        SynonymsPanel.Children.Clear();
        SimilarPanel.Children.Clear();
        DerivativesPanel.Children.Clear();
        PhrasesPanel.Children.Clear();
        SynonymsToggle.Content = "近义词…";
        SimilarToggle.Content = "形近词…";
        DerivativesToggle.Content = "派生词…";
        PhrasesToggle.Content = "常用短语…";
        SynonymContrastButton.Visibility = Visibility.Collapsed;
        SimilarContrastButton.Visibility = Visibility.Collapsed;

        WordRelations? relations;
        try { relations = await _related.LookupAsync(word, cancellation); }
        catch (OperationCanceledException)
        {
            return;
        }
        catch
        {
            // Any non-cancellation failure is treated as having no relations, so the panels are
            // still rendered with their empty state.
            relations = null;
        }
        // A newer word version or a cancellation means this result is stale and the panels stay
        // cleared.
        if (version != _wordVersion || cancellation.IsCancellationRequested) return;

        // With null relations the lifted comparison is false, so the contrast buttons stay
        // collapsed; they appear only when at least one synonym or similar word exists.
        SynonymContrastButton.Visibility = relations?.Synonyms.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        SimilarContrastButton.Visibility = relations?.Similar.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        RenderRelatedWords(SynonymsPanel, SynonymsToggle, "近义词", relations?.Synonyms, "synonym");
        RenderRelatedWords(SimilarPanel, SimilarToggle, "形近词", relations?.Similar, "similar");
        RenderRelatedWords(DerivativesPanel, DerivativesToggle, "派生词", relations?.Derivatives, null);
        RenderRelatedWords(PhrasesPanel, PhrasesToggle, "常用短语", relations?.Phrases, null);
    }

    /// <summary>
    /// Each contrast button passes the same kind string its relations panel used, "synonym" here
    /// and "similar" below.
    /// </summary>
    private async void SynonymContrastButton_Click(object? sender, RoutedEventArgs e)
    {
        if (ValidWord(_word))
            await OpenWordContrastAsync(_word, "synonym");
    }

    private async void SimilarContrastButton_Click(object? sender, RoutedEventArgs e)
    {
        if (ValidWord(_word))
            await OpenWordContrastAsync(_word, "similar");
    }
}
