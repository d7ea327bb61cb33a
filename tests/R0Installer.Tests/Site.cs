using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

// The jobs start other programs and kill some by name, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace R0Installer.Tests
{
    /// <summary>
    /// One run's world: a served folder behind the stand-in server, an install folder holding the
    /// built exe, and a temp folder of its own (TMPDIR).
    /// </summary>
    public sealed class Site : IDisposable
    {
        private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

        public readonly string Root, Served, Install, Temp;
        public readonly StubServer Server;
        private readonly int port;

        public Site(string releases, bool headLength = true)
        {
            Root = Path.Combine(Path.GetTempPath(), "r0test_" + Guid.NewGuid().ToString("N"));
            Served = Directory.CreateDirectory(Path.Combine(Root, "srv")).FullName;
            Install = Directory.CreateDirectory(Path.Combine(Root, "install")).FullName;
            Temp = Directory.CreateDirectory(Path.Combine(Root, "tmp")).FullName;
            foreach (string name in new[] { "client_setup.exe", "ac_setup.exe", "vc_redist.exe" })
            {
                File.Copy(Path.Combine(Bin, "StubExe.exe"), Path.Combine(Served, name));
            }
            File.WriteAllText(Path.Combine(Served, "releases.txt"), releases);

            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Server = new StubServer(Served, port) { HeadLength = headLength };
            Server.Start();
        }

        public string Url(string path) => $"http://127.0.0.1:{port}/{path}";

        /// <summary>Installs the data file of a version, an old file and the programs to relaunch.</summary>
        public void InstallVersion(string version)
        {
            Directory.CreateDirectory(Path.Combine(Install, "data"));
            File.WriteAllBytes(Path.Combine(Install, "data", "game.dat"), Data(version));
            File.WriteAllText(Path.Combine(Install, "old.txt"), "old");
            File.Copy(Path.Combine(Bin, "StubExe.exe"), Path.Combine(Install, "R0对战平台.exe"));
            File.Copy(Path.Combine(Bin, "StubExe.exe"), Path.Combine(Install, "R0Guard.exe"));
            CopyProgram("R0Installer.exe");
        }

        private void CopyProgram(string exeName)
        {
            File.Copy(Path.Combine(Bin, "R0Installer.exe"), Path.Combine(Install, exeName), true);
            File.Copy(Path.Combine(Bin, "ICSharpCode.SharpZipLib.dll"), Path.Combine(Install, "ICSharpCode.SharpZipLib.dll"), true);
        }

        public static byte[] Data(string version)
        {
            StringBuilder text = new StringBuilder();
            for (int i = 0; i < 300; i++) text.Append($"record {i * i % 97} of game data {version}\n");
            return Encoding.UTF8.GetBytes(text.ToString());
        }

        /// <summary>
        /// Serves a patch package from one version to the next: data/game.dat by a bsdiff patch,
        /// notes.txt new, old.txt deleted. spoil names a manifest field to give a wrong value.
        /// </summary>
        public void Package(string file, string from, string to, string spoil = null)
        {
            string oldFile = Path.Combine(Root, "old.bin"), newFile = Path.Combine(Root, "new.bin"), patch = Path.Combine(Root, "patch.bin");
            File.WriteAllBytes(oldFile, Data(from));
            File.WriteAllBytes(newFile, Data(to));
            Process bsdiff = Process.Start(new ProcessStartInfo("bsdiff", $"\"{oldFile}\" \"{newFile}\" \"{patch}\"") { UseShellExecute = false });
            bsdiff.WaitForExit();
            Assert.Equal(0, bsdiff.ExitCode);

            byte[] notes = Encoding.UTF8.GetBytes("notes " + to);
            var modified = new Dictionary<string, object>
            {
                { "path", "data/game.dat" }, { "patch_file", "patches/game.dat.diff" },
                { "old_hash", Md5(Data(from)) }, { "new_hash", Md5(Data(to)).ToUpperInvariant() }, { "new_size", Data(to).Length }
            };
            var added = new Dictionary<string, object> { { "path", "notes.txt" }, { "hash", Md5(notes) }, { "size", notes.Length } };
            if (spoil == "new_size") modified[spoil] = Data(to).Length + 1;
            else if (spoil != null) (modified.ContainsKey(spoil) ? modified : added)[spoil] = Md5(new byte[1]);
            var manifest = new Dictionary<string, object>
            {
                { "from_version", from }, { "to_version", to },
                { "modified", new[] { modified } }, { "new_files", new[] { added } }, { "deleted", new[] { "old.txt" } }
            };

            using (ZipArchive zip = ZipFile.Open(Path.Combine(Served, file), ZipArchiveMode.Create))
            {
                Entry(zip, "manifest.json", Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(manifest)));
                Entry(zip, "patches/game.dat.diff", File.ReadAllBytes(patch));
                Entry(zip, "notes.txt", notes);
            }
        }

        private static void Entry(ZipArchive zip, string name, byte[] data)
        {
            using (Stream stream = zip.CreateEntry(name).Open()) stream.Write(data, 0, data.Length);
        }

        private static string Md5(byte[] data)
        {
            using (MD5 md5 = MD5.Create()) return BitConverter.ToString(md5.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Starts the built exe from the install folder under the given name, with mono, as a user
        /// would; poll runs while it works. Returns what it printed.
        /// </summary>
        public string Run(string exeName, string args, Action poll = null)
        {
            CopyProgram(exeName);
            ProcessStartInfo psi = new ProcessStartInfo("mono", $"\"{Path.Combine(Install, exeName)}\" {args}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            psi.EnvironmentVariables["TMPDIR"] = Temp;
            psi.EnvironmentVariables["R0_API_URL"] = Url("index");
            psi.EnvironmentVariables["R0_UPDATE_CHECK_API"] = Url("check?v={0}");
            psi.EnvironmentVariables["R0_UPDATE_CHECK_AC_API"] = Url("check_ac?v={0}");
            using (Process process = Process.Start(psi))
            {
                var output = process.StandardOutput.ReadToEndAsync();
                DateTime deadline = DateTime.Now.AddSeconds(60);
                while (!process.WaitForExit(50))
                {
                    poll?.Invoke();
                    if (DateTime.Now > deadline)
                    {
                        process.Kill();
                        throw new TimeoutException(exeName + " " + args + " did not exit");
                    }
                }
                return output.Result;
            }
        }

        /// <summary>
        /// The lines that the stand-in exe logged in a folder, once count of them are there.
        /// </summary>
        public static string[] Started(string folder, int count)
        {
            string log = Path.Combine(folder, "started.log");
            for (int i = 0; i < 100 && (!File.Exists(log) || File.ReadAllLines(log).Length < count); i++) Thread.Sleep(100);
            return File.Exists(log) ? File.ReadAllLines(log) : new string[0];
        }

        /// <summary>Every file below a folder with its content, to compare before and after.</summary>
        public static string Snapshot(string folder)
        {
            return string.Join("\n", Directory.GetFiles(folder, "*", SearchOption.AllDirectories).OrderBy(f => f)
                .Select(f => f + " " + Md5(File.ReadAllBytes(f))));
        }

        public void Dispose()
        {
            Server.Stop();
            try { Directory.Delete(Root, true); } catch (Exception) { }
        }
    }
}
