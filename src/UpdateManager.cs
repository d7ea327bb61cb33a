/*
 * Checks a version with the update server and carries out the answer: it either starts a
 * downloaded full installer or applies one or more patch packages, in order, to an install folder.
 * CheckForUpdate fills a query template chosen by the mode, and the caller passes the result or
 * its download URLs to one of the Perform methods. Each patch package is downloaded to a temp zip
 * and its manifest read. Every modified file is rebuilt by BsPatch, and every file is checked by
 * MD5 before anything under the install folder is written or deleted. Progress goes out through
 * OnProgress as one 0–100 figure shared evenly between packages, and errors come back as null or
 * false instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using ICSharpCode.SharpZipLib.BZip2;

namespace R0Installer
{
    /// <summary>
    /// Asks the update server what to do for one component and carries it out: a full installer,
    /// or patch packages applied to the installed files.
    /// </summary>
    public class UpdateManager
    {
        private const string USER_AGENT = "r0_installer";

        /// <summary>
        /// Only chooses which check API CheckForUpdate queries; the download and apply methods do
        /// not read it.
        /// </summary>
        private readonly UpdateMode mode;

        /// <summary>
        /// Gets the overall percentage across all packages of one update and a message; the message
        /// is null when a package has been applied.
        /// </summary>
        public Action<int, string> OnProgress;
        /// <summary>
        /// Gets a stage message once, before each download starts.
        /// </summary>
        public Action<string> OnStatus;

        public UpdateManager(UpdateMode mode)
        {
            this.mode = mode;
        }

        public async Task<UpdateCheckResult> CheckForUpdate(string currentVersion)
        {
            try
            {
                // The template's {0} receives the escaped version, so "1.0 beta" is sent as
                // 1.0%20beta.
                string apiTemplate = mode == UpdateMode.AntiCheat ? Program.UpdateCheckAcApi : Program.UpdateCheckApi;
                string url = string.Format(apiTemplate, Uri.EscapeDataString(currentVersion));
                using (WebClient client = CreateClient())
                {
                    string json = await client.DownloadStringTaskAsync(url);
                    return new JavaScriptSerializer().Deserialize<UpdateCheckResult>(json);
                }
            }
            catch (Exception)
            {
                // Network, HTTP and JSON errors all end here, so null means the check could not be
                // made, not that no update exists.
                return null;
            }
        }

        public async Task<bool> PerformFullUpdate(UpdateCheckResult info)
        {
            try
            {
                string fileName = Path.GetFileName(new Uri(info.download_url).LocalPath);
                string savePath = Path.Combine(Path.GetTempPath(), fileName);
                OnStatus?.Invoke("正在下载安装程序...");
                await DownloadFile(info.download_url, savePath, 0, 100, "正在下载安装程序");

                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = savePath;
                // With shell execute the OS opens the file by its association. Process.Start does
                // not wait, so true means the installer was started, not that it finished.
                psi.UseShellExecute = true;
                Process.Start(psi);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public Task<bool> PerformIncrementalUpdate(string downloadUrl, string installPath)
        {
            // A single package counts as 1 of 1, so it gets the whole 0–100 range and no "(i/n)"
            // in its messages.
            return ApplyPackage(downloadUrl, installPath, 0, 1);
        }

        public async Task<bool> PerformMultiIncrementalUpdate(List<IncrementalUpdate> updates, string installPath)
        {
            // Packages go in list order and stop at the first failure; packages applied before it
            // stay applied.
            for (int i = 0; i < updates.Count; i++)
            {
                if (!await ApplyPackage(updates[i].download_url, installPath, i, updates.Count))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Downloads one patch package and applies it. Every file is worked out and checked
        /// against its hash first; installPath is written only when all of them fit.
        /// </summary>
        private async Task<bool> ApplyPackage(string downloadUrl, string installPath, int index, int count)
        {
            // A fresh GUID name keeps repeated runs from sharing a zip; the finally block removes
            // it.
            string packagePath = Path.Combine(Path.GetTempPath(), $"r0_patch_{Guid.NewGuid():N}.zip");
            try
            {
                string step = count > 1 ? $" ({index + 1}/{count})" : "";
                OnStatus?.Invoke($"正在下载更新包{step}...");
                // Each package owns 100/count points, and 80% of them cover its download. For
                // count 3 and index 1: start 33, span 33 and downloadSpan 26. The download reports
                // 33–59, applying starts at 59 and ends at 66. Integer division leaves the last of
                // three packages ending at 99.
                int start = index * 100 / count;
                int span = 100 / count;
                int downloadSpan = span * 8 / 10;
                await DownloadFile(downloadUrl, packagePath, start, downloadSpan, $"正在下载更新包{step}");

                OnProgress?.Invoke(start + downloadSpan, $"正在应用更新包{step}...");
                // Results are held in memory, keyed by manifest path, so nothing is written until
                // every file has passed its checks. A path listed both as modified and as new ends
                // with the new file's bytes.
                Dictionary<string, byte[]> results = new Dictionary<string, byte[]>();
                PatchManifest manifest;
                using (ZipArchive zip = ZipFile.OpenRead(packagePath))
                {
                    // A package without manifest.json makes ReadEntry throw, which the catch turns
                    // into false.
                    manifest = new JavaScriptSerializer().Deserialize<PatchManifest>(
                        Encoding.UTF8.GetString(ReadEntry(zip, "manifest.json")));

                    // A missing modified or new_files list throws here, before anything is
                    // written, and the package fails.
                    foreach (PatchDiffInfo diff in manifest.modified)
                    {
                        // The installed file must exist and match old_hash, so a patch is only
                        // applied to the exact bytes it was made from.
                        byte[] oldData = File.ReadAllBytes(LocalPath(installPath, diff.path));
                        if (!HashMatches(oldData, diff.old_hash)) return false;
                        byte[] newData = BsPatch(oldData, ReadEntry(zip, diff.patch_file));
                        // The rebuilt bytes must match both the declared size and new_hash.
                        if (newData.Length != diff.new_size || !HashMatches(newData, diff.new_hash)) return false;
                        results[diff.path] = newData;
                    }

                    // New files are stored whole in the zip under their own manifest path and are
                    // only hash-checked.
                    foreach (PatchFileInfo file in manifest.new_files)
                    {
                        byte[] data = ReadEntry(zip, file.path);
                        if (!HashMatches(data, file.hash)) return false;
                        results[file.path] = data;
                    }
                }

                // Directories are created for nested paths. An IO error here stops the loop with
                // false, and files already written keep their new content.
                foreach (KeyValuePair<string, byte[]> result in results)
                {
                    string target = LocalPath(installPath, result.Key);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.WriteAllBytes(target, result.Value);
                }
                // Deletions come after the writes, and a file that is already gone is skipped.
                foreach (string deleted in manifest.deleted)
                {
                    string target = LocalPath(installPath, deleted);
                    if (File.Exists(target)) File.Delete(target);
                }

                // Snaps the figure to the end of this package's span, whatever the download last
                // reported.
                OnProgress?.Invoke(start + span, null);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                // Runs on success and on failure; an error deleting the temp zip is swallowed so
                // it cannot change the result.
                try { File.Delete(packagePath); } catch { }
            }
        }

        /// <summary>
        /// Maps the download's 0–100 percent into progressStart..progressStart+progressSpan: with
        /// start 33 and span 26, 50% gives 33 + 26*50/100 = 46.
        /// </summary>
        private async Task DownloadFile(string url, string savePath, int progressStart, int progressSpan, string message)
        {
            using (WebClient client = CreateClient())
            {
                client.DownloadProgressChanged += (s, e) =>
                {
                    OnProgress?.Invoke(progressStart + progressSpan * e.ProgressPercentage / 100, $"{message} {e.ProgressPercentage}%");
                };
                // Download errors are not caught here; they reach the caller's catch.
                await client.DownloadFileTaskAsync(new Uri(url), savePath);
            }
        }

        private WebClient CreateClient()
        {
            WebClient client = new WebClient();
            client.Encoding = Encoding.UTF8;
            client.Headers.Add("User-Agent", USER_AGENT);
            return client;
        }

        private static string LocalPath(string installPath, string relativePath)
        {
            // Manifest paths use '/', so "data/game.dat" becomes data\game.dat under the install
            // folder on Windows.
            return Path.Combine(installPath, relativePath.Replace('/', Path.DirectorySeparatorChar));
        }

        private static byte[] ReadEntry(ZipArchive zip, string name)
        {
            ZipArchiveEntry entry = zip.GetEntry(name);
            if (entry == null) throw new FileNotFoundException("更新包缺少文件: " + name);
            using (Stream stream = entry.Open())
            using (MemoryStream memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }

        private static bool HashMatches(byte[] data, string expected)
        {
            using (MD5 md5 = MD5.Create())
            {
                // BitConverter gives uppercase pairs joined by dashes, such as "AB-0C", which
                // become "AB0C". The case-insensitive compare also accepts lowercase hashes in the
                // manifest.
                string actual = BitConverter.ToString(md5.ComputeHash(data)).Replace("-", "");
                return string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Applies a bsdiff 4 patch: a 32-byte header ("BSDIFF40", then the lengths of the control
        /// and diff blocks and of the new file), followed by the bzip2-compressed control, diff and
        /// extra blocks.
        /// </summary>
        private static byte[] BsPatch(byte[] oldData, byte[] patch)
        {
            if (patch.Length < 32 || Encoding.ASCII.GetString(patch, 0, 8) != "BSDIFF40")
                throw new InvalidDataException("补丁格式错误");
            long ctrlLength = ReadOffset(patch, 8);
            long diffLength = ReadOffset(patch, 16);
            long newSize = ReadOffset(patch, 24);
            // Negative lengths, or control and diff blocks that run past the patch, are rejected.
            // The extra block is whatever follows them.
            if (ctrlLength < 0 || diffLength < 0 || newSize < 0 || 32 + ctrlLength + diffLength > patch.Length)
                throw new InvalidDataException("补丁格式错误");

            byte[] newData = new byte[newSize];
            // The three blocks are separate bzip2 streams, each read from front to back as the
            // control triples call for them.
            using (Stream ctrl = new BZip2InputStream(new MemoryStream(patch, 32, (int)ctrlLength)))
            using (Stream diff = new BZip2InputStream(new MemoryStream(patch, (int)(32 + ctrlLength), (int)diffLength)))
            using (Stream extra = new BZip2InputStream(new MemoryStream(patch, (int)(32 + ctrlLength + diffLength), (int)(patch.Length - 32 - ctrlLength - diffLength))))
            {
                byte[] ctrlBuffer = new byte[24];
                long newPos = 0;
                long oldPos = 0;
                // Each pass takes one control triple (add, copy, seek). For example, (5, 3, -2)
                // adds 5 diff bytes to 5 old bytes, copies 3 extra bytes as they are, and moves
                // the old position by 5 and then by -2.
                while (newPos < newSize)
                {
                    ReadFully(ctrl, ctrlBuffer, 0, 24);
                    long addLength = ReadOffset(ctrlBuffer, 0);
                    long copyLength = ReadOffset(ctrlBuffer, 8);
                    long seek = ReadOffset(ctrlBuffer, 16);

                    if (addLength < 0 || newPos + addLength > newSize) throw new InvalidDataException("补丁数据错误");
                    ReadFully(diff, newData, (int)newPos, (int)addLength);
                    for (long i = 0; i < addLength; i++)
                    {
                        // Old bytes outside the old file count as zero, so the diff byte is kept
                        // as is. The byte addition wraps, so 0xF0 + 0x20 gives 0x10.
                        if (oldPos + i >= 0 && oldPos + i < oldData.Length)
                        {
                            newData[newPos + i] += oldData[oldPos + i];
                        }
                    }
                    newPos += addLength;
                    oldPos += addLength;

                    if (copyLength < 0 || newPos + copyLength > newSize) throw new InvalidDataException("补丁数据错误");
                    ReadFully(extra, newData, (int)newPos, (int)copyLength);
                    newPos += copyLength;
                    // Seek may be negative, moving back in the old file. Extra bytes advance only
                    // the new position.
                    oldPos += seek;
                }
            }
            return newData;
        }

        /// <summary>
        /// bsdiff stores each number in eight bytes, little-endian, with the sign in the top bit.
        /// </summary>
        private static long ReadOffset(byte[] buffer, int offset)
        {
            // Sign and magnitude, not two's complement: bytes 05 00 00 00 00 00 00 80 give -5.
            long value = buffer[offset + 7] & 0x7F;
            for (int i = 6; i >= 0; i--)
            {
                value = (value << 8) | buffer[offset + i];
            }
            return (buffer[offset + 7] & 0x80) != 0 ? -value : value;
        }

        private static void ReadFully(Stream stream, byte[] buffer, int offset, int count)
        {
            // Stream.Read, and above all a decompressing stream, may return fewer bytes than
            // asked, so the loop repeats. A zero read before count is met means the block ended
            // early. A count of 0 returns at once.
            while (count > 0)
            {
                int read = stream.Read(buffer, offset, count);
                if (read <= 0) throw new EndOfStreamException("补丁数据不完整");
                offset += read;
                count -= read;
            }
        }
    }
}
