/*
 * The jobs that rest on the Windows system libraries, run from the main window under the stand-in
 * in stubs/win32: bold and reading it back (rich-edit character formats and the text object
 * model), a heading and line spacing through a DOCX save and reopen (paragraph formats), Go to
 * page (page layout by EM_FORMATRANGE), voice input when the stand-in has no microphone (waveIn),
 * and where the rich-edit control must behave otherwise than Mono's RichTextBox: letters past
 * Latin-1 through the RTF every opened document passes, selections across line breaks, undo,
 * page breaks ending a display line, the text margins, the menu keys while a menu is open, the
 * selection's font read while the selection changes (File > New document, text inserted at the
 * end), a DOCX ending in a table opened, and the Menu key and Shift+F10 opening the editor's
 * context menu.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using WriterApp;
using static Writer.Tests.Ui;
using Xunit;

namespace Writer.Tests
{
    /// <summary>
    /// Each test does its work inside the Ui.Run callback and uses the folder it is handed for any
    /// file on disk. It drives the window through menu paths, key combinations and dialog handlers,
    /// and sets up the text directly on the editor field.
    /// </summary>
    public class WindowsStandInTests
    {

        /// <summary>
        /// Passes the key combination to the form's ProcessCmdKey through Ui.Call with an empty
        /// Message, so a shortcut is checked the way the form's command-key handling sees it.
        /// </summary>
        static void Key(WriterForm form, Keys keys) { Ui.Call(form, "ProcessCmdKey", new Message(), keys); }

        /// <summary>
        /// Depth-first walk of the control tree: each control comes before its own descendants, and
        /// the parent itself is left out. Controls nested inside panels of a dialog are found this
        /// way, where parent.Controls alone would give only the top level.
        /// </summary>
        static System.Collections.Generic.IEnumerable<Control> All(Control parent)
        {
            return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
        }

        /// <summary>
        /// Searches only the dialog's top-level controls. The first ComboBox with the editable
        /// DropDown style takes the path, then the button reading Save is clicked; the ampersands
        /// are stripped first so a mnemonic caption such as "&amp;Save" still matches.
        /// </summary>
        static void SaveAs(Form dialog, string path)
        {
            dialog.Controls.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
            dialog.Controls.OfType<Button>().First(b => b.Text.Replace("&", "") == "Save").PerformClick();
        }

        /// <summary>
        /// Unlike SaveAs, this searches the whole control tree. It requires the exact ComboBox
        /// type, so a subclass with the same DropDown style is passed over.
        /// </summary>
        static void OpenFile(Form dialog, string path)
        {
            All(dialog).OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
            All(dialog).OfType<Button>().First(b => b.Text.Replace("&", "") == "Open").PerformClick();
        }

        [Fact]
        public void CtrlShift1MakesTheSelectionBoldAndShiftF3ReadsItBack()
        {
            Ui.Run(folder =>
            {
                WriterForm form = Ui.Window();
                RichTextBox editor = Ui.Field<RichTextBox>(form, "editor");
                editor.Text = "Plain words and more plain words";
                // Selects "words", offset 6 and length 5, in the first half of the text; the
                // shortcut below should make only those five letters bold.
                editor.Select(6, 5);
                Key(form, Keys.Control | Keys.Shift | Keys.D1);
                // The caret at 8 sits inside the bolded "words", and the caret at 2 below sits
                // inside "Plain", which must stay regular.
                editor.Select(8, 0);
                Ui.Click(form, null, "File", "Accessibility", "Read formatting at cursor");
                Assert.Contains("Bold.", Spoken(form));
                editor.Select(2, 0);
                Ui.Click(form, null, "File", "Accessibility", "Read formatting at cursor");
                Assert.Contains("Regular letter.", Spoken(form));
            });
        }

        [Fact]
        public void AHeadingAndOneAndAHalfLineSpacingSurviveADocxSaveAndReopen()
        {
            Ui.Run(folder =>
            {
                string path = Path.Combine(folder, "chapter.docx");
                WriterForm form = Ui.Window();
                RichTextBox editor = Ui.Field<RichTextBox>(form, "editor");
                // Offsets: "Chapter one" is 0 to 10, "The body of the chapter." is 12 to 35 and "A
                // closing line." is 37 to 51. So 3 is in the heading, 15 in the body paragraph and
                // 40 in the closing line.
                editor.Text = "Chapter one\nThe body of the chapter.\nA closing line.";
                editor.SelectAll();
                // The whole text gets 2.0 first, and the second paragraph is then overridden to
                // 1.5. After reopening, the two readings show that both the override and the value
                // set for the whole text survived.
                Ui.Click(form, null, "Text tools", "Line spacing", "2.0");
                editor.Select(15, 0);
                Ui.Click(form, null, "Text tools", "Line spacing", "1.5");
                editor.Select(0, 0);
                // The caret is at offset 0, so the heading shortcut applies to the "Chapter one"
                // paragraph.
                Key(form, Keys.Control | Keys.D1);
                Ui.Click(form, dialog => SaveAs(dialog, path), "File", "Save document as");
                // Ui.Until is given the check as a lambda, so the check can be made again and does
                // not depend on the file existing the moment Click returns.
                Assert.True(Ui.Until(() => File.Exists(path)), "The document was not saved.");

                // A second window opened on the saved path, so every formatting reading below
                // comes from the DOCX and not from the first editor.
                WriterForm reopened = Ui.Window(path);
                RichTextBox text = Ui.Field<RichTextBox>(reopened, "editor");
                // Only the start of the text is compared, so anything the round trip adds at the
                // end does not fail the test.
                Assert.StartsWith("Chapter one\nThe body", text.Text);
                text.Select(3, 0);
                Ui.Click(reopened, null, "File", "Accessibility", "Read formatting at cursor");
                Assert.Contains("Heading", Spoken(reopened));
                text.Select(15, 0);
                Ui.Click(reopened, null, "Text tools", "Line spacing", "Read line spacing");
                Assert.StartsWith("Line spacing 1.5.", Spoken(reopened));
                text.Select(40, 0);
                Ui.Click(reopened, null, "Text tools", "Line spacing", "Read line spacing");
                Assert.StartsWith("Line spacing 2.0.", Spoken(reopened));
            });
        }

        [Fact]
        public void GoToPageReachesTheSecondPageOfATwoPageText()
        {
            Ui.Run(folder =>
            {
                WriterForm form = Ui.Window();
                RichTextBox editor = Ui.Field<RichTextBox>(form, "editor");
                // Forty paragraphs, each one long sentence, joined by line feeds. The text is
                // meant to fill exactly two pages, which is checked through the dialog's maximum
                // below.
                editor.Text = string.Join("\n", Enumerable.Range(1, 40).Select(n => "Paragraph " + n + " is long enough to need a second line on an A4 page at the usual size of body text."));
                editor.Select(0, 0);
                // Records the NumericUpDown maximum, the highest page the Go to page dialog
                // offers, so the page count computed by the layout can be checked.
                int offered = 0;
                // The handler is registered before the shortcut is pressed because the dialog
                // appears during the Key call. The handler picks page 2 and confirms with the OK
                // button.
                Ui.OnDialog(dialog =>
                {
                    var number = All(dialog).OfType<NumericUpDown>().Single();
                    offered = (int)number.Maximum;
                    number.Value = 2;
                    All(dialog).OfType<Button>().First(b => b.DialogResult == DialogResult.OK).PerformClick();
                });
                Key(form, Keys.Control | Keys.Shift | Keys.G);
                Assert.Equal(2, offered);
                int start = editor.SelectionStart;
                // The caret must have moved off offset 0 and must not sit at the very end. This
                // also keeps start - 1 a valid index for the next check.
                Assert.InRange(start, 1, editor.TextLength - 1);
                // The page boundary must fall after a space or a line feed, never between two
                // letters of a word.
                Assert.True(editor.Text[start - 1] == ' ' || editor.Text[start - 1] == '\n', "Page 2 starts inside a word.");
                Assert.Equal("Page 2 of 2", Ui.Field<ToolStripItem>(form, "pageStatus").Text);
            });
        }

        /// <summary>
        /// Without a stand-in microphone file there is no input device: voice input says so and
        /// the window carries on (recording from the file is covered by TranscriptionTests).
        /// </summary>
        [Fact]
        public void VoiceInputWithoutAMicrophoneSaysSoAndTheWindowCarriesOn()
        {
            Ui.Run(folder =>
            {
                Environment.SetEnvironmentVariable("WRITEPAD_STANDIN_MICROPHONE", null);
                WriterForm form = Ui.Window();
                AppSettings settings = Ui.Field<AppSettings>(form, "settings");
                // Sets a transcription service, records consent for it and stores a key, so the
                // input device is the only thing missing for voice input here.
                settings.transcriptionService = "groq";
                settings.cloudConsent.Add("groq");
                CloudKeys.Set(settings, "groq", "gsk_test");
                string said = "";
                // Joins the text of every control in the dialog, so the message is found wherever
                // in the dialog it sits. The handler then closes the dialog so the test can go on.
                Ui.OnDialog(dialog => { said = string.Join(" ", All(dialog).Select(c => c.Text)); dialog.Close(); });
                Key(form, Keys.Alt | Keys.Shift | Keys.G);
                Assert.Contains("The microphone is not available", said);
                Assert.False(Ui.Field<MicrophoneRecorder>(form, "voiceRecorder").IsRecording);
                Assert.False(Ui.Field<ToolStripMenuItem>(form, "voiceRecordItem").Checked);
            });
        }

        [Fact]
        public void AnOpenedTextFileKeepsItsCroatianAndSerbianLetters()
        {
            Ui.Run(folder =>
            {
                string path = Path.Combine(folder, "pismo.txt");
                // Mixes letters past Latin-1, an en dash, curly quotes and the euro sign with
                // braces and a backslash, which are RTF control characters. All of these must come
                // through the RTF load unchanged.
                File.WriteAllText(path, "Važno: čćšđž ČĆŠĐŽ\nĐurđevdan – „citat“ € {x} \\ kraj");
                WriterForm form = Ui.Window();
                Ui.Click(form, dialog => OpenFile(dialog, path), "File", "Open document");
                // The expected value is read back with File.ReadAllText, so it is decoded the same
                // way it was written.
                Assert.Equal(File.ReadAllText(path), Ui.Field<RichTextBox>(form, "editor").Text);
            });
        }

        [Fact]
        public void CtrlShift1OnASelectionAcrossLineBreaksBoldsOnlyTheSelection()
        {
            Ui.Run(folder =>
            {
                WriterForm form = Ui.Window();
                RichTextBox editor = Ui.Field<RichTextBox>(form, "editor");
                // Offsets: a=0, b=1, line feed=2, c=3, d=4, line feed=5, e=6, f=7, g=8. Select(1,
                // 6) covers b through e, taking in both line breaks.
                editor.Text = "ab\ncd\nefg";
                editor.Select(1, 6);
                Key(form, Keys.Control | Keys.Shift | Keys.D1);
                editor.Select(4, 0);
                Ui.Click(form, null, "File", "Accessibility", "Read formatting at cursor");
                Assert.Contains("Bold.", Spoken(form));
                // Offset 8 is past e, the last selected letter at 6. Whether the read uses f or g,
                // that letter lies outside the selection.
                editor.Select(8, 0);
                Ui.Click(form, null, "File", "Accessibility", "Read formatting at cursor");
                Assert.Contains("Regular letter.", Spoken(form));
            });
        }

        [Fact]
        public void UndoGivesTheTextBackAfterANewPageAtTheStartAndAfterCuttingAWord()
        {
            Ui.Run(folder =>
            {
                WriterForm form = Ui.Window();
                RichTextBox editor = Ui.Field<RichTextBox>(form, "editor");
                editor.Text = "Plain words\nSecond line";
                editor.Select(0, 0);
                // With the caret at 0, Ctrl+Enter puts a form feed before the first letter, as the
                // next assertion spells out.
                Key(form, Keys.Control | Keys.Enter);
                Assert.Equal("\fPlain words\nSecond line", editor.Text);
                Ui.Click(form, null, "Edit", "Undo");
                Assert.Equal("Plain words\nSecond line", editor.Text);
                // Selects "words" (6 to 10) so the cut leaves "Plain " followed by the line feed.
                editor.Select(6, 5);
                Ui.Click(form, null, "Edit", "Cut");
                Assert.Equal("Plain \nSecond line", editor.Text);
                Ui.Click(form, null, "Edit", "Undo");
                Assert.Equal("Plain words\nSecond line", editor.Text);
            });
        }

        [Fact]
        public void CtrlEnterTwiceShowsPageThreeOfThree()
        {
            Ui.Run(folder =>
            {
                WriterForm form = Ui.Window();
                RichTextBox editor = Ui.Field<RichTextBox>(form, "editor");
                editor.Text = "First page";
                // The caret is at the end, so both page breaks follow the text, giving three
                // pages.
                editor.Select(editor.TextLength, 0);
                Key(form, Keys.Control | Keys.Enter);
                Key(form, Keys.Control | Keys.Enter);
                ToolStripItem status = Ui.Field<ToolStripItem>(form, "pageStatus");
                // The status text is passed as the failure message, so a failure shows what the
                // status read instead.
                Assert.True(Ui.Until(() => status.Text == "Page 3 of 3"), status.Text);
            });
        }

        [Fact]
        public void ContinuousViewKeepsAMarginOnBothSidesOfTheText()
        {
            Ui.Run(folder =>
            {
                WriterForm form = Ui.Window();
                RichTextBox editor = Ui.Field<RichTextBox>(form, "editor");
                // Twenty copies joined by spaces make one paragraph that has to wrap across
                // several display lines.
                editor.Text = string.Join(" ", Enumerable.Repeat("A long paragraph that runs across the window.", 20));
                Ui.Click(form, null, "Review", "Word wrap");
                int quarterInch;
                // A quarter inch in pixels; for example, 96 dpi gives 24.
                using (var graphics = editor.CreateGraphics()) quarterInch = (int)graphics.DpiX / 4;
                int top = editor.GetPositionFromCharIndex(0).Y, offset = 0;
                // The first letter must start at least a quarter inch from the left, with two
                // pixels of tolerance.
                Assert.InRange(editor.GetPositionFromCharIndex(0).X, quarterInch - 2, editor.ClientSize.Width);
                // Walks every character that shares the first display line's Y position. Each one
                // must stay more than a quarter inch, less two pixels, from the right edge.
                for (; editor.GetPositionFromCharIndex(offset).Y == top; offset++)
                    Assert.True(editor.GetPositionFromCharIndex(offset).X < editor.ClientSize.Width - quarterInch + 2, "The text reaches the right edge.");
                // At least ten characters must fit on the first line, and the line must end before
                // the text does, which proves that it wrapped.
                Assert.InRange(offset, 10, editor.TextLength - 1);
            });
        }

        [Fact]
        public void AltAndALetterOpenAnotherMenuWhileOneIsOpen()
        {
            Ui.Run(folder =>
            {
                WriterForm form = Ui.Window();
                MenuStrip menu = Ui.Field<MenuStrip>(form, "menu");
                // Items 0 and 1 are taken to be the File and Edit menus.
                var file = (ToolStripMenuItem)menu.Items[0];
                var edit = (ToolStripMenuItem)menu.Items[1];
                PressKeys(form, Keys.Menu, Keys.F);
                Assert.True(Ui.Until(() => file.DropDown.Visible), "Alt+F did not open the File menu.");
                PressKeys(form, Keys.Menu, Keys.E);
                // Both conditions are needed: Edit must be open and File must have closed, not
                // merely both being shown.
                Assert.True(Ui.Until(() => edit.DropDown.Visible && !file.DropDown.Visible), "Alt+E did not move from the File menu to the Edit menu.");
            });
        }

        /// <summary>
        /// Searches the whole dialog tree for the button with this caption, ignoring mnemonic
        /// ampersands.
        /// </summary>
        static void Answer(Form dialog, string caption)
        {
            All(dialog).OfType<Button>().First(b => b.Text.Replace("&", "") == caption).PerformClick();
        }

        [Fact]
        public void NewDocumentAnsweredNoWithASelectionGivesABlankDocument()
        {
            Ui.Run(folder =>
            {
                WriterForm form = Ui.Window();
                RichTextBox editor = Ui.Field<RichTextBox>(form, "editor");
                editor.Text = "First line\nSecond line\n";
                // Selects "nd l", offsets 15 to 18 inside "Second line", so a selection is still
                // active when the document is cleared.
                editor.Select(15, 4);
                Ui.Click(form, dialog => Answer(dialog, "No"), "File", "New document");
                Assert.Equal("", editor.Text);
            });
        }

        [Fact]
        public void TextFromFileInsertedAtTheEndOfTheTextEndsTheDocument()
        {
            Ui.Run(folder =>
            {
                string path = Path.Combine(folder, "quote.txt");
                File.WriteAllText(path, "Quoted line");
                WriterForm form = Ui.Window();
                RichTextBox editor = Ui.Field<RichTextBox>(form, "editor");
                editor.Text = "Existing paragraph.\n";
                editor.Select(editor.TextLength, 0);
                // The Insert submenu is taken from the editor's context menu, not from the main
                // menu.
                ToolStripMenuItem insert = Ui.Field<ContextMenuStrip>(form, "editorContext").Items.OfType<ToolStripMenuItem>().First(i => i.Text == "Insert");
                // The outer handler serves the file dialog. It registers the handler for the
                // dialog that follows before choosing the file, because that next dialog appears
                // during OpenFile's click.
                Ui.OnDialog(dialog =>
                {
                    Ui.OnDialog(body => Answer(body, "Add text"));
                    OpenFile(dialog, path);
                });
                insert.DropDownItems.OfType<ToolStripMenuItem>().First(i => i.Text.StartsWith("Text from file")).PerformClick();
                // The file holds no line feed, yet the inserted text must end the document with
                // one.
                Assert.Equal("Existing paragraph.\nQuoted line\n", editor.Text);
                // After the insertion, the caret must sit at the very end.
                Assert.Equal(editor.TextLength, editor.SelectionStart);
            });
        }

        [Fact]
        public void ADocxEndingInATableOpensAndTheWindowCarriesOn()
        {
            Ui.Run(folder =>
            {
                string path = Path.Combine(folder, "table.docx");
                var meta = new DocumentMeta();
                // "Before\n" takes offsets 0 to 6, so a table starting at 7 with length 4 covers
                // "a\tb\n". That is one row of two cells, ending at the last character of the
                // text.
                meta.tables.Add(new TableInfo { start = 7, length = 4, rows = 1, columns = 2 });
                // A throwaway RichTextBox only supplies the text to save and is disposed straight
                // after.
                using (var box = new RichTextBox { Text = "Before\na\tb\n" })
                    DocumentFormats.Save(box, path, meta);
                WriterForm form = Ui.Window();
                RichTextBox editor = Ui.Field<RichTextBox>(form, "editor");
                Ui.Click(form, dialog => OpenFile(dialog, path), "File", "Open document");
                // Opening counts as done once the form's currentPath equals the chosen file.
                Assert.True(Ui.Until(() => Ui.Field<string>(form, "currentPath") == path), "The document did not open.");
                Assert.StartsWith("Before\na", editor.Text);
                // Skips "Before\na" and requires only that b appears later, so the cell separator
                // may come back in any form.
                Assert.Contains("b", editor.Text.Substring(8));
                editor.Select(editor.TextLength, 0);
                // Typing at the end shows the editor still accepts text after the table.
                editor.SelectedText = "After";
                Assert.EndsWith("After", editor.Text);
            });
        }

        [Fact]
        public void TheMenuKeyAndShiftF10OpenTheEditorContextMenu()
        {
            Ui.Run(folder =>
            {
                WriterForm form = Ui.Window();
                RichTextBox editor = Ui.Field<RichTextBox>(form, "editor");
                ContextMenuStrip context = Ui.Field<ContextMenuStrip>(form, "editorContext");
                // The editor takes the focus first so the key is aimed at it.
                editor.Focus();
                PressKeys(form, Keys.Apps);
                Assert.True(Ui.Until(() => context.Visible), "The Menu key did not open the context menu.");
                context.Close();
                editor.Focus();
                // After closing the menu and refocusing the editor, DoEvents lets the pending
                // window messages run before the next key combination is sent.
                Application.DoEvents();
                // Shift is sent before F10, so the two keys form the Shift+F10 combination.
                PressKeys(form, Keys.ShiftKey, Keys.F10);
                Assert.True(Ui.Until(() => context.Visible), "Shift+F10 did not open the context menu.");
                context.Close();
            });
        }
    }
}
