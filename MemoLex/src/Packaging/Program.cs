/*
 * Uninstalls the app from a folder, driven by the manifest in app/package.json.
 * PackageManifest.Read validates the manifest, and Paths confines every manifest path to the
 * install root and rejects reparse points. UninstallOperations.Remove runs the steps in order:
 * close running copies, run msiexec if a matching installer registration exists, delete the files
 * whose SHA-256 still matches, optionally delete the per-user profile, then clean up registry
 * entries. UninstallWindow runs Remove on a worker thread after checking that the manifest has not
 * changed since the window opened.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace MemoLex.Packaging {
  /// <summary>
  /// One manifest entry. Path is relative to the install root, and Sha256 is compared
  /// case-insensitively against the file's current digest during removal.
  /// </summary>
  [DataContract]
  public sealed class PackageFile {
    [DataMember] public string Path { get; set; }
    [DataMember] public string Sha256 { get; set; }
  }

  [DataContract]
  public sealed class PackageManifest {
    /// <summary>
    /// ProductId must equal this value exactly; a manifest with any other value is rejected.
    /// </summary>
    public const string Identity = "MemoLex.Desktop.9A25DBAA-234C-48EA-96DC-1DE36D9872F7";

    [DataMember] public string ProductId { get; set; }
    [DataMember] public string Version { get; set; }
    [DataMember] public int Schema { get; set; }
    [DataMember] public PackageFile[] Files { get; set; }

    /// <summary>
    /// Every failure throws IOException with a message meant for the user, which the window shows
    /// as it is. A null Path in any entry also ends up as an IOException from Paths.Child.
    /// </summary>
    public static PackageManifest Read(string root) {
      string path = Paths.Child(root, "app/package.json");
      // The 2 MiB size cap is checked before the JSON is deserialized.
      if (!File.Exists(path) || new FileInfo(path).Length > 2 * 1024 * 1024)
        throw new IOException("找不到完整的软件清单，请重新解压软件包后重试。");
      PackageManifest manifest;
      using (FileStream stream = File.OpenRead(path))
        manifest = (PackageManifest)new DataContractJsonSerializer(typeof(PackageManifest)).ReadObject(stream);
      if (manifest == null || manifest.Schema != 1 || manifest.ProductId != Identity ||
          manifest.Files == null || manifest.Files.Length < 4 || manifest.Files.Length > 20000)
        throw new IOException("软件文件清单无效，请重新解压完整软件包。");
      var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      foreach (PackageFile file in manifest.Files) {
        // Called only to validate: it throws on an unsafe path or a reparse point, and its result
        // is discarded.
        Paths.Child(root, file.Path);
        // An entry is accepted only if it is not the manifest itself, is not a case-insensitive
        // duplicate of an earlier entry, and has exactly 64 hex digits. Any other entry falls
        // through to the throw.
        if (!file.Path.Equals("app/package.json", StringComparison.OrdinalIgnoreCase) &&
            paths.Add(file.Path) && file.Sha256 != null && file.Sha256.Length == 64 &&
            !file.Sha256.Any(c => !Uri.IsHexDigit(c)))
          continue;
        throw new IOException("软件文件清单包含无效内容。");
      }
      // The set ignores case but keeps each path as written, so an entry spelled "app\MemoLex.exe"
      // does not satisfy the required "app/MemoLex.exe".
      if (!new[] { "MemoLex.exe", "MemoLex.dll", "Uninstall.exe", "app/MemoLex.exe" }.All(paths.Contains))
        throw new IOException("软件文件清单缺少必要入口。");
      return manifest;
    }

    /// <summary>
    /// Produces 64 lowercase hex characters. For example, bytes 0xAB 0x01 become "AB-01", then
    /// "ab01".
    /// </summary>
    public static string Hash(string path) {
      using (FileStream stream = File.OpenRead(path))
      using (SHA256 sha = SHA256.Create())
        return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }
  }

  public static class Paths {
    /// <summary>
    /// The trailing separator makes prefix tests compare whole segments. "C:\App" becomes
    /// "C:\App\", so "C:\Apple\x" does not count as inside it.
    /// </summary>
    public static string Full(string path) {
      return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
    }
    /// <summary>
    /// Both paths are normalized first, so "C:\a" and "c:\A\" compare equal.
    /// </summary>
    public static bool Same(string left, string right) {
      return Full(left).Equals(Full(right), StringComparison.OrdinalIgnoreCase);
    }
    public static bool Within(string path, string root) {
      return Full(path).StartsWith(Full(root), StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Rejects empty, rooted or colon-containing paths. It also rejects empty, "." and ".."
    /// segments, and segments ending in a dot or space, because normalization could alter them.
    /// </summary>
    public static string Child(string root, string relative) {
      if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) || relative.IndexOf(':') >= 0 ||
          relative.Replace('\\', '/').Split('/').Any(p => p.Length == 0 || p == "." || p == ".." || p.EndsWith(".") || p.EndsWith(" ")))
        throw new IOException("软件清单中的路径无效。");
      string result = Path.GetFullPath(Path.Combine(root, relative));
      // This containment check is repeated on the fully resolved path, after Combine and
      // GetFullPath.
      if (!result.StartsWith(Full(root), StringComparison.OrdinalIgnoreCase))
        throw new IOException("软件清单中的路径超出了软件目录。");
      CheckLinks(result, root);
      return result;
    }
    /// <summary>
    /// Walks from the path up through each existing ancestor to the root, inclusive, and throws at
    /// the first reparse point. Elements that do not exist are skipped. A path outside the root
    /// checks nothing.
    /// </summary>
    public static void CheckLinks(string path, string root) {
      for (string item = Path.GetFullPath(path); Within(item, root); item = Path.GetDirectoryName(item)) {
        if ((File.Exists(item) || Directory.Exists(item)) &&
            (File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0)
          throw new IOException("目录中存在文件链接，未自动处理：" + item);
        if (Same(item, root)) break;
      }
    }
    public static string UserData {
      get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MemoLex"); }
    }
    /// <summary>
    /// Quotes one argument for a Windows command line. Backslashes are doubled only before a quote
    /// or the closing quote. Traces: a\"b becomes "a\\\"b", and C:\dir\ becomes "C:\dir\\".
    /// </summary>
    public static string Quote(string value) {
      var text = new StringBuilder("\"");
      int slashes = 0;
      foreach (char c in value) {
        if (c == '\\') slashes++;
        else {
          if (c == '"') text.Append('\\', slashes * 2 + 1).Append(c);
          else text.Append('\\', slashes).Append(c);
          slashes = 0;
        }
      }
      return text.Append('\\', slashes * 2).Append('"').ToString();
    }
  }

  public sealed class RemovalResult {
    public int RemovedFiles { get; set; }
    public int PreservedFiles { get; set; }
  }

  public static class UninstallOperations {
    public const string InstallerKey = @"Software\VelvoVex\MemoLex\Installer";
    public const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\MemoLex";
    [DllImport("user32.dll", EntryPoint = "RegisterWindowMessage", CharSet = CharSet.Unicode)]
    static extern uint RegisterWindowMessage(string message);
    [DllImport("user32.dll", EntryPoint = "PostMessage")]
    static extern bool PostMessage(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// Skips the current process and processes in other sessions. It also skips copies outside
    /// root, unless allCopies is set and the file's product name matches. If reading a process's
    /// module or start time throws, that process is skipped.
    /// </summary>
    public static void CloseApplications(string root, bool allCopies) {
      foreach (Process process in Process.GetProcessesByName("MemoLex")) using (process) {
        string executable;
        DateTime started;
        try {
          executable = process.MainModule.FileName;
          started = process.StartTime;
          if (process.Id == Process.GetCurrentProcess().Id || process.SessionId != Process.GetCurrentProcess().SessionId) continue;
          if (!Paths.Within(executable, root) && !(allCopies && FileVersionInfo.GetVersionInfo(executable).ProductName == "墨墨搜词 MemoLex")) continue;
        } catch { continue; }
        // A window hidden in the tray has no MainWindowHandle, so the request goes to every
        // top-level window (0xffff, HWND_BROADCAST) as the app's activate message does; only the
        // app's window reacts to it, and a session runs one instance.
        PostMessage(new IntPtr(0xffff), RegisterWindowMessage("MemoLex.Maintenance.Exit.v1"), IntPtr.Zero, IntPtr.Zero);
        // A process that exits within 3 seconds of the request is not touched further.
        if (process.WaitForExit(3000)) continue;
        try {
          // Kill happens only if the start time and executable still match the values read
          // earlier, so a reused process ID is not killed.
          if (!process.HasExited && process.StartTime == started &&
              string.Equals(process.MainModule.FileName, executable, StringComparison.OrdinalIgnoreCase)) {
            process.Kill();
            process.WaitForExit(5000);
          }
        } catch (InvalidOperationException) {}
      }
    }

    /// <summary>
    /// Returns the ProductCode only when the registered InstallDirectory is the same folder as root
    /// and the code parses as a GUID. The result is reformatted in braced "B" form for msiexec /x.
    /// </summary>
    public static string MsiProduct(string root) {
      using (RegistryKey key = Registry.CurrentUser.OpenSubKey(InstallerKey)) {
        string installOnDisk = key == null ? null : key.GetValue("InstallDirectory") as string;
        string product = key == null ? null : key.GetValue("ProductCode") as string;
        Guid code;
        return installOnDisk != null && Paths.Same(installOnDisk, root) && Guid.TryParse(product, out code)
          ? code.ToString("B")
          : null;
      }
    }

    public static void RemoveProfile(string dataRoot) {
      if (!Directory.Exists(dataRoot)) return;
      // Refuses a drive root such as "D:\" as the profile folder.
      if (Paths.Same(dataRoot, Path.GetPathRoot(Path.GetFullPath(dataRoot))))
        throw new IOException("不能将磁盘根目录当作用户资料目录。");
      // The whole tree is collected and link-checked before anything is deleted, so a reparse
      // point found during collection stops the removal with nothing deleted.
      var directories = new List<string>();
      var files = new List<string>();
      Action<string> collect = null;
      collect = directory => {
        Paths.CheckLinks(directory, dataRoot);
        directories.Add(directory);
        foreach (string file in Directory.GetFiles(directory)) {
          Paths.CheckLinks(file, dataRoot);
          files.Add(file);
        }
        foreach (string child in Directory.GetDirectories(directory)) collect(child);
      };
      collect(dataRoot);
      foreach (string file in files) {
        Paths.CheckLinks(file, dataRoot);
        // Each file gets up to 10 attempts, 200 ms apart, on IOException. Links are rechecked
        // before each retry, and the tenth failure is rethrown.
        for (int attempt = 0; ; attempt++) {
          try {
            File.SetAttributes(file, FileAttributes.Normal);
            File.Delete(file);
            break;
          } catch (IOException) {
            if (attempt >= 9) throw;
            Thread.Sleep(200);
            Paths.CheckLinks(file, dataRoot);
          }
        }
      }
      // Longest paths first, so children are deleted before their parents. The non-recursive
      // Delete throws if a folder gained new content.
      foreach (string directory in directories.OrderByDescending(p => p.Length)) {
        Paths.CheckLinks(directory, dataRoot);
        Directory.Delete(directory, false);
      }
    }

    /// <summary>
    /// Deletes only existing files whose hash still matches the manifest. Changed files are left in
    /// place and counted as PreservedFiles, and missing files are ignored.
    /// </summary>
    public static RemovalResult RemovePackage(string root, PackageManifest manifest) {
      var result = new RemovalResult();
      var directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      foreach (PackageFile file in manifest.Files) {
        string path = Paths.Child(root, file.Path);
        if (!File.Exists(path)) continue;
        if (!PackageManifest.Hash(path).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase)) {
          result.PreservedFiles++;
          continue;
        }
        File.SetAttributes(path, FileAttributes.Normal);
        File.Delete(path);
        result.RemovedFiles++;
        // Records every ancestor strictly below root. For root\app\x\f.dll it adds root\app\x and
        // root\app.
        for (string parent = Path.GetDirectoryName(path); !Paths.Same(parent, root) && Paths.Within(parent, root);
             parent = Path.GetDirectoryName(parent))
          directories.Add(parent);
      }
      string manifestPath = Paths.Child(root, "app/package.json");
      // The manifest is deleted even if some files were preserved, after every entry has been
      // processed.
      if (File.Exists(manifestPath)) File.Delete(manifestPath);
      // app is always a pruning candidate because the manifest lived there, even if no listed file
      // was under it.
      directories.Add(Path.Combine(root, "app"));
      foreach (string directory in directories.OrderByDescending(p => p.Length))
        if (Directory.Exists(directory) && !Directory.EnumerateFileSystemEntries(directory).Any()) {
          Paths.CheckLinks(directory, root);
          Directory.Delete(directory, false);
        }
      // The root itself is removed only if it is empty and is not a drive root.
      if (!Paths.Same(root, Path.GetPathRoot(Path.GetFullPath(root))) && Directory.Exists(root) &&
          !Directory.EnumerateFileSystemEntries(root).Any())
        Directory.Delete(root, false);
      return result;
    }

    public static void CleanRegistration(string root, bool removeData) {
      // The Run value is deleted if its command contains the install root. When user data is
      // removed, any command naming MemoLex.exe is also deleted, which covers copies in other
      // folders.
      using (RegistryKey run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true)) {
        string value = run == null ? null : run.GetValue("MemoLex") as string;
        if (value != null && (value.IndexOf(Paths.Full(root), StringComparison.OrdinalIgnoreCase) >= 0 ||
            (removeData && value.IndexOf("MemoLex.exe", StringComparison.OrdinalIgnoreCase) >= 0))) run.DeleteValue("MemoLex", false);
      }
      // Each key is deleted only if its recorded folder is root. The installer key stores
      // InstallDirectory, and the uninstall entry stores InstallLocation.
      foreach (string key in new[] { InstallerKey, UninstallKey }) {
        using (RegistryKey metadata = Registry.CurrentUser.OpenSubKey(key)) {
          string value = metadata == null
            ? null
            : metadata.GetValue(key == InstallerKey ? "InstallDirectory" : "InstallLocation") as string;
          if (value == null || !Paths.Same(value, root)) continue;
        }
        // The read handle is disposed before the whole subtree is deleted.
        Registry.CurrentUser.DeleteSubKeyTree(key, false);
      }
    }

    /// <summary>
    /// status is invoked on the thread running Remove. Closing apps comes first so their files are
    /// not locked. When user data goes too, copies anywhere are closed, because they share the
    /// profile.
    /// </summary>
    public static RemovalResult Remove(string root, PackageManifest manifest, bool keepData, Action<string> status) {
      status("正在关闭墨墨搜词…");
      CloseApplications(root, !keepData);
      string product = MsiProduct(root);
      if (product != null) {
        status("正在卸载软件…");
        // The log file name is made unique with a UTC timestamp plus a GUID, and the file is kept
        // in the temp folder.
        string log = Path.Combine(Path.GetTempPath(), "MemoLex-uninstall-" +
          DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N") + ".log");
        var start = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "msiexec.exe"),
          "/x " + product + " /qn /norestart MEMOLEX_KEEP_USER_DATA=" + (keepData ? "1" : "0") + " /L*v " + Paths.Quote(log)) {
          UseShellExecute = false, CreateNoWindow = true
        };
        using (Process process = Process.Start(start)) {
          process.WaitForExit();
          // Standard msiexec exit codes accepted as success: 0 for success, 3010 for success with
          // a reboot needed, and 1605 for a product that is not installed.
          if (process.ExitCode != 0 && process.ExitCode != 3010 && process.ExitCode != 1605)
            throw new IOException("卸载未完成（错误 " + process.ExitCode + "），日志已保存到临时文件夹。");
        }
      }
      status("正在移除软件文件…");
      // Runs whether or not msiexec ran, and removes whatever listed files remain with matching
      // hashes.
      RemovalResult result = RemovePackage(root, manifest);
      if (!keepData) {
        status("正在删除用户资料…");
        RemoveProfile(Paths.UserData);
      }
      CleanRegistration(root, !keepData);
      return result;
    }
  }

  public sealed class UninstallWindow : Form {
    readonly Button remove, cancel;
    readonly Label state;
    readonly ProgressBar progress;
    bool busy, complete;
    public CheckBox KeepUserData { get; private set; }

    public UninstallWindow(string root, PackageManifest manifest) {
      // The manifest's hash when the window opens. Comparing it on click aborts if the package
      // changed meanwhile, since the manifest object held here would then be stale.
      string expectedFingerprint = PackageManifest.Hash(Path.Combine(root, "app", "package.json"));
      Text = "卸载墨墨搜词";
      Font = new Font("Microsoft YaHei UI", 10f);
      BackColor = Color.White;
      ClientSize = new Size(560, 340);
      FormBorderStyle = FormBorderStyle.FixedDialog;
      MaximizeBox = false; MinimizeBox = false;
      StartPosition = FormStartPosition.CenterScreen;
      Controls.Add(new Label { Text = "卸载墨墨搜词", Font = new Font(Font.FontFamily, 18f, FontStyle.Bold),
        ForeColor = Color.FromArgb(31, 63, 86), AutoSize = true, Location = new Point(28, 24) });
      Controls.Add(new Label { Text = "软件位置：" + root, ForeColor = Color.FromArgb(100, 122, 140),
        AutoEllipsis = true, Location = new Point(28, 76), Size = new Size(504, 42) });
      KeepUserData = new RoundedCheckBox { Text = "保留用户资料", Checked = false, AutoSize = true,
        Location = new Point(28, 130) };
      Controls.Add(KeepUserData);
      Controls.Add(new Label { Text = "不保留时，将删除本机账号、助记、查词历史和设置。\n云端数据不受影响；同一 Windows 账号下的墨墨搜词共用这些资料。",
        ForeColor = Color.FromArgb(100, 122, 140), Location = new Point(28, 163), Size = new Size(504, 54) });
      state = new Label { AutoEllipsis = true, Location = new Point(28, 221), Size = new Size(504, 24) };
      Controls.Add(state);
      progress = new ProgressBar { Style = ProgressBarStyle.Marquee, Visible = false,
        Location = new Point(28, 253), Size = new Size(504, 4) };
      Controls.Add(progress);
      remove = new Button { Text = "卸载", BackColor = Color.FromArgb(42, 184, 242), FlatStyle = FlatStyle.Flat,
        Location = new Point(424, 283), Size = new Size(108, 35) };
      remove.FlatAppearance.BorderSize = 0;
      Controls.Add(remove);
      cancel = new Button { Text = "取消", Location = new Point(304, 283), Size = new Size(108, 35) };
      Controls.Add(cancel);
      cancel.Click += delegate { Close(); };
      remove.Click += async delegate {
        // After success, the same button reads "完成" and closes the window.
        if (complete) { Close(); return; }
        busy = true;
        KeepUserData.Enabled = remove.Enabled = cancel.Enabled = false;
        progress.Visible = true;
        try {
          if (!PackageManifest.Hash(Path.Combine(root, "app", "package.json"))
              .Equals(expectedFingerprint, StringComparison.OrdinalIgnoreCase))
            throw new IOException("软件已更新，请重新打开卸载程序。");
          bool keep = KeepUserData.Checked;
          // Removal runs on the thread pool. Status text is posted back with BeginInvoke because
          // the label must be changed on the UI thread.
          RemovalResult result = await Task.Run(() => UninstallOperations.Remove(root, manifest, keep,
            delegate(string message) { BeginInvoke(new Action(delegate { state.Text = message; })); }));
          state.Text = "已卸载。" + (keep ? "用户资料已保留。" : "用户资料已删除。") +
            (result.PreservedFiles > 0 ? "目录中保留了已修改的文件。" : "");
          complete = true;
          remove.Text = "完成"; cancel.Visible = false;
        } catch (Exception ex) {
          // IO and access errors carry messages meant for the user, so they are shown as they are;
          // any other exception gets a generic message.
          state.Text = ex is IOException || ex is UnauthorizedAccessException
            ? ex.Message
            : "卸载未能完成，请关闭相关程序后重试。";
        } finally {
          busy = false;
          // The main button is re-enabled even after success, because it then serves as the close
          // button. Cancel and the checkbox stay disabled only after success.
          remove.Enabled = true;
          cancel.Enabled = !complete;
          KeepUserData.Enabled = !complete;
          progress.Visible = false;
        }
      };
      FormClosing += delegate(object sender, FormClosingEventArgs args) {
        // Blocks every close request, including the title-bar button, while removal is running.
        if (busy) args.Cancel = true;
      };
    }
  }
}
