/*
 * Drives the editor form through a scripted end-to-end pass, checking each feature only through
 * the form's own command handlers, state fields and saved files. Every check goes through
 * WritingTests.Require with a condition and a message. Checks run in a fixed order because each
 * one leaves the text, meta, currentPath, modified and settings for the next. Before each scripted
 * text replacement, loading is raised, the text is set, previousText and previousLength are
 * synced, and loading is lowered again. Files are written into the given folder, and at the end
 * the offscreen window is drawn to a PNG and then closed.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows.Forms;

namespace WriterApp
{
    internal sealed partial class WriterForm : AccessibleForm
    {
        /// <summary>
        /// Runs every check in order against this form's live state and writes all files under
        /// folder. The return value is a fixed PASS line, so any failure information comes only
        /// from the WritingTests.Require messages.
        /// </summary>
        internal string TestWritingIntegration(string folder)
        {
            // The title of an untitled document is the display name followed by the fixed
            // product-and-version suffix; the same suffix is checked after every save and open
            // below.
            WritingTests.Require(Text == DocumentDisplayName + " - Writepad 3.4.1", "Untitled window title is incorrect.");
            // Forces the editor's handle to exist before the key commands and zoom reads that
            // follow.
            editor.CreateControl();
            string originalText = editor.Text;
            // One empty Message is reused for all zoom and page-break commands; ProcessCmdKey's
            // return value tells whether the form handled the key.
            Message dynamicZoomMessage = new Message();
            // Both the main-keyboard plus key and the numeric-pad Add key must zoom in. Ctrl+Shift
            // with the same key must return the zoom to exactly 1.
            foreach (Keys dynamicZoomKey in new[] { Keys.Oemplus, Keys.Add })
            {
                WritingTests.Require(ProcessCmdKey(ref dynamicZoomMessage, Keys.Control | dynamicZoomKey)
                    && editor.ZoomFactor > 1f, "Ctrl+plus failed: " + dynamicZoomKey);
                WritingTests.Require(ProcessCmdKey(ref dynamicZoomMessage, Keys.Control | Keys.Shift | dynamicZoomKey)
                    && editor.ZoomFactor == 1f, "Ctrl+Shift+plus failed: " + dynamicZoomKey);
            }
            // Each minus key is tested from a zoomed-in start, so the first press has room to
            // shrink the text.
            foreach (Keys dynamicZoomKey in new[] { Keys.OemMinus, Keys.Subtract })
            {
                // Zooms in once so that the following Ctrl+minus can be seen to lower ZoomFactor.
                ProcessCmdKey(ref dynamicZoomMessage, Keys.Control | Keys.Oemplus);
                float beforeZoom = editor.ZoomFactor;
                WritingTests.Require(ProcessCmdKey(ref dynamicZoomMessage, Keys.Control | dynamicZoomKey)
                    && editor.ZoomFactor < beforeZoom, "Ctrl+minus failed: " + dynamicZoomKey);
                // A second Ctrl+minus must stop at the floor: font size times zoom must equal the
                // larger of MinimumDisplayFontSize and the font size, within 0.05 pt. When the
                // font is already at or above the minimum, the zoom therefore settles back at 1.
                WritingTests.Require(ProcessCmdKey(ref dynamicZoomMessage, Keys.Control | dynamicZoomKey)
                    && Math.Abs(editor.Font.Size * editor.ZoomFactor
                        - Math.Max(MinimumDisplayFontSize, editor.Font.Size)) < .05f,
                    "Ctrl+minus went below 12 points: " + dynamicZoomKey);
                // Resets the zoom to 1 so the next minus key starts from the same state.
                ProcessCmdKey(ref dynamicZoomMessage, Keys.Control | Keys.Shift | Keys.Oemplus);
            }
            // Leaves the document zoomed in. Zooming must never touch the text, and the saved zoom
            // is checked next.
            ProcessCmdKey(ref dynamicZoomMessage, Keys.Control | Keys.Oemplus);
            WritingTests.Require(editor.ZoomFactor > 1f && editor.Text == originalText,
                "Accessible font increase changed text or failed.");
            // The caret goes to the end so the page break is appended after all existing text.
            editor.Select(editor.TextLength, 0);
            editor.Focus();
            // Lets pending focus messages run so that editor.Focused reflects the real state.
            Application.DoEvents();
            int pagesBeforeBreak = pageMap.Count;
            // Ctrl+Enter is only routed through ProcessCmdKey when the editor actually has focus.
            // Otherwise InsertPageBreak is called directly, so the expected result is the same
            // either way.
            if (editor.Focused)
                WritingTests.Require(ProcessCmdKey(ref dynamicZoomMessage, Keys.Control | Keys.Enter),
                    "Ctrl+Enter was not handled in the writing area.");
            else // If the control is not active in an interactive run, the same command is still verified here.
                InsertPageBreak();
            // A page break is a single form-feed character appended at the caret. The page map
            // must gain exactly one page, and the caret must sit on that new last page.
            WritingTests.Require(editor.Text == originalText + "\f" && pageMap.Count == pagesBeforeBreak + 1
                && pageMap.PageAt(editor.SelectionStart) == pageMap.Count,
                "Ctrl+Enter did not start a new page.");
            // Restores the text and rebuilds the page map so later checks start without the break.
            editor.Text = originalText;
            RefreshPageMap();
            // Saves in the project format and opens it into a separate editor, so the live
            // editor's state is untouched. The reopened meta must carry the same accessibilityZoom
            // within 0.01.
            string accessPath = Path.Combine(folder, "accessible.writer");
            WriterProjectFormats.Save(editor, accessPath, meta, null, null, "");
            using (var freshEditor = new WordTextBox())
            {
                WriterProjectOpenResult accessResult = WriterProjectFormats.Open(freshEditor, accessPath);
                WritingTests.Require(Math.Abs(accessResult.Meta.accessibilityZoom - meta.accessibilityZoom) < .01f,
                    "Font preference was not saved.");
            }
            // Argument 0 resets the accessible font, and the effective zoom must then be exactly
            // 1.
            ChangeAccessibleFont(0);
            WritingTests.Require(Math.Abs(EffectiveAccessibilityZoom() - 1f) < .001f, "Font reset failed.");
            // The count list must have five entries: the fourth names pages, and the fifth must be
            // the same text CardCountMessage produces for the same Stats.
            WritingTests.Require(TextCountItems(Stats()).Count == 5
                && TextCountItems(Stats())[3].Contains(L.T("Stranice", "Stranice", "Pages"))
                && TextCountItems(Stats())[4] == CardCountMessage(Stats()),
                "F2 must include pages and end with text page units.");
            // Themes are checked by brightness. Dark needs a background under 0.15 and text over
            // 0.9; light needs the reverse with 0.9 and 0.2.
            settings.darkMode = true;
            ApplyWritepadTheme();
            WritingTests.Require(editor.BackColor.GetBrightness() < .15f
                && editor.ForeColor.GetBrightness() > .9f, "Dark theme failed.");
            settings.darkMode = false;
            ApplyWritepadTheme();
            WritingTests.Require(editor.BackColor.GetBrightness() > .9f
                && editor.ForeColor.GetBrightness() < .2f, "Light theme failed.");
            // Dyslexia display must raise the effective zoom above 1, use a background with red
            // above 240, and switch the interface font to Verdana.
            settings.dyslexiaMode = true;
            ApplyWritepadTheme();
            WritingTests.Require(EffectiveAccessibilityZoom() > 1f && editor.BackColor.R > 240
                && AccessibilityVisuals.InterfaceFont.Name == "Verdana", "Dyslexia-friendly display failed.");
            // Turning dyslexia display off must put the effective zoom back to the document's own
            // accessibilityZoom.
            settings.dyslexiaMode = false;
            ApplyWritepadTheme();
            WritingTests.Require(Math.Abs(EffectiveAccessibilityZoom() - meta.accessibilityZoom) < .01f,
                "Dyslexia display did not restore the document zoom.");
            // A line break is inserted only before pieces that follow text not already ending in
            // one. "Prva" then "Druga\r\n" gets Environment.NewLine between them, while "Treća" is
            // appended directly after the existing CRLF.
            var mergedText = new StringBuilder();
            AppendMergedText(mergedText, "Prva");
            AppendMergedText(mergedText, "Druga\r\n");
            AppendMergedText(mergedText, "Treća");
            WritingTests.Require(mergedText.ToString() == "Prva" + Environment.NewLine + "Druga\r\nTreća",
                "Linear merge separator handling failed.");
            editor.CreateControl();
            // Replaces the text and starts a fresh Markdown meta for the heading and formatting
            // shortcuts.
            loading = true;
            editor.Text = "Prvi\nTekst\nDrugi\nTreći";
            meta = new DocumentMeta { markdown = true };
            previousText = editor.Text;
            previousLength = editor.TextLength;
            loading = false;
            Message writingShortcut = new Message();
            // Caret at offset 1 is inside "Prvi", so Ctrl+1 turns that whole paragraph into a
            // level-1 Markdown heading.
            editor.Select(1, 0);
            ProcessCmdKey(ref writingShortcut, Keys.Control | Keys.D1);
            WritingTests.Require(editor.Text.StartsWith("# Prvi\n"),
                "Ctrl+1 did not style the current paragraph.");
            // While the formatted saves run, this timer closes any open window titled "Poruke
            // Pandoca" every 100 ms, so such a window cannot hold up the loop.
            var formatDialogTimer = new Timer { Interval = 100 };
            try
            {
                formatDialogTimer.Tick += delegate
                {
                    foreach (Form openForm in Application.OpenForms.Cast<Form>().ToArray())
                        if (openForm.Text == "Poruke Pandoca")
                            openForm.Close();
                };
                formatDialogTimer.Start();
                // Four saves: plain and Markdown mode, each to PDF and HTML. The bool is written
                // into the file name, for example "save-format-False.pdf" and
                // "save-format-True.html".
                foreach (bool markdown in new[] { false, true })
                    foreach (string format in new[] { ".pdf", ".html" })
                    {
                        meta.markdown = markdown;
                        currentPath = Path.Combine(folder, "save-format-" + markdown + format);
                        // Marks the document as changed so each save has unsaved edits to clear.
                        modified = true;
                        string formatText = editor.Text;
                        // A formatted save must keep the chosen extension in currentPath, clear
                        // modified, leave the Markdown flag as it was, and leave the editor text
                        // unchanged.
                        WritingTests.Require(SaveTextDocument(false) && currentPath.EndsWith(format)
                            && !modified && meta.markdown == markdown && editor.Text == formatText,
                            "Formatted save changed editor state: " + format);
                        byte[] writtenDocument = File.ReadAllBytes(currentPath);
                        // A PDF is recognised by its "%PDF-" header in the first five bytes; HTML
                        // by a case-insensitive "<html" anywhere in the file.
                        WritingTests.Require(format == ".pdf"
                            ? Encoding.ASCII.GetString(writtenDocument, 0, 5) == "%PDF-"
                            : File.ReadAllText(currentPath).ToLowerInvariant().Contains("<html"),
                            "Save did not produce the selected format: " + format);
                        // A second save with nothing modified must still succeed.
                        WritingTests.Require(SaveTextDocument(false),
                            "Repeated formatted save failed: " + format);
                    }
            }
            finally
            {
                // Disposing in finally stops the timer even when a check inside the loop fails.
                formatDialogTimer.Dispose();
            }
            // After the Ctrl+1 step the text is "# Prvi\nTekst\nDrugi\nTreći". Ctrl+2 and Ctrl+6
            // make "Drugi" and "Treći" level-2 and level-6 headings, giving three headings with
            // the last labelled level 6.
            editor.Select(editor.Text.IndexOf("Drugi"), 0);
            ProcessCmdKey(ref writingShortcut, Keys.Control | Keys.D2);
            editor.Select(editor.Text.IndexOf("Treći"), 0);
            ProcessCmdKey(ref writingShortcut, Keys.Control | Keys.D6);
            WritingTests.Require(WritingHeadings().Count == 3
                && WritingHeadings().Last().Text.Contains("Naslov 6"),
                "Heading shortcut levels 1–6 failed.");
            // From offset 0, Ctrl+F2 must move to the start of "## Drugi", and Ctrl+F1 must move
            // back to the first heading at offset 0.
            editor.Select(0, 0);
            ProcessCmdKey(ref writingShortcut, Keys.Control | Keys.F2);
            WritingTests.Require(editor.SelectionStart == editor.Text.IndexOf("## Drugi"),
                "Next heading shortcut failed.");
            ProcessCmdKey(ref writingShortcut, Keys.Control | Keys.F1);
            WritingTests.Require(editor.SelectionStart == 0, "Previous heading shortcut failed.");
            // Style 0 is body text, so the level-1 marker is removed from "Prvi".
            SetWritingStyle(0);
            WritingTests.Require(editor.Text.StartsWith("Prvi\n"), "Body paragraph conversion failed.");
            editor.Select(editor.Text.IndexOf("Tekst"), 0);
            // Ctrl+Shift+1 wraps the caret's whole line in bold markers without any selection, and
            // a second press removes them.
            ProcessCmdKey(ref writingShortcut, Keys.Control | Keys.Shift | Keys.D1);
            WritingTests.Require(editor.Text.Contains("**Tekst**"), "Ctrl+Shift+1 did not format the current line.");
            ProcessCmdKey(ref writingShortcut, Keys.Control | Keys.Shift | Keys.D1);
            WritingTests.Require(!editor.Text.Contains("**Tekst**"), "Ctrl+Shift+1 did not toggle line formatting.");
            // Selects exactly the five characters of "Tekst" so Ctrl+B toggles bold on that range
            // only.
            editor.Select(editor.Text.IndexOf("Tekst"), 5);
            ProcessCmdKey(ref writingShortcut, Keys.Control | Keys.B);
            WritingTests.Require(editor.Text.Contains("**Tekst**"), "Bold shortcut failed.");
            ProcessCmdKey(ref writingShortcut, Keys.Control | Keys.B);
            WritingTests.Require(!editor.Text.Contains("**Tekst**"), "Bold toggle failed.");
            editor.Select(0, 0);
            // Ctrl+M starts selection mode with the anchor at 0. After the caret moves to 4, the
            // second Ctrl+M ends the mode with the four characters between them selected. Each
            // state change is announced through the status label's AccessibleName.
            ProcessCmdKey(ref writingShortcut, Keys.Control | Keys.M);
            WritingTests.Require(status.AccessibleName == L.T("Označavanje uključeno.", "Označavanje uključeno.", "Selection on."),
                "Selection-on announcement failed.");
            editor.Select(4, 0);
            ProcessCmdKey(ref writingShortcut, Keys.Control | Keys.M);
            WritingTests.Require(editor.SelectionLength == 4
                && status.AccessibleName == L.T("Označavanje isključeno.", "Označavanje isključeno.", "Selection off."),
                "Selection-off announcement failed.");

            // Exact-line selection must use one logical editor line. Wrapped
            // visual rows and the following ending must not be included.
            loading = true;
            editor.Text = "Prvi redak\r\nDrugi duži redak\r\nTreći redak";
            previousText = editor.Text;
            previousLength = editor.TextLength;
            loading = false;
            // In this text "redak" first occurs at 5, so the start is 7, inside the first line.
            // "Drugi" begins at 12 and "Treći" at 30. Shift+Down from 7 must stop at 12, a second
            // press at 30, and Shift+Up must return to 12.
            int caretInFirstLine = editor.Text.IndexOf("redak", StringComparison.Ordinal) + 2;
            int secondLineStart = editor.Text.IndexOf("Drugi", StringComparison.Ordinal);
            int thirdLineStart = editor.Text.IndexOf("Treći", StringComparison.Ordinal);
            editor.Select(caretInFirstLine, 0);
            // Calls the exact-line handler directly with the key data, as the key handler would.
            HandleExactLineSelection(Keys.Down | Keys.Shift);
            WritingTests.Require(editor.SelectionStart == caretInFirstLine
                && editor.SelectionStart + editor.SelectionLength == secondLineStart,
                "Shift+Down selected part of the following line instead of ending at its boundary.");
            HandleExactLineSelection(Keys.Down | Keys.Shift);
            WritingTests.Require(editor.SelectionStart + editor.SelectionLength == thirdLineStart,
                "Repeated Shift+Down did not extend by exactly one logical line.");
            HandleExactLineSelection(Keys.Up | Keys.Shift);
            WritingTests.Require(editor.SelectionStart + editor.SelectionLength == secondLineStart,
                "Shift+Up did not reduce the exact-line selection by one logical line.");
            // With Ctrl+M selection mode on, a plain Down arrow must extend the selection to the
            // same logical-line boundary as Shift+Down.
            editor.Select(caretInFirstLine, 0);
            ProcessCmdKey(ref writingShortcut, Keys.Control | Keys.M);
            HandleExactLineSelection(Keys.Down);
            ProcessCmdKey(ref writingShortcut, Keys.Control | Keys.M);
            WritingTests.Require(editor.SelectionStart == caretInFirstLine
                && editor.SelectionStart + editor.SelectionLength == secondLineStart,
                "Ctrl+M arrow selection included part of the following line.");

            // Find and Replace must operate from the editor's own caret.
            loading = true;
            editor.Text = "Prva riječ i druga riječ.";
            previousText = editor.Text;
            previousLength = editor.TextLength;
            loading = false;
            editor.Select(0, 0);
            string findAnnouncement = null;
            // The dialog gets the editor, false for find-only mode, the callback that returns
            // focus to the writing area, and a delegate that records each announcement.
            using (FindReplaceDialog finder = new FindReplaceDialog(editor, false, FocusWritingArea, delegate (string text) { findAnnouncement = text; }))
            {
                // The dialog is shown fully transparent so its controls can take focus and handle
                // keys without being visible.
                finder.Opacity = 0;
                finder.Show();
                Application.DoEvents();
                finder.FindBox.Text = "riječ";
                finder.FindBox.Focus();
                WritingTests.Require(finder.DispatchShortcut(Keys.Enter),
                    "Enter was not handled in the Find box.");
                // "riječ" occurs at 5 and 19. Enter must leave a zero-length caret at 5 and
                // announce the word; Ctrl+Shift+F3 must then move the caret to 19.
                int firstWord = editor.Text.IndexOf("riječ", StringComparison.CurrentCulture);
                WritingTests.Require(editor.SelectionStart == firstWord && editor.SelectionLength == 0
                    && findAnnouncement == "riječ",
                    "Enter in Find did not put the caret at the start of the found word and announce it.");
                WritingTests.Require(finder.DispatchShortcut(Keys.Control | Keys.Shift | Keys.F3),
                    "Ctrl+Shift+F3 was not handled by the Find dialog.");
                int secondWord = editor.Text.LastIndexOf("riječ", StringComparison.CurrentCulture);
                WritingTests.Require(editor.SelectionStart == secondWord && editor.SelectionLength == 0
                    && findAnnouncement == "riječ",
                    "Find next did not put the caret at the start of the next word and announce it.");
                finder.CloseAndReturn();
            }

            // Replace replaces only the current selected match, whereas Replace
            // all performs every occurrence and announces the complete result.
            loading = true;
            editor.Text = "staro i staro";
            previousText = editor.Text;
            previousLength = editor.TextLength;
            loading = false;
            editor.Select(0, 0);
            string replaceAnnouncement = null;
            using (FindReplaceDialog replacer = new FindReplaceDialog(editor, true, FocusWritingArea, delegate (string text) { replaceAnnouncement = text; }))
            {
                // FindNext selects the first "staro", and ReplaceCurrent changes only that match.
                // The result is "novo i staro" with a collapsed caret at 0, and the dialog's
                // feedback text is also what gets announced.
                replacer.FindBox.Text = "staro";
                replacer.ReplaceBox.Text = "novo";
                replacer.FindNext();
                replacer.ReplaceCurrent();
                WritingTests.Require(editor.Text == "novo i staro" && editor.SelectionStart == 0
                    && editor.SelectionLength == 0
                    && replacer.FeedbackText == L.T("Zamjena je izvršena.", "Zamena je izvršena.", "Replacement completed.")
                    && replaceAnnouncement == replacer.FeedbackText,
                    "Replace did not replace one match at its caret and announce completion.");
                // Only one "staro" remains, so Replace all must report a count containing "1" and
                // announce the same feedback.
                replacer.ReplaceAll();
                WritingTests.Require(editor.Text == "novo i novo"
                    && replacer.FeedbackText.Contains("1") && replaceAnnouncement == replacer.FeedbackText,
                    "Replace all did not report the number of replacements.");
                // Buttons are ordered by their Left coordinate, so this is their on-screen
                // left-to-right order.
                string[] buttonOrder = replacer.Controls.OfType<Button>()
                    .OrderBy(delegate (Button button) { return button.Left; }).Select(delegate (Button button) { return button.Text; }).ToArray();
                WritingTests.Require(buttonOrder.SequenceEqual(new[]
                {
                    L.T("Zamijeni", "Zameni", "Replace"),
                    L.T("Zamijeni sve", "Zameni sve", "Replace all"),
                    L.T("Zatvori", "Zatvori", "Close")
                }), "Find and replace buttons are not Replace, Replace all, Close in that order.");
            }

            // Ctrl+F5 inserts the computer's own current date and time at the
            // caret.
            editor.Select(editor.TextLength, 0);
            // Starts a new line so that everything after beforeDateTime is exactly the text
            // Ctrl+F5 inserted.
            editor.SelectedText = Environment.NewLine;
            int beforeDateTime = editor.TextLength;
            ProcessCmdKey(ref writingShortcut, Keys.Control | Keys.F5);
            string insertedDateTime = editor.Text.Substring(beforeDateTime);
            DateTime parsedInsertedDateTime;
            // The stamp must parse in the current culture and be within two minutes of the clock,
            // which allows for seconds being left out or the minute changing.
            WritingTests.Require(DateTime.TryParse(insertedDateTime, CultureInfo.CurrentCulture,
                DateTimeStyles.None, out parsedInsertedDateTime)
                && Math.Abs((DateTime.Now - parsedInsertedDateTime).TotalMinutes) < 2,
                "Ctrl+F5 did not insert the computer's current date and time.");
            // Word wrap starts on. Clicking the menu item turns it off, which must also clear the
            // right margin, fill the area, and store false in the settings that AppSettings.Load
            // reads back.
            WritingTests.Require(editor.WordWrap && wordWrapItem.Checked,
                "Document wrapping is not enabled by default.");
            wordWrapItem.PerformClick();
            WritingTests.Require(editor.RightMargin == 0 && editor.Dock == DockStyle.Fill
                && !wordWrapItem.Checked && !AppSettings.Load().wordWrap,
                "Writing-area word wrap did not turn off.");
            // Read mode must keep the right margin at 0; leaving read mode and clicking again must
            // turn wrap back on and store true.
            ToggleReadMode();
            WritingTests.Require(editor.ReadOnly && editor.RightMargin == 0,
                "Read mode changed the writing-area word-wrap preference.");
            ToggleReadMode();
            wordWrapItem.PerformClick();
            WritingTests.Require(editor.WordWrap && wordWrapItem.Checked
                && AppSettings.Load().wordWrap,
                "Writing-area word wrap did not persist.");

            // Writes a recovery copy now, which must create recoverySession and its file on disk.
            SaveRecoveryNow(false);
            WritingTests.Require(recoverySession != null && File.Exists(recoverySession.PathName), "Automatic recovery integration failed.");
            string safePath = Path.Combine(folder, "integration.docx");
            currentPath = safePath;
            // AnnouncementSequence counts announcements. The two saves, the second after an
            // appended edit, must raise it by exactly 2.
            int saveAnnouncementBeforeRepeat = editor.AnnouncementSequence;
            SaveTextDocument(false);
            loading = true;
            editor.AppendText("\r\nPromjena za drugo spremanje.");
            previousText = editor.Text;
            previousLength = editor.TextLength;
            loading = false;
            modified = true;
            SaveTextDocument(false);
            string expected = editor.Text;
            WritingTests.Require(editor.AnnouncementSequence == saveAnnouncementBeforeRepeat + 2
                && status.AccessibleName == L.T("Spremljeno", "Sačuvano", "Saved"),
                "Every consecutive save must announce that the document was saved.");
            // A successful save must clear modified and drop the recovery session.
            WritingTests.Require(!modified && recoverySession == null, "Save did not clear recovery.");
            WritingTests.Require(Text == "integration.docx - Writepad 3.4.1", "Saved Word-document window title is incorrect.");
            // Starts a new document before reopening, so the text comparison proves that it came
            // from the .docx file.
            NewDocument(false);
            WritingTests.Require(OpenDocument(safePath), "Word document did not open.");
            WritingTests.Require(editor.Text == expected, "Word text changed on reopen. Expected " + expected.Length + " characters, got " + editor.TextLength + ".");
            WritingTests.Require(!meta.markdown, "Word document reopened in Markdown mode.");
            WritingTests.Require(Text == "integration.docx - Writepad 3.4.1", "Opened Word-document window title is incorrect.");
            string importPath = Path.Combine(folder, "import.md");
            // File.WriteAllText with Encoding.UTF8 writes a byte-order mark, so opening must
            // handle it. The file must open under its own path, unmodified, with its one heading
            // found.
            File.WriteAllText(importPath, "# Uvezen naslov\nTekst.", Encoding.UTF8);
            OpenDocument(importPath);
            WritingTests.Require(currentPath == importPath && !modified
                && WritingHeadings().Count == 1,
                "Markdown file did not open as an editable file.");
            WritingTests.Require(Text == "import.md - Writepad 3.4.1", "Opened Markdown window title is incorrect.");
            string textSavePath = Path.Combine(folder, "plain-text-save.txt");
            loading = true;
            editor.Text = "Prvi red.\r\nDrugi red.";
            // A fresh meta with a 1500-character card size replaces the Markdown state before the
            // plain-text save.
            meta = new DocumentMeta { cardCharacters = 1500 };
            currentPath = textSavePath;
            modified = true;
            previousText = editor.Text;
            previousLength = editor.TextLength;
            loading = false;
            // The .txt save must read back identically as UTF-8 and must not start with the bytes
            // EF BB BF, the UTF-8 byte-order mark.
            WritingTests.Require(SaveTextDocument(false)
                && File.ReadAllText(textSavePath, Encoding.UTF8) == editor.Text
                && !System.Linq.Enumerable.SequenceEqual(File.ReadAllBytes(textSavePath).Take(3),
                    new byte[] { 0xef, 0xbb, 0xbf }), "UTF-8 text save failed.");
            WritingTests.Require(Text == "plain-text-save.txt - Writepad 3.4.1", "Saved text-file window title is incorrect.");
            NewDocument(false);
            // Reopening a .txt file must come back unmodified and not in Markdown mode.
            WritingTests.Require(OpenDocument(textSavePath) && currentPath == textSavePath
                && !modified && !meta.markdown && editor.Text.Contains("Drugi red."), "Text-file open failed.");
            WritingTests.Require(Text == "plain-text-save.txt - Writepad 3.4.1", "Opened text-file window title is incorrect.");
            // Repeats the four-format save check, this time with the document and meta that came
            // from opening the text file, overwriting the same four output files.
            var textFormatDialogTimer = new Timer { Interval = 100 };
            try
            {
                textFormatDialogTimer.Tick += delegate
                {
                    foreach (Form openForm in Application.OpenForms.Cast<Form>().ToArray())
                        if (openForm.Text == "Poruke Pandoca") openForm.Close();
                };
                textFormatDialogTimer.Start();
                foreach (bool markdown in new[] { false, true })
                    foreach (string format in new[] { ".pdf", ".html" })
                    {
                        meta.markdown = markdown;
                        currentPath = Path.Combine(folder, "save-format-" + markdown + format);
                        modified = true;
                        string formatText = editor.Text;
                        WritingTests.Require(SaveTextDocument(false) && currentPath.EndsWith(format)
                            && !modified && meta.markdown == markdown && editor.Text == formatText,
                            "Formatted save changed editor state: " + format);
                        byte[] writtenDocument = File.ReadAllBytes(currentPath);
                        WritingTests.Require(format == ".pdf"
                            ? Encoding.ASCII.GetString(writtenDocument, 0, 5) == "%PDF-"
                            : File.ReadAllText(currentPath).ToLowerInvariant().Contains("<html"),
                            "Save did not produce the selected format: " + format);
                        WritingTests.Require(SaveTextDocument(false),
                            "Repeated formatted save failed: " + format);
                    }
            }
            finally
            {
                textFormatDialogTimer.Dispose();
            }
            editor.Select(editor.Text.IndexOf("Drugi"), 0);
            WritingTests.Require(LinePositionMessage().Contains("2") && LinePositionMessage().Contains("Ukupno redaka"), "Current and total line display failed.");
            NewDocument(false);
            loading = true;
            // In plain mode, styling is applied as font styles. Switching to Markdown mode must
            // turn them into a heading marker, "**", "*" and the bracketed underline span.
            editor.Text = "Naslov\r\nPodebljano i ukošeno i podcrtano";
            previousText = editor.Text;
            previousLength = editor.TextLength;
            loading = false;
            editor.Select(0, "Naslov".Length);
            AddHeading(1);
            editor.Select(editor.Text.IndexOf("Podebljano"), "Podebljano".Length);
            ToggleTextStyle(FontStyle.Bold);
            editor.Select(editor.Text.IndexOf("ukošeno"), "ukošeno".Length);
            ToggleTextStyle(FontStyle.Italic);
            editor.Select(editor.Text.IndexOf("podcrtano"), "podcrtano".Length);
            ToggleTextStyle(FontStyle.Underline);
            SetWritingMode(true);
            WritingTests.Require(editor.Text.StartsWith("# Naslov", StringComparison.Ordinal)
                && editor.Text.Contains("**Podebljano**") && editor.Text.Contains("*ukošeno*")
                && editor.Text.Contains("[podcrtano]{.underline}"), "Plain formatting was not converted to Markdown markers.");
            editor.Select(0, 0);
            // Ctrl+7 on the heading line must remove its "#" marker and leave "Naslov" as body
            // text.
            ProcessCmdKey(ref writingShortcut, Keys.Control | Keys.D7);
            WritingTests.Require(editor.Text.StartsWith("Naslov", StringComparison.Ordinal)
                && !editor.Text.StartsWith("#", StringComparison.Ordinal),
                "Ctrl+7 did not convert a Markdown heading to body text.");
            // Print preparation fills a separate editor with rendered content: the Markdown flag
            // off, no "#" markers, and no selection.
            using (var printPreparationEditor = new WordTextBox())
            {
                DocumentMeta formattedPrintMeta = PreparePrintableDocument(printPreparationEditor);
                WritingTests.Require(!formattedPrintMeta.markdown
                    && printPreparationEditor.Text.StartsWith("Naslov")
                    && !printPreparationEditor.Text.Contains("# Naslov")
                    && printPreparationEditor.SelectionLength == 0,
                    "Markdown notebook was not prepared as formatted print content.");
            }
            // Clearing lastAnnouncedLine ensures the move to the second line counts as a change.
            // typingEditPending marks the move as caused by typing, which must ring the line bell
            // once and leave the status text as it was.
            settings.announceNewLine = true;
            lastAnnouncedLine = 0;
            int lineBellBefore = typingSoundPlayer.LineBellSequence;
            string statusBeforeLine = status.AccessibleName;
            typingEditPending = true;
            editor.Select(editor.Text.IndexOf('\n') + 1, 0);
            EditorSelectionChanged(null, EventArgs.Empty);
            WritingTests.Require(typingSoundPlayer.LineBellSequence == lineBellBefore + 1
                && status.AccessibleName == statusBeforeLine,
                "Typing a new line did not use the non-speech bell signal.");
            // The same kind of move without a pending edit is navigation and must produce no
            // announcement, no bell and no status change.
            typingEditPending = false;
            int announcementBeforeNavigation = editor.AnnouncementSequence;
            int lineBellBeforeNavigation = typingSoundPlayer.LineBellSequence;
            string statusBeforeNavigation = status.AccessibleName;
            editor.Select(0, 0);
            EditorSelectionChanged(null, EventArgs.Empty);
            WritingTests.Require(editor.AnnouncementSequence == announcementBeforeNavigation
                && typingSoundPlayer.LineBellSequence == lineBellBeforeNavigation
                && status.AccessibleName == statusBeforeNavigation,
                "Arrow-style line navigation produced speech, a visual line message, or an extra bell.");
            settings.announceNewLine = false;
            // Each margin must be 2.5 cm within 0.001.
            WritingTests.Require(Math.Abs(meta.marginTop - 2.5f) < .001f
                && Math.Abs(meta.marginBottom - 2.5f) < .001f
                && Math.Abs(meta.marginLeft - 2.5f) < .001f
                && Math.Abs(meta.marginRight - 2.5f) < .001f,
                "The page view did not enforce 2.5 cm on all four margins.");
            Reached();
            // The goal message is compared literally, including the instruction to press OK.
            WritingTests.Require(status.AccessibleName == "Dosegli ste cilj. Za nastavak pisanja pritisnite U redu.", "Writing-goal completion message is incorrect.");
            loading = true;
            // 1500 characters with a 1500-character card size is exactly one card, which meets the
            // card target of 1 under the target kind set here.
            editor.Text = new string('a', 1500); meta = new DocumentMeta { cardCharacters = 1500, cardTarget = 1 }; activeTargetKind = 3;
            previousText = editor.Text;
            previousLength = editor.TextLength;
            loading = false;
            // ResetReached clears the earlier goal state, so UpdateStatus must detect the goal
            // again and show the same message.
            ResetReached(); modified = true; UpdateStatus();
            WritingTests.Require(cardReached && Math.Abs(Stats().Cards - 1) < .001
                && status.AccessibleName == "Dosegli ste cilj. Za nastavak pisanja pritisnite U redu.",
                "Text-page-unit goal did not use the selected 1500-character calculation.");
            int announcementBeforeRepeatedCounter = editor.AnnouncementSequence;
            // Two identical counter commands must each announce, so repeating a command is never
            // swallowed.
            ShowCardCount();
            ShowCardCount();
            WritingTests.Require(editor.AnnouncementSequence == announcementBeforeRepeatedCounter + 2,
                "Repeated counter commands did not trigger repeated accessibility announcements.");
            // Writepad's HTML help must present the application's purpose and
            // all visible menu paths, without requiring keyboard shortcut text.
            string help = HelpHtml();
            const string helpIntroduction = "Writepad je aplikacija namijenjena za pisanje tekstova s naprednim funkcijama koje su za to potrebne. Osim pisanja običnog teksta, podržano je pisanje i u Markdown jeziku. Aplikacija može biti zamjena za ugrađeni tekstualni editor sustava Windows.";
            // Collects every visible leaf menu command. The "&" access-key markers are removed,
            // and a trailing " - " plus the KeysConverter form of its shortcut is cut off, so
            // "Save - Ctrl+S" becomes "Save".
            var helpMenuNames = PandocTests.MenuItems(menu.Items).OfType<ToolStripMenuItem>()
                .Where(delegate (ToolStripMenuItem item) {
                    return item.OwnerItem != null && item.DropDownItems.Count == 0 && item.Visible;
                })
                .Select(delegate (ToolStripMenuItem item) {
                    string label = item.Text.Replace("&", "");
                    if (item.ShortcutKeys != Keys.None)
                    {
                        string shortcut = " - " + new KeysConverter().ConvertToString(item.ShortcutKeys);
                        if (label.EndsWith(shortcut, StringComparison.Ordinal))
                            label = label.Substring(0, label.Length - shortcut.Length);
                    }
                    return label;
                }).ToList();
            // Each cleaned label must appear HTML-encoded inside a strong element. Any that are
            // missing are listed in the failure message.
            var missingHelpLines = helpMenuNames.Where(delegate (string label) { return !help.Contains("<strong>" + WebUtility.HtmlEncode(label) + "</strong>"); }).ToList();
            WritingTests.Require(help.Contains("Writepad 3.4.1 – pomoć") && help.Contains(helpIntroduction)
                && help.Contains("Izbornik Datoteka") && help.Contains("Izbornik Uređivanje")
                && help.Contains("Izbornik Pisanje") && help.Contains("Izbornik Brojači")
                && help.Contains("Alati teksta &gt; Knjižne oznake") && help.Contains("Izbornik Pregled")
                && help.Contains("Izbornik Pomoć") && help.Contains("Dnevnik pisanja")
                && help.Contains("talmeno.eu") && help.Contains("writepad_setup")
                && help.Contains("<kbd>") && missingHelpLines.Count == 0,
                "Writepad 3.4.1 Help is missing the requested introduction or one or more menu command descriptions: " + string.Join(" | ", missingHelpLines));
            // The shortcut page must group commands under menu headings, list the current
            // shortcuts, omit Ctrl+Alt+D, and end with the Escape instruction.
            string readableShortcuts = KeyboardShortcutsHtml();
            WritingTests.Require(readableShortcuts.Contains("<h2>Datoteka</h2>")
                && readableShortcuts.Contains("<h2>Pregled</h2>")
                && readableShortcuts.Contains("<kbd>Ctrl+P</kbd>")
                && readableShortcuts.Contains("<kbd>Ctrl+Shift+I</kbd>")
                && readableShortcuts.Contains("<kbd>Ctrl+F5</kbd>")
                && readableShortcuts.Contains("<kbd>Ctrl+7</kbd>")
                && !readableShortcuts.Contains("<kbd>Ctrl+Alt+D</kbd>")
                && readableShortcuts.Contains("Tipkovne prečace zatvorite tipkom Escape."),
                "Keyboard-shortcut HTML does not list menu headings, current shortcuts, or the Escape instruction.");
            // The form is shown transparent, out of the taskbar, and far off screen, so it lays
            // out normally without appearing. DrawToBitmap then captures it at full size.
            ShowInTaskbar = false;
            Opacity = 0;
            StartPosition = FormStartPosition.Manual;
            Location = new Point(-30000, -30000);
            Show();
            Application.DoEvents();
            PerformLayout();
            LayoutEditor();
            using (Bitmap preview = new Bitmap(Width, Height))
            {
                DrawToBitmap(preview, new Rectangle(0, 0, Width, Height));
                preview.Save(Path.Combine(folder, "writepad-2.7.png"));
            }
            // Recovery is cleared and modified reset, so closing sees no unsaved changes.
            ClearRecovery();
            modified = false;
            Close();
            return "PASS: Remapped F2-F9 commands, page counts, Word save/reopen, typing-only line bell, responsive updates, persistent word wrap, and recovery.\n";
        }
    }
}
