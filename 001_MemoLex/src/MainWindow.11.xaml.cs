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
using MemoLex.Core;
using MemoLex.Desktop;
using MemoLex.Services;

namespace MemoLex;

public partial class MainWindow : Window {
    private sealed partial class MnemonicEditorContext {
        internal async Task AddMnemonicAsync(string type, string text, bool sync) {
            var updated = note with {
                NoteType = type,
                Text = text,
                Origin = "user"
            };
            SaveNote(updated);
            if (!sync) return;
            // The note is already saved locally at this point, so an account switch since the
            // editor opened only blocks the upload and asks the user to reopen and sync.
            if (account != Owner._accountVersion)
                throw new MaiMemoException("账号已变更，本地已保存，请重新打开助记后同步。");
            try {
                // Reuses the word already loaded in the window when its spelling matches, ignoring
                // case, and resolves it through the API only otherwise.
                var vocabulary = Owner._vocabulary?.Spelling.Equals(word, StringComparison.OrdinalIgnoreCase) == true
                    ? Owner._vocabulary
                    : await Owner._api.ResolveWordAsync(word, CancellationToken.None);
                if (vocabulary == null)
                    throw new MaiMemoException("墨墨尚未收录这个单词。");
                var cloud = await Owner._api.SaveNoteAsync(vocabulary.Id,
                    note.AccountKey == accountKey ? note.CloudId : null,
                    type, text, Owner._accountCts.Token);
                // The server's type and text replace what the user typed, and the note is
                // re-saved, so the local copy matches the cloud copy.
                updated = updated with { CloudId = cloud.Id, NoteType = cloud.NoteType, Text = cloud.Text, Origin = "cloud", AccountKey = accountKey };
                note = updated;
                SaveNote(updated);
            } catch (Exception ex) {
                Owner.SetAccountError(ex);
                // Any sync failure still leaves the local save from above in place; the message
                // says so.
                throw new MaiMemoException("已保存到本地，未能同步到墨墨：" + UserError(ex));
            }
        }
    }

    private sealed class RelatedWordsRenderer {
        public MainWindow window = null!;
        public string word = null!;

        internal void RenderRelatedWords(StackPanel panel, ToggleButton toggle, string title,
            IReadOnlyList<RelatedWord>? items, string? contrastMode) {
            // A null list means loading failed, so the count is shown only when the words actually
            // loaded.
            toggle.Content = items == null ? title : $"{title} · {items.Count}";
            if (items == null || items.Count == 0) {
                panel.Children.Add(new TextBlock {
                    Text = items == null ? "未能加载相关词，请重试。" : "暂无相关词。",
                    FontSize = 12, Foreground = Brush("#91A7BA")
                });
                return;
            }
            // The shared size scope lines up the part-of-speech column across every row in the
            // panel.
            Grid.SetIsSharedSizeScope(panel, true);
            for (int i = 0; i < items.Count; i++) {
                var item = items[i];
                var row = new Grid();
                row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star), MaxWidth = 166 });
                row.ColumnDefinitions.Add(new() { Width = new(2.25, GridUnitType.Star) });
                // The third column, for the contrast button, exists only when a contrast mode is
                // given.
                if (contrastMode != null)
                    row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
                var label = new TextBlock {
                    TextWrapping = TextWrapping.Wrap, MaxWidth = 165, FontSize = 13, LineHeight = 21,
                    Margin = new(0, 0, 16, 0)
                };
                var link = new Hyperlink(new Run(item.Word)) {
                    Foreground = Brush("#087FAF"), TextDecorations = null,
                    FontWeight = FontWeights.SemiBold, ToolTip = "查询 " + item.Word,
                    ContextMenu = window.HaiciWordMenu(item.Word)
                };
                link.Click += async (_, _) => await window.NavigateLinkedWordAsync(item.Word, word);
                label.Inlines.Add(link); row.Children.Add(label);
                var senses = new StackPanel();
                foreach (var (part, sense) in item.Senses) {
                    var line = new Grid();
                    line.ColumnDefinitions.Add(new() { Width = GridLength.Auto, SharedSizeGroup = "PartOfSpeech" });
                    line.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
                    if (part.Length > 0)
                        line.Children.Add(new TextBlock {
                            Text = part, FontSize = 12, LineHeight = 21, Foreground = Brush("#627B90"),
                            Margin = new(0, 0, 9, 0), MaxWidth = 73, TextWrapping = TextWrapping.Wrap
                        });
                    var text = new TextBlock {
                        Text = sense, TextWrapping = TextWrapping.Wrap, FontSize = 13, LineHeight = 21,
                        Foreground = Brush("#355771")
                    };
                    Grid.SetColumn(text, 1); line.Children.Add(text); senses.Children.Add(line);
                }
                Grid.SetColumn(senses, 1); row.Children.Add(senses);
                if (contrastMode != null) {
                    // The values are copied into locals so each button's handler keeps its own
                    // word and mode.
                    var capturedWord = item.Word;
                    var capturedMode = contrastMode;
                    var contrast = new Button {
                        Content = capturedMode == "similar" ? "区分" : "辨析",
                        FontSize = 11, Padding = new(8, 2, 8, 2), Margin = new(8, 0, 0, 0),
                        VerticalAlignment = VerticalAlignment.Top,
                        ToolTip = capturedMode == "similar"
                            ? $"将 {word} 与 {capturedWord} 进行形近区分"
                            : $"将 {word} 与 {capturedWord} 进行近义辨析"
                    };
                    if (window.TryFindResource("PillButton") is Style pillStyle)
                        contrast.Style = pillStyle;
                    contrast.Click += async (_, _) => await window.OpenWordContrastAsync(word, capturedMode, capturedWord);
                    Grid.SetColumn(contrast, 2); row.Children.Add(contrast);
                }
                panel.Children.Add(new Border {
                    Child = row, Padding = new(0, 7, 0, 7),
                    BorderBrush = Brush("#E4EEF6"), BorderThickness = new(0, 0, 0, i == items.Count - 1 ? 0 : 1)
                });
            }
        }
    }

    private sealed class AccountCredentialChecker {
        public string key = null!;
        public MainWindow window = null!;
        public bool accepted;

        internal void RefreshAccountStatus() {
            // Results for a credential that is no longer the active one are ignored.
            if (key != window._accountCredentialKey || key != window._tokens.CredentialKey)
                return;
            if (!accepted) {
                try {
                    // Only a rejected credential is checked for expiry. If it has expired, the
                    // expired-account path takes over and the status below is skipped. If the
                    // check throws, the credential is just marked rejected.
                    if (window._tokens.ExpireActive(key)) {
                        window.HandleExpiredAccount();
                        return;
                    }
                } catch {
                }
            }
            window._accountAuthenticated = accepted;
            window._accountRejected = !accepted;
            window.SetAccountStatus(accepted ? "已连接" : "登录失效");
        }
    }

    private sealed class StubbornLoader {
        public CancellationToken token;
        public int version;
        public MainWindow window = null!;
        public int account;
        public string key = null!;
        public string? accountId;

        /// <summary>
        /// A load counts only while it is uncancelled and the stubborn version, account version and
        /// credential key are all unchanged since it started. Any mismatch means a newer load or an
        /// account change now owns the shared fields.
        /// </summary>
        internal bool IsStillCurrent() =>
            !token.IsCancellationRequested && version == window._stubbornVersion
            && account == window._accountVersion && key == window._tokens.CredentialKey;

        internal async Task LoadStubbornWordsAsync() {
            try {
                var progress = new Progress<StubbornLoadProgress>(OnLoadProgress);
                var list = await window._api.GetStubbornWordsAsync(progress, token);
                if (!IsStillCurrent())
                    return;
                window._stubbornFetched = DateTimeOffset.UtcNow;
                window._stubbornRetryAt = null;
                // A partial result never replaces a complete list already shown. The error is
                // reported, but the old list, its cache and its order stay.
                if (!list.Complete && window._stubbornWords is { Complete: true }) {
                    window._stubbornError = $"本次只收到 {list.Words.Count}/{list.Total} 个单词，仍显示上次的列表。";
                    return;
                }
                if (accountId != null)
                    StubbornWordCache.Save(window._tokens.ProfileDirectory, accountId, list);
                window._stubbornWords = list;
                window.ApplyStubbornOrder(true);
            } catch (OperationCanceledException) {
            } catch (Exception ex) {
                if (IsStillCurrent()) {
                    window._stubbornFetched = null;
                    // Rate-limited failures wait 65 seconds before a retry and other failures wait
                    // 45.
                    var delay = ex is MaiMemoException { StatusCode: HttpStatusCode.TooManyRequests } ? 65 : 45;
                    window._stubbornRetryAt = DateTimeOffset.UtcNow.AddSeconds(delay);
                    window._stubbornError = UserError(ex);
                    window.SetAccountError(ex);
                }
            } finally {
                // Only the current loader clears the loading flag, so a superseded load cannot end
                // the spinner of the load that replaced it.
                if (IsStillCurrent()) {
                    window._stubbornLoading = false;
                    window.UpdateStubbornCard();
                    window.StubbornChanged?.Invoke();
                }
            }
        }

        internal void OnLoadProgress(StubbornLoadProgress value) {
            // Progress reports can arrive after loading has finished. Those late reports are
            // dropped so the final counts are not overwritten.
            if (!IsStillCurrent() || !window._stubbornLoading)
                return;
            window._stubbornLoaded = value.Loaded;
            window._stubbornTotal = value.Total;
            window.UpdateStubbornCard();
            window.StubbornChanged?.Invoke();
        }
    }

    private sealed partial class StubbornDialogContext {
        public string? chosen;
        public Window dialog = null!;
        public GridViewColumn meaningColumn = null!;
        public ListView list = null!;
        public TextBox filter = null!;
        public IReadOnlyList<StubbornWord>? renderedOrder;
        public MainWindow Owner = null!;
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
        public Func<string, string> MeaningLookup = null!;
        public Func<string, EnglishAccent, Task> PlayPronunciationAsync = null!;
        public Func<string, IReadOnlyList<StoredMnemonic>> MnemonicLookup = null!;
        public Action OnChanged = null!;

        internal void OnWordChosen(object button, RoutedEventArgs args) {
            if (button is Button { Tag: string spelling }) {
                chosen = spelling;
                dialog.DialogResult = true;
            }
        }

        internal void OnListSizeChanged(object sender, SizeChangedEventArgs args) {
            // The meaning column takes the width left after 218 for the other columns, but never
            // less than 200. For example, a width of 600 gives 382 and a width of 350 gives 200.
            meaningColumn.Width = Math.Max(200, list.ActualWidth - 218);
        }

        internal void UpdateView() {
            var filterText = filter.Text.Trim();
            // The rows are rebuilt only when the order object, the trimmed filter or dictionary
            // readiness changes. An empty filter matches every word.
            if (!ReferenceEquals(renderedOrder, Owner._stubbornRotation.Words) || filterText != renderedFilter
                || definitionsReady != Owner._ready) {
                // The row cache is kept across filter changes and cleared only when the word list
                // object or readiness changes, so filtering reuses the same row objects.
                if (!ReferenceEquals(displayed, Owner._stubbornWords) || definitionsReady != Owner._ready)
                    entries.Clear();
                displayed = Owner._stubbornWords;
                renderedOrder = Owner._stubbornRotation.Words;
                renderedFilter = filterText;
                definitionsReady = Owner._ready;
                var rows = renderedOrder.Select(CreateRow)
                    .Where(item => item.Word.Contains(filterText, StringComparison.OrdinalIgnoreCase)
                        || item.Meaning.Contains(filterText, StringComparison.OrdinalIgnoreCase))
                    .ToArray();
                list.ItemsSource = rows;
                visibleCount = rows.Length;
            }
            var progress = Owner._stubbornTotal > 0 ? $" · {Owner._stubbornLoaded}/{Owner._stubbornTotal}" : "";
            var cacheOnly = !Owner._tokens.HasToken;
            var accountName = (Owner._tokens.ActiveAccount ?? Owner._tokens.ExpiredAccount)?.Name ?? "当前账号";
            count.Text = Owner._stubbornLoading
                ? "刷新中…" + progress
                : $"{accountName} · {visibleCount} 个单词" + (cacheOnly ? " · 本地缓存" : "");
            refresh.Content = cacheOnly ? "重新登录" : Owner._stubbornLoading ? "刷新中…" : "刷新";
            refresh.IsEnabled = !Owner._stubbornLoading;
            practiceButton.IsEnabled = visibleCount > 0;
            hint.Text = cacheOnly
                ? "当前显示本地缓存。重新登录后可刷新"
                : Owner._stubbornError != null
                    ? "刷新未完成：" + Owner._stubbornError
                    : displayed is { Complete: false }
                        ? $"已获取 {displayed.Words.Count}/{displayed.Total}，部分记录受接口单次上限影响，可稍后刷新。"
                        : entries.Count == 0 && !Owner._stubbornLoading
                            ? "还没有已同步的顽固单词，在墨墨 App 同步后刷新。"
                            : Owner._preferences.HideStubbornMeanings
                                ? "点击释义区域揭示答案，点击单词查词。"
                                : "点击单词查词；手机端同步学习数据后刷新。";
        }

        internal WordListRow CreateRow(StubbornWord word) {
            // Rows are cached by spelling, so repeated spellings share one row. The online
            // dictionary is passed only once definitions are ready.
            if (!entries.TryGetValue(word.Spelling, out var row))
                entries[word.Spelling] = row = new WordListRow(word.Spelling, Owner.StubbornMeaning(word.Spelling),
                    Owner._ready ? Owner._onlineDictionary : null, false, Owner._preferences.HideStubbornMeanings);
            return row;
        }

        internal void ShowFlashcards(object sender, RoutedEventArgs args) {
            if (list.ItemsSource is not WordListRow[] { Length: > 0 } rows)
                return;
            // Without any account, progress is stored under "default".
            var accountId = (Owner._tokens.ActiveAccount ?? Owner._tokens.ExpiredAccount)?.Id ?? "default";
            // Saved progress is resumed only for the unfiltered list. A filtered subset starts a
            // fresh session.
            var resume = string.IsNullOrWhiteSpace(filter.Text);
            var saved = resume ? FlashcardProgressStore.Load(Owner._tokens.ProfileDirectory, accountId) : null;
            StubbornFlashcards.Build(dialog, rows.Select(row => row.Word), Owner._dictionary, Owner._onlineDictionary,
                FirstMnemonicText, saved,
                snapshot => FlashcardProgressStore.Save(Owner._tokens.ProfileDirectory, accountId, snapshot),
                () => FlashcardProgressStore.Remove(Owner._tokens.ProfileDirectory, accountId),
                resume, "顽固单词 · 卡片自测", PlayWordSpeech, GetMnemonics, Owner._mnemonics, Owner._preferences,
                Owner._spellingMistakes, Owner._contextSentences, null, Owner.MnemonicAccountKey, Owner._mistakeBook,
                false).ShowDialog();
            // The self-test can change context review data, so the buttons are refreshed after the
            // dialog closes.
            Owner.UpdateContextReviewButtons();
        }
    }
}
