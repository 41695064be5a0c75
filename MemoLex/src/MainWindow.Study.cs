using System.Collections;
using System.Windows;
using System.Windows.Controls;
using MemoLex.Services;

namespace MemoLex;

public partial class MainWindow
{
    /// <summary>
    /// Reads the word picked in the stubborn list aloud, once the list has closed and the word has
    /// been looked up.
    /// </summary>
    private void ReadStubbornWord(string word) => _ = PlaySpeechAsync(word, EnglishAccent.American);

    private sealed partial class MistakeBookActions
    {
        /// <summary>
        /// Lets the user choose one of the window's cloud notepads and adds the words to it.
        /// Returns the message to show, or null when the choice was cancelled.
        /// </summary>
        internal async Task<string?> PickNotepadForMistakesAsync(Window dialogOwner, IReadOnlyList<string> words)
        {
            if (!owner._allowCloud || !owner._tokens.HasToken) return "登录墨墨账号后才能加入云词本。";
            // The window's notepad list is used as it stands; the service is asked only when the
            // list has not been loaded.
            var pads = (owner.NotepadCombo.ItemsSource as IEnumerable)?.OfType<CloudNotepad>().ToArray() ?? [];
            if (pads.Length == 0)
                pads = (await owner._api.ListNotepadsAsync(owner._accountCts.Token))
                    .Where(pad => !owner._deletedNotepads.Contains(pad.Id)).ToArray();
            if (pads.Length == 0) return "还没有云词本，请先在主窗口新建词本。";

            var picker = InputDialog.Shell(dialogOwner, "选择云词本", out var body);
            body.Children.Add(InputDialog.Text($"将 {words.Count} 个错题加入所选云词本：", true));
            var list = new ListBox
            {
                ItemsSource = pads,
                DisplayMemberPath = nameof(CloudNotepad.Title),
                MaxHeight = 280,
                Margin = new Thickness(0, 10, 0, 0),
            };
            list.SelectedItem = pads.FirstOrDefault(pad => pad.Id == activePad?.Id) ?? pads[0];
            body.Children.Add(list);
            var add = new Button { Content = "加入", IsDefault = true, Padding = new Thickness(14, 6, 14, 6) };
            add.Click += (_, _) => picker.DialogResult = true;
            list.MouseDoubleClick += (_, _) => { if (list.SelectedItem is CloudNotepad) picker.DialogResult = true; };
            list.SelectionChanged += (_, _) => add.IsEnabled = list.SelectedItem is CloudNotepad;
            body.Children.Add(InputDialog.Buttons(picker, "取消", add));
            if (picker.ShowDialog() != true || list.SelectedItem is not CloudNotepad chosen) return null;

            // A separate action set targets the chosen notepad, so the dialog's own notepad stays
            // the one named on its add button.
            return await new MistakeBookActions { owner = owner, activePad = chosen }.AddWordsToNotepadAsync(words);
        }
    }
}
