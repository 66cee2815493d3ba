/*
 * Structure and notes of the main window, each run the way a user reaches it: headings with
 * Ctrl+1..6 and body text with Ctrl+7, comments with replies, footnotes from the editor's context
 * menu, bookmarks, track changes, page numbers, header and footer, line and paragraph spacing,
 * tables with their cell moves, and the Word menu of an open .docx.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using WriterApp;
using static Writer.Tests.Ui;
using Xunit;

namespace Writer.Tests
{
    /// <summary>
    /// Each test builds a window inside Ui.Run, drives it through menus, keys, the context menu or
    /// dialogs, and checks the document data from Meta(form) and the text Spoken(form) returns.
    /// </summary>
    public class StructureTests
    {
        /// <summary>Presses a key in the writing area; menu shortcuts look at the window the key came from.</summary>
        static void Key(WriterForm form, Keys keys)
        {
            // Builds a WM_KEYDOWN message (0x0100) aimed at the editor's handle, with only the key
            // code as wParam, and passes the full combination with modifiers to the form's
            // ProcessCmdKey.
            Ui.Call(form, "ProcessCmdKey", Message.Create(Editor(form).Handle, 0x0100, (IntPtr)(int)(keys & Keys.KeyCode), IntPtr.Zero), keys);
            // Lets work queued by the key run before the test reads the result.
            Application.DoEvents();
        }

        /// <summary>A window holding text, the caret at the start.</summary>
        static WriterForm Window(string text)
        {
            WriterForm form = Ui.Window();
            Editor(form).Text = text;
            // Puts the caret at offset 0, so keys and menu items act on the first line unless a
            // test moves it.
            Editor(form).Select(0, 0);
            return form;
        }

        /// <summary>Types text into a prompt and presses OK.</summary>
        static Action<Form> Answer(string text)
        {
            // Expects exactly one TextBox in the prompt, since Single throws otherwise, and an
            // AcceptButton that is a Button.
            return dialog => { dialog.Controls.OfType<TextBox>().Single().Text = text; ((Button)dialog.AcceptButton).PerformClick(); };
        }

        /// <summary>Clicks a dialog button by caption; the action row sits in a panel of its own.</summary>
        static void Press(Control dialog, string caption)
        {
            Func<Control, System.Collections.Generic.IEnumerable<Control>> all = null;
            // The lambda is declared as null first so it can call itself; it yields each child and
            // then that child's descendants, so buttons in nested panels are found.
            all = c => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(all(x)));
            // Ampersands are stripped so a caption such as "&Yes" matches "Yes"; First throws if
            // no button matches.
            all(dialog).OfType<Button>().First(b => b.Text.Replace("&", "") == caption).PerformClick();
        }

        /// <summary>Picks a row of a list dialog and presses its OK button.</summary>
        static Action<Form> Pick(int index)
        {
            // The list dialog must hold exactly one ListBox; the chosen row is set before OK is
            // pressed.
            return dialog => { dialog.Controls.OfType<ListBox>().Single().SelectedIndex = index; ((Button)dialog.AcceptButton).PerformClick(); };
        }

        /// <summary>Opens the editor's context menu and clicks the item on the caption path.</summary>
        static void Context(WriterForm form, Action<Form> answer, params string[] path)
        {
            RichTextBox editor = Editor(form);
            ContextMenuStrip strip = editor.ContextMenuStrip;
            // The strip is shown before it is searched, because the search below skips items that
            // are not Available.
            strip.Show(editor, new Point(20, 20));
            ToolStripItemCollection items = strip.Items;
            ToolStripMenuItem found = null;
            foreach (string caption in path)
            {
                // Each level is matched by caption prefix, ignoring case and ampersands, and its
                // drop-down items become the next level, so "Insert" then "Footnote" reaches the
                // submenu item.
                found = items.OfType<ToolStripMenuItem>().FirstOrDefault(i => i.Available && i.Text.Replace("&", "").StartsWith(caption, StringComparison.OrdinalIgnoreCase));
                Assert.True(found != null, "No context menu item " + caption);
                items = found.DropDownItems;
            }
            Assert.True(found.Enabled, Caption(found) + " is disabled.");
            // The strip is closed and the dialog handler registered before the click, as any
            // dialog the item opens has to be answered while PerformClick runs.
            strip.Close();
            if (answer != null) Ui.OnDialog(answer);
            found.PerformClick();
            Application.DoEvents();
        }

        static string Caption(ToolStripItem item) { return item.Text.Replace("&", ""); }

        [Fact]
        public void CtrlDigitsMakeHeadingsAndCtrl7BodyText()
        {
            Ui.Run(folder =>
            {
                WriterForm form = Window("Uvod\nPrvi odlomak teksta.");
                RichTextBox editor = Editor(form);
                editor.Select(2, 0);
                // Ctrl+2 with the caret in the middle of "Uvod" makes the whole line, offsets 0 to
                // 4, a level-2 heading and leaves the caret at 2.
                Key(form, Keys.Control | Keys.D2);
                HeadingInfo heading = Meta(form).headings.Single();
                Assert.Equal(new[] { 0, 4, 2 }, new[] { heading.start, heading.length, heading.level });
                Assert.Equal("Heading 2.", Spoken(form));
                Assert.Equal(2, editor.SelectionStart);
                editor.Select(0, 4);
                // The heading text is bold at the size HeadingSize(2) gives, compared within 0.1
                // because the font size is a float.
                Assert.True(editor.SelectionFont.Bold && Math.Abs(editor.SelectionFont.Size - WriterFormatting.HeadingSize(2)) < .1f, editor.SelectionFont.ToString());
                editor.Select(8, 0);
                // Ctrl+NumPad5 acts like Ctrl+5: the second line becomes a level-5 heading, listed
                // after the level-2 one.
                Key(form, Keys.Control | Keys.NumPad5);
                Assert.Equal(new[] { 2, 5 }, Meta(form).headings.Select(h => h.level));
                editor.Select(1, 0);
                // Ctrl+7 on the first line removes only that heading, so the level-5 heading stays
                // and "Uvod" loses its bold.
                Key(form, Keys.Control | Keys.D7);
                Assert.Equal(5, Meta(form).headings.Single().level);
                Assert.Equal("Body paragraph.", Spoken(form));
                editor.Select(0, 4);
                Assert.False(editor.SelectionFont.Bold);
            });
        }

        [Fact]
        public void TextTypedAtAHeadingsEndJoinsItOnItsLineOnlyAndNeverJoinsAFootnoteMarker()
        {
            Ui.Run(folder =>
            {
                WriterForm form = Window("Naslov");
                RichTextBox editor = Editor(form);
                // Ctrl+1 makes "Naslov", offsets 0 to 6, a level-1 heading.
                Key(form, Keys.Control | Keys.D1);
                editor.Select(6, 0);
                // "a" typed at the heading's end joins it, giving length 7, while the following
                // newline and text go onto the next line.
                editor.SelectedText = "a";
                editor.SelectedText = "\nTekst ispod naslova.";
                // The caret is now on the second line, so Ctrl+7 makes that line body text and the
                // heading keeps 0, 7, 1.
                Key(form, Keys.Control | Keys.D7);
                HeadingInfo heading = Meta(form).headings.Single();
                Assert.Equal(new[] { 0, 7, 1 }, new[] { heading.start, heading.length, heading.level });

                editor.Select(editor.TextLength, 0);
                Context(form, Answer("Izvor."), "Insert", "Footnote");
                editor.SelectedText = " Dalje.";
                NoteInfo note = Meta(form).footnotes.Single();
                // "Naslova\nTekst ispod naslova." is 28 characters, so the marker sits at 28 with
                // length 1, and " Dalje." typed right after it does not lengthen it.
                Assert.Equal(new[] { 28, 1 }, new[] { note.start, note.length });
            });
        }

        [Fact]
        public void CommentsAreAddedAnsweredReadAndDeletedFromTheCommentsMenu()
        {
            Ui.Run(folder =>
            {
                WriterForm form = Window("Prva rečenica. Druga rečenica ovdje.");
                RichTextBox editor = Editor(form);
                int word = editor.Text.IndexOf("Druga");
                // With the caret two letters into "Druga", the new comment covers the whole word:
                // its start and length 5.
                editor.Select(word + 2, 0);
                Ui.Click(form, Answer("Provjeri."), "Text tools", "Comments", "New comment");
                NoteInfo comment = Meta(form).comments.Single();
                Assert.Equal(new[] { word, 5 }, new[] { comment.start, comment.length });
                Assert.Equal("Provjeri.", comment.text);
                editor.Select(word, 5);
                // Commented text is shown on LightYellow; colors are compared by ARGB because
                // Color equality also compares names.
                Assert.Equal(Color.LightYellow.ToArgb(), editor.SelectionBackColor.ToArgb());

                // Reply works with the caret anywhere inside the commented word.
                editor.Select(word + 1, 0);
                Ui.Click(form, Answer("Slažem se."), "Text tools", "Comments", "Reply to comment");
                Assert.Equal(new[] { "Slažem se." }, comment.replies);
                Assert.Equal("Reply saved. Number of replies: 1.", Spoken(form));

                editor.Select(0, 0);
                // From offset 0, Next comment moves the caret to the comment's start and reads its
                // text, its answered state and the latest reply.
                Ui.Click(form, null, "Text tools", "Comments", "Next comment");
                Assert.Equal(word, editor.SelectionStart);
                Assert.StartsWith("Comment 1 of 1.", Spoken(form));
                Assert.EndsWith("The comment text is: Provjeri. The comment has been answered. Replies: 1. The latest reply is: Slažem se.", Spoken(form));

                string detail = null;
                // The review dialog's first TextBox carries the commented sentence and the
                // replies, numbered from 1.
                Ui.Click(form, dialog => { detail = dialog.Controls.OfType<TextBox>().First().Text; ((Button)dialog.AcceptButton).PerformClick(); }, "Text tools", "Comments", "Review comment");
                Assert.Contains("Druga rečenica ovdje.", detail);
                Assert.Contains("1. Slažem se.", detail);

                // Deletion asks for confirmation; after Yes the comment is gone and so is its
                // background.
                Ui.Click(form, dialog => Press(dialog, "Yes"), "Text tools", "Comments", "Delete comment");
                Assert.Empty(Meta(form).comments);
                Assert.Equal("Comment deleted.", Spoken(form));
                editor.Select(word, 5);
                Assert.NotEqual(Color.LightYellow.ToArgb(), editor.SelectionBackColor.ToArgb());
            });
        }

        [Fact]
        public void CommentListGoesToACommentAndDeleteAllClearsThem()
        {
            Ui.Run(folder =>
            {
                WriterForm form = Window("Jedan dva tri.");
                RichTextBox editor = Editor(form);
                // The two comments land on "Jedan" at 0 and "tri" at 10.
                foreach (int at in new[] { 0, 10 })
                {
                    editor.Select(at, 0);
                    Ui.Click(form, Answer("Bilješka " + at), "Text tools", "Comments", "New comment");
                }
                editor.Select(0, 0);
                // Row 1 is the second comment; the caret move is awaited because it may come after
                // the dialog closes.
                Ui.Click(form, dialog => { dialog.Controls.OfType<ListBox>().Single().SelectedIndex = 1; Press(dialog, "Go to comment"); }, "Text tools", "Comments", "Comment list");
                Assert.True(Ui.Until(() => editor.SelectionStart == 10), "The comment list did not go to the second comment: " + editor.SelectionStart);
                // Delete all asks once and reports how many comments went.
                Ui.Click(form, dialog => Press(dialog, "Yes"), "Text tools", "Comments", "Delete all comments");
                Assert.Empty(Meta(form).comments);
                Assert.Equal("Comments deleted: 2.", Spoken(form));
            });
        }

        [Fact]
        public void FootnoteIsInsertedShownAndDeletedFromTheContextMenu()
        {
            Ui.Run(folder =>
            {
                WriterForm form = Window("Ovo je rečenica.");
                RichTextBox editor = Editor(form);
                editor.Select(editor.TextLength, 0);
                Context(form, Answer("Izvor: knjiga."), "Insert", "Footnote");
                // The note number "1" is inserted at the caret after the 16-character sentence and
                // becomes the footnote marker with id 1.
                Assert.Equal("Ovo je rečenica.1", editor.Text);
                NoteInfo note = Meta(form).footnotes.Single();
                Assert.Equal(new[] { 16, 1, 1 }, new[] { note.start, note.length, note.id });
                Assert.Equal("Footnote saved.", Spoken(form));

                // The caret is put on the marker at 16 before the footnote items of the context
                // menu are used.
                editor.Select(16, 0);
                string detail = null;
                Context(form, dialog => { detail = dialog.Controls.OfType<TextBox>().First().Text; ((Button)dialog.AcceptButton).PerformClick(); }, "Show footnote");
                Assert.Contains("Izvor: knjiga.", detail);
                Context(form, dialog => Press(dialog, "Yes"), "Delete footnote");
                Assert.Empty(Meta(form).footnotes);
                // Deleting the footnote removes its marker from the text as well.
                Assert.Equal("Ovo je rečenica.", editor.Text);

                // Rewriting the sentence takes away its footnote's number, and a comment on the next line moves back with the text.
                editor.Select(editor.TextLength, 0);
                Context(form, Answer("Izvor."), "Insert", "Footnote");
                editor.SelectedText = "\nDruga rečenica.";
                editor.Select(editor.Text.IndexOf("Druga") + 2, 0);
                Ui.Click(form, Answer("Provjeri."), "Text tools", "Comments", "New comment");
                editor.Select(0, 3);
                editor.SelectedText = "Taj";
                Assert.True(Ui.Until(() => editor.Text == "Taj je rečenica.\nDruga rečenica."), editor.Text);
                // Before the rewrite "Druga" started at 18, after "Ovo je rečenica.1\n"; losing
                // the marker puts it at 17.
                Assert.Equal(17, Meta(form).comments.Single().start);
            });
        }

        [Fact]
        public void BookmarksAreAddedVisitedAndDeletedWithF5ToF8()
        {
            Ui.Run(folder =>
            {
                WriterForm form = Window("Prvi redak\nDrugi redak\nTreći redak");
                RichTextBox editor = Editor(form);
                // "Prvi redak\n" is 11 characters and "Drugi redak\n" 12, so second is 11 and
                // third is 23.
                int second = editor.Text.IndexOf("Drugi"), third = editor.Text.IndexOf("Treći");
                editor.Select(second, 0);
                // Adding a bookmark at the cursor reports the line number and the line's text.
                Ui.Click(form, null, "Text tools", "Bookmarks", "Add bookmark at cursor");
                Assert.StartsWith("Bookmark added at the cursor position: ", Spoken(form));
                Assert.EndsWith(", line 2 — Drugi redak", Spoken(form));
                editor.Select(third, 0);
                Ui.Click(form, null, "Text tools", "Bookmarks", "Bookmark / resume writing");
                Assert.Equal("Bookmark added at the writing position.", Spoken(form));
                // Both bookmarks are kept in order of position.
                Assert.Equal(new[] { second, third }, Meta(form).bookmarks.Select(b => b.position));

                editor.Select(0, 0);
                // Row 1 of the list is the bookmark at the third line.
                Ui.Click(form, Pick(1), "Text tools", "Bookmarks", "Go to bookmark");
                Assert.Equal(third, editor.SelectionStart);
                Assert.StartsWith("Bookmark: ", Spoken(form));
                // Deleting row 0 leaves only the bookmark at the third line.
                Ui.Click(form, Pick(0), "Text tools", "Bookmarks", "Delete bookmark");
                Assert.Equal(new[] { third }, Meta(form).bookmarks.Select(b => b.position));
                editor.Select(0, 0);
                // Go to bookmark is clicked here with no dialog handler, and the caret still
                // reaches the one bookmark left.
                Ui.Click(form, null, "Text tools", "Bookmarks", "Go to bookmark");
                Assert.Equal(third, editor.SelectionStart);
            });
        }

        [Fact]
        public void F5AfterReopeningGoesBackToTheBookmark()
        {
            Ui.Run(folder =>
            {
                string path = Path.Combine(folder, "roman.txt");
                WriterForm form = Window("Prvi redak\nDrugi redak");
                Editor(form).Select(11, 0);
                // F6 with the caret at 11, the start of the second line, adds one bookmark.
                Key(form, Keys.F6);
                Assert.Single(Meta(form).bookmarks);
                Ui.Click(form, dialog =>
                {
                    // The save dialog's editable combo box, the one of DropDown style, takes the
                    // file name before Save is pressed.
                    dialog.Controls.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
                    Press(dialog, "Save");
                }, "File", "Save document as");
                Assert.True(File.Exists(path));
                form.Close();

                WriterForm reopened = Ui.Window(path);
                // In the window reopened from the saved file, F5 brings the caret back to 11.
                Key(reopened, Keys.F5);
                Assert.Equal(11, Editor(reopened).SelectionStart);
                Assert.StartsWith("Bookmark: ", Spoken(reopened));
                Editor(reopened).Select(0, 0);
                Key(reopened, Keys.F5);
                // After a second F5 from offset 0, the reopened document holds two bookmarks.
                Assert.Equal(2, Meta(reopened).bookmarks.Count);
            });
        }

        [Fact]
        public void TrackedInsertionAndDeletionAreVisitedReadListedAndResolved()
        {
            Ui.Run(folder =>
            {
                WriterForm form = Window("Jedan dva tri.");
                RichTextBox editor = Editor(form);
                // The name set here is the author recorded on each later change.
                Ui.Click(form, Answer("Ana"), "Text tools", "Revisions", "Author name for changes");
                Assert.Equal("Author of changes: Ana.", Spoken(form));
                Ui.Click(form, null, "Text tools", "Revisions", "Track changes");
                Assert.True(Meta(form).trackChanges);
                Assert.True(Ui.Menu(form, "Text tools", "Revisions", "Track changes").Checked);

                editor.Select(6, 0);
                // Inserting "novi " at 6 makes the text "Jedan novi dva tri.", so "tri" starts at
                // 15.
                editor.SelectedText = "novi ";
                int tri = editor.Text.IndexOf("tri");
                editor.Select(tri, 3);
                editor.SelectedText = "";
                Assert.Equal("Jedan novi dva .", editor.Text);
                // Revisions ordered by start read "insert:6:5:Ana" and "delete:15:tri:Ana": an
                // insertion is checked by its length, a deletion by the text it removed.
                Assert.Equal(new[] { "insert:6:5:Ana", "delete:" + tri + ":tri:Ana" },
                    Meta(form).revisions.OrderBy(r => r.start).Select(r => r.kind + ":" + r.start + ":" + (r.kind == "insert" ? r.length.ToString() : r.text) + ":" + r.author));

                editor.Select(0, 0);
                Ui.Click(form, null, "Text tools", "Revisions", "Next change");
                Assert.Equal(6, editor.SelectionStart);
                Assert.StartsWith("Change 1 of 2.", Spoken(form));
                // F9 moves on to the next change, the deletion, and Shift+F9 goes back to the
                // insertion.
                Key(form, Keys.F9);
                Assert.Equal(tri, editor.SelectionStart);
                Key(form, Keys.Shift | Keys.F9);
                Assert.Equal(6, editor.SelectionStart);
                Ui.Click(form, null, "Text tools", "Revisions", "Read change at cursor");
                Assert.Contains("novi", Spoken(form));
                Assert.Contains("Ana", Spoken(form));

                string summary = null;
                // The dialog's control texts are joined so the spoken summary can be found in
                // them.
                Ui.Click(form, dialog => { summary = string.Join(" ", dialog.Controls.Cast<Control>().Select(c => c.Text)); ((Button)dialog.AcceptButton).PerformClick(); }, "Text tools", "Revisions", "Summary of changes");
                Assert.Equal("Total changes: 2. Insertions: 1. Deletions: 1. Formatting changes: 0. Authors: Ana. Track changes is on.", Spoken(form));
                Assert.Contains(Spoken(form), summary);

                int rows = 0;
                Ui.Click(form, dialog =>
                {
                    ListBox list = dialog.Controls.OfType<ListBox>().Single();
                    rows = list.Items.Count;
                    // Row 1 of the two-row list is the deletion, so Go to change moves the caret
                    // to its start.
                    list.SelectedIndex = 1;
                    Press(dialog, "Go to change");
                }, "Text tools", "Revisions", "List of changes");
                Assert.Equal(2, rows);
                Assert.True(Ui.Until(() => editor.SelectionStart == tri), "The list did not go to the deletion.");

                // Offset 7 lies inside the insertion; accepting it keeps the text and drops only
                // that revision.
                editor.Select(7, 0);
                Ui.Click(form, null, "Text tools", "Revisions", "Accept change");
                Assert.Equal("Jedan novi dva .", editor.Text);
                Assert.Equal("delete", Meta(form).revisions.Single().kind);
                // Rejecting all puts the deleted "tri" back and reports one rejected change.
                Ui.Click(form, dialog => Press(dialog, "Yes"), "Text tools", "Revisions", "Reject all changes");
                Assert.Equal("Jedan novi dva tri.", editor.Text);
                Assert.Empty(Meta(form).revisions);
                Assert.Equal("Changes rejected: 1.", Spoken(form));
            });
        }

        [Fact]
        public void RejectingUndoesAnInsertionOrBoldAndAcceptAllKeepsTheRest()
        {
            Ui.Run(folder =>
            {
                WriterForm form = Window("Jedan dva.");
                RichTextBox editor = Editor(form);
                Ui.Click(form, null, "Text tools", "Revisions", "Track changes");
                editor.Select(6, 0);
                editor.SelectedText = "tri ";
                editor.Select(editor.TextLength - 1, 0);
                // After the two insertions the text is "Jedan tri dva četiri.", " četiri" being
                // typed just before the final full stop.
                editor.SelectedText = " četiri";
                editor.Select(7, 0);
                // Offset 7 is inside "tri ", so rejecting undoes only that insertion.
                Ui.Click(form, null, "Text tools", "Revisions", "Reject change");
                Assert.Equal("Jedan dva četiri.", editor.Text);
                Assert.StartsWith("Change rejected. ", Spoken(form));
                // Accepting all keeps the remaining text and clears every revision.
                Ui.Click(form, dialog => Press(dialog, "Yes"), "Text tools", "Revisions", "Accept all changes");
                Assert.Equal("Jedan dva četiri.", editor.Text);
                Assert.Empty(Meta(form).revisions);
                editor.Select(6, 3);
                // Bolding "dva" at 6 with length 3 while tracking is on is recorded as a format
                // revision.
                Ui.Click(form, null, "Edit", "Bold line or selected text");
                Assert.Equal("format", Meta(form).revisions.Single().kind);
                editor.Select(7, 0);
                // Rejecting that revision takes the bold off again.
                Ui.Click(form, null, "Text tools", "Revisions", "Reject change");
                editor.Select(6, 3);
                Assert.False(editor.SelectionFont.Bold);
                Assert.Empty(Meta(form).revisions);
                // The same words deleted in one place and typed in another are two changes.
                editor.Select(0, 6);
                // Deleting "Jedan " and typing it again before the full stop give one delete and
                // one insert, which rejecting all undoes.
                editor.SelectedText = "";
                editor.Select(editor.TextLength - 1, 0);
                editor.SelectedText = "Jedan ";
                Assert.Equal(new[] { "delete", "insert" }, Meta(form).revisions.Select(r => r.kind).OrderBy(k => k));
                Ui.Click(form, dialog => Press(dialog, "Yes"), "Text tools", "Revisions", "Reject all changes");
                Assert.Equal("Jedan dva četiri.", editor.Text);
                Assert.Empty(Meta(form).revisions);
                // With tracking off, typing "X" records no revision.
                Ui.Click(form, null, "Text tools", "Revisions", "Track changes");
                Assert.False(Meta(form).trackChanges);
                editor.Select(0, 0);
                editor.SelectedText = "X";
                Assert.Empty(Meta(form).revisions);
            });
        }

        [Fact]
        public void PageNumbersArePlacedFormattedReadAndRemoved()
        {
            Ui.Run(folder =>
            {
                WriterForm form = Window("Tekst prve stranice.");
                // The chosen placement is announced and its menu item is checked.
                Ui.Click(form, null, "Text tools", "Page numbers", "Top of page", "Right");
                Assert.Equal("Page numbers are at the top of the page. Page number 1, right.", Spoken(form));
                Assert.True(Ui.Menu(form, "Text tools", "Page numbers", "Top of page", "Right").Checked);
                Ui.Click(form, dialog =>
                {
                    // Index 1 of each combo gives the roman-upper format and the bottom position;
                    // the horizontal place stays right, so the number reads "I".
                    dialog.Controls.OfType<ComboBox>().First(c => c.AccessibleName == "Number format:").SelectedIndex = 1;
                    dialog.Controls.OfType<ComboBox>().First(c => c.AccessibleName == "Position on page:").SelectedIndex = 1;
                    ((Button)dialog.AcceptButton).PerformClick();
                }, "Text tools", "Page numbers", "Format page numbers");
                PageNumberSettings numbers = Meta(form).pageNumbers;
                Assert.Equal("roman-upper bottom right", numbers.format + " " + numbers.vertical + " " + numbers.horizontal);
                Assert.Equal("Page numbering is enabled. Page number I, right.", Spoken(form));
                Assert.True(Ui.Menu(form, "Text tools", "Page numbers", "Bottom of page", "Right").Checked);
                Ui.Click(form, null, "Text tools", "Page numbers", "Read page number");
                // Read page number gives the page count, the formatted number and where it is
                // placed.
                Assert.Equal("Page 1 of 1. Page number I, right, at the bottom of the page.", Spoken(form));
                Ui.Click(form, null, "Text tools", "Page numbers", "Remove page numbers");
                Assert.False(Meta(form).pageNumbers.enabled);
                Assert.Equal("Page numbers were removed.", Spoken(form));
            });
        }

        [Fact]
        public void HeaderAndFooterAreWrittenInTheirDialogReadAndRemoved()
        {
            Ui.Run(folder =>
            {
                WriterForm form = Window("Tekst.");
                Ui.Click(form, dialog =>
                {
                    // The header dialog's first TextBox is the left part, as the spoken "Header,
                    // left" shows.
                    dialog.Controls.OfType<TextBox>().First().Text = "Moja knjiga";
                    ((Button)dialog.AcceptButton).PerformClick();
                }, "Text tools", "Header", "Insert or edit header");
                Assert.Equal("The header was inserted. Header, left, Moja knjiga.", Spoken(form));
                Ui.Click(form, dialog =>
                {
                    // The third TextBox is the right part; Insert field fills the box that has
                    // focus, and the footer then reads "1" there.
                    TextBox right = dialog.Controls.OfType<TextBox>().ElementAt(2);
                    right.Focus();
                    Press(dialog, "Insert field");
                    ((Button)dialog.AcceptButton).PerformClick();
                }, "Text tools", "Footer", "Insert or edit footer");
                Assert.Equal("The footer was inserted. Footer, right, 1.", Spoken(form));
                // Shift+F2 reads the footer again.
                Key(form, Keys.Shift | Keys.F2);
                Assert.Equal("Footer, right, 1.", Spoken(form));
                Ui.Click(form, null, "Text tools", "Header", "Remove header");
                Assert.Equal("The header was removed.", Spoken(form));
                Ui.Click(form, null, "Text tools", "Header", "Read header");
                Assert.Equal("This page has no header.", Spoken(form));
            });
        }

        [Fact]
        public void LineSpacingAndParagraphSpaceAreSetFromTheMenuAndRead()
        {
            Ui.Run(folder =>
            {
                WriterForm form = Window("Prvi odlomak.\nDrugi odlomak.");
                RichTextBox editor = Editor(form);
                // Reads the spacing of the paragraph at offset 0 from the editor itself,
                // discarding the alignment.
                Func<LineSpacingInfo> read = () => { string alignment; LineSpacingInfo spacing; RichTextFormatting.ReadParagraph(editor, 0, out alignment, out spacing); return spacing; };
                Ui.Click(form, null, "Text tools", "Line spacing", "2.0");
                // After choosing 2.0, ReadParagraph's key is "5:2".
                Assert.Equal("5:2", read().Key);
                Assert.Equal("Line spacing 2.0.", Spoken(form));
                Assert.True(Ui.Menu(form, "Text tools", "Line spacing", "2.0").Checked);
                Ui.Click(form, null, "Text tools", "Line spacing", "Add space before paragraph");
                Assert.Equal(12f, read().Before);
                // Once space is added, the menu item's caption switches to the removing form.
                Assert.Equal("Remove space before paragraph", Caption(Ui.Menu(form, "Text tools", "Line spacing", "Remove space before")));
                Ui.Click(form, dialog =>
                {
                    // Index 4 of the combo with value 18 yields key "4:18"; space before stays 12
                    // from the step above, and space after becomes 6.
                    dialog.Controls.OfType<ComboBox>().Single().SelectedIndex = 4;
                    dialog.Controls.OfType<NumericUpDown>().First(n => n.AccessibleName.StartsWith("Value")).Value = 18;
                    dialog.Controls.OfType<NumericUpDown>().First(n => n.AccessibleName.StartsWith("Space after")).Value = 6;
                    ((Button)dialog.AcceptButton).PerformClick();
                }, "Text tools", "Line spacing", "Line spacing options");
                LineSpacingInfo spacing2 = read();
                Assert.Equal("4:18 12 6", spacing2.Key + " " + spacing2.Before + " " + spacing2.After);
                Ui.Click(form, null, "Text tools", "Line spacing", "Read line spacing");
                // The reading names that spacing as exactly 18 points along with both paragraph
                // spaces.
                Assert.Equal("Line spacing exactly 18 points. Space before the paragraph 12 points, after it 6 points.", Spoken(form));
            });
        }

        [Fact]
        public void TablesAreInsertedEditedWalkedListedAndDeleted()
        {
            Ui.Run(folder =>
            {
                WriterForm form = Window("Uvod\nKraj");
                RichTextBox editor = Editor(form);
                // Offset 5 is the start of "Kraj", where the table goes.
                editor.Select(5, 0);
                Ui.Click(form, dialog =>
                {
                    dialog.Controls.OfType<TextBox>().Single().Text = "";
                    // With an empty caption and 3 columns, the table has the default 2 rows and
                    // starts at 5 with the caret in its first cell.
                    dialog.Controls.OfType<NumericUpDown>().First(n => n.AccessibleName == "Columns:").Value = 3;
                    ((Button)dialog.AcceptButton).PerformClick();
                }, "Text tools", "Tables", "Insert table");
                TableInfo table = Meta(form).tables.Single();
                Assert.Equal("2x3 5", table.rows + "x" + table.columns + " " + table.start);
                Assert.Equal("Table inserted. Rows: 2, columns: 3. Table, row 1 of 2, column 1 of 3, heading row, blank cell", Spoken(form));
                Assert.Equal(5, editor.SelectionStart);
                editor.SelectedText = "Ime";
                editor.Select(5, 0);
                form.Activate();
                editor.Focus();
                // Focus is awaited before the Tab keys go straight to the editor's OnKeyDown.
                Assert.True(Ui.Until(() => editor.Focused), "The editor did not take the focus.");
                Ui.Call(editor, "OnKeyDown", new KeyEventArgs(Keys.Tab));
                Assert.Equal("Table, row 1 of 2, column 2 of 3, heading row, blank cell", Spoken(form));
                Ui.Call(editor, "OnKeyDown", new KeyEventArgs(Keys.Shift | Keys.Tab));
                Assert.Equal("Table, row 1 of 2, column 1 of 3, heading row, Ime", Spoken(form));
                // Ctrl+Alt with arrows moves by cell; below the heading row a cell is read after
                // its column's heading text, here "Ime".
                Key(form, Keys.Control | Keys.Alt | Keys.Down);
                Assert.Equal("Table, row 2 of 2, column 1 of 3, Ime, blank cell", Spoken(form));
                Key(form, Keys.Control | Keys.Alt | Keys.Right);
                Assert.Equal("Table, row 2 of 2, column 2 of 3, blank cell", Spoken(form));
                Key(form, Keys.Control | Keys.Alt | Keys.Left);
                // Ctrl+Alt+Left brings the caret back to column 1 of row 2, where "Ana" is typed.
                editor.SelectedText = "Ana";
                Ui.Click(form, null, "Text tools", "Tables", "Read cell");
                Assert.Equal("Table, row 2 of 2, column 1 of 3, Ime, Ana", Spoken(form));

                editor.Select(5, 0);
                // A row inserted above the first row becomes a blank row 1 and the table then has
                // 2 heading rows.
                Ui.Click(form, null, "Text tools", "Tables", "Insert row above");
                Assert.Equal("Table, row 1 of 3, column 1 of 3, heading row, blank cell", Spoken(form));
                Assert.Equal(2, table.headerRows);
                // Deleting that row brings back 2 rows and 1 heading row; TableCellText takes
                // zero-based row and column, so (1, 0) is "Ana".
                Ui.Click(form, null, "Text tools", "Tables", "Delete row");
                Assert.Equal("2x3 1", table.rows + "x" + table.columns + " " + table.headerRows);
                Assert.Equal("Ana", Ui.Call(form, "TableCellText", table, 1, 0));
                Ui.Click(form, dialog =>
                {
                    dialog.Controls.OfType<TextBox>().Single().Text = "Ocjene";
                    // Table properties set the caption and 4 rows without touching the cells
                    // already filled.
                    dialog.Controls.OfType<NumericUpDown>().First(n => n.AccessibleName == "Rows:").Value = 4;
                    ((Button)dialog.AcceptButton).PerformClick();
                }, "Text tools", "Tables", "Table properties");
                Assert.Equal("Ocjene 4", table.caption + " " + table.rows);
                Assert.Equal("Ana", Ui.Call(form, "TableCellText", table, 1, 0));
                editor.Select(0, 0);
                // Row 0 of the list takes the caret to the first cell, and the reading now names
                // the caption.
                Ui.Click(form, Pick(0), "Text tools", "Tables", "List of tables");
                Assert.Equal("Table Ocjene, row 1 of 4, column 1 of 3, heading row, Ime", Spoken(form));

                // A column inserted to the right becomes blank column 2 of 4 and takes the caret.
                Ui.Click(form, null, "Text tools", "Tables", "Insert column right");
                Assert.Equal("Table Ocjene, row 1 of 4, column 2 of 4, heading row, blank cell", Spoken(form));
                // Deleting it brings back 3 columns with "Ime" and "Ana" still in column 1.
                Ui.Click(form, null, "Text tools", "Tables", "Delete column");
                Assert.Equal(3, table.columns);
                Assert.Equal("Ime Ana", Ui.Call(form, "TableCellText", table, 0, 0) + " " + Ui.Call(form, "TableCellText", table, 1, 0));
                // After confirmation the table goes and the text is exactly "Uvod\nKraj" again.
                Ui.Click(form, dialog => Press(dialog, "Yes"), "Text tools", "Tables", "Delete table");
                Assert.Empty(Meta(form).tables);
                Assert.Equal("The table was deleted.", Spoken(form));
                Assert.Equal("Uvod\nKraj", editor.Text);
            });
        }

        [Fact]
        public void WordMenuShowsForADocxAndAppliesReadsAndReportsStyles()
        {
            Ui.Run(folder =>
            {
                string docx = Path.Combine(folder, "knjiga.docx");
                // pandoc reads Markdown from standard input and writes the .docx file.
                var start = new ProcessStartInfo("pandoc", "-f markdown -t docx -o \"" + docx + "\"") { UseShellExecute = false, RedirectStandardInput = true };
                // Closing standard input ends pandoc's input, so WaitForExit returns once the file
                // is written.
                using (Process pandoc = Process.Start(start)) { pandoc.StandardInput.Write("# Uvod\n\nPrvi odlomak.\n\nDrugi odlomak.\n"); pandoc.StandardInput.Close(); pandoc.WaitForExit(); }

                WriterForm blank = Ui.Window();
                // The Word menu is hidden for a new document and shown for the opened .docx.
                Assert.False(Ui.Field<ToolStripMenuItem>(blank, "wordMenu").Visible);
                WriterForm form = Ui.Window(docx);
                RichTextBox editor = Editor(form);
                Assert.True(Ui.Field<ToolStripMenuItem>(form, "wordMenu").Visible);
                int second = editor.Text.IndexOf("Drugi");
                editor.Select(second + 1, 0);
                // The style applies to the paragraph at the caret, making "Drugi odlomak." a
                // level-2 heading at its start.
                Ui.Click(form, null, "Word", "Styles and headings", "Heading 2");
                Assert.Contains(Meta(form).headings, h => h.start == second && h.level == 2);
                Assert.StartsWith("Style ", Spoken(form));
                Ui.Click(form, null, "Word", "Styles and headings", "Read style at cursor");
                Assert.Contains("heading level 2", Spoken(form));
                // Ctrl+7 takes away that heading.
                Key(form, Keys.Control | Keys.D7);
                Assert.DoesNotContain(Meta(form).headings, h => h.start == second);
                editor.Select(second, 5);
                editor.SelectionFont = new Font("Courier New", 20f);
                // After Courier New at 20, resetting to the paragraph style brings the size back
                // to word.defaultSize.
                Ui.Click(form, null, "Word", "Font and size", "Reset to the paragraph style");
                editor.Select(second, 5);
                Assert.Equal(Meta(form).word.defaultSize, editor.SelectionFont.Size);
                editor.Select(second, 0);
                Ui.Click(form, dialog =>
                {
                    ListBox list = dialog.Controls.OfType<ListBox>().Single();
                    // The row is found by its text, the first one holding "heading level 3", not
                    // by a fixed index.
                    list.SelectedIndex = list.Items.Cast<object>().Select(i => i.ToString()).ToList().FindIndex(i => i.Contains("heading level 3"));
                    ((Button)dialog.AcceptButton).PerformClick();
                }, "Word", "Styles and headings", "Apply style");
                Assert.Contains(Meta(form).headings, h => h.start == second && h.level == 3);

                string report = null;
                Ui.Click(form, dialog => { report = string.Join(" ", dialog.Controls.Cast<Control>().Select(c => c.Text)); ((Button)dialog.AcceptButton).PerformClick(); }, "Word", "Word document information");
                // The report counts 2 headings: "Uvod" and the paragraph just styled at level 3.
                Assert.Contains("Headings: 2", report);
                // Keep Word styles is on for the opened .docx; one click turns it off and
                // announces it.
                Assert.True(Ui.Menu(form, "Word", "Keep Word styles when saving").Checked);
                Ui.Click(form, null, "Word", "Keep Word styles when saving");
                Assert.False(Meta(form).word.keepStyles);
                Assert.Equal("Writepad's styles are written when saving.", Spoken(form));
                // Switching to Pandoc Markdown writing hides the Word menu.
                Ui.Click(form, null, "Writing", "Writing (Pandoc Markdown)");
                Assert.False(Ui.Field<ToolStripMenuItem>(form, "wordMenu").Visible);
            });
        }
    }
}
