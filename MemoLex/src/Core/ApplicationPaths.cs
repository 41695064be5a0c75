namespace MemoLex.Core;

/// <summary>
/// The app runs from the package's app folder, which holds data/ beside the executable; the
/// launcher that users start stands one folder up.
/// </summary>
public static class ApplicationPaths
{
    public static string RuntimeDirectory { get; } = AppContext.BaseDirectory;

    public static string Launcher =>
        Path.Combine(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(RuntimeDirectory))!, "MemoLex.exe");
}
