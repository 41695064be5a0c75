using System.Windows.Controls;
using System.Windows.Input;
using MemoLex.Core;

namespace MemoLex.Desktop;

/// <summary>
/// The keyboard shortcuts of ShortcutDefinitions as the user set them in Preferences.Shortcuts.
/// A shortcut is kept as text such as "Ctrl+Alt+D": modifiers in the order Ctrl, Alt, Shift,
/// then one key. It needs Ctrl or Alt unless the key is F1 to F24, so that no shortcut swallows
/// plain typing. An empty text means the shortcut is not set.
/// </summary>
internal static class ShortcutGestures
{
    // Spellings accepted for each key, by its canonical name; letters A-Z and F1-F24 need none.
    private static readonly Dictionary<string, string> KeyAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Enter"] = "Enter", ["Return"] = "Enter",
        ["Space"] = "Space", ["Spacebar"] = "Space",
        ["Tab"] = "Tab",
        ["Backspace"] = "Backspace", ["Back"] = "Backspace",
        ["Esc"] = "Esc", ["Escape"] = "Esc",
        ["Left"] = "Left", ["Right"] = "Right", ["Up"] = "Up", ["Down"] = "Down",
        ["Home"] = "Home", ["End"] = "End",
        ["PageUp"] = "PageUp", ["PgUp"] = "PageUp", ["Prior"] = "PageUp",
        ["PageDown"] = "PageDown", ["PgDn"] = "PageDown", ["Next"] = "PageDown",
        ["Insert"] = "Insert", ["Ins"] = "Insert",
        ["Delete"] = "Delete", ["Del"] = "Delete",
    };

    /// <summary>The user's gesture for a shortcut id, or null when it is not set.</summary>
    internal static KeyGesture? Get(Preferences preferences, string id) =>
        Parse(preferences.Shortcuts.TryGetValue(id, out var text)
            ? text
            : ShortcutDefinitions.All.FirstOrDefault(item => item.Id == id)?.Default);

    /// <summary>Null for empty or invalid text.</summary>
    internal static KeyGesture? Parse(string? text)
    {
        if (Canonical(text) is not { } canonical) return null;
        var parts = canonical.Split('+');
        var modifiers = ModifierKeys.None;
        foreach (var modifier in parts[..^1])
            modifiers |= modifier switch { "Ctrl" => ModifierKeys.Control, "Alt" => ModifierKeys.Alt, _ => ModifierKeys.Shift };
        var key = parts[^1] switch
        {
            "Enter" => Key.Enter,
            "Esc" => Key.Escape,
            "Backspace" => Key.Back,
            "PageUp" => Key.PageUp,
            "PageDown" => Key.PageDown,
            [>= '0' and <= '9'] digit => Key.D0 + (digit[0] - '0'),
            var name => Enum.Parse<Key>(name)
        };
        return new KeyGesture(key, modifiers);
    }

    internal static string Text(KeyGesture gesture) => Text(gesture.Key, gesture.Modifiers) ?? "";

    /// <summary>
    /// The command id of the in-window shortcut the keys make, or null. With Alt held WPF reports
    /// Key.System; the caller passes the real key.
    /// </summary>
    internal static string? Match(Preferences preferences, Key key, ModifierKeys modifiers) =>
        Text(key, modifiers) is { } pressed ? MatchText(preferences, pressed) : null;

    /// <summary>
    /// PreviewKeyDown of a read-only shortcut box: a valid combination replaces the text, Delete
    /// or Backspace alone clears it, and Tab alone still moves the focus.
    /// </summary>
    internal static void Capture(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox box) return;
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var modifiers = Keyboard.Modifiers;
        if (key == Key.Tab && modifiers == ModifierKeys.None) return;
        e.Handled = true;
        if (key is Key.Delete or Key.Back && modifiers == ModifierKeys.None)
            box.Text = "";
        else if (Text(key, modifiers) is { } text)
            box.Text = text;
    }

    /// <summary>
    /// Puts every shortcut of ShortcutDefinitions into canonical text (missing or blank ones as
    /// not set). Fails on the first invalid text or on two shortcuts with the same keys, giving a
    /// message for the user.
    /// </summary>
    internal static bool Normalize(Dictionary<string, string> values, out Dictionary<string, string> normalized, out string? error)
    {
        normalized = new Dictionary<string, string>();
        error = null;
        var owners = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var definition in ShortcutDefinitions.All)
        {
            var text = values.GetValueOrDefault(definition.Id)?.Trim() ?? "";
            if (text.Length == 0)
            {
                normalized[definition.Id] = "";
                continue;
            }
            if (Canonical(text) is not { } canonical)
            {
                error = $"「{definition.Label}」的快捷键「{text}」无效：需要 Ctrl 或 Alt 加一个键，或单独的 F1–F24。";
                return false;
            }
            if (owners.TryGetValue(canonical, out var other))
            {
                error = $"「{other}」和「{definition.Label}」都使用了 {canonical}，请换一个组合键。";
                return false;
            }
            owners[canonical] = definition.Label;
            normalized[definition.Id] = canonical;
        }
        return true;
    }

    /// <summary>The id of the shortcut whose set text is the pressed gesture's canonical text.</summary>
    internal static string? MatchText(Preferences preferences, string pressed) =>
        ShortcutDefinitions.All.FirstOrDefault(definition =>
            Canonical(preferences.Shortcuts.GetValueOrDefault(definition.Id)) is { } set
            && string.Equals(set, pressed, StringComparison.Ordinal))?.Id;

    /// <summary>
    /// Canonical text of a shortcut: case, spaces, modifier order and aliases (Control, Return,
    /// PgDn …) do not matter. Null for empty or invalid text.
    /// </summary>
    internal static string? Canonical(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var parts = text.Split('+', StringSplitOptions.TrimEntries);
        bool ctrl = false, alt = false, shift = false;
        foreach (var part in parts[..^1])
        {
            switch (part.ToLowerInvariant())
            {
                case "ctrl" or "control" when !ctrl: ctrl = true; break;
                case "alt" when !alt: alt = true; break;
                case "shift" when !shift: shift = true; break;
                // An unknown or repeated modifier makes the whole text invalid.
                default: return null;
            }
        }
        return Compose(ctrl, alt, shift, KeyName(parts[^1]));
    }

    // The canonical name of a key typed as text, or null.
    private static string? KeyName(string key)
    {
        if (key.Length == 1 && char.IsAsciiLetter(key[0])) return key.ToUpperInvariant();
        if (key.Length == 1 && char.IsAsciiDigit(key[0])) return key;
        if (key.Length == 2 && (key[0] is 'D' or 'd') && char.IsAsciiDigit(key[1])) return key[1..];
        if (key.Length is 2 or 3 && (key[0] is 'F' or 'f') && int.TryParse(key[1..], out var number) && number is >= 1 and <= 24)
            return "F" + number;
        return KeyAliases.GetValueOrDefault(key);
    }

    // The canonical text of a WPF key with modifiers, or null for a key no shortcut may use.
    private static string? Text(Key key, ModifierKeys modifiers) => Compose(
        (modifiers & ModifierKeys.Control) != 0,
        (modifiers & ModifierKeys.Alt) != 0,
        (modifiers & ModifierKeys.Shift) != 0,
        key switch
        {
            >= Key.A and <= Key.Z or >= Key.F1 and <= Key.F24 => key.ToString(),
            >= Key.D0 and <= Key.D9 => ((char)('0' + (key - Key.D0))).ToString(),
            >= Key.NumPad0 and <= Key.NumPad9 => ((char)('0' + (key - Key.NumPad0))).ToString(),
            Key.Enter => "Enter",
            Key.Escape => "Esc",
            Key.Back => "Backspace",
            Key.PageUp => "PageUp",
            Key.PageDown => "PageDown",
            Key.Space or Key.Tab or Key.Left or Key.Right or Key.Up or Key.Down
                or Key.Home or Key.End or Key.Insert or Key.Delete => key.ToString(),
            _ => null
        });

    private static string? Compose(bool ctrl, bool alt, bool shift, string? key)
    {
        // Function keys may stand alone; every other key needs Ctrl or Alt.
        if (key is null || !(ctrl || alt || key.Length > 1 && key[0] == 'F' && char.IsAsciiDigit(key[1]))) return null;
        return (ctrl ? "Ctrl+" : "") + (alt ? "Alt+" : "") + (shift ? "Shift+" : "") + key;
    }
}
