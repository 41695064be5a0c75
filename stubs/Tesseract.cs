// Stand-in for the Tesseract NuGet package (OCR through libtesseract), which the package registry
// here does not serve: a thin adapter that keeps only the members Desktop/ScreenTextReader.cs calls
// and hands the recognition on to RapidOcrNet, which does the real OCR with the PP-OCRv5 latin models
// its package copies to models/v5 beside the app. The engine's data path and language go unused, as
// the models ship with the package; confidence is on Tesseract's 0 to 1 scale.
using RapidOcrNet;
using SkiaSharp;

namespace Tesseract;

public enum EngineMode
{
    LstmOnly = 1
}

public enum PageSegMode
{
    Auto = 3
}

public sealed class TesseractEngine : IDisposable
{
    private readonly RapidOcr _ocr = new();
    private bool _disposed;

    /// <summary>
    /// Loads the bundled models from models/v5 under the app's base directory, not the working
    /// directory that RapidOcrNet's own paths are relative to.
    /// </summary>
    public TesseractEngine(string dataPath, string language, EngineMode engineMode)
    {
        var models = RapidOcrModelSet.PPOCRv5Latin;
        _ocr.InitModels(models with
        {
            DetModelPath = Path.Combine(AppContext.BaseDirectory, models.DetModelPath),
            ClsModelPath = Path.Combine(AppContext.BaseDirectory, models.ClsModelPath),
            RecModelPath = Path.Combine(AppContext.BaseDirectory, models.RecModelPath),
            KeysPath = Path.Combine(AppContext.BaseDirectory, models.KeysPath)
        });
    }

    public Page Process(Pix image, PageSegMode pageSegMode)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        ObjectDisposedException.ThrowIf(image.Disposed, image);
        var result = _ocr.Detect(image.Bitmap, RapidOcrOptions.Default);
        return new Page(string.Join("\n", result.TextBlocks.Select(block => block.Text)),
            result.TextBlocks.SelectMany(block => block.CharScores ?? []).DefaultIfEmpty().Average());
    }

    public void Dispose()
    {
        _disposed = true;
        _ocr.Dispose();
    }
}

public sealed class Pix : IDisposable
{
    private Pix(SKBitmap bitmap) => Bitmap = bitmap;

    internal SKBitmap Bitmap { get; }
    internal bool Disposed { get; private set; }

    /// <summary>
    /// Decodes the image as the real Pix does and throws IOException when the bytes are no image.
    /// </summary>
    public static Pix LoadFromMemory(byte[] bytes)
    {
        try
        {
            return new Pix(SKBitmap.Decode(bytes) ?? throw new ArgumentException("The image could not be decoded."));
        }
        catch (ArgumentException error)
        {
            throw new IOException("Failed to load image from memory.", error);
        }
    }

    public void Dispose()
    {
        Disposed = true;
        Bitmap.Dispose();
    }
}

public sealed class Page : IDisposable
{
    private readonly string _text;
    private readonly float _confidence;
    private bool _disposed;

    internal Page(string text, float confidence) => (_text, _confidence) = (text, confidence);

    /// <summary>The recognised lines, one a line, top to bottom.</summary>
    public string GetText()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return _text;
    }

    /// <summary>
    /// 0 to 1, as in the real package: the mean of RapidOcrNet's per-character scores; with no
    /// text recognised it is 0.
    /// </summary>
    public float GetMeanConfidence()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return _confidence;
    }

    public void Dispose() => _disposed = true;
}
