/*
 * Previous saved versions of documents. Before a save replaces a file whose bytes differ, the old
 * file is copied into History\<FILE NAME> under the settings folder as the newest version; the copy
 * keeps its extension, so the viewer picks the right reader, and its last write time, which is
 * when that version was saved. Versions are found by file name alone, without regard to case or
 * folder, so files of the same name share one history. At most ten are kept, and TryCleanup
 * removes those saved more than thirty days ago.
 */
using System;
using System.IO;
using System.Linq;

namespace WriterApp
{
    internal static class DocumentHistory
    {
        private const int MaximumVersions = 10;
        private const int RetentionDays = 30;

        internal static string Root { get { return Path.Combine(AppSettings.Folder, "History"); } }

        private static string Folder(string path)
        {
            return Path.Combine(Root, Path.GetFileName(path).ToUpperInvariant());
        }

        /// <summary>The versions kept for this path's file name, newest first.</summary>
        internal static string[] Available(string path)
        {
            string folder = Folder(path);
            return Directory.Exists(folder)
                ? Directory.GetFiles(folder).OrderByDescending(Path.GetFileName, StringComparer.Ordinal).ToArray()
                : new string[0];
        }

        /// <summary>
        /// AtomicFile.Write that keeps history: once write has filled the temporary file, the file
        /// it will replace becomes the newest version when their bytes differ. A write that throws
        /// leaves both the file and its history as they were.
        /// </summary>
        internal static void Write(string path, Action<string> write, bool backup)
        {
            AtomicFile.Write(path, temporary => { write(temporary); Keep(Path.GetFullPath(path), temporary); }, backup);
        }

        private static void Keep(string path, string replacement)
        {
            if (!File.Exists(path) || File.ReadAllBytes(path).SequenceEqual(File.ReadAllBytes(replacement)))
                return;
            string[] versions = Available(path);
            // A version is named by its order, 19-digit UTC ticks kept above the newest name, so
            // the names sort by age even for several saves within one clock tick.
            long order = Math.Max(DateTime.UtcNow.Ticks,
                versions.Length == 0 ? 0 : long.Parse(Path.GetFileNameWithoutExtension(versions[0])) + 1);
            Directory.CreateDirectory(Folder(path));
            File.Copy(path, Path.Combine(Folder(path), order.ToString("D19") + Path.GetExtension(path)));
            foreach (string old in Available(path).Skip(MaximumVersions))
                File.Delete(old);
        }

        /// <summary>Deletes versions saved more than thirty days ago; IO errors are ignored.</summary>
        internal static void TryCleanup()
        {
            try
            {
                if (!Directory.Exists(Root))
                    return;
                foreach (string version in Directory.GetFiles(Root, "*", SearchOption.AllDirectories))
                    if (File.GetLastWriteTimeUtc(version) < DateTime.UtcNow.AddDays(-RetentionDays))
                        File.Delete(version);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
