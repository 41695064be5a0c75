/*
 * Part of the main window. It declares a static table of three global shortcut entries, builds
 * every named control in code and attaches its event handlers, and supplies small helpers for
 * asynchronous flows. BuildNamedElements must run before any control field is read, because each
 * field starts as null!. The Is...Current predicates compare a scope captured when an async
 * operation began (account version, word, study-read version, cancellation) with the window's
 * current fields, and return false as soon as any of them differs or cancellation was requested.
 * Hover-word helpers, a drop-shadow factory, a shared empty set and a Chinese search snapshot
 * record complete it.
 */
using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using MemoLex.Core;
using MemoLex.Desktop;
using MemoLex.Services;

namespace MemoLex;

public partial class MainWindow : Window
{
    /// <summary>
    /// Each entry pairs an integer key with an action name, and the three keys are consecutive,
    /// 19788 to 19790. The collection expression builds a fixed three-element list. Because the
    /// property is static, every window shares it. Nothing here reads the keys or maps them to
    /// handlers.
    /// </summary>
    internal static IReadOnlyList<(int Key, string Value)> GlobalShortcuts { get; } =
    [
        (19788, "clipboard"),
        (19789, "search"),
        (19790, "screenshot")
    ];

    /// <summary>
    /// Every named control field starts as null!, which only suppresses nullable warnings. The
    /// field really holds null until BuildNamedElements assigns a new instance, so reading one
    /// earlier throws NullReferenceException.
    /// </summary>
    private System.Windows.Controls.Border RootFrame = null!;
    private System.Windows.Controls.ColumnDefinition BrandColumn = null!;
    private System.Windows.Controls.StackPanel BrandGroup = null!;
    private System.Windows.Controls.Image BrandLogo = null!;
    private System.Windows.Controls.StackPanel BrandTitlePanel = null!;
    private System.Windows.Controls.TextBlock BrandTitleText = null!;
    private System.Windows.Controls.Border NavSeparator = null!;
    private System.Windows.Controls.Button BackButton = null!;
    private System.Windows.Controls.Button ForwardButton = null!;
    private System.Windows.Controls.Grid HeaderCenterGrid = null!;
    private System.Windows.Controls.Border StubbornCard = null!;
    /// <summary>
    /// Declared and created as a Border, not a TextBlock, so showing text in it needs a child
    /// element rather than a Text property.
    /// </summary>
    private System.Windows.Controls.Border StubbornLabelText = null!;
    private System.Windows.Controls.Button StubbornPreviewButton = null!;
    private System.Windows.Controls.TextBlock StubbornWordText = null!;
    private System.Windows.Controls.Button AllStubbornButton = null!;
    private System.Windows.Controls.TextBlock StubbornCountText = null!;
    private System.Windows.Controls.Button ShuffleStubbornButton = null!;
    private System.Windows.Controls.TextBlock StubbornNextGlyph = null!;
    private System.Windows.Controls.Border ExamCountdownBadge = null!;
    private System.Windows.Controls.TextBlock ExamCountdownText = null!;
    private System.Windows.Controls.Button AccountButton = null!;
    private System.Windows.Shapes.Ellipse AccountStatusDot = null!;
    private System.Windows.Controls.TextBlock CloudStatusText = null!;
    private System.Windows.Controls.Button DashboardButton = null!;
    private System.Windows.Controls.Button ThemeToggleButton = null!;
    private System.Windows.Controls.TextBlock ThemeToggleGlyph = null!;
    private System.Windows.Controls.Button SettingsButton = null!;
    private System.Windows.Controls.Button PinButton = null!;
    private System.Windows.Shapes.Path PinGlyph = null!;
    private System.Windows.Controls.Border WindowControlsSeparator = null!;
    private System.Windows.Controls.Button MinimizeWindowButton = null!;
    private System.Windows.Controls.Button MaximizeButton = null!;
    private System.Windows.Controls.TextBlock MaximizeGlyph = null!;
    private System.Windows.Controls.Button CloseWindowButton = null!;
    private System.Windows.Controls.Grid BodyGrid = null!;
    private System.Windows.Controls.ColumnDefinition SidebarColumn = null!;
    private System.Windows.Controls.Grid SidebarLayout = null!;
    private System.Windows.Controls.Grid SearchHeadingRow = null!;
    private System.Windows.Controls.TextBlock SearchShortcutHint = null!;
    private System.Windows.Controls.TextBox SearchBox = null!;
    private System.Windows.Controls.Button SearchButton = null!;
    private System.Windows.Controls.Button TranslationModeButton = null!;
    private System.Windows.Controls.Button ScreenshotButton = null!;
    private System.Windows.Controls.Button TodayPlanButton = null!;
    /// <summary>
    /// SuggestionList is a SidebarWordList. BuildNamedElements also gives it an implicit Button
    /// style, so clicks on its buttons reach SuggestionRecallButton_Click.
    /// </summary>
    private SidebarWordList SuggestionList = null!;
    private System.Windows.Controls.Button HistoryButton = null!;
    private SidebarWordList HistoryList = null!;
    private System.Windows.Controls.TextBlock HistoryEmptyText = null!;
    private System.Windows.Controls.Border CloudNotepadCard = null!;
    private System.Windows.Controls.Button RefreshNotepadsButton = null!;
    private System.Windows.Controls.ComboBox NotepadCombo = null!;
    private System.Windows.Controls.TextBlock CloudDetailText = null!;
    private System.Windows.Controls.Button EditNotepadButton = null!;
    private System.Windows.Controls.Button CreateNotepadButton = null!;
    private System.Windows.Controls.Grid MainContentGrid = null!;
    private System.Windows.Controls.ScrollViewer ResultScroll = null!;
    private System.Windows.Controls.Border WordCard = null!;
    private System.Windows.Controls.StackPanel ResultDocument = null!;
    private System.Windows.Controls.StackPanel DefinitionSection = null!;
    private System.Windows.Controls.TextBlock WordText = null!;
    private System.Windows.Controls.StackPanel WordActions = null!;
    private System.Windows.Controls.Button AddButton = null!;
    private System.Windows.Controls.Button AddTodayButton = null!;
    private System.Windows.Controls.WrapPanel WordTools = null!;
    private System.Windows.Controls.TextBlock PhoneticText = null!;
    private System.Windows.Controls.Button SpeakBritishButton = null!;
    private System.Windows.Controls.Button SpeakAmericanButton = null!;
    private System.Windows.Controls.Button HaiciButton = null!;
    private System.Windows.Controls.WrapPanel TagsPanel = null!;
    private System.Windows.Controls.TextBlock WordMetaText = null!;
    private System.Windows.Controls.Border SpellingSuggestionBanner = null!;
    private System.Windows.Controls.WrapPanel SpellingSuggestionPanel = null!;
    private System.Windows.Controls.Border RepeatedWordBanner = null!;
    private System.Windows.Controls.Button RepeatedRecallButton = null!;
    private System.Windows.Controls.Button RepeatedAddPadButton = null!;
    private System.Windows.Controls.Button RepeatedAddTodayButton = null!;
    private System.Windows.Controls.TextBlock RepeatedWordText = null!;
    private System.Windows.Controls.Border ContextCaptureBanner = null!;
    private System.Windows.Controls.Button SavePendingContextButton = null!;
    private System.Windows.Controls.TextBlock ContextCaptureSourceText = null!;
    private System.Windows.Controls.TextBlock ContextCaptureSentenceText = null!;
    private System.Windows.Controls.Border RecallMaskCard = null!;
    private System.Windows.Controls.TextBlock RecallCountdownText = null!;
    private System.Windows.Controls.TextBlock RecallPromptTitle = null!;
    private System.Windows.Controls.TextBlock RecallPromptSubtitle = null!;
    private System.Windows.Controls.Border RecallProgressTrack = null!;
    private System.Windows.Controls.Border RecallProgressFill = null!;
    private System.Windows.Controls.Button RecallRememberedButton = null!;
    private System.Windows.Controls.Button RecallForgotButton = null!;
    private System.Windows.Controls.StackPanel DefinitionRevealBody = null!;
    private System.Windows.Controls.TextBlock DefinitionText = null!;
    private System.Windows.Controls.Border ExchangeCard = null!;
    private System.Windows.Controls.WrapPanel ExchangePanel = null!;
    private System.Windows.Controls.StackPanel RelatedSection = null!;
    private System.Windows.Controls.Primitives.ToggleButton SynonymsToggle = null!;
    private System.Windows.Controls.Primitives.ToggleButton SimilarToggle = null!;
    private System.Windows.Controls.Primitives.ToggleButton DerivativesToggle = null!;
    private System.Windows.Controls.Primitives.ToggleButton PhrasesToggle = null!;
    private System.Windows.Controls.StackPanel SynonymsPanel = null!;
    private System.Windows.Controls.StackPanel SimilarPanel = null!;
    private System.Windows.Controls.StackPanel DerivativesPanel = null!;
    private System.Windows.Controls.StackPanel PhrasesPanel = null!;
    private System.Windows.Controls.Border NotesDivider = null!;
    private System.Windows.Controls.StackPanel NotesSection = null!;
    private System.Windows.Controls.Button EditNotesButton = null!;
    private System.Windows.Controls.TextBlock NotesHintText = null!;
    private System.Windows.Controls.StackPanel NotesPanel = null!;
    private System.Windows.Controls.Border SavedContextDivider = null!;
    private System.Windows.Controls.StackPanel SavedContextSection = null!;
    private System.Windows.Controls.Button WordContextReviewButton = null!;
    private System.Windows.Controls.TextBlock SavedContextHintText = null!;
    private System.Windows.Controls.StackPanel SavedContextPanel = null!;
    private System.Windows.Controls.Border ExamplesDivider = null!;
    private System.Windows.Controls.StackPanel ExamplesSection = null!;
    private System.Windows.Controls.ComboBox ExamplePaperCombo = null!;
    private System.Windows.Controls.TextBlock ExamplesHintText = null!;
    private System.Windows.Controls.StackPanel ExamplesPanel = null!;
    private System.Windows.Controls.Button MoreExamplesButton = null!;
    private System.Windows.Controls.Button RetryExamplesButton = null!;
    private System.Windows.Controls.Grid TranslationView = null!;
    private System.Windows.Controls.Button TranslationContextReviewButton = null!;
    private System.Windows.Controls.ComboBox TranslationDirectionCombo = null!;
    private System.Windows.Controls.Button TranslateButton = null!;
    private System.Windows.Controls.TextBox TranslationInput = null!;
    private System.Windows.Controls.TextBlock TranslationHintText = null!;
    private System.Windows.Controls.ScrollViewer TranslationScroll = null!;
    private System.Windows.Controls.TextBlock TranslationSourceText = null!;
    private System.Windows.Controls.TextBlock TranslationOutputText = null!;
    private System.Windows.Controls.Border TranslationExtractedCard = null!;
    private System.Windows.Controls.Button SelectAllExtractedButton = null!;
    private System.Windows.Controls.Button BatchAddExtractedButton = null!;
    private System.Windows.Controls.TextBlock TranslationExtractedTitle = null!;
    private System.Windows.Controls.WrapPanel TranslationExtractedPanel = null!;
    private System.Windows.Controls.TextBlock TranslationExtractedStatus = null!;
    private System.Windows.Controls.Grid ChineseSearchView = null!;
    private System.Windows.Controls.TextBlock ChineseQueryTitle = null!;
    private System.Windows.Controls.TextBlock ChineseSearchHint = null!;
    private System.Windows.Controls.ScrollViewer ChineseSearchScroll = null!;
    private System.Windows.Controls.StackPanel ChineseResultsPanel = null!;
    private System.Windows.Controls.Button MoreChineseResultsButton = null!;
    /// <summary>
    /// StatusText is a StatusLabel rather than a TextBlock, so what can be set on it comes from
    /// that type.
    /// </summary>
    private StatusLabel StatusText = null!;
    private System.Windows.Controls.TextBlock DictionaryCountText = null!;

    /// <summary>
    /// Schedules CheckAccountExpiry on the window's Dispatcher and returns at once without waiting
    /// for it.
    /// </summary>
    private void QueueAccountExpiryCheck()
    {
        // InvokeAsync with no priority argument uses DispatcherPriority.Normal. When called from
        // the UI thread, the check runs only after the current handler has returned. The
        // DispatcherOperation it returns is discarded, so callers cannot await the check.
        Dispatcher.InvokeAsync(CheckAccountExpiry);
    }

    /// <summary>
    /// True only while the account captured in scope.target still equals _accountVersion and the
    /// scope's cancellation has not been requested. For example, a scope captured with Account 5
    /// while _accountVersion is now 6 gives false, even if nothing was cancelled.
    /// </summary>
    private bool IsAccountTargetCurrent(ref AccountTargetScope scope)
    {
        return scope.target.Account == _accountVersion && !scope.cancellation.IsCancellationRequested;
    }

    /// <summary>
    /// Builds a fresh effect on each call, so each caller gets its own instance to change or
    /// animate. Direction 270 puts the shadow straight below the element, offset by 4
    /// device-independent pixels and blurred over a radius of 14. The colour is fixed at RGB 0x12,
    /// 0x86, 0xC4, and only the opacity varies. WPF reads opacity on a 0 to 1 scale.
    /// </summary>
    internal static DropShadowEffect CreateAccentShadow(double opacity)
    {
        return new DropShadowEffect
        {
            BlurRadius = 14,
            ShadowDepth = 4,
            Direction = 270,
            Opacity = opacity,
            Color = Color.FromRgb(0x12, 0x86, 0xC4)
        };
    }

    /// <summary>
    /// A study-read result is current only if all four checks hold: the same word, the same
    /// _studyReadVersion, the same _accountVersion, and no cancellation. Evaluation stops at the
    /// first mismatch. For example, once _word no longer equals scope.word, the result is false
    /// before either version is compared.
    /// </summary>
    private bool IsStudyReadCurrent(ref StudyReadScope scope)
    {
        return scope.word == _word && scope.version == _studyReadVersion && scope.account == _accountVersion && !scope.cancellation.IsCancellationRequested;
    }

    /// <summary>
    /// Case-insensitive ordinal substring test against either the word or its meaning. Query "app"
    /// matches Word "Apple", and query "果" matches Meaning "苹果". An empty query matches every row,
    /// because Contains with an empty string returns true. A null query throws
    /// ArgumentNullException.
    /// </summary>
    internal static bool MatchesWordQuery(WordListRow row, string query)
    {
        return row.Word.Contains(query, StringComparison.OrdinalIgnoreCase) || row.Meaning.Contains(query, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Same account check as IsAccountTargetCurrent, except that the version and token sit directly
    /// on the scope instead of inside a target.
    /// </summary>
    private bool IsAccountTokenCurrent(ref AccountTokenScope scope)
    {
        return scope.account == _accountVersion && !scope.token.IsCancellationRequested;
    }

    /// <summary>
    /// Returns PlaySpeechAsync's task directly, with false fixed as the third argument. Without
    /// await there is no extra state machine, and any failure surfaces to whoever awaits the
    /// returned task.
    /// </summary>
    private Task SpeakWordAsync(string w, MemoLex.Services.EnglishAccent accent)
    {
        return PlaySpeechAsync(w, accent, false);
    }

    /// <summary>
    /// Produces a status message for bookmarking a hovered word and picks one of three cases from
    /// HoverBookmarkStatus.
    /// </summary>
    private async Task<string> BookmarkHoverWordAsync(string w)
    {
        var target = HoverBookmarkStatus(w);
        // With no available target, nothing is saved and Title itself is returned as the message.
        if (!target.Available)
        {
            return target.Title;
        }

        // Already saved: no save is attempted. For w "apple" and Title "Words", the message is
        // 「apple」已在「Words」中 ("already in").
        if (target.Saved)
        {
            return $"「{w}」已在「{target.Title}」中";
        }

        // Any non-null string from SaveHoverWordAsync is passed back unchanged as the message. A
        // null result falls through to the success text 已加入「Title」 ("added to").
        return await SaveHoverWordAsync(w, target) ?? $"已加入「{target.Title}」";
    }

    /// <summary>
    /// Restores the window first, so the word is loaded into a window that is being brought back.
    /// </summary>
    private void OpenHoverWord(string w)
    {
        RestoreWindow();
        // The load is started but not awaited, so this method returns while the lookup may still
        // be running.
        LoadWordAsync(w, true, true, null, false, false);
    }

    /// <summary>
    /// Reads MnemonicAccountKey at call time, so each call sees its current value.
    /// </summary>
    private string GetMnemonicAccountKey()
    {
        return MnemonicAccountKey;
    }

    /// <summary>
    /// Only constructs controls and subscribes handlers; no properties, children or layout are set
    /// here. Calling it again would replace each field with a new, unparented control while the old
    /// controls keep their subscriptions.
    /// </summary>
    private void BuildNamedElements()
    {
        RootFrame = new System.Windows.Controls.Border();
        BrandColumn = new System.Windows.Controls.ColumnDefinition();
        BrandGroup = new System.Windows.Controls.StackPanel();
        BrandLogo = new System.Windows.Controls.Image();
        BrandTitlePanel = new System.Windows.Controls.StackPanel();
        BrandTitleText = new System.Windows.Controls.TextBlock();
        NavSeparator = new System.Windows.Controls.Border();

        BackButton = new System.Windows.Controls.Button();
        BackButton.Click += BackButton_Click;
        ForwardButton = new System.Windows.Controls.Button();
        ForwardButton.Click += ForwardButton_Click;
        HeaderCenterGrid = new System.Windows.Controls.Grid();

        StubbornCard = new System.Windows.Controls.Border();
        StubbornLabelText = new System.Windows.Controls.Border();
        StubbornPreviewButton = new System.Windows.Controls.Button();
        // Handler names do not mirror button names here. StubbornPreviewButton clicks go to
        // StubbornWordButton_Click, and AllStubbornButton clicks go to
        // StubbornPreviewButton_Click, so trace handlers through these lines rather than by name.
        StubbornPreviewButton.Click += StubbornWordButton_Click;
        StubbornWordText = new System.Windows.Controls.TextBlock();
        AllStubbornButton = new System.Windows.Controls.Button();
        AllStubbornButton.Click += StubbornPreviewButton_Click;
        StubbornCountText = new System.Windows.Controls.TextBlock();
        ShuffleStubbornButton = new System.Windows.Controls.Button();
        ShuffleStubbornButton.Click += ShuffleStubbornButton_Click;
        StubbornNextGlyph = new System.Windows.Controls.TextBlock();

        ExamCountdownBadge = new System.Windows.Controls.Border();
        ExamCountdownText = new System.Windows.Controls.TextBlock();
        AccountButton = new System.Windows.Controls.Button();
        AccountButton.Click += AccountButton_Click;
        AccountStatusDot = new System.Windows.Shapes.Ellipse();
        CloudStatusText = new System.Windows.Controls.TextBlock();
        DashboardButton = new System.Windows.Controls.Button();
        DashboardButton.Click += DashboardButton_Click;
        ThemeToggleButton = new System.Windows.Controls.Button();
        ThemeToggleButton.Click += ThemeToggleButton_Click;
        ThemeToggleGlyph = new System.Windows.Controls.TextBlock();
        SettingsButton = new System.Windows.Controls.Button();
        SettingsButton.Click += SettingsButton_Click;
        PinButton = new System.Windows.Controls.Button();
        PinButton.Click += PinButton_Click;
        PinGlyph = new System.Windows.Shapes.Path();
        WindowControlsSeparator = new System.Windows.Controls.Border();
        MinimizeWindowButton = new System.Windows.Controls.Button();
        // The minimize and close buttons use MinimizeButton_Click and CloseButton_Click, whose
        // names lack the "Window" part of the field names.
        MinimizeWindowButton.Click += MinimizeButton_Click;
        MaximizeButton = new System.Windows.Controls.Button();
        MaximizeButton.Click += MaximizeButton_Click;
        MaximizeGlyph = new System.Windows.Controls.TextBlock();
        CloseWindowButton = new System.Windows.Controls.Button();
        CloseWindowButton.Click += CloseButton_Click;

        BodyGrid = new System.Windows.Controls.Grid();
        SidebarColumn = new System.Windows.Controls.ColumnDefinition();
        SidebarLayout = new System.Windows.Controls.Grid();
        SearchHeadingRow = new System.Windows.Controls.Grid();
        SearchShortcutHint = new System.Windows.Controls.TextBlock();
        SearchBox = new System.Windows.Controls.TextBox();
        // PreviewKeyDown tunnels and runs before KeyDown bubbles. If SearchBox_PreviewKeyDown
        // marks a key handled, SearchBox_KeyDown never receives it. TextChanged fires on every
        // edit, including programmatic Text assignments.
        SearchBox.TextChanged += SearchBox_TextChanged;
        SearchBox.PreviewKeyDown += SearchBox_PreviewKeyDown;
        SearchBox.KeyDown += SearchBox_KeyDown;
        SearchButton = new System.Windows.Controls.Button();
        SearchButton.Click += SearchButton_Click;
        TranslationModeButton = new System.Windows.Controls.Button();
        TranslationModeButton.Click += TranslationModeButton_Click;
        ScreenshotButton = new System.Windows.Controls.Button();
        ScreenshotButton.Click += ScreenshotButton_Click;
        TodayPlanButton = new System.Windows.Controls.Button();
        TodayPlanButton.Click += TodayPlanButton_Click;

        SuggestionList = new SidebarWordList();
        // An implicit Style keyed by the Button type, placed in SuggestionList's resources, uses
        // an EventSetter to attach SuggestionRecallButton_Click to every Button inside the list
        // that has no explicit Style. Buttons that appear in the list later therefore need no
        // subscription of their own. A Button that sets its own Style loses this handler unless
        // that style is based on this one.
        var suggestionRecallStyle = new Style(typeof(System.Windows.Controls.Button));
        suggestionRecallStyle.Setters.Add(new EventSetter(ButtonBase.ClickEvent, new RoutedEventHandler(SuggestionRecallButton_Click)));
        // ResourceDictionary.Add throws ArgumentException if the list's resources already hold a
        // key of typeof(Button).
        SuggestionList.Resources.Add(typeof(System.Windows.Controls.Button), suggestionRecallStyle);
        HistoryButton = new System.Windows.Controls.Button();
        HistoryButton.Click += HistoryButton_Click;
        HistoryList = new SidebarWordList();
        HistoryEmptyText = new System.Windows.Controls.TextBlock();

        CloudNotepadCard = new System.Windows.Controls.Border();
        RefreshNotepadsButton = new System.Windows.Controls.Button();
        RefreshNotepadsButton.Click += RefreshNotepadsButton_Click;
        NotepadCombo = new System.Windows.Controls.ComboBox();
        // SelectionChanged also fires when the selection is changed from code, for example by
        // setting SelectedIndex or replacing the items, not only on user picks.
        NotepadCombo.SelectionChanged += NotepadCombo_SelectionChanged;
        CloudDetailText = new System.Windows.Controls.TextBlock();
        EditNotepadButton = new System.Windows.Controls.Button();
        EditNotepadButton.Click += EditNotepadButton_Click;
        CreateNotepadButton = new System.Windows.Controls.Button();
        CreateNotepadButton.Click += CreateNotepadButton_Click;

        MainContentGrid = new System.Windows.Controls.Grid();
        ResultScroll = new System.Windows.Controls.ScrollViewer();
        // ScrollChanged fires for changes to offset, extent or viewport. The handler therefore
        // also runs when content grows or the window is resized, not only when the user scrolls.
        ResultScroll.ScrollChanged += ResultScroll_ScrollChanged;
        WordCard = new System.Windows.Controls.Border();
        ResultDocument = new System.Windows.Controls.StackPanel();
        DefinitionSection = new System.Windows.Controls.StackPanel();
        WordText = new System.Windows.Controls.TextBlock();
        WordActions = new System.Windows.Controls.StackPanel();
        AddButton = new System.Windows.Controls.Button();
        AddButton.Click += AddButton_Click;
        AddTodayButton = new System.Windows.Controls.Button();
        AddTodayButton.Click += AddTodayButton_Click;
        WordTools = new System.Windows.Controls.WrapPanel();
        PhoneticText = new System.Windows.Controls.TextBlock();
        SpeakBritishButton = new System.Windows.Controls.Button();
        // Both pronunciation buttons share SpeakButton_Click. Which button was clicked reaches
        // that handler only through the event sender.
        SpeakBritishButton.Click += SpeakButton_Click;
        SpeakAmericanButton = new System.Windows.Controls.Button();
        SpeakAmericanButton.Click += SpeakButton_Click;
        HaiciButton = new System.Windows.Controls.Button();
        HaiciButton.Click += HaiciButton_Click;
        TagsPanel = new System.Windows.Controls.WrapPanel();
        WordMetaText = new System.Windows.Controls.TextBlock();

        SpellingSuggestionBanner = new System.Windows.Controls.Border();
        SpellingSuggestionPanel = new System.Windows.Controls.WrapPanel();
        RepeatedWordBanner = new System.Windows.Controls.Border();
        RepeatedRecallButton = new System.Windows.Controls.Button();
        RepeatedRecallButton.Click += RepeatedRecallButton_Click;
        RepeatedAddPadButton = new System.Windows.Controls.Button();
        // The repeated-word banner reuses the main add handlers: RepeatedAddPadButton shares
        // AddButton_Click, and RepeatedAddTodayButton shares AddTodayButton_Click. A change to
        // either handler affects both buttons that use it.
        RepeatedAddPadButton.Click += AddButton_Click;
        RepeatedAddTodayButton = new System.Windows.Controls.Button();
        RepeatedAddTodayButton.Click += AddTodayButton_Click;
        RepeatedWordText = new System.Windows.Controls.TextBlock();

        ContextCaptureBanner = new System.Windows.Controls.Border();
        SavePendingContextButton = new System.Windows.Controls.Button();
        SavePendingContextButton.Click += SavePendingContextButton_Click;
        ContextCaptureSourceText = new System.Windows.Controls.TextBlock();
        ContextCaptureSentenceText = new System.Windows.Controls.TextBlock();

        RecallMaskCard = new System.Windows.Controls.Border();
        RecallCountdownText = new System.Windows.Controls.TextBlock();
        RecallPromptTitle = new System.Windows.Controls.TextBlock();
        RecallPromptSubtitle = new System.Windows.Controls.TextBlock();
        RecallProgressTrack = new System.Windows.Controls.Border();
        RecallProgressFill = new System.Windows.Controls.Border();
        RecallRememberedButton = new System.Windows.Controls.Button();
        RecallRememberedButton.Click += RecallRememberedButton_Click;
        RecallForgotButton = new System.Windows.Controls.Button();
        RecallForgotButton.Click += RecallForgotButton_Click;
        DefinitionRevealBody = new System.Windows.Controls.StackPanel();
        DefinitionText = new System.Windows.Controls.TextBlock();

        ExchangeCard = new System.Windows.Controls.Border();
        ExchangePanel = new System.Windows.Controls.WrapPanel();
        RelatedSection = new System.Windows.Controls.StackPanel();
        // Each relation toggle sends both Checked and Unchecked to RelationsExpansion_Changed.
        // That one handler runs on both expand and collapse, and the toggle's IsChecked tells
        // which happened.
        SynonymsToggle = new System.Windows.Controls.Primitives.ToggleButton();
        SynonymsToggle.Checked += RelationsExpansion_Changed;
        SynonymsToggle.Unchecked += RelationsExpansion_Changed;
        SimilarToggle = new System.Windows.Controls.Primitives.ToggleButton();
        SimilarToggle.Checked += RelationsExpansion_Changed;
        SimilarToggle.Unchecked += RelationsExpansion_Changed;
        DerivativesToggle = new System.Windows.Controls.Primitives.ToggleButton();
        DerivativesToggle.Checked += RelationsExpansion_Changed;
        DerivativesToggle.Unchecked += RelationsExpansion_Changed;
        PhrasesToggle = new System.Windows.Controls.Primitives.ToggleButton();
        PhrasesToggle.Checked += RelationsExpansion_Changed;
        PhrasesToggle.Unchecked += RelationsExpansion_Changed;

        // The four detail borders are held only in local variables. Outside this method they are
        // reachable only as the sender of RelationDetails_IsVisibleChanged. IsVisibleChanged fires
        // only when an element's effective visibility flips, which needs it to be in a displayed
        // tree.
        var synonymsDetails = new System.Windows.Controls.Border();
        synonymsDetails.IsVisibleChanged += RelationDetails_IsVisibleChanged;
        SynonymsPanel = new System.Windows.Controls.StackPanel();
        var similarDetails = new System.Windows.Controls.Border();
        similarDetails.IsVisibleChanged += RelationDetails_IsVisibleChanged;
        SimilarPanel = new System.Windows.Controls.StackPanel();
        var derivativesDetails = new System.Windows.Controls.Border();
        derivativesDetails.IsVisibleChanged += RelationDetails_IsVisibleChanged;
        DerivativesPanel = new System.Windows.Controls.StackPanel();
        var phrasesDetails = new System.Windows.Controls.Border();
        phrasesDetails.IsVisibleChanged += RelationDetails_IsVisibleChanged;
        PhrasesPanel = new System.Windows.Controls.StackPanel();

        NotesDivider = new System.Windows.Controls.Border();
        NotesSection = new System.Windows.Controls.StackPanel();
        EditNotesButton = new System.Windows.Controls.Button();
        EditNotesButton.Click += EditNotesButton_Click;
        NotesHintText = new System.Windows.Controls.TextBlock();
        NotesPanel = new System.Windows.Controls.StackPanel();

        SavedContextDivider = new System.Windows.Controls.Border();
        SavedContextSection = new System.Windows.Controls.StackPanel();
        WordContextReviewButton = new System.Windows.Controls.Button();
        WordContextReviewButton.Click += WordContextReviewButton_Click;
        SavedContextHintText = new System.Windows.Controls.TextBlock();
        SavedContextPanel = new System.Windows.Controls.StackPanel();

        ExamplesDivider = new System.Windows.Controls.Border();
        ExamplesSection = new System.Windows.Controls.StackPanel();
        ExamplePaperCombo = new System.Windows.Controls.ComboBox();
        // Like NotepadCombo, this SelectionChanged handler also runs on selections changed from
        // code, so setting the selection programmatically triggers it.
        ExamplePaperCombo.SelectionChanged += ExamplePaperCombo_SelectionChanged;
        ExamplesHintText = new System.Windows.Controls.TextBlock();
        ExamplesPanel = new System.Windows.Controls.StackPanel();
        MoreExamplesButton = new System.Windows.Controls.Button();
        MoreExamplesButton.Click += MoreExamplesButton_Click;
        RetryExamplesButton = new System.Windows.Controls.Button();
        RetryExamplesButton.Click += RetryExamplesButton_Click;

        TranslationView = new System.Windows.Controls.Grid();
        TranslationContextReviewButton = new System.Windows.Controls.Button();
        // The translation view's review button uses ContextReviewButton_Click, which is a separate
        // handler from WordContextReviewButton_Click on the word card.
        TranslationContextReviewButton.Click += ContextReviewButton_Click;
        TranslationDirectionCombo = new System.Windows.Controls.ComboBox();
        TranslateButton = new System.Windows.Controls.Button();
        TranslateButton.Click += TranslateButton_Click;
        TranslationInput = new System.Windows.Controls.TextBox();
        TranslationHintText = new System.Windows.Controls.TextBlock();
        TranslationScroll = new System.Windows.Controls.ScrollViewer();
        // The translation scroller reports to its own handler, independent of ResultScroll and
        // ChineseSearchScroll. The same extent, viewport and offset triggers apply.
        TranslationScroll.ScrollChanged += TranslationScroll_ScrollChanged;
        TranslationSourceText = new System.Windows.Controls.TextBlock();
        TranslationOutputText = new System.Windows.Controls.TextBlock();
        TranslationExtractedCard = new System.Windows.Controls.Border();
        SelectAllExtractedButton = new System.Windows.Controls.Button();
        SelectAllExtractedButton.Click += SelectAllExtractedButton_Click;
        BatchAddExtractedButton = new System.Windows.Controls.Button();
        BatchAddExtractedButton.Click += BatchAddExtractedButton_Click;
        TranslationExtractedTitle = new System.Windows.Controls.TextBlock();
        TranslationExtractedPanel = new System.Windows.Controls.WrapPanel();
        TranslationExtractedStatus = new System.Windows.Controls.TextBlock();

        ChineseSearchView = new System.Windows.Controls.Grid();
        ChineseQueryTitle = new System.Windows.Controls.TextBlock();
        ChineseSearchHint = new System.Windows.Controls.TextBlock();
        ChineseSearchScroll = new System.Windows.Controls.ScrollViewer();
        ChineseSearchScroll.ScrollChanged += ChineseSearchScroll_ScrollChanged;
        ChineseResultsPanel = new System.Windows.Controls.StackPanel();
        MoreChineseResultsButton = new System.Windows.Controls.Button();
        MoreChineseResultsButton.Click += MoreChineseResultsButton_Click;

        StatusText = new StatusLabel();
        DictionaryCountText = new System.Windows.Controls.TextBlock();
    }

    /// <summary>
    /// A single shared empty set, exposed only as IReadOnlySet and reused wherever no matches exist
    /// instead of allocating a new one. Because it is static, every window sees the same instance.
    /// </summary>
    private static readonly IReadOnlySet<string> EmptyMatches = new HashSet<string>();

    /// <summary>
    /// Holds a Chinese search state: the query, its result items, the total count, a ready flag and
    /// the scroll offset. Record equality compares Items by array reference, not by contents. Two
    /// snapshots holding distinct arrays with equal elements are therefore unequal.
    /// </summary>
    private sealed record ChineseSnapshot(
        string Query,
        ChineseSearchResult[] Items,
        int Total,
        bool Ready,
        double ScrollOffset);
}
