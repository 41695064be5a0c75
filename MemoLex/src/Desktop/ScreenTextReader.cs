/*
 * Turns PNG bytes of a screen region into English text with Tesseract OCR. It decodes the image
 * and rejects anything over 12 million pixels. Smaller images are doubled with bicubic resampling
 * into a 24-bit bitmap, which is saved back to PNG for the engine. The result is trimmed text, or
 * an empty string when recognition looks unreliable. Cancellation is checked only before decoding
 * and after recognition, not while the engine runs.
 */
using MemoLex.Core;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Tesseract;

namespace MemoLex.Desktop;

internal static class ScreenTextReader
{
    internal static string ReadEnglish(byte[] png, CancellationToken cancellation = default)
    {
        cancellation.ThrowIfCancellationRequested();
        using var input = new MemoryStream(png);
        using var image = new Bitmap(input);
        if ((long)image.Width * image.Height > 12_000_000)
            throw new ArgumentException("选区太大，请缩小后再试。");
        // Both sides must be under the limits: 1000x600 becomes 2000x1200, while 1800x500 stays at
        // scale 1.
        var scale = image.Width < 1800 && image.Height < 1200 ? 2 : 1;
        using var upscaled = new Bitmap(image.Width * scale, image.Height * scale, PixelFormat.Format24bppRgb);
        using (var graphics = Graphics.FromImage(upscaled))
        {
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            graphics.DrawImage(image, new Rectangle(Point.Empty, upscaled.Size));
        }
        using var stream = new MemoryStream();
        upscaled.Save(stream, ImageFormat.Png);
        // The MEMOLEX_DATA_DIR variable overrides the default data folder under the runtime
        // directory; trained data is read from its "ocr" subfolder.
        using var engine = new TesseractEngine(
            Path.Combine(Environment.GetEnvironmentVariable("MEMOLEX_DATA_DIR") ?? Path.Combine(ApplicationPaths.RuntimeDirectory, "data"), "ocr"),
            "eng", EngineMode.LstmOnly);
        using var pix = Pix.LoadFromMemory(stream.ToArray());
        using var page = engine.Process(pix, PageSegMode.Auto);
        cancellation.ThrowIfCancellationRequested();
        var text = page.GetText().Replace("\r\n", "\n").Trim();
        // Low mean confidence, or fewer than three ASCII letters, yields an empty string rather
        // than an exception.
        if (page.GetMeanConfidence() < 0.50 || text.Count(char.IsAsciiLetter) < 3)
            return "";
        // This length check runs after the confidence check, so long but unreliable text returns
        // empty instead of throwing.
        if (text.Length > 5000)
            throw new ArgumentException("识别文字超过 5000 字符，请缩小截图范围。");
        return text;
    }
}
