/*
 * Stores a notebook as a zip archive with manifest, metadata JSON, RTF, HTML and an optional mp3
 * or wav entry. Save routes WriteProject through AtomicFile. Open requires the RTF and metadata
 * entries, normalizes the metadata, loads the RTF into the box, and copies any audio entry to a
 * new temporary file. ReadDocumentRtf reads only the RTF text. Text entries are written as UTF-8
 * without a byte order mark.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace WriterApp
{
    internal static class WriterProjectFormats
    {
        /// <summary>
        /// Open requires document.rtf and project.json; the manifest and HTML entries are optional.
        /// </summary>
        private const string DocumentEntry = "document.rtf";
        private const string MetadataEntry = "project.json";
        private const string ManifestEntry = "manifest.json";
        private const string HtmlEntry = "document.html";

        public static void Save(RichTextBox box, string path, DocumentMeta meta, string audioPath, string audioName, string html)
        {
            // WriteProject is called with the path that AtomicFile.Write passes to the lambda, not
            // with path itself.
            AtomicFile.Write(path, temporary => WriteProject(box, temporary, meta, audioPath, audioName, html), true);
        }

        /// <summary>
        /// meta is changed before it is serialized (line spacing 1.5 and A4 margins), so the saved
        /// JSON carries those values.
        /// </summary>
        internal static void WriteProject(RichTextBox box, string path, DocumentMeta meta, string audioPath, string audioName, string html)
        {
            if (box == null) throw new ArgumentNullException("box");
            if (meta == null) throw new ArgumentNullException("meta");
            meta.lineSpacing = 1.5f;
            WriterFormatting.ApplyA4Margins(meta);
            WriterProjectManifest manifest = new WriterProjectManifest();
            string extension = string.IsNullOrWhiteSpace(audioPath) ? "" : Path.GetExtension(audioPath).ToLowerInvariant();
            // Only .mp3 and .wav are stored, matched case-insensitively. Any other extension saves
            // the notebook without audio and without an error.
            if (extension == ".mp3" || extension == ".wav")
            {
                manifest.audioEntry = "audio" + extension;
                // When no display name is given, the source file name is used.
                manifest.audioName = string.IsNullOrWhiteSpace(audioName) ? Path.GetFileName(audioPath) : audioName;
            }

            // The length limit is raised so that large metadata still serializes.
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            // FileMode.Create truncates an existing file, and FileShare.None keeps other handles
            // out while the archive is written.
            using (FileStream projectFile = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            using (ZipArchive archive = new ZipArchive(projectFile, ZipArchiveMode.Create))
            {
                WriteText(archive, ManifestEntry, serializer.Serialize(manifest));
                WriteText(archive, MetadataEntry, serializer.Serialize(meta));
                WriteText(archive, DocumentEntry, box.Rtf);
                WriteText(archive, HtmlEntry, html ?? "");
                if (!string.IsNullOrEmpty(manifest.audioEntry))
                {
                    // This check runs after the text entries are written, so a missing recording
                    // aborts the write partway through.
                    if (!File.Exists(audioPath))
                        throw new FileNotFoundException(L.T("Uvezena zvučna datoteka više nije dostupna.", "Uvezena zvučna datoteka više nije dostupna.", "The imported audio file is no longer available."), audioPath);
                    ZipArchiveEntry entry = archive.CreateEntry(manifest.audioEntry, CompressionLevel.Optimal);
                    using (Stream sourceStream = File.OpenRead(audioPath)) using (Stream entryStream = entry.Open()) sourceStream.CopyTo(entryStream);
                }
            }
        }

        /// <summary>
        /// Overwrites box.Rtf. The result carries the normalized metadata, the audio display name,
        /// the HTML (null when that entry is absent), and the extracted audio path, if any.
        /// </summary>
        public static WriterProjectOpenResult Open(RichTextBox box, string path)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            using (ZipArchive archive = ZipFile.OpenRead(path))
            {
                ZipArchiveEntry documentEntry = archive.GetEntry(DocumentEntry);
                ZipArchiveEntry metadataEntry = archive.GetEntry(MetadataEntry);
                ZipArchiveEntry manifestEntry = archive.GetEntry(ManifestEntry);
                if (documentEntry == null || metadataEntry == null)
                    throw new InvalidDataException(L.T("Datoteka nije valjana Writepad bilježnica.", "Datoteka nije ispravna Writepad beležnica.", "The file is not a valid Writepad notebook."));

                string rtf = ReadText(documentEntry);
                string metadataJson = ReadText(metadataEntry);
                // A JSON null deserializes to null, so an empty DocumentMeta is used instead.
                DocumentMeta meta = serializer.Deserialize<DocumentMeta>(metadataJson) ?? new DocumentMeta();
                Normalize(meta);
                // The RTF is loaded only after the metadata has been normalized.
                box.Rtf = rtf;

                WriterProjectManifest manifest = manifestEntry == null
                    ? new WriterProjectManifest()
                    : (serializer.Deserialize<WriterProjectManifest>(ReadText(manifestEntry)) ?? new WriterProjectManifest());
                WriterProjectOpenResult result = new WriterProjectOpenResult { Meta = meta, AudioName = manifest.audioName, Html = archive.GetEntry(HtmlEntry) == null ? null : ReadText(archive.GetEntry(HtmlEntry)) };
                if (!string.IsNullOrWhiteSpace(manifest.audioEntry))
                {
                    ZipArchiveEntry audioEntry = archive.GetEntry(manifest.audioEntry);
                    // A manifest naming an entry that is missing is ignored, and AudioPath stays
                    // unset.
                    if (audioEntry != null)
                    {
                        string ext = Path.GetExtension(manifest.audioEntry).ToLowerInvariant();
                        // The extension comes from the manifest's entry name, so only mp3 and wav
                        // entries are ever extracted.
                        if (ext != ".mp3" && ext != ".wav")
                            throw new InvalidDataException(L.T("Writepad bilježnica sadrži nepodržanu zvučnu datoteku.", "Writepad beležnica sadrži nepodržanu zvučnu datoteku.", "The Writepad notebook contains an unsupported audio file."));
                        string directory = Path.Combine(Path.GetTempPath(), "Writer", "Audio");
                        Directory.CreateDirectory(directory);
                        // A GUID name combined with FileMode.CreateNew gives each open a new file
                        // and never overwrites one. Nothing here deletes it.
                        string tempPath = Path.Combine(directory, Guid.NewGuid().ToString("N") + ext);
                        using (Stream sourceStream = audioEntry.Open()) using (FileStream targetStream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.Read)) sourceStream.CopyTo(targetStream);
                        result.AudioPath = tempPath;
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Reads the RTF text only; no box or metadata is touched.
        /// </summary>
        public static string ReadDocumentRtf(string path)
        {
            using (ZipArchive archive = ZipFile.OpenRead(path))
            {
                ZipArchiveEntry entry = archive.GetEntry(DocumentEntry);
                if (entry == null) throw new InvalidDataException(L.T("Datoteka nije valjana Writepad bilježnica.", "Datoteka nije ispravna Writepad beležnica.", "The file is not a valid Writepad notebook."));
                return ReadText(entry);
            }
        }

        /// <summary>
        /// Replaces null collections so later code can iterate them without checks, and forces
        /// fixed settings. Line spacing is always 1.5, and cardCharacters is either 1500 or 1800:
        /// any other value, including 0, becomes 1800.
        /// </summary>
        private static void Normalize(DocumentMeta meta)
        {
            meta.lineSpacing = 1.5f;
            WriterFormatting.ApplyA4Margins(meta);
            meta.cardCharacters = meta.cardCharacters == 1500 ? 1500 : 1800;
            meta.cardWithoutSpaces = false;
            if (meta.headings == null) meta.headings = new System.Collections.Generic.List<HeadingInfo>();
            if (meta.comments == null) meta.comments = new System.Collections.Generic.List<NoteInfo>();
            if (meta.footnotes == null) meta.footnotes = new System.Collections.Generic.List<NoteInfo>();
            if (meta.tables == null) meta.tables = new System.Collections.Generic.List<TableInfo>();
            if (meta.chapters == null) meta.chapters = new System.Collections.Generic.List<ChapterInfo>();
            if (meta.activities == null) meta.activities = new System.Collections.Generic.List<ActivityEntry>();
            if (meta.bookmarks == null) meta.bookmarks = new System.Collections.Generic.List<BookmarkInfo>();
            if (meta.journalEntries == null) meta.journalEntries = new System.Collections.Generic.List<JournalEntry>();
            if (meta.chapterDefaults == null) meta.chapterDefaults = new ChapterDefaults();
            if (meta.pageNumbers == null) meta.pageNumbers = new PageNumberSettings();
            if (meta.headerFooter == null) meta.headerFooter = new HeaderFooterSettings();
            meta.headerFooter.Normalize();
            // Only levels 1–6 survive, the same range Build accepts.
            meta.headings.RemoveAll(h => h == null || h.level < 1 || h.level > 6);
            foreach (HeadingInfo h in meta.headings)
            {
                if (string.IsNullOrWhiteSpace(h.font)) h.font = "Arial";
                if (h.size <= 0) h.size = WriterFormatting.HeadingSize(h.level);
                // The NaN test is explicit because NaN fails both range comparisons.
                if (float.IsNaN(h.lineSpacing) || h.lineSpacing < 0.5f || h.lineSpacing > 6) h.lineSpacing = 1.5f;
            }
            if (meta.wordStyles == null) meta.wordStyles = new System.Collections.Generic.List<WordStyleSpan>();
            // Word style spans without a positive length or a style id are dropped.
            meta.wordStyles.RemoveAll(s => s == null || s.length <= 0 || string.IsNullOrEmpty(s.styleId));
            if (meta.word != null && meta.word.styles == null) meta.word.styles = new System.Collections.Generic.List<WordStyleInfo>();
            // Bookmarks with negative positions are dropped.
            meta.bookmarks.RemoveAll(b => b == null || b.position < 0);
        }

        private static void WriteText(ZipArchive archive, string name, string value)
        {
            ZipArchiveEntry entry = archive.CreateEntry(name, CompressionLevel.Optimal);
            // UTF8Encoding(false) writes no byte order mark, and null is stored as an empty entry.
            using (StreamWriter writer = new StreamWriter(entry.Open(), new UTF8Encoding(false))) writer.Write(value ?? "");
        }

        private static string ReadText(ZipArchiveEntry entry)
        {
            // A byte order mark, if present, selects the encoding; otherwise UTF-8 is assumed.
            using (StreamReader reader = new StreamReader(entry.Open(), Encoding.UTF8, true)) return reader.ReadToEnd();
        }
    }
}
