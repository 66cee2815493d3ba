/*
 * Review > HTML preview (Shift+F6) from the main window: the page built from the document opens
 * in the read-only preview, with Pandoc's warnings in Markdown mode, and the preview's keys close
 * it back to the editor with the selection as it was, or zoom the page.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using WriterApp;
using Xunit;

namespace Writer.Tests
{
    public class PreviewTests
    {
        /// <summary>What the preview showed before the test's key closed it.</summary>
        sealed class Seen
        {
            /// <summary>
            /// complete means the page loaded, and fills means the browser's first child is taller
            /// than half the preview's client area.
            /// </summary>
            public bool complete, closedByKey, fills;
            /// <summary>
            /// page starts empty so the Contains checks fail with a message instead of a null
            /// error. warnings stays null when the preview has no text box.
            /// </summary>
            public string page = "", warnings;
            public double zoomIn, zoomOut, zoomReset;
        }

        /// <summary>
        /// Answers the next preview (skipping Pandoc's wait window): waits for the page, reads it,
        /// tries the zoom keys, then presses the closing key.
        /// </summary>
        static Seen AnswerPreview(Keys close)
        {
            var seen = new Seen();
            Action<Form> answer = null;
            answer = dialog =>
            {
                // Any other dialog, such as Pandoc's wait window, passes the same answer on to the
                // next dialog.
                if (!(dialog is WritingPreviewForm preview)) { Ui.OnDialog(answer); return; }
                seen.complete = Ui.Until(() => preview.PreviewComplete);
                PreviewWebView browser = Ui.Field<PreviewWebView>(preview, "browser");
                // The page is read as the text of the browser's first child control. Table cells
                // arrive separated by tabs.
                seen.page = browser.Controls[0].Text;
                seen.fills = browser.Controls[0].Height > preview.ClientSize.Height / 2;
                seen.warnings = preview.Controls.OfType<TextBox>().FirstOrDefault()?.Text;
                // The zoom starts at 1.0. Ctrl+Plus gives 1.25, two Ctrl+Minus presses give 0.75,
                // and Ctrl+0 resets to 1.0, so each step is 0.25.
                Ui.Call(preview, "ProcessCmdKey", new Message(), Keys.Control | Keys.Oemplus);
                seen.zoomIn = browser.ZoomFactor;
                Ui.Call(preview, "ProcessCmdKey", new Message(), Keys.Control | Keys.Subtract);
                Ui.Call(preview, "ProcessCmdKey", new Message(), Keys.Control | Keys.Subtract);
                seen.zoomOut = browser.ZoomFactor;
                Ui.Call(preview, "ProcessCmdKey", new Message(), Keys.Control | Keys.D0);
                seen.zoomReset = browser.ZoomFactor;
                // If the key leaves the preview open, a guard closes it after two seconds and
                // records that the key failed.
                seen.closedByKey = true;
                var guard = new Timer { Interval = 2000 };
                guard.Tick += delegate
                {
                    // The timer is disposed on its first tick, so the guard fires at most once.
                    guard.Dispose();
                    if (!preview.IsDisposed && preview.Visible) { seen.closedByKey = false; preview.Close(); }
                };
                guard.Start();
                Ui.Call(preview, "ProcessCmdKey", new Message(), close);
            };
            Ui.OnDialog(answer);
            return seen;
        }

        [Fact]
        public void ShiftF6ShowsPandocsPageAndReturnsToTheCaret()
        {
            Ui.Run(folder =>
            {
                WriterForm form = Ui.Window();
                Ui.Click(form, null, "Writing", "Writing (Pandoc Markdown)");
                RichTextBox editor = Ui.Field<RichTextBox>(form, "editor");
                // Both headings carry the id "same", which makes Pandoc warn. The id attributes
                // must not show in the page.
                editor.Text = "# Chapter one {#same}\n\nSome text.\n\n## Again {#same}\n\n| Name | Age |\n| --- | --- |\n| Ana | 7 |\n";
                editor.Select(5, 3);
                // The answer is queued before the menu click that opens the preview.
                Seen seen = AnswerPreview(Keys.Shift | Keys.F6);
                Ui.Click(form, null, "Review", "HTML preview");
                Assert.True(seen.complete, "The preview page never finished loading.");
                Assert.Contains("Chapter one", seen.page);
                Assert.Contains("Name\tAge", seen.page);
                Assert.Contains("Ana\t7", seen.page);
                Assert.DoesNotContain("{#same}", seen.page);
                Assert.Contains("Duplicate identifier 'same'", seen.warnings);
                Assert.True(seen.closedByKey, "Shift+F6 did not close the preview.");
                // After the preview closes, the selection from 5 with length 3 is back and the
                // editor has the focus.
                Assert.Equal(5, editor.SelectionStart);
                Assert.Equal(3, editor.SelectionLength);
                Assert.True(editor.Focused, "The editor did not get the focus back.");
            });
        }

        [Fact]
        public void PlainPreviewHasNoWarningsZoomsAndClosesOnEscape()
        {
            Ui.Run(folder =>
            {
                WriterForm form = Ui.Window();
                RichTextBox editor = Ui.Field<RichTextBox>(form, "editor");
                editor.Text = "Title\nA\tB\nC\tD";
                // In plain mode, headings and tables come from the document's meta, not from
                // markers. The heading covers "Title" (0 to 4), and the 2×2 table covers the seven
                // characters "A\tB\nC\tD" starting at 6.
                DocumentMeta meta = Ui.Field<DocumentMeta>(form, "meta");
                meta.headings.Add(new HeadingInfo { start = 0, length = 5, level = 1 });
                meta.tables.Add(new TableInfo { start = 6, rows = 2, columns = 2, length = 7 });
                // Positions 7 to 8 are "\tB". Escape must bring back this selection.
                editor.Select(7, 2);
                Seen seen = AnswerPreview(Keys.Escape);
                Ui.Click(form, null, "Review", "HTML preview");
                Assert.True(seen.complete, "The preview page never finished loading.");
                Assert.Contains("Title", seen.page);
                Assert.Contains("A\tB", seen.page);
                Assert.Contains("C\tD", seen.page);
                // The plain preview has no warnings box.
                Assert.Null(seen.warnings);
                Assert.True(seen.fills, "The page does not fill the preview.");
                Assert.Equal(1.25, seen.zoomIn);
                Assert.Equal(0.75, seen.zoomOut);
                Assert.Equal(1.0, seen.zoomReset);
                Assert.True(seen.closedByKey, "Escape did not close the preview.");
                Assert.Equal(7, editor.SelectionStart);
                Assert.Equal(2, editor.SelectionLength);
            });
        }
    }
}
