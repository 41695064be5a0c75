using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shell;
using MemoLex.Desktop;

namespace MemoLex;

/// <summary>
/// The shell every code-built dialog starts from: a borderless window with its own title bar
/// (WindowChrome), themed by the application's brushes, with a name scope so that dialogs can
/// register their controls by name.
/// </summary>
internal static class InputDialog
{
    /// <summary>
    /// body is a padded vertical panel below the title bar; a dialog fills it, or swaps it for a
    /// layout of its own with SetBody. The window sizes itself to its content until a caller says
    /// otherwise.
    /// </summary>
    internal static Window Shell(Window? owner, string title, out Panel body)
    {
        var dialog = new Window
        {
            Title = title,
            Width = 460,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            WindowStyle = WindowStyle.None,
            ShowInTaskbar = owner is null,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            FontFamily = new FontFamily("Segoe UI, Microsoft YaHei UI"),
            FontSize = 13,
            UseLayoutRounding = true
        };
        // Owner must be a window that has been shown; a hidden main window cannot own a dialog.
        if (owner is { IsLoaded: true }) dialog.Owner = owner;
        NameScope.SetNameScope(dialog, new NameScope());
        dialog.SetResourceReference(Window.BackgroundProperty, "SurfaceBrush");
        dialog.SetResourceReference(Window.ForegroundProperty, "InkBrush");
        WindowChrome.SetWindowChrome(dialog, new WindowChrome
        {
            CaptionHeight = 40,
            ResizeBorderThickness = new Thickness(0),
            GlassFrameThickness = new Thickness(0),
            CornerRadius = new CornerRadius(0),
            UseAeroCaptionButtons = false
        });

        var caption = new DockPanel { Height = 40 };
        var close = new Button
        {
            Content = "\uE8BB",
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 10,
            Width = 46,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            IsTabStop = false,
            ToolTip = "关闭"
        };
        close.SetResourceReference(Control.ForegroundProperty, "MutedBrush");
        WindowChrome.SetIsHitTestVisibleInChrome(close, true);
        close.Click += (_, _) => dialog.Close();
        DockPanel.SetDock(close, Dock.Right);
        caption.Children.Add(close);
        // The caption follows the window's Title, so a dialog that renames itself stays in step.
        var heading = new TextBlock
        {
            Margin = new Thickness(18, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        heading.SetBinding(TextBlock.TextProperty, new Binding(nameof(Window.Title)) { Source = dialog });
        heading.SetResourceReference(TextBlock.ForegroundProperty, "InkStrongBrush");
        caption.Children.Add(heading);
        DockPanel.SetDock(caption, Dock.Top);

        var frame = new DockPanel();
        frame.Children.Add(caption);
        body = new StackPanel { Margin = new Thickness(24, 8, 24, 22) };
        // Long content scrolls once a caller caps the height.
        frame.Children.Add(new ScrollViewer
        {
            Content = body,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        });
        var outline = new Border { BorderThickness = new Thickness(1), Child = frame };
        outline.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        dialog.Content = outline;
        dialog.SourceInitialized += (_, _) => ThemeManager.ApplyWindowFrame(dialog);
        return dialog;
    }

    /// <summary>Puts content where Shell's body panel was; the title bar stays.</summary>
    internal static void SetBody(Window dialog, UIElement content)
    {
        var frame = (DockPanel)((Border)dialog.Content).Child;
        // The last child is the body; the first is the title bar.
        frame.Children.RemoveAt(frame.Children.Count - 1);
        frame.Children.Add(content);
    }

    /// <summary>A wrapping paragraph, in the secondary colour when muted.</summary>
    internal static TextBlock Text(string text, bool muted = false)
    {
        var block = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, LineHeight = 21 };
        block.SetResourceReference(TextBlock.ForegroundProperty, muted ? "MutedBrush" : "InkBrush");
        return block;
    }

    /// <summary>True only when ok was clicked; cancel, Escape and closing give false.</summary>
    internal static bool Confirm(Window? owner, string title, string message, string ok, string cancel)
    {
        var dialog = Shell(owner, title, out var body);
        body.Children.Add(Text(message));
        var okButton = new Button { Content = ok };
        okButton.Click += (_, _) => dialog.DialogResult = true;
        body.Children.Add(Buttons(dialog, cancel, okButton));
        return dialog.ShowDialog() == true;
    }

    /// <summary>
    /// The trimmed text entered, or null when the dialog was cancelled. ok stays disabled while
    /// the box is blank, so an answer is never empty.
    /// </summary>
    internal static string? Ask(Window? owner, string title, string message, string initial, string ok)
    {
        var dialog = Shell(owner, title, out var body);
        body.Children.Add(Text(message));
        var input = new TextBox { Text = initial, Margin = new Thickness(0, 12, 0, 0), Padding = new Thickness(6, 5, 6, 5) };
        body.Children.Add(input);
        var okButton = new Button { Content = ok, IsDefault = true, IsEnabled = initial.Trim().Length > 0 };
        input.TextChanged += (_, _) => okButton.IsEnabled = input.Text.Trim().Length > 0;
        okButton.Click += (_, _) => dialog.DialogResult = true;
        body.Children.Add(Buttons(dialog, "取消", okButton));
        dialog.Loaded += (_, _) =>
        {
            input.Focus();
            input.SelectAll();
        };
        return dialog.ShowDialog() == true ? input.Text.Trim() : null;
    }

    // Cancel, then the accented ok button, on the right.
    internal static StackPanel Buttons(Window dialog, string cancel, Button ok)
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 20, 0, 0)
        };
        var cancelButton = new Button { Content = cancel, IsCancel = true, Margin = new Thickness(0, 0, 10, 0), Padding = new Thickness(14, 6, 14, 6) };
        if (Application.Current?.TryFindResource("PillButton") is Style pill) cancelButton.Style = pill;
        cancelButton.Click += (_, _) => dialog.Close();
        if (Application.Current?.TryFindResource("AccentButton") is Style accent) ok.Style = accent;
        row.Children.Add(cancelButton);
        row.Children.Add(ok);
        return row;
    }
}
