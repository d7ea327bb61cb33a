/*
 * Tests for the R0Installer updater, run both as a process and by calling UpdateManager directly,
 * against a Site fixture that serves a release listing and patch packages and supplies install and
 * temp folders. Each test builds a fresh Site, picks a starting version, runs one update and
 * checks the results: printed status, which executable gets started, the final file contents, the
 * server's request log, and whether the anti-cheat hold file is present. Failure cases check that
 * the install folder is left byte-for-byte unchanged.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace R0Installer.Tests
{
    public class UpdateJobTests
    {
        /// <summary>
        /// Full installer lines carry one version and patch lines carry a from and a to version,
        /// giving the client chain 1.0.0 → 1.1.0 → 2.0.0; for example, an install at 1.0.0 needs
        /// c1.zip and then c2.zip.
        /// </summary>
        private const string Releases =
            "client 2.0.0 client_setup.exe\n" +
            "ac 1.5.0 ac_setup.exe\n" +
            "client_patch 1.0.0 1.1.0 c1.zip\n" +
            "client_patch 1.1.0 2.0.0 c2.zip\n" +
            "ac_patch 1.4.0 1.5.0 ac.zip\n";

        /// <summary>
        /// A package is built for each patch named in Releases, with the same from and to versions,
        /// so every listed download exists on the server.
        /// </summary>
        private static Site NewSite()
        {
            Site site = new Site(Releases);
            site.Package("c1.zip", "1.0.0", "1.1.0");
            site.Package("c2.zip", "1.1.0", "2.0.0");
            site.Package("ac.zip", "1.4.0", "1.5.0");
            return site;
        }

        /// <summary>
        /// A successful update must leave the target's game data and notes and must remove old.txt.
        /// </summary>
        private static void AssertUpdatedTo(Site site, string version)
        {
            Assert.Equal(Site.Data(version), File.ReadAllBytes(Path.Combine(site.Install, "data", "game.dat")));
            Assert.Equal("notes " + version, File.ReadAllText(Path.Combine(site.Install, "notes.txt")));
            Assert.False(File.Exists(Path.Combine(site.Install, "old.txt")));
        }

        [Fact]
        public void CurrentVersionPrintsOk()
        {
            using (Site site = NewSite())
            {
                // The argument equals the newest client version, 2.0.0, so no work is expected;
                // Trim drops the trailing line break from the output.
                Assert.Equal("OK", site.Run("R0Installer.exe", "update 2.0.0").Trim());
            }
        }

        [Fact]
        public void FullUpdateStartsTheDownloadedInstaller()
        {
            using (Site site = NewSite())
            {
                // No patch starts at 0.9, so the full client installer is expected to be launched
                // from the temp folder.
                site.Run("R0Installer.exe", "update 0.9");
                Assert.Equal(new[] { "client_setup.exe" }, Site.Started(site.Temp, 1));
            }
        }

        [Fact]
        public void IncrementalUpdatePatchesTheInstallFolderAndRelaunches()
        {
            using (Site site = NewSite())
            {
                site.InstallVersion("1.1.0");
                site.Run("R0Installer.exe", "update 1.1.0");
                AssertUpdatedTo(site, "2.0.0");
                Assert.Equal(new[] { "R0对战平台.exe" }, Site.Started(site.Install, 1));
            }
        }

        [Fact]
        public void MultiStepUpdateAppliesEachPackageInOrder()
        {
            using (Site site = NewSite())
            {
                site.InstallVersion("1.0.0");
                site.Run("R0Installer.exe", "update 1.0.0");
                AssertUpdatedTo(site, "2.0.0");
                // Only .zip requests are compared, and their order shows that c1 is fetched before
                // c2 and that each is fetched only once.
                Assert.Equal(new[] { "GET /files/c1.zip", "GET /files/c2.zip" }, site.Server.Requests.Where(r => r.EndsWith(".zip")));
                Assert.Equal(new[] { "R0对战平台.exe" }, Site.Started(site.Install, 1));
            }
        }

        [Fact]
        public void AntiCheatUpdateHoldsWhileWorkingAndRelaunchesGuard()
        {
            using (Site site = NewSite())
            {
                site.InstallVersion("1.4.0");
                string holdFile = Path.Combine(site.Temp, "ac.hold_install");
                bool held = false;
                // held becomes true if any call to the callback during the run sees the hold file.
                site.Run("R0Installer.exe", "update_ac 1.4.0", () => held |= File.Exists(holdFile));
                Assert.True(held);
                Assert.False(File.Exists(holdFile));
                AssertUpdatedTo(site, "1.5.0");
                Assert.Equal(new[] { "R0Guard.exe" }, Site.Started(site.Install, 1));
            }
        }

        [Fact]
        public void FailedAntiCheatUpdateReleasesTheHold()
        {
            using (Site site = NewSite())
            {
                // The install is at 1.0.0, below the ac patch's 1.4.0 start, so the full
                // anti-cheat setup is needed; deleting it makes the update fail.
                File.Delete(Path.Combine(site.Served, "ac_setup.exe"));
                site.Run("R0Installer.exe", "update_ac 1.0.0");
                Assert.False(File.Exists(Path.Combine(site.Temp, "ac.hold_install")));
            }
        }

        [Fact]
        public void UnreachableCheckPrintsError()
        {
            using (Site site = NewSite())
            {
                // Stopping the server makes the release check fail.
                site.Server.Stop();
                Assert.Equal("ERROR", site.Run("R0Installer.exe", "update 1.0.0").Trim());
            }
        }

        [Fact]
        public void PackageThatDoesNotFitLeavesTheInstalledFiles()
        {
            using (Site site = NewSite())
            {
                site.InstallVersion("1.0.0");
                string before = Site.Snapshot(site.Install);
                // The files are those of 1.0.0 while the argument claims 1.1.0, so c2.zip is
                // applied to contents it was not built from.
                site.Run("R0Installer.exe", "update 1.1.0");
                Assert.Equal(before, Site.Snapshot(site.Install));
            }
        }

        [Theory]
        [InlineData("new_hash")]
        [InlineData("new_size")]
        [InlineData("hash")]
        public async Task PackageWithAWrongResultChangesNothing(string spoiled)
        {
            using (Site site = NewSite())
            {
                // spoiled names the value in bad.zip that is made wrong; each of the three cases
                // must leave the install unchanged.
                site.Package("bad.zip", "1.0.0", "1.1.0", spoiled);
                site.InstallVersion("1.0.0");
                string before = Site.Snapshot(site.Install);
                Assert.False(await new UpdateManager(UpdateMode.MainProgram).PerformIncrementalUpdate(site.Url("files/bad.zip"), site.Install));
                Assert.Equal(before, Site.Snapshot(site.Install));
            }
        }

        [Fact]
        public async Task MultiStepUpdateStopsAtTheFirstFailure()
        {
            using (Site site = NewSite())
            {
                site.InstallVersion("1.0.0");
                // The order is reversed: c2.zip expects 1.1.0 but the install is at 1.0.0, so the
                // first step fails and c1.zip must never be requested.
                var updates = new List<IncrementalUpdate>
                {
                    new IncrementalUpdate { download_url = site.Url("files/c2.zip") },
                    new IncrementalUpdate { download_url = site.Url("files/c1.zip") }
                };
                Assert.False(await new UpdateManager(UpdateMode.MainProgram).PerformMultiIncrementalUpdate(updates, site.Install));
                Assert.DoesNotContain("GET /files/c1.zip", site.Server.Requests);
            }
        }
    }
}
