/*
 * Tests the logic behind pointer-hover lookup with hand-built inputs. It covers picking the word
 * under the pointer, rejecting unreliable image words, and splitting accessible text into spans.
 * It also covers starting a lookup only after a real move and a delay, and comparing sampled
 * screen surfaces.
 */
using MemoLex.Core;

namespace MemoLex.Tests.Core;

public class HoverTests
{
    /// <summary>
    /// Every test word sits in a 10-pixel-tall box at y 100.
    /// </summary>
    private static HoverWord Word(string text, double x, double width = 40, float confidence = 95) =>
        new(text, new ScreenBox(x, 100, width, 10), "ocr", confidence);

    [Fact]
    public void PointerOverOneWordPicksItWithAMargin()
    {
        var words = new[] { Word("apple", 0), Word("taste", 60) };
        var hit = HoverWords.AtPointer(words, new ScreenPoint(70, 105));
        Assert.Equal("taste", hit!.Word);
        // The bounds grow the box by 1.5 on each side horizontally and 3.5 vertically: 60 - 1.5 =
        // 58.5, 40 + 3 = 43, 100 - 3.5 = 96.5, 10 + 7 = 17.
        Assert.Equal(new ScreenBox(58.5, 96.5, 43, 17), hit.Bounds);
        // Just outside the box, the margin still catches the nearer word.
        Assert.Equal("apple", HoverWords.AtPointer(words, new ScreenPoint(41, 105))!.Word);
    }

    [Fact]
    public void GapsOverlapsAndUnreliableWordsGiveNoWord()
    {
        // x 50 falls between apple's grown edge at 41.5 and taste's at 58.5. x 30 lies inside two
        // overlapping boxes. Confidence 60 rejects the word.
        Assert.Null(HoverWords.AtPointer([Word("apple", 0), Word("taste", 60)], new ScreenPoint(50, 105)));
        Assert.Null(HoverWords.AtPointer([Word("apple", 0), Word("taste", 20)], new ScreenPoint(30, 105)));
        Assert.Null(HoverWords.AtPointer([Word("apple", 0, confidence: 60)], new ScreenPoint(10, 105)));
    }

    /// <summary>
    /// High confidence alone is not enough. A two-letter word fails at 90, and xq, aaaa, café, or a
    /// 60-wide box for apple are refused even at 95 to 99.
    /// </summary>
    [Theory]
    [InlineData("apple", 95, 40, true)]
    [InlineData("an", 97, 16, true)]
    [InlineData("an", 90, 16, false)]
    [InlineData("xq", 99, 16, false)]
    [InlineData("aaaa", 99, 30, false)]
    [InlineData("café", 99, 30, false)]
    [InlineData("apple", 95, 60, false)]
    public void ImageWordsMustLookLikeRealWords(string word, float confidence, double width, bool reliable) =>
        Assert.Equal(reliable, HoverWords.IsReliableImageWord(word, confidence, new ScreenBox(0, 0, width, 10)));

    [Fact]
    public void BoxesAreHalfOpen()
    {
        var box = new ScreenBox(0, 0, 10, 10);
        Assert.True(box.Contains(new(0, 0)));
        Assert.False(box.Contains(new(10, 5)));
        Assert.False(new ScreenBox(0, 0, 0, 10).Contains(new(0, 0)));
    }

    [Fact]
    public void AccessibleTextSplitsIntoWordsAndChineseRuns()
    {
        // The curly apostrophe becomes a straight one and hyphenated words stay whole. Trailing
        // punctuation is dropped, and Start is the index into the original string, where the
        // Chinese run begins at 16.
        var spans = HoverWords.AccessibleSpans("It’s well-known 快乐 text.");
        Assert.Equal(["It's", "well-known", "快乐", "text"], spans.Select(span => span.Word));
        Assert.True(spans[2].IsChinese);
        Assert.Equal(16, spans[2].Start);
    }

    [Fact]
    public void LookupStartsOnceAfterTheDelayFollowingARealMove()
    {
        var gate = new HoverMotionGate();
        var t0 = DateTimeOffset.UnixEpoch;
        // The first observation only sets the baseline. A move of about 3.6 pixels does not count,
        // but one of 10 does. The 750 ms delay runs from the move's time: 700 ms is too early, 750
        // starts the lookup, and a later try fails.
        Assert.False(gate.Observe(new(0, 0), t0));
        Assert.False(gate.TryBegin(t0.AddSeconds(5), 750));
        Assert.False(gate.Observe(new(2, 3), t0));
        Assert.True(gate.Observe(new(10, 0), t0));
        Assert.False(gate.TryBegin(t0.AddMilliseconds(700), 750));
        Assert.True(gate.TryBegin(t0.AddMilliseconds(750), 750));
        Assert.False(gate.TryBegin(t0.AddMilliseconds(2000), 750));
        gate.Suppress();
        Assert.False(gate.Observe(new(12, 2), t0));
        Assert.True(gate.Observe(new(20, 0), t0));
    }

    [Fact]
    public void SurfaceCountsAsSameOnlyWithinTheNoiseLimits()
    {
        var bounds = new ScreenBox(0, 0, 10, 10);
        var samples = Enumerable.Repeat((byte)100, 100).ToArray();
        var original = new HoverSurface(bounds, samples);
        var noisy = samples.ToArray();
        for (var i = 0; i < 7; i++) noisy[i] = 160;
        // Seven of the 100 samples rising by 60 counts as a change, while a rise of 3 on half of
        // them does not.
        Assert.False(HoverSurfaces.Same(original, new HoverSurface(bounds, noisy)));
        var slight = samples.Select((value, i) => (byte)(value + (i % 2 == 0 ? 3 : 0))).ToArray();
        Assert.True(HoverSurfaces.Same(original, new HoverSurface(bounds, slight)));
        Assert.False(HoverSurfaces.Same(original, new HoverSurface(bounds with { X = 1 }, samples)));
        Assert.False(HoverSurfaces.Same(original, null));
    }
}
