using System;
using System.IO;
using System.Linq;
using Xunit;

namespace R0Installer.Tests
{
    public class InstallJobTests
    {
        private const string Releases =
            "client 2.0.0 client_setup.exe\n" +
            "ac 1.5.0 ac_setup.exe\n" +
            "runtime vc_redist.exe\n" +
            "threads 4\n";

        /// <summary>
        /// The served vc_redist.exe is logged under this name with these arguments, so it is run as
        /// VC_redist.x64.exe.
        /// </summary>
        private const string Runtime = "VC_redist.x64.exe /install /passive /norestart";

        /// <summary>
        /// The exe name alone picks the mode, and each row lists the programs that mode must start,
        /// in order.
        /// </summary>
        [Theory]
        [InlineData("R0Installer.exe", new[] { Runtime, "r0_guard.exe", "r0_arena_v2.0.0.exe" })]
        [InlineData("R0ClientInstaller_x64.exe", new[] { "r0_arena_v2.0.0.exe" })]
        [InlineData("R0AcInstaller.exe", new[] { Runtime, "r0_guard.exe" })]
        public void EachModeRunsItsSteps(string exeName, string[] started)
        {
            using (Site site = new Site(Releases))
            {
                site.Run(exeName, "");
                Assert.Equal(started, Site.Started(site.Temp, started.Length));
                if (started.Contains("r0_arena_v2.0.0.exe"))
                {
                    Assert.Equal(File.ReadAllBytes(Path.Combine(site.Served, "client_setup.exe")),
                        File.ReadAllBytes(Path.Combine(site.Temp, "r0_arena_v2.0.0.exe")));
                }
            }
        }

        /// <summary>
        /// When a HEAD answer gives the length and ranges are honoured, the file comes in three
        /// ranged GETs. Without the length it comes in one plain GET.
        /// </summary>
        [Theory]
        [InlineData(true, true, 3, 0)]
        [InlineData(false, true, 0, 1)]
        [InlineData(true, false, 9, 1)] // three tries of each of three chunks, then one plain GET
        public void LargeFileComesDownByteForByte(bool headLength, bool ranges, int rangedRequests, int plainRequests)
        {
            using (Site site = new Site(Releases, headLength))
            {
                site.Server.Ranges = ranges;
                // The stand-in exe still runs with data after it, so it can stand for a large installer.
                string served = Path.Combine(site.Served, "client_setup.exe");
                // 25 MiB of padding from a fixed seed, so the served file is the same on every
                // run.
                byte[] padding = new byte[25 * 1024 * 1024];
                new Random(7).NextBytes(padding);
                using (FileStream stream = new FileStream(served, FileMode.Append)) stream.Write(padding, 0, padding.Length);

                site.Run("R0ClientInstaller.exe", "");
                Assert.Equal(new[] { "r0_arena_v2.0.0.exe" }, Site.Started(site.Temp, 1));
                Assert.Equal(File.ReadAllBytes(served), File.ReadAllBytes(Path.Combine(site.Temp, "r0_arena_v2.0.0.exe")));
                var downloads = site.Server.Requests.Where(r => r.StartsWith("GET /files/client_setup.exe")).ToList();
                Assert.Equal(rangedRequests, downloads.Count(r => r.Contains("bytes=")));
                Assert.Equal(plainRequests, downloads.Count(r => !r.Contains("bytes=")));
            }
        }
    }
}
