/*
 * The counting, writing-aid and window jobs of the main window, each reached as a user reaches it:
 * the Counts menu (counts dialog and the status-bar count link, show line, text page units, the
 * writing goal with its progress bar and blocking alert), the writing journal, the formatted text
 * window, the interface language, the Help pages, the editor context menu, the accessibility
 * window (also Left Alt+F1) and the typing sounds.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using WriterApp;
using static Writer.Tests.Ui;
using Xunit;

namespace Writer.Tests
{
    public class WindowTests
    {


        /// <summary>
        /// Expects exactly one ListBox anywhere in the dialog; Single throws when there are none or
        /// several, which fails the test.
        /// </summary>
        static string[] Rows(Form dialog) { return All<ListBox>(dialog).Single().Items.Cast<object>().Select(o => o.ToString()).ToArray(); }

        static T[] All<T>(Control root) where T : Control
        {
            // Depth-first and recursive, each parent before its children, so controls inside
            // nested panels are found; root itself is never included.
            return root.Controls.Cast<Control>().SelectMany(c => (c is T ? new[] { (T)c } : new T[0]).Concat(All<T>(c))).ToArray();
        }

        /// <summary>
        /// Invokes the form's ProcessCmdKey with an empty message, so shortcuts are tested at the
        /// command-key level and not through the focused control; DoEvents then runs whatever the
        /// key queued.
        /// </summary>
        static void Key(Form form, Keys keys) { Ui.Call(form, "ProcessCmdKey", new Message(), keys); Application.DoEvents(); }

        /// <summary>Sends window messages (message, wParam, lParam, ...) to a control as the system delivers them.</summary>
        static void Send(Control control, params int[] messages)
        {
            // WndProc is protected, so reflection lets the test feed messages straight to the
            // control, bypassing the message queue; Invoke dispatches virtually, so derived
            // overrides still run.
            MethodInfo handle = typeof(Control).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic);
            // Messages come in triples of message, wParam and lParam; a length that is not a
            // multiple of three throws on the last index.
            for (int i = 0; i < messages.Length; i += 3)
                handle.Invoke(control, new object[] { Message.Create(control.Handle, messages[i], (IntPtr)messages[i + 1], (IntPtr)messages[i + 2]) });
            Application.DoEvents();
        }

        static WriterForm Open(string text)
        {
            WriterForm form = Ui.Window();
            // DoEvents lets the text-change handlers run before the caller reads counts or the
            // caret.
            Editor(form).Text = text;
            Application.DoEvents();
            return form;
        }

        [Fact]
        public void CountsListWordsCharactersPagesAndTextPageUnitsInEitherCalculation()
        {
            Ui.Run(folder =>
            {
                // 90 words of ten characters with spaces: 900 characters, half a 1800-character unit.
                WriterForm form = Open(string.Concat(Enumerable.Repeat("Writepad! ", 90)));
                string[] rows = null;
                // Opens the counts dialog from the menu and reads its single list.
                Ui.Click(form, dialog => { rows = Rows(dialog); dialog.Close(); }, "Counts", "Word, character, and page counts");
                // 90 × "Writepad! " is 90 words, 90 × 9 = 810 non-space characters and 900
                // characters in all; 900 / 1800 = 0.50 units.
                Assert.Equal(new[] { "Words: 90", "Characters excluding spaces: 810", "Characters including spaces: 900", "Pages: 1",
                    "Text page units: 0.50. Calculation: 1800 characters including spaces per text page unit." }, rows);

                // Switching to 1500 per unit gives 900 / 1500 = 0.60.
                Ui.Click(form, null, "Counts", "Text page unit calculation", "1500");
                Assert.True(Ui.Menu(form, "Counts", "Text page unit calculation", "1500").Checked);
                Assert.False(Ui.Menu(form, "Counts", "Text page unit calculation", "1800").Checked);
                Assert.True(Ui.Field<bool>(form, "modified"), "The calculation, kept with the document, did not mark it changed.");
                rows = null;
                // The handler is registered before the status-bar click, because the click opens
                // the dialog without the menu helper.
                Ui.OnDialog(dialog => { rows = Rows(dialog); dialog.Close(); });
                Ui.Field<ToolStripStatusLabel>(form, "countLabel").PerformClick();
                Assert.True(Ui.Until(() => rows != null), "The count link opened no dialog.");
                // Row index 4 is the fifth row, the text page unit line.
                Assert.Equal("Text page units: 0.60. Calculation: 1500 characters including spaces per text page unit.", rows[4]);
                // The status label's accessible name uses the same numbers, with characters shown
                // as excluding/including spaces.
                Assert.StartsWith("Words: 90  Characters: 810/900  Text units: 0.60", Ui.Field<ToolStripStatusLabel>(form, "countLabel").AccessibleName);
            });
        }

        [Fact]
        public void ShowLineSpeaksTheCaretLineWithItsBrailleLine()
        {
            Ui.Run(folder =>
            {
                WriterForm form = Open("first\nsecond\nthird");
                Editor(form).Select(8, 0);
                Key(form, Keys.F3);
                // The caret reading is three tab-separated parts: a braille tag, the spoken line
                // report and the braille text.
                Assert.Equal("braille\tCurrent line: 2. Total lines: 3.\tln 2 of 3", Editor(form).CaretReading);
            });
        }

        [Fact]
        public void WritingGoalFillsTheProgressBarAndBlocksTypingUntilTheAlertIsAnswered()
        {
            Ui.Run(folder =>
            {
                WriterForm form = Open("one two three");
                string refused = null;
                Ui.Click(form, dialog =>
                {
                    // The goal dialog is expected to hold exactly one text box for the target.
                    TextBox target = All<TextBox>(dialog).Single();
                    // Registered before pressing OK so the refusal dialog is captured and answered
                    // inside this callback.
                    Ui.OnDialog(alert => { refused = alert.AccessibleDescription; ((Button)alert.AcceptButton).PerformClick(); });
                    target.Text = "0";
                    ((Button)dialog.AcceptButton).PerformClick();
                    Assert.True(Ui.Until(() => refused != null), "A zero goal was not refused.");
                    // A valid goal of 5; its OK press is expected to close the goal dialog.
                    target.Text = "5";
                    ((Button)dialog.AcceptButton).PerformClick();
                }, "Counts", "Writing goal and progress bar");
                Assert.Equal("Enter a whole number greater than zero.", refused);
                ToolStripProgressBar progress = Ui.Field<ToolStripProgressBar>(form, "progress");
                Assert.True(progress.Visible);
                // 3 words of a goal of 5 is 60 %.
                Assert.Equal(60, progress.Value);
                Assert.Equal("Goal for words: 3 / 5 (60 %)", progress.AccessibleName);

                string alert = null;
                bool blocked = false;
                // ReadOnly is read while the alert is still open, then Enter dismisses the alert
                // through its own key handling.
                Ui.OnDialog(dialog =>
                {
                    alert = dialog.GetType().Name + ": " + dialog.Text;
                    blocked = Editor(form).ReadOnly;
                    Key(dialog, Keys.Enter);
                });
                // The caret moves to the end before inserting, so the two added words bring the
                // count from 3 to 5 and reach the goal.
                Editor(form).Select(Editor(form).TextLength, 0);
                Editor(form).SelectedText = " four five";
                Assert.True(Ui.Until(() => alert != null), "Reaching the goal raised no alert.");
                Assert.Equal("GoalAlertForm: Writing goal reached", alert);
                Assert.True(blocked, "Typing was not blocked while the alert was shown.");
                Assert.True(Ui.Until(() => !Editor(form).ReadOnly), "Typing stayed blocked after OK.");
                // 5 of 5 words is 100 %.
                Assert.Equal(100, progress.Value);
            });
        }

        [Fact]
        public void JournalEntriesAreSavedWithTheDocumentAndAnUnsavedDocumentMustBeSavedFirst()
        {
            Ui.Run(folder =>
            {
                // An untitled document asks for a file first; closing that dialog cancels the journal.
                bool asked = false;
                // A fresh untitled window: the first dialog must be a file prompt and not the
                // journal, and closing it cancels the command.
                Ui.Click(Ui.Window(), dialog => { asked = !(dialog is WritingJournalForm); dialog.Close(); }, "Writing", "Writing journal");
                Assert.True(asked, "The journal opened for a document that was never saved.");
                // The cancelled command must leave no journal window open.
                Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => f is WritingJournalForm);

                string path = Path.Combine(folder, "story.txt");
                File.WriteAllText(path, "Once upon a time.");
                // Opening from a saved file lets the journal run without asking for a file.
                WriterForm form = Ui.Window(path);
                string[] listed = null;
                Ui.Click(form, dialog =>
                {
                    Button[] commands = All<Button>(dialog);
                    // Buttons are collected once; New entry opens the entry editor, and Escape
                    // after typing returns to the commands.
                    commands.First(b => b.Text == "&New entry").PerformClick();
                    All<TextBox>(dialog).Single().Text = "Wrote the opening.";
                    Key(dialog, Keys.Escape);
                    commands.First(b => b.Text == "&Browse journal").PerformClick();
                    listed = Rows(dialog);
                    Key(dialog, Keys.Escape);
                }, "Writing", "Writing journal");
                Assert.Single(listed);
                // Only the text after the dash separator is checked; the rest of the row is not
                // asserted.
                Assert.EndsWith(" — Wrote the opening.", listed[0]);
                Assert.Equal("The writing journal was saved for this document name.", Spoken(form));
                // Saving the journal must not mark the document itself as changed.
                Assert.False(Ui.Field<bool>(form, "modified"));
                // The entry is stored in documents.json under the run's settings folder.
                Assert.Contains("Wrote the opening.", File.ReadAllText(Path.Combine(folder, "settings", "documents.json")));
            });
        }

        [Fact]
        public void FormattedTextWindowListsMarkedTextInOrderAndEnterGoesToIt()
        {
            Ui.Run(folder =>
            {
                WriterForm form = Open("A plain start, then bold words and a remark.");
                AccessibleRichTextBox editor = Editor(form);
                // "A plain start, then " spans indices 0–19, so (20, 10) selects "bold words".
                editor.Select(20, 10);
                Ui.Click(form, null, "Edit", "Bold line or selected text");
                // Index 37 with length 6 selects "remark", which gets the comment.
                editor.Select(37, 6);
                Ui.Click(form, dialog => { All<TextBox>(dialog).Single().Text = "Say more."; ((Button)dialog.AcceptButton).PerformClick(); }, "Text tools", "Comments", "New comment");

                string[] lines = null;
                bool fills = false;
                // Caret at 0 so that going to an entry visibly moves it to 20.
                editor.Select(0, 0);
                Ui.Click(form, dialog =>
                {
                    TextBox entries = All<TextBox>(dialog).Single();
                    lines = entries.Lines;
                    // The list must take more than half the dialog's client height.
                    fills = entries.Height > dialog.ClientSize.Height / 2;
                    // The caret goes to the first entry, the bold text, before Enter.
                    entries.Select(entries.GetFirstCharIndexFromLine(0), 0);
                    Key(dialog, Keys.Enter);
                }, "File", "Accessibility", "Formatted text window");
                Assert.Equal(2, lines.Length);
                Assert.True(fills, "The list does not fill the window below its label.");
                // Entries are in document order: the bold text at 20 comes before the comment at
                // 37.
                Assert.StartsWith("msg b: bold words (bold, page 1", lines[0]);
                Assert.StartsWith("msg cmn: remark (comment: Say more.", lines[1]);
                // Enter on the bold entry moved the editor caret to the start of "bold words".
                Assert.Equal(20, editor.SelectionStart);
            });
        }

        [Fact]
        public void LanguageMenuRebuildsTheMenusInThatLanguageAndIsRemembered()
        {
            Ui.Run(folder =>
            {
                WriterForm form = Ui.Window();
                // Menu items are found by their text, accelerator ampersand included.
                var help = Ui.Field<MenuStrip>(form, "menu").Items.OfType<ToolStripMenuItem>().Single(i => i.Text == "&Help");
                Ui.ClickItem(help);
                var language = help.DropDownItems.OfType<ToolStripMenuItem>().Single(i => i.Text == "&Language");
                Ui.ClickItem(language);
                // Clicking a submenu parent must keep both Help and Language open.
                Assert.True(help.DropDown.Visible && language.DropDown.Visible, "A click on Language closed the menus.");
                Ui.ClickItem(language.DropDownItems.OfType<ToolStripMenuItem>().Single(i => i.Text == "&Srpski"));
                // Joins the visible top-level captions without ampersands, so the whole bar
                // compares as one string.
                Func<WriterForm, string> bar = window => string.Join(" ", Ui.Field<MenuStrip>(window, "menu").Items.Cast<ToolStripItem>().Where(i => i.Available).Select(i => i.Text.Replace("&", "")));
                // The rebuild may finish after the click returns, so this polls for the new first
                // caption.
                Assert.True(Ui.Until(() => bar(form).StartsWith("Datoteka")), "The menus were not rebuilt.");
                Assert.Equal("Datoteka Uređivanje Pisanje Brojači Pregled Alati teksta Pomoć", bar(form));
                // The editor's context menu is rebuilt too.
                Assert.Contains(Ui.Field<ContextMenuStrip>(form, "editorContext").Items.Cast<ToolStripItem>(), i => i.Text == "Iseci");
                Assert.True(Ui.Menu(form, "Pomoć", "Jezik", "Srpski").Checked);
                Assert.Equal("Jezik aplikacije promenjen je na srpski.", Spoken(form));
                Assert.Equal("sr", AppSettings.Load().language);
                // A newly opened window starts in Serbian, which shows the choice was remembered.
                Assert.StartsWith("Datoteka", bar(Ui.Window(null, null)));

                // Switching back to English ends the test with the default language saved.
                Ui.Click(form, null, "Pomoć", "Jezik", "English");
                Assert.True(Ui.Until(() => bar(form).StartsWith("File")), "English was not restored.");
                Assert.Equal("en", AppSettings.Load().language);
            });
        }

        [Fact]
        public void HelpKeyboardShortcutsAndWhatsNewOpenInTheHelpWindow()
        {
            Ui.Run(folder =>
            {
                WriterForm form = Ui.Window();
                // Mono's WebBrowser has no engine, so the page stays in the window unshown; what the
                // window holds and is titled is what is checked.
                Func<Action, string> open = command =>
                {
                    string seen = null;
                    Ui.OnDialog(dialog =>
                    {
                        // Records the window type, its title and its helpHtml field on separate
                        // lines, then closes the window with Escape.
                        seen = dialog.GetType().Name + " " + dialog.Text + "\n" + Ui.Field<string>(dialog, "helpHtml");
                        Key(dialog, Keys.Escape);
                    });
                    command();
                    Assert.True(Ui.Until(() => seen != null), "No help window opened.");
                    return seen;
                };
                // F1 goes through the main form's command-key handling.
                string help = open(() => Key(form, Keys.F1));
                Assert.StartsWith("HelpForm Writepad Help\n<!doctype html>", help);
                string keys = open(() => Ui.Menu(form, "Help", "Keyboard shortcuts").PerformClick());
                Assert.StartsWith("HelpForm Keyboard shortcuts\n", keys);
                Assert.Contains("<kbd>F2</kbd> – Word, character, and page counts...</li>", keys);
                Assert.Contains("<kbd>Shift+F12</kbd> – Writing journal...</li>", keys);
                string news = open(() => Ui.Menu(form, "Help", "What's new").PerformClick());
                Assert.StartsWith("HelpForm What's new\n", news);
                Assert.Contains("What's new in Writepad 3.4.1", news);
                // Each window was closed with Escape, so none may stay open.
                Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => f is HelpForm);
            });
        }

        [Fact]
        public void ContextMenuMirrorsTheMainMenuAndOffersCommentCommandsAtAComment()
        {
            Ui.Run(folder =>
            {
                WriterForm form = Open("Keep this word here. Another sentence.");
                AccessibleRichTextBox editor = Editor(form);
                // "Keep this " spans indices 0–9, so (10, 4) selects "word" for the comment.
                editor.Select(10, 4);
                Ui.Click(form, dialog => { All<TextBox>(dialog).Single().Text = "Check it."; ((Button)dialog.AcceptButton).PerformClick(); }, "Text tools", "Comments", "New comment");
                ContextMenuStrip context = editor.ContextMenuStrip;
                editor.Select(0, 0);
                // Captions are matched with ampersands removed.
                Func<string, ToolStripItem> item = caption => context.Items.Cast<ToolStripItem>().First(i => i.Text.Replace("&", "") == caption);
                // A right-click at a character puts the caret there and opens the menu.
                Action<int> rightClick = at =>
                {
                    // Closed first so the Visible check reflects only this click.
                    context.Close();
                    System.Drawing.Point point = editor.GetPositionFromCharIndex(at);
                    // lParam holds y in the high 16 bits and x in the low; the small offsets put
                    // the point inside the character's box. For a point (10, 20): (24 << 16) | 12.
                    int position = ((point.Y + 4) << 16) | (point.X + 2);
                    // 0x0204 and 0x0205 are the right-button down and up messages; wParam 2 flags
                    // the right button as held on the down message.
                    Send(editor, 0x0204, 2, position, 0x0205, 0, position);
                };

                // Index 36 lies in "sentence", outside the comment on 10–13.
                rightClick(36);
                Assert.True(context.Visible, "A right-click did not open the context menu.");
                Assert.False(item("Review comment").Available, "Comment commands were offered away from a comment.");
                // Index 11 lies inside "word", so the right-click places the caret on the comment.
                rightClick(11);
                Assert.Equal(11, editor.SelectionStart);
                Assert.True(item("Review comment").Available && item("Reply to comment...").Available && item("Delete comment").Available);

                // The mirrored main menu follows the live menu's check marks and runs its commands.
                Assert.True(Ui.Field<ToolStripMenuItem>(form, "wordWrapItem").Checked);
                rightClick(1);
                // The Review submenu's first mirrored item is word wrap, which must copy the main
                // menu item's check mark.
                Assert.True(((ToolStripMenuItem)((ToolStripMenuItem)item("Review")).DropDownItems[0]).Checked, "The mirrored Word wrap lost its check mark.");
                string[] rows = null;
                Ui.OnDialog(dialog => { rows = Rows(dialog); dialog.Close(); });
                ((ToolStripMenuItem)item("Counts")).DropDownItems[0].PerformClick();
                context.Close();
                Assert.True(Ui.Until(() => rows != null), "The mirrored Counts command opened nothing.");
                // "Keep this word here. Another sentence." is 6 words.
                Assert.Equal("Words: 6", rows[0]);
            });
        }

        [Fact]
        public void AccessibilityWindowSavesEachChangeAtOnceAndKeepsOneTypingSound()
        {
            Ui.Run(folder =>
            {
                WriterForm form = Ui.Window();
                AppSettings saved = null;
                Ui.Click(form, dialog =>
                {
                    CheckedListBox options = All<CheckedListBox>(dialog).Single();
                    // Finds an option by its displayed text; -1 when absent.
                    Func<string, int> index = name => options.Items.Cast<object>().Select(o => o.ToString()).ToList().IndexOf(name);
                    // Selects an option, then Enter toggles it.
                    Action<string> press = name => { options.SelectedIndex = index(name); Key(dialog, Keys.Enter); };
                    press("Announce headings");
                    press("Enable typewriter sound");
                    // Turning on the braille writer sound must switch off the typewriter sound.
                    press("Enable braille writer sound");
                    // Loaded while the dialog is still open, to prove each change was saved at
                    // once and not on close.
                    saved = AppSettings.Load();
                    Assert.False(options.GetItemChecked(index("Enable typewriter sound")), "Both typing sounds stayed on.");
                    Key(dialog, Keys.Escape);
                }, "File", "Accessibility", "Accessibility window");
                Assert.True(saved.announceHeadings && saved.brailleSoundEnabled && !saved.typewriterSoundEnabled, "The changes were not saved at once.");
                Assert.True(Ui.Menu(form, "File", "Accessibility", "Announce headings").Checked);
                Assert.True(Ui.Menu(form, "File", "Accessibility", "Enable braille writer sound").Checked);

                bool opened = false;
                Ui.OnDialog(dialog => { opened = dialog is AccessibilityOptionsForm; dialog.Close(); });
                // Alt+F1 goes through ProcessCmdKey like other shortcuts.
                Key(form, Keys.Alt | Keys.F1);
                Assert.True(opened, "Left Alt+F1 did not open the accessibility window.");
            });
        }

        [Fact]
        public void TypingSoundsAllowOneAtATimeAndANewLineRingsTheBell()
        {
            Ui.Run(folder =>
            {
                WriterForm form = Open("line");
                Ui.Click(form, null, "File", "Accessibility", "Enable typewriter sound");
                // Enabling the second sound turns the first off in the menus and in the saved
                // settings.
                Ui.Click(form, null, "File", "Accessibility", "Enable braille writer sound");
                Assert.False(Ui.Menu(form, "File", "Accessibility", "Enable typewriter sound").Checked);
                Assert.True(Ui.Menu(form, "File", "Accessibility", "Enable braille writer sound").Checked);
                AppSettings saved = AppSettings.Load();
                Assert.True(saved.brailleSoundEnabled && !saved.typewriterSoundEnabled);

                Ui.Click(form, null, "File", "Accessibility", "Announce new line");
                Assert.True(AppSettings.Load().announceNewLine);
                TypingSoundPlayer sounds = Ui.Field<TypingSoundPlayer>(form, "typingSoundPlayer");
                Assert.True(sounds.Ready, "The typing sounds were not loaded.");
                AccessibleRichTextBox editor = Editor(form);
                // The caret goes to the end of "line", so Enter appends a new line.
                editor.Select(4, 0);
                // The bell counter's value before typing is the baseline.
                int bells = sounds.LineBellSequence;
                // Key down, the carriage-return character, then key up: the order the system
                // delivers a typed Enter in; 0x100, 0x102 and 0x101 are the key-down, character
                // and key-up messages.
                Send(editor, 0x100, (int)Keys.Enter, 0, 0x102, '\r', 0, 0x101, (int)Keys.Enter, 0);
                // The rich text box stores the typed line break as "\n".
                Assert.Equal("line\n", editor.Text);
                // One new line rings the bell once.
                Assert.Equal(bells + 1, sounds.LineBellSequence);
                editor.Select(0, 0);
                // Moving the caret alone must not ring it again.
                Assert.Equal(bells + 1, sounds.LineBellSequence);
            });
        }
    }
}
