/*
 * Plain data for a saved project: a manifest with format version and audio entry, and what opening
 * a project returns.
 */
using System.IO.Compression;
using System.Windows.Forms;

namespace WriterApp
{
    internal sealed class WriterProjectManifest
    {
        public int formatVersion = 1;
        public string audioEntry;
        public string audioName;
    }

    internal sealed class WriterProjectOpenResult
    {
        public DocumentMeta Meta;
        public string AudioPath;
        public string AudioName;
        public string Html;
    }
}
