/*
 * Value types for screen points, boxes, captured surface samples and recognized words with their
 * box, method and confidence.
 */
namespace MemoLex.Core;

public readonly record struct ScreenPoint(double X, double Y);

public readonly record struct ScreenBox(double X, double Y, double Width, double Height)
{
    /// <summary>
    /// Half-open test: the right and bottom edges lie outside, and a box with zero or negative size
    /// contains nothing.
    /// </summary>
    public bool Contains(ScreenPoint point) =>
        Width > 0 && Height > 0 &&
        point.X >= X && point.X < X + Width &&
        point.Y >= Y && point.Y < Y + Height;
}

public sealed record HoverSurface(ScreenBox Bounds, byte[] Samples)
{
    public ScreenPoint? TextPoint { get; init; }
    public string? Text { get; init; }
}

public sealed record HoverWord(
    string Word,
    ScreenBox Bounds,
    string Method,
    float Confidence = 100)
{
    public HoverSurface? Surface { get; init; }
}
