/*
 * Copies four embedded tool files into a per-user folder, or into a given directory, and returns
 * that folder. Each file is compared with its embedded copy by SHA-256 and rewritten only when it
 * is missing or different. The write goes through a uniquely named temp file before the target is
 * replaced. Engine.AssertNoLinks is called on the folder and on each target before writing.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace SyleVo {
    public static class RuntimeAssets {
        public static string EnsureTools(string directory = null) {
            string folder = directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyleVo", "Tools", "7zip-26.03");
            Engine.AssertNoLinks(folder);
            Directory.CreateDirectory(folder);
            string[] files = { "7z.exe", "7z.dll", "7-Zip-License.txt", "7-Zip-Readme.txt" };
            foreach (string file in files) {
                string target = Path.Combine(folder, file);
                Engine.AssertNoLinks(target);
                using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream("tools." + file)) {
                    if (source == null) throw new IOException("Thiếu tài nguyên launcher: " + file);
                    string expected;
                    using (SHA256 hasher = SHA256.Create()) expected = BitConverter.ToString(hasher.ComputeHash(source)).Replace("-", "");
                    if (File.Exists(target) && Engine.Sha256(target) == expected) continue;
                    // Hashing read the resource stream to its end, so it is rewound before
                    // copying.
                    source.Position = 0;
                    string temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    try {
                        using (FileStream output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write)) {
                            source.CopyTo(output);
                            output.Flush(true);
                        }
                        // File.Replace swaps in an existing target, and Move is used when none
                        // exists. The finally block deletes the temp file only if it is still
                        // there after a failure.
                        if (File.Exists(target)) File.Replace(temp, target, null);
                        else File.Move(temp, target);
                    } finally {
                        if (File.Exists(temp)) File.Delete(temp);
                    }
                }
            }
            return folder;
        }
    }
}
