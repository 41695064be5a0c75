// Stand-in for the Tesseract NuGet package (OCR through libtesseract), which the package registry
// here does not serve. It has only the members Desktop/ScreenTextReader.cs calls. There is no OCR
// engine behind it: the engine checks its language data as the real one does, the image is decoded
// and checked, and a page reports no text with zero confidence, which ScreenTextReader treats as
// "nothing recognised".
using System.Drawing;

namespace Tesseract;

public enum EngineMode
{
    LstmOnly = 1
}

public enum PageSegMode
{
    Auto = 3
}

public sealed class TesseractException : Exception
{
    public TesseractException(string message) : base(message) { }
}

public sealed class TesseractEngine : IDisposable
{
    private bool _disposed;

    /// <summary>
    /// Like the real engine, fails when dataPath holds no "{language}.traineddata".
    /// </summary>
    public TesseractEngine(string dataPath, string language, EngineMode engineMode)
    {
        if (!File.Exists(Path.Combine(dataPath, language + ".traineddata")))
            throw new TesseractException("Failed to initialise tesseract engine: no " + language + ".traineddata in " + dataPath);
    }

    public Page Process(Pix image, PageSegMode pageSegMode)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        ObjectDisposedException.ThrowIf(image.Disposed, image);
        return new Page();
    }

    public void Dispose() => _disposed = true;
}

public sealed class Pix : IDisposable
{
    internal bool Disposed { get; private set; }

    /// <summary>
    /// Decodes the image as the real Pix does and throws IOException when the bytes are no image.
    /// </summary>
    public static Pix LoadFromMemory(byte[] bytes)
    {
        try
        {
            using var stream = new MemoryStream(bytes);
            using var bitmap = new Bitmap(stream);
            return new Pix();
        }
        catch (ArgumentException error)
        {
            throw new IOException("Failed to load image from memory.", error);
        }
    }

    public void Dispose() => Disposed = true;
}

public sealed class Page : IDisposable
{
    private bool _disposed;

    /// <summary>No recogniser stands behind this stand-in, so a page holds no text.</summary>
    public string GetText()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return "";
    }

    /// <summary>0 to 1, as in the real package; with no text recognised it is 0.</summary>
    public float GetMeanConfidence()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return 0f;
    }

    public void Dispose() => _disposed = true;
}
