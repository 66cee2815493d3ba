/*
 * Document jobs of the main window, each run the way a user reaches it: File menu items, the
 * Review menu's document commands, the editor context menu and the command line. Mono shows the
 * open and save dialogs as forms; they are answered by typing full paths in the file name box.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using WriterApp;
using static Writer.Tests.Ui;
using Xunit;

namespace Writer.Tests
{
    /// <summary>
    /// Each test runs its body through Ui.Run, which passes in a folder for its files. It opens a
    /// WriterForm with Ui.Window and runs commands by menu path with Ui.Click, whose callback
    /// receives the form that the command shows; a null callback is passed where no form is
    /// expected.
    /// </summary>
    public class DocumentTests
    {

        /// <summary>Answers Mono's open or save dialog with one or more full paths.</summary>
        private static void Choose(Form dialog, params string[] paths)
        {
            // Only the dialog's direct children are searched, not nested panels. The first
            // drop-down combo box is taken to be the file name box.
            ComboBox name = dialog.Controls.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown);
            // A single path is typed bare; several are quoted and separated by spaces, so a.txt
            // and b.md become "a.txt" "b.md", which is how Merge files receives more than one
            // file.
            name.Text = paths.Length == 1 ? paths[0] : string.Join(" ", paths.Select(p => "\"" + p + "\""));
            ((Button)dialog.AcceptButton).PerformClick();
        }

        /// <summary>Presses the button with this caption in a dialog.</summary>
        private static void Press(Form dialog, string caption)
        {
            // Removing "&" lets a caption such as "&Yes" match "Yes". First throws when no button
            // matches, which fails the test at this point.
            Descendants(dialog).OfType<Button>().First(b => b.Text.Replace("&", "") == caption).PerformClick();
        }

        /// <summary>
        /// Walks the whole control tree depth-first, yielding each child before that child's own
        /// descendants, so buttons and text boxes inside nested containers are found.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<Control> Descendants(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (Control inner in Descendants(child)) yield return inner;
            }
        }

        /// <summary>
        /// Cancel on the unsaved-changes prompt must leave the text as it was; No discards the text
        /// and clears the modified flag.
        /// </summary>
        [Fact]
        public void NewDocumentAsksFirstAndCancelKeepsTheText()
        {
            Ui.Run(folder =>
            {
                WriterForm form = Ui.Window();
                RichTextBox editor = Editor(form);
                // The test expects this change alone to make New document show the unsaved-changes
                // prompt.
                editor.Text = "draft";
                string prompt = null;
                Ui.Click(form, dialog => { prompt = dialog.Text; Press(dialog, "Cancel"); }, "File", "New document");
                Assert.Equal("Unsaved changes", prompt);
                Assert.Equal("draft", editor.Text);
                Ui.Click(form, dialog => Press(dialog, "No"), "File", "New document");
                Assert.Equal("", editor.Text);
                // The private modified field is read by reflection, because after discarding there
                // is nothing left to save.
                Assert.False(Ui.Field<bool>(form, "modified"));
            });
        }

        [Fact]
        public void SaveAsEachFormatWritesAFileThatOpensWithTheSameText()
        {
            Ui.Run(folder =>
            {
                WriterForm form = Ui.Window();
                RichTextBox editor = Editor(form);
                editor.Text = "Plan\nBody with bold word";
                editor.Select(editor.Text.IndexOf("bold"), 4);
                editor.SelectionFont = new Font(editor.Font, FontStyle.Bold);
                editor.Select(0, 0);
                // The caret sits at 0, so only the first line, "Plan", is centred.
                RichTextFormatting.SetParagraphAlignment(editor, "center");
                // The text is captured after formatting; every reopened format must give back
                // exactly this string.
                string text = editor.Text;
                // A PDF needs the Windows printer "Microsoft Print to PDF"; without it the program says so.
                string alert = null;
                // The alert handler is registered before the dialog is accepted, because the
                // failing PDF save shows its alert straight after. The alert's message is read
                // from AccessibleDescription.
                Ui.Click(form, dialog => { OnAlert(shown => alert = shown.Text + ": " + shown.AccessibleDescription); Choose(dialog, Path.Combine(folder, "plan.pdf")); }, "File", "Save document as");
                Assert.Equal("Save error: The Microsoft Print to PDF printer is unavailable.", alert);
                // Markdown last: saving as .md switches the document to Markdown writing.
                string[] extensions = { ".rtf", ".docx", ".html", ".txt", ".md" };
                // Each save goes to the same base name with a new extension, so every format is
                // left on disk for the reopening loop below.
                foreach (string extension in extensions)
                {
                    string path = Path.Combine(folder, "plan" + extension);
                    Ui.Click(form, dialog => Choose(dialog, path), "File", "Save document as");
                    Assert.True(File.Exists(path), "Save as " + extension + " wrote no file.");
                }
                // HTML keeps bold as an inline style on a span. This file is checked by content
                // only and is not reopened.
                Assert.Contains("font-weight:bold;\">bold</span>", File.ReadAllText(Path.Combine(folder, "plan.html")));
                foreach (string extension in extensions.Where(e => e != ".html"))
                {
                    // No handler is passed because the document was just saved, so New document is
                    // expected to clear the editor without a prompt.
                    Ui.Click(form, null, "File", "New document");
                    Assert.Equal("", editor.Text);
                    Ui.Click(form, dialog => Choose(dialog, Path.Combine(folder, "plan" + extension)), "File", "Open document");
                    Assert.Equal(text, editor.Text);
                    Assert.Equal(Path.Combine(folder, "plan" + extension), Ui.Field<string>(form, "currentPath"));
                    // Only a file opened as .md puts the document into Markdown mode.
                    Assert.Equal(extension == ".md", Ui.Field<DocumentMeta>(form, "meta").markdown);
                    if (extension == ".rtf" || extension == ".docx")
                    {
                        // The caret goes one character inside "bold", so SelectionFont reports the
                        // word's own font rather than the plain text at its left edge.
                        editor.Select(text.IndexOf("bold") + 1, 0);
                        Assert.True(editor.SelectionFont.Bold, extension + " lost the bold word.");
                        editor.Select(1, 0);
                        Assert.True(editor.SelectionAlignment == HorizontalAlignment.Center, extension + " lost the centred line.");
                    }
                }
                // A .docx made by Pandoc has a run for each word and space; each opens with its own style (1 bold, 2 italic).
                string made = Path.Combine(folder, "made.docx"), source = Path.Combine(folder, "made.md");
                File.WriteAllText(source, "A **bb** c *ff* g.");
                // Needs pandoc reachable on the path. WaitForExit makes sure the .docx exists
                // before it is opened.
                Process.Start(new ProcessStartInfo("pandoc", "-o \"" + made + "\" \"" + source + "\"") { UseShellExecute = false }).WaitForExit();
                Ui.Click(form, dialog => Choose(dialog, made), "File", "Open document");
                // Each character's FontStyle is cast to an int: Regular 0, Bold 1, Italic 2. "A bb
                // c ff g." has 12 characters, giving 0,0 for "A ", 1,1 for "bb", 0,0,0 for " c ",
                // 2,2 for "ff" and 0,0,0 for " g.".
                Assert.Equal("001100022000", string.Concat(Enumerable.Range(0, editor.TextLength).Select(i => { editor.Select(i, 1); return (int)editor.SelectionFont.Style; })));
                // A Word file whose first chapter's own paragraph ends the section on a new page, and whose footer holds
                // the page number as a simple field with its last shown digit inside.
                string chapters = Path.Combine(folder, "chapters.docx"), w = "xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"";
                // A minimal Word package is built by hand: the body, the relationship that links
                // the footer, and the footer itself, each written as one zip entry.
                using (var zip = new System.IO.Compression.ZipArchive(File.Create(chapters), System.IO.Compression.ZipArchiveMode.Create))
                    foreach (string[] part in new[] {
                        new[] { "word/document.xml", "<w:document " + w + " xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><w:body><w:p><w:pPr><w:sectPr><w:type w:val=\"nextPage\"/></w:sectPr></w:pPr><w:r><w:t>First chapter.</w:t></w:r></w:p><w:p><w:r><w:t>Second chapter.</w:t></w:r></w:p><w:sectPr><w:footerReference w:type=\"default\" r:id=\"f\"/></w:sectPr></w:body></w:document>" },
                        new[] { "word/_rels/document.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"f\" Target=\"footer1.xml\"/></Relationships>" },
                        new[] { "word/footer1.xml", "<w:ftr " + w + "><w:p><w:pPr><w:jc w:val=\"center\"/></w:pPr><w:fldSimple w:instr=\" PAGE \"><w:r><w:t>7</w:t></w:r></w:fldSimple></w:p></w:ftr>" } })
                        using (var writer = new StreamWriter(zip.CreateEntry(part[0]).Open())) writer.Write(part[1]);
                Ui.Click(form, dialog => Choose(dialog, chapters), "File", "Open document");
                // The next-page section break inside the first paragraph is expected to come back
                // as a form feed between the two chapters.
                Assert.Equal("First chapter.\fSecond chapter.", editor.Text);
                PageNumberSettings numbers = Ui.Field<DocumentMeta>(form, "meta").pageNumbers;
                // The bool is concatenated as "True". The footer's centred PAGE field should
                // switch page numbers on at the bottom centre.
                Assert.Equal("True bottom center", numbers.enabled + " " + numbers.vertical + " " + numbers.horizontal);
            });
        }

        [Fact]
        public void NotebookOpensThroughOpenDocument()
        {
            Ui.Run(folder =>
            {
                string path = Path.Combine(folder, "story.writer");
                // The box only supplies the text to save and is disposed as soon as the notebook
                // file is written.
                using (var box = new WordTextBox { Text = "Chapter one" })
                    WriterProjectFormats.Save(box, path, new DocumentMeta(), null, null, "");
                WriterForm form = Ui.Window();
                Ui.Click(form, dialog => Choose(dialog, path), "File", "Open document");
                Assert.Equal("Chapter one", Editor(form).Text);
                Assert.Equal(path, Ui.Field<string>(form, "currentPath"));
            });
        }

        [Fact]
        public void CloseDocumentSavesOnYesAndAnEmptyDocumentClosesWithoutAPrompt()
        {
            Ui.Run(folder =>
            {
                string path = Path.Combine(folder, "kept.txt");
                WriterForm form = Ui.Window();
                RichTextBox editor = Editor(form);
                editor.Text = "keep me";
                // Answering Yes opens a save dialog because the document has no path yet, so its
                // handler must be queued before Yes is pressed.
                Ui.Click(form, prompt =>
                {
                    Ui.OnDialog(save => Choose(save, path));
                    Press(prompt, "Yes");
                }, "File", "Close document");
                Assert.Equal("keep me", File.ReadAllText(path));
                Assert.Equal("", editor.Text);
                // After the close the window holds an empty, unnamed document.
                Assert.Null(Ui.Field<string>(form, "currentPath"));

                string asked = null;
                // The editor is now empty, so no prompt should appear; asked staying null shows
                // the callback never ran.
                Ui.Click(form, prompt => { asked = prompt.Text; Press(prompt, "Cancel"); }, "File", "Close document");
                Assert.Null(asked);
                // With only one window open, Close document empties the document but keeps the
                // window.
                Assert.False(form.IsDisposed);
            });
        }

        [Fact]
        public void ExitAsksFirstAndClosesTheWindowOnNo()
        {
            Ui.Run(folder =>
            {
                WriterForm form = Ui.Window();
                Editor(form).Text = "unsaved";
                Ui.Click(form, prompt => Press(prompt, "Cancel"), "File", "Exit");
                Assert.True(form.Visible && !form.IsDisposed, "Cancel closed the window.");
                Ui.Click(form, prompt => Press(prompt, "No"), "File", "Exit");
                // Closing may finish after the click returns, so the check is polled until the
                // form is disposed or hidden.
                Assert.True(Ui.Until(() => form.IsDisposed || !form.Visible), "No left the window open.");
            });
        }

        [Fact]
        public void MergeFilesJoinsTheChosenFilesInOrderIntoANewUnsavedDocument()
        {
            Ui.Run(folder =>
            {
                string a = Path.Combine(folder, "a.txt"), b = Path.Combine(folder, "b.md"), c = Path.Combine(folder, "c.docx");
                File.WriteAllText(a, "Alpha");
                File.WriteAllText(b, "Beta\n");
                // Lines wider than the box the worker reads them into make that box scroll off the UI thread.
                string gamma = string.Join("\n", Enumerable.Repeat("Gamma, a paragraph long enough to scroll the box it is read into.", 20));
                using (var box = new WordTextBox { Text = gamma })
                    DocumentFormats.Save(box, c, new DocumentMeta());
                WriterForm form = Ui.Window();
                Ui.Click(form, dialog => Choose(dialog, a, b, c), "File", "Merge files");
                // The merge runs on a worker, so the test polls until text arrives.
                Assert.True(Ui.Until(() => Editor(form).TextLength > 0), "Nothing was merged.");
                // A break is added after "Alpha" but no extra one after "Beta\n", so a file's own
                // trailing newline serves as the separator.
                Assert.Equal("Alpha\nBeta\n" + gamma, Editor(form).Text);
                Assert.True(Ui.Field<bool>(form, "modified"));
                Assert.Null(Ui.Field<string>(form, "currentPath"));
                // Merging a .md file does not switch the new document to Markdown, and the result
                // has no path, so it counts as unsaved.
                Assert.False(Ui.Field<DocumentMeta>(form, "meta").markdown);
            });
        }

        [Fact]
        public void InsertTextFromFileAddsTheEditedTextAsItsOwnParagraph()
        {
            Ui.Run(folder =>
            {
                string path = Path.Combine(folder, "quote.txt");
                File.WriteAllText(path, "Quoted line");
                WriterForm form = Ui.Window();
                RichTextBox editor = Editor(form);
                // Inserted at the start: under Mono, Select(end, 0) after a selection that reaches the
                // end of the text breaks RichTextBox.SelectionFont, which the window reads on every move.
                editor.Text = "Existing paragraph that follows.";
                // The caret is placed at the start, so the inserted paragraph goes before the
                // existing text.
                editor.Select(0, 0);
                ContextMenuStrip context = Ui.Field<ContextMenuStrip>(form, "editorContext");
                ToolStripMenuItem insert = context.Items.OfType<ToolStripMenuItem>().First(i => i.Text == "Insert");
                ToolStripMenuItem fromFile = insert.DropDownItems.OfType<ToolStripMenuItem>().First(i => i.Text.StartsWith("Text from file"));
                string shown = null;
                // The file dialog's handler queues the next handler, for the window that shows the
                // file's text, before accepting; that window opens only after the file is chosen.
                Ui.OnDialog(dialog =>
                {
                    Ui.OnDialog(body =>
                    {
                        // Single expects exactly one text box in that window, holding the file's
                        // text for editing.
                        TextBox text = Descendants(body).OfType<TextBox>().Single();
                        shown = text.Text;
                        text.Text += " (edited)";
                        Press(body, "Add text");
                    });
                    Choose(dialog, path);
                });
                fromFile.PerformClick();
                Assert.Equal("Quoted line", shown);
                // The edited text is inserted with its own line break in front of the existing
                // paragraph.
                Assert.Equal("Quoted line (edited)\nExisting paragraph that follows.", editor.Text);
                Assert.True(Ui.Field<bool>(form, "modified"));
            });
        }

        [Fact]
        public void ExportMarkdownWritesHeadingsAsHashesAndThePandocDefaults()
        {
            Ui.Run(folder =>
            {
                string path = Path.Combine(folder, "out.md");
                WriterForm form = Ui.Window();
                RichTextBox editor = Editor(form);
                editor.Text = "Title\nBody";
                editor.Select(0, 0);
                ContextMenuStrip context = Ui.Field<ContextMenuStrip>(form, "editorContext");
                context.Items.OfType<ToolStripMenuItem>().First(i => i.Text == "Formatting")
                    .DropDownItems.OfType<ToolStripMenuItem>().First(i => i.Text == "Headings and body text")
                    .DropDownItems.OfType<ToolStripMenuItem>().First(i => i.Text.StartsWith("Heading 1")).PerformClick();
                Ui.Click(form, dialog => Choose(dialog, path), "File", "Export Markdown");
                // Line endings are normalised so the check holds whether the file uses CRLF or LF.
                Assert.Equal("# Title\nBody", File.ReadAllText(path).Replace("\r\n", "\n"));
                // The Pandoc settings go to a separate file named after the export with
                // ".pandoc.yaml" added.
                Assert.StartsWith("from: markdown", File.ReadAllText(path + ".pandoc.yaml"));
            });
        }

        [Fact]
        public void AddDocumentOpensAWindowThatThePickerAndTheReviewCommandsSwitchToAndClose()
        {
            Ui.Run(folder =>
            {
                string path = Path.Combine(folder, "second.txt");
                File.WriteAllText(path, "Second");
                WriterForm first = Ui.Window();
                Ui.Click(first, dialog => Choose(dialog, path), "Review", "Add document");
                // The new window is the one open WriterForm that is neither the first nor
                // disposed.
                WriterForm second = Application.OpenForms.OfType<WriterForm>().Single(f => f != first && !f.IsDisposed);
                Assert.Equal("Second", Editor(second).Text);

                var picker = Ui.Field<ToolStripDropDownButton>(second, "documentPicker");
                Assert.Equal("Document: second.txt", picker.Text);
                picker.ShowDropDown();
                ToolStripMenuItem[] entries = picker.DropDownItems.OfType<ToolStripMenuItem>().ToArray();
                Assert.Equal(2, entries.Length);
                // The checked entry is the current window, and its caption is the file name
                // followed by its folder.
                Assert.StartsWith("second.txt — " + folder, entries.Single(i => i.Checked).Text);
                // Picking the other entry should move focus to the first window's editor.
                entries.Single(i => !i.Checked).PerformClick();
                picker.HideDropDown();
                Assert.True(Ui.Until(() => Editor(first).Focused), "The picker did not move to the first window.");
                Ui.Click(first, null, "Review", "Next open document");
                Assert.True(Ui.Until(() => Editor(second).Focused), "Next open document did not move to the second window.");

                Ui.Click(second, null, "Review", "Close current additional document");
                Assert.True(Ui.Until(() => second.IsDisposed), "The additional window stayed open.");
                // On the first window this command leaves the window open.
                Ui.Click(first, null, "Review", "Close current additional document");
                Assert.False(first.IsDisposed);
                // With two windows open, File > Close document closes the window instead of emptying it.
                Ui.Click(first, dialog => Choose(dialog, path), "Review", "Add document");
                WriterForm third = Application.OpenForms.OfType<WriterForm>().Single(f => f != first && !f.IsDisposed);
                Ui.Click(third, null, "File", "Close document");
                Assert.True(Ui.Until(() => third.IsDisposed), "Close document left the second window open.");
            });
        }

        /// <summary>Presses OK on the next alert, passing over the progress window that has no buttons.</summary>
        private static void OnAlert(Action<Form> seen)
        {
            Ui.OnDialog(form =>
            {
                // A form without buttons, the progress window, is skipped by re-registering for
                // the next form; the callback and OK apply only to the first form that has
                // buttons.
                if (!Descendants(form).OfType<Button>().Any()) { OnAlert(seen); return; }
                seen(form);
                Press(form, "OK");
            });
        }

        [Fact]
        public void ADamagedFileStopsOpenAndMergeWithAnErrorAndTheDocumentStays()
        {
            Ui.Run(folder =>
            {
                string kept = Path.Combine(folder, "kept.txt"), broken = Path.Combine(folder, "broken.docx");
                File.WriteAllText(kept, "Kept text");
                File.WriteAllText(broken, "not a Word file");
                // Ui.Window is given a path, so the window starts with that file open and
                // currentPath set.
                WriterForm form = Ui.Window(kept);
                string alert = null;
                Ui.Click(form, dialog => { OnAlert(shown => alert = shown.Text); Choose(dialog, broken); }, "File", "Open document");
                Assert.Equal("Open error", alert);
                Assert.Equal("Kept text", Editor(form).Text);
                Assert.Equal(kept, Ui.Field<string>(form, "currentPath"));

                alert = null;
                Ui.Click(form, dialog => { OnAlert(shown => alert = shown.Text); Choose(dialog, kept, broken); }, "File", "Merge files");
                Assert.True(Ui.Until(() => alert != null), "No merge error was shown.");
                Assert.Equal("Merge error", alert);
                // A single damaged file stops the whole merge; even the readable file is not
                // added, and the open document stays as it was.
                Assert.Equal("Kept text", Editor(form).Text);
                Assert.Equal(kept, Ui.Field<string>(form, "currentPath"));
            });
        }

        [Fact]
        public void StartWithAFileArgumentOpensThatFileAndEndsWhenTheWindowCloses()
        {
            Ui.Run(folder =>
            {
                string path = Path.Combine(folder, "start.txt");
                File.WriteAllText(path, "Opened at start");
                string shown = null;
                // The window that Main shows reaches the dialog handler, which records its text
                // and closes it so Main can return.
                Ui.OnDialog(window =>
                {
                    shown = Editor((WriterForm)window).Text;
                    window.Close();
                });
                // Main is a private static method, so it is found by reflection. The argument
                // array is wrapped in an object[] so Invoke passes it as Main's one string[]
                // parameter.
                MethodInfo main = typeof(Program).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
                // Main is expected to return 0 once its window has closed.
                Assert.Equal(0, main.Invoke(null, new object[] { new[] { path } }));
                Assert.Equal("Opened at start", shown);
            });
        }
    }
}
