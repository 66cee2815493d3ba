/*
 * Lists tracked changes and comments in modal dialogs where the user can go to, accept, reject,
 * reply to or delete them, and acts on the chosen item only after the dialog has closed. Moves the
 * caret between comments in start order and speaks each comment's position, its text and its
 * latest reply. Also reads the formatting at a position, finds headings by range, and turns
 * changes of bold, italic and underline into sentences or tone cue strings. The dialogs rebuild
 * their lists from the document after each change made through them, so indices and counts match
 * the current state.
 */
using System;
using System.Text;
using System.Linq;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;

namespace WriterApp {
    // =====================  The main writing window =====================
    internal sealed partial class WriterForm : AccessibleForm {
        /// <summary>
        /// Shows the tracked changes in a list with a detail pane. Accepting or rejecting happens
        /// inside the dialog, but going to a change is deferred until the dialog has closed.
        /// </summary>
        void ShowRevisionList() {
            string title = L.T("Popis promjena", "Spisak promena", "List of changes");
            // With no changes, an alert is shown instead of an empty dialog, and focus goes back
            // to the writing area.
            if (Revisions.Count == 0) {
                AccessibleDialog.Alert(this, title, L.T("Dokument nema promjena.",
                    "Dokument nema promena.", "The document has no changes."));
                FocusWritingArea();
                return;
            }
            // Set only by the go action; it stays null when the dialog is closed in any other way.
            RevisionInfo goTo = null;
            RefreshPageMap();
            using (Form f = DialogLayout.Form(title, 860, 560)) {
                Label instructions = DialogLayout.Label(L.T("Odaberite promjenu strelicama. Enter prelazi na promjenu, Delete je odbacuje, a razmaknica prihvaća.", "Izaberite promenu strelicama. Enter prelazi na promenu, Delete je odbacuje, a razmaknica prihvata.", "Choose a change with the arrow keys. Enter goes to the change, Delete rejects it and Space accepts it."), 18, 12, 820); instructions.Height = 40;
                ListBox list = new ListBox { Left = 18, Top = 56, Width = 400, Height = 390, AccessibleName = title, HorizontalScrollbar = true };
                TextBox detail = new TextBox { Left = 432, Top = 56, Width = 408, Height = 390, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, AccessibleName = L.T("Odabrana promjena", "Izabrana promena", "Selected change") };
                Label feedback = DialogLayout.Label("", 18, 452, 820);
                feedback.AccessibleName = L.T("Poruka", "Poruka", "Message");
                // Replaced on every fill, so the list's indices and this list always refer to the
                // same order; every handler checks the index against it before use.
                List<RevisionInfo> items = new List<RevisionInfo>();
                // Rebuilds the list from the current revisions and reselects a clamped index. For
                // example, with three changes and the last one resolved, fill(2) finds two left
                // and selects index 1; with none left, the detail pane says so.
                Action<int> fill = selected => {
                    items = OrderedRevisions();
                    list.BeginUpdate(); list.Items.Clear();
                    for (int i = 0; i < items.Count; i++)
                        list.Items.Add((i + 1) + L.T(" od ", " od ", " of ") + items.Count + ". " + DescribeRevisionPlace(items[i], false));
                    list.EndUpdate();
                    // Setting SelectedIndex fires SelectedIndexChanged, which fills the detail
                    // pane.
                    if (items.Count > 0) list.SelectedIndex = Math.Max(0, Math.Min(selected, items.Count - 1));
                    else detail.Text = L.T("Nema više promjena.", "Nema više promena.", "No changes remain.");
                };
                list.SelectedIndexChanged += (s, e) => {
                    if (list.SelectedIndex >= 0 && list.SelectedIndex < items.Count)
                        detail.Text = DescribeRevisionPlace(items[list.SelectedIndex], true);
                };
                // Resolves the selected change and does nothing when there is no selection or the
                // editor is read-only. The message goes to the feedback label, its accessible name
                // and the status announcer, so it is both spoken and readable later.
                Action<bool> resolve = accept => {
                    int i = list.SelectedIndex;
                    if (i < 0 || i >= items.Count || editor.ReadOnly) return;
                    ResolveRevision(items[i], accept);
                    string message = (accept
                        ? L.T("Promjena prihvaćena. ", "Promena prihvaćena. ", "Change accepted. ")
                        : L.T("Promjena odbačena. ", "Promena odbačena. ", "Change rejected. "))
                        + RemainingRevisions().Trim();
                    feedback.Text = message;
                    feedback.AccessibleName = message;
                    status.Announce(message);
                    // Refilling at the same index selects the entry that moved into the resolved
                    // one's place, which is the next change.
                    fill(i);
                    // The dialog closes when nothing is left to review; otherwise focus returns to
                    // the list for the next key press.
                    if (items.Count == 0) f.Close(); else list.Focus();
                };
                Button go = DialogLayout.Button(L.T("Idi na promjenu", "Idi na promenu", "Go to change"), 18, 495);
                go.Width = 140;
                Button accept = DialogLayout.Button(L.T("Prihvati", "Prihvati", "Accept"), 168, 495);
                Button reject = DialogLayout.Button(L.T("Odbaci", "Odbaci", "Reject"), 288, 495);
                Button acceptAll = DialogLayout.Button(L.T("Prihvati sve", "Prihvati sve", "Accept all"), 408, 495);
                Button rejectAll = DialogLayout.Button(L.T("Odbaci sve", "Odbaci sve", "Reject all"), 528, 495);
                Button close = DialogLayout.Button(L.T("Zatvori", "Zatvori", "Close"), 730, 495, DialogResult.Cancel);
                go.Click += (s, e) => { if (list.SelectedIndex >= 0 && list.SelectedIndex < items.Count) { goTo = items[list.SelectedIndex]; f.Close(); } };
                accept.Click += (s, e) => resolve(true);
                reject.Click += (s, e) => resolve(false);
                // Accept all and reject all ask for confirmation first, resolve everything, and
                // close at once because the list would be empty.
                acceptAll.Click += (s, e) => {
                    if (!editor.ReadOnly && AccessibleDialog.Ask(f, acceptAll.Text, L.T("Želite li prihvatiti sve promjene?", "Želite li da prihvatite sve promene?", "Do you want to accept all changes?"), MessageBoxButtons.YesNo) == DialogResult.Yes) { ResolveAll(true); f.Close(); }
                };
                rejectAll.Click += (s, e) => {
                    if (!editor.ReadOnly && AccessibleDialog.Ask(f, rejectAll.Text, L.T("Želite li odbaciti sve promjene?", "Želite li da odbacite sve promene?", "Do you want to reject all changes?"), MessageBoxButtons.YesNo) == DialogResult.Yes) { ResolveAll(false); f.Close(); }
                };
                list.KeyDown += (s, e) => {
                    // Enter goes to the selected change through the go button, Delete
                    // rejects and Space accepts. Each one is marked handled, so the list box does
                    // not also act on the key.
                    if (e.KeyCode == Keys.Enter) { go.PerformClick(); e.Handled = e.SuppressKeyPress = true; return; }
                    if (e.KeyCode == Keys.Delete) { resolve(false); e.Handled = e.SuppressKeyPress = true; return; }
                    if (e.KeyCode == Keys.Space) { resolve(true); e.Handled = e.SuppressKeyPress = true; }
                };
                f.Controls.AddRange(new Control[] { instructions, list, detail, feedback, go, accept, reject, acceptAll, rejectAll, close });
                f.CancelButton = close;
                // The list is filled only when the form is shown, so the first change is selected
                // and focused once the dialog is visible.
                f.Shown += (s, e) => { fill(0); list.Focus(); };
                f.ShowDialog(this);
            }
            // Go to the change only after its dialog has closed.
            if (goTo != null && Revisions.Contains(goTo)) GoToRevision(goTo);
            else FocusWritingArea();
        }

        /// <summary>
        /// Returns the shortest comment whose range holds the position, with the end counted as
        /// inside and a zero length treated as 1. A comment at start 10 with length 5 matches
        /// positions 10 to 15, so a caret just after the commented text still finds it.
        /// </summary>
        NoteInfo CommentOnText(int position) {
            return meta.comments.Where(n => position >= n.start && position <= n.start + Math.Max(1, n.length))
                .OrderBy(n => n.length).FirstOrDefault();
        }

        /// <summary>
        /// Like CommentOnText, but the end is excluded: with start 10 and length 5 only positions
        /// 10 to 14 match. Ties resolve to the shortest, innermost comment.
        /// </summary>
        NoteInfo CommentCovering(int position) {
            return meta.comments.Where(n => position >= n.start && position < n.start + Math.Max(1, n.length))
                .OrderBy(n => n.length).FirstOrDefault();
        }

        /// <summary>
        /// Clamps the comment's range to the current text so a stale range cannot throw. With a
        /// 20-character text and a comment at 25, start becomes 20 and length 0, giving an empty
        /// string. A zero-length comment still takes one character.
        /// </summary>
        string CommentedText(NoteInfo note) {
            int start = Math.Max(0, Math.Min(note.start, editor.TextLength));
            int length = Math.Max(0, Math.Min(Math.Max(1, note.length), editor.TextLength - start));
            return editor.Text.Substring(start, length).Trim();
        }

        /// <summary>
        /// True only for non-empty commented text with no whitespace after trimming; an empty range
        /// counts as not one word.
        /// </summary>
        bool CommentIsOneWord(NoteInfo note) {
            string text = CommentedText(note);
            return text.Length > 0 && !text.Any(Char.IsWhiteSpace);
        }

        string CommentKindAnnouncement(NoteInfo note) {
            if (!CommentIsOneWord(note))
                return L.T("Tekst ima komentar.", "Tekst ima komentar.", "Text has a comment.");
            return L.T("Riječ ima komentar.", "Reč ima komentar.", "Word has a comment.");
        }

        /// <summary>
        /// Adds a trimmed reply to the comment found at the caret. A cancelled prompt (null) or
        /// blank text changes nothing and only returns focus.
        /// </summary>
        void ReplyToCommentAtCaret() {
            if (editor.ReadOnly) return;
            NoteInfo note = FindNoteAt(editor.SelectionStart, true);
            if (note == null) {
                FocusWritingArea();
                AnnounceFromEditor(L.T("Na kursoru nema komentara.", "Na kursoru nema komentara.", "There is no comment at the cursor."));
                return;
            }
            string text = Prompt.Text(this, L.T("Odgovori na komentar", "Odgovori na komentar", "Reply to comment"),
                L.T("Komentar: ", "Komentar: ", "Comment: ") + ShortSpoken(note.text, 160) + Environment.NewLine +
                L.T("Tekst odgovora:", "Tekst odgovora:", "Reply text:"), "", true);
            if (text != null && text.Trim().Length > 0) {
                // Replies are created lazily, so a comment without replies may hold null here.
                if (note.replies == null) note.replies = new List<string>();
                note.replies.Add(text.Trim()); modified = true; UpdateTitle();
                // As in GoToComment, marking this comment as already announced keeps the focus
                // change from reading it again over the reply message.
                lastCommentAnnouncement = note.id;
                FocusWritingArea();
                AnnounceFromEditor(L.T("Odgovor je spremljen. Broj odgovora: ", "Odgovor je sačuvan. Broj odgovora: ", "Reply saved. Number of replies: ") + note.replies.Count + ".");
            } else {
                FocusWritingArea();
            }
        }

        void DeleteCommentAtCaret() {
            if (editor.ReadOnly) return;
            NoteInfo note = FindNoteAt(editor.SelectionStart, true);
            if (note == null) {
                FocusWritingArea();
                AnnounceFromEditor(L.T("Na kursoru nema komentara.", "Na kursoru nema komentara.", "There is no comment at the cursor."));
                return;
            }
            // The count is compared afterwards, and success is announced only when a comment was
            // really removed.
            int before = meta.comments.Count;
            DeleteAnnotationAtCaret(true);
            if (meta.comments.Count < before) AnnounceFromEditor(L.T("Komentar je izbrisan.", "Komentar je izbrisan.", "Comment deleted."));
        }

        /// <summary>
        /// Moves to the next or previous comment by start position. When the caret is on a comment,
        /// the search starts from that comment's start rather than the caret, so moving forward
        /// from inside it skips past it instead of landing on it again.
        /// </summary>
        void MoveComment(bool forward) {
            List<NoteInfo> ordered = meta.comments.OrderBy(n => n.start).ToList();
            int position = editor.SelectionStart;
            if (ordered.Count == 0) {
                FocusWritingArea();
                AnnounceFromEditor(L.T("Dokument nema komentara.", "Dokument nema komentara.", "The document has no comments."));
                return;
            }
            NoteInfo current = CommentOnText(position);
            NoteInfo target = forward
                ? ordered.FirstOrDefault(n => n.start > (current == null ? position : current.start))
                : ordered.LastOrDefault(n => n.start < (current == null ? position : current.start));
            if (target == null) {
                FocusWritingArea();
                AnnounceFromEditor(forward ? L.T("Nema sljedećeg komentara.", "Nema sledećeg komentara.", "No next comment.") : L.T("Nema prethodnog komentara.", "Nema prethodnog komentara.", "No previous comment."));
                return;
            }
            // The ordered list is passed on so the spoken "n of m" uses the same order that was
            // searched.
            GoToComment(target, ordered);
        }

        void GoToComment(NoteInfo note, List<NoteInfo> ordered) {
            // Page navigation and the caret movement below both reach the
            // editor. Suppress that second, position-reader announcement and
            // speak the complete comment once.
            lastCommentAnnouncement = note.id;
            // The start is clamped to the text length so a comment past the end still gives a
            // valid caret position.
            editor.Select(Math.Min(note.start, editor.TextLength), 0); editor.ScrollToCaret();
            FocusWritingArea();
            lastCommentAnnouncement = note.id;
            formattingCues.PlayComment();
            // The number comes from the comment's index in the start-ordered list, so the third of
            // five comments is spoken as "Comment 3 of 5".
            AnnounceFromEditor(L.T("Komentar ", "Komentar ", "Comment ") + (ordered.IndexOf(note) + 1) + L.T(" od ", " od ", " of ") + ordered.Count + ". " + DescribeCommentPlace(note, false) + ". " + L.T("Tekst komentara je: ", "Tekst komentara je: ", "The comment text is: ") + SpokenText(note.text) + RepliesAnnouncement(note));
        }

        /// <summary>
        /// Returns an empty string when there are no replies; otherwise it returns the count and
        /// only the most recent reply, with a leading space so it can be appended directly.
        /// </summary>
        static string RepliesAnnouncement(NoteInfo note) {
            if (note.replies == null || note.replies.Count == 0) return "";
            return " " + L.T("Odgovoreno na komentar. Broj odgovora: ", "Odgovoreno na komentar. Broj odgovora: ", "The comment has been answered. Replies: ")
                + note.replies.Count + ". " + L.T("Zadnji odgovor je: ", "Poslednji odgovor je: ", "The latest reply is: ") + SpokenText(note.replies[note.replies.Count - 1]);
        }

        /// <summary>
        /// Deletes every comment after one confirmation that names the count. Declining only
        /// returns focus.
        /// </summary>
        void DeleteAllComments() {
            if (editor.ReadOnly) return;
            int count = meta.comments.Count;
            if (count == 0) {
                FocusWritingArea();
                AnnounceFromEditor(L.T("Dokument nema komentara.", "Dokument nema komentara.", "The document has no comments."));
                return;
            }
            if (AccessibleDialog.Ask(this, L.T("Izbriši sve komentare", "Izbriši sve komentare", "Delete all comments"),
                L.T("Želite li izbrisati sve komentare (", "Želite li da izbrišete sve komentare (", "Do you want to delete all comments (") + count + ")?", MessageBoxButtons.YesNo) != DialogResult.Yes) {
                FocusWritingArea();
                return;
            }
            // Iterates over a copy, because DeleteAnnotation removes from meta.comments and
            // enumerating the live list would fail. The count spoken afterwards is the one taken
            // before deleting.
            foreach (NoteInfo note in meta.comments.ToList()) DeleteAnnotation(note, true);
            AnnounceFromEditor(L.T("Izbrisano komentara: ", "Izbrisano komentara: ", "Comments deleted: ") + count + ".");
        }

        /// <summary>
        /// Comment counterpart of the change list: go to, reply and delete, with the same deferred
        /// navigation after the dialog closes.
        /// </summary>
        void ShowCommentList() {
            string title = L.T("Popis komentara", "Spisak komentara", "Comment list");
            if (meta.comments.Count == 0) {
                AccessibleDialog.Alert(this, title, L.T("Dokument nema komentara.",
                    "Dokument nema komentara.", "The document has no comments."));
                FocusWritingArea();
                return;
            }
            NoteInfo goTo = null;
            // Replies and deletions made in the dialog only set this flag; the document is marked
            // modified once the dialog has closed.
            bool changed = false;
            RefreshPageMap();
            using (Form f = DialogLayout.Form(title, 860, 560)) {
                Label instructions = DialogLayout.Label(L.T("Odaberite komentar strelicama. Enter prelazi na komentirani tekst, a Delete briše komentar.", "Izaberite komentar strelicama. Enter prelazi na komentarisani tekst, a Delete briše komentar.", "Choose a comment with the arrow keys. Enter goes to the commented text and Delete deletes the comment."), 18, 12, 820); instructions.Height = 40;
                ListBox list = new ListBox { Left = 18, Top = 56, Width = 400, Height = 390, AccessibleName = title, HorizontalScrollbar = true };
                TextBox detail = new TextBox { Left = 432, Top = 56, Width = 408, Height = 390, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, AccessibleName = L.T("Odabrani komentar i odgovori", "Izabrani komentar i odgovori", "Selected comment and replies") };
                Label feedback = DialogLayout.Label("", 18, 452, 820);
                feedback.AccessibleName = L.T("Poruka", "Poruka", "Message");
                List<NoteInfo> items = new List<NoteInfo>();
                // Builds the detail pane: place, commented text, the full comment text (null shown
                // as empty) and the numbered replies, if any.
                Func<NoteInfo, string> describe = note => {
                    StringBuilder text = new StringBuilder();
                    text.AppendLine(DescribeCommentPlace(note, true) + ".");
                    text.AppendLine(L.T("Komentirani tekst: ", "Komentarisani tekst: ", "Commented text: ") + CommentedText(note));
                    text.AppendLine(); text.AppendLine(L.T("Tekst komentara:", "Tekst komentara:", "Comment text:"));
                    text.AppendLine(note.text ?? "");
                    if (note.replies != null && note.replies.Count > 0) {
                        text.AppendLine(); text.AppendLine(L.T("Odgovori:", "Odgovori:", "Replies:"));
                        for (int i = 0; i < note.replies.Count; i++) text.AppendLine((i + 1) + ". " + note.replies[i]);
                    }
                    return text.ToString();
                };
                // Rebuilds from meta.comments in start order, with a reply count on each entry
                // that has replies, and keeps the selection clamped as in the change list.
                Action<int> fill = selected => {
                    items = meta.comments.OrderBy(n => n.start).ToList();
                    list.BeginUpdate(); list.Items.Clear();
                    for (int i = 0; i < items.Count; i++) {
                        NoteInfo n = items[i];
                        int replies = n.replies == null ? 0 : n.replies.Count;
                        list.Items.Add((i + 1) + L.T(" od ", " od ", " of ") + items.Count + ". " + DescribeCommentPlace(n, false) + ": " + ShortSpoken(n.text, 80) + (replies == 0 ? "" : " (" + L.T("odgovora: ", "odgovora: ", "replies: ") + replies + ")"));
                    }
                    list.EndUpdate();
                    if (items.Count > 0) list.SelectedIndex = Math.Max(0, Math.Min(selected, items.Count - 1));
                    else detail.Text = L.T("Nema više komentara.", "Nema više komentara.", "No comments remain.");
                };
                list.SelectedIndexChanged += (s, e) => {
                    if (list.SelectedIndex >= 0 && list.SelectedIndex < items.Count)
                        detail.Text = describe(items[list.SelectedIndex]);
                };
                // Sends one message to the label, its accessible name and the status announcer, so
                // it is both spoken and kept readable.
                Action<string> report = message => {
                    feedback.Text = message; feedback.AccessibleName = message; status.Announce(message);
                };
                Button go = DialogLayout.Button(L.T("Idi na komentar", "Idi na komentar", "Go to comment"), 18, 495);
                go.Width = 140;
                Button reply = DialogLayout.Button(L.T("Odgovori...", "Odgovori...", "Reply..."), 168, 495);
                Button delete = DialogLayout.Button(L.T("Izbriši", "Izbriši", "Delete"), 288, 495);
                Button close = DialogLayout.Button(L.T("Zatvori", "Zatvori", "Close"), 730, 495, DialogResult.Cancel);
                go.Click += (s, e) => { if (list.SelectedIndex >= 0 && list.SelectedIndex < items.Count) { goTo = items[list.SelectedIndex]; f.Close(); } };
                // This prompt shows no comment text, since the detail pane already holds it. A
                // blank or cancelled reply changes nothing.
                reply.Click += (s, e) => {
                    int index = list.SelectedIndex;
                    if (index < 0 || index >= items.Count || editor.ReadOnly) return;
                    NoteInfo note = items[index];
                    string text = Prompt.Text(f, L.T("Odgovori na komentar", "Odgovori na komentar", "Reply to comment"),
                        L.T("Tekst odgovora:", "Tekst odgovora:", "Reply text:"), "", true);
                    if (text == null || text.Trim().Length == 0) { list.Focus(); return; }
                    if (note.replies == null) note.replies = new List<string>();
                    // The list is refilled so the entry's reply count and the detail pane show the
                    // new reply.
                    note.replies.Add(text.Trim()); changed = true; fill(index); list.Focus();
                    report(L.T("Odgovor je spremljen.", "Odgovor je sačuvan.", "Reply saved."));
                };
                delete.Click += (s, e) => {
                    int index = list.SelectedIndex;
                    if (index < 0 || index >= items.Count || editor.ReadOnly) return;
                    if (AccessibleDialog.Ask(f, delete.Text, L.T("Želite li izbrisati ovaj komentar?",
                        "Želite li da izbrišete ovaj komentar?", "Do you want to delete this comment?"),
                        MessageBoxButtons.YesNo) != DialogResult.Yes) { list.Focus(); return; }
                    // After deletion, fill(index) selects the comment that followed. The spoken
                    // remaining count is read from meta.comments after removal.
                    DeleteAnnotation(items[index], true); changed = true; fill(index);
                    report(L.T("Komentar je izbrisan. Preostalo komentara: ", "Komentar je izbrisan. Preostalo komentara: ", "Comment deleted. Comments remaining: ") + meta.comments.Count + ".");
                    if (items.Count == 0) f.Close(); else list.Focus();
                };
                list.KeyDown += (s, e) => {
                    if (e.KeyCode == Keys.Enter) { go.PerformClick(); e.Handled = e.SuppressKeyPress = true; return; }
                    if (e.KeyCode == Keys.Delete) { delete.PerformClick(); e.Handled = e.SuppressKeyPress = true; }
                };
                f.Controls.AddRange(new Control[] { instructions, list, detail, feedback, go, reply, delete, close });
                f.CancelButton = close;
                f.Shown += (s, e) => { fill(0); list.Focus(); };
                f.ShowDialog(this);
            }
            // Deletions can make the page map stale, and the selected comment
            // may no longer exist. Only resolve it after the dialog has closed.
            if (changed) { modified = true; UpdateTitle(); }
            if (goTo != null && meta.comments.Contains(goTo))
                GoToComment(goTo, meta.comments.OrderBy(n => n.start).ToList());
            else FocusWritingArea();
        }

        /// <summary>
        /// Fills style, font name and size at a position. It returns false for a position outside
        /// the text, with a regular style, a null name and a zero size. In Markdown mode only the
        /// style is known, so the name stays null and the size 0 even though it returns true.
        /// </summary>
        bool TryReadFormatAt(int position, out FontStyle style, out string fontName, out float fontSize) {
            fontName = null; fontSize = 0; style = FontStyle.Regular;
            if (position < 0 || position >= editor.TextLength) return false;
            if (meta.markdown) {
                style = Markdown().StyleAt(position);
                return true;
            }
            return RichTextFormatProbe.TryRead(editor, position, out style, out fontName, out fontSize);
        }

        /// <summary>
        /// "0.#" keeps at most one decimal place in the current culture, so 12 gives "12" and 11.5
        /// gives "11.5".
        /// </summary>
        static string FontDescription(string name, float size) {
            return name + ", " + size.ToString("0.#", CultureInfo.CurrentCulture) + L.T(" točaka", " tačaka", " points");
        }

        static string FontMarker(string name, float size) {
            return L.T("font ", "font ", "font ") + name + " " + size.ToString("0.#", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Heading ranges exclude their end, and null entries are skipped.
        /// </summary>
        bool InHeading(int position) {
            return meta.headings.Any(h => h != null && position >= h.start && position < h.start + h.length);
        }

        /// <summary>
        /// Returns the level of the first heading that holds the position, or 0 when it is in no
        /// heading.
        /// </summary>
        int HeadingLevelAt(int position) {
            HeadingInfo heading = meta.headings.FirstOrDefault(h => h != null && position >= h.start && position < h.start + h.length);
            return heading == null ? 0 : heading.level;
        }

        internal static string HeadingMarker(int level) {
            return "Heading " + level;
        }

        /// <summary>
        /// Heading announcements are never made in Markdown mode, whatever the setting.
        /// </summary>
        bool HeadingAnnouncements { get { return settings.announceHeadings && !meta.markdown; } }

        /// <summary>
        /// Builds a sentence for bold, italic and underline in that fixed order, and ignores other
        /// styles. Going from Bold to Italic|Underline gives "Bold off, italic on, underline on.",
        /// and no change gives an empty string.
        /// </summary>
        internal static string StyleTransition(FontStyle before, FontStyle after) {
            List<string> parts = new List<string>();
            foreach (FontStyle style in new[] { FontStyle.Bold, FontStyle.Italic, FontStyle.Underline }) {
                string name = style == FontStyle.Bold ? "Bold" : style == FontStyle.Italic ? "Italic" : "Underline";
                if ((after & style) != 0 && (before & style) == 0) parts.Add(name + " on");
                else if ((after & style) == 0 && (before & style) != 0) parts.Add(name + " off");
            }
            if (parts.Count == 0) return "";
            string sentence = string.Join(", ", parts.Select((part, index) =>
                index == 0 ? part : char.ToLowerInvariant(part[0]) + part.Substring(1)));
            return sentence + ".";
        }

        /// <summary>
        /// Italic maps to 440, bold to 220 and any other style to 880.
        /// </summary>
        internal static int StyleCueFrequency(FontStyle style) {
            return style == FontStyle.Italic ? 440 : style == FontStyle.Bold ? 220 : 880;
        }

        /// <summary>
        /// For each style in CueStyles that changed, appends a cue between the control characters.
        /// Turning on gives the style's frequency with ":90", and turning off gives three quarters
        /// of it with ":50". Bold turning off gives 165:50, and turning on gives 220:90. Unchanged
        /// styles add nothing.
        /// </summary>
        internal static string StyleCues(FontStyle before, FontStyle after) {
            StringBuilder result = new StringBuilder();
            foreach (FontStyle style in CueStyles) {
                if ((after & style) == 0 && (before & style) != 0)
                    result.Append(CueStart).Append(StyleCueFrequency(style) * 3 / 4).Append(":50").Append(CueEnd);
                else if ((after & style) != 0 && (before & style) == 0)
                    result.Append(CueStart).Append(StyleCueFrequency(style)).Append(":90").Append(CueEnd);
            }
            return result.ToString();
        }

        /// <summary>
        /// True when either formatting signals or formatting sounds are enabled.
        /// </summary>
        bool StyleAnnouncements { get { return settings.formattingSignals || settings.formattingSounds; } }
    }
}
