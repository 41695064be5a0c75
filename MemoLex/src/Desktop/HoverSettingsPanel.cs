/*
 * Builds the hover-lookup section of a settings dialog as a WPF stack with two cards and hint
 * text, seeds every control from the given Preferences, and returns an apply delegate that writes
 * the controls back into that same object. Four checkboxes fill a two-column options grid, and the
 * modifier keys, delay and font size go in a second grid. Controls are registered by name on the
 * dialog. Apply stores all other settings before it checks the delay, so those settings are saved
 * even when it returns an error.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MemoLex.Core;

namespace MemoLex.Desktop;

/// <summary>Hover lookup preferences panel.</summary>
internal static class HoverSettingsPanel
{
    /// <summary>
    /// The caller shows the returned element and later calls apply, which returns null on success
    /// or a message when the delay is invalid.
    /// </summary>
    internal static FrameworkElement Build(Window dialog, Preferences preferences, out Func<string?> apply)
    {
        // Local helper that wraps a grid in a themed card with fixed padding, rounded corners and
        // a 12-pixel gap below it.
        Border Card(UIElement child) => ThemeManager.SoftCard(new()
        {
            Child = child, Padding = new Thickness(15, 13, 15, 13), Margin = new Thickness(0, 0, 0, 12),
            CornerRadius = new CornerRadius(11), BorderThickness = new Thickness(1),
        });

        var stack = new StackPanel();
        var options = new Grid();
        options.ColumnDefinitions.Add(new ColumnDefinition());
        options.ColumnDefinitions.Add(new ColumnDefinition());
        stack.Children.Add(Card(options));
        // Arguments give row then column, so the later nearest box sits at row 1, column 0, left
        // of auto-add.
        var enabled = Checkbox("开启鼠标自动取词", preferences.HoverLookupEnabled, 0, 0, "HoverLookupEnabled");
        var translucent = Checkbox("取词浮窗半透明", preferences.HoverTranslucent, 0, 1, "HoverTranslucent");
        var autoAdd = Checkbox("找到单词后自动加入云词本", preferences.HoverAutoAdd, 1, 1, "HoverAutoAdd");
        var nearest = Checkbox("未找到释义时显示相近单词", preferences.HoverNearest, 1, 0, "HoverNearest");
        nearest.ToolTip = "推荐拼写相近的单词，例如 enviroment → environment。仅供参考，不会自动收藏。";

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(105) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        stack.Children.Add(Card(grid));
        // Empty labels are placed in column 0 of each row, which also creates the auto-sized row
        // definitions before any content is added.
        Row("", 0);

        var modifiers = new WrapPanel { Margin = new Thickness(0, 0, 0, 12), ItemHeight = 36 };
        modifiers.Children.Add(Text("鼠标悬停  ＋  "));
        // HoverModifiers is a bit mask with Ctrl as 1, Alt as 2 and Shift as 4, so a stored 5
        // checks Ctrl and Shift.
        var ctrl = new CheckBox { Content = "Ctrl", IsChecked = (preferences.HoverModifiers & 1) != 0, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
        var alt = new CheckBox { Content = "Alt", IsChecked = (preferences.HoverModifiers & 2) != 0, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
        var shift = new CheckBox { Content = "Shift", IsChecked = (preferences.HoverModifiers & 4) != 0, VerticalAlignment = VerticalAlignment.Center };
        modifiers.Children.Add(ctrl);
        modifiers.Children.Add(alt);
        modifiers.Children.Add(shift);
        Grid.SetColumn(modifiers, 1);
        grid.Children.Add(modifiers);
        Row("", 1);

        var delayRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12), Height = 36 };
        // The shown value is clamped, so a stored 50 displays as 100 and 5000 as 3000; MaxLength 4
        // allows up to 3000.
        var delay = new TextBox { Text = Math.Clamp(preferences.HoverDelayMs, 100, 3000).ToString(), Width = 100, Height = 36, Padding = new Thickness(10, 6, 10, 6), MaxLength = 4 };
        delayRow.Children.Add(delay);
        var unit = Text("毫秒（100–3000）");
        unit.Margin = new Thickness(10, 0, 0, 0);
        delayRow.Children.Add(unit);
        Grid.SetRow(delayRow, 1);
        Grid.SetColumn(delayRow, 1);
        grid.Children.Add(delayRow);
        Row("", 2);
        var fontValues = new[] { new FontChoice("较小", "small"), new FontChoice("标准", "standard"), new FontChoice("较大", "large") };
        // A stored font value that matches no choice falls back to the standard entry.
        var font = new ComboBox { ItemsSource = fontValues, SelectedItem = fontValues.FirstOrDefault(x => x.Value == preferences.HoverFontSize) ?? fontValues[1], MinWidth = 180, Height = 36, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 12), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetRow(font, 2);
        Grid.SetColumn(font, 1);
        grid.Children.Add(font);

        stack.Children.Add(InputDialog.Text("将鼠标停在英文单词上即可取词，移开后浮窗自动收起。开启组合键后，取词时需同时按住。图片在本机识别。"));
        var memoryHint = InputDialog.Text("自动收藏前，请先登录并选择云词本。仅收藏准确匹配的单词。");
        memoryHint.Margin = new Thickness(0, 8, 0, 0);
        stack.Children.Add(memoryHint);

        // WPF names must be unique within the dialog's namescope, so registering the same name
        // twice there throws.
        dialog.RegisterName("HoverDelayMs", delay);
        dialog.RegisterName("HoverFontSize", font);
        dialog.RegisterName("HoverCtrl", ctrl);
        dialog.RegisterName("HoverAlt", alt);
        dialog.RegisterName("HoverShift", shift);
        apply = () =>
        {
            preferences.HoverLookupEnabled = enabled.IsChecked == true;
            preferences.HoverTranslucent = translucent.IsChecked == true;
            preferences.HoverAutoAdd = autoAdd.IsChecked == true;
            preferences.HoverNearest = nearest.IsChecked == true;
            // The selection is set at construction, so the cast gets a FontChoice unless the
            // selection has been cleared.
            preferences.HoverFontSize = ((FontChoice)font.SelectedItem).Value;
            // Rebuilds the mask, for example Ctrl and Alt checked gives 1 | 2 = 3.
            preferences.HoverModifiers = (ctrl.IsChecked == true ? 1 : 0) | (alt.IsChecked == true ? 2 : 0) | (shift.IsChecked == true ? 4 : 0);
            // The tuple assigns the delay only when parsing and the range check pass, then yields
            // null. Text "250" stores 250, while "99" or "abc" returns the message and keeps the
            // old delay.
            return int.TryParse(delay.Text, out var parsed) && parsed is >= 100 and <= 3000 ? (preferences.HoverDelayMs = parsed, null as string).Item2 : "取词延迟需为 100–3000 毫秒。";
        };
        return stack;

        CheckBox Checkbox(string label, bool value, int row, int column, string name)
        {
            // Grows the options grid on demand so any row index is valid; first-row boxes get an
            // 8-pixel bottom gap.
            while (options.RowDefinitions.Count <= row)
            {
                options.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }
            var check = new CheckBox { Content = new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap }, IsChecked = value, Margin = new Thickness(0, 0, 14, row == 0 ? 8 : 0), MinHeight = 28, VerticalAlignment = VerticalAlignment.Top, VerticalContentAlignment = VerticalAlignment.Top };
            Grid.SetRow(check, row);
            Grid.SetColumn(check, column);
            options.Children.Add(check);
            dialog.RegisterName(name, check);
            return check;
        }
        void Row(string label, int row)
        {
            // Same on-demand row growth for the settings grid; the label stays in column 0 by
            // default.
            while (grid.RowDefinitions.Count <= row)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }
            var text = Text(label);
            text.Margin = new Thickness(0, 0, 12, 12);
            Grid.SetRow(text, row);
            grid.Children.Add(text);
        }

    }

    /// <summary>
    /// ToString returns the Label so the ComboBox shows the display text while Value is what gets
    /// stored.
    /// </summary>
    private sealed record FontChoice(string Label, string Value) { public override string ToString() => Label; }

    /// <summary>
    /// Shared label factory with vertically centred grey-blue text, also used for the modifier
    /// prefix and the delay unit.
    /// </summary>
    internal static TextBlock Text(string text) => new() { Text = text, VerticalAlignment = VerticalAlignment.Center, Foreground = new SolidColorBrush(Color.FromRgb(100, 126, 147)) };
}
