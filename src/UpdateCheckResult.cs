/*
 * What an update check found in the update folder: whether a newer versioned installer is there,
 * its version text and download address, or that the folder is unavailable or holds none.
 */
namespace WriterApp
{
    internal sealed class UpdateCheckResult
    {
        public bool HasUpdate, HasInstallerAsset, SourceUnavailable;
        /// <summary>The version as written in the installer's file name, e.g. "3.5".</summary>
        public string Version;
        public string DownloadUrl;
    }
}
