/*
 * Runs a dictionary lookup window. The constructor stores the injected services and hooks the
 * window lifecycle events. On Loaded, InitializeAsync loads the local data and then searches the
 * most recent history word. LoadWordAsync is the lookup pipeline: it cancels earlier work, draws
 * the offline entry at once, then runs notes, relations, membership, examples and any online
 * definition in parallel, and drops late results by comparing _wordVersion. LoadExamplesAsync
 * pages example sentences, removing duplicates, under a token linked to the current lookup. When
 * desktop integration is on, closing hides the window to the tray or minimizes it, following a
 * saved or newly asked choice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.IO;
using MemoLex.Core;
using MemoLex.Desktop;
using MemoLex.Services;

namespace MemoLex;
public partial class MainWindow : Window
{
 private CancellationTokenSource _accountCts=new();
 private string _chineseQuery=""; private ChineseSearchResult[] _chineseItems=[]; private readonly HashSet<int> _registeredHotkeys=[]; private readonly HashSet<string> _hoverAdding=new(StringComparer.OrdinalIgnoreCase); private readonly ContextSentenceStore _contextSentences=new(); private readonly SpellingMistakeStore _spellingMistakes=new();
 /// <summary>
 /// Two views count as the same journal entry when their targets match and, in addition:
 /// translation views always match, Chinese-search views match on query, and any other view matches
 /// on the word (ignoring case) and the example paper type.
 /// </summary>
 private readonly NavigationJournal<MainWindow.ViewState> _navigation=new((a,b)=>a.Target==b.Target&&(a.Target switch{MainWindow.ViewTarget.Translation=>true,MainWindow.ViewTarget.ChineseSearch=>a.Chinese?.Query==b.Chinese?.Query,_=>a.Word.Equals(b.Word,StringComparison.OrdinalIgnoreCase)&&a.Examples.PaperType==b.Examples.PaperType}),120); private string _word=""; private readonly List<ExampleSentence> _shownExamples=[]; private string _displayedPaperType="ALL"; private readonly Dictionary<string,(DateTime Loaded,CloudNotepad? Notepad)> _notepadCache=new(); private readonly Dictionary<string,Task<CloudNotepad?>> _notepadLoads=new(); private string _membershipWord="",_membershipPad=""; private readonly HashSet<(string Pad,string Word)> _pendingNotepadWords=[]; private readonly HashSet<string> _deletedNotepads=new(); internal Func<Window,CloudNotepad,int,bool> ConfirmNotepadDeletion{get;set;}=NotepadDeletionDialog.Confirm; private StoredMnemonic[] _displayedNotes=[]; private readonly PronunciationClient _pronunciation=new();
 private readonly StubbornWordRotation _stubbornRotation=new();
 /// <summary>
 /// Settable so a caller can replace the modal dialog with other presentation.
 /// </summary>
 internal Action<Window> PresentStubbornWords{get;set;}=dialog=>dialog.ShowDialog();
 /// <summary>
 /// Keys are compared ignoring case, so "Word" and "word" share one snapshot.
 /// </summary>
 private readonly Dictionary<string,StudyWordSnapshot> _todayStudyStates=new(StringComparer.OrdinalIgnoreCase);
 internal Func<Window,string,bool> ConfirmTodayStudy{get;set;}=TodayStudyConfirmationDialog.Confirm;
 private string _translatedText=""; private string _translatedSource=""; private string _translatedProvider=""; private string _lastTranslationSourceLabel="段落翻译"; private readonly List<ExtractedVocabularyItem> _extractedWords=[]; private readonly HashSet<string> _selectedExtracted=new(StringComparer.OrdinalIgnoreCase);
 internal Action<Window> PresentUpdateNotice{get;set;}=dialog=>dialog.ShowDialog();
 /// <summary>
 /// Case-insensitive cache that keeps each entry's load time with its vocabulary and notes.
 /// </summary>
 private readonly Dictionary<string,(DateTime Loaded,Vocabulary Vocabulary,IReadOnlyList<MemoNote> Notes)> _cloudCache=new(StringComparer.OrdinalIgnoreCase);
 internal Func<Window,Preferences,CloseChoice?> ChooseCloseAction{get;set;}=CloseBehaviorDialog.Ask;
 /// <summary>
 /// Any optional service left null is built inside the constructor from the token store or the
 /// dictionary.
 /// </summary>
 internal MainWindow(Preferences preferences,TokenStore tokens,LocalDictionary dictionary,ExampleSentenceClient examples,bool allowCloud=true,bool desktopIntegration=false,MaiMemoClient? api=null,RelatedWords? related=null,TranslationClient? translation=null,ChineseReverseSearch? chinese=null,MnemonicStore? mnemonics=null,UpdateManager? updates=null)
 {
  // _onlineDictionary wraps _translation, so it must be built after _translation is assigned. The
  // AuthenticationResult subscription is removed again in Closed.
  _preferences=preferences;_tokens=tokens;_dictionary=dictionary;_examples=examples;_allowCloud=allowCloud;_desktopIntegration=desktopIntegration;_updates=updates;_api=api??new(_tokens);_accountCredentialKey=_tokens.CredentialKey;_api.ExpectedCredentialKey=_accountCredentialKey;_api.AuthenticationResult+=OnApiAuthenticationResult;_related=related??new(_dictionary);_translation=translation??new();_onlineDictionary=new(_translation);_chinese=chinese??new(_dictionary);_mnemonics=mnemonics??new();
  ThemeManager.Apply(_preferences.ThemeMode);
  InitializeComponent();
  UpdateThemeToggleIcon();
  RestoreStubbornWords();
  // Stubborn words refresh on activation only after InitializeAsync has set _ready.
  Activated+=(_,_)=>{if(_ready)RefreshStubbornWordsAsync();};
  RoundedWindow.Attach(this);
  RootFrame.SizeChanged+=(_,e)=>UpdateResponsiveLayout(e.NewSize);
  UpdateShortcutHints();
  ExamplePaperCombo.ItemsSource=PaperTypeChoice.All;
  // A saved paper type that is not in the list falls back to the first choice.
  ExamplePaperCombo.SelectedItem=PaperTypeChoice.All.FirstOrDefault(type=>type.Value==_preferences.ExamplePaperType)??PaperTypeChoice.All[0];
  Topmost=_preferences.AlwaysOnTop;
  UpdatePinAppearance();
  SetAccountStatus(!_allowCloud?"离线模式":_tokens.HasToken?"连接中":"未连接");
  // These buttons stay disabled until LoadWordAsync enables them for a looked-up word.
  AddButton.IsEnabled=false;
  AddTodayButton.IsEnabled=false;HaiciButton.IsEnabled=false;
  UpdateExamCountdown();
  // Onboarding starts only with desktop integration, no pending update notice, and onboarding not
  // yet completed.
  Loaded+=async (_,_)=>{StartUpdateChecks();StartExamCountdownClock();StartTodayStudyClock();StartAccountClock();await InitializeAsync();RefreshHoverLookup();if(_desktopIntegration&&_updateNotice==null&&!_preferences.OnboardingCompleted)StartOnboarding();};
  // The native window handle exists from this event on, so the hotkey and resize hooks go here.
  // Tray and double-copy are set up only with desktop integration.
  SourceInitialized+=(_,_)=>{ThemeManager.ApplyWindowFrame(this);InstallHotkey();_source?.AddHook(ResizeHook);if(!desktopIntegration)return;RefreshDoubleCopy();EnsureTrayIcon();};
  // Remembers the last non-minimized state so RestoreWindow can return to it.
  StateChanged+=(_,_)=>{if(WindowState!=WindowState.Minimized){_restoreState=WindowState;QueuePendingUpdateNotice();}UpdateWindowChrome();};
  PreviewKeyDown+=Window_PreviewKeyDown;PreviewMouseDown+=Window_PreviewMouseDown;
  // Cancels pending work and stops timers before disposing the services that work may still be
  // using, and saves preferences.
  Closed+=(_,_)=>{EndResizeSurface();_source?.RemoveHook(ResizeHook);StopOnboardingOnExit();_examCountdownTimer?.Stop();StopRecallMode();_doubleCopy?.Dispose();_clipboardCts?.Cancel();_hover?.Dispose();_accountTimer?.Stop();_accountWatcher?.Dispose();_updates?.Dispose();_studyCts?.Cancel();_stubbornCts?.Cancel();_stubbornDialog?.Close();_quickLookupBar?.Close();_studyLoadCts?.Cancel();_accountCts.Cancel();_api.AuthenticationResult-=OnApiAuthenticationResult;_studyDayTimer?.Stop();_lookupCts?.Cancel();StopPronunciation();_pronunciation.Dispose();_notesCts?.Cancel();_examplesCts?.Cancel();_tray?.Dispose();_preferences.Save();ReleaseGlobalShortcut();_source?.RemoveHook(HotkeyHook);_dictionary.Dispose();_api.Dispose();_examples.Dispose();_related.Dispose();_translationCts?.Cancel();_onlineDictionary.Dispose();_translation.Dispose();_chineseCts?.Cancel();_suggestionCts?.Cancel();_chinese.Dispose();
  };
 }

 /// <summary>
 /// The window closes normally when another handler already cancelled, when ExitApplication set
 /// _exitRequested, or when desktop integration is off. A dismissed choice dialog (null) cancels
 /// the close. False lets the window close. True hides it to the tray, or minimizes it when the
 /// tray cannot be created.
 /// </summary>
 protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
 {
  base.OnClosing(e);
  if(e.Cancel||_exitRequested||!_desktopIntegration)return;
  var choice=ResolveCloseAction();
  if(choice is null){e.Cancel=true;return;}
  if(!choice.Value)return;
  e.Cancel=true;
  _preferences.Save();
  if(EnsureTrayIcon()){Hide();_tray!.ShowHiddenHint(ShortcutLabel("clipboard"));}
  else{StatusText.Text="托盘暂不可用，窗口已最小化。";WindowState=WindowState.Minimized;}
 }

 /// <summary>
 /// Creates the tray icon on first use. Any exception returns false so OnClosing can fall back to
 /// minimizing. The settings callback first restores the window, then opens settings at the "常规"
 /// page.
 /// </summary>
 bool EnsureTrayIcon()
 {
  if(_tray!=null)return true;
  try{_tray=new(RestoreWindow,()=>{RestoreWindow();EditSettings("常规");},ExitApplication,OpenQuickLookupBar);return true;}
  catch{return false;}
 }
 /// <summary>
 /// Asks only while no choice is remembered, and saves the answer. Returns null when the dialog is
 /// dismissed; otherwise returns the stored CloseToTray value.
 /// </summary>
 internal bool? ResolveCloseAction()
 {
  if(!_preferences.RememberCloseAction)
  {
   var choice=ChooseCloseAction(this,_preferences);
   if(choice is null)return null;
   _preferences.CloseToTray=choice.Value.CloseToTray;
   _preferences.RememberCloseAction=choice.Value.Remember;
   _preferences.Save();
  }
  return _preferences.CloseToTray;
 }
 internal void RestoreWindow()
 {
  Show();
  // Restores the pre-minimize state recorded by the StateChanged handler.
  if(WindowState==WindowState.Minimized)WindowState=_restoreState;
  if(_desktopIntegration)
  {
   // Foreground activation and search focus happen only with desktop integration.
   Activate();
   new ForegroundWindow().Activate(new WindowInteropHelper(this).Handle,Topmost);
   SearchBox.Focus();
  }
  SearchBox.SelectAll();QueuePendingUpdateNotice();
 }
 /// <summary>
 /// Setting _exitRequested first makes OnClosing skip the close-to-tray question.
 /// </summary>
 internal void ExitApplication(){_exitRequested=true;Application.Current.Shutdown();}
 /// <summary>
 /// _initializing blocks a second call while the first is running. _ready must be true before the
 /// first search, because LoadWordAsync and LoadExamplesAsync return early without it. If loading
 /// fails, _ready stays false and a later call can retry. The first search uses the newest history
 /// entry, or "serendipity" when history is empty.
 /// </summary>
 internal async Task InitializeAsync(){if(_ready||_initializing)return;_initializing=true;try{await _dictionary.LoadAsync();await _mnemonics.LoadAsync();await _related.LoadAsync();await _chinese.LoadAsync();_ready=true;RefreshStubbornWordsAsync();DictionaryCountText.Text=$"内置词库 · {_dictionary.Count:N0} 词";UpdateHistory();UpdateContextReviewButtons();SearchBox.Text=_preferences.History.FirstOrDefault()??"serendipity";SearchBox.Focus();SearchBox.SelectAll();await Task.WhenAll(SearchAsync(SearchBox.Text,false),RefreshNotepadsAsync());}
  catch(IOException){StatusText.Text="词库文件缺失，请将完整 MemoLex 文件夹解压后运行。";DefinitionText.Text="无法打开离线词库。请确保 data 文件夹与 MemoLex.exe 位于同一目录。";}
  catch(Exception ex){ShowError(ex);}
  finally{_initializing=false;}
 }
 /// <summary>
 /// Accepts 1 to 100 characters that start with an ASCII letter, followed only by letters, spaces,
 /// periods, apostrophes and hyphens. For example, "self-esteem" passes, while "3d" and "café"
 /// fail.
 /// </summary>
 static bool ValidWord(string word){var count=word.Length;return count>0&&count<=100&&Regex.IsMatch(word,@"^[a-zA-Z][a-zA-Z .’'\-]*$");}
 /// <summary>
 /// The input is normalized before validation. The current view is recorded for navigation before
 /// any state changes.
 /// </summary>
 async Task LoadWordAsync(string raw,bool recordHistory=true,bool addNavigationEntry=true,ViewState? restore=null,bool recallMode=false,bool keepPendingContext=false){if(!_ready)return;var word=MemoLex.Core.ExampleText.NormalizeLookup(raw).Trim();if(!ValidWord(word)){StatusText.Text="请输入英文单词或短语（最多 100 字符）。";return;}StopPronunciation();if(!keepPendingContext)_pendingContext=null;if(!recallMode)StopRecallMode();if(addNavigationEntry)RememberCurrentView();CancelChineseSearch();
  CancelTranslation();
  // Replacing the token cancels the previous lookup's tasks. Each async step compares its captured
  // wordVersion with _wordVersion and stops if a newer lookup has started.
  _lookupCts?.Cancel();_lookupCts?.Dispose();_lookupCts=new();var cancellation=_lookupCts.Token;var wordVersion=++_wordVersion;_navigating=true;_word=word;_viewTarget=restore?.Target??ViewTarget.Word;ResultScroll.Visibility=Visibility.Visible;TranslationView.Visibility=ChineseSearchView.Visibility=Visibility.Collapsed;
  if(restore!=null){
   SynonymsToggle.IsChecked=restore.SynonymsOpen;
   SimilarToggle.IsChecked=restore.SimilarOpen;
   DerivativesToggle.IsChecked=restore.DerivativesOpen;
   PhrasesToggle.IsChecked=restore.PhrasesOpen;
  }
  // The combo is changed while _changingExampleFilter is raised, and the restored paper type is
  // saved to preferences.
  if(restore!=null){_changingExampleFilter=true;ExamplePaperCombo.SelectedItem=PaperTypeChoice.All.FirstOrDefault(type=>type.Value==restore.Examples.PaperType)??PaperTypeChoice.All[0];_changingExampleFilter=false;_preferences.ExamplePaperType=SelectedPaperType;_preferences.Save();}
  // AddButton stays disabled while an add is still in progress.
  SearchBox.Text=word;UpdateHeader();_vocabulary=null;AddButton.Content="＋ 加入云词本";AddButton.IsEnabled=!_adding;PrepareTodayStudyLookup(word,cancellation);SpeakBritishButton.IsEnabled=SpeakAmericanButton.IsEnabled=true;
  HaiciButton.IsEnabled=true;WordText.ContextMenu=HaiciWordMenu(word);
  // An online lookup is needed only when the offline entry has no meaning and cloud access is
  // allowed.
  var entry=_dictionary.Lookup(word);var meaning=entry?.DisplayMeaning??"";var hasOffline=meaning.Length>0;var needsOnline=!hasOffline&&_allowCloud;
  // Existing slashes are trimmed before wrapping, so both "wɜːd" and "/wɜːd/" display as "/wɜːd/".
  WordText.Text=entry?.word??word;PhoneticText.Text=string.IsNullOrWhiteSpace(entry?.phonetic)?"":"/"+entry!.phonetic!.Trim('/')+"/";
  // The BNC tooltip appears only when the rank parses as a positive integer.
  FillWordLinks(DefinitionText,hasOffline?meaning:needsOnline?"正在查找释义…":"暂无释义。",EmptyMatches,word);RenderExchange(entry?.exchange,word);WordMetaText.Text=hasOffline?"内置词库":"";WordMetaText.ToolTip=hasOffline&&int.TryParse(entry?.bnc,out var bnc)&&bnc>0?$"BNC 词频排名 {bnc:N0}":null;
  // History and saved contexts use the dictionary headword when one exists, otherwise the typed
  // word.
  RenderTags(entry);RenderSpellingSuggestions(word,!hasOffline);ResultScroll.ScrollToTop();UiMotion.Reveal(DefinitionSection,6);ResetExampleView();if(recordHistory){_preferences.RecordLookup(entry?.word??word);_preferences.Save();UpdateHistory();}UpdateContextCaptureBanner(entry?.word??word);RenderSavedContexts(entry?.word??word);if(recallMode)EnterRecallMode(entry?.word??word);else UpdateRepeatedWordBanner();
  _navigating=false;if(addNavigationEntry)_navigation.Navigate(CaptureView());UpdateNavigationButtons();
  var note=LoadNotesAsync(word,cancellation);
  var relationTask=LoadRelationsAsync(word,wordVersion,cancellation);
  var membership=UpdateMembershipAsync();
  // A restored view whose examples were already loaded reuses them instead of fetching again.
  var prefetch=restore?.Examples.Ready==true?RestoreExamplesAsync(restore.Examples):LoadExamplesAsync(true);
  var online=needsOnline?LoadOnlineDefinitionAsync(word,wordVersion,cancellation):Task.CompletedTask;
  // Restored views scroll back to their saved offset after layout. New lookups capture their
  // finished view instead.
  await Task.WhenAll(note,prefetch,relationTask,membership,online);if(wordVersion!=_wordVersion)return;if(restore!=null)QueueViewRestore(wordVersion,()=>{ResultScroll.UpdateLayout();ResultScroll.ScrollToVerticalOffset(restore.ScrollOffset);});else RememberCurrentView();
 }

 async Task LoadOnlineDefinitionAsync(string word,int version,CancellationToken cancellation)
 {
  OnlineDefinition? definition;
  // Cancellation is swallowed only when it comes from this lookup's own token; other
  // OperationCanceledExceptions propagate.
  try{definition=await _onlineDictionary.LookupAsync(word,cancellation);}
  catch(OperationCanceledException)when(cancellation.IsCancellationRequested){return;}
  // Results from a lookup that a newer word has replaced are discarded.
  if(version!=_wordVersion||cancellation.IsCancellationRequested)return;
  FillWordLinks(DefinitionText,definition?.Meaning??"暂无释义。可在海词词典中查看。",EmptyMatches,word);
  StatusText.Text=definition is null?"暂无释义。":"查词完成。";
  if(definition is null)return;
  UiMotion.Reveal(DefinitionText,0);
  WordMetaText.Text=definition.SourceLabel;WordMetaText.ToolTip=definition.SourceAttribution;
 }

 Task LoadNotesAsync(string word,CancellationToken cancellation)
 {
  return LoadLocalAndCloudNotesAsync(word,cancellation);
 }

 /// <summary>
 /// Falls back to "ALL" when no choice is selected.
 /// </summary>
 string SelectedPaperType=>(ExamplePaperCombo.SelectedItem as PaperTypeChoice)?.Value??"ALL";

 /// <summary>
 /// Clears every paging and status flag so the next page starts at offset zero.
 /// </summary>
 void ResetExampleView(){_displayedPaperType=SelectedPaperType;_shownExamples.Clear();ExamplesPanel.Children.Clear();_exampleOffset=_exampleTotal=0;_examplesHaveMore=_examplesLoaded=_examplesError=false;MoreExamplesButton.Visibility=RetryExamplesButton.Visibility=Visibility.Collapsed;}

 async Task LoadExamplesAsync(bool reset,bool recordFilterNavigation=false)
 {
  // A load-more request is ignored while a load is running; a reset always proceeds. The linked
  // token means a new word lookup also cancels example loading.
  if(!_ready||!ValidWord(_word)||reset==false&&_examplesLoading)return;_examplesCts?.Cancel();_examplesCts?.Dispose();_examplesCts=CancellationTokenSource.CreateLinkedTokenSource(_lookupCts?.Token??CancellationToken.None);var cancellation=_examplesCts.Token;var version=++_exampleVersion;var wordVersion=_wordVersion;var word=_word;var paperType=SelectedPaperType;
  if(reset)
  {
   if(recordFilterNavigation)RememberCurrentView();
   ResetExampleView();if(recordFilterNavigation){_viewTarget=ViewTarget.Examples;_navigation.Navigate(CaptureView());UpdateNavigationButtons();}}
  // In offline mode the section is marked loaded without any request.
  MoreExamplesButton.Visibility=RetryExamplesButton.Visibility=Visibility.Collapsed;if(!_allowCloud){_examplesLoading=false;_examplesLoaded=true;ExamplesHintText.Text="查看真题例句需要联网。";if(recordFilterNavigation)QueueExamplesScroll(wordVersion,version);return;}_examplesLoading=true;ExamplesHintText.Text=reset?$"正在查找「{word}」的相关真题…":"正在加载更多例句…";
  try
  {
   // Fetches 10 sentences from the current offset, and stops if a newer example request has
   // started.
   var page=await _examples.SearchAsync(word,paperType,_exampleOffset,10,cancellation);if(cancellation.IsCancellationRequested||version!=_exampleVersion)return;
   // Duplicates are matched by Id when the sentence has one, otherwise by English text plus
   // source.
   foreach(var sentence in page.Items)if(!_shownExamples.Any(item=>sentence.Id.Length>0?item.Id==sentence.Id:item.English==sentence.English&&item.Source==sentence.Source)){_shownExamples.Add(sentence);RenderExample(sentence,word);}
   // The offset advances by the number received, not the number shown. Example: offset 10 with 10
   // received gives 20, even if 3 were duplicates.
   _exampleOffset=page.Offset+page.ReceivedCount;_exampleTotal=page.Total;_examplesHaveMore=page.HasMore;_examplesLoaded=true;_examplesError=false;
   ExamplesHintText.Text=_shownExamples.Count==0?"暂无例句。可切换考试类型。":$"{_shownExamples.Count} / {page.Total} 条例句";
   MoreExamplesButton.Visibility=_examplesHaveMore?Visibility.Visible:Visibility.Collapsed;
  }
  catch(OperationCanceledException){}
  catch(Exception ex)
  {
   // Only the latest, uncancelled request shows an error. An ExampleLookupException shows its own
   // message.
   if(!cancellation.IsCancellationRequested&&version==_exampleVersion)
   {
    ExamplesHintText.Text=ex is ExampleLookupException?ex.Message:"未能加载例句，请点击「重试」。";
    _examplesLoaded=_examplesError=true;
    RetryExamplesButton.Visibility=Visibility.Visible;
   }
  }
  finally
  {
   // Only the latest request clears _examplesLoading, so an older request finishing late cannot
   // unlock load-more while a newer one is running.
   if(version==_exampleVersion)
   {
    _examplesLoading=false;
    RememberCurrentView();
    if(recordFilterNavigation)QueueExamplesScroll(wordVersion,version);
   }
  }
 }
}
