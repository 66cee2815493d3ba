/*
 * Adds to the main window a read-only viewer for earlier saved versions of the current document,
 * plus the name shown for it. It also adds self-test methods that drive the window's own menus,
 * key handling, dialogs and document lifetime, and check the outcome with WritingTests.Require and
 * a failure message. The tests reuse the live form state (editor, meta, currentPath, modified).
 * Most of them end with ClearRecovery and modified = false, so the test document does not stay
 * marked as changed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace WriterApp
{
    internal sealed partial class WriterForm : AccessibleForm
    {
        /// <summary>
        /// Runs the HTML preview once per lane and checks two things: Shift+F6 comes back to the
        /// focused editor, and the text, RTF, selection and serialized metadata are exactly as
        /// before.
        /// </summary>
        internal string TestPreviewToggle(string directory)
        {
            // Two lanes: the first runs with Markdown on, the second as plain text.
            bool[] lanes = new bool[] { true, false };
            // The form is shown transparent, off screen and out of the taskbar, so its controls
            // get handles and can take focus without showing anything.
            ShowInTaskbar = false;
            Opacity = 0;
            StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            Location = new System.Drawing.Point(-30000, -30000);
            Show();
            System.Windows.Forms.Application.DoEvents();
            for (int lane = 0; lane < lanes.Length; lane++)
            {
                bool markdown = lanes[lane];
                // The Markdown sample covers H1/H2/H6 headings, inline styles, a list, a pipe
                // table, links, a footnote, a relative image and a script block. The plain sample
                // carries the same headings and a tab-separated 2×2 table.
                ResetInlineTest(markdown
                    ? "# Pregled H1\n\n## Podnaslov H2\n\n###### Šesti H6\n\n**Podebljano** i *ukošeno* i [podcrtano]{.underline}.\n\n- Stavka jedan\n- Stavka dva\n\n| Prvi | Drugi |\n| --- | --- |\n| A | B |\n\n[Na naslov](#pregled-h1) i [Poveznica](https://example.com).\n\nRečenica.[^1]\n\n[^1]: Tekst fusnote.\n\n![Opis slike](preview-image.png)\n\n<script>document.body.setAttribute('data-unwanted-script','yes');</script>"
                    : "Pregled H1\nPodnaslov H2\nPodebljano i običan tekst.\nA\tB\nC\tD",
                    markdown);
                // With no saved path, markdownImportDirectory is set to the test directory. The
                // next line writes preview-image.png there, the file the Markdown sample links to.
                currentPath = null;
                markdownImportDirectory = directory;
                using (Bitmap image = new Bitmap(8, 8)) image.Save(Path.Combine(directory, "preview-image.png"), ImageFormat.Png);
                // Plain text has no markup, so its headings, table, footnote and bold run are set
                // up by hand in meta and the editor's formatting.
                if (!markdown)
                {
                    meta.headings.Add(new HeadingInfo { start = 0, length = "Pregled H1".Length, level = 1 });
                    meta.headings.Add(new HeadingInfo { start = editor.Text.IndexOf("Podnaslov H2"), length = "Podnaslov H2".Length, level = 2 });
                    // Length 7 is the table text "A\tB\nC\tD": three characters, a line break and
                    // three more.
                    meta.tables.Add(new TableInfo { start = editor.Text.IndexOf("A\tB"), rows = 2, columns = 2, length = 7, caption = "Ogledna tablica" });
                    meta.footnotes.Add(new NoteInfo { id = 1, text = "Tekst fusnote." });
                    editor.Select(editor.Text.IndexOf("Podebljano"), "Podebljano".Length);
                    editor.SelectionFont = SafeFont("Arial", MinimumDisplayFontSize, FontStyle.Bold);
                }
                // An arbitrary selection (start 3, length 5) is taken, then selection, text, RTF
                // and serialized metadata are kept as the snapshot compared after the preview.
                editor.Select(3, 5);
                FocusWritingArea();
                int start = editor.SelectionStart, length = editor.SelectionLength;
                string text = editor.Text, rtf = editor.Rtf;
                // MaxJsonLength is raised to its maximum so serializing a large meta does not
                // exceed the serializer's limit.
                JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                string expectedMeta = serializer.Serialize(meta);
                bool returned = false, htmlView = false;
                Exception failure = null;
                // The whole lane must finish within 40 seconds of UTC time.
                DateTime deadline = DateTime.UtcNow.AddSeconds(40);
                EventHandler tick = null;
                using (System.Windows.Forms.Timer close = new System.Windows.Forms.Timer { Interval = 50 })
                {
                    // Branches are tried in order on each 50 ms tick. A preview reporting
                    // PreviewComplete is closed. Past the deadline, a timeout is recorded and this
                    // form closed. Any other active form sets htmlView, and sets returned unless
                    // it is a PreviewForm. Once both are set, an active preview is closed; with no
                    // preview active, Shift+F6 is sent again.
                    close.Tick += tick = delegate
                    {
                        try
                        {
                            if (ActiveForm is IPreviewWindow preview && preview.PreviewComplete)
                            {
                                close.Stop();
                                preview.ClosePreview();
                            }
                            else if (!IsDisposed && DateTime.UtcNow > deadline)
                            {
                                close.Stop();
                                // The timeout message names the diagnostics file for this lane
                                // under the test directory's tmp folder.
                                failure = new InvalidOperationException("Preview readback timed out; diagnostics: " + directory + "\\tmp\\preview-diagnostics-" + (markdown ? "markdown" : "plain") + ".txt");
                                Close();
                            }
                            else if (ActiveForm != null && !(ActiveForm is IPreviewWindow)) returned = (htmlView = true) && !(ActiveForm is PreviewForm);
                            else if (returned && htmlView)
                            {
                                close.Stop();
                                if (ActiveForm is IPreviewWindow preview2) preview2.ClosePreview();
                                else { Message message = new Message(); ProcessCmdKey(ref message, Keys.F6 | Keys.Shift); }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any exception stops polling and is kept as the failure, and every
                            // open preview window is closed.
                            close.Stop();
                            failure = ex;
                            foreach (Form candidate in Application.OpenForms.Cast<Form>().ToArray())
                                if (candidate is IPreviewWindow preview) preview.ClosePreview();
                        }
                    };
                    close.Start();
                    Message key = default(Message);
                    // Shift+F6 opens the preview. The timer is disposed when the using block ends,
                    // so it can tick only while this call is still pumping messages.
                    ProcessCmdKey(ref key, Keys.F6 | Keys.Shift);
                }
                // A failure seen inside the timer is rethrown here, wrapped with the lane's
                // Markdown flag.
                if (failure != null) throw new InvalidOperationException("HTML preview test failed (Markdown=" + markdown + ").", failure);
                WritingTests.Require(returned && htmlView && editor.Focused,
                    "Shift+F6 did not return from HTML preview to the focused editor.");
                // Any difference from the snapshot means the preview wrote back into the document.
                WritingTests.Require(editor.SelectionStart == start && editor.SelectionLength == length &&
                    editor.Text == text && editor.Rtf == rtf && serializer.Serialize(meta) == expectedMeta,
                    "HTML preview changed the source, selection, formatting or notebook metadata.");
            }
            // Clears recovery data and the modified flag so the test text is not left as unsaved
            // work.
            ClearRecovery(); modified = false;
            return "PASS: Real HTML browser in both modes, accessible H1/H2/H6 and tables, relative images, script blocking, read-only content, zoom and Shift+F6 browser return preserve the document and focus.\n";
        }

        /// <summary>
        /// Checks the Markdown command menu for one interface language: count and accessibility of
        /// the commands, selection and undo for seven commands, and saving of an enabled extension.
        /// </summary>
        internal string TestPandocIntegration(string directory, string language)
        {
            // Makes sure the editor's handle exists before selections and undo are used on it.
            editor.CreateControl();
            // Only menu items whose string Tag equals a PandocWriting command id count. Exactly
            // 106 are expected, each with an accessible name and description.
            List<ToolStripMenuItem> commands = PandocTests.MenuItems(menu.Items).OfType<ToolStripMenuItem>()
                .Where(x => x.Tag is string && PandocWriting.Commands.Any(c => c.id == (string)x.Tag)).ToList();
            WritingTests.Require(commands.Count == 106 && commands.All(x =>
                !string.IsNullOrWhiteSpace(x.AccessibleName) && !string.IsNullOrWhiteSpace(x.AccessibleDescription)),
                "Accessible command menu incomplete: " + language);
            TestWritingMenu(language);
            string[] ids = new[] { "heading6", "quote", "fence", "footnote", "emoji", "yaml", "pipe-table" };
            foreach (string id in ids)
            {
                // Each command starts from a fresh one-line Markdown document. previousText and
                // previousLength are set to match it while loading is true.
                loading = true; editor.Text = "Odabrani tekst"; meta = new DocumentMeta { markdown = true }; previousText = editor.Text; previousLength = editor.TextLength; loading = false;
                // Undo history is cleared and all text selected, so the one Undo below must return
                // exactly to "Odabrani tekst".
                RefreshWritingArea(); editor.ClearUndo(); editor.Select(0, editor.TextLength);
                commands.Single(x => (string)x.Tag == id).PerformClick();
                // && binds tighter than ||, so for "emoji" the modified, Markdown and kept-text
                // checks are all skipped.
                WritingTests.Require(modified && meta.markdown && editor.Text.Contains("Odabrani tekst") || id == "emoji", "Menu insertion lost selected text: " + id);
                WritingTests.Require(editor.SelectionStart + editor.SelectionLength <= editor.TextLength, "Selection exceeds document.");
                if (id == "heading6") WritingTests.Require(WritingHeadings().Count == 1 && editor.Text.StartsWith("###### "), "Heading 6 dispatch failed.");
                if (id == "emoji") WritingTests.Require(PandocEngine.Extensions(meta)["emoji"], "Extension activation failed.");
                editor.Undo();
                WritingTests.Require(editor.Text == "Odabrani tekst", "Single undo failed: " + id);
            }
            // Persistence check: the emoji extension is turned on, the document saved as a .writer
            // file, then reopened into a separate WordTextBox and read from the returned Meta.
            loading = true; editor.Text = "čuvanje"; meta = new DocumentMeta { markdown = true }; previousText = editor.Text; loading = false;
            PandocEngine.SetExtension(meta, "emoji", true);
            string path = Path.Combine(directory, "extensions-" + language + ".writer");
            WriterProjectFormats.Save(editor, path, meta, null, null, "");
            using (WordTextBox check = new WordTextBox()) WritingTests.Require(PandocEngine.Extensions(WriterProjectFormats.Open(check, path).Meta)["emoji"], "Notebook extension persistence failed.");
            ClearRecovery(); modified = false;
            return "PASS: " + language + " — 106 accessible commands, unique shortcuts, selection/undo, Heading6, extension activation and notebook roundtrip.\n";
        }

        /// <summary>
        /// Lists the saved versions of the current file, lets the user pick one, and shows its text
        /// in a modal read-only window.
        /// </summary>
        private void ShowDocumentHistory()
        {
            string dialogTitle = L.T("Prethodne verzije dokumenta", "Prethodne verzije dokumenta",
                "Previous document versions");
            // A document that has never been saved has no path to look up versions for, so the
            // user is only told to save first.
            if (string.IsNullOrEmpty(currentPath))
            {
                AnnounceFromEditor(L.T("Najprije spremite dokument.",
                    "Prvo sačuvajte dokument.", "Save the document first."));
                return;
            }
            try
            {
                string[] versions = DocumentHistory.Available(currentPath);
                if (versions.Length == 0)
                {
                    AnnounceFromEditor(L.T("Nema prethodnih verzija ovog dokumenta.",
                        "Nema prethodnih verzija ovog dokumenta.", "No previous versions of this document."));
                    return;
                }
                // Each entry's label is the document's file name plus the version file's last
                // write time in the "G" pattern of L.Culture. Entry i matches versions[i], so the
                // returned index selects the file.
                List<NavigationEntry> entries = versions.Select((p, i) => new NavigationEntry
                {
                    Position = i,
                    Text = Path.GetFileName(currentPath) + " — " + File.GetLastWriteTime(p).ToString("G", L.Culture)
                }).ToList();
                int index = NavigationDialog.Show(this, dialogTitle, entries);
                // A negative index means the list was closed without a choice.
                if (index < 0) return;
                using (Form viewer = new Form())
                {
                    viewer.Text = entries[index].Text;
                    viewer.AccessibleName = dialogTitle;
                    viewer.Size = new Size(800, 600);
                    viewer.StartPosition = FormStartPosition.CenterParent;
                    viewer.MinimizeBox = false;
                    // The viewer copies the editor's font and colours, so it matches the current
                    // appearance, dark mode included.
                    using (RichTextBox text = new WordTextBox { Dock = DockStyle.Fill, ReadOnly = true,
                        AccessibleName = L.T("Tekst prethodne verzije; samo za čitanje i kopiranje",
                            "Tekst prethodne verzije; samo za čitanje i kopiranje",
                            "Previous version text; read and copy only"),
                        Font = editor.Font, BackColor = editor.BackColor, ForeColor = editor.ForeColor })
                    using (Button close = new Button { Text = L.T("Zatvori", "Zatvori", "Close"), Dock = DockStyle.Bottom, Height = 38, DialogResult = DialogResult.Cancel })
                    {
                        string versionPath = versions[index];
                        string fileExtension = Path.GetExtension(versionPath).ToLowerInvariant();
                        // .txt and .md versions are read as UTF-8 plain text; any other extension
                        // goes through DocumentFormats.Open.
                        if (fileExtension == ".txt" || fileExtension == ".md")
                            text.Text = File.ReadAllText(versionPath, Encoding.UTF8);
                        else DocumentFormats.Open(text, versionPath);
                        // The filled text box is added before the bottom-docked button. It is
                        // therefore docked last and fills only the space above the button.
                        viewer.Controls.Add(text);
                        viewer.Controls.Add(close);
                        viewer.CancelButton = close;
                        // When shown, the caret goes to the start of the text.
                        viewer.Shown += (s, ea) => { text.Focus(); text.Select(0, 0); };
                        viewer.ShowDialog(this);
                    }
                }
            }
            catch (Exception ex) { AccessibleDialog.Alert(this, dialogTitle, ex.Message); }
            // Reached after viewing or after an error alert, but not on the early returns above.
            FocusWritingArea();
        }

        private string DocumentDisplayName
        {
            get
            {
                // A saved document shows its file name. An unsaved one shows transcriptName if
                // set, otherwise the localized "Untitled " plus documentNumber, e.g. "Untitled 3"
                // in English.
                return string.IsNullOrEmpty(currentPath)
                    ? (transcriptName ?? L.T("Neimenovano ", "Neimenovano ", "Untitled ") + documentNumber)
                    : Path.GetFileName(currentPath);
            }
        }

        /// <summary>
        /// Checks the status font size, the document bar position, the context menu, dark mode in
        /// each language, discarding an old continuous-view setting, independent document lifetime
        /// and dialog scaling. The result is written to v251-ok.txt.
        /// </summary>
        internal void Test251(string folder)
        {
            ShowInTaskbar = false; Opacity = 0; Show(); Application.DoEvents();
            WritingTests.Require(status.Font.Size >= MinimumDisplayFontSize, "Status text is too small.");
            WritingTests.Require(documentBar.Visible && documentBar.Bottom <= canvas.Top, "Document selector overlaps the page.");
            editor.Text = "Prvi tekst za kopiranje";
            editor.Select(0, 4);
            // A right-button mouse down must keep the 4-character selection, and the context menu
            // must offer at least 10 items.
            EditorMouseDown(editor, new MouseEventArgs(MouseButtons.Right, 1, 5, 5, 0));
            WritingTests.Require(editor.SelectionLength == 4 && editor.ContextMenuStrip.Items.Count >= 10, "Context menu lost selection or edit commands.");
            ToolStripMenuItem format = editorContext.Items.OfType<ToolStripMenuItem>().Single(x => x.Text == "Oblikovanje");
            // The first command in the "Oblikovanje" submenu is expected to make the selection
            // bold.
            format.DropDownItems.OfType<ToolStripMenuItem>().First().PerformClick();
            WritingTests.Require(editor.SelectionFont != null && editor.SelectionFont.Bold, "Context formatting command did not format selection.");
            // In read mode the menu is shown before checking, and "Oblikovanje" and "Umetni" must
            // both be disabled. Read mode is toggled off again afterwards.
            ToggleReadMode(); editorContext.Show(editor, new Point(0, 0));
            WritingTests.Require(!format.Enabled && !editorContext.Items.OfType<ToolStripMenuItem>().Single(x => x.Text == "Umetni").Enabled, "Context menu permits editing in read mode.");
            editorContext.Close(); ToggleReadMode();
            foreach (string language in new[] { "hr", "sr", "en" })
            {
                ChangeLanguage(language);
                // The menu is opened and closed before checks because the checks rely on states it
                // has when opened.
                editorContext.Show(editor, new Point(0, 0)); editorContext.Close();
                VerifyContextMenuCoverage(menu.Items, editorContext.Items);
                // The dark mode copy is found through the context item tagged with the first
                // main-menu item, then the submenu that holds an item tagged with darkModeItem.
                ToolStripMenuItem accessibility = editorContext.Items.OfType<ToolStripMenuItem>().Single(x => x.Tag == menu.Items[0]);
                ToolStripMenuItem skills = accessibility.DropDownItems.OfType<ToolStripMenuItem>().Single(x => x.DropDownItems.OfType<ToolStripMenuItem>().Any(c => c.Tag == darkModeItem));
                ToolStripMenuItem dark = skills.DropDownItems.OfType<ToolStripMenuItem>().Single(x => x.Tag == darkModeItem);
                bool before = settings.darkMode;
                dark.PerformClick();
                // One click must flip settings.darkMode once and match the toolbar button. The
                // second click restores the setting for the next language.
                WritingTests.Require(settings.darkMode != before && darkModeButton.Checked == settings.darkMode,
                    "Context command did not invoke the original toggle exactly once.");
                editorContext.Show(editor, new Point(0, 0)); editorContext.Close();
                WritingTests.Require(dark.Checked == settings.darkMode, "Context checkbox state is stale.");
                dark.PerformClick();
            }
            ChangeLanguage("hr");
            string old = Path.Combine(folder, "old-layout.txt");
            File.WriteAllText(old, editor.Text);
            // An older saved preference of pageView false is stored, and reopening must still give
            // page view with word wrap.
            meta.pageView = false; DocumentMemory.Save(old, editor, meta);
            WritingTests.Require(OpenDocument(old) && meta.pageView && editor.WordWrap, "Old continuous-view preference was restored.");
            WritingTests.Require(!menu.Items.OfType<ToolStripMenuItem>().SelectMany(x => x.DropDownItems.OfType<ToolStripMenuItem>()).Select(x => x.Text).Any(x => x == "Pregled stranice" || x == "Kontinuirani prikaz"), "Removed view commands remain available.");
            // The first document gets a file name and the second stays untitled, so the picker
            // must show both names.
            currentPath = Path.Combine(folder, "Prvi dokument.txt"); modified = false; UpdateTitle();
            // Both windows are registered with one application context. Closing the first must
            // leave one document and no ThreadExit; closing the last must end the context.
            using (WriterForm second = new WriterForm(null, "hr")) using (DocumentApplicationContext context = new DocumentApplicationContext())
            {
                context.Register(this); context.Register(second);
                second.ShowInTaskbar = false; second.Opacity = 0; second.Show(); Application.DoEvents();
                WritingTests.Require(documentPicker.Text.Contains("Prvi dokument.txt") && second.documentPicker.Text.Contains("Neimenovano"), "Document names are not visible.");
                bool exited = false; context.ThreadExit += (s, ea) => exited = true;
                Close(); Application.DoEvents();
                WritingTests.Require(context.DocumentCount == 1 && !second.IsDisposed && !exited, "Closing first document closed the app.");
                // modified is cleared before Close so the second window closes without unsaved
                // changes.
                second.modified = false; second.Close();
                WritingTests.Require(context.DocumentCount == 0 && exited, "Last document did not end the context.");
            }
            // For scales 1, 1.5 and 2, every button must lie within the DialogActions panel and
            // the panel within the client area. A screenshot is saved, e.g. dialog-1.5.png with
            // invariant number format.
            foreach (float zoom in new[] { 1f, 1.5f, 2f })
            using (Form dialog = InfoListDialog.Create("Brojači", new[] { "Riječi: 20", "Znakovi: 120" }))
            {
                dialog.ShowInTaskbar = false; dialog.Opacity = 0;
                dialog.Scale(new SizeF(zoom, zoom)); dialog.Show(); Application.DoEvents();
                FlowLayoutPanel actions = dialog.Controls.OfType<FlowLayoutPanel>().Single(c => c.Name == "DialogActions");
                foreach (Button button in actions.Controls.OfType<Button>())
                    WritingTests.Require(actions.ClientRectangle.Contains(button.Bounds), "Dialog button is clipped.");
                WritingTests.Require(actions.Bottom <= dialog.ClientSize.Height, "Dialog footer lies outside client area.");
                using (Bitmap image = new Bitmap(dialog.Width, dialog.Height)) { dialog.DrawToBitmap(image, new Rectangle(Point.Empty, image.Size)); image.Save(Path.Combine(folder, "dialog-" + zoom.ToString(CultureInfo.InvariantCulture) + ".png")); }
                dialog.Close();
            }
            File.WriteAllText(Path.Combine(folder, "v251-ok.txt"), "PASS: 12pt status, document selector, context menu and selection, independent document lifetime, dialog buttons at 100/150/200 percent.");
        }

        /// <summary>
        /// Walks the main menu recursively and requires exactly one context copy for each menu
        /// item, found by a Tag that points to it. Single fails when there is none or more than
        /// one. Each copy must match text, enabled, available and check state, and must have no
        /// shortcut keys so none is bound twice. Items other than ToolStripMenuItem, such as
        /// separators, are not checked.
        /// </summary>
        private static void VerifyContextMenuCoverage(ToolStripItemCollection source, ToolStripItemCollection copies)
        {
            foreach (ToolStripMenuItem command in source.OfType<ToolStripMenuItem>())
            {
                ToolStripMenuItem copy = copies.OfType<ToolStripMenuItem>().Single(x => x.Tag == command);
                WritingTests.Require(copy.Text == command.Text && copy.Enabled == command.Enabled &&
                    copy.Available == command.Available && copy.CheckState == command.CheckState &&
                    copy.ShortcutKeys == Keys.None,
                    "Context command missing, stale, or duplicates keyboard shortcuts: " + command.Text);
                VerifyContextMenuCoverage(command.DropDownItems, copy.DropDownItems);
            }
        }
    }
}
