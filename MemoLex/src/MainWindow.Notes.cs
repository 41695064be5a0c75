/*
 * Renders the current word's mnemonic notes as cards in NotesPanel. Each note's type is normalized
 * first. MnemonicParts.Analyze then splits the note text into morpheme breakdowns plus leftover
 * text, using up to three example words per morpheme from the mnemonic store. A card has a header
 * with a source label, a type badge and an edit button, followed by the breakdown blocks and then
 * the remaining text. The remaining text sits under a divider rule when breakdowns exist. Calls
 * for a word that is no longer current are ignored.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MemoLex.Core;
using MemoLex.Desktop;
using MemoLex.Services;

namespace MemoLex;

public partial class MainWindow
{
    #region 助记笔记
    private void RenderNotes(string word, IReadOnlyList<StoredMnemonic> notes, bool cloud = false)
    {
        // A late render for a previously shown word is dropped so it cannot replace the current
        // notes.
        if (word != _word) return;
        // Record copies with normalized types are kept in _displayedNotes; the notes passed in are
        // not changed.
        _displayedNotes = notes.Select(note => note with { NoteType = MnemonicTypes.Normalize(note.NoteType) }).ToArray();
        NotesPanel.Children.Clear();
        EditNotesButton.IsEnabled = ValidWord(word);
        foreach (var note in _displayedNotes)
        {
            var card = new StackPanel();
            var analysis = MnemonicParts.Analyze(
                word,
                note.NoteType,
                note.Text,
                (form, meaning, current) => _mnemonics.FindMorphemeExamples(
                    form,
                    meaning,
                    current,
                    3));

            // Whether breakdowns exist drives the header margin, the label prefix, the text size
            // and whether the divider is drawn.
            var top = analysis.Breakdowns.Count > 0;
            var header = new Grid { Margin = new Thickness(0, 0, 0, top ? 8 : 6) };
            header.ColumnDefinitions.Add(new ColumnDefinition());
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Cloud notes are labelled online or offline by the cloud flag; any other origin is
            // local. For example, Origin "cloud" with cloud false gives "云端助记（离线）".
            var source = note.Origin == "cloud" ? cloud ? "云端助记" : "云端助记（离线）" : "本地助记";
            header.Children.Add(new TextBlock
            {
                Text = top ? "点击词根拆解 · " + source : source,
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brush("#5B7A91"),
                VerticalAlignment = VerticalAlignment.Center,
            });

            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
            };
            var type = new Border
            {
                Background = Brush("#DDF2FF"),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(8, 2, 8, 2),
                Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = note.NoteType,
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Brush("#0B84BD"),
                },
            };
            actions.Children.Add(type);

            var edit = new Button
            {
                Content = "编辑",
                FontSize = 11,
                Padding = new Thickness(7, 3, 7, 3),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Foreground = Brush("#5B7A91"),
            };
            // Each handler captures its own note, because foreach gives every iteration a fresh
            // variable.
            edit.Click += (_, _) => OpenMnemonicEditor(note);
            actions.Children.Add(edit);
            Grid.SetColumn(actions, 1);
            header.Children.Add(actions);
            card.Children.Add(header);

            for (var index = 0; index < analysis.Breakdowns.Count; index++)
            {
                var part = BuildMnemonicParts(word, analysis.Breakdowns[index]);
                // Adds spacing between breakdown blocks, but not above the first one.
                if (index > 0) part.Margin = new Thickness(0, 8, 0, 0);
                card.Children.Add(part);
            }

            if (!string.IsNullOrWhiteSpace(analysis.RemainingText))
            {
                var noteText = BuildSentenceText(
                    analysis.RemainingText,
                    EmptyMatches,
                    word,
                    top ? 13.5 : 15,
                    true);
                noteText.FontFamily = FontFamily;
                if (top)
                {
                    var divider = new Border
                    {
                        Margin = new Thickness(0, 10, 0, 0),
                        Padding = new Thickness(0, 8, 0, 0),
                        BorderThickness = new Thickness(0, 1, 0, 0),
                        Child = noteText,
                    };
                    // Resource references are resolved dynamically, so divider and card colours
                    // follow later resource changes.
                    divider.SetResourceReference(Border.BorderBrushProperty, "RuleBrush");
                    card.Children.Add(divider);
                }
                else
                {
                    noteText.Margin = new Thickness(0, 2, 0, 0);
                    card.Children.Add(noteText);
                }
            }

            var frame = new Border
            {
                Child = card,
                Padding = new Thickness(16, 13, 16, 14),
                Margin = new Thickness(0, 8, 0, 0),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
            };
            frame.SetResourceReference(Border.BackgroundProperty, "CardSoftBrush");
            frame.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
            NotesPanel.Children.Add(frame);
        }

        // The reveal animation runs only when at least one card was added.
        if (_displayedNotes.Length > 0) UiMotion.Reveal(NotesPanel, 4);
    }
    #endregion
}
