/*
 * Runs the package's three entry points for real: the launcher and the uninstaller start under
 * Mono as separate processes, and the uninstall helper runs in this process through
 * Bootstrapper.Run, with a timer answering its windows. Each test lays out its own PackageFolder
 * and checks exit codes and the files left behind. Files are compared through the manifest hashes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

// The entries share Mono's registry and the profile under the temp HOME, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MemoLex.Packaging.Tests
{
    public class EntryTests
    {
        [Fact]
        public void LauncherStartsTheAppWithEveryArgumentAndPassesOnItsExitCode()
        {
            using (var package = new PackageFolder())
            {
                // The arguments hold a space, a quote and a trailing backslash, the cases where
                // quoting the command line can go wrong; each must reach the app unchanged.
                Process launcher = Mono(package.At("MemoLex.exe"), "--smoke-test", "a b", "q\"x", "dir\\");
                Assert.Equal(7, launcher.ExitCode);
                Assert.Equal(new[] { package.At("app"), Path.Combine(Paths.UserData, "runtime"), "--smoke-test", "a b", "q\"x", "dir\\" },
                    File.ReadAllLines(package.At("app/started.txt")));
            }
        }

        [Fact]
        public void UninstallerRunsItsHelperFromACopyInTheTempFolder()
        {
            // A fresh TMPDIR, which Mono's GetTempPath reads, keeps the uninstaller's copy apart
            // from any other so Single below can find exactly one.
            string temp = Path.Combine(Path.GetTempPath(), "MemoLex.Temp." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temp);
            using (var package = new PackageFolder())
            try
            {
                Assert.Equal(0, MonoWithTemp(temp, package.At("Uninstall.exe")).ExitCode);
                string copy = Directory.GetDirectories(temp, "MemoLex.Uninstall.*").Single();
                // Exactly the library and the uninstaller are copied, sorted by name for the
                // comparison.
                Assert.Equal(new[] { "MemoLex.dll", "Uninstall.exe" }, Directory.GetFiles(copy).Select(Path.GetFileName).OrderBy(f => f));
                // Equal hashes show the copy is byte for byte the package's library.
                Assert.Equal(PackageManifest.Hash(package.At("MemoLex.dll")), PackageManifest.Hash(Path.Combine(copy, "MemoLex.dll")));
            }
            finally { Directory.Delete(temp, true); }
        }

        [Fact]
        public void HelperWindowUninstallsAndRefusesAChangedLibrary()
        {
            using (var package = new PackageFolder())
            {
                // Creating runtime under the user data gives the helper a profile to delete,
                // checked at the end.
                Directory.CreateDirectory(Path.Combine(Paths.UserData, "runtime"));
                // This file no longer matches its manifest hash, so the uninstall must keep it.
                File.WriteAllText(package.At("app/data/dictionary.index.tsv"), "changed by the user\n");
                // One extra byte changes the library's hash, which makes the helper refuse.
                File.AppendAllText(package.At("MemoLex.dll"), "x");
                // The refusal is a message box in place of the window, and nothing is removed.
                string[] files = package.Files().ToArray();
                Form refusal = null;
                // On refusal the helper returns 1, and the open form is closed as soon as the
                // timer sees it.
                Assert.Equal(1, RunHelper(package, form => { refusal = form; form.Close(); }));
                Assert.Equal("墨墨搜词", refusal.Text);
                Assert.IsNotType<UninstallWindow>(refusal);
                Assert.Equal(files, package.Files());

                // Restoring the library from the build output makes its hash match the manifest
                // again, so the second run may uninstall.
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MemoLex.dll"), package.At("MemoLex.dll"), true);
                string status = null;
                Assert.Equal(0, RunHelper(package, form =>
                {
                    // The first tick clicks the enabled start button. Once the status label
                    // starting with the finished text appears, the next click on the same button
                    // ends the helper.
                    Button remove = form.Controls.OfType<Button>().First(b => b.Text == "卸载" || b.Text == "完成");
                    status = form.Controls.OfType<Label>().Select(l => l.Text).FirstOrDefault(t => t.StartsWith("已卸载"));
                    if (remove.Text == "卸载" && remove.Enabled) remove.PerformClick();
                    else if (status != null) remove.PerformClick();
                }));
                Assert.Equal("已卸载。用户资料已删除。目录中保留了已修改的文件。", status);
                // Only the file changed above is left, as the one preserved entry.
                Assert.Equal(new[] { "app/data/dictionary.index.tsv" }, package.Files());
                Assert.False(Directory.Exists(Paths.UserData));
            }
        }

        /// <summary>
        /// Runs the helper as the temp copy runs it, answering each open window on a timer as a
        /// person would, until the helper returns.
        /// </summary>
        static int RunHelper(PackageFolder package, Action<Form> answer)
        {
            // Each 200 ms tick offers every open form to answer.
            var timer = new Timer { Interval = 200 };
            // OpenForms is copied first, because answer may close a form, which changes the
            // collection while it is enumerated.
            timer.Tick += delegate { foreach (Form form in Application.OpenForms.Cast<Form>().ToArray()) answer(form); };
            timer.Start();
            try { return Bootstrapper.Run(new[] { "--helper", package.Root }, true); }
            finally { timer.Dispose(); }
        }

        static Process MonoWithTemp(string temp, string executable, params string[] args)
        {
            // The executable and each argument go through Paths.Quote and are joined by spaces.
            // UseShellExecute must be false for EnvironmentVariables to apply.
            var start = new ProcessStartInfo("mono", string.Join(" ", new[] { executable }.Concat(args).Select(Paths.Quote))) { UseShellExecute = false };
            // With null the child inherits this process's TMPDIR.
            if (temp != null) start.EnvironmentVariables["TMPDIR"] = temp;
            Process process = Process.Start(start);
            // The wait lets the callers read ExitCode.
            process.WaitForExit();
            return process;
        }

        static Process Mono(string executable, params string[] args)
        {
            return MonoWithTemp(null, executable, args);
        }
    }
}
