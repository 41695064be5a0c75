/*
 * Saves a user's mnemonic note locally and can then push it to the cloud through the owner's API,
 * and it builds the rows of a related-words panel. AddMnemonicAsync always writes the note locally
 * before any network call, so a failed sync still leaves the local copy. RenderRelatedWords
 * captures the word on screen once, so each row's hyperlink and its optional contrast button refer
 * to that word.
 */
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
        /// <summary>
        /// The local save comes first. Every failure after it, including the account check,
        /// surfaces as a MaiMemoException whose message says the note is saved locally.
        /// </summary>
        internal async Task AddMnemonicAsync(string type, string text, bool sync) {
            var updated = note with {
                NoteType = type,
                Text = text,
                Origin = "user"
            };
            SaveNote(updated);
            if (!sync) return;
            // The account version captured by this context must still match the owner's current
            // one. If the account changed, the note is not sent under another account.
            if (account != Owner._accountVersion)
                throw new MaiMemoException("账号已变更，本地已保存，请重新打开助记后同步。");
            try {
                // This reuses the already loaded vocabulary when its spelling matches
                // case-insensitively ("Apple" matches "apple"). Otherwise the word is resolved
                // with a lookup that cannot be cancelled.
                var vocabulary = Owner._vocabulary?.Spelling.Equals(word, StringComparison.OrdinalIgnoreCase) == true
                    ? Owner._vocabulary
                    : await Owner._api.ResolveWordAsync(word, CancellationToken.None);
                if (vocabulary == null)
                    throw new MaiMemoException("墨墨尚未收录这个单词。", HttpStatusCode.NotFound);
                // The existing cloud id is passed only when the note was stored under this same
                // account key; otherwise null is sent.
                var cloud = await Owner._api.SaveNoteAsync(vocabulary.Id,
                    note.AccountKey == accountKey ? note.CloudId : null,
                    type, text, Owner._accountCts.Token);
                // The server's returned type and text replace the local ones, and the note is
                // marked as cloud-origin under the current account key.
                updated = updated with { CloudId = cloud.Id, NoteType = cloud.NoteType, Text = cloud.Text, Origin = "cloud", AccountKey = accountKey };
                // The context's note is updated before the second save, so later calls on this
                // context see the cloud id.
                note = updated;
                SaveNote(updated);
            } catch (Exception ex) {
                // The not-found exception thrown inside the try also lands here, so it too is
                // recorded as an account error and rewrapped.
                Owner.SetAccountError(ex);
                throw new MaiMemoException("已保存到本地，未能同步到墨墨：" + UserError(ex));
            }
        }
    }

    private void RenderRelatedWords(StackPanel panel, ToggleButton toggle, string title,
        IReadOnlyList<RelatedWord>? items, string? contrastMode) {
        // The rows belong to the word on screen; links and contrast buttons start from it.
        var word = _word;
        // A null list means loading failed and the toggle shows only the title. An empty list
        // shows a count, for example "title · 0".
        toggle.Content = items == null ? title : $"{title} · {items.Count}";
        if (items == null || items.Count == 0) {
            panel.Children.Add(new TextBlock {
                Text = items == null ? "未能加载相关词，请重试。" : "暂无相关词。",
                FontSize = 12, Foreground = Brush("#91A7BA")
            });
            return;
        }
        // All part-of-speech columns in the panel share one width, so the sense text lines up
        // across rows.
        Grid.SetIsSharedSizeScope(panel, true);
        for (int i = 0; i < items.Count; i++) {
            var item = items[i];
            var row = new Grid();
            // The word column takes one part in 3.25 of the row width, capped at 166. The label's
            // MaxWidth of 165 keeps the word inside that cap.
            row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star), MaxWidth = 166 });
            row.ColumnDefinitions.Add(new() { Width = new(2.25, GridUnitType.Star) });
            if (contrastMode != null)
                row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            var label = new TextBlock {
                TextWrapping = TextWrapping.Wrap, MaxWidth = 165, FontSize = 13, LineHeight = 21,
                Margin = new(0, 0, 16, 0)
            };
            var link = new Hyperlink(new Run(item.Word)) {
                Foreground = Brush("#087FAF"), TextDecorations = null,
                FontWeight = FontWeights.SemiBold, ToolTip = "查询 " + item.Word,
                ContextMenu = HaiciWordMenu(item.Word)
            };
            link.Click += async (_, _) => await NavigateLinkedWordAsync(item.Word, word);
            label.Inlines.Add(link); row.Children.Add(label);
            var senses = new StackPanel();
            foreach (var (part, sense) in item.Senses) {
                var line = new Grid();
                line.ColumnDefinitions.Add(new() { Width = GridLength.Auto, SharedSizeGroup = "PartOfSpeech" });
                line.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
                // An empty part adds no label, but its column still takes the shared width, so the
                // sense stays aligned.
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
                // Per-item copies are captured for the click handler and tooltip.
                var capturedWord = item.Word;
                var capturedMode = contrastMode;
                // "similar" selects one label and tooltip. Any other non-null mode gets the other.
                var contrast = new Button {
                    Content = capturedMode == "similar" ? "区分" : "辨析",
                    FontSize = 11, Padding = new(8, 2, 8, 2), Margin = new(8, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Top,
                    ToolTip = capturedMode == "similar"
                        ? $"将 {word} 与 {capturedWord} 进行形近区分"
                        : $"将 {word} 与 {capturedWord} 进行近义辨析"
                };
                // Without a PillButton resource, the button keeps its default style.
                if (TryFindResource("PillButton") is Style pillStyle)
                    contrast.Style = pillStyle;
                contrast.Click += async (_, _) => await OpenWordContrastAsync(word, capturedMode, capturedWord);
                Grid.SetColumn(contrast, 2); row.Children.Add(contrast);
            }
            // Every row except the last gets a one-pixel bottom divider.
            panel.Children.Add(new Border {
                Child = row, Padding = new(0, 7, 0, 7),
                BorderBrush = Brush("#E4EEF6"), BorderThickness = new(0, 0, 0, i == items.Count - 1 ? 0 : 1)
            });
        }
    }
}
