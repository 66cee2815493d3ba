/*
 * Crash recovery for one window. A session owns one snapshot in a recovery folder: <id>.writer, a
 * Writepad project written through WriterProjectFormats, and beside it <id>.json, its RecoveryInfo
 * (original path, title, save time, caret). While a session lives it holds <id>.lock open without
 * sharing, and Available lists only snapshots whose lock it can take, so a running window's work is
 * never offered to another; after Dispose, or once its process has ended, the snapshot is offered.
 * Claim takes over such a snapshot, so later saves and Delete act on it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace WriterApp
{
    internal sealed class RecoverySession : IDisposable
    {
        private readonly FileStream lockFile;

        /// <summary>The recovery folder of the program, inside the settings folder.</summary>
        internal static string Folder { get { return Path.Combine(AppSettings.Folder, "Recovery"); } }

        /// <summary>The snapshot (.writer) this session writes.</summary>
        internal string PathName { get; private set; }

        private string InfoPath { get { return Path.ChangeExtension(PathName, ".json"); } }

        /// <summary>Starts a new session with a snapshot name of its own in folder.</summary>
        public RecoverySession(string folder) : this(folder, Guid.NewGuid().ToString("N") + ".writer") { }

        private RecoverySession(string folder, string snapshotName)
        {
            Directory.CreateDirectory(folder);
            PathName = Path.Combine(Path.GetFullPath(folder), snapshotName);
            lockFile = new FileStream(Path.ChangeExtension(PathName, ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }

        /// <summary>Takes over a snapshot left by a session that has ended.</summary>
        internal static RecoverySession Claim(string snapshotPath)
        {
            return new RecoverySession(Path.GetDirectoryName(snapshotPath), Path.GetFileName(snapshotPath));
        }

        internal void Save(RichTextBox editor, DocumentMeta meta, string originalPath, string audioPath, string audioName)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            // Writing a project changes the meta it is given (line spacing, margins), so the
            // window's own meta is not handed over, only a copy.
            DocumentMeta copy = serializer.Deserialize<DocumentMeta>(serializer.Serialize(meta));
            WriterProjectFormats.Save(editor, PathName, copy, audioPath, audioName, "");
            string info = serializer.Serialize(new RecoveryInfo
            {
                OriginalPath = originalPath,
                Title = meta.projectTitle,
                SavedUtc = DateTime.UtcNow.ToString("o"),
                Caret = editor.SelectionStart
            });
            AtomicFile.Write(InfoPath, temporary => File.WriteAllText(temporary, info, Encoding.UTF8), false);
        }

        /// <summary>Removes the snapshot, its backup and its RecoveryInfo.</summary>
        internal void Delete()
        {
            foreach (string file in new[] { PathName, PathName + ".bak", InfoPath })
                File.Delete(file);
        }

        /// <summary>The snapshots in folder that no live session holds, newest first.</summary>
        internal static List<RecoveryInfo> Available(string folder)
        {
            List<RecoveryInfo> found = new List<RecoveryInfo>();
            if (!Directory.Exists(folder))
                return found;
            foreach (string infoPath in Directory.GetFiles(folder, "*.json"))
            {
                string snapshot = Path.ChangeExtension(infoPath, ".writer");
                if (!File.Exists(snapshot) || IsLive(snapshot))
                    continue;
                RecoveryInfo info = new JavaScriptSerializer().Deserialize<RecoveryInfo>(File.ReadAllText(infoPath, Encoding.UTF8));
                info.SnapshotPath = snapshot;
                found.Add(info);
            }
            return found.OrderByDescending(info => info.SavedUtc, StringComparer.Ordinal).ToList();
        }

        private static bool IsLive(string snapshot)
        {
            try
            {
                using (new FileStream(Path.ChangeExtension(snapshot, ".lock"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    return false;
            }
            catch (FileNotFoundException) { return false; }
            catch (IOException) { return true; }
        }

        /// <summary>Ends the session; its snapshot, unless deleted, is then offered for recovery.</summary>
        public void Dispose()
        {
            lockFile.Dispose();
            try { File.Delete(lockFile.Name); } catch (IOException) { }
        }
    }
}
