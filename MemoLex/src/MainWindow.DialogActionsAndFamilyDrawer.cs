/*
 * Nested helper classes give MainWindow's dialogs and the chip panel the state and callbacks they
 * need: the mistake-book sentence quiz, the context-sentence quiz, cache maintenance, and the
 * morpheme family drawer. Each helper reaches back into the owning window's stores and services
 * (dictionary, mnemonics, context sentences, mistake book, caches) instead of keeping its own
 * copies. The quiz and cache helpers are field bags that a caller fills in before passing their
 * methods to a dialog. ChipPanel keeps the drawer's expanded key and part between clicks, so
 * toggling depends on those staying in step with what is shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using MemoLex;
using MemoLex.Core;
using MemoLex.Desktop;
using MemoLex.Services;
using Microsoft.Win32;
using Forms = System.Windows.Forms;
using Color = System.Windows.Media.Color;
using Brush = System.Windows.Media.Brush;
using ColorConverter = System.Windows.Media.ColorConverter;
using FontFamily = System.Windows.Media.FontFamily;
using Rectangle = System.Windows.Shapes.Rectangle;
using Application = System.Windows.Application;
using Keyboard = System.Windows.Input.Keyboard;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Mouse = System.Windows.Input.Mouse;
using MessageBox = System.Windows.MessageBox;

namespace MemoLex;

public partial class MainWindow : Window
{
    private sealed partial class MistakeBookActions
    {
        /// <summary>
        /// Returns a Chinese status message when there is nothing to quiz, or null after the review
        /// has run. It narrows the selection to distinct words, asks the mistake book for weighted
        /// "sentence" entries, pairs them with the account's saved sentences into a deck, and
        /// awaits the review.
        /// </summary>
        internal async Task<string?> RunMistakeBookSentenceQuizAsync(
            IReadOnlyList<MistakeBookItem> selectedItems,
            Window ownerWindow)
        {
            // Words are de-duplicated case-insensitively, so selecting both "Apple" and "apple"
            // yields one word, keeping the first spelling seen.
            var words = selectedItems
                .Select(i => i.Word)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            var entries = owner._mistakeBook.PickWeightedRandomItems("sentence", words, 0);
            if (entries.Count == 0)
                return "当前没有可抽测的例句错题。";

            // The deck can be empty even when entries exist, because entries are only usable if
            // the account's context sentence list holds matching sentences.
            var deck = MistakeBookStore.BuildSentenceDeck(
                entries,
                owner._contextSentences.List(null, owner.MnemonicAccountKey));
            if (deck.Count == 0)
                return "这些例句错题缺少对应例句，请先在「我的例句」中补充例句。";

            await owner.OpenContextSentenceReviewAsync(
                deck,
                ownerWindow,
                false,
                "例句错题 · 四选一抽测");
            // This runs only after the awaited review task completes, so the buttons are
            // recomputed from whatever state the review left.
            owner.UpdateContextReviewButtons();
            return null;
        }
    }

    /// <summary>
    /// Predicate object for filtering words: existing must be assigned before IsNotExisting is
    /// called, or Contains is called on null and throws. Matching follows whatever comparer the
    /// assigned set was built with.
    /// </summary>
    private sealed class ExistingWordFilter
    {
        public HashSet<string> existing;

        internal bool IsNotExisting(string w)
        {
            return !existing.Contains(w);
        }
    }

    /// <summary>
    /// Callback bundle for the context-sentence quiz dialog. The caller fills in every public field
    /// first; byId maps item ids to items for retry lookups, and orderedItems is the fallback pool
    /// when a fresher list comes back empty.
    /// </summary>
    private sealed class ContextQuizActions
    {
        public Dictionary<string, ContextSentenceItem> byId;
        public ContextSentenceItem[] orderedItems;
        public MainWindow Owner;
        public string accountKey;
        public Window? dialogOwner;
        public string profile;

        /// <summary>
        /// Maps each retry question back to its sentence through byId and drops ids no longer
        /// found. For example, 3 retry questions with one stale id give 2 items. If none resolve,
        /// the full orderedItems list is used so the retry never builds from an empty set.
        /// </summary>
        internal async Task<IReadOnlyList<ContextQuizQuestion>> BuildRetryQuestionsAsync(
            IReadOnlyList<ContextQuizQuestion> retryQuestions)
        {
            var retryOnly = retryQuestions
                .Select(q => byId.GetValueOrDefault(q.ItemId))
                .Where(item => item != null)
                .Cast<ContextSentenceItem>()
                .ToArray();
            return await ContextSentenceQuiz.BuildQuestionsAsync(
                retryOnly.Length > 0 ? retryOnly : orderedItems,
                Owner._dictionary,
                Owner._related,
                Owner._mnemonics,
                accountKey);
        }

        internal void RecordReview(string id)
        {
            Owner._contextSentences.RecordReview(id);
        }

        internal Task SpeakExample(Button btn, string text)
        {
            return Owner.SpeakExampleAsync(btn, text);
        }

        /// <summary>
        /// The dialog owner is closed only when it is a separate window, so the main window is
        /// never closed here. The word is then loaded in the main window without awaiting the
        /// returned task.
        /// </summary>
        internal void LoadWord(string word)
        {
            if (dialogOwner != null && !ReferenceEquals(dialogOwner, Owner))
                dialogOwner.Close();
            Owner.LoadWordAsync(word, true, true, null, false, false, true);
        }

        /// <summary>
        /// Progress snapshots are keyed by both profile and account, so each account on a profile
        /// resumes its own quiz.
        /// </summary>
        internal void SaveProgress(ContextQuizProgressSnapshot snap)
        {
            ContextQuizProgressStore.Save(profile, accountKey, snap);
        }

        internal void RemoveProgress()
        {
            ContextQuizProgressStore.Remove(profile, accountKey);
        }

        /// <summary>
        /// Reads the account's current sentences from the store each time, so edits made since the
        /// dialog opened are picked up. If the store returns none, the snapshot in orderedItems is
        /// used instead.
        /// </summary>
        internal async Task<IReadOnlyList<ContextQuizQuestion>> BuildQuizQuestionsAsync()
        {
            IReadOnlyList<ContextSentenceItem> ordered = Owner._contextSentences.List(null, accountKey);
            if (ordered.Count <= 0)
                ordered = orderedItems;
            return await ContextSentenceQuiz.BuildQuestionsAsync(
                ordered,
                Owner._dictionary,
                Owner._related,
                Owner._mnemonics,
                accountKey);
        }
    }

    /// <summary>
    /// Summarises local caches per category and clears them by id. The ids returned by
    /// BuildCacheCategories must match the switch cases in ClearCategory, since ClearAllCaches
    /// feeds one into the other.
    /// </summary>
    private sealed class CacheActions
    {
        public MainWindow Owner;
        public string profile;
        public string updatesDir;
        public string browserDir;

        internal IReadOnlyList<CacheCategoryItem> BuildCacheCategories()
        {
            var historyCount = Owner._preferences.SearchHistory.Count;
            var contextCount = Owner._contextSentences.CountForAccount(Owner.MnemonicAccountKey);
            var contextBytes = Owner._contextSentences.FileSizeBytes;
            var mistakes = Owner._spellingMistakes.ActiveCount;
            var mistakesBytes = Owner._spellingMistakes.FileSizeBytes;
            var mistakeBookCount = Owner._mistakeBook.Count;
            var mistakeBookBytes = Owner._mistakeBook.FileSizeBytes;
            var (flashProgressCount, flashBytes) = FlashcardProgressStore.MeasureAll(profile);
            var (stubbornCacheCount, stubbornCacheBytes) = StubbornWordCache.MeasureAll(profile);
            // The network category merges five in-memory caches with two directories. Items are
            // summed counts, netBytes measures only the directories, and netSize adds the
            // pronunciation cache bytes on top.
            var netItems = Owner._cloudCache.Count + Owner._examples.CachedCount + Owner._onlineDictionary.CachedCount
                           + Owner._translation.CachedCount + Owner._pronunciation.CachedCount;
            var netBytes = CacheMaintenanceHost.MeasureDirectoryBytes(updatesDir)
                           + CacheMaintenanceHost.MeasureDirectoryBytes(browserDir);
            var netSize = Owner._pronunciation.CachedBytes + netBytes;
            // Whether network data exists is decided from item count or directory bytes. The
            // detail text then picks a form: 5 items with 2048 bytes shows count and size, 5 items
            // with zero size shows only "5 项缓存", and 0 items with directory bytes shows only the
            // formatted size.
            var hasNet = netItems > 0 || netBytes > 0;
            var netDetail = !hasNet ? "暂无缓存" :
                netItems > 0 && netSize > 0 ? $"{netItems} 项缓存 · {CacheMaintenanceHost.FormatBytes(netSize)}" :
                netItems > 0 ? $"{netItems} 项缓存" : CacheMaintenanceHost.FormatBytes(netSize);

            // Each category's detail text and boolean come from the same count check, so a
            // category shows a count exactly when it is flagged as having data.
            return
            [
                new CacheCategoryItem(
                    "history",
                    "查词历史与次数",
                    "本机查词记录及查词次数，清除后「最近查词」和重复次数标记会重置。",
                    historyCount > 0 ? $"{historyCount} 条记录" : "暂无记录",
                    historyCount > 0,
                    "将清空本机的全部查词历史与次数统计，不影响云词本和账号登录。"),
                new CacheCategoryItem(
                    "contexts",
                    "我的例句（本机缓存）",
                    "本机保存与缓存的例句及自测次数，不影响墨墨云端例句。",
                    contextCount > 0 ? $"{contextCount} 条例句 · {CacheMaintenanceHost.FormatBytes(contextBytes)}" : "暂无数据",
                    contextCount > 0,
                    "仅清空本机保存与缓存的例句，不影响已同步到墨墨云端的例句。"),
                new CacheCategoryItem(
                    "mistakes",
                    "错题本记录",
                    "在拼写默写与例句四选一自测中答错收录的待巩固错题。",
                    mistakeBookCount > 0 ? $"{mistakeBookCount} 个错题 · {CacheMaintenanceHost.FormatBytes(mistakeBookBytes)}" : "暂无错题",
                    mistakeBookCount > 0,
                    "将清空本机错题本中的全部待巩固单词记录。"),
                new CacheCategoryItem(
                    "spelling",
                    "拼写易错记录",
                    "拼写默写中记住的易错位置与针对练习记录。",
                    mistakes > 0 ? $"{mistakes} 个单词 · {CacheMaintenanceHost.FormatBytes(mistakesBytes)}" : "暂无记录",
                    mistakes > 0,
                    "将清空已记录的拼写易错点，后续拼写练习会重新记录。"),
                new CacheCategoryItem(
                    "flashcards",
                    "自测进度",
                    "顽固单词、云词本与例句自测的本机进度。",
                    flashProgressCount > 0 ? $"{flashProgressCount} 份进度 · {CacheMaintenanceHost.FormatBytes(flashBytes)}" : "暂无进度",
                    flashProgressCount > 0,
                    "将清除所有本地卡片自测与例句自测进度，下次打开将重新开始。"),
                new CacheCategoryItem(
                    "stubborn",
                    "顽固单词缓存",
                    "保存在本机的顽固单词列表，清除后联网会自动重新同步。",
                    stubbornCacheCount > 0 ? $"{stubbornCacheCount} 份缓存 · {CacheMaintenanceHost.FormatBytes(stubbornCacheBytes)}" : "暂无缓存",
                    stubbornCacheCount > 0,
                    "将清除本机缓存的顽固单词列表，不会退出账号，联网后会自动重新同步。"),
                new CacheCategoryItem(
                    "network",
                    "网络与临时缓存",
                    "真题例句、在线释义、翻译、语音缓存及临时文件。",
                    netDetail,
                    hasNet,
                    "将清除在线查询、翻译与语音缓存及临时文件，下次使用时重新获取。")
            ];
        }

        /// <summary>
        /// Returns the Chinese confirmation for the cleared category, or an empty string for an
        /// unknown id. Each case also refreshes the window parts that display the cleared data.
        /// </summary>
        internal string ClearCategory(string id)
        {
            switch (id)
            {
                case "history":
                    // History is saved right after clearing so the empty list persists, then the
                    // history list, suggestions for the current search text, and repeated-word
                    // banner are refreshed.
                    Owner._preferences.ClearHistory();
                    Owner._preferences.Save();
                    Owner.UpdateHistory();
                    Owner.UpdateSuggestionsAsync(Owner.SearchBox.Text);
                    Owner.UpdateRepeatedWordBanner();
                    return "已清除查词历史与次数。";
                case "contexts":
                    Owner._contextSentences.Clear();
                    Owner.UpdateContextReviewButtons();
                    // Per-word views are re-rendered only when the current word passes ValidWord,
                    // since they are tied to a loaded word.
                    if (ValidWord(Owner._word))
                    {
                        Owner.RenderSavedContexts(Owner._word);
                        Owner.RefreshExampleSaveButtons();
                        Owner.UpdateContextCaptureBanner(Owner._word);
                    }
                    return "已清除收藏的例句。";
                case "mistakes":
                    Owner._mistakeBook.Clear();
                    Owner.UpdateContextReviewButtons();
                    return "已清空错题本记录。";
                case "spelling":
                    Owner._spellingMistakes.Clear();
                    return "已清除拼写易错记录。";
                case "flashcards":
                    FlashcardProgressStore.RemoveAll(profile);
                    return "已清除所有卡片自测进度。";
                case "stubborn":
                    // Besides deleting the on-disk cache, the window's in-memory stubborn word
                    // list is reset.
                    StubbornWordCache.RemoveAll(profile);
                    Owner.ResetStubbornWords();
                    return "已清除顽固单词缓存。";
                case "network":
                    Owner._cloudCache.Clear();
                    Owner._examples.ClearCache();
                    Owner._onlineDictionary.ClearCache();
                    Owner._translation.ClearCache();
                    Owner._pronunciation.ClearCache();
                    CacheMaintenanceHost.ClearDirectoryBestEffort(updatesDir);
                    CacheMaintenanceHost.ClearDirectoryBestEffort(browserDir);
                    return "已清除网络与临时缓存。";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Categories are rebuilt fresh so only those currently holding data are cleared, and the
        /// per-category messages are discarded. With three non-empty categories the result reads
        /// "已清除全部 3 类本机缓存与记录。".
        /// </summary>
        internal string ClearAllCaches()
        {
            var withData = BuildCacheCategories().Where(c => c.HasData).ToArray();
            if (withData.Length == 0)
                return "当前没有可清除的缓存。";

            foreach (var cat in withData)
                ClearCategory(cat.Id);
            return $"已清除全部 {withData.Length} 类本机缓存与记录。";
        }
    }

    private sealed partial class ChipPanel
    {
        /// <summary>
        /// Builds a ranking tuple for a mnemonic part: the part itself, the family count from
        /// CountMorphemeFamily for its form and meaning relative to currentWord, and whether its
        /// role is "词根".
        /// </summary>
        internal (MnemonicPart, int, bool) CreateRootCandidate(MnemonicPart p)
        {
            return (p, Owner._mnemonics.CountMorphemeFamily(p.Form, p.Meaning, currentWord), p.Role == "词根");
        }

        internal void OnFamilyPracticeClick(object sender, RoutedEventArgs e)
        {
            // Marked handled so the click does not bubble to enclosing elements. Nothing happens
            // unless a family is currently expanded.
            e.Handled = true;
            if (expandedFamilyPart != null)
            {
                var part = expandedFamilyPart;
                Owner.OpenMorphemePractice(part.Form, part.Meaning, currentWord);
            }
        }

        internal void ToggleFamilyDrawer(MnemonicPart part)
        {
            // The key combines the normalized form with the meaning, so one form with two meanings
            // gives two distinct families.
            var key = $"{MnemonicParts.NormalizeFormKey(part.Form)}|{part.Meaning}";
            // A second click on the part whose drawer is already open collapses it and forgets the
            // expanded state instead of rebuilding it.
            if (familyDrawer.Visibility == Visibility.Visible && expandedFamilyKey == key)
            {
                familyDrawer.Visibility = Visibility.Collapsed;
                expandedFamilyKey = null;
                expandedFamilyPart = null;
                return;
            }

            var family = Owner._mnemonics.FindMorphemeFamily(
                part.Form,
                part.Meaning,
                currentWord,
                LookupDisplayMeaning,
                18);

            // Old chips are removed before the result is checked. An empty family collapses the
            // drawer and clears the state, so the next click on the same part queries again.
            familyWrap.Children.Clear();
            if (family.Count == 0)
            {
                familyDrawer.Visibility = Visibility.Collapsed;
                expandedFamilyKey = null;
                expandedFamilyPart = null;
                return;
            }

            expandedFamilyKey = key;
            expandedFamilyPart = part;
            var practice = MorphemeGroupPractice.Build(
                Owner._mnemonics,
                part.Form,
                part.Meaning,
                currentWord,
                LookupMeaningForFamily,
                Owner.BuildPriorityWordSet(),
                6);
            // The practice button is shown only when Build returns a practice, so a family can be
            // browsable without being practisable.
            familyPracticeBtn.Visibility = practice == null ? Visibility.Collapsed : Visibility.Visible;
            familyHeader.Text = $"「{part.Form}（{part.Meaning}）」同根词家族 · 共 {family.Count} 词（点击即可查词）";

            foreach (var m in family)
            {
                // Each chip gets its own handler object holding the panel and that chip's word,
                // and its OnLoadClick is wired to the button.
                var loader = new PracticeLoadHandler { Owner = this, targetWord = m.Word };
                var nav = new Button
                {
                    Padding = new Thickness(9, 6, 9, 6),
                    Margin = new Thickness(0, 0, 7, 6),
                    HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
                    ToolTip = $"{m.Word}\n{m.Meaning}"
                };
                var texts = new StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical };
                var wordText = new TextBlock
                {
                    Text = m.Word,
                    FontSize = 13,
                    FontWeight = FontWeights.Bold
                };
                // A resource reference rather than a fixed brush lets the colour follow later
                // changes to the AccentDeepBrush resource.
                wordText.SetResourceReference(TextBlock.ForegroundProperty, "AccentDeepBrush");
                var meaningText = new TextBlock
                {
                    Text = m.Meaning,
                    FontSize = 11,
                    MaxWidth = 168,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(0, 2, 0, 0)
                };
                meaningText.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
                texts.Children.Add(wordText);
                texts.Children.Add(meaningText);
                nav.Content = texts;
                nav.Click += loader.OnLoadClick;
                familyWrap.Children.Add(nav);
            }

            // The drawer is made visible before UiMotion.Reveal runs, so the animation acts on a
            // shown element.
            familyDrawer.Visibility = Visibility.Visible;
            UiMotion.Reveal(familyDrawer, 4);
        }

        /// <summary>
        /// Returns null when the dictionary has no entry for the word, through the null-conditional
        /// access.
        /// </summary>
        internal string? LookupDisplayMeaning(string w)
        {
            return Owner._dictionary.Lookup(w)?.DisplayMeaning;
        }

        /// <summary>
        /// Same lookup as LookupDisplayMeaning, passed to the group practice builder instead of the
        /// family search.
        /// </summary>
        internal string? LookupMeaningForFamily(string w)
        {
            return Owner._dictionary.Lookup(w)?.DisplayMeaning;
        }
    }
}
