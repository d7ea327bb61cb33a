/*
 * Holds the data for a patch between two versions: files changed by a diff, files added whole, and
 * paths deleted.
 */
using System.Collections.Generic;

namespace R0Installer
{
    public class PatchManifest
    {
        public string from_version;
        public string to_version;
        /// <summary>
        /// The three lists start empty, not null, so a new manifest can be filled with no setup.
        /// </summary>
        public List<PatchDiffInfo> modified = new List<PatchDiffInfo>();
        public List<PatchFileInfo> new_files = new List<PatchFileInfo>();
        public List<string> deleted = new List<string>();
    }

    public class PatchDiffInfo
    {
        public string path;
        public string patch_file;
        public string old_hash;
        public string new_hash;
        public long new_size;
    }

    public class PatchFileInfo
    {
        public string path;
        public string hash;
        public long size;
    }
}
