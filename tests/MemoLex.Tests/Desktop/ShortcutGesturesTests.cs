/*
 * Tests the text side of the shortcuts. Canonical turns free text into one form, or null if the
 * text is invalid. Normalize checks a whole id-to-text map against the shortcut definitions.
 * MatchText finds which shortcut id a pressed gesture belongs to in the preferences.
 */
using MemoLex.Core;
using MemoLex.Desktop;

namespace MemoLex.Tests.Desktop;

// The string side of the shortcuts: what the settings page stores and what a key press is matched
// against. The WPF side (Key, KeyGesture) cannot load on this machine.
public class ShortcutGesturesTests
{
    [Theory]
    [InlineData("ctrl + alt + d", "Ctrl+Alt+D")]
    [InlineData("Shift+Control+Return", "Ctrl+Shift+Enter")]
    [InlineData("Alt+Left", "Alt+Left")]
    [InlineData("ctrl+pgdn", "Ctrl+PageDown")]
    [InlineData("Ctrl+D7", "Ctrl+7")]
    [InlineData("f5", "F5")]
    [InlineData("D", null)]
    [InlineData("Shift+A", null)]
    [InlineData("Ctrl+Ctrl+A", null)]
    [InlineData("Win+A", null)]
    [InlineData("Ctrl+Foo", null)]
    [InlineData("Ctrl+", null)]
    [InlineData("F25", null)]
    [InlineData(" ", null)]
    public void ParsesShortcutTextIntoOneCanonicalForm(string text, string? expected) =>
        Assert.Equal(expected, ShortcutGestures.Canonical(text));

    [Fact]
    public void NormalizeCanonicalisesEveryShortcutAndKeepsBlankOnesUnset()
    {
        var values = ShortcutDefinitions.All.ToDictionary(item => item.Id, item => item.Default.ToLowerInvariant());
        values["history"] = "  ";
        values["translate"] = "shift + control + return";
        values.Remove("back");

        // Blank and missing entries become "", meaning unset. Every other entry is canonicalised,
        // and the result holds exactly the defined ids.
        Assert.True(ShortcutGestures.Normalize(values, out var normalized, out var error));
        Assert.Null(error);
        Assert.Equal(ShortcutDefinitions.All.Select(item => item.Id).Order(), normalized.Keys.Order());
        Assert.Equal("Ctrl+Alt+D", normalized["clipboard"]);
        Assert.Equal("Ctrl+Shift+Enter", normalized["translate"]);
        Assert.Equal("", normalized["history"]);
        Assert.Equal("", normalized["back"]);
    }

    [Theory]
    [InlineData("history", "Shift+H", "查词历史")]
    [InlineData("history", "control+t", "打开段落翻译")]
    public void NormalizeRejectsAnInvalidOrTakenShortcut(string id, string text, string named)
    {
        var values = ShortcutDefinitions.All.ToDictionary(item => item.Id, item => item.Default);
        values[id] = text;

        // The error names a shortcut by its label. For invalid text it names the edited shortcut;
        // for "control+t" it names the label of the shortcut that already holds that gesture.
        Assert.False(ShortcutGestures.Normalize(values, out _, out var error));
        Assert.Contains(named, error);
    }

    [Fact]
    public void APressedGestureMatchesTheShortcutTheUserSet()
    {
        // A new Preferences carries the default bindings, such as Ctrl+H for history and Alt+Left
        // for back.
        var preferences = new Preferences();
        Assert.Equal("history", ShortcutGestures.MatchText(preferences, "Ctrl+H"));
        Assert.Equal("back", ShortcutGestures.MatchText(preferences, "Alt+Left"));
        Assert.Null(ShortcutGestures.MatchText(preferences, "Ctrl+Alt+H"));

        // An empty string unbinds history. A stored text that is not in canonical form still
        // matches a pressed Ctrl+Shift+Enter.
        preferences.Shortcuts["history"] = "";
        preferences.Shortcuts["translate"] = "control+shift+return";
        Assert.Null(ShortcutGestures.MatchText(preferences, "Ctrl+H"));
        Assert.Equal("translate", ShortcutGestures.MatchText(preferences, "Ctrl+Shift+Enter"));
    }
}
