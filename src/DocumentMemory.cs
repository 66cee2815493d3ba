/*
 * Keeps formatted RTF copies of documents so that a plain reopened file can get its formatting
 * back. Save records each document under a key made from its file name, together with a hash of
 * its plain text, and writes the RTF to its own file in a Documents folder. Restore looks up the
 * same key, or a lone entry with the same name and text hash, and applies the RTF only if it
 * reproduces the editor's exact text. The shared JSON index is read and rewritten as a whole. A
 * named mutex lets only one Save at a time rewrite it.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace WriterApp
{
    internal static class DocumentMemory
    {
        static string StorePath { get { return Path.Combine(AppSettings.Folder, "documents.json"); } }
        static string TextFolder { get { return Path.Combine(AppSettings.Folder, "Documents"); } }

        /// <summary>
        /// Names an entry's RTF file from the first 32 hex digits of the SHA-256 of its key, so any
        /// key yields a fixed-length name that is valid in a path.
        /// </summary>
        static string TextFileName(string key)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
                return BitConverter.ToString(hash).Replace("-", "").Substring(0, 32) + ".rtf";
            }
        }

        /// <summary>
        /// Writes to a .tmp sibling first, then swaps it over the target or moves it into place, so
        /// the target is never left half-written.
        /// </summary>
        static void WriteText(string file, string rtf)
        {
            Directory.CreateDirectory(TextFolder);
            string path = Path.Combine(TextFolder, file);
            string temp = path + ".tmp";
            File.WriteAllText(temp, rtf, Encoding.UTF8);
            if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
        }

        /// <summary>
        /// Text stored inline in the index wins over a file reference. Path.GetFileName drops any
        /// directory part of the stored name, so reads stay inside TextFolder. Returns null when
        /// neither inline text nor the file exists.
        /// </summary>
        static string ReadText(Entry entry)
        {
            if (entry.Rtf != null) return entry.Rtf;
            string path = string.IsNullOrEmpty(entry.RtfFile) ? null : Path.Combine(TextFolder, Path.GetFileName(entry.RtfFile));
            return path != null && File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : null;
        }

        /// <summary>
        /// Raises the length limit so that an index holding large inline RTF can still be read and
        /// written.
        /// </summary>
        static JavaScriptSerializer Serializer() { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 128 }; }

        /// <summary>
        /// Base64 SHA-256 of the UTF-8 text, compared by Restore to tell whether the text changed
        /// since Save.
        /// </summary>
        static string Hash(string text)
        {
            using (SHA256 sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(text)));
        }

        /// <summary>
        /// Uses only the file name, trimmed and upper-cased, so the same name in another folder
        /// maps to the same entry; null becomes an empty key.
        /// </summary>
        static string FileNameKey(string path) { return Path.GetFileName(path ?? "").Trim().ToUpperInvariant(); }

        public sealed class Entry { public string Name; public string Hash; public string Rtf; public string RtfFile; public DocumentMeta Meta; }

        /// <summary>
        /// Returns an empty case-insensitive dictionary when no index exists. If the index cannot
        /// be parsed, it tries the .bak copy, and rethrows the original error when there is none.
        /// </summary>
        static Dictionary<string, Entry> Read()
        {
            if (!File.Exists(StorePath)) return new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
            try
            {
                return new Dictionary<string, Entry>(Serializer().Deserialize<Dictionary<string, Entry>>(File.ReadAllText(StorePath, Encoding.UTF8)), StringComparer.OrdinalIgnoreCase);
            }
            catch
            {
                if (File.Exists(StorePath + ".bak")) return new Dictionary<string, Entry>(Serializer().Deserialize<Dictionary<string, Entry>>(File.ReadAllText(StorePath + ".bak", Encoding.UTF8)), StringComparer.OrdinalIgnoreCase);
                throw;
            }
        }

        public static void Save(string path, RichTextBox editor, DocumentMeta meta)
        {
            Save(path, editor.Rtf, editor.Text, meta);
        }

        public static void Save(string path, string rtf, string text, DocumentMeta meta)
        {
            // The Local\ name makes this mutex shared by every process in the same Windows
            // session.
            using (Mutex mutex = new Mutex(false, @"Local\WritepadDocumentMemory"))
            {
                // An abandoned mutex still passes ownership to this thread, so the save goes on.
                try { mutex.WaitOne(); }
                catch (AbandonedMutexException) { }
                try
                {
                    Directory.CreateDirectory(AppSettings.Folder);
                    var store = Read();
                    string name = Path.GetFileName(path), key = FileNameKey(path);
                    // Drops every entry whose stored Name equals this file name, whatever its key,
                    // so a name is never left with two entries.
                    foreach (string old in store.Where(x => string.Equals(x.Value.Name, name, StringComparison.OrdinalIgnoreCase)).Select(x => x.Key).ToArray()) store.Remove(old);
                    string file = TextFileName(key);
                    WriteText(file, rtf);
                    store[key] = new Entry { Name = name, Hash = Hash(text), RtfFile = file, Meta = meta };
                    // Moves any text still held inline in the index into its own file. If writing
                    // that file fails with an IOException, the entry keeps its inline text and Rtf
                    // stays set.
                    foreach (var item in store.Where(x => x.Value != null && x.Value.Rtf != null).ToList())
                    {
                        try
                        {
                            string legacyFile = TextFileName(item.Key);
                            WriteText(legacyFile, item.Value.Rtf);
                            item.Value.RtfFile = legacyFile;
                            item.Value.Rtf = null;
                        }
                        catch (IOException)
                        {
                            // Keep the text inline when its file could not be written.
                        }
                    }
                    string tmp = StorePath + ".tmp";
                    File.WriteAllText(tmp, Serializer().Serialize(store), Encoding.UTF8);
                    // The old index becomes documents.json.bak, which Read falls back to if the
                    // new one cannot be parsed.
                    if (File.Exists(StorePath)) File.Replace(tmp, StorePath, StorePath + ".bak"); else File.Move(tmp, StorePath);
                }
                finally { mutex.ReleaseMutex(); }
            }
        }

        /// <summary>
        /// Returns false and leaves editor and meta untouched unless every check passes. Any
        /// exception, including an unreadable index, also gives false.
        /// </summary>
        public static bool Restore(string path, RichTextBox editor, ref DocumentMeta meta)
        {
            try
            {
                var store = Read();
                string text = editor.Text, hash = Hash(text);
                Entry entry;
                // Without an exact key, it accepts only an entry with the same file name and the
                // same text hash. Zero or several such entries give false.
                if (!store.TryGetValue(FileNameKey(path), out entry))
                {
                    var matches = store.Values.Where(x => string.Equals(x.Name, Path.GetFileName(path), StringComparison.OrdinalIgnoreCase) && x.Hash == hash).ToArray();
                    if (matches.Length != 1) return false;
                    entry = matches[0];
                }
                // A matching key is not enough: the stored text hash must equal the editor's, and
                // metadata must exist.
                if (entry.Hash != hash || entry.Meta == null) return false;
                string rtf = ReadText(entry);
                if (rtf == null) return false;
                // Loads the RTF into a scratch box and requires its plain text to match the
                // editor's exactly, so restoring changes formatting only, never the words.
                using (RichTextBox test = new WordTextBox { Rtf = rtf }) { if (test.Text != text) return false; }
                editor.Rtf = rtf;
                meta = entry.Meta;
                return true;
            }
            catch { return false; }
        }
    }
}
