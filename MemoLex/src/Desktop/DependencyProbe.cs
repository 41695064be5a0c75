/*
 * Runs a self-check of the desktop's local dependencies and reports each outcome under a named key
 * in a dictionary. It renders a word to PNG with TinyWordPng, feeds it to the screen word reader
 * and checks that the same word comes back. It then records whether the bundled browser executable
 * exists, which runtime BrowserRuntime picks and whether its installer verifies. Last, it hosts a
 * WebView2 in an off-screen window with a fresh temporary user-data folder, loads a small inline
 * page, and records the browser version and whether the page loaded; "ok" is true only when both
 * recognition and rendering passed.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MemoLex.Core;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace MemoLex.Desktop;

internal static class DependencyProbe
{
    internal static async Task<Dictionary<string, object?>> RunAsync()
    {
        var result = new Dictionary<string, object?>();
        using (var reader = new ScreenWordReader())
        {
            // The point lies inside the word, which TinyWordPng draws from x 24, y 16 at size 44.
            var recognized = reader.Recognize(TinyWordPng("insight", "Arial"),
                new ScreenPoint(70, 46), new ScreenPoint(0, 0), 1, default);
            result["englishImageOcr"] = recognized?.Word == "insight";
        }
        var browserRuntime = Path.Combine(ApplicationPaths.RuntimeDirectory, "webview2");
        result["bundledBrowserExists"] = File.Exists(Path.Combine(browserRuntime, "msedgewebview2.exe"));
        var selectedRuntime = BrowserRuntime.Resolve();
        // "missing" is recorded when no runtime resolves.
        result["browserRuntimeSource"] = selectedRuntime?.Kind ?? "missing";
        result["browserInstallerVerified"] = BrowserRuntime.VerifyInstaller(BrowserRuntime.InstallerPath);
        // A new GUID per run keeps each probe's browser profile separate.
        var userData = Path.Combine(Path.GetTempPath(), "MemoLex.BrowserProbe." + Guid.NewGuid().ToString("N"));
        var browser = new WebView2();
        try
        {
            // A real, shown window hosts the control while staying far off-screen, out of the
            // taskbar and unfocused.
            var window = new Window
            {
                Content = browser,
                Width = 640,
                Height = 480,
                Left = -32000,
                Top = -32000,
                WindowStartupLocation = WindowStartupLocation.Manual,
                ShowInTaskbar = false,
                ShowActivated = false
            };
            try
            {
                window.Show();
                var environment = await BrowserRuntime.CreateEnvironmentAsync(userData);
                // If initialization takes over 20 seconds, WaitAsync throws a TimeoutException,
                // which leaves RunAsync after the window is closed and the control disposed.
                await browser.EnsureCoreWebView2Async(environment).WaitAsync(TimeSpan.FromSeconds(20));
                result["browserVersion"] = environment.BrowserVersionString;
                // The handler is attached before navigating so the completion cannot be missed;
                // TrySetResult ignores any later completion.
                var complete = new TaskCompletionSource<bool>();
                browser.CoreWebView2.NavigationCompleted += (_, args) => complete.TrySetResult(args.IsSuccess);
                browser.NavigateToString("<!doctype html><meta charset=utf-8><p>MemoLex local dependency check</p>");
                result["browserRender"] = await complete.Task.WaitAsync(TimeSpan.FromSeconds(15));
            }
            finally { window.Close(); }
            // The `is true` pattern counts a missing key as a failure.
            result["ok"] = result.GetValueOrDefault("englishImageOcr") is true &&
                result.GetValueOrDefault("browserRender") is true;
            return result;
        }
        finally { browser.Dispose(); }
    }

    /// <summary>
    /// Draws the text in black at size 44 on a white 600×100 canvas, renders it at 96 DPI and
    /// returns the PNG bytes.
    /// </summary>
    internal static byte[] TinyWordPng(string text, string font)
    {
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            context.DrawRectangle(System.Windows.Media.Brushes.White, null, new Rect(0, 0, 600, 100));
            context.DrawText(new FormattedText(text, System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, new Typeface(font), 44, System.Windows.Media.Brushes.Black, 1),
                new Point(24, 16));
        }
        var bitmap = new RenderTargetBitmap(600, 100, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }
}
