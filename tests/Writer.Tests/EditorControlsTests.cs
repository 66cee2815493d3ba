/*
 * The main window's own controls: it opens with its menu bar, and its menu items tell screen
 * readers about submenus and check marks; dark mode and the dyslexia-friendly display repaint the
 * menus and toolbar; Ctrl+plus zooms the text and the page lines follow; Shift+F3 speaks the
 * formatting at the caret; and a caret move into a comment speaks it only while Announce comments
 * is on.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using WriterApp;
using Xunit;

namespace Writer.Tests
{
    /// <summary>
    /// Each test opens a main window inside Ui.Run and reads its controls through Ui.Field by field
    /// name. It checks what screen readers, the status strip or the painted pixels report.
    /// </summary>
    public class EditorControlsTests
    {
        /// <summary>A shortcut key pressed in the writing area.</summary>
        static void Press(WriterForm form, Keys keys)
        {
            // 0x0100 is WM_KEYDOWN. The wParam carries only the key code, and ProcessCmdKey gets
            // the modifiers through the full keys value.
            var message = Message.Create(Ui.Field<Control>(form, "editor").Handle, 0x0100, (IntPtr)(int)(keys & Keys.KeyCode), IntPtr.Zero);
            Ui.Call(form, "ProcessCmdKey", message, keys);
            Application.DoEvents();
        }

        [Fact]
        public void MainWindowOpensWithMenusThatReportSubmenusAndChecks()
        {
            Ui.Run(folder =>
            {
                WriterForm form = Ui.Window();
                MenuStrip menu = Ui.Field<MenuStrip>(form, "menu");
                // Only Available top-level items count, with ampersands removed, and their order
                // must match exactly.
                string[] captions = menu.Items.OfType<ToolStripMenuItem>().Where(i => i.Available).Select(i => i.Text.Replace("&", "")).ToArray();
                Assert.Equal(new[] { "File", "Edit", "Writing", "Counts", "Review", "Text tools", "Help" }, captions);
                ToolStripMenuItem accessibility = Ui.Menu(form, "File", "Accessibility");
                ToolStripMenuItem comments = Ui.Menu(form, "File", "Accessibility", "Announce comments");
                // A submenu must report HasPopup. A plain unchecked item must report neither
                // HasPopup nor Checked until the click checks it.
                Assert.True((accessibility.AccessibilityObject.State & AccessibleStates.HasPopup) != 0, "A submenu does not report HasPopup.");
                Assert.Equal((AccessibleStates)0, comments.AccessibilityObject.State & (AccessibleStates.HasPopup | AccessibleStates.Checked));
                Ui.Click(form, null, "File", "Accessibility", "Announce comments");
                Assert.True((comments.AccessibilityObject.State & AccessibleStates.Checked) != 0, "A checked item does not report Checked.");
            });
        }

        [Fact]
        public void DarkModeAndDyslexiaDisplayRepaintMenusAndToolbar()
        {
            Ui.Run(folder =>
            {
                WriterForm form = Ui.Window();
                MenuStrip menu = Ui.Field<MenuStrip>(form, "menu");
                ToolStrip toolbar = Ui.Field<ToolStrip>(form, "writingToolbar");
                ToolStripButton dark = Ui.Field<ToolStripButton>(form, "darkModeButton");
                ToolStripButton dyslexia = Ui.Field<ToolStripButton>(form, "dyslexiaModeButton");
                // The colour inside a toolbar button and on its frame, as the toolbar paints them.
                Func<ToolStripButton, int, Color> paint = (button, inset) =>
                {
                    // Draws the whole toolbar into a fresh bitmap on each call and disposes of it
                    // once one pixel is read. An inset of 0 reads a button's frame, and an inset
                    // of 3 reads its inside.
                    using (var image = new Bitmap(toolbar.Width, toolbar.Height))
                    {
                        toolbar.DrawToBitmap(image, new Rectangle(Point.Empty, image.Size));
                        return image.GetPixel(button.Bounds.Left + inset, button.Bounds.Top + inset);
                    }
                };
                // Assumes the menu uses a ToolStripProfessionalRenderer, whose colour table
                // changes with the display mode.
                Func<ProfessionalColorTable> menuColors = () => ((ToolStripProfessionalRenderer)menu.Renderer).ColorTable;
                Assert.Equal(Color.White.ToArgb(), menuColors().ToolStripDropDownBackground.ToArgb());
                // The light-mode frame colour is kept to show that dark mode paints a different
                // frame.
                Color lightFrame = paint(dark, 0);

                Ui.Click(form, null, "File", "Accessibility", "Dark mode");
                Assert.True(dark.Checked);
                Assert.Equal(Color.FromArgb(24, 24, 24).ToArgb(), menuColors().MenuStripGradientBegin.ToArgb());
                Assert.Equal(Color.FromArgb(32, 32, 32).ToArgb(), menuColors().ToolStripDropDownBackground.ToArgb());
                // The expected pixels come from a colour table built as (true, false) for the dark
                // display. The dyslexia check below uses (false, true).
                var colors = new WritepadColorTable(true, false);
                Assert.Equal(colors.CheckedColor.ToArgb(), paint(dark, 3).ToArgb());
                Assert.Equal(colors.FrameColor.ToArgb(), paint(dark, 0).ToArgb());
                Assert.NotEqual(lightFrame.ToArgb(), paint(dark, 0).ToArgb());

                // Dark mode is still on, so clicking its button switches it off, leaving only the
                // dyslexia display checked.
                dyslexia.PerformClick();
                dark.PerformClick();
                Application.DoEvents();
                Assert.True(dyslexia.Checked && !dark.Checked);
                Assert.Equal(Color.FromArgb(255, 253, 235).ToArgb(), menuColors().MenuStripGradientBegin.ToArgb());
                Assert.Equal(new WritepadColorTable(false, true).CheckedColor.ToArgb(), paint(dyslexia, 3).ToArgb());
                // The dyslexia button's checked inside must differ from the inside of the
                // unchecked dark button.
                Assert.NotEqual(paint(dyslexia, 3).ToArgb(), paint(dark, 3).ToArgb());
            });
        }

        [Fact]
        public void CtrlPlusZoomsTheTextAndThePageLinesFollow()
        {
            Ui.Run(folder =>
            {
                WriterForm form = Ui.Window();
                var editor = Ui.Field<AccessibleRichTextBox>(form, "editor");
                var status = Ui.Field<AccessibleStatusStrip>(form, "status");
                // The zoom and the page line width are taken before Ctrl+plus so both can be
                // compared afterwards.
                float zoom = editor.ZoomFactor;
                int lineWidth = editor.PageLayoutWidthTwips;
                Assert.True(lineWidth > 0, "The page view does not lay lines out at the page width.");
                Press(form, Keys.Control | Keys.Oemplus);
                Assert.True(editor.ZoomFactor > zoom, "Ctrl+plus did not zoom.");
                // The zoom is reported on the status strip as a font size.
                Assert.StartsWith("Font size: ", status.AccessibleName);
                // The text is larger but the page is not, so the unzoomed line is narrower.
                Assert.True(editor.PageLayoutWidthTwips < lineWidth, "The page lines did not follow the zoom: " + editor.PageLayoutWidthTwips);
            });
        }

        [Fact]
        public void ShiftF3SpeaksTheFormattingAtTheCaret()
        {
            Ui.Run(folder =>
            {
                WriterForm form = Ui.Window();
                var editor = Ui.Field<AccessibleRichTextBox>(form, "editor");
                var status = Ui.Field<AccessibleStatusStrip>(form, "status");
                // Markdown mode is switched on first so that "**bold**" is read as bold
                // formatting.
                Ui.Click(form, null, "Writing", "Writing (Pandoc Markdown)");
                editor.Text = "Plain **bold** text";
                editor.Select(editor.Text.IndexOf("bold"), 0);
                // Two counters are tracked. The editor's announcement sequence must advance once
                // per Shift+F3 press, even when the text repeats, while EditorSpeech.Sequence must
                // stay unchanged.
                int spoken = editor.AnnouncementSequence;
                int edited = EditorSpeech.Sequence;
                Press(form, Keys.Shift | Keys.F3);
                Assert.Equal("Bold.", status.AccessibleName);
                // CaretReading holds three tab-separated parts, and the accessibility Help string
                // must carry the same value.
                Assert.Equal("braille\tBold.\tmsg b", editor.CaretReading);
                Assert.Equal(editor.CaretReading, editor.AccessibilityObject.Help);
                Assert.Equal(spoken + 1, editor.AnnouncementSequence);
                Press(form, Keys.Shift | Keys.F3);
                Assert.Equal(spoken + 2, editor.AnnouncementSequence);
                Assert.Equal(edited, EditorSpeech.Sequence);
            });
        }

        [Fact]
        public void MovingIntoACommentSpeaksItOnlyWhileAnnounceCommentsIsOn()
        {
            Ui.Run(folder =>
            {
                WriterForm form = Ui.Window();
                var editor = Ui.Field<AccessibleRichTextBox>(form, "editor");
                var status = Ui.Field<AccessibleStatusStrip>(form, "status");
                editor.Text = "Check this word please.";
                editor.Select(editor.Text.IndexOf("word"), 4);
                // The New comment dialog has one text box, and its text becomes the comment on the
                // selected "word".
                Ui.Click(form, dialog =>
                {
                    dialog.Controls.OfType<TextBox>().Single().Text = "Spelling?";
                    ((Button)dialog.AcceptButton).PerformClick();
                }, "Text tools", "Comments", "New comment");
                // Until waits for the status to confirm the save, and the status text doubles as
                // the failure message.
                Assert.True(Ui.Until(() => status.AccessibleName == "Comment saved."), status.AccessibleName);
                editor.Focus();
                Action<int> moveTo = at => { editor.Select(at, 0); Application.DoEvents(); };
                int word = editor.Text.IndexOf("word"), before = EditorSpeech.Sequence;
                // The caret goes out, in and out again. With Announce comments off, entering the
                // comment must not be spoken; Until gets 1000 to catch any speech, and its result
                // is ignored.
                moveTo(word - 1); moveTo(word); moveTo(word - 1);
                Ui.Until(() => EditorSpeech.Sequence != before, 1000);
                Assert.Equal(before, EditorSpeech.Sequence);

                // Once Announce comments is on, a single move into the comment must speak it
                // exactly once, and the status strip must show the same text.
                Ui.Click(form, null, "File", "Accessibility", "Announce comments");
                moveTo(word);
                Assert.True(Ui.Until(() => EditorSpeech.Sequence == before + 1), "Entering the comment was not spoken.");
                Assert.Equal("Word has a comment. w. The comment text is: Spelling?", EditorSpeech.Last);
                Assert.Equal(EditorSpeech.Last, status.AccessibleName);
            });
        }

        [Fact]
        public void DictationWindowSpeaksItsStatusWhereUIAutomationIsMissing()
        {
            Ui.Run(folder =>
            {
                WriterForm form = Ui.Window();
                string spoken = null, stripName = null;
                bool open = false;
                // The handler receives the dictation window while it is open. With no audio
                // loaded, TogglePlayback must announce how to open a file and keep the window
                // visible; the handler closes the window afterwards.
                Ui.Click(form, dialog =>
                {
                    var dictation = (DictationForm)dialog;
                    dictation.TogglePlayback();
                    spoken = dictation.LastAnnouncement;
                    // The status strip's accessible name must carry the same announcement.
                    stripName = dictation.Controls.OfType<AccessibleStatusStrip>().Single().AccessibleName;
                    open = dictation.Visible;
                    dictation.Close();
                }, "File", "New dictation document");
                Assert.Equal("No audio file is open. Open one with Ctrl+Shift+O.", spoken);
                Assert.Equal(spoken, stripName);
                Assert.True(open, "Speaking closed the dictation window.");
            });
        }
    }
}
