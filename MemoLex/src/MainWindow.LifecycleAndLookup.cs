/*
 * Runs the main window's lifetime and its word lookup. The constructor stores the services,
 * creating any optional one that was not passed in, and sets the controls' starting state. It then
 * wires window events: Loaded starts the clocks and runs InitializeAsync, Closed tears everything
 * down, and OnClosing may send the window to the tray instead of closing it. LoadWordAsync cancels
 * the previous lookup and raises _wordVersion. It shows the local dictionary entry at once, then
 * waits on notes, relations, membership, examples and an optional online definition together. The
 * version counters let late results from a replaced lookup be dropped; LoadExamplesAsync pages
 * exam sentences the same way.
 */
using System.ComponentModel;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using MemoLex.Core;
using MemoLex.Services;
using MemoLex.Desktop;

namespace MemoLex;

public partial class MainWindow : Window
{
    // ---- Services, set by the constructor ----
    private readonly Preferences _preferences;
    private readonly TokenStore _tokens;
    private readonly LocalDictionary _dictionary;
    private readonly ExampleSentenceClient _examples;
    private readonly MaiMemoClient _api;
    private readonly RelatedWords _related;
    private readonly TranslationClient _translation;
    private readonly OnlineDictionaryClient _onlineDictionary;
    private readonly ChineseReverseSearch _chinese;
    private readonly MnemonicStore _mnemonics;
    /// <summary>
    /// Optional, and not readonly like the other services; whatever it holds is disposed when the
    /// window closes.
    /// </summary>
    private UpdateManager? _updates;
    /// <summary>
    /// When _allowCloud is false, the status shows offline mode, no online definition is fetched
    /// and the example list shows a hint. Only _desktopIntegration enables the tray, double-copy,
    /// onboarding and close-to-tray handling.
    /// </summary>
    private readonly bool _allowCloud, _desktopIntegration;

    // ---- Window state ----
    private bool _ready, _initializing, _navigating, _editingSettings, _exitRequested;
    /// <summary>
    /// _useNativeResize and the other flags here are plain UI state; the ones used in this file are
    /// set and cleared around the steps that read them.
    /// </summary>
    private bool _changingExampleFilter, _changingLists, _screenTranslating, _updateChecksStarted, _useNativeResize;
    /// <summary>
    /// A lookup sets this to Word, or to the restored entry's target. A recorded example-filter
    /// change sets it to Examples.
    /// </summary>
    private ViewTarget _viewTarget = ViewTarget.Word;
    /// <summary>
    /// The last state that was not Minimized, so RestoreWindow can bring a minimized window back to
    /// Normal or Maximized as it was.
    /// </summary>
    private WindowState _restoreState = WindowState.Normal;
    /// <summary>
    /// ResizeHook and HotkeyHook are added to _source and are removed from it when the window
    /// closes.
    /// </summary>
    private HwndSource? _source, _resizeSurface;
    private System.Windows.Shapes.Rectangle? _resizeFace;
    private NativeRect _resizeMonitor;
    private TrayIcon? _tray;
    private HoverLookupController? _hover;
    private IDisposable? _doubleCopy;
    private QuickLookupBar? _quickLookupBar;
    private HaiciDictionaryWindow? _haiciWindow;
    private SpotlightTourController? _onboardingTour;
    private Window? _updateNotice, _stubbornDialog;
    private UpdateRelease? _pendingUpdateNotice;
    private System.Windows.Threading.DispatcherTimer? _recallTimer, _examCountdownTimer, _studyDayTimer, _accountTimer;
    private IDisposable? _accountWatcher;

    // ---- Account ----
    private string? _accountCredentialKey;
    private int _accountVersion;
    private bool _accountAuthenticated, _accountRejected;

    // ---- Word page ----
    private int _wordVersion, _notesVersion, _membershipVersion;
    /// <summary>
    /// While _adding is true, each new lookup leaves AddButton disabled.
    /// </summary>
    private bool _adding, _refreshing, _isMember, _recallModeActive;
    private DateTime _recallStartedAt;
    private Vocabulary? _vocabulary;
    private PendingWordContext? _pendingContext;
    /// <summary>
    /// Each word lookup replaces _lookupCts. The example loader links its own source to it, so
    /// cancelling a lookup also stops that word's example page.
    /// </summary>
    private CancellationTokenSource? _lookupCts, _notesCts, _suggestionCts, _chineseCts, _clipboardCts, _translationCts;
    private int _translationVersion;
    private CancellationTokenSource? _pronunciationRequest;
    private string? _pronunciationFile;
    private System.Windows.Media.MediaPlayer? _pronunciationPlayer;

    // ---- Exam examples ----
    private int _exampleVersion, _exampleOffset, _exampleTotal;
    /// <summary>
    /// _examplesLoading blocks a second "load more" request while one is running. A reset load
    /// ignores it and supersedes the running request through _exampleVersion.
    /// </summary>
    private bool _examplesLoading, _examplesLoaded, _examplesError, _examplesHaveMore;
    private CancellationTokenSource? _examplesCts;

    // ---- Stubborn words and today's study ----
    private StubbornWordList? _stubbornWords;
    private bool _stubbornLoading;
    private int _stubbornVersion, _stubbornLoaded, _stubbornTotal, _studyReadVersion;
    private string? _stubbornError, _studyLoadingWord, _studyWordInFlight;
    private DateTimeOffset? _stubbornFetched, _stubbornRetryAt;
    private Task? _stubbornTask;
    private CancellationTokenSource? _stubbornCts, _studyCts, _studyLoadCts;
    private DateOnly _studyDate;

    // ---- Account ----
    private CancellationTokenSource _accountCts = new();

    // ---- Chinese meaning reverse lookup ----
    private string _chineseQuery = "";
    private ChineseSearchResult[] _chineseItems = Array.Empty<ChineseSearchResult>();
    private int _chineseTotal;
    private bool _chineseReady;

    // ---- Under-cursor meaning bar ----
    private readonly HashSet<string> _hoverAdding = new(StringComparer.OrdinalIgnoreCase);

    // ---- Example contexts ----
    /// <summary>Durable local store for the study contexts pinned on each example.</summary>
    private readonly ContextSentenceStore _contextSentences = new();
    private readonly SpellingMistakeStore _spellingMistakes = new();
    private readonly MistakeBookStore _mistakeBook = new();
    /// <summary>
    /// Cleared together with the rendered examples in ResetExampleView, so it only holds buttons
    /// for the examples currently shown.
    /// </summary>
    private readonly List<(Button, string, string)> _exampleSaveButtons = new();
    // ---- Navigation history ----

    private readonly NavigationJournal<ViewState> _navigation = new(
        (a, b) => a.Target == b.Target && a.Target switch
        {
            ViewTarget.Translation => true,
            ViewTarget.ChineseSearch => a.Chinese?.Query == b.Chinese?.Query,
            _ => a.Word.Equals(b.Word, StringComparison.OrdinalIgnoreCase)
                 && a.Examples.PaperType == b.Examples.PaperType,
        }, 120);

    // ---- Cloud notepads ----
    private readonly Dictionary<string, (DateTime Loaded, CloudNotepad Notepad)> _notepadCache = new();
    private readonly Dictionary<string, Task<CloudNotepad>> _notepadLoads = new();
    private string _membershipWord = "";
    private string _membershipPad = "";
    private readonly HashSet<(string, string)> _pendingNotepadWords = new();
    private readonly HashSet<string> _deletedNotepads = new();
    /// <summary>
    /// Defaults to the modal dialog. As an internal settable delegate it can be replaced within the
    /// assembly without changing the call sites; the same pattern is used for the other Present and
    /// Confirm members below.
    /// </summary>
    internal Func<Window, CloudNotepad, int, bool> ConfirmNotepadDeletion { get; set; }
        = NotepadDeletionDialog.Confirm;
    private StoredMnemonic[] _displayedNotes = Array.Empty<StoredMnemonic>();

    // ---- Pronunciation ----
    private readonly PronunciationClient _pronunciation = new();

    private readonly HashSet<int> _registeredHotkeys = new();
    private readonly StubbornWordRotation _stubbornRotation = new();
    internal Action<Window> PresentStubbornWords { get; set; } = dialog => dialog.ShowDialog();
    private readonly Dictionary<string, StudyWordSnapshot> _todayStudyStates
        = new(StringComparer.OrdinalIgnoreCase);
    internal Func<Window, string, bool> ConfirmTodayStudy { get; set; }
        = TodayStudyConfirmationDialog.Confirm;
    // ---- Sentence translation ----
    private string _translatedText = "";
    private string _translatedSource = "";
    private string _translatedProvider = "";
    private string _lastTranslationSourceLabel = "段落翻译";

    // ---- Extracted vocabulary ----
    private readonly List<ExtractedVocabularyItem> _extractedWords = new();
    private readonly HashSet<string> _selectedExtracted = new(StringComparer.OrdinalIgnoreCase);
    internal Action<Window> PresentUpdateNotice { get; set; }
        = dialog => dialog.ShowDialog();
    /// <summary>
    /// Keys compare case-insensitively, so "Word" and "word" share one cached cloud entry.
    /// </summary>
    private readonly Dictionary<string, (DateTime Loaded, Vocabulary Vocabulary, IReadOnlyList<MemoNote> Notes, IReadOnlyList<MemoPhrase> Phrases, bool Board)> _cloudCache
        = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The normalized word of the most recent valid lookup; LoadExamplesAsync reads it when it
    /// starts a page.
    /// </summary>
    private string _word = "";

    // ---- Exam example sentences ----
    private readonly List<ExampleSentence> _shownExamples = new();
    /// <summary>
    /// Recorded by ResetExampleView, so it names the filter the visible example list was loaded
    /// with, even after the combo changes.
    /// </summary>
    private string _displayedPaperType = "ALL";
    internal Func<Window, Preferences, CloseChoice?> ChooseCloseAction { get; set; }
        = CloseBehaviorDialog.Ask;

    /// <summary>
    /// The optional services fall back to instances built on the required ones; RelatedWords and
    /// ChineseReverseSearch, for example, reuse the same LocalDictionary.
    /// </summary>
    internal MainWindow(Preferences preferences, TokenStore tokens, LocalDictionary dictionary,
        ExampleSentenceClient examples, bool allowCloud = true, bool desktopIntegration = false,
        MaiMemoClient? api = null, RelatedWords? related = null,
        TranslationClient? translation = null, ChineseReverseSearch? chinese = null,
        MnemonicStore? mnemonics = null, UpdateManager? updates = null)
    {
        _preferences = preferences;
        _tokens = tokens;
        _dictionary = dictionary;
        _examples = examples;
        _allowCloud = allowCloud;
        _desktopIntegration = desktopIntegration;
        _updates = updates;
        // The client is created first so it can be given the token store's current credential key
        // and have its authentication event subscribed before any request runs.
        _api = api ?? new MaiMemoClient(_tokens);
        _accountCredentialKey = _tokens.CredentialKey;
        _api.ExpectedCredentialKey = _accountCredentialKey;
        _api.AuthenticationResult += OnApiAuthenticationResult;
        _related = related ?? new RelatedWords(_dictionary);
        _translation = translation ?? new TranslationClient();
        _onlineDictionary = new OnlineDictionaryClient(_translation);
        _chinese = chinese ?? new ChineseReverseSearch(_dictionary);
        // Links the related-words service to the same reverse-search instance the window keeps,
        // whether that instance was injected or created here.
        _related.AttachChineseSearch(_chinese);
        _mnemonics = mnemonics ?? new MnemonicStore();
        // Runs before InitializeComponent, so the theme is set before the XAML controls are
        // created.
        ThemeManager.Apply(_preferences.ThemeMode);
        InitializeComponent();
        UpdateThemeToggleIcon();
        SyncRecallModeToggle();
        RestoreStubbornWords();
        Activated += (_, _) =>
        {
            // Ignored until InitializeAsync has finished, because the stubborn-word refresh needs
            // the loaded dictionaries.
            if (_ready) RefreshStubbornWordsAsync(false);
        };
        RoundedWindow.Attach(this);
        RootFrame.SizeChanged += (_, e) => UpdateResponsiveLayout(e.NewSize);
        UpdateShortcutHints();
        ExamplePaperCombo.ItemsSource = PaperTypeChoice.All;
        ExamplePaperCombo.SelectedItem = PaperTypeChoice.All.FirstOrDefault(type => type.Value == _preferences.ExamplePaperType)
            ?? PaperTypeChoice.All[0];
        Topmost = _preferences.AlwaysOnTop;
        UpdatePinAppearance();
        // Offline mode wins over token state; with cloud allowed, a stored token shows
        // "connecting" and no token shows "not connected".
        SetAccountStatus(!_allowCloud ? "离线模式" : _tokens.HasToken ? "连接中" : "未连接");
        // These stay disabled until the first successful LoadWordAsync enables them for a concrete
        // word.
        AddButton.IsEnabled = false;
        AddTodayButton.IsEnabled = false;
        HaiciButton.IsEnabled = false;
        UpdateExamCountdown(null);
        // The clocks start before the awaited initialization. The hover lookup is refreshed only
        // after it, and onboarding starts only when no update notice has opened in the meantime.
        Loaded += async (_, _) =>
        {
            StartUpdateChecks();
            StartExamCountdownClock();
            StartTodayStudyClock();
            StartAccountClock();
            await InitializeAsync();
            RefreshHoverLookup();
            if (_desktopIntegration && _updateNotice is null && !_preferences.OnboardingCompleted)
                StartOnboarding();
        };
        SourceInitialized += (_, _) =>
        {
            // SourceInitialized is the first point where the window has a native handle, which the
            // frame styling and hooks need.
            ThemeManager.ApplyWindowFrame(this, null);
            InstallHotkey();
            _source?.AddHook(ResizeHook);
            // Without desktop integration, double-copy and the tray icon are never set up.
            if (!desktopIntegration) return;
            RefreshDoubleCopy();
            EnsureTrayIcon();
        };
        StateChanged += (_, _) =>
        {
            // Remembers the last non-minimized state for RestoreWindow. It also lets a pending
            // update notice show now that the window is visible.
            if (WindowState != WindowState.Minimized) { _restoreState = WindowState; QueuePendingUpdateNotice(); }
            UpdateWindowChrome();
        };
        PreviewKeyDown += Window_PreviewKeyDown;
        PreviewMouseDown += Window_PreviewMouseDown;
        Closed += (_, _) =>
        {
            // Cancels in-flight work, stops timers, unhooks events, saves preferences and disposes
            // the services. The authentication handler is removed before the API client is
            // disposed.
            EndResizeSurface();
            _source?.RemoveHook(ResizeHook);
            StopOnboardingOnExit();
            _examCountdownTimer?.Stop();
            StopRecallMode();
            _doubleCopy?.Dispose();
            _clipboardCts?.Cancel();
            _hover?.Dispose();
            _accountTimer?.Stop();
            _accountWatcher?.Dispose();
            _updates?.Dispose();
            _studyCts?.Cancel();
            _stubbornCts?.Cancel();
            _stubbornDialog?.Close();
            _quickLookupBar?.Close();
            _studyLoadCts?.Cancel();
            _accountCts.Cancel();
            _api.AuthenticationResult -= OnApiAuthenticationResult;
            _studyDayTimer?.Stop();
            _lookupCts?.Cancel();
            StopPronunciation();
            _pronunciation.Dispose();
            _notesCts?.Cancel();
            _examplesCts?.Cancel();
            _tray?.Dispose();
            _preferences.Save();
            ReleaseGlobalShortcut();
            _source?.RemoveHook(HotkeyHook);
            _dictionary.Dispose();
            _api.Dispose();
            _examples.Dispose();
            _related.Dispose();
            _translationCts?.Cancel();
            _onlineDictionary.Dispose();
            _translation.Dispose();
            _chineseCts?.Cancel();
            _suggestionCts?.Cancel();
            _chinese.Dispose();
        };
    }

    /// <summary>
    /// The interception is skipped when another handler already cancelled, when ExitApplication
    /// asked for a real exit, or when desktop integration is off. A null choice means the dialog
    /// was dismissed, so closing is cancelled. False lets the window close. True hides it to the
    /// tray, or minimizes it if no tray icon could be created.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (e.Cancel || _exitRequested || !_desktopIntegration) return;
        var action = ResolveCloseAction();
        if (action is null) { e.Cancel = true; return; }
        if (!action.Value) return;
        e.Cancel = true;
        _preferences.Save();
        if (EnsureTrayIcon())
        {
            Hide();
            _tray!.ShowHiddenHint(ShortcutLabel("clipboard"));
        }
        else
        {
            StatusText.Text = "托盘暂不可用，窗口已最小化。";
            WindowState = WindowState.Minimized;
        }
    }

    /// <summary>
    /// Creates the tray icon lazily. If the constructor throws, false is returned and _tray stays
    /// null, so a later call tries again.
    /// </summary>
    private bool EnsureTrayIcon()
    {
        if (_tray != null) return true;
        try
        {
            _tray = new TrayIcon(RestoreWindow, () =>
            {
                RestoreWindow();
                EditSettings("常规");
            }, ExitApplication, OpenQuickLookupBar);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Asks only while RememberCloseAction is off. A dismissed dialog returns null and leaves the
    /// preferences untouched. A choice is saved even when "remember" was not ticked, so it is
    /// returned now and the user is asked again next time.
    /// </summary>
    internal bool? ResolveCloseAction()
    {
        if (!_preferences.RememberCloseAction)
        {
            var choice = ChooseCloseAction(this, _preferences);
            if (choice is null) return null;
            _preferences.CloseToTray = choice.Value.CloseToTray;
            _preferences.RememberCloseAction = choice.Value.Remember;
            _preferences.Save();
        }
        return _preferences.CloseToTray;
    }

    /// <summary>
    /// Un-minimizing uses _restoreState, so a window that was maximized comes back maximized.
    /// Forced activation and focus happen only with desktop integration.
    /// </summary>
    internal void RestoreWindow()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = _restoreState;
        if (_desktopIntegration)
        {
            Activate();
            new ForegroundWindow(null).Activate(new WindowInteropHelper(this).Handle, Topmost);
            SearchBox.Focus();
        }
        SearchBox.SelectAll();
        QueuePendingUpdateNotice();
    }

    internal void ExitApplication()
    {
        // Set before shutdown so OnClosing lets the window close instead of offering the tray.
        _exitRequested = true;
        Application.Current.Shutdown();
    }

    /// <summary>
    /// Re-entry is refused while running or after success. The loads run one after another, and
    /// _ready is set only after all four succeed. LoadWordAsync, LoadExamplesAsync and the
    /// Activated refresh all wait on _ready. On failure _ready stays false, and _initializing is
    /// cleared in finally so initialization can be tried again.
    /// </summary>
    internal async Task InitializeAsync()
    {
        if (_ready || _initializing) return;
        _initializing = true;
        try
        {
            await _dictionary.LoadAsync();
            await _mnemonics.LoadAsync();
            await _related.LoadAsync();
            await _chinese.LoadAsync();
            _ready = true;
            RefreshStubbornWordsAsync(false);
            DictionaryCountText.Text = $"内置词库 · {_dictionary.Count:N0} 词";
            UpdateHistory();
            UpdateContextReviewButtons();
            // Opens on the most recent history word, or on a fixed default word when the history
            // is empty.
            SearchBox.Text = _preferences.History.FirstOrDefault() ?? "serendipity";
            SearchBox.Focus();
            SearchBox.SelectAll();
            // The first lookup and the notepad refresh run concurrently and are both awaited, so
            // their exceptions reach the handlers below.
            await Task.WhenAll(SearchAsync(SearchBox.Text, false), RefreshNotepadsAsync(null));
        }
        catch (IOException)
        {
            StatusText.Text = "词库文件缺失，请将完整 MemoLex 文件夹解压后运行。";
            DefinitionText.Text = "无法打开离线词库。请确保 data 文件夹与 MemoLex.exe 位于同一目录。";
        }
        catch (Exception ex) { ShowError(ex); }
        finally { _initializing = false; }
    }

    /// <summary>
    /// Accepts 1 to 100 characters that start with an ASCII letter and go on with ASCII letters,
    /// spaces, periods, both apostrophe forms or hyphens. "mother-in-law" and "o’clock" pass; "3d"
    /// and "café" fail, and so does "" through the length test.
    /// </summary>
    private static bool ValidWord(string word)
    {
        int length = word.Length;
        return length > 0 && length <= 100 && Regex.IsMatch(word, "^[a-zA-Z][a-zA-Z .’'\\-]*$");
    }

    private async Task LoadWordAsync(string raw, bool recordHistory = true, bool addNavigationEntry = true, ViewState? restore = null, bool recallMode = false, bool keepPendingContext = false, bool updateSearchBox = true)
    {
        if (!_ready) return;
        // The input is normalized and trimmed before validation, so surrounding spaces never make
        // a word invalid.
        string word = ExampleText.NormalizeLookup(raw).Trim();
        if (!ValidWord(word))
        {
            StatusText.Text = "请输入英文单词或短语（最多 100 字符）。";
            return;
        }
        // Each earlier request is cancelled, and the raised _wordVersion is captured so later
        // steps can tell whether this lookup is still the newest.
        StopPronunciation();
        if (!keepPendingContext) _pendingContext = null;
        StopRecallMode();
        if (addNavigationEntry) RememberCurrentView();
        CancelChineseSearch();
        CancelTranslation();
        _lookupCts?.Cancel();
        _lookupCts?.Dispose();
        _lookupCts = new CancellationTokenSource();
        var cancellation = _lookupCts.Token;
        int wordVersion = ++_wordVersion;

        // Stays true while the controls are rewritten and is cleared before the journal entry is
        // added.
        _navigating = true;
        _word = word;
        _viewTarget = restore?.Target ?? ViewTarget.Word;
        ResultScroll.Visibility = Visibility.Visible;
        TranslationView.Visibility = Visibility.Collapsed;
        ChineseSearchView.Visibility = Visibility.Collapsed;
        if (restore is not null)
        {
            // Restoring a journal entry brings back which relation sections were open.
            SynonymsToggle.IsChecked   = restore.SynonymsOpen;
            SimilarToggle.IsChecked    = restore.SimilarOpen;
            DerivativesToggle.IsChecked = restore.DerivativesOpen;
            PhrasesToggle.IsChecked    = restore.PhrasesOpen;
        }
        if (restore is not null)
        {
            // The flag is raised only around the programmatic selection. The restored filter is
            // then written back to preferences so it persists.
            _changingExampleFilter = true;
            ExamplePaperCombo.SelectedItem = PaperTypeChoice.All.FirstOrDefault(type => type.Value == restore.Examples.PaperType)
                ?? PaperTypeChoice.All[0];
            _changingExampleFilter = false;
            _preferences.ExamplePaperType = SelectedPaperType;
            _preferences.Save();
        }

        if (updateSearchBox) SearchBox.Text = word;
        UpdateHeader();
        _vocabulary = null;

        AddButton.Content = "＋ 加入云词本";
        AddButton.IsEnabled = !_adding;
        PrepareTodayStudyLookup(word, cancellation);
        SpeakBritishButton.IsEnabled = SpeakAmericanButton.IsEnabled = true;
        HaiciButton.IsEnabled = true;
        WordText.ContextMenu = HaiciWordMenu(word);
        var local = _dictionary.Lookup(word);
        string localMeaning = local?.DisplayMeaning ?? "";
        bool localDefinition = localMeaning.Length > 0;
        // The online definition is fetched only when the local entry has no meaning and cloud
        // access is allowed.
        bool onlineDefinition = !localDefinition && _allowCloud;
        WordText.Text = local?.word ?? word;
        // Slashes are trimmed and added back, so a stored phonetic of "abc" or "/abc/" both show
        // as "/abc/".
        PhoneticText.Text = string.IsNullOrWhiteSpace(local?.phonetic) ? "" : "/" + local!.phonetic.Trim('/') + "/";
        FillWordLinks(DefinitionText,
            localDefinition ? localMeaning : (onlineDefinition ? "正在查找释义…" : "暂无释义。"),
            EmptyMatches, word);
        RenderExchange(local?.exchange, word);
        WordMetaText.Text = localDefinition ? "内置词库" : "";
        // The tooltip shows only when the BNC field parses to a positive number; "0" or text gives
        // no tooltip.
        WordMetaText.ToolTip = localDefinition && int.TryParse(local?.bnc, out int rank) && rank > 0 ? $"BNC 词频排名 {rank:N0}" : null;
        RenderTags(local);
        RenderSpellingSuggestions(word, !localDefinition);
        ResultScroll.ScrollToTop();
        UiMotion.Reveal(DefinitionSection, 6);
        ResetExampleView();
        string resolvedWord = local?.word ?? word;
        // Computed before RecordLookup below, so it is true only when the word was looked up on an
        // earlier occasion.
        bool repeated = _preferences.SearchHistory.Any(h =>
            h.Word.Equals(resolvedWord, StringComparison.OrdinalIgnoreCase)
            || h.Word.Equals(word, StringComparison.OrdinalIgnoreCase));
        if (recordHistory)
        {
            _preferences.RecordLookup(resolvedWord);
            _preferences.Save();
            UpdateHistory();
            // The suggestion list was built before this lookup was recorded, so its counts are
            // patched in place. The fallback of 1 covers a missing history entry.
            if (SuggestionList.ItemsSource is IEnumerable<WordSuggestionItem> suggestions)
            {
                // Example: if history now holds the word with count 3, every matching suggestion
                // shows 3. With no entry it shows 1.
                int lookupCount = _preferences.SearchHistory
                    .FirstOrDefault(h => h.Word.Equals(resolvedWord, StringComparison.OrdinalIgnoreCase))?.LookupCount ?? 1;
                foreach (var suggestion in suggestions)
                    if (suggestion.Word.Equals(resolvedWord, StringComparison.OrdinalIgnoreCase))
                        suggestion.LookupCount = lookupCount;
            }
        }
        UpdateContextCaptureBanner(resolvedWord);
        RenderSavedContexts(resolvedWord);
        // Recall mode is automatic only for a fresh, recorded lookup of a repeated word that has a
        // local definition; an explicit recallMode request bypasses these checks.
        if (recallMode || (_preferences.RecallModeEnabled && recordHistory && restore is null && localDefinition && repeated))
            EnterRecallMode(resolvedWord);
        else
            UpdateRepeatedWordBanner();

        _navigating = false;
        if (addNavigationEntry) _navigation.Navigate(CaptureView());
        UpdateNavigationButtons();

        // These five tasks run concurrently, each with this lookup's token or version, and the
        // method waits for all of them.
        var notesTask = LoadNotesAsync(word, cancellation);
        var similarTask = LoadRelationsAsync(word, wordVersion, cancellation);
        var membershipTask = UpdateMembershipAsync(false);
        var examplesTask = restore?.Examples.Ready == true ? RestoreExamplesAsync(restore.Examples) : LoadExamplesAsync(true);
        var definition = onlineDefinition ? LoadOnlineDefinitionAsync(word, wordVersion, cancellation) : Task.CompletedTask;
        await Task.WhenAll(notesTask, examplesTask, similarTask, membershipTask, definition);
        // A newer lookup started during the awaits, so this one leaves the scroll and view state
        // to it.
        if (wordVersion != _wordVersion) return;
        if (restore is not null)
        {
            // The scroll offset is applied in a queued step after a layout pass, because the
            // extent only includes the restored content after layout.
            QueueViewRestore(wordVersion, () =>
            {
                ResultScroll.UpdateLayout();
                ResultScroll.ScrollToVerticalOffset(restore.ScrollOffset);
            });
        }
        else
        {
            RememberCurrentView();
        }
    }

    /// <summary>
    /// A cancellation is swallowed only when this lookup's own token was cancelled; any other
    /// OperationCanceledException propagates. After the await, results for a replaced word are
    /// dropped.
    /// </summary>
    private async Task LoadOnlineDefinitionAsync(string word, int version, CancellationToken cancellation)
    {
        OnlineDefinition? result;
        try { result = await _onlineDictionary.LookupAsync(word, cancellation); }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { return; }
        if (version != _wordVersion || cancellation.IsCancellationRequested) return;

        // A null result shows a fallback message, and the source label and tooltip keep their
        // earlier values.
        FillWordLinks(DefinitionText, result?.Meaning ?? "暂无释义。可在海词词典中查看。", EmptyMatches, word);
        StatusText.Text = result is null ? "暂无释义。" : "查词完成。";
        if (result is null) return;

        UiMotion.Reveal(DefinitionText);
        WordMetaText.Text = result.SourceLabel;
        WordMetaText.ToolTip = result.SourceAttribution;
    }

    private Task LoadNotesAsync(string word, CancellationToken cancellation) =>
        LoadLocalAndCloudNotesAsync(word, cancellation);

    /// <summary>
    /// Falls back to "ALL" when the combo has no PaperTypeChoice selected.
    /// </summary>
    private string SelectedPaperType => (ExamplePaperCombo.SelectedItem as PaperTypeChoice)?.Value ?? "ALL";

    /// <summary>
    /// Clears the rendered examples, the de-duplication list and the paging counters, so the next
    /// page starts at offset 0.
    /// </summary>
    private void ResetExampleView()
    {
        _displayedPaperType = SelectedPaperType;
        _shownExamples.Clear();
        ExamplesPanel.Children.Clear();
        _exampleSaveButtons.Clear();
        _exampleOffset = _exampleTotal = 0;
        _examplesHaveMore = _examplesLoaded = _examplesError = false;
        MoreExamplesButton.Visibility = RetryExamplesButton.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// A reset load may start while another is running; a "more" load may not. The linked token
    /// source also cancels when the current word lookup is cancelled. _exampleVersion marks which
    /// request may still update the UI.
    /// </summary>
    private async Task LoadExamplesAsync(bool reset, bool recordFilterNavigation = false)
    {
        if (!_ready || !ValidWord(_word) || (!reset && _examplesLoading)) return;
        _examplesCts?.Cancel();
        _examplesCts?.Dispose();
        _examplesCts = CancellationTokenSource.CreateLinkedTokenSource(_lookupCts?.Token ?? CancellationToken.None);
        var cancellation = _examplesCts.Token;
        int version = ++_exampleVersion;
        int wordVersion = _wordVersion;
        string word = _word;
        string paperType = SelectedPaperType;
        if (reset)
        {
            if (recordFilterNavigation) RememberCurrentView();
            ResetExampleView();
            if (recordFilterNavigation)
            {
                _viewTarget = ViewTarget.Examples;
                _navigation.Navigate(CaptureView());
                UpdateNavigationButtons();
            }
        }
        MoreExamplesButton.Visibility = Visibility.Collapsed;
        RetryExamplesButton.Visibility = Visibility.Collapsed;

        // Offline, the section counts as loaded with a hint instead of a network request.
        if (!_allowCloud)
        {
            _examplesLoading = false;
            _examplesLoaded = true;
            ExamplesHintText.Text = "查看真题例句需要联网。";
            if (recordFilterNavigation) QueueExamplesScroll(wordVersion, version);
            return;
        }
        _examplesLoading = true;
        ExamplesHintText.Text = reset ? "正在查找「" + word + "」的相关真题…" : "正在加载更多例句…";
        try
        {
            // Pages of 10 are requested starting at the running offset.
            var page = await _examples.SearchAsync(word, paperType, _exampleOffset, 10, cancellation);
            if (cancellation.IsCancellationRequested || version != _exampleVersion) return;

            foreach (var sentence in page.Items)
            {
                // Sentences with an Id are matched by Id. Those without one are matched by English
                // text and Source, so overlapping pages add no duplicates.
                if (_shownExamples.Any(item => sentence.Id.Length > 0 ? item.Id == sentence.Id
                    : item.English == sentence.English && item.Source == sentence.Source)) continue;
                _shownExamples.Add(sentence);
                RenderExample(sentence, word);
            }

            // Advances by what the server sent, not by what was rendered. Offset 0 with 10
            // received gives 10, even if three were skipped as duplicates.
            _exampleOffset = page.Offset + page.ReceivedCount;
            _exampleTotal = page.Total;
            _examplesHaveMore = page.HasMore;
            _examplesLoaded = true;
            _examplesError = false;
            // Example: 7 shown out of a total of 42 reads "7 / 42".
            ExamplesHintText.Text = _shownExamples.Count == 0
                ? "暂无例句。可切换考试类型。"
                : $"{_shownExamples.Count} / {page.Total} 条例句";
            MoreExamplesButton.Visibility = _examplesHaveMore ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Errors from a superseded or cancelled request are ignored, so only the current
            // request shows the retry state.
            if (!cancellation.IsCancellationRequested && version == _exampleVersion)
            {
                ExamplesHintText.Text = ex is ExampleLookupException ? ex.Message : "未能加载例句，请点击「重试」。";
                _examplesLoaded = _examplesError = true;
                RetryExamplesButton.Visibility = Visibility.Visible;
            }
        }
        finally
        {
            // Only the current request clears the loading flag and records the view. A superseded
            // one leaves those to the newer request.
            if (version == _exampleVersion)
            {
                _examplesLoading = false;
                RememberCurrentView();
                if (recordFilterNavigation) QueueExamplesScroll(wordVersion, version);
            }
        }
    }

}
