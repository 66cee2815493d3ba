/*
 * The editing jobs of the main window, each reached as a user reaches it: the Edit menu and the
 * editor context menu (clipboard, start/end selection, date and time, page break, find and
 * replace, bold/italic/underline, matching and choosing the font, alignment, go to line and page),
 * the Review menu (word wrap, heading list and heading steps) and the keyboard route through the
 * menus with real key events (Alt alone, Alt and a letter, the arrows, Enter and Escape).
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using WriterApp;
using static Writer.Tests.Ui;
using Xunit;

namespace Writer.Tests
{
    /// <summary>
    /// Each test runs inside Ui.Run and opens a window. It drives the window through menus, the
    /// context menu or keys as a user would, then checks the editor's text, caret, formatting and
    /// the spoken status.
    /// </summary>
    public class EditTests
    {
        /// <summary>
        /// These are the Win32 message numbers for WM_KEYDOWN and WM_CHAR. Key builds a key-down
        /// message for ProcessCmdKey, while Type posts character messages so text arrives as
        /// typing.
        /// </summary>
        const int WmKeyDown = 0x100, WmChar = 0x102;



        /// <summary>A key pressed in the writing area, as the form's key preprocessing receives it.</summary>
        static void Key(WriterForm form, Keys keys)
        {
            // The message carries only the key code, because Keys.KeyCode masks off Shift, Ctrl
            // and Alt. The full value with its modifiers goes to ProcessCmdKey as the second
            // argument. For Control | Keys.M the wParam is the code of M alone.
            Message message = Message.Create(Editor(form).Handle, WmKeyDown, (IntPtr)(int)(keys & Keys.KeyCode), IntPtr.Zero);
            Ui.Call(form, "ProcessCmdKey", message, keys);
            // Lets whatever the shortcut handler queued run before the caller asserts.
            Application.DoEvents();
        }

        /// <summary>Posts a window message through the program's own user32 PostMessage.</summary>
        static void Post(Control target, int message, int wParam)
        {
            // PostMessage is found by reflection as a static non-public member of WriterForm. The
            // lParam of 1 is a repeat count of one for the key message.
            typeof(WriterForm).GetMethod("PostMessage", BindingFlags.Static | BindingFlags.NonPublic)
                .Invoke(null, new object[] { target.Handle, message, (IntPtr)wParam, (IntPtr)1 });
            // A condition that never holds makes Until run to its limit of 150. This gives the
            // posted message time to arrive before the next one is posted or the caller checks.
            Ui.Until(() => false, 150);
        }

        static void Type(WriterForm form, string text)
        {
            // Posts one WM_CHAR per character, in order, each followed by Post's wait. Typing "
            // loud" posts five messages, and the text takes whatever formatting the editor has at
            // that moment.
            foreach (char c in text) Post(Editor(form), WmChar, c);
        }

        /// <summary>
        /// Selects the single character at the index to read its style, then restores the caller's
        /// selection. A test can therefore check styles without moving the caret.
        /// </summary>
        static FontStyle StyleAt(RichTextBox editor, int at)
        {
            int start = editor.SelectionStart, length = editor.SelectionLength;
            editor.Select(at, 1);
            FontStyle style = editor.SelectionFont.Style;
            editor.Select(start, length);
            return style;
        }

        /// <summary>
        /// Unlike StyleAt, this leaves the selection on that character, so callers reselect before
        /// doing anything that depends on the caret.
        /// </summary>
        static Font FontAt(RichTextBox editor, int at)
        {
            editor.Select(at, 1);
            return editor.SelectionFont;
        }

        static IEnumerable<Control> All(Control parent)
        {
            // Walks the tree depth-first, with each control coming before its own children, so
            // buttons and text boxes nested in panels are found.
            return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
        }

        static void Press(Form dialog, string caption)
        {
            // The caption must match exactly once the ampersand mnemonic markers are removed. The
            // first match wins, and First throws when nothing matches.
            All(dialog).OfType<Button>().First(b => b.Text.Replace("&", "") == caption).PerformClick();
            Application.DoEvents();
        }

        /// <summary>
        /// Only a NumericUpDown placed directly on the dialog counts, and Single throws unless
        /// there is exactly one. The AcceptButton must be a Button for the cast to work.
        /// </summary>
        static void AnswerNumber(Form dialog, int value)
        {
            dialog.Controls.OfType<NumericUpDown>().Single().Value = value;
            ((Button)dialog.AcceptButton).PerformClick();
        }

        /// <summary>Opens the editor's context menu and clicks the item at the given caption path.</summary>
        static void Context(WriterForm form, Action<Form> answer, params string[] path)
        {
            ContextMenuStrip context = Editor(form).ContextMenuStrip;
            // Shows the menu at a point inside the editor, as a right-click would, before its
            // items are searched.
            context.Show(Editor(form), new Point(5, 5));
            ToolStripItemCollection items = context.Items;
            ToolStripMenuItem item = null;
            foreach (string caption in path)
            {
                // Each level matches by prefix, with ampersands removed and an ordinal comparison,
                // so "Undo" also matches a longer caption that starts with it. The next caption is
                // then looked for in that item's submenu.
                item = items.OfType<ToolStripMenuItem>().First(i => i.Text.Replace("&", "").StartsWith(caption, StringComparison.Ordinal));
                items = item.DropDownItems;
            }
            // The handler is registered before the click because the command may open a modal
            // dialog, which would otherwise wait with no one to answer it.
            if (answer != null) Ui.OnDialog(answer);
            item.PerformClick();
            // Closes the menu and pumps events so the command's effects are in place for the
            // assertions.
            context.Close();
            Application.DoEvents();
        }

        static WriterForm Open(string text)
        {
            WriterForm form = Ui.Window();
            RichTextBox editor = Editor(form);
            editor.Text = text;
            // Focus plus DoEvents let the editor take focus and handle the new text before the
            // test starts pressing keys.
            editor.Focus();
            Application.DoEvents();
            return form;
        }

        [Fact]
        public void CopyPastesAsPlainTextAndCutUndoSelectAllAndDeleteWork()
        {
            Ui.Run(folder =>
            {
                WriterForm form = Open("alpha beta gamma");
                RichTextBox editor = Editor(form);
                // Characters 6 to 9 are "beta". Giving them a large bold monospace font lets the
                // paste below show that this formatting is dropped.
                editor.Select(6, 4);
                editor.SelectionFont = new Font(FontFamily.GenericMonospace, 20, FontStyle.Bold);
                Ui.Click(form, null, "Edit", "Copy");
                Assert.Equal("beta", Clipboard.GetText());
                // The copy puts both plain text and RTF on the clipboard.
                Assert.Contains("beta", (string)Clipboard.GetData(DataFormats.Rtf));

                editor.Select(editor.TextLength, 0);
                Ui.Click(form, null, "Edit", "Paste");
                Assert.Equal("alpha beta gammabeta", editor.Text);
                // Index 17 lies inside the pasted "beta", which starts at 16. It must be in
                // WriterFormatting.FontName at MinimumDisplayFontSize and in regular style, which
                // shows the source font was not kept.
                Font pasted = FontAt(editor, 17), arial = new Font(WriterFormatting.FontName, WriterForm.MinimumDisplayFontSize);
                Assert.Equal(arial.Name, pasted.Name);
                Assert.Equal(arial.Size, pasted.Size);
                Assert.Equal(FontStyle.Regular, pasted.Style);

                // Characters 0 to 5 are "alpha ".
                editor.Select(0, 6);
                Ui.Click(form, null, "Edit", "Cut");
                Assert.Equal("beta gammabeta", editor.Text);
                Assert.Equal("alpha ", Clipboard.GetText());
                // Undo from the context menu brings back the cut text.
                Context(form, null, "Undo");
                Assert.Equal("alpha beta gammabeta", editor.Text);

                Ui.Click(form, null, "Edit", "Select all");
                Assert.Equal(editor.TextLength, editor.SelectionLength);
                Context(form, null, "Delete selected text");
                Assert.Equal("", editor.Text);

                // Lines copied from another program end in \r\n; the caret lands after the paste.
                editor.Text = "alpha beta";
                // The \r\n pair becomes a single \n when pasted at caret 5. Three characters go
                // in, so the caret ends at 5 + 3 = 8.
                Clipboard.SetText("X\r\nY");
                editor.Select(5, 0);
                Ui.Click(form, null, "Edit", "Paste");
                Assert.Equal("alphaX\nY beta", editor.Text);
                Assert.Equal(8, editor.SelectionStart);
            });
        }

        [Fact]
        public void StartEndSelectionAndShiftArrowsSelectExactLines()
        {
            Ui.Run(folder =>
            {
                WriterForm form = Open("one\ntwo\nthree\nfour");
                RichTextBox editor = Editor(form);
                // Index 9 is the h of "three". The menu command marks it as one end of the
                // selection and announces this.
                editor.Select(9, 0);
                Ui.Click(form, null, "Edit", "Start / end selection");
                Assert.Equal("Selection on.", Spoken(form));
                editor.Select(1, 0);
                // With the caret moved to 1, Ctrl+M closes the selection. It runs from the lower
                // index, 1, up to the mark at 9, so its text is characters 1 to 8.
                Key(form, Keys.Control | Keys.M);
                Assert.Equal(1, editor.SelectionStart);
                Assert.Equal("ne\ntwo\nt", editor.SelectedText);

                editor.Focus();
                // Index 5 is the w of "two". The assertions show that Shift+Down takes the rest of
                // the line with its newline rather than keeping the column, and that a second
                // press adds the whole next line.
                editor.Select(5, 0);
                Key(form, Keys.Shift | Keys.Down);
                Assert.Equal("wo\n", editor.SelectedText);
                Key(form, Keys.Shift | Keys.Down);
                Assert.Equal("wo\nthree\n", editor.SelectedText);
                // The first two Shift+Up presses take back those lines. The third reaches the
                // start of the line above, giving characters 0 to 4 against the anchor at 5.
                Key(form, Keys.Shift | Keys.Up);
                Key(form, Keys.Shift | Keys.Up);
                Key(form, Keys.Shift | Keys.Up);
                Assert.Equal("one\nt", editor.SelectedText);

                // Shift+Up takes in an empty line as Shift+Down does.
                editor.Text = "one\n\nthree";
                // Index 5 is the start of "three", just after the empty line's newline at 4. Home
                // keeps the caret there, and Shift+Up must select only that newline.
                editor.Select(5, 0);
                Key(form, Keys.Home);
                Key(form, Keys.Shift | Keys.Up);
                Assert.Equal("\n", editor.SelectedText);
            });
        }

        [Fact]
        public void CtrlF5InsertsTheDateAndCtrlEnterStartsANewPage()
        {
            Ui.Run(folder =>
            {
                WriterForm form = Open("Written  here\nthe end.");
                RichTextBox editor = Editor(form);
                // Index 8 falls between the two spaces, so the date is inserted between them. The
                // substring from 8 up to " here" is then exactly the inserted text.
                editor.Select(8, 0);
                Key(form, Keys.Control | Keys.F5);
                string inserted = editor.Text.Substring(8, editor.Text.IndexOf(" here", StringComparison.Ordinal) - 8);
                // The date is parsed with the current culture and may be up to a minute old, so
                // the check depends neither on the date format nor on timing.
                Assert.InRange(DateTime.Parse(inserted, CultureInfo.CurrentCulture), DateTime.Now.AddMinutes(-1), DateTime.Now);
                Assert.StartsWith("Date and time inserted: ", Spoken(form));

                var page = Ui.Field<ToolStripStatusLabel>(form, "pageStatus");
                Assert.Equal("Page 1 of 1", page.Text);
                // The caret goes before "here". Ctrl+Enter puts a form feed there, which the
                // editor keeps as the page break and counts as a second page.
                editor.Select(editor.Text.IndexOf("here", StringComparison.Ordinal), 0);
                Key(form, Keys.Control | Keys.Enter);
                Assert.EndsWith(" \fhere\nthe end.", editor.Text);
                Assert.Equal("Page 2 of 2", page.Text);
            });
        }

        [Fact]
        public void FindFindNextReplaceAndReplaceAll()
        {
            Ui.Run(folder =>
            {
                WriterForm form = Open("The cat sat. The cat ran. A cat hid.");
                RichTextBox editor = Editor(form);
                // With the caret at 0, the search below is typed in capitals and still finds "cat"
                // at 4, so the search ignores case.
                editor.Select(0, 0);
                Ui.Click(form, null, "Edit", "Find...");
                FindReplaceDialog find = Application.OpenForms.OfType<FindReplaceDialog>().Single();
                // The find window is modeless, so the test keeps using the main window while it
                // stays open.
                Assert.False(find.Modal);
                All(find).OfType<TextBox>().First().Text = "CAT";
                Press(find, "Find next");
                Assert.Equal(4, editor.SelectionStart);
                // Ctrl+Shift+F3 moves on from the match at 4 to the next one at 17.
                Key(form, Keys.Control | Keys.Shift | Keys.F3);
                Assert.Equal(17, editor.SelectionStart);

                Ui.Click(form, null, "Edit", "Replace text...");
                Assert.True(find.IsDisposed, "The find window was not replaced.");
                FindReplaceDialog replace = Application.OpenForms.OfType<FindReplaceDialog>().Single();
                // The first text box found holds the search text and the second holds the
                // replacement.
                TextBox[] boxes = All(replace).OfType<TextBox>().ToArray();
                boxes[0].Text = "cat";
                boxes[1].Text = "dog";
                // Replace acts on the current match, the selected "cat" at 17, not on the first
                // occurrence in the text.
                Press(replace, "Replace");
                Assert.Equal("The cat sat. The dog ran. A cat hid.", editor.Text);
                boxes[1].Text = "bird";
                // Replace all changes the two remaining occurrences and reports the count in one
                // of the dialog's labels.
                Press(replace, "Replace all");
                Assert.Equal("The bird sat. The dog ran. A bird hid.", editor.Text);
                Assert.Contains(All(replace).OfType<Label>(), l => l.Text == "Replacement completed. Number of replacements: 2.");
            });
        }

        [Fact]
        public void BoldItalicUnderlineApplyToTheLineOrSelectionAndCtrlBTogglesTyping()
        {
            Ui.Run(folder =>
            {
                WriterForm form = Open("first line\nsecond line");
                RichTextBox editor = Editor(form);
                // With no selection, the command bolds the whole line. Characters 0 to 9 become
                // bold, while 11, the first character of the next line, stays regular.
                editor.Select(3, 0);
                Ui.Click(form, null, "Edit", "Bold line or selected text");
                Assert.All(Enumerable.Range(0, 10), i => Assert.Equal(FontStyle.Bold, StyleAt(editor, i)));
                Assert.Equal(FontStyle.Regular, StyleAt(editor, 11));

                // Characters 11 to 16 are "second". Index 16 is its last letter, and 18, after the
                // space, is outside the selection.
                editor.Select(11, 6);
                // Ctrl+Shift+2 and Ctrl+Shift+3 add italic and underline, as the next assertion
                // shows.
                Key(form, Keys.Control | Keys.Shift | Keys.D2);
                Key(form, Keys.Control | Keys.Shift | Keys.D3);
                Assert.Equal(FontStyle.Italic | FontStyle.Underline, StyleAt(editor, 16));
                Assert.Equal(FontStyle.Regular, StyleAt(editor, 18));
                // The context menu's Italic switches italic off again and leaves the underline.
                Context(form, null, "Formatting", "Italic");
                Assert.Equal(FontStyle.Underline, StyleAt(editor, 11));

                editor.Select(editor.TextLength, 0);
                // With the caret at the end and nothing selected, Ctrl+B switches bold on for
                // typing, and the second press switches it off.
                Key(form, Keys.Control | Keys.B);
                Type(form, " loud");
                Key(form, Keys.Control | Keys.B);
                Type(form, " calm");
                Assert.EndsWith("line loud calm", editor.Text);
                // The text ends in " loud calm". TextLength - 7 is the u of "loud" and TextLength
                // - 2 is the l of "calm".
                Assert.Equal(FontStyle.Bold, StyleAt(editor, editor.TextLength - 7));
                Assert.Equal(FontStyle.Regular, StyleAt(editor, editor.TextLength - 2));
                Assert.Equal("Bold off.", Spoken(form));
            });
        }

        [Fact]
        public void CtrlShiftUMatchesTheSurroundingFontAndCtrlShiftFSetsFontAndSize()
        {
            Ui.Run(folder =>
            {
                WriterForm form = Open("Body text ODD word here");
                RichTextBox editor = Editor(form);
                Font body = FontAt(editor, 0);
                // Characters 10 to 12 are "ODD". They get a different family, size and italic
                // style so the match below has something to undo.
                editor.Select(10, 3);
                editor.SelectionFont = new Font(FontFamily.GenericMonospace, 24, FontStyle.Italic);
                editor.Select(11, 0);
                // With the caret at 11, inside "ODD", Ctrl+Shift+U takes the name and size of the
                // body text but keeps the italic style.
                Key(form, Keys.Control | Keys.Shift | Keys.U);
                Font matched = FontAt(editor, 11);
                Assert.Equal(body.Name, matched.Name);
                Assert.Equal(body.Size, matched.Size);
                Assert.Equal(FontStyle.Italic, matched.Style);

                string family = null;
                // Characters 14 to 17 are "word". Index 15 lies inside it, while 19 is the h of
                // "here" and must keep the body font.
                editor.Select(14, 4);
                Ui.OnDialog(dialog =>
                {
                    ListBox[] lists = All(dialog).OfType<ListBox>().ToArray();
                    // The family list is taken to be a list with more than four items that do not
                    // all start with a digit, which sets it apart from the size list.
                    ListBox families = lists.First(l => l.Items.Count > 4 && !l.Items.Cast<object>().All(i => char.IsDigit(i.ToString()[0])));
                    // A family other than the body font's is chosen so the assertion proves the
                    // font changed.
                    family = families.Items.Cast<object>().Select(i => i.ToString()).First(n => n != body.Name);
                    families.SelectedItem = family;
                    lists.First(l => l.Items.Contains("20")).SelectedItem = "20";
                    ((Button)dialog.AcceptButton).PerformClick();
                });
                Key(form, Keys.Control | Keys.Shift | Keys.F);
                Font chosen = FontAt(editor, 15);
                Assert.Equal(family, chosen.Name);
                Assert.Equal(20f, chosen.Size);
                Assert.Equal(body.Name, FontAt(editor, 19).Name);
                // The change also puts an asterisk at the start of the window title.
                Assert.StartsWith("*", form.Text);
            });
        }

        [Fact]
        public void ContextMenuAlignsTheParagraph()
        {
            Ui.Run(folder =>
            {
                WriterForm form = Open("Title\nBody text");
                RichTextBox editor = Editor(form);
                // Index 2 is inside "Title". Alignment applies only to that paragraph, so the
                // caret at 8, in "Body text", still reads Left.
                editor.Select(2, 0);
                Context(form, null, "Formatting", "Alignment", "Center");
                Assert.Equal(HorizontalAlignment.Center, editor.SelectionAlignment);
                Assert.Equal("Text centered.", Spoken(form));
                Assert.StartsWith("*", form.Text);
                editor.Select(8, 0);
                Assert.Equal(HorizontalAlignment.Left, editor.SelectionAlignment);
                Context(form, null, "Formatting", "Alignment", "Right");
                Assert.Equal(HorizontalAlignment.Right, editor.SelectionAlignment);
                Assert.Equal("Text aligned right.", Spoken(form));
            });
        }

        [Fact]
        public void CtrlGGoesToALineAndThePageStatusGoesToAPage()
        {
            Ui.Run(folder =>
            {
                // Split at \n, the text has five lines, because \f does not end a line for
                // go-to-line. The two form feeds give three pages.
                WriterForm form = Open("first\nsecond\nthird\fpage two\nmore\fpage three\nend");
                RichTextBox editor = Editor(form);
                editor.Select(0, 0);
                int lines = 0;
                Ui.OnDialog(dialog => { lines = (int)dialog.Controls.OfType<NumericUpDown>().Single().Maximum; AnswerNumber(dialog, 3); });
                Key(form, Keys.Control | Keys.G);
                Assert.Equal(5, lines);
                Assert.Equal(13, editor.SelectionStart);

                var page = Ui.Field<ToolStripStatusLabel>(form, "pageStatus");
                Ui.OnDialog(dialog => AnswerNumber(dialog, 3));
                // Clicking the page status also opens a number dialog. Choosing page 3 puts the
                // caret at the start of "page three".
                page.PerformClick();
                Application.DoEvents();
                Assert.Equal(editor.Text.IndexOf("page three", StringComparison.Ordinal), editor.SelectionStart);
                Assert.Equal("Page 3 of 3", page.Text);
            });
        }

        [Fact]
        public void WordWrapIsAppliedAndRemembered()
        {
            Ui.Run(folder =>
            {
                WriterForm form = Open("A line");
                Assert.Equal(DockStyle.None, Editor(form).Dock);
                // Clicking Word wrap fills the window and wraps at its width. The assertions then
                // expect the stored wordWrap to read false, and a second window to open filled
                // with the menu item unchecked.
                Ui.Click(form, null, "Review", "Word wrap");
                Assert.Equal(DockStyle.Fill, Editor(form).Dock);
                Assert.True(Editor(form).WordWrap && Editor(form).RightMargin == 0, "The text does not flow to the window width.");
                Assert.False(AppSettings.Load().wordWrap);
                WriterForm second = Ui.Window();
                Assert.Equal(DockStyle.Fill, Editor(second).Dock);
                Assert.False(Ui.Menu(second, "Review", "Word wrap").Checked);
                // Clicking the item in the second window returns its editor to Dock None and
                // stores true.
                Ui.Click(second, null, "Review", "Word wrap");
                Assert.Equal(DockStyle.None, Editor(second).Dock);
                Assert.True(AppSettings.Load().wordWrap);
            });
        }

        [Fact]
        public void HeadingListAndCtrlF1F2MoveBetweenHeadings()
        {
            Ui.Run(folder =>
            {
                WriterForm form = Open("Start\nIntro\ntext\nMethod\nmore text");
                RichTextBox editor = Editor(form);
                // Index 7 is in "Intro" (6 to 10) and index 19 is in "Method" (17 to 22). Ctrl+1
                // and Ctrl+2 make these a level 1 and a level 2 heading.
                editor.Select(7, 0);
                Key(form, Keys.Control | Keys.D1);
                editor.Select(19, 0);
                Key(form, Keys.Control | Keys.D2);
                string[] listed = null;
                editor.Select(0, 0);
                Ui.OnDialog(dialog =>
                {
                    ListBox list = dialog.Controls.OfType<ListBox>().Single();
                    listed = list.Items.Cast<object>().Select(i => i.ToString()).ToArray();
                    // Choosing the second entry moves the caret to the start of "Method", at index
                    // 17.
                    list.SelectedIndex = 1;
                    ((Button)dialog.AcceptButton).PerformClick();
                });
                Key(form, Keys.Control | Keys.Shift | Keys.H);
                Assert.Equal(new[] { "Heading 1: Intro", "Heading 2: Method" }, listed);
                Assert.Equal(17, editor.SelectionStart);

                // Ctrl+F1 goes back to the previous heading, at 6, and speaks it. A second press
                // from there finds none and says so, and Ctrl+F2 then goes forward to 17.
                Key(form, Keys.Control | Keys.F1);
                Assert.Equal(6, editor.SelectionStart);
                Assert.Equal("Heading 1: Intro", Spoken(form));
                Key(form, Keys.Control | Keys.F1);
                Assert.Equal("No previous heading.", Spoken(form));
                Key(form, Keys.Control | Keys.F2);
                Assert.Equal(17, editor.SelectionStart);
            });
        }

        [Fact]
        public void AltOpensTheMenuBarAndAltLetterArrowsAndEnterRunACommand()
        {
            Ui.Run(folder =>
            {
                WriterForm form = Open("cut me");
                RichTextBox editor = Editor(form);
                MenuStrip menu = Ui.Field<MenuStrip>(form, "menu");
                // open finds the one top-level menu whose drop-down is showing, or returns null.
                // selected gives the caption of its highlighted item and throws unless there is
                // exactly one.
                Func<ToolStripMenuItem> open = () => menu.Items.OfType<ToolStripMenuItem>().SingleOrDefault(i => i.DropDown.Visible);
                Func<string> selected = () => open().DropDownItems.Cast<ToolStripItem>().Single(i => i.Selected).Text;
                // Keys.Menu is Alt, so this sends Alt followed by E, which opens Edit with Undo
                // highlighted.
                PressKeys(form, Keys.Menu, Keys.E);
                Assert.True(Ui.Until(() => open() != null), "Alt+E opened no menu.");
                Assert.Equal("&Edit", open().Text);
                Assert.StartsWith("&Undo", selected());
                // Right moves to the next top-level menu, Writing, and Left comes back to Edit.
                // Down then moves from Undo to Cut.
                PressKeys(form, Keys.Right);
                Assert.Equal("&Writing", open().Text);
                PressKeys(form, Keys.Left);
                PressKeys(form, Keys.Down);
                Assert.StartsWith("Cu&t", selected());
                // The text is selected while the menu stays open, so Enter runs Cut on all of it.
                editor.SelectAll();
                PressKeys(form, Keys.Return);
                Assert.True(Ui.Until(() => editor.Text == ""), "Enter did not run Cut.");
                Assert.Equal("cut me", Clipboard.GetText());
                // X and Y are typed around Alt+E and Escape, and both must reach the editor as
                // lowercase text. This shows that Escape closes the menu and gives the keys back
                // to the editor.
                PressKeys(form, Keys.X);
                PressKeys(form, Keys.Menu, Keys.E);
                PressKeys(form, Keys.Escape);
                PressKeys(form, Keys.Y);
                Assert.Equal("xy", editor.Text);

                // Alt on its own only highlights the first top-level item. Right moves to Edit,
                // and the assertion shows that the second of the two Down presses lands on Cut.
                PressKeys(form, Keys.Menu);
                Assert.True(menu.Items[0].Selected, "Alt alone did not activate the menu bar.");
                PressKeys(form, Keys.Right);
                PressKeys(form, Keys.Down);
                PressKeys(form, Keys.Down);
                Assert.StartsWith("Cu&t", selected());
            });
        }
    }
}
