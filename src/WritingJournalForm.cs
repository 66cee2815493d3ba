/*
 * Runs a journal window over the caller's list of entries. The constructor builds three overlaid
 * panels (home, editor, browse), and the Show methods switch which one is visible and keep the
 * editingOpen flag in step. Text is committed only through SaveOpenEntry, and every route away
 * from the editor calls it first: button clicks, Escape, Ctrl+F4, Shift+F12 and form closing.
 * Adds, edits and deletions change the shared list directly and set Changed. The browse list is
 * rebuilt newest first from that list, and JournalListItem supplies each row's text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace WriterApp
{
    /// <summary>
    /// Plain-text, dated journal that is stored with the project. Its UI has
    /// three explicit modes: a one-command menu, a write-only composer, and a
    /// date-sorted list that opens the selected entry for reading and editing.
    /// </summary>
    internal sealed class WritingJournalForm : AccessibleForm
    {
        /// <summary>
        /// Wraps an entry so the ListBox, which displays ToString, shows a date and the start of
        /// the text. Selection, editing and deletion all use the wrapped entry reference, not the
        /// row text.
        /// </summary>
        private sealed class JournalListItem
        {
            internal JournalEntry Entry;

            public override string ToString()
            {
                DateTime date;
                // SaveOpenEntry stores createdAt in round-trip "o" form. If the value does not
                // parse, the raw string is shown instead.
                string when = DateTime.TryParse(Entry.createdAt, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind, out date)
                    ? date.ToString("f", L.Culture) : Entry.createdAt;
                // Carriage returns are removed so that splitting on newline finds the first line
                // for both \r\n and \n text. Null text gives an empty preview.
                string text = (Entry.text ?? "").Replace("\r", "");
                string first = text.Split('\n').FirstOrDefault() ?? "";
                // Long first lines are cut to 67 characters plus three dots, so an 80-character
                // line shows its first 67 characters followed by "...". No preview ever exceeds 70
                // characters.
                if (first.Length > 70) first = first.Substring(0, 67) + "...";
                // When the first line is empty, only the date is shown, without the dash
                // separator.
                return when + (first.Length == 0 ? "" : " — " + first);
            }
        }

        /// <summary>
        /// This is the caller's list itself, so every add, edit and removal here changes it in
        /// place.
        /// </summary>
        private readonly List<JournalEntry> entries;
        private readonly Button newEntry;
        private readonly Button browseEntries;
        private readonly Button close;
        private readonly TextBox editor;
        private readonly ListBox list;
        private readonly Panel editorPanel;
        private readonly Panel browsePanel;
        private readonly Panel homePanel;
        private readonly Label status;
        /// <summary>
        /// Null while composing a new entry; otherwise it is the existing entry being edited in
        /// place.
        /// </summary>
        private JournalEntry editingEntry;
        /// <summary>
        /// True only while the editor view is open. SaveOpenEntry does nothing unless it is set, so
        /// repeated save calls on exit paths are harmless.
        /// </summary>
        private bool editingOpen;

        /// <summary>
        /// Set to true whenever an entry is added, edited or deleted. Nothing in this form ever
        /// resets it.
        /// </summary>
        internal bool Changed { get; private set; }

        internal WritingJournalForm(List<JournalEntry> journalEntries)
        {
            if (journalEntries == null) throw new ArgumentNullException("journalEntries");
            entries = journalEntries;
            Text = AccessibleName = L.T("Dnevnik pisanja", "Dnevnik pisanja", "Writing journal");
            AccessibleDescription = L.T(
                "Dnevnik sprema bilješke u projekt. Novi unos otvara polje za pisanje, a Pregled dnevnika otvara popis.",
                "Dnevnik čuva beleške u projektu. Novi unos otvara polje za pisanje, a Pregled dnevnika otvara spisak.",
                "The journal stores notes in the project. New entry opens the editor, and Browse journal opens the list.");
            Width = 760; Height = 560; MinimumSize = new Size(560, 400);
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false; KeyPreview = true;
            Font = SystemFonts.MessageBoxFont;

            var commands = new FlowLayoutPanel {
                Dock = DockStyle.Top, Height = 52,
                Padding = new Padding(8, 8, 0, 0), WrapContents = false, TabStop = false
            };
            newEntry = Command(L.T("&Novi Unos", "&Novi unos", "&New entry"));
            browseEntries = Command(L.T("&Pregled dnevnika", "&Pregled dnevnika", "&Browse journal"));
            close = Command(L.T("&Zatvori", "&Zatvori", "&Close"));
            commands.Controls.AddRange(new Control[] { newEntry, browseEntries, close });

            homePanel = new Panel { Dock = DockStyle.Fill, TabStop = false };
            var home = new Label {
                Dock = DockStyle.Top, Height = 70, Padding = new Padding(14),
                Text = L.T("Odaberite Novi Unos za pisanje bilješke ili Pregled dnevnika za čitanje i uređivanje spremljenih unosa.",
                    "Izaberite Novi unos za pisanje beleške ili Pregled dnevnika za čitanje i uređivanje sačuvanih unosa.",
                    "Choose New entry to write a note or Browse journal to read and edit saved entries."),
                AccessibleName = L.T("Odaberite naredbu dnevnika", "Izaberite komandu dnevnika", "Choose a journal command")
            };
            homePanel.Controls.Add(home);

            editorPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12), Visible = false, TabStop = false };
            editor = new TextBox {
                Dock = DockStyle.Fill, Multiline = true, AcceptsReturn = true, AcceptsTab = true,
                ScrollBars = ScrollBars.Both, WordWrap = true,
                AccessibleName = L.T("Unos u dnevnik pisanja", "Unos u dnevnik pisanja", "Writing journal entry"),
                AccessibleDescription = L.T("Escape sprema unos i vraća se na prethodni prikaz.",
                    "Escape čuva unos i vraća se na prethodni prikaz.", "Escape saves the entry and returns to the previous view.")
            };
            editorPanel.Controls.Add(editor);
            browsePanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12), Visible = false, TabStop = false };
            list = new ListBox {
                Dock = DockStyle.Fill,
                AccessibleName = L.T("Unosi dnevnika po datumu", "Unosi dnevnika po datumu", "Journal entries by date"),
                AccessibleDescription = L.T("Enter otvara odabrani unos za uređivanje. Delete briše odabrani unos.",
                    "Enter otvara izabrani unos za uređivanje. Delete briše izabrani unos.",
                    "Enter opens the selected entry for editing. Delete removes it.")
            };
            browsePanel.Controls.Add(list);
            status = new Label {
                Dock = DockStyle.Bottom, Height = 30, Padding = new Padding(10, 6, 0, 0),
                AutoEllipsis = true, AccessibleName = L.T("Stanje dnevnika", "Stanje dnevnika", "Journal status")
            };

            // Docking is laid out from the last-added control first. Adding commands and status
            // last lets them claim the top and bottom strips before the Fill panels take the rest.
            Controls.Add(homePanel);
            Controls.Add(editorPanel);
            Controls.Add(browsePanel);
            Controls.Add(status);
            Controls.Add(commands);

            // Each handler that leaves the editor saves first. SaveOpenEntry(false) returns at
            // once when no editor is open.
            newEntry.Click += delegate { BeginNewEntry(); };
            browseEntries.Click += delegate { SaveOpenEntry(false); ShowBrowse(); };
            close.Click += delegate { SaveOpenEntry(false); Close(); };
            list.DoubleClick += delegate { BeginSelectedEdit(); };
            // Catches closes from the title bar or the system menu, so typed text is still
            // committed.
            FormClosing += delegate { SaveOpenEntry(false); };
            // The first view is chosen on Shown, once the form is visible, so the focus call in
            // ShowHome lands on New entry.
            Shown += delegate { ShowHome(); };
            UpdateStatus();
        }

        /// <summary>
        /// Builds a command button. The access-key ampersand is removed from the accessible name so
        /// only the plain label is announced.
        /// </summary>
        private static Button Command(string text)
        {
            return new Button {
                Text = text, AutoSize = true, MinimumSize = new Size(145, 32),
                AccessibleName = text.Replace("&", "")
            };
        }

        /// <summary>
        /// Commits any entry that is already open before clearing the editor, so switching to a new
        /// entry never discards text. A null editingEntry marks the composer as new.
        /// </summary>
        private void BeginNewEntry()
        {
            SaveOpenEntry(false);
            editingEntry = null;
            editor.Clear();
            ShowEditor();
        }

        /// <summary>
        /// Does nothing when no row is selected. Otherwise it loads the entry's text and puts the
        /// caret at its end.
        /// </summary>
        private void BeginSelectedEdit()
        {
            var item = list.SelectedItem as JournalListItem;
            if (item == null) return;
            editingEntry = item.Entry;
            editor.Text = editingEntry.text ?? "";
            editor.Select(editor.TextLength, 0);
            ShowEditor();
        }

        /// <summary>
        /// Commits the editor text and leaves editing state, returning true only when something was
        /// stored. Trailing whitespace is trimmed first, so a new entry of only spaces or newlines
        /// counts as empty and is not added. An existing entry edited down to nothing keeps an
        /// empty text instead.
        /// </summary>
        private bool SaveOpenEntry(bool announce)
        {
            if (!editingOpen) return false;
            string text = editor.Text.TrimEnd();
            if (editingEntry == null)
            {
                if (text.Length == 0) { editor.Clear(); return false; }
                // The local time is written in round-trip "o" format with invariant culture, which
                // SortDate and the row display parse back.
                entries.Add(new JournalEntry {
                    createdAt = DateTime.Now.ToString("o", System.Globalization.CultureInfo.InvariantCulture),
                    text = text
                });
            }
            else
                editingEntry.text = text;
            // Changed is set even when an edited entry's text is identical. RefreshList runs after
            // the list changes so the rows reflect the new text.
            editor.Clear(); editingEntry = null; editingOpen = false; Changed = true;
            RefreshList(); UpdateStatus();
            if (announce) Announce(L.T("Unos je spremljen.", "Unos je sačuvan.", "Entry saved."));
            return true;
        }

        private void DeleteSelected()
        {
            var item = list.SelectedItem as JournalListItem;
            if (item == null) return;
            // Removes by reference from the shared list, then rebuilds the rows. RefreshList
            // selects the top row because the old selection is gone.
            entries.Remove(item.Entry); Changed = true; RefreshList(); UpdateStatus();
            Announce(L.T("unos je izbrisan.", "unos je izbrisan.", "Entry deleted."));
            // Focus moves to the Browse button when the last entry is deleted, so focus is not
            // left on an empty list.
            if (list.Items.Count > 0) list.Focus(); else browseEntries.Focus();
        }

        /// <summary>
        /// Like ShowEditor and ShowBrowse, this hides the other two panels and brings its own to
        /// the front. It also sets editingOpen to match the view.
        /// </summary>
        private void ShowHome()
        {
            editingOpen = false;
            browsePanel.Visible = false; editorPanel.Visible = false;
            homePanel.Visible = true; homePanel.BringToFront();
            UpdateStatus(); newEntry.Focus();
        }

        /// <summary>
        /// The status line tells whether Escape will add a new entry or save changes to an existing
        /// one.
        /// </summary>
        private void ShowEditor()
        {
            editingOpen = true;
            homePanel.Visible = false; browsePanel.Visible = false;
            editorPanel.Visible = true; editorPanel.BringToFront();
            status.Text = editingEntry == null
                ? L.T("Novi unos. Escape sprema unos.", "Novi unos. Escape čuva unos.", "New entry. Escape saves the entry.")
                : L.T("Uređivanje unosa. Escape sprema promjene.", "Uređivanje unosa. Escape čuva promene.", "Editing entry. Escape saves changes.");
            editor.Focus();
        }

        /// <summary>
        /// Selects the first row when nothing is selected, so Enter and Delete have a target as
        /// soon as the list appears.
        /// </summary>
        private void ShowBrowse()
        {
            editingOpen = false;
            homePanel.Visible = false; editorPanel.Visible = false;
            browsePanel.Visible = true; browsePanel.BringToFront();
            RefreshList(); UpdateStatus();
            if (list.Items.Count > 0)
            {
                if (list.SelectedIndex < 0) list.SelectedIndex = 0;
                list.Focus();
            }
            else browseEntries.Focus();
        }

        /// <summary>
        /// Rebuilds the rows newest first and keeps the previously selected entry selected, matched
        /// by reference. If that entry is gone or nothing was selected, the top row is selected.
        /// Null entries are skipped. BeginUpdate and EndUpdate batch the changes into one redraw.
        /// </summary>
        private void RefreshList()
        {
            var selected = list.SelectedItem as JournalListItem;
            JournalEntry selectedEntry = selected == null ? null : selected.Entry;
            list.BeginUpdate(); list.Items.Clear();
            foreach (var entry in entries.Where(x => x != null).OrderByDescending(x => SortDate(x.createdAt)))
                list.Items.Add(new JournalListItem { Entry = entry });
            list.EndUpdate();
            if (list.Items.Count > 0)
            {
                int index = 0;
                if (selectedEntry != null)
                    for (int i = 0; i < list.Items.Count; i++)
                        if (((JournalListItem)list.Items[i]).Entry == selectedEntry) { index = i; break; }
                list.SelectedIndex = index;
            }
        }

        /// <summary>
        /// Dates that fail to parse become DateTime.MinValue, so those entries sort to the bottom
        /// of the list.
        /// </summary>
        private static DateTime SortDate(string value)
        {
            DateTime date;
            return DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out date) ? date : DateTime.MinValue;
        }

        private void UpdateStatus()
        {
            // Only a count of exactly one uses the singular text; zero gives "0 journal entries."
            status.Text = entries.Count == 1
                ? L.T("1 unos u dnevniku.", "1 unos u dnevniku.", "1 journal entry.")
                : entries.Count + L.T(" unosa u dnevniku.", " unosa u dnevniku.", " journal entries.");
            status.AccessibleDescription = status.Text;
        }

        /// <summary>
        /// Puts the message in the status label and in the form's own accessible name, then raises
        /// NameChange so assistive technology reports it.
        /// </summary>
        private void Announce(string message)
        {
            status.Text = message; status.AccessibleName = message; AccessibleName = message;
            AccessibilityNotifyClients(AccessibleEvents.NameChange, -1);
        }

        /// <summary>
        /// Order matters here. Ctrl+F4 and Shift+F12 save and close from any view. Escape in the
        /// editor saves and goes back. Enter and Delete act only while the list view shows, so in
        /// the editor they still reach the text box. Escape in any other view closes the form.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == (Keys.Control | Keys.F4) || keyData == (Keys.Shift | Keys.F12)) { SaveOpenEntry(false); Close(); return true; }
            if (editingOpen && keyData == Keys.Escape)
            {
                // Whether an existing entry was open is read before saving, because SaveOpenEntry
                // resets editingEntry to null. Edits return to the list; new entries return to the
                // home view.
                bool replaced = editingEntry != null; SaveOpenEntry(true);
                if (replaced) ShowBrowse(); else ShowHome();
                return true;
            }
            if (browsePanel.Visible && keyData == Keys.Enter) { BeginSelectedEdit(); return true; }
            if (browsePanel.Visible && keyData == Keys.Delete) { DeleteSelected(); return true; }
            if (keyData == Keys.Escape) { Close(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Drives the same path a user would: it opens the composer, sets the text and sends
        /// Escape, so saving goes through ProcessCmdKey.
        /// </summary>
        internal void TestAddEntry(string text)
        {
            BeginNewEntry(); editor.Text = text; Message msg = new Message();
            ProcessCmdKey(ref msg, Keys.Escape);
        }

        /// <summary>
        /// Checks that the button accessible names equal their labels without the ampersand, and
        /// that the editor and list have names.
        /// </summary>
        internal bool TestAccessibility()
        {
            return newEntry.AccessibleName == L.T("Novi Unos", "Novi unos", "New entry")
                && browseEntries.AccessibleName == L.T("Pregled dnevnika", "Pregled dnevnika", "Browse journal")
                && close.AccessibleName == L.T("Zatvori", "Zatvori", "Close") && !string.IsNullOrEmpty(editor.AccessibleName)
                && !string.IsNullOrEmpty(list.AccessibleName);
        }
    }
}
