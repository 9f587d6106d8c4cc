/*
 * Provides the shared test environment. It runs a python3 server process over a temporary web
 * folder and has helpers for temp folders, client folders, packages with their real size and
 * SHA-256, manifests built from patches, and a progress recorder. The constructor blocks until the
 * server prints its first line of output, so tests run only after the process has started serving.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;

namespace SyleVo.Tests {
    // Runs the update-server stand-in (stubs/update-server/serve.py) on a temporary folder for one test class.
    public sealed class UpdateServer : IDisposable {
        /// <summary>
        /// Found once for the whole run by walking up from the test binary folder.
        /// </summary>
        static readonly string Repo = FindRepo();
        public readonly string Web = Temp();
        readonly Process server;
        public UpdateServer() {
            Directory.CreateDirectory(Path.Combine(Web, "packages"));
            server = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Repo, "stubs", "update-server", "serve.py") + "\" \"" + Web + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            server.StandardOutput.ReadLine();
        }
        /// <summary>
        /// Kills the server and waits for it to exit, so the process does not outlive the test
        /// class.
        /// </summary>
        public void Dispose() { server.Kill(); server.WaitForExit(); }
        /// <summary>
        /// The trailing separator is trimmed first so GetDirectoryName yields the parent rather
        /// than the same folder.
        /// </summary>
        static string FindRepo() { string d = AppDomain.CurrentDomain.BaseDirectory; while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d.TrimEnd(Path.DirectorySeparatorChar)); return d; }
        /// <summary>
        /// A GUID without hyphens gives each call its own folder name.
        /// </summary>
        public static string Temp() { string d = Path.Combine(Path.GetTempPath(), "sylevo-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }

        // Writes the files into a package under /packages/ and returns the patch that names it, with its real size and SHA-256.
        public PatchInfo Package(string version, string name, Dictionary<string, string> files) {
            string path = Path.Combine(Web, "packages", name);
            // Names ending in .zip are written with ZipArchive; any other name is built by 7zz as
            // a 7z archive from a staging folder.
            if (name.EndsWith(".zip"))
                using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
                    foreach (var f in files) using (var w = new StreamWriter(zip.CreateEntry(f.Key).Open())) w.Write(f.Value);
            else {
                string staging = Temp();
                foreach (var f in files) { string target = Path.Combine(staging, f.Key); Directory.CreateDirectory(Path.GetDirectoryName(target)); File.WriteAllText(target, f.Value); }
                // Only the top-level Bin and Data folders are added, so files elsewhere in the map
                // are left out. Output is read to the end before WaitForExit, so a full pipe
                // cannot block the tool.
                using (Process p = Process.Start(new ProcessStartInfo("7zz", "a -t7z \"" + path + "\" Bin Data") { UseShellExecute = false, WorkingDirectory = staging, RedirectStandardOutput = true })) { p.StandardOutput.ReadToEnd(); p.WaitForExit(); }
            }
            // Size and hash are taken from the file on disk, so they match the bytes the server
            // serves.
            return new PatchInfo { version = version, updateUrl = "https://update.sylevo.com/packages/" + name, size = new FileInfo(path).Length, checksum = new HashInfo { value = Engine.Sha256(path), hashingAlgorithm = "SHA256" } };
        }
        public static Manifest Release(params PatchInfo[] patches) {
            // The manifest's top-level version, URL, checksum and size are copied from the last
            // patch, and at least one patch is required.
            var last = patches[patches.Length - 1];
            return new Manifest { version = last.version, updateUrl = last.updateUrl, checksum = last.checksum, size = last.size, status = "online", patches = new List<PatchInfo>(patches) };
        }
        // A client folder with Bin/Game.exe, Data/a.txt ("old") and Patch.
        public static string Client() {
            string root = Temp();
            Directory.CreateDirectory(Path.Combine(root, "Bin")); Directory.CreateDirectory(Path.Combine(root, "Data")); Directory.CreateDirectory(Path.Combine(root, "Patch"));
            File.WriteAllText(Path.Combine(root, "Bin", "Game.exe"), "game");
            File.WriteAllText(Path.Combine(root, "Data", "a.txt"), "old");
            return root;
        }
    }

    public sealed class Percents : IProgress<UpdateProgress> {
        public readonly List<double> Seen = new List<double>();
        /// <summary>
        /// Locks the list because progress may be reported from other threads.
        /// </summary>
        public void Report(UpdateProgress value) { lock (Seen) Seen.Add(value.Percent); }
    }
}
