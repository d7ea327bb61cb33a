/*
 * Carries an update check's outcome: whether an update exists, both versions, a download link with
 * size and changelog, and incremental steps.
 */
using System.Collections.Generic;

namespace R0Installer
{
    public class UpdateCheckResult
    {
        public bool has_update;
        public string latest_version;
        public string current_version;
        public string update_type;
        public string download_url;
        public string file_size;
        public string changelog;
        public string total_size;
        /// <summary>
        /// Left null until assigned, unlike the patch manifest lists.
        /// </summary>
        public List<IncrementalUpdate> incremental_updates;
    }

    public class IncrementalUpdate
    {
        public string from_version;
        public string to_version;
        public string download_url;
        public string file_size;
        public string changelog;
    }
}
