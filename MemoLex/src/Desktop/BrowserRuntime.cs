/*
 * Finds a WebView2 runtime with major version 109 or later and creates browser environments on it.
 * The system-installed runtime is preferred over a portable copy under the application's runtime
 * directory. When neither is usable, InstallAsync runs a bundled installer after checking its
 * SHA-256 hash, then polls until the system runtime is reported. A semaphore lets only one install
 * run at a time.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Web.WebView2.Core;
using MemoLex.Core;

namespace MemoLex.Desktop;

/// <param name="Version">Browser version reported by WebView2.</param>
/// <param name="Folder">Fixed runtime folder, or <c>null</c> for the system runtime.</param>
internal sealed record BrowserRuntimeChoice(string Kind, string Version, string? Folder);

internal static class BrowserRuntime
{
    internal const string BootstrapperSha256 =
        "cf2f2445fef0c5c14e372045f84998771eeb8bb01d59be4afd00692fa160082e";
    internal const string InstallerName = "browser-setup.exe";
    internal const int MinimumMajorVersion = 109;

    internal static string InstallerPath => Path.Combine(ApplicationPaths.RuntimeDirectory, InstallerName);

    internal static string? SystemVersion => VersionAt(null);

    /// <summary>
    /// Returns the version string only if it parses and its major part reaches the minimum;
    /// "108.0.1462.54", for example, gives null. Any exception from the query also yields null.
    /// </summary>
    static string? VersionAt(string? folder)
    {
        try
        {
            var value = CoreWebView2Environment.GetAvailableBrowserVersionString(folder);
            return Version.TryParse(value, out var version) && version.Major >= MinimumMajorVersion ? value : null;
        }
        catch { return null; }
    }

    /// <summary>Chooses a usable runtime deterministically. The system runtime always wins.</summary>
    /// <param name="systemVersion">Installed Microsoft Edge WebView2 version, or <c>null</c>.</param>
    /// <param name="bundledVersion">Runtime version in the portable runtime folder, or <c>null</c>.</param>
    /// <param name="bundledFolder">Portable runtime folder.</param>
    internal static BrowserRuntimeChoice? Select(string? systemVersion, string? bundledVersion, string bundledFolder)
    {
        // The null-forgiving operator is sound here because TryParse succeeded.
        if (Version.TryParse(systemVersion, out var system) && system.Major >= MinimumMajorVersion)
            return new BrowserRuntimeChoice("system", systemVersion!, null);
        return Version.TryParse(bundledVersion, out var bundled) && bundled.Major >= MinimumMajorVersion
            ? new BrowserRuntimeChoice("bundled", bundledVersion!, bundledFolder) : null;
    }

    internal static BrowserRuntimeChoice? Resolve()
    {
        var system = SystemVersion;
        // The system lookup already applies the version minimum, so Select is then called with
        // null to judge only the portable copy.
        if (system is not null) return new BrowserRuntimeChoice("system", system, null);
        var bundledFolder = Path.Combine(ApplicationPaths.RuntimeDirectory, "webview2");
        // The portable folder is queried only if its browser executable is present.
        var bundled = File.Exists(Path.Combine(bundledFolder, "msedgewebview2.exe")) ? VersionAt(bundledFolder) : null;
        return Select(null, bundled, bundledFolder);
    }

    internal static Task<CoreWebView2Environment> CreateEnvironmentAsync(string profileDirectory)
    {
        var runtime = Resolve() ?? throw new InvalidOperationException("请先安装网页组件，再重试。");
        // A null Folder makes WebView2 use the installed runtime; profileDirectory is passed as
        // the user data folder.
        return CoreWebView2Environment.CreateAsync(runtime.Folder, profileDirectory);
    }

    internal static bool VerifyInstaller(string path)
    {
        if (!File.Exists(path)) return false;
        using var stream = File.OpenRead(path);
        // Convert.ToHexString returns uppercase hex, hence the case-insensitive comparison with
        // the lowercase constant.
        return Convert.ToHexString(SHA256.HashData(stream)).Equals(BootstrapperSha256, StringComparison.OrdinalIgnoreCase);
    }

    internal static async Task InstallAsync(CancellationToken cancellation)
    {
        await InstallGate.WaitAsync(cancellation);
        try
        {
            // Checked after taking the gate, so a caller that waited behind a finished install
            // returns without running the installer again.
            if (SystemVersion != null) return;
            if (!VerifyInstaller(InstallerPath))
                throw new InvalidOperationException("网页组件安装文件缺失或不完整，请重新解压完整软件包。");
            cancellation.ThrowIfCancellationRequested();
            using var process = Process.Start(new ProcessStartInfo(InstallerPath, "/silent /install")
            { UseShellExecute = false, CreateNoWindow = true }) ?? throw new IOException("无法启动网页组件安装程序。");
            // Waits at most five minutes; on timeout WaitAsync throws TimeoutException before the
            // exit code is read.
            await process.WaitForExitAsync(cancellation).WaitAsync(TimeSpan.FromMinutes(5), cancellation);
            // After a zero exit code, polls up to 20 times at 500 ms intervals, about ten seconds,
            // for the runtime to become visible.
            if (process.ExitCode == 0)
                for (var attempt = 0; attempt < 20 && SystemVersion is null; attempt++)
                    await Task.Delay(500, cancellation);
            if (process.ExitCode != 0 || SystemVersion is null)
                throw new IOException("网页组件未能安装完成，请检查网络后重试。");
        }
        finally { InstallGate.Release(); }
    }

    /// <summary>
    /// An initial and maximum count of 1 makes this a mutual-exclusion lock for InstallAsync.
    /// </summary>
    static readonly SemaphoreSlim InstallGate = new(1, 1);
}
