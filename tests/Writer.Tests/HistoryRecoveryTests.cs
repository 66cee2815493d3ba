/*
 * Tests the writer's saved-version history and its recovery copies, partly through the main
 * window's File menu and partly by calling DocumentHistory and RecoverySession directly. Each test
 * runs inside Ui.Run with a folder for its files. The window tests pick menu items by their
 * captions and answer the dialogs that open with lambdas. The history tests check what a save
 * keeps, how the list is limited and matched, and what cleanup removes. The recovery tests check
 * that a snapshot is hidden while its session lives, then offered, restored and claimable only
 * once.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using WriterApp;
using Xunit;

namespace Writer.Tests
{
    public class HistoryRecoveryTests
    {
        /// <summary>Answers Mono's save dialog with a full path.</summary>
        private static void SaveAs(Form dialog, string path)
        {
            // The editable combo box is the name box; a full path is typed into it, so the
            // dialog's current folder does not matter.
            ComboBox name = dialog.Controls.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown);
            name.Text = path;
            // The "&" is stripped so that a mnemonic caption such as "&Save" still matches.
            dialog.Controls.OfType<Button>().First(b => b.Text.Replace("&", "") == "Save").PerformClick();
        }

        [Fact]
        public void ThreeSavesOfATextFileListTwoPreviousVersionsThatOpenReadOnly()
        {
            Ui.Run(folder =>
            {
                string path = Path.Combine(folder, "notes.txt");
                WriterForm form = Ui.Window();
                RichTextBox editor = Ui.Field<RichTextBox>(form, "editor");
                editor.Text = "first";
                Ui.Click(form, dialog => SaveAs(dialog, path), "File", "Save document as");
                // Only the first save goes through a dialog, so only it is waited for. The later
                // saves reuse the known path and open no dialog, so the file can be read right
                // after them.
                Assert.True(Ui.Until(() => File.Exists(path)), "The first save did not write the file.");
                editor.Text = "second";
                Ui.Click(form, null, "File", "Save document");
                editor.Text = "third";
                Ui.Click(form, null, "File", "Save document");
                Assert.Equal("third", File.ReadAllText(path));

                int listed = 0;
                string shown = null;
                Ui.Click(form, list =>
                {
                    // Three saves leave two earlier contents, "first" and "second", so the list
                    // should hold two entries.
                    listed = list.Controls.OfType<ListBox>().Single().Items.Count;
                    // This is registered before Accept is pressed, because pressing Accept opens
                    // the viewer.
                    Ui.OnDialog(viewer =>
                    {
                        RichTextBox text = viewer.Controls.OfType<RichTextBox>().Single();
                        shown = text.Text + (text.ReadOnly ? " (read-only)" : "");
                        viewer.Close();
                    });
                    list.AcceptButton.PerformClick();
                }, "File", "Previous document versions");
                // The viewer is answered asynchronously, and shown stays null until that happens.
                Assert.True(Ui.Until(() => shown != null), "No version was shown.");
                Assert.Equal(2, listed);
                // Accepting without choosing shows "second", so the entry selected at first is the
                // latest previous version.
                Assert.Equal("second (read-only)", shown);
            });
        }

        [Fact]
        public void RecoveryCopyOfAWindowThatEndedUnsavedIsOfferedAtTheNextStart()
        {
            Ui.Run(folder =>
            {
                WriterForm first = Ui.Window();
                RichTextBox editor = Ui.Field<RichTextBox>(first, "editor");
                editor.Text = "Unsaved work survives.";
                // A caret at 7 is checked after the restore, so the recovery copy must carry the
                // caret as well as the text.
                editor.Select(7, 0);
                Ui.Click(first, null, "File", "Save recovery copy");
                // The program ends without saving: the window goes without closing, and the end of
                // its process releases the recovery copy.
                Ui.Field<RecoverySession>(first, "recoverySession").Dispose();
                first.Dispose();

                string offer = null;
                var second = new WriterForm(null, "en");
                // The second window is shown through Program.ShowDocument, which is where the
                // recovery offer is expected.
                Program.ShowDocument(second);
                Ui.OnDialog(ask =>
                {
                    offer = ask.Text;
                    // The list answer is queued before the offer is accepted, because accepting
                    // opens the list of copies.
                    Ui.OnDialog(list => list.AcceptButton.PerformClick());
                    ask.AcceptButton.PerformClick();
                });
                RichTextBox restored = Ui.Field<RichTextBox>(second, "editor");
                Assert.True(Ui.Until(() => restored.Text == "Unsaved work survives."), "The recovery copy was not restored.");
                Assert.Equal("Recovery copy found", offer);
                Assert.Equal(7, restored.SelectionStart);
            });
        }

        [Fact]
        public void HistoryKeepsTenChangedVersionsPerFileNameAndNothingFromFailedWrites()
        {
            Ui.Run(folder =>
            {
                string path = Path.Combine(folder, "Story.md");
                // Writing the same content twice leaves no version, so only content that changed
                // is kept.
                DocumentHistory.Write(path, p => File.WriteAllText(p, "v0"), false);
                DocumentHistory.Write(path, p => File.WriteAllText(p, "v0"), false);
                Assert.Empty(DocumentHistory.Available(path));
                // The writer callback fills the file and then throws. The IOException reaches the
                // caller, no version is added, and the file still reads "v0".
                Assert.Throws<IOException>(() => DocumentHistory.Write(path, p => { File.WriteAllText(p, "lost"); throw new IOException("disk full"); }, false));
                Assert.Empty(DocumentHistory.Available(path));
                Assert.Equal("v0", File.ReadAllText(path));
                // Twelve more writes keep the previous contents v0 to v11 (twelve versions). Only
                // the newest ten, v11 down to v2, remain, newest first.
                for (int i = 1; i <= 12; i++)
                    DocumentHistory.Write(path, p => File.WriteAllText(p, "v" + i), false);
                // A path in another folder, with the name in a different case, still finds the
                // versions, so they are matched by file name alone.
                string[] versions = DocumentHistory.Available(Path.Combine(folder, "elsewhere", "STORY.MD"));
                Assert.Equal(new[] { "v11", "v10", "v9", "v8", "v7", "v6", "v5", "v4", "v3", "v2" }, versions.Select(File.ReadAllText));
                Assert.All(versions, v => Assert.Equal(".md", Path.GetExtension(v)));
                // The same base name with another extension matches none.
                Assert.Empty(DocumentHistory.Available(Path.Combine(folder, "Story.txt")));
            });
        }

        [Fact]
        public void CleanupRemovesOnlyVersionsSavedMoreThanThirtyDaysAgo()
        {
            Ui.Run(folder =>
            {
                string path = Path.Combine(folder, "old.txt");
                // Three writes keep "a" and "b" as versions while the file holds "c". Available
                // lists them newest first, so versions[0] is "b" and versions[1] is "a".
                foreach (string text in new[] { "a", "b", "c" })
                    DocumentHistory.Write(path, p => File.WriteAllText(p, text), false);
                string[] versions = DocumentHistory.Available(path);
                // "a" is aged past thirty days and "b" stays inside them, so cleanup should remove
                // only "a".
                File.SetLastWriteTimeUtc(versions[1], DateTime.UtcNow.AddDays(-31));
                File.SetLastWriteTimeUtc(versions[0], DateTime.UtcNow.AddDays(-29));
                DocumentHistory.TryCleanup();
                Assert.Equal(new[] { "b" }, DocumentHistory.Available(path).Select(File.ReadAllText));
                Assert.Equal("c", File.ReadAllText(path));
            });
        }

        [Fact]
        public void RecoveryHidesLiveSessionsOffersEndedOnesAndLetsOneWindowClaimThem()
        {
            Ui.Run(folder =>
            {
                string recovery = Path.Combine(folder, "recovery");
                string snapshot;
                using (var editor = new RichTextBox { Text = "Draft text" })
                using (var session = new RecoverySession(recovery))
                {
                    editor.Select(5, 0);
                    session.Save(editor, new DocumentMeta { projectTitle = "Draft" }, Path.Combine(folder, "draft.txt"), null, null);
                    snapshot = session.PathName;
                    // While the session is open, its own snapshot is not listed.
                    Assert.Empty(RecoverySession.Available(recovery));
                }
                RecoveryInfo info = RecoverySession.Available(recovery).Single();
                // The four values are compared as one array. The caret is 5 from the earlier
                // Select, and the title comes from projectTitle.
                Assert.Equal(new object[] { snapshot, 5, "Draft", Path.Combine(folder, "draft.txt") }, new object[] { info.SnapshotPath, info.Caret, info.Title, info.OriginalPath });
                using (RecoverySession claimed = RecoverySession.Claim(snapshot))
                {
                    Assert.Empty(RecoverySession.Available(recovery));
                    // A snapshot that is already claimed cannot be claimed a second time.
                    Assert.ThrowsAny<IOException>(() => RecoverySession.Claim(snapshot));
                    claimed.Delete();
                }
                Assert.Empty(RecoverySession.Available(recovery));
                Assert.False(File.Exists(snapshot));
            });
        }
    }
}
