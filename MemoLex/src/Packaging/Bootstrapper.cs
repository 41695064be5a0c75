/*
 * Launches the packaged application or runs a two-stage uninstall, depending on the uninstall
 * flag. In a normal launch it starts app\MemoLex.exe beside the executing assembly, passes the
 * arguments on, and waits only for a smoke test. An uninstall first copies Uninstall.exe and
 * MemoLex.dll into a new temporary folder and restarts from there with --helper and the install
 * path. That second run checks that the copied assembly still matches the installed one before it
 * opens the uninstall window. Any exception becomes a message box and exit code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace MemoLex.Packaging
{
    public static class Bootstrapper
    {
        [STAThread]
        public static int Run(string[] args, bool uninstall)
        {
            try
            {
                string directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (uninstall)
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    if (args.Length == 2 && args[0] == "--helper")
                    {
                        string installDirectory = Path.GetFullPath(args[1]);
                        PackageManifest manifest = PackageManifest.Read(installDirectory);
                        if (!PackageManifest.Hash(Path.Combine(installDirectory, "MemoLex.dll"))
                            .Equals(PackageManifest.Hash(Assembly.GetExecutingAssembly().Location), StringComparison.OrdinalIgnoreCase))
                            throw new IOException("软件已更新，请重新打开卸载程序。");
                        // Blocks until the window closes, so this helper's exit code is 0 only
                        // after the window has run.
                        Application.Run(new UninstallWindow(installDirectory, manifest));
                        return 0;
                    }

                    // The manifest is read before anything is copied, so if reading it throws, no
                    // temporary folder or helper process is created.
                    PackageManifest.Read(directory);
                    // A fresh GUID in "N" form gives each uninstall its own folder outside the
                    // install directory, and the helper's files live there.
                    string tempDirectory = Path.Combine(Path.GetTempPath(), "MemoLex.Uninstall." + Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(tempDirectory);
                    File.Copy(Path.Combine(directory, "Uninstall.exe"), Path.Combine(tempDirectory, "Uninstall.exe"));
                    File.Copy(Path.Combine(directory, "MemoLex.dll"), Path.Combine(tempDirectory, "MemoLex.dll"));
                    Process.Start(new ProcessStartInfo(Path.Combine(tempDirectory, "Uninstall.exe"), "--helper " + Paths.Quote(directory)) { UseShellExecute = false, WorkingDirectory = tempDirectory });
                    return 0;
                }

                string app = Path.Combine(directory, "app", "MemoLex.exe");
                if (!File.Exists(app)) throw new IOException("运行文件缺失，请重新解压完整软件包，保留 app 文件夹。");
                // Each argument is quoted again before joining, so arguments containing spaces
                // stay whole. UseShellExecute must be false for the environment variable below to
                // reach the child.
                ProcessStartInfo info = new ProcessStartInfo(app, string.Join(" ", args.Select(Paths.Quote))) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(app) };
                info.EnvironmentVariables["DOTNET_BUNDLE_EXTRACT_BASE_DIR"] = Path.Combine(Paths.UserData, "runtime");
                using (Process process = Process.Start(info))
                {
                    // Only with --smoke-test does the launcher wait and pass on the child's exit
                    // code. Otherwise it returns 0 at once, and disposing the Process object
                    // leaves the child running.
                    if (args.Contains("--smoke-test")) { process.WaitForExit(); return process.ExitCode; }
                    return 0;
                }
            }
            catch (Exception exception)
            {
                // Only IOException and UnauthorizedAccessException messages are shown verbatim,
                // including the ones thrown above; any other exception gets a fixed generic
                // message.
                MessageBox.Show(exception is IOException || exception is UnauthorizedAccessException ? exception.Message : "无法打开墨墨搜词，请重新解压完整软件包。", "墨墨搜词", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return 1;
            }
        }
    }
}
