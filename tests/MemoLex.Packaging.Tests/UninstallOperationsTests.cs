/*
 * Calls UninstallOperations directly on throwaway folders and a registry. RemovePackage is checked
 * against a manifest read before the files change, RemoveProfile against a symbolic link inside
 * the profile, and CleanRegistration against entries seeded for this package and for another copy.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace MemoLex.Packaging.Tests
{
    public class UninstallOperationsTests
    {
        [Fact]
        public void RemovePackageRemovesUnchangedFilesAndKeepsChangedAndUnlistedOnes()
        {
            using (var package = new PackageFolder())
            {
                PackageManifest manifest = PackageManifest.Read(package.Root);
                // The appended line changes the file's hash, so it counts as changed by the user.
                File.AppendAllText(package.At("app/data/dictionary.index.tsv"), "changed\t0\t1\n");
                // A file the manifest does not list.
                File.WriteAllText(package.At("notes.txt"), "the user's own file");
                RemovalResult result = UninstallOperations.RemovePackage(package.Root, manifest);
                // Every listed file but the changed one goes; the five-file package gives 4
                // removed and 1 preserved.
                Assert.Equal(manifest.Files.Length - 1, result.RemovedFiles);
                Assert.Equal(1, result.PreservedFiles);
                Assert.True(File.Exists(package.At("app/data/dictionary.index.tsv")));
                Assert.True(File.Exists(package.At("notes.txt")));
                // The manifest is not one of the listed files, yet it goes too.
                Assert.False(File.Exists(package.At("MemoLex.exe")) || File.Exists(package.At("app/package.json")));
            }
            using (var package = new PackageFolder())
            {
                // With nothing changed or added, the root folder itself is removed.
                UninstallOperations.RemovePackage(package.Root, PackageManifest.Read(package.Root));
                Assert.False(Directory.Exists(package.Root));
            }
        }

        [Fact]
        public void RemoveProfileRemovesTheTreeButRefusesOneHoldingALink()
        {
            string profile = Path.Combine(Path.GetTempPath(), "MemoLex.Profile." + Guid.NewGuid().ToString("N"));
            string outside = Path.Combine(Path.GetTempPath(), "MemoLex.Outside." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(profile, "runtime"));
            Directory.CreateDirectory(outside);
            File.WriteAllText(Path.Combine(profile, "runtime", "a.bin"), "a");
            File.WriteAllText(Path.Combine(outside, "keep.txt"), "keep");
            try
            {
                // The link inside the profile points at a folder outside it.
                ManifestAndPathsTests.Link(outside, Path.Combine(profile, "runtime", "shared"));
                // The refusal comes before anything is deleted: both the profile's own file and
                // the file behind the link remain.
                Assert.Throws<IOException>(() => UninstallOperations.RemoveProfile(profile));
                Assert.True(File.Exists(Path.Combine(profile, "runtime", "a.bin")));
                Assert.True(File.Exists(Path.Combine(outside, "keep.txt")));

                File.Delete(Path.Combine(profile, "runtime", "shared"));
                // With the link gone, the same call removes the whole tree.
                UninstallOperations.RemoveProfile(profile);
                Assert.False(Directory.Exists(profile));
            }
            finally
            {
                if (Directory.Exists(profile)) Directory.Delete(profile, true);
                Directory.Delete(outside, true);
            }
        }

        [Fact]
        public void CleanRegistrationRemovesOnlyTheEntriesThatPointAtThisRoot()
        {
            // Mono keeps the registry under HOME, which test.runsettings points at a temp folder.
            Assert.StartsWith(Path.GetTempPath(), Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "/");
            const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
            using (var package = new PackageFolder())
            {
                // A start entry quoting this package's launcher, with an argument after it.
                Seed(run, "MemoLex", "\"" + package.At("MemoLex.exe") + "\" --background");
                Seed(UninstallOperations.InstallerKey, "InstallDirectory", package.Root);
                // The uninstall key names another copy's folder, so it must survive.
                Seed(UninstallOperations.UninstallKey, "InstallLocation", "/opt/another-copy");
                // With false the user's data is kept; only entries pointing at this root go, so
                // the installer key is removed entirely.
                UninstallOperations.CleanRegistration(package.Root, false);
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(run)) Assert.Null(key.GetValue("MemoLex"));
                Assert.Null(Registry.CurrentUser.OpenSubKey(UninstallOperations.InstallerKey));
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(UninstallOperations.UninstallKey))
                    Assert.Equal("/opt/another-copy", key.GetValue("InstallLocation"));

                // Another copy's start entry goes only when the user's data goes too.
                Seed(run, "MemoLex", "\"/opt/another-copy/MemoLex.exe\"");
                UninstallOperations.CleanRegistration(package.Root, false);
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(run)) Assert.NotNull(key.GetValue("MemoLex"));
                // Passing true, when the user's data goes as well, removes the start entry
                // whatever copy it names.
                UninstallOperations.CleanRegistration(package.Root, true);
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(run)) Assert.Null(key.GetValue("MemoLex"));
                // The uninstall key outlives the call and the registry is shared, so it is removed
                // here; the false argument ignores a key already gone.
                Registry.CurrentUser.DeleteSubKeyTree(UninstallOperations.UninstallKey, false);
            }
        }

        static void Seed(string key, string name, string value)
        {
            // Creates the key under the current user if needed and sets one string value.
            using (RegistryKey created = Registry.CurrentUser.CreateSubKey(key)) created.SetValue(name, value);
        }
    }
}
