using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using MemoLex.Packaging;

namespace MemoLex.Packaging.Tests
{
    /// <summary>
    /// A package folder laid out as the package step lays it out, in a temp folder: the launcher,
    /// the library and the uninstaller from this build, and app/ with a stand-in app that records
    /// how it was started.
    /// </summary>
    sealed class PackageFolder : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps packages apart within the run.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "MemoLex.Package." + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// With withApp false, app/MemoLex.exe is listed in the manifest but missing on disk.
        /// </summary>
        public PackageFolder(bool withApp = true)
        {
            string build = AppDomain.CurrentDomain.BaseDirectory;
            Directory.CreateDirectory(Path.Combine(Root, "app", "data"));
            // The built launcher becomes MemoLex.exe at the root, the name the tests run.
            File.Copy(Path.Combine(build, "MemoLex.Launcher.exe"), Path.Combine(Root, "MemoLex.exe"));
            File.Copy(Path.Combine(build, "MemoLex.dll"), Path.Combine(Root, "MemoLex.dll"));
            File.Copy(Path.Combine(build, "Uninstall.exe"), Path.Combine(Root, "Uninstall.exe"));
            File.WriteAllText(Path.Combine(Root, "app", "data", "dictionary.index.tsv"), "apple\t0\t2\n");
            if (withApp)
            {
                // The stand-in writes its folder and each argument on a line, then exits with 7.
                string app = Path.Combine(Root, "app", "MemoLex.exe");
                // The script records its working folder, the extraction folder variable and each
                // argument in started.txt, then exits 7.
                File.WriteAllText(app, "#!/bin/sh\npwd > started.txt\necho \"$DOTNET_BUNDLE_EXTRACT_BASE_DIR\" >> started.txt\nfor a in \"$@\"; do printf '%s\\n' \"$a\" >> started.txt; done\nexit 7\n");
                // Without the execute bit the launcher could not start the script.
                System.Diagnostics.Process.Start("chmod", "+x " + Paths.Quote(app)).WaitForExit();
            }
            else File.WriteAllText(Path.Combine(Root, "app", "MemoLex.exe"), "listed, then removed");
            // The manifest lists every file present at this point with its current hash, so a
            // fresh package is always valid.
            WriteManifest(Files().Select(path => new PackageFile { Path = path, Sha256 = PackageManifest.Hash(Path.Combine(Root, path)) }));
            // Deleting after the manifest is written leaves a listed file absent.
            if (!withApp) File.Delete(Path.Combine(Root, "app", "MemoLex.exe"));
        }

        public IEnumerable<string> Files()
        {
            return Directory.GetFiles(Root, "*", SearchOption.AllDirectories)
                .Select(path => path.Substring(Root.Length + 1).Replace('\\', '/'))
                .Where(path => path != "app/package.json" && !path.EndsWith("started.txt"));
        }

        /// <summary>
        /// The defaults give a valid manifest; tests pass another schema or product to make one
        /// Read rejects.
        /// </summary>
        public void WriteManifest(IEnumerable<PackageFile> files, int schema = 1, string product = PackageManifest.Identity)
        {
            var manifest = new PackageManifest { ProductId = product, Version = "1.0.0", Schema = schema, Files = files.ToArray() };
            using (FileStream stream = File.Create(Path.Combine(Root, "app", "package.json")))
                new DataContractJsonSerializer(typeof(PackageManifest)).WriteObject(stream, manifest);
        }

        public string At(string relative)
        {
            return Path.Combine(Root, relative);
        }

        public void Dispose()
        {
            if (Directory.Exists(Root)) Directory.Delete(Root, true);
        }
    }
}
