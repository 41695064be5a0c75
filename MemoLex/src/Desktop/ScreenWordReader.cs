using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using MemoLex.Core;

namespace MemoLex.Desktop;

/// <summary>
/// Reads the one English word under the pointer from a screen capture around it. The word is
/// found on the pixels first (the ink of its line around the pointer, cut at the first gap as
/// wide as a word space), and only that cut-out goes through ScreenTextReader, so the text that
/// comes back is the word under the pointer and nothing beside it.
/// </summary>
internal sealed class ScreenWordReader : IDisposable
{
    // Ink differs from the background by more than this much luminance (0 to 255).
    private const int InkContrast = 64;

    private readonly CancellationTokenSource _closing = new();
    private bool _disposed;

    /// <summary>
    /// png is a capture whose top-left pixel sits at origin on the screen, with scale pixels per
    /// screen unit; point is the pointer in screen units. Null when no readable word is under the
    /// pointer. The bounds of the result are in screen units.
    /// </summary>
    internal HoverWord? Recognize(byte[] png, ScreenPoint point, ScreenPoint origin, double scale, CancellationToken cancellation)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (scale <= 0) throw new ArgumentOutOfRangeException(nameof(scale));
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, _closing.Token);
        using var input = new MemoryStream(png);
        using var image = new Bitmap(input);
        var x = (int)Math.Floor((point.X - origin.X) * scale);
        var y = (int)Math.Floor((point.Y - origin.Y) * scale);
        if (x < 0 || y < 0 || x >= image.Width || y >= image.Height) return null;

        var ink = InkMap(image);
        if (FindWord(ink, image.Width, image.Height, x, y) is not { } box) return null;
        linked.Token.ThrowIfCancellationRequested();

        // Half a line of margin all round, as OCR reads a word poorly when it touches the edge.
        var pad = Math.Max(2, box.Height / 2);
        var crop = Rectangle.Intersect(new Rectangle(0, 0, image.Width, image.Height),
            Rectangle.Inflate(box, pad, pad));
        using var part = image.Clone(crop, PixelFormat.Format24bppRgb);
        using var output = new MemoryStream();
        part.Save(output, ImageFormat.Png);
        var text = ScreenTextReader.ReadEnglish(output.ToArray(), linked.Token);
        if (HoverWords.Normalize(text) is not { } word) return null;
        return new HoverWord(word,
            new ScreenBox(origin.X + box.X / scale, origin.Y + box.Y / scale, box.Width / scale, box.Height / scale),
            "ocr");
    }

    /// <summary>Cancels a recognition still running on another thread.</summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _closing.Cancel();
        _closing.Dispose();
    }

    // True where a pixel stands out from the background, which is taken to be the most common
    // luminance of the capture.
    private static bool[] InkMap(Bitmap image)
    {
        var area = new Rectangle(0, 0, image.Width, image.Height);
        var data = image.LockBits(area, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        var bytes = new byte[data.Stride * image.Height];
        try { Marshal.Copy(data.Scan0, bytes, 0, bytes.Length); }
        finally { image.UnlockBits(data); }

        var luminance = new byte[image.Width * image.Height];
        var counts = new int[256];
        for (var row = 0; row < image.Height; row++)
        for (var column = 0; column < image.Width; column++)
        {
            var offset = row * data.Stride + column * 4;
            var value = (byte)((bytes[offset + 2] * 299 + bytes[offset + 1] * 587 + bytes[offset] * 114) / 1000);
            luminance[row * image.Width + column] = value;
            counts[value]++;
        }
        var background = Array.IndexOf(counts, counts.Max());
        return luminance.Select(value => Math.Abs(value - background) > InkContrast).ToArray();
    }

    // The pixel box of the word at (x, y), or null when the pointer is not on a word.
    private static Rectangle? FindWord(bool[] ink, int width, int height, int x, int y)
    {
        // First the line: the rows with ink near the pointer. The window is wide enough to span
        // the gaps inside letters, such as the counter of "o" the pointer may sit in.
        var window = Math.Max(8, height / 4);
        var (top, bottom) = Rows(ink, width, height, y, Math.Max(0, x - window), Math.Min(width - 1, x + window));
        if (bottom < top) return null;
        var lineHeight = bottom - top + 1;

        // Then the word: columns with ink in that line, until a gap about a word space wide.
        var gap = Math.Max(2, lineHeight * 3 / 10);
        bool Inked(int column)
        {
            for (var row = top; row <= bottom; row++)
                if (ink[row * width + column]) return true;
            return false;
        }
        var start = -1;
        for (var shift = 0; shift <= gap / 2 && start < 0; shift++)
        {
            if (x - shift >= 0 && Inked(x - shift)) start = x - shift;
            else if (x + shift < width && Inked(x + shift)) start = x + shift;
        }
        if (start < 0) return null;
        int Extend(int from, int step)
        {
            var edge = from;
            for (int column = from + step, blank = 0; column >= 0 && column < width && blank <= gap; column += step)
            {
                if (Inked(column)) { edge = column; blank = 0; }
                else blank++;
            }
            return edge;
        }
        var left = Extend(start, -1);
        var right = Extend(start, 1);

        // Last, the rows of the word's own columns, which take in its ascenders and descenders.
        (top, bottom) = Rows(ink, width, height, y, left, right);
        return bottom < top ? null : new Rectangle(left, top, right - left + 1, bottom - top + 1);
    }

    // The run of rows around y that have ink between the two columns; a pointer row without ink
    // gives an empty run (bottom above top).
    private static (int Top, int Bottom) Rows(bool[] ink, int width, int height, int y, int left, int right)
    {
        bool Inked(int row)
        {
            for (var column = left; column <= right; column++)
                if (ink[row * width + column]) return true;
            return false;
        }
        if (!Inked(y)) return (y + 1, y);
        var top = y;
        while (top > 0 && Inked(top - 1)) top--;
        var bottom = y;
        while (bottom < height - 1 && Inked(bottom + 1)) bottom++;
        return (top, bottom);
    }
}
