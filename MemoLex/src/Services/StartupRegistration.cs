/*
 * Turns start-at-login on or off for the current user by writing or deleting a Run-key value that
 * holds the quoted launcher path. Enabled reports only whether a non-blank value is present there.
 */
using Microsoft.Win32;
using MemoLex.Core;

namespace MemoLex.Services;

/// 用户级开机启动注册表实现，不需要管理员权限。
internal sealed class StartupRegistration : IStartupRegistration
{
    internal const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    internal const string ValueName = "MemoLex";
    private readonly string _executable;
    private readonly string _keyPath;

    /// <summary>
    /// Both arguments can replace the launcher path and the key path. The path is made absolute, so
    /// the stored value does not depend on the current directory.
    /// </summary>
    internal StartupRegistration(string? executable = null, string? keyPath = null)
    {
        // 固定打开安装启动器，它总指向当前安装的具体版本。
        _executable = Path.GetFullPath(executable ?? ApplicationPaths.Launcher);
        _keyPath = keyPath ?? RunKey;
    }

    public bool Enabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(_keyPath);
            return key?.GetValue(ValueName) is string value && !string.IsNullOrWhiteSpace(value);
        }
    }

    public void SetEnabled(bool enabled)
    {
        if (enabled)
        {
            if (!File.Exists(_executable))
            {
                throw new IOException("找不到墨墨搜词程序，请从安装目录打开后重试。");
            }
            using var key = Registry.CurrentUser.CreateSubKey(_keyPath, true);
            // Quoted so that a path with spaces is read as a single command.
            key.SetValue(ValueName, "\"" + _executable + "\"", RegistryValueKind.String);
            return;
        }
        using var existing = Registry.CurrentUser.OpenSubKey(_keyPath, true);
        // A missing key or missing value is ignored.
        existing?.DeleteValue(ValueName, false);
    }
}
