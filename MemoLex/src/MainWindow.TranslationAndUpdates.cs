/*
 * Runs paragraph translation and the study and update features around it inside the main window. A
 * translation request cancels the previous one, then records the new request's version number.
 * After the await, the result is used only if that number is still current. The translated text
 * becomes clickable word links, and any click on them leads into word lookup. Each render also
 * extracts vocabulary chips, which start all selected and can be batch-merged into a cloud
 * notepad. Update checks start once, and a new-release notice waits for the dispatcher and stays
 * pending until the window is free to show it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Text;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using WpfInput = System.Windows.Input;
using WinForms = System.Windows.Forms;
using MemoLex.Core;
using MemoLex.Desktop;
using MemoLex.Services;

namespace MemoLex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds a button, adds it to the parent panel and returns it so the caller can attach a
        /// handler; the right margin of 6 spaces out buttons placed side by side.
        /// </summary>
        private static Button StudyButton(string title, Panel parent)
        {
            var button = new Button
            {
                Content = title
            };
            button.MinHeight = 30;
            button.Padding = new Thickness(9, 4, 9, 4);
            button.Margin = new Thickness(0, 0, 6, 0);
            parent.Children.Add(button);
            return button;
        }

        /// <summary>
        /// Builds a segmented control in which exactly one button looks selected. It calls
        /// selected(0) before returning, so the caller's callback runs during construction and must
        /// cope with the Border not yet being in any visual tree.
        /// </summary>
        private static Border StudySegments(string[] titles, Action<int> selected)
        {
            var group = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            var outer = new Border
            {
                Child = group,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 9),
                Padding = new Thickness(3),
                CornerRadius = new CornerRadius(9),
                Background = Brush("#EBF3F9")
            };
            // Button positions in group line up with indexes in titles, because the loop below
            // adds one button per title in order. For example, with three titles and index 1,
            // buttons 0 and 2 become enabled, normal-weight and muted. Button 1 is disabled,
            // semibold, dark and shadowed, so clicking the current segment cannot fire the
            // callback again.
            void ApplySelection(int index)
            {
                for (var i = 0; i < group.Children.Count; i++)
                {
                    if (group.Children[i] is Button button)
                    {
                        button.IsEnabled = i != index;
                        button.FontWeight = i == index ? FontWeights.SemiBold : FontWeights.Normal;
                        button.Foreground = Brush(i == index ? "#1C1A14" : "#746B60");
                        button.Background = Brushes.Transparent;
                        button.Effect = i == index ? new DropShadowEffect { BlurRadius = 9, ShadowDepth = 1, Opacity = 0.12 } : null;
                    }
                }
            }
            for (var i = 0; i < titles.Length; i++)
            {
                // A C# for loop shares one variable across iterations, so each click handler needs
                // its own copy; otherwise every handler would see titles.Length.
                var index = i;
                var button = new Button { Content = titles[i] };
                button.Padding = new Thickness(14, 5, 14, 5);
                button.BorderThickness = new Thickness(0);
                button.Click += (_, _) =>
                {
                    // Visuals update before the caller is notified, so the callback already sees
                    // the new selection on screen.
                    ApplySelection(index);
                    selected(index);
                };
                group.Children.Add(button);
            }
            // With an empty titles array, ApplySelection changes nothing, but selected(0) is still
            // invoked.
            ApplySelection(0);
            selected(0);
            return outer;
        }

        /// <summary>
        /// Builds a virtualized, recycling word list with a word column and a meaning column. When
        /// includeKind is true it also adds a kind column, and the meaning cells get slightly
        /// larger vertical margins.
        /// </summary>
        private static ListView StudyList(bool includeKind)
        {
            var list = new ListView { BorderThickness = new Thickness(0), Background = Brushes.White };
            // Horizontal scrolling is off, so long meanings are trimmed with an ellipsis and the
            // SizeChanged handler below decides the meaning column's width.
            ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
            VirtualizingPanel.SetIsVirtualizing(list, true);
            VirtualizingPanel.SetVirtualizationMode(list, VirtualizationMode.Recycling);
            var view = new GridView();
            list.View = view;
            view.Columns.Add(new GridViewColumn
            {
                Header = "单词",
                Width = 152,
                DisplayMemberBinding = new Binding("Word")
            });
            var meaningTemplate = new DataTemplate();
            var factory = new FrameworkElementFactory(typeof(WordListMeaningText));
            factory.SetBinding(System.Windows.Controls.TextBlock.TextProperty, new Binding("DisplayMeaning"));
            factory.SetBinding(FrameworkElement.ToolTipProperty, new Binding("MeaningTooltip"));
            factory.SetValue(System.Windows.Controls.TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            factory.SetValue(FrameworkElement.MarginProperty, includeKind ? new Thickness(0, 6, 0, 6) : new Thickness(0, 4, 0, 4));
            // A click on the meaning text toggles the row's meaning only when the row allows it.
            // Marking the press handled stops elements further up the bubble route, such as the
            // list item, from acting on the same press.
            factory.AddHandler(UIElement.MouseLeftButtonDownEvent, new MouseButtonEventHandler((sender, args) =>
            {
                if (sender is System.Windows.Controls.TextBlock text && text.DataContext is WordListRow row && row.CanToggleMeaning)
                {
                    row.ToggleMeaning();
                    args.Handled = true;
                }
            }));
            meaningTemplate.VisualTree = factory;
            var meaningColumn = new GridViewColumn
            {
                Header = "释义",
                CellTemplate = meaningTemplate,
                Width = 280
            };
            view.Columns.Add(meaningColumn);
            if (includeKind)
                view.Columns.Add(new GridViewColumn { Header = "学习类型", Width = 83, DisplayMemberBinding = new Binding("Kind") });
            // The subtracted amounts are the word column's 152 plus 20 (172), and with the kind
            // column also its 83 (255). A 600-wide list gives 428, or 345 with the kind column,
            // and the result never drops below 160.
            list.SizeChanged += (_, _) => meaningColumn.Width = Math.Max(160, list.ActualWidth - (includeKind ? 255 : 172));
            return list;
        }

        /// <summary>
        /// Reads the Tag of the selected direction item and falls back to "en|zh-CN" when nothing
        /// is selected or the tag is not a string; other code checks only for "zh-CN|en".
        /// </summary>
        private string TranslationPair =>
            (TranslationDirectionCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "en|zh-CN";

        /// <summary>
        /// Saves everything RestoreTranslationView needs to rebuild the page from navigation
        /// history: input, direction, output, source, scroll position and provider.
        /// </summary>
        private TranslationSnapshot CaptureTranslation() => new(
            TranslationInput.Text,
            TranslationPair,
            _translatedText,
            _translatedSource,
            TranslationScroll.VerticalOffset,
            _translatedProvider);

        /// <summary>
        /// ScrollChanged bubbles up from nested scroll viewers, so only vertical changes raised by
        /// TranslationScroll itself, while the translation view is showing, update the remembered
        /// view.
        /// </summary>
        private void TranslationScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (e.VerticalChange == 0 || !ReferenceEquals(e.Source, TranslationScroll) || _viewTarget != ViewTarget.Translation)
                return;
            RememberCurrentView();
        }

        /// <summary>
        /// Raising the version first makes any translation still awaiting see a mismatch, so it
        /// drops its result and leaves the button alone. Cancelling and disposing the token source
        /// ends the request itself.
        /// </summary>
        private void CancelTranslation()
        {
            _translationVersion++;
            _translationCts?.Cancel();
            _translationCts?.Dispose();
            _translationCts = null;
            if (TranslateButton is not null)
            {
                TranslateButton.IsEnabled = true;
                TranslateButton.Content = "翻译";
            }
        }

        /// <summary>
        /// Stops pronunciation, recall, Chinese search, lookups and example loading before the view
        /// switch. It also bumps the word and membership counters, and RestoreTranslationView hands
        /// the new _wordVersion to QueueViewRestore.
        /// </summary>
        private void EnterTranslationView()
        {
            StopPronunciation();
            StopRecallMode();
            CancelChineseSearch();
            ChineseSearchView.Visibility = Visibility.Collapsed;
            _lookupCts?.Cancel();
            _examplesCts?.Cancel();
            _wordVersion++;
            _membershipVersion++;
            _viewTarget = ViewTarget.Translation;
            ResultScroll.Visibility = Visibility.Collapsed;
            TranslationView.Visibility = Visibility.Visible;
            UpdateContextReviewButtons();
            UiMotion.Reveal(TranslationView, 6);
            UpdateHeader();
        }

        /// <summary>
        /// When already in the translation view it only focuses the input. Otherwise it saves the
        /// current view, switches with _navigating set, clears the flag, and then records the new
        /// view in navigation history.
        /// </summary>
        private void TranslationModeButton_Click(object sender, RoutedEventArgs e)
        {
            if (_viewTarget == ViewTarget.Translation)
            {
                TranslationInput.Focus();
                return;
            }
            RememberCurrentView();
            _navigating = true;
            EnterTranslationView();
            _navigating = false;
            _navigation.Navigate(CaptureView());
            UpdateNavigationButtons();
            TranslationInput.Focus();
        }

        /// <summary>
        /// Cancels any running translation first, so a late result cannot overwrite the restored
        /// snapshot. The scroll offset is applied later through QueueViewRestore, after the
        /// restored text has been rendered.
        /// </summary>
        private void RestoreTranslationView(ViewState state)
        {
            CancelTranslation();
            _navigating = true;
            EnterTranslationView();
            if (state.Translation is { } snapshot)
            {
                TranslationInput.Text = snapshot.Input;
                // Any direction other than "zh-CN|en" maps to index 0, so this depends on the
                // combo listing the English-to-Chinese item first.
                TranslationDirectionCombo.SelectedIndex = snapshot.Direction == "zh-CN|en" ? 1 : 0;
                _translatedText = snapshot.Output;
                _translatedSource = snapshot.Source;
                _translatedProvider = snapshot.Provider;
                RenderTranslationText();
                TranslationHintText.Text = "点击英文单词查看释义。";
                QueueViewRestore(_wordVersion, () =>
                {
                    // Layout is forced first so the scroll extent matches the newly rendered text;
                    // otherwise the offset could be clamped to the old, shorter extent.
                    TranslationScroll.UpdateLayout();
                    TranslationScroll.ScrollToVerticalOffset(snapshot.ScrollOffset);
                });
            }
            _navigating = false;
            UpdateNavigationButtons();
        }

        /* 翻译结果里按所点单词及当前译文找原文/译文句 */
        private PendingWordContext ExtractCurrentTranslationContext(
            string rawWord, string resolvedWord)
        {
            // The English side is the output when translating Chinese to English and the input
            // otherwise; the Chinese side is the opposite one.
            var english = TranslationPair == "zh-CN|en" ? _translatedText : _translatedSource;
            var chinese = TranslationPair == "zh-CN|en" ? _translatedSource : _translatedText;
            if (string.IsNullOrWhiteSpace(english)) return null;
            var sentence = ContextSentenceHelper.ExtractSentenceForWord(
                english, resolvedWord, rawWord);
            // No context is returned when no sentence is found or it is shorter than 3 characters.
            if (string.IsNullOrWhiteSpace(sentence) || sentence.Length < 3)
                return null;
            var hint = ContextSentenceHelper.ExtractTranslationHint(
                english, chinese, sentence);
            return new PendingWordContext(
                resolvedWord, rawWord, sentence, hint, _lastTranslationSourceLabel);
        }

        /// <summary>
        /// The clicked text is resolved to a lookup word, using presence in the local dictionary as
        /// the test. Invalid words are ignored. The sentence context is stored in _pendingContext
        /// before LoadWordAsync starts, so it is in place for that load.
        /// </summary>
        private async Task NavigateTranslationWordAsync(string rawWord)
        {
            var word = ExampleText.ResolveLookupWord(
                rawWord, spelling => _dictionary.Lookup(spelling) is not null);
            if (!ValidWord(word)) return;
            _pendingContext = ExtractCurrentTranslationContext(rawWord, word);
            await LoadWordAsync(word, true, true, null, false, true, true);
        }

        /// <summary>
        /// Both panes become clickable word links that route to NavigateTranslationWordAsync, and
        /// the source pane shows a prompt while empty. The provider tooltip appears only when both
        /// the output and the provider are non-empty. Every render rebuilds the extracted
        /// vocabulary, which resets the chip selection.
        /// </summary>
        private void RenderTranslationText()
        {
            FillWordLinks(TranslationSourceText,
                _translatedSource.Length > 0 ? _translatedSource : "在上方输入或粘贴原文。",
                EmptyMatches, _word, false, NavigateTranslationWordAsync, true, false);
            FillWordLinks(TranslationOutputText, _translatedText, EmptyMatches, _word,
                false, NavigateTranslationWordAsync, true, false);
            TranslationOutputText.ToolTip = _translatedText.Length > 0 && _translatedProvider.Length > 0
                ? $"翻译来源 {_translatedProvider}"
                : null;
            UpdateExtractedVocabulary();
        }

        /// <summary>
        /// Clears the previous words, selection, chips and status before extracting again. The card
        /// is hidden when the English text is blank or the extractor finds nothing.
        /// </summary>
        private void UpdateExtractedVocabulary()
        {
            _extractedWords.Clear();
            _selectedExtracted.Clear();
            TranslationExtractedPanel.Children.Clear();
            TranslationExtractedStatus.Visibility = Visibility.Collapsed;
            TranslationExtractedStatus.Text = "";
            var english = TranslationPair == "zh-CN|en" ? _translatedText : _translatedSource;
            if (string.IsNullOrWhiteSpace(english))
            {
                TranslationExtractedCard.Visibility = Visibility.Collapsed;
                return;
            }
            var items = VocabularyExtractor.Extract(english, _dictionary, 24);
            if (items.Count == 0)
            {
                TranslationExtractedCard.Visibility = Visibility.Collapsed;
                return;
            }
            _extractedWords.AddRange(items);
            // Every extracted word starts out selected, so a batch add right after translating
            // takes all of them.
            foreach (var item in items) _selectedExtracted.Add(item.Word);
            RenderExtractedChips();
            TranslationExtractedCard.Visibility = Visibility.Visible;
            UiMotion.Reveal(TranslationExtractedCard, 5);
        }

        /// <summary>
        /// Rebuilds the whole chip panel from _extractedWords and _selectedExtracted; every toggle
        /// calls it again. The select-all label compares counts, which works because the selection
        /// is filled only from extracted words.
        /// </summary>
        private void RenderExtractedChips()
        {
            TranslationExtractedPanel.Children.Clear();
            TranslationExtractedTitle.Text =
                $"重点生词 · 共 {_extractedWords.Count} 个（已选 {_selectedExtracted.Count}）";
            BatchAddExtractedButton.IsEnabled = _selectedExtracted.Count > 0;
            SelectAllExtractedButton.Content =
                _selectedExtracted.Count == _extractedWords.Count ? "取消全选" : "全选";

            foreach (var item in _extractedWords)
            {
                var word = item.Word;
                var selected = _selectedExtracted.Contains(word);

                /* 内容：选中标记 + 单词 + 词性 */
                var content = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Center
                };
                var mark = new TextBlock
                {
                    Text = selected ? "✓ " : "＋ ",
                    FontSize = 11.5,
                    FontWeight = FontWeights.Bold,
                    VerticalAlignment = VerticalAlignment.Center
                };
                mark.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty,
                    selected ? "AccentDeepBrush" : "MutedBrush");
                content.Children.Add(mark);
                var wordBlock = new TextBlock
                {
                    Text = word,
                    FontSize = 12.5,
                    FontWeight = FontWeights.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center
                };
                wordBlock.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty,
                    selected ? "InkStrongBrush" : "MutedBrush");
                content.Children.Add(wordBlock);
                // Only the first tag is shown on the chip.
                if (item.Tags.Count > 0)
                {
                    var part = new TextBlock
                    {
                        Text = item.Tags[0],
                        FontSize = 10,
                        Margin = new Thickness(6, 0, 0, 0),
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    part.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty,
                        "AccentDeepBrush");
                    content.Children.Add(part);
                }

                /* 右键菜单 */
                var menu = new ContextMenu();
                var lookupItem = new MenuItem { Header = $"查词「{word}」" };
                // A lookup from the menu uses the chip word as both the raw form and the resolved
                // form when extracting context.
                lookupItem.Click += async (_, _) =>
                {
                    _pendingContext = ExtractCurrentTranslationContext(word, word);
                    await LoadWordAsync(word, true, true, null, false, true, true);
                };
                var favoriteItem = new MenuItem { Header = "收藏所在例句" };
                // Saves the sentence holding the word under MnemonicAccountKey. It does nothing
                // when no usable sentence is found, and it refreshes the review buttons so the new
                // sentence is counted.
                favoriteItem.Click += (_, _) =>
                {
                    var ctx = ExtractCurrentTranslationContext(word, word);
                    if (ctx is null) return;
                    _contextSentences.Save(ctx.Word, ctx.Sentence, ctx.Translation,
                        ctx.Source, ctx.MatchedForm, MnemonicAccountKey, null);
                    UpdateContextReviewButtons();
                    TranslationExtractedStatus.Text = $"✓ 已收藏「{word}」的例句，可在顶部「我的例句」中查看与自测。";
                    TranslationExtractedStatus.Visibility = Visibility.Visible;
                    StatusText.Text = $"已收藏「{word}」的例句";
                };
                menu.Items.Add(lookupItem);
                menu.Items.Add(favoriteItem);

                /* 按钮 */
                var button = new Button
                {
                    Content = content,
                    Padding = new Thickness(10, 5, 10, 5),
                    Margin = new Thickness(0, 0, 7, 7),
                    ContextMenu = menu,
                    ToolTip = $"{item.Word}{(item.Phonetic.Length > 0 ? $" /{item.Phonetic}/" : "")}\n{item.Meaning}\n（单击选中/取消，右键查词或收藏例句）"
                };
                button.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty,
                    selected ? "SelectedBgBrush" : "ControlBgBrush");
                button.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty,
                    selected ? "AccentBrush" : "BorderBrush");
                button.Click += (_, _) =>
                {
                    // Remove returns false when the word was not selected, and then it is added,
                    // so one line toggles the selection either way.
                    if (!_selectedExtracted.Remove(word)) _selectedExtracted.Add(word);
                    RenderExtractedChips();
                };
                TranslationExtractedPanel.Children.Add(button);
            }
        }

        /// <summary>
        /// Clears the selection when everything is selected; otherwise it adds every extracted
        /// word.
        /// </summary>
        private void SelectAllExtractedButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedExtracted.Count == _extractedWords.Count)
                _selectedExtracted.Clear();
            else
                foreach (var item in _extractedWords) _selectedExtracted.Add(item.Word);
            RenderExtractedChips();
        }

        /// <summary>
        /// Without cloud access or a token it opens the account flow instead, and a cloud notepad
        /// must be selected. New words are merged into a fresh server copy, and the finally block
        /// re-enables the button from the current selection, also after the early return.
        /// </summary>
        private async void BatchAddExtractedButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedExtracted.Count == 0) return;
            if (!_allowCloud || !_tokens.HasToken)
            {
                AccountButton_Click(sender, e);
                return;
            }
            if (NotepadCombo.SelectedItem is not CloudNotepad pad)
            {
                TranslationExtractedStatus.Text = "请先在左侧选择或新建一个云词本。";
                TranslationExtractedStatus.Visibility = Visibility.Visible;
                return;
            }
            // Copying the selection fixes the batch, so chip clicks during the awaits do not
            // change what is sent.
            var wordsToAdd = _selectedExtracted.ToArray();
            BatchAddExtractedButton.IsEnabled = false;
            TranslationExtractedStatus.Text = $"正在将 {wordsToAdd.Length} 个单词加入「{pad.Title}」…";
            TranslationExtractedStatus.Visibility = Visibility.Visible;
            try
            {
                // Comparison and merging use the notepad as re-read from the server. Words already
                // present are skipped ignoring case: selecting "Apple" and "run" when the notepad
                // holds "apple" adds only "run" and reports 1 skipped.
                var fresh = await ReadNotepadAsync(pad.Id);
                var existing = new HashSet<string>(NotepadContent.Words(fresh.Content),
                    StringComparer.OrdinalIgnoreCase);
                var newWords = wordsToAdd.Where(w => !existing.Contains(w)).ToArray();
                if (newWords.Length == 0)
                {
                    TranslationExtractedStatus.Text = $"所选 {wordsToAdd.Length} 个单词均已在「{pad.Title}」中。";
                    return;
                }
                var merged = NotepadContent.AddWords(fresh.Content, newWords);
                // Title and brief are passed back unchanged; only the content is replaced by the
                // merged word list.
                var saved = await _api.UpdateNotepadAsync(fresh, fresh.Title, fresh.Brief, merged,
                    _accountCts.Token);
                ApplyNotepadSnapshot(saved);
                TranslationExtractedStatus.Text =
                    $"✓ 已将 {newWords.Length} 个新词批量加入「{pad.Title}」{(wordsToAdd.Length > newWords.Length ? $"（跳过 {wordsToAdd.Length - newWords.Length} 个已存在）" : "")}";
                StatusText.Text = TranslationExtractedStatus.Text;
            }
            catch (Exception exception)
            {
                TranslationExtractedStatus.Text = "批量加入失败：" + UserError(exception);
            }
            finally
            {
                BatchAddExtractedButton.IsEnabled = _selectedExtracted.Count > 0;
            }
        }

        private async void TranslateButton_Click(object sender, RoutedEventArgs e)
        {
            // The label set here is later attached to every PendingWordContext built from this
            // translation.
            _lastTranslationSourceLabel = "段落翻译";
            await TranslateParagraphAsync();
        }

        /// <summary>
        /// Text and direction are read before any await, so edits or direction changes made during
        /// the request do not affect it. Blank input and offline mode only show a hint.
        /// </summary>
        private async Task TranslateParagraphAsync()
        {
            var text = TranslationInput.Text;
            var pair = TranslationPair;
            if (string.IsNullOrWhiteSpace(text))
            {
                TranslationHintText.Text = "请先输入需要翻译的段落。";
                return;
            }
            if (!_allowCloud)
            {
                TranslationHintText.Text = "离线模式下无法联网翻译。";
                return;
            }

            CancelTranslation();
            _translationCts = new CancellationTokenSource();
            var token = _translationCts.Token;
            // The version is captured after CancelTranslation has raised it, so this request owns
            // the current value until another request or a view restore raises it again.
            var version = _translationVersion;
            // The source pane shows the input right away and the old output is cleared while the
            // request runs.
            _translatedSource = text;
            _translatedText = "";
            RenderTranslationText();
            TranslateButton.IsEnabled = false;
            TranslateButton.Content = "翻译中…";
            TranslationHintText.Text = "正在翻译…";
            RememberCurrentView();

            try
            {
                var result = await _translation.TranslateAsync(text, pair, token);
                // The result is dropped if a newer request or restore raised the version, or if
                // the user has left the translation view.
                if (version != _translationVersion || _viewTarget != ViewTarget.Translation) return;
                _translatedText = result.Text;
                _translatedProvider = result.Provider;
                RenderTranslationText();
                UiMotion.Reveal(TranslationOutputText, 6);
                TranslationHintText.Text = "点击英文单词查看释义。";
                TranslationScroll.ScrollToTop();
                RememberCurrentView();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                // Errors are shown only for the current request. Messages from
                // TranslationException and ArgumentException appear as they are; any other error
                // gets a generic retry hint.
                if (version == _translationVersion)
                    TranslationHintText.Text = exception is TranslationException or ArgumentException
                        ? exception.Message
                        : "暂时无法翻译，请稍后重试。";
            }
            finally
            {
                // Only the current request resets the button; a newer request has already set it
                // to the busy state and resets it itself.
                if (version == _translationVersion)
                {
                    TranslateButton.IsEnabled = true;
                    TranslateButton.Content = "翻译";
                }
            }
        }

        /// <summary>
        /// Runs at most once. It is skipped when there is no desktop integration and no update
        /// manager was supplied, and otherwise creates one that can exit the application. A change
        /// only updates the status line when an update can be installed.
        /// </summary>
        private void StartUpdateChecks()
        {
            if (_updateChecksStarted || (!_desktopIntegration && _updates is null)) return;
            _updateChecksStarted = true;
            _updates ??= new UpdateManager(
                _preferences,
                ExitApplication,
                null,
                null,
                null);
            _updates.Changed += () =>
            {
                if (_updates.CanInstall)
                    StatusText.Text = _updates.Status.TrimEnd('。') + " · 设置 → 软件更新";
            };
            _updates.NewVersionAvailable += release =>
            {
                // A newer release replaces any notice still waiting, so at most one pending notice
                // is kept.
                _pendingUpdateNotice = release;
                QueuePendingUpdateNotice();
            };
            _updates.Start();
        }

        /// <summary>
        /// Posts the notice at Background priority, so it runs after higher-priority dispatcher
        /// work, and skips it once dispatcher shutdown has begun.
        /// </summary>
        private void QueuePendingUpdateNotice()
        {
            if (_pendingUpdateNotice is not null && !Dispatcher.HasShutdownStarted)
                Dispatcher.BeginInvoke(new Action(ShowPendingUpdateNotice), DispatcherPriority.Background);
        }

        /// <summary>
        /// Returns early while another dialog is open, settings are being edited, onboarding is
        /// open, an exit is requested, or the window is hidden or minimized. In that case the
        /// release stays in _pendingUpdateNotice for a later queue call.
        /// </summary>
        private void ShowPendingUpdateNotice()
        {
            if (_pendingUpdateNotice is null || _updates is null || _updateNotice is not null || _exitRequested ||
                _editingSettings || IsOnboardingOpen || !IsVisible || WindowState == WindowState.Minimized) return;

            var release = _pendingUpdateNotice;
            // Pending is cleared before the dialog opens, so a release that arrives while it is
            // shown is kept separately. Setting _editingSettings also makes a second call return
            // early. The global shortcut and hover lookup are paused while the dialog is up.
            _pendingUpdateNotice = null;
            _updateNotice = UpdateNotificationDialog.Build(this, _updates, release);
            _editingSettings = true;
            ReleaseGlobalShortcut();
            if (_hover is not null) _hover.Enabled = false;
            try
            {
                PresentUpdateNotice(_updateNotice);
            }
            finally
            {
                _updateNotice = null;
                _editingSettings = false;
                // After the dialog closes, if the app is still visible and not exiting, it
                // restores the shortcut, double-copy and hover lookup. It starts onboarding if
                // that is still incomplete, then queues any release that arrived in the meantime.
                if (!_exitRequested && IsVisible)
                {
                    RefreshGlobalShortcut();
                    RefreshDoubleCopy();
                    RefreshHoverLookup();
                    if (_desktopIntegration && _ready && !_preferences.OnboardingCompleted)
                        StartOnboarding();
                    QueuePendingUpdateNotice();
                }
            }
        }

        /// <summary>
        /// Public constructor that passes default preferences, token store, local dictionary and
        /// example client to the full constructor, with desktop integration on.
        /// </summary>
        public MainWindow(bool allowCloud = true) : this(
            Preferences.Load(null), new TokenStore(), new LocalDictionary(null), new ExampleSentenceClient(),
            allowCloud, true, null, null, null, null, null, null)
        {
        }
    }
}
