/*
 * Exercises the update engine end to end against one shared update server: each test builds a
 * fresh client folder with Client(), publishes packages through server.Package, and then checks
 * files on disk and InstalledVersion. The fixture is created once per test class, so all tests
 * share one server process and one web folder. Each test uses its own package names so they do not
 * overwrite each other. The tests cover manifest fetching, ordered installs and repair, refusing
 * corrupt or unsafe packages, rollback, archives read through the bundled tool, tool unpacking,
 * client validation, game launch and locking.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SyleVo.Tests {
    public class EngineTests : IClassFixture<UpdateServer> {
        readonly UpdateServer server;
        public EngineTests(UpdateServer server) { this.server = server; }
        /// <summary>
        /// Takes alternating path and content arguments, so it expects an even count;
        /// Files("Data/a.txt", "new") gives one entry, and a repeated path keeps its last content.
        /// </summary>
        static Dictionary<string, string> Files(params string[] pairs) { var d = new Dictionary<string, string>(); for (int i = 0; i < pairs.Length; i += 2) d[pairs[i]] = pairs[i + 1]; return d; }
        static string Read(string root, string path) { return File.ReadAllText(Path.Combine(root, path)); }

        [Fact]
        public async Task FetchManifestReturnsTheServedRelease() {
            var release = UpdateServer.Release(server.Package("1.0.0", "fetch-1.zip", Files("Data/a.txt", "new")));
            // A non-ASCII marquee text checks that text comes through serialization and the
            // download unchanged.
            release.marqueeText = "Chào mừng";
            // The manifest is written as config.json at the web root, and FetchManifest must
            // return exactly what was written there.
            File.WriteAllText(Path.Combine(server.Web, "config.json"), Engine.Json.Serialize(release));
            Manifest fetched = await Engine.FetchManifest(CancellationToken.None);
            Assert.Equal(new[] { "1.0.0", "online", "Chào mừng" }, new[] { fetched.version, fetched.status, fetched.marqueeText });
            // Release copies the last patch's checksum to the top level, and with a single patch
            // the first validated patch must carry that same value.
            Assert.Equal(release.checksum.value, fetched.ValidatedPatches()[0].checksum.value);
        }

        [Fact]
        public async Task UpdateInstallsEachNewerPatchInOrderAndRepairPutsFilesBack() {
            string root = UpdateServer.Client();
            // Both packages write Data/a.txt, so a final content of "second" shows they were
            // applied in order; Bin/b.dll exists only in the second package.
            var release = UpdateServer.Release(server.Package("1.0.0", "update-1.zip", Files("Data/a.txt", "first")), server.Package("1.0.1", "update-2.zip", Files("Data/a.txt", "second", "Bin/b.dll", "added")));
            var engine = new Engine(root, null);
            var progress = new Percents();
            await engine.Update(release, false, progress, CancellationToken.None);
            Assert.Equal(new[] { "second", "added", "1.0.1" }, new[] { Read(root, "Data/a.txt"), Read(root, "Bin/b.dll"), engine.InstalledVersion });
            // The last progress report must be exactly 100.
            Assert.Equal(100, progress.Seen[progress.Seen.Count - 1]);
            // The installed file is changed by hand, and the second argument is then true. The
            // file must get its packaged content back even though 1.0.1 is already installed.
            File.WriteAllText(Path.Combine(root, "Bin", "b.dll"), "changed by hand");
            await engine.Update(release, true, null, CancellationToken.None);
            Assert.Equal("added", Read(root, "Bin/b.dll"));
        }

        [Fact]
        public async Task UpdateRefusesABadChecksumAndAnUnsafeEntryWithoutTouchingTheClient() {
            string root = UpdateServer.Client();
            var engine = new Engine(root, null);
            var corrupt = server.Package("1.0.0", "corrupt.zip", Files("Data/a.txt", "new"));
            // The package is overwritten with 'x' characters of the same length, so the size still
            // matches and only the SHA-256 check can catch it.
            File.WriteAllText(Path.Combine(server.Web, "packages", "corrupt.zip"), new string('x', (int)corrupt.size));
            // Accounts/x.dat lies outside the client folders SafeRelative allows, so the whole
            // package must be refused even though Data/a.txt is acceptable.
            var unsafeEntry = server.Package("1.0.0", "unsafe.zip", Files("Data/a.txt", "new", "Accounts/x.dat", "stolen"));
            foreach (var patch in new[] { corrupt, unsafeEntry }) {
                await Assert.ThrowsAsync<InvalidDataException>(() => engine.Update(UpdateServer.Release(patch), false, null, CancellationToken.None));
                // After each refusal the old content and version 0.0.0 must remain, which shows no
                // part of the package was applied.
                Assert.Equal(new[] { "old", "0.0.0" }, new[] { Read(root, "Data/a.txt"), engine.InstalledVersion });
            }
            Assert.False(Directory.Exists(Path.Combine(root, "Accounts")));
        }

        [Fact]
        public async Task AnInterruptedInstallIsRolledBack() {
            string root = UpdateServer.Client();
            var engine = new Engine(root, null);
            // The hook throws on the call with index 1, so the install fails after it has started
            // applying files.
            engine.ApplyTestHook = i => { if (i == 1) throw new IOException("cut off"); };
            var release = UpdateServer.Release(server.Package("1.0.0", "cut.zip", Files("Data/a.txt", "new", "Data/b.txt", "added")));
            await Assert.ThrowsAsync<IOException>(() => engine.Update(release, false, null, CancellationToken.None));
            Assert.Equal(new[] { "old", "0.0.0" }, new[] { Read(root, "Data/a.txt"), engine.InstalledVersion });
            Assert.False(File.Exists(Path.Combine(root, "Data", "b.txt")));
            // After the rollback, neither the new file nor the transaction record in Patch/.sylevo
            // may remain.
            Assert.False(File.Exists(Path.Combine(root, "Patch", ".sylevo", "transaction.json")));
        }

        [Fact]
        public async Task UpdateInstallsARarPackageThroughTheBundled7Zip() {
            string root = UpdateServer.Client();
            // EnsureTools unpacks the archive tool into a temp folder and hands that folder to the
            // engine. A non-zip name makes Package build the archive with 7zz, and the nested
            // Bin/sub/c.dll checks that deeper folders are created.
            var engine = new Engine(root, RuntimeAssets.EnsureTools(UpdateServer.Temp()));
            var release = UpdateServer.Release(server.Package("1.0.0", "rar-1.rar", Files("Data/a.txt", "from rar", "Bin/sub/c.dll", "deep")));
            await engine.Update(release, false, null, CancellationToken.None);
            Assert.Equal(new[] { "from rar", "deep", "1.0.0" }, new[] { Read(root, "Data/a.txt"), Read(root, "Bin/sub/c.dll"), engine.InstalledVersion });
        }

        [Fact]
        public void EnsureToolsUnpacksTheFourFilesOnce() {
            string folder = UpdateServer.Temp();
            RuntimeAssets.EnsureTools(folder);
            var names = new[] { "7z.exe", "7z.dll", "7-Zip-License.txt", "7-Zip-Readme.txt" };
            var written = Array.ConvertAll(names, n => File.GetLastWriteTimeUtc(Path.Combine(folder, n)));
            // The pause lets a rewrite get a later timestamp, so equal write times prove the
            // second call left all four files alone.
            Thread.Sleep(20);
            RuntimeAssets.EnsureTools(folder);
            Assert.Equal(written, Array.ConvertAll(names, n => File.GetLastWriteTimeUtc(Path.Combine(folder, n))));
        }

        [Fact]
        public void AClientFolderNeedsBinGameExeDataAndPatch() {
            string root = UpdateServer.Client();
            Assert.True(new Engine(root, null).ValidClient);
            // With the Patch folder gone, the same root is no longer a valid client.
            Directory.Delete(Path.Combine(root, "Patch"));
            Assert.False(new Engine(root, null).ValidClient);
        }

        [Fact]
        public void LaunchGameStartsGameExeWithFlInBin() {
            string root = UpdateServer.Client(), game = Path.Combine(root, "Bin", "Game.exe"), played = Path.Combine(root, "played.txt");
            // Game.exe becomes a shell script that records its arguments and working folder. It
            // writes to a .tmp file and renames it, so the poll below never reads a half-written
            // line.
            File.WriteAllText(game, "#!/bin/sh\necho \"$@ $PWD\" > \"" + played + ".tmp\" && mv \"" + played + ".tmp\" \"" + played + "\"\n");
            Process.Start("chmod", "+x \"" + game + "\"").WaitForExit();
            new Engine(root, null).LaunchGame();
            // Polls up to 100 times at 100 ms, about ten seconds, because LaunchGame returns
            // without waiting for the game.
            for (int i = 0; i < 100 && !File.Exists(played); i++) Thread.Sleep(100);
            // The game must get the argument -fl and run with Bin as its working folder.
            Assert.Equal("-fl " + Path.Combine(root, "Bin"), File.ReadAllText(played).Trim());
        }

        [Fact]
        public async Task EngineRefusesASecondLauncherANewerClientAndTwoLauncherDataFolders() {
            string root = UpdateServer.Client();
            var engine = new Engine(root, null);
            string refusal = null;
            // During the update, the hook has a second Engine on the same root try to take the
            // lock, and it keeps the IOException message, which must be the exact refusal text.
            engine.ApplyTestHook = i => { try { new Engine(root, null).RecoverWithLock(); } catch (IOException e) { refusal = e.Message; } };
            var release = UpdateServer.Release(server.Package("1.0.0", "lock.zip", Files("Data/a.txt", "new")));
            await engine.Update(release, false, null, CancellationToken.None);
            Assert.Equal("Một launcher khác đang cập nhật client này.", refusal);

            // Recording 2.0.0 as installed makes the client newer than the 1.0.0 release, and
            // Update must refuse that.
            File.WriteAllText(Path.Combine(root, "Patch", ".sylevo", "state.json"), "{\"version\":\"2.0.0\"}");
            await Assert.ThrowsAsync<InvalidDataException>(() => engine.Update(release, false, null, CancellationToken.None));

            string legacy = UpdateServer.Client();
            Directory.CreateDirectory(Path.Combine(legacy, ".sylevo"));
            // State is placed in .sylevo at the client root; RecoverWithLock must carry the
            // version over to the engine and remove the old folder.
            File.WriteAllText(Path.Combine(legacy, ".sylevo", "state.json"), "{\"version\":\"1.0.0\"}");
            var moved = new Engine(legacy, null);
            moved.RecoverWithLock();
            Assert.Equal("1.0.0", moved.InstalledVersion);
            Assert.False(Directory.Exists(Path.Combine(legacy, ".sylevo")));
            // Recreating the root .sylevo folder while the data folder already exists leaves two
            // data folders, which RecoverWithLock must refuse.
            Directory.CreateDirectory(Path.Combine(legacy, ".sylevo"));
            Assert.Throws<IOException>(() => moved.RecoverWithLock());
        }
    }
}
