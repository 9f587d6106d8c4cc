/*
 * Checks the rules applied before anything is installed: patch validation in a manifest, filtering
 * of archive entry paths, and parsing of the archive tool's listing. Patch builds a patch that
 * passes every rule by default, with a 64-character hash, SHA256 and size 10, so each bad case
 * changes only one field.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace SyleVo.Tests {
    public class RulesTests {
        static PatchInfo Patch(string version, string url = null, string hash = null, long size = 10) {
            return new PatchInfo { version = version, updateUrl = url ?? "https://update.sylevo.com/packages/" + version + ".zip", checksum = new HashInfo { value = hash ?? new string('a', 64), hashingAlgorithm = "SHA256" }, size = size };
        }

        [Fact]
        public void ValidatedPatchesAcceptsAnOrderedReleaseAndTheEmptyOne() {
            var patches = UpdateServer.Release(Patch("1.0.0"), Patch("1.0.1")).ValidatedPatches();
            Assert.Equal(new[] { "1.0.0", "1.0.1" }, patches.ConvertAll(p => p.version));
            // A manifest with no patch list validates to an empty list rather than failing.
            Assert.Empty(new Manifest { version = "0.0.0", status = "online" }.ValidatedPatches());
        }

        /// <summary>
        /// Cases in order: plain http, another host, an explicit port, a path outside /packages/, a
        /// non-archive extension, a two-part version, a short hash, an MD5 algorithm, zero size,
        /// and one byte over Engine.MaxPackage.
        /// </summary>
        public static IEnumerable<object[]> BadPatches() {
            yield return new object[] { Patch("1.0.0", "http://update.sylevo.com/packages/a.zip") };
            yield return new object[] { Patch("1.0.0", "https://evil.example/packages/a.zip") };
            yield return new object[] { Patch("1.0.0", "https://update.sylevo.com:8443/packages/a.zip") };
            yield return new object[] { Patch("1.0.0", "https://update.sylevo.com/files/a.zip") };
            yield return new object[] { Patch("1.0.0", "https://update.sylevo.com/packages/a.exe") };
            yield return new object[] { Patch("1.0") };
            yield return new object[] { Patch("1.0.0", hash: "abc") };
            yield return new object[] { new PatchInfo { version = "1.0.0", updateUrl = "https://update.sylevo.com/packages/a.zip", checksum = new HashInfo { value = new string('a', 64), hashingAlgorithm = "MD5" }, size = 10 } };
            yield return new object[] { Patch("1.0.0", size: 0) };
            yield return new object[] { Patch("1.0.0", size: Engine.MaxPackage + 1) };
        }

        [Theory, MemberData(nameof(BadPatches))]
        public void ValidatedPatchesRefusesAnUnsafePatch(PatchInfo bad) {
            // A valid 0.9.0 patch comes first, and 1.0.0 sorts after it, so the order of the
            // patches alone cannot cause the refusal.
            Assert.Throws<InvalidDataException>(() => UpdateServer.Release(Patch("0.9.0"), bad).ValidatedPatches());
        }

        [Fact]
        public void ValidatedPatchesRefusesDisorderAndAMismatchedLastPatch() {
            Assert.Throws<InvalidDataException>(() => UpdateServer.Release(Patch("1.0.1"), Patch("1.0.0")).ValidatedPatches());
            var release = UpdateServer.Release(Patch("1.0.0"), Patch("1.0.1"));
            // A top-level size of 11 no longer matches the last patch's size of 10.
            release.size = 11;
            Assert.Throws<InvalidDataException>(() => release.ValidatedPatches());
        }

        [Theory]
        [InlineData("Bin\\Game.exe", "Bin/Game.exe")]
        [InlineData("Data/a/b.pak", "Data/a/b.pak")]
        [InlineData("Patch/x.dat", "Patch/x.dat")]
        [InlineData("Start.bat", "Start.bat")]
        public void SafeRelativeAcceptsTheClientFolders(string entry, string expected) {
            // Backslash or slash input both come back with the platform's own separator.
            Assert.Equal(expected.Replace('/', Path.DirectorySeparatorChar), Engine.SafeRelative(entry));
        }

        /// <summary>
        /// Refused cases: climbing out with "..", a rooted path, a drive-relative path, the
        /// launcher's own data folder, a folder outside the client, a root file that is not
        /// allowed, and the reserved device name CON.
        /// </summary>
        [Theory]
        [InlineData("Bin/../Accounts/a")]
        [InlineData("/Bin/a")]
        [InlineData("C:Bin/a")]
        [InlineData("Patch/.sylevo/state.json")]
        [InlineData("Accounts/a.dat")]
        [InlineData("launcher.exe")]
        [InlineData("Data/CON.txt")]
        public void SafeRelativeRefusesUnsafeEntries(string entry) {
            Assert.Throws<InvalidDataException>(() => Engine.SafeRelative(entry));
        }

        [Fact]
        public void ParseRarListingMarksFoldersAndRefusesLinksPasswordsAndVolumes() {
            // The listing is made of key = value blocks separated by blank lines; a folder shows
            // up as "Folder = +" or as an Attributes value starting with D.
            var items = Engine.ParseRarListing("Path = Bin\nSize = 0\nFolder = +\n\nPath = Data\nSize = 0\nAttributes = D....\n\nPath = Bin/a.dll\nSize = 3\nAttributes = A -rw-r--r--\n");
            Assert.Equal(new[] { true, true, false }, items.ConvertAll(i => i.Directory));
            Assert.Equal(3, items[2].Size);
            // Each line is appended to an otherwise valid item: a symbolic link, encryption, a
            // multi-volume archive, and a Unix mode starting with l.
            foreach (string bad in new[] { "Symbolic Link = ../x", "Encrypted = +", "Split After = +", "Attributes = A lrwxrwxrwx" })
                Assert.Throws<InvalidDataException>(() => Engine.ParseRarListing("Path = Bin/a\nSize = 1\n" + bad));
        }
    }
}
