/*
 * Checks PackageManifest.Read and the Paths helpers. A freshly laid out PackageFolder gives a
 * valid manifest, and each rejection case rewrites it with a single fault and expects an
 * IOException. The path cases test Paths.Child, Within and Quote directly.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace MemoLex.Packaging.Tests
{
    public class ManifestAndPathsTests
    {
        [Fact]
        public void ReadAcceptsTheLaidOutPackage()
        {
            // Files() leaves out package.json and started.txt, so Read must list exactly the other
            // files on disk.
            using (var package = new PackageFolder())
                Assert.Equal(package.Files().OrderBy(p => p), PackageManifest.Read(package.Root).Files.Select(f => f.Path).OrderBy(p => p));
        }

        [Theory]
        [InlineData("no manifest")]
        [InlineData("schema 2")]
        [InlineData("other product")]
        [InlineData("three files")]
        [InlineData("lists itself")]
        [InlineData("repeats a path in other case")]
        [InlineData("short hash")]
        [InlineData("hash not hex")]
        [InlineData("no uninstaller")]
        [InlineData("path leaves the root")]
        public void ReadRejects(string fault)
        {
            using (var package = new PackageFolder())
            {
                // The valid entries are read first, so each fault changes only one thing about a
                // manifest that would otherwise pass.
                var files = PackageManifest.Read(package.Root).Files.ToList();
                // The first entry's hash is well formed, so added entries fail only on their path.
                string hash = files[0].Sha256;
                switch (fault)
                {
                    case "no manifest": File.Delete(package.At("app/package.json")); break;
                    case "schema 2": package.WriteManifest(files, schema: 2); break;
                    case "other product": package.WriteManifest(files, product: "MemoLex.Desktop.Other"); break;
                    // The package holds five files, so keeping three leaves two on disk unlisted.
                    case "three files": package.WriteManifest(files.Take(3)); break;
                    case "lists itself": package.WriteManifest(files.Concat(new[] { new PackageFile { Path = "app/package.json", Sha256 = hash } })); break;
                    // MEMOLEX.dll differs from MemoLex.dll only in case.
                    case "repeats a path in other case": package.WriteManifest(files.Concat(new[] { new PackageFile { Path = "MEMOLEX.dll", Sha256 = hash } })); break;
                    // One hex digit short.
                    case "short hash": files[0].Sha256 = hash.Substring(1); package.WriteManifest(files); break;
                    // g is not a hex digit, while the length stays right.
                    case "hash not hex": files[0].Sha256 = "g" + hash.Substring(1); package.WriteManifest(files); break;
                    case "no uninstaller": package.WriteManifest(files.Where(f => f.Path != "Uninstall.exe")); break;
                    case "path leaves the root": package.WriteManifest(files.Concat(new[] { new PackageFile { Path = "app/../../x", Sha256 = hash } })); break;
                }
                Assert.Throws<IOException>(() => PackageManifest.Read(package.Root));
            }
        }

        [Theory]
        [InlineData("")]
        [InlineData("/etc/passwd")]
        [InlineData("c:x")]
        [InlineData("app//x")]
        [InlineData("app/./x")]
        [InlineData("../x")]
        [InlineData("app/x.")]
        [InlineData("app/x ")]
        [InlineData("app\\..\\..\\x")]
        public void ChildRejectsPathsThatAreNotPlainChildren(string relative)
        {
            // Each value is empty, rooted, drive-relative, holds an empty, dot or dot-dot segment,
            // ends in a dot or a space, or climbs out through backslashes.
            Assert.Throws<IOException>(() => Paths.Child("/tmp/root", relative));
        }

        [Fact]
        public void ChildRejectsAPathThroughALinkAndSiblingRoots()
        {
            using (var package = new PackageFolder())
            {
                // A plain child is accepted and gives the combined path.
                Assert.Equal(package.At("app/data/x"), Paths.Child(package.Root, "app/data/x"));
                Directory.Delete(package.At("app/data"), true);
                // app/data becomes a symbolic link to the temp folder, so the same relative path
                // now leads outside the root.
                Link(Path.GetTempPath(), package.At("app/data"));
                Assert.Throws<IOException>(() => Paths.Child(package.Root, "app/data/x"));
            }
            // /tmp/root2 starts with the string /tmp/root, yet it is a sibling and not inside it.
            Assert.False(Paths.Within("/tmp/root2/x", "/tmp/root"));
        }

        /// <summary>
        /// Backslashes stay literal unless they come before a quote or the closing quote; then they
        /// are doubled, and the quote itself is escaped. For example, a\"b becomes "a\\\"b" and
        /// dir\ becomes "dir\\", while a\b is unchanged.
        /// </summary>
        [Theory]
        [InlineData("plain", "\"plain\"")]
        [InlineData("a b", "\"a b\"")]
        [InlineData("q\"x", "\"q\\\"x\"")]
        [InlineData("a\\\"b", "\"a\\\\\\\"b\"")]
        [InlineData("dir\\", "\"dir\\\\\"")]
        [InlineData("a\\b", "\"a\\b\"")]
        public void QuoteFollowsTheWindowsCommandLineRules(string value, string quoted)
        {
            Assert.Equal(quoted, Paths.Quote(value));
        }

        internal static void Link(string target, string link)
        {
            // Makes link a symbolic link to target with ln -s and waits until it exists.
            System.Diagnostics.Process.Start("ln", "-s " + Paths.Quote(target) + " " + Paths.Quote(link)).WaitForExit();
        }
    }
}
