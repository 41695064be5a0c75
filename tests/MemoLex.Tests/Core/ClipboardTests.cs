/*
 * Tests two parts of copy-driven lookup. ClipboardLookup.Classify sorts copied text into word,
 * Chinese, paragraph or ignored requests. DoubleCopyDetector watches key events and reports two
 * quick Ctrl+C presses. The detector tests pass explicit millisecond times, clipboard sequence
 * numbers and a foreground window handle, so timing is fully controlled.
 */
using MemoLex.Core;

namespace MemoLex.Tests.Core;

public class ClipboardTests
{
    /// <summary>
    /// Only these two texts count as known, yet serendipity is still classified as a word, so a
    /// single word does not need this predicate.
    /// </summary>
    private static readonly Func<string, bool> Known = text => text is "take off" or "apple";

    /// <summary>
    /// Only the padded word is trimmed. Each ignored row comes back exactly as given: a link, a
    /// Windows path, a long token without spaces, digits with punctuation, and the empty string.
    /// </summary>
    [Theory]
    [InlineData("  serendipity ", ClipboardLookupKind.Word, "serendipity")]
    [InlineData("take off", ClipboardLookupKind.Word, "take off")]
    [InlineData("快乐", ClipboardLookupKind.Chinese, "快乐")]
    [InlineData("https://example.com/a", ClipboardLookupKind.Ignore, "https://example.com/a")]
    [InlineData("C:\\Users\\me", ClipboardLookupKind.Ignore, "C:\\Users\\me")]
    [InlineData("QUJDREVGR0hJSktMTU5PUFFSU1RVVldYWVo0NTY3", ClipboardLookupKind.Ignore, "QUJDREVGR0hJSktMTU5PUFFSU1RVVldYWVo0NTY3")]
    [InlineData("12345 !!", ClipboardLookupKind.Ignore, "12345 !!")]
    [InlineData("", ClipboardLookupKind.Ignore, "")]
    public void ClassifiesCopiedText(string raw, ClipboardLookupKind kind, string text)
    {
        var request = ClipboardLookup.Classify(raw, Known);
        Assert.Equal(kind, request.Kind);
        Assert.Equal(text, request.Text);
    }

    /// <summary>
    /// Direction follows the main script: an English sentence goes en to zh-CN, and a Chinese
    /// sentence goes zh-CN to en even with an English word inside.
    /// </summary>
    [Theory]
    [InlineData("The taste was bitter but the insight was sweet.", "en|zh-CN")]
    [InlineData("这个苹果的味道很苦，但是 insight 很好。", "zh-CN|en")]
    public void ParagraphsAreTranslatedInTheDirectionOfTheirScript(string raw, string direction)
    {
        var request = ClipboardLookup.Classify(raw, Known);
        Assert.Equal(ClipboardLookupKind.Paragraph, request.Kind);
        Assert.Equal(direction, request.Direction);
    }

    private const int C = 67, Ctrl = 162, X = 88;
    private static readonly IntPtr Window = new(42);

    /// <summary>
    /// Sends a key-down at the given time and, unless release is false, the matching key-up 5 ms
    /// later with the same sequence and window. It returns only the key-down's result; the fourth
    /// flag is false in every call here.
    /// </summary>
    private static DoubleCopySignal? Press(DoubleCopyDetector detector, long at, uint sequence = 1,
        IntPtr? foreground = null, bool control = true, bool release = true)
    {
        var signal = detector.Key(C, true, control, false, false, at, sequence, foreground ?? Window);
        if (release) detector.Key(C, false, control, false, false, at + 5, sequence, foreground ?? Window);
        return signal;
    }

    [Fact]
    public void TwoQuickCtrlCPressesGiveTheFirstPressSequence()
    {
        var detector = new DoubleCopyDetector();
        Assert.Null(Press(detector, 1000, sequence: 7));
        var signal = Press(detector, 1500, sequence: 8);
        Assert.Equal(new DoubleCopySignal(7, Window), signal);
        // The pair is consumed: a third press starts over.
        Assert.Null(Press(detector, 1600));
    }

    [Fact]
    public void SlowSecondPressStartsANewPair()
    {
        var detector = new DoubleCopyDetector();
        Press(detector, 1000);
        // Presses 500 ms apart pair up, but 751 ms apart do not. The late press then starts a new
        // pair, which the press 249 ms later completes.
        Assert.Null(Press(detector, 1751));
        Assert.NotNull(Press(detector, 2000));
    }

    [Fact]
    public void AnotherKeyOrWindowBetweenThePressesBreaksThePair()
    {
        var detector = new DoubleCopyDetector();
        Press(detector, 1000);
        detector.Key(X, true, true, false, false, 1100, 1, Window);
        Assert.Null(Press(detector, 1200));

        var other = new DoubleCopyDetector();
        Press(other, 1000);
        Assert.Null(Press(other, 1200, foreground: new IntPtr(43)));
    }

    [Fact]
    public void HeldKeyRepeatsAndCtrlRepressesDoNotCount()
    {
        var detector = new DoubleCopyDetector();
        Press(detector, 1000, release: false);
        Assert.Null(Press(detector, 1100));
        // A Ctrl key-down between copies leaves the pending press in place.
        detector.Key(Ctrl, true, true, false, false, 1200, 1, Window);
        Assert.NotNull(Press(detector, 1300));
    }

    [Fact]
    public void InjectedKeysAreIgnoredWithoutResettingThePair()
    {
        var detector = new DoubleCopyDetector();
        Press(detector, 1000);
        // The fifth flag marks the event as injected. Unlike the real X press above, an injected
        // one returns null and does not break the pair.
        Assert.Null(detector.Key(X, true, true, false, true, 1100, 1, Window));
        Assert.NotNull(Press(detector, 1200));
    }
}
