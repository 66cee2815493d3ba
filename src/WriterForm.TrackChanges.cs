/*
 * Builds the Text tools and announcement menus and keeps tracked revisions aligned with the editor
 * text. Menu checks mirror settings through RefreshTrackingMenu, which runs each time Text tools
 * opens. CheckSetting's handler ignores changes that already match a setting, so that sync neither
 * saves nor speaks. TrackRevisionEdit reads the last edit from lastEditStart, lastEditRemoved and
 * lastEditAdded and remaps every revision onto the new text. While tracking is on, it also records
 * insertions and deletions, and PrepareRevisionTyping and HighlightRange supply the insertion
 * colour.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Web;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace WriterApp
{
    sealed partial class WriterForm : AccessibleForm
    {
        /// <summary>
        /// Assembles Text tools from the Revisions and Comments submenus, the caller's bookmarks
        /// menu, and then the page number, header, footer, line spacing and table menus. The real
        /// shortcuts live on these items; the context menu copies only show their key text.
        /// </summary>
        ToolStripMenuItem BuildTrackingMenu(ToolStripMenuItem bookmarks)
        {
            ToolStripMenuItem text = MenuItem(L.T("Alati &teksta", "Alati &teksta", "&Text tools")); ToolStripMenuItem revisions = MenuItem(L.T("&Revizije", "&Revizije", "&Revisions"));
            // Kept in trackChangesItem so its check can follow meta.trackChanges instead of
            // clicks.
            trackChangesItem = Item(L.T("Prati promjene", "Prati promene", "Track changes"), delegate { ToggleTrackChanges(); }, Keys.Control | Keys.Shift | Keys.E); revisions.DropDownItems.Add(trackChangesItem);
            revisions.DropDownItems.Add(new ToolStripSeparator());
            revisions.DropDownItems.Add(Item(L.T("Sljedeća promjena", "Sledeća promena", "Next change"), delegate { MoveRevision(true); }, Keys.F9));
            revisions.DropDownItems.Add(Item(L.T("Prethodna promjena", "Prethodna promena", "Previous change"), delegate { MoveRevision(false); }, Keys.Shift | Keys.F9));
            revisions.DropDownItems.Add(Item(L.T("Pročitaj promjenu na kursoru", "Pročitaj promenu na kursoru", "Read change at cursor"), delegate { ReadRevisionAtCaret(); }, Keys.Control | Keys.Shift | Keys.F2));
            revisions.DropDownItems.Add(new ToolStripSeparator());
            revisions.DropDownItems.Add(Item(L.T("Prihvati promjenu", "Prihvati promenu", "Accept change"), delegate { AcceptRevisionAtCaret(); }, Keys.Control | Keys.F9));
            revisions.DropDownItems.Add(Item(L.T("Odbaci promjenu", "Odbaci promenu", "Reject change"), delegate { RejectRevisionAtCaret(); }, Keys.Control | Keys.Shift | Keys.F9));
            revisions.DropDownItems.Add(Item(L.T("Prihvati sve promjene", "Prihvati sve promene", "Accept all changes"), delegate { ResolveAllRevisions(true); }));
            revisions.DropDownItems.Add(Item(L.T("Odbaci sve promjene", "Odbaci sve promene", "Reject all changes"), delegate { ResolveAllRevisions(false); }));
            revisions.DropDownItems.Add(new ToolStripSeparator());
            revisions.DropDownItems.Add(Item(L.T("Popis promjena...", "Spisak promena...", "List of changes..."), delegate { ShowRevisionList(); }, Keys.Control | Keys.Shift | Keys.R));
            revisions.DropDownItems.Add(Item(L.T("Sažetak promjena", "Sažetak promena", "Summary of changes"), delegate { AnnounceRevisionSummary(); }));
            revisions.DropDownItems.Add(Item(L.T("Ime autora promjena...", "Ime autora promena...", "Author name for changes..."), delegate { ChangeRevisionAuthor(); }));
            MarkSubmenu(revisions); text.DropDownItems.Add(revisions);
            ToolStripMenuItem comments = MenuItem(L.T("&Komentari", "&Komentari", "&Comments"));
            comments.DropDownItems.Add(Item(L.T("Novi komentar...", "Novi komentar...", "New comment..."), delegate { InsertComment(); }, Keys.Control | Keys.Shift | Keys.K)); comments.DropDownItems.Add(Item(L.T("Pregledaj komentar", "Pregledaj komentar", "Review comment"), delegate { ShowAnnotationAtCaret(true); }, Keys.F11));
            comments.DropDownItems.Add(Item(L.T("Odgovori na komentar...", "Odgovori na komentar...", "Reply to comment..."), delegate { ReplyToCommentAtCaret(); }, Keys.Shift | Keys.F11));
            comments.DropDownItems.Add(Item(L.T("Izbriši komentar", "Izbriši komentar", "Delete comment"), delegate { DeleteCommentAtCaret(); })); comments.DropDownItems.Add(new ToolStripSeparator());
            comments.DropDownItems.Add(Item(L.T("Sljedeći komentar", "Sledeći komentar", "Next comment"), delegate { MoveComment(true); }, Keys.F12));
            comments.DropDownItems.Add(Item(L.T("Prethodni komentar", "Prethodni komentar", "Previous comment"), delegate { MoveComment(false); }, Keys.Control | Keys.Shift | Keys.F12)); comments.DropDownItems.Add(Item(L.T("Popis komentara...", "Spisak komentara...", "Comment list..."), delegate { ShowCommentList(); }, Keys.Control | Keys.Shift | Keys.L));
            comments.DropDownItems.Add(new ToolStripSeparator()); comments.DropDownItems.Add(Item(L.T("Izbriši sve komentare", "Izbriši sve komentare", "Delete all comments"), delegate { DeleteAllComments(); }));
            MarkSubmenu(comments); text.DropDownItems.Add(comments);
            MarkSubmenu(bookmarks); text.DropDownItems.Add(bookmarks); text.DropDownItems.Add(new ToolStripSeparator());
            // BuildHeaderFooterMenu is called with true and then with false, which yields two
            // separate menus. The DropDownOpening handler refreshes every check whenever the menu
            // opens, and the direct call sets the checks once at build time.
            text.DropDownItems.Add(BuildPageNumberMenu()); text.DropDownItems.Add(BuildHeaderFooterMenu(true)); text.DropDownItems.Add(BuildHeaderFooterMenu(false)); text.DropDownItems.Add(BuildLineSpacingMenu()); text.DropDownItems.Add(BuildTableMenu()); text.DropDownOpening += delegate { RefreshTrackingMenu(); }; RefreshTrackingMenu();
            return text;
        }

        /// <summary>
        /// Adds eight announcement toggles, each bound by CheckSetting to one settings field. After
        /// them come commands for reading formatting at the caret, opening the formatted text
        /// window and installing the add-on. The toggles are kept in fields so RefreshTrackingMenu
        /// can resync them.
        /// </summary>
        void AddAnnouncementItems(ToolStripMenuItem accessibility)
        {
            announceCommentsItem = CheckSetting(L.T("Najavi komentare", "Najavi komentare", "Announce comments"), delegate { return settings.announceComments; }, delegate(bool value) { settings.announceComments = value; }); announceRevisionsItem = CheckSetting(L.T("Najavi revizije", "Najavi revizije", "Announce revisions"), delegate { return settings.announceRevisions; }, delegate(bool value) { settings.announceRevisions = value; }); formattingSignalsItem = CheckSetting(L.T("Najavi bold, italic i underline", "Najavi bold, italic i underline", "Announce bold, italic and underline"), delegate { return settings.formattingSignals; }, delegate(bool value) { settings.formattingSignals = value; });
            // The line spacing setter also clears lastLineSpacingKey, so spacing is described
            // afresh after the option changes.
            formattingSoundsItem = CheckSetting(L.T("Najavi oblikovanje zvučnim signalima", "Najavi oblikovanje zvučnim signalima", "Announce formatting with tones"), delegate { return settings.formattingSounds; }, delegate(bool value) { settings.formattingSounds = value; }); announceFontItem = CheckSetting(L.T("Najavi promjenu fonta i veličine", "Najavi promenu fonta i veličine", "Announce font and size changes"), delegate { return settings.announceFontChanges; }, delegate(bool value) { settings.announceFontChanges = value; }); announceHeadingsItem = CheckSetting(L.T("Najavi naslove", "Najavi naslove", "Announce headings"), delegate { return settings.announceHeadings; }, delegate(bool value) { settings.announceHeadings = value; }); announceLineSpacingItem = CheckSetting(L.T("Najavi prored", "Najavi prored", "Announce line spacing"), delegate { return settings.announceLineSpacing; }, delegate(bool value) { settings.announceLineSpacing = value; lastLineSpacingKey = null; }); announcePageFurnitureItem = CheckSetting(L.T("Najavi zaglavlje, podnožje i broj stranice", "Najavi zaglavlje, podnožje i broj stranice", "Announce header, footer and page number"), delegate { return settings.announcePageFurniture; }, delegate(bool value) { settings.announcePageFurniture = value; });
            accessibility.DropDownItems.AddRange(new ToolStripItem[] { new ToolStripSeparator(), announceCommentsItem, announceRevisionsItem, formattingSignalsItem, formattingSoundsItem, announceFontItem, announceHeadingsItem, announceLineSpacingItem, announcePageFurnitureItem, new ToolStripSeparator() });
            accessibility.DropDownItems.Add(Item(L.T("Pročitaj oblikovanje na kursoru", "Pročitaj oblikovanje na kursoru", "Read formatting at cursor"), delegate { ReadFormattingAtCaret(); }, Keys.Shift | Keys.F3));
            accessibility.DropDownItems.Add(Item(L.T("Prozor oblikovanog teksta", "Prozor oblikovanog teksta", "Formatted text window"), delegate { ShowMarkedTextWindow(); }, Keys.Control | Keys.Shift | Keys.W));
            accessibility.DropDownItems.Add(new ToolStripSeparator()); accessibility.DropDownItems.Add(Item(L.T("Instaliraj dodatak za NVDA...", "Instaliraj dodatak za NVDA...", "Install the NVDA add-on..."), new EventHandler(delegate { InstallNvdaAddon(); })));
        }

        /// <summary>
        /// nvdaAddonDownloading stops a second download while one is running, and the repeated
        /// request is answered with a spoken message. DownloadNvdaAddon runs on a thread-pool
        /// thread, so the form is not blocked while it works.
        /// </summary>
        void InstallNvdaAddon()
        {
            if (nvdaAddonDownloading) { AnnounceFromEditor(L.T("Dodatak za NVDA se već preuzima.", "Dodatak za NVDA se već preuzima.", "The NVDA add-on is already downloading.")); return; }
            nvdaAddonDownloading = true; FocusWritingArea(); AnnounceFromEditor(L.T("Tražim dodatak za NVDA na stranici talmeno.eu…", "Tražim dodatak za NVDA na stranici talmeno.eu…", "Looking for the NVDA add-on on talmeno.eu…"));
            System.Threading.ThreadPool.QueueUserWorkItem(DownloadNvdaAddon);
        }

        /// <summary>
        /// Reports the outcome of a download. An error is shown with its message, and a null path
        /// with no error means no add-on was offered. Otherwise the file is opened through the
        /// shell. Every failure ends with an alert and with focus returned to the writing area.
        /// </summary>
        void FinishNvdaAddonInstall(string path, Exception error)
        {
            string title = L.T("Dodatak za NVDA", "Dodatak za NVDA", "NVDA add-on");
            if (error != null) { AccessibleDialog.Alert(this, title, L.T("Dodatak nije moguće preuzeti. Provjerite internetsku vezu i pokušajte ponovno. ", "Dodatak nije moguće preuzeti. Proverite internet vezu i pokušajte ponovo. ", "The add-on cannot be downloaded. Check the internet connection and try again. ") + error.Message); FocusWritingArea(); return; }
            if (path == null) { AccessibleDialog.Alert(this, title, L.T("Dodatak za NVDA trenutno nije dostupan na stranici talmeno.eu. Pokušajte ponovno kasnije.", "Dodatak za NVDA trenutno nije dostupan na stranici talmeno.eu. Pokušajte ponovo kasnije.", "The NVDA add-on is not available on talmeno.eu at the moment. Please try again later.")); FocusWritingArea(); return; }
            // UseShellExecute opens the file with the program registered for its type. If that
            // fails, the exception message is appended to an alert asking the user to check that
            // the screen reader is installed.
            try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); AnnounceFromEditor(L.T("Dodatak je preuzet. NVDA otvara instalaciju dodatka Writepad. Nakon instalacije NVDA se ponovno pokreće.", "Dodatak je preuzet. NVDA otvara instalaciju dodatka Writepad. Posle instalacije NVDA se ponovo pokreće.", "The add-on was downloaded. NVDA is opening the Writepad add-on installation. NVDA restarts after installing it.")); } catch (Exception e) { AccessibleDialog.Alert(this, title, L.T("Dodatak nije moguće otvoriti. Provjerite je li NVDA instaliran. ", "Dodatak nije moguće otvoriti. Proverite da li je NVDA instaliran. ", "The add-on cannot be opened. Check that NVDA is installed. ") + e.Message); FocusWritingArea(); }
        }

        ToolStripMenuItem CheckSetting(string label, Func<bool> read, Action<bool> write)
        {
            ToolStripMenuItem item = Item(label, null, Keys.None); item.CheckOnClick = true; item.Checked = read();
            // Returns at once when the check already equals the setting, as happens when
            // RefreshTrackingMenu syncs it, so only a real toggle writes, saves and speaks. A
            // failed save is ignored and the change still applies. Resetting the last comment,
            // footnote and revision positions to -1 and clearing lastFontDescription makes the
            // next caret check announce anew.
            item.CheckedChanged += delegate { if (item.Checked == read()) return; write(item.Checked); try { settings.Save(); } catch { } lastCommentAnnouncement = lastFootnoteAnnouncement = lastRevisionAnnouncement = -1; lastFontDescription = null; FocusWritingArea(); AnnounceFromEditor(label + (item.Checked ? L.T(" uključeno.", " uključeno.", " on.") : L.T(" isključeno.", " isključeno.", " off."))); };
            return item;
        }

        /// <summary>
        /// Items that are still null have not been built yet and are skipped. Assigning Checked
        /// raises CheckSetting's handler, whose equality guard keeps this sync silent. A missing
        /// meta shows tracking as off. RefreshPageToolsMenu updates the page tools in the same
        /// pass.
        /// </summary>
        void RefreshTrackingMenu()
        {
            if (trackChangesItem != null) trackChangesItem.Checked = meta != null && meta.trackChanges;
            if (announceCommentsItem != null) announceCommentsItem.Checked = settings.announceComments;
            if (announceRevisionsItem != null) announceRevisionsItem.Checked = settings.announceRevisions;
            if (formattingSignalsItem != null) formattingSignalsItem.Checked = settings.formattingSignals;
            if (formattingSoundsItem != null) formattingSoundsItem.Checked = settings.formattingSounds;
            if (announceFontItem != null) announceFontItem.Checked = settings.announceFontChanges;
            if (announceHeadingsItem != null) announceHeadingsItem.Checked = settings.announceHeadings;
            if (announceLineSpacingItem != null) announceLineSpacingItem.Checked = settings.announceLineSpacing;
            if (announcePageFurnitureItem != null) announcePageFurnitureItem.Checked = settings.announcePageFurniture;
            RefreshPageToolsMenu();
        }

        /// <summary>
        /// Places the comment and revision commands at the top of the editor context menu. Reply,
        /// accept and reject are created here, while the existing show and delete comment items are
        /// relabelled and moved. Each AccessibleName drops '&amp;' so the access-key marker is not
        /// read aloud.
        /// </summary>
        void AddAnnotationContextCommands()
        {
            replyCommentContext = Item(L.T("&Odgovori na komentar...", "&Odgovori na komentar...", "&Reply to comment..."), delegate { ReplyToCommentAtCaret(); });
            replyCommentContext.ShortcutKeyDisplayString = "Shift+F11"; showCommentContext.Text = L.T("&Pregledaj komentar", "&Pregledaj komentar", "Re&view comment"); showCommentContext.AccessibleName = showCommentContext.Text.Replace("&", ""); showCommentContext.ShortcutKeyDisplayString = "F11"; deleteCommentContext.Text = L.T("&Izbriši komentar", "&Izbriši komentar", "&Delete comment"); deleteCommentContext.AccessibleName = deleteCommentContext.Text.Replace("&", "");
            acceptRevisionContext = Item(L.T("Prihvati &promjenu", "Prihvati &promenu", "&Accept change"), delegate { AcceptRevisionAtCaret(); }); acceptRevisionContext.ShortcutKeyDisplayString = "Ctrl+F9";
            rejectRevisionContext = Item(L.T("Odbaci promjen&u", "Odbaci promen&u", "Re&ject change"), delegate { RejectRevisionAtCaret(); }); rejectRevisionContext.ShortcutKeyDisplayString = "Ctrl+Shift+F9";
            annotationContextSeparator = new ToolStripSeparator(); editorContext.Items.Insert(0, replyCommentContext); editorContext.Items.Insert(1, showCommentContext); editorContext.Items.Insert(2, deleteCommentContext); editorContext.Items.Insert(3, acceptRevisionContext); editorContext.Items.Insert(4, rejectRevisionContext); editorContext.Items.Insert(5, annotationContextSeparator);
            // Runs on each opening. Comment items show only when FindNoteAt finds a note at the
            // caret, and revision items only when RevisionAt finds one. Commands that change text
            // are disabled in a read-only editor, and the separator shows only if at least one
            // group does.
            editorContext.Opening += delegate { int pos = editor.SelectionStart; bool comment = FindNoteAt(pos, true) != null; bool revision = RevisionAt(pos) != null; replyCommentContext.Available = showCommentContext.Available = deleteCommentContext.Available = comment; replyCommentContext.Enabled = deleteCommentContext.Enabled = comment && !editor.ReadOnly; showCommentContext.Enabled = comment; acceptRevisionContext.Available = rejectRevisionContext.Available = revision; acceptRevisionContext.Enabled = rejectRevisionContext.Enabled = revision && !editor.ReadOnly; annotationContextSeparator.Available = comment || revision; };
        }

        /// <summary>
        /// The flag lives in meta, so flipping it marks the document modified and refreshes the
        /// title and the menu check before announcing the new state.
        /// </summary>
        void ToggleTrackChanges()
        {
            meta.trackChanges = !meta.trackChanges;
            modified = true;
            UpdateTitle(); RefreshTrackingMenu(); FocusWritingArea();
            AnnounceFromEditor(meta.trackChanges ? L.T("Praćenje promjena uključeno. Umetnuti tekst označava se, a izbrisani pamti za pregled.", "Praćenje promena uključeno. Umetnuti tekst se označava, a izbrisani pamti za pregled.", "Track changes on. Inserted text is marked and deleted text is kept for review.") : L.T("Praćenje promjena isključeno.", "Praćenje promena isključeno.", "Track changes off."));
        }

        /// <summary>
        /// Remaps every revision onto the text after one edit. Then, only while tracking is on and
        /// applyingRevision is clear, it turns removed text into a deletion and added text into an
        /// insertion, merging with neighbours. The typing flag from PrepareRevisionTyping applies
        /// to this edit alone. Example: with an insertion at 5 of length 5, typing at 10 extends it
        /// to 6, and deleting that letter shrinks it back to 5 without recording a deletion.
        /// </summary>
        void TrackRevisionEdit(string oldText, string newText)
        {
            var revisions = Revisions; int start = lastEditStart, removed = lastEditRemoved, added = lastEditAdded, oldEnd = start + removed;
            bool typingPrepared = revisionTypingPrepared;
            revisionTypingPrepared = false;
            if (removed == 0 && added == 0) return;
            bool create = meta.trackChanges && !applyingRevision;
            if (revisions.Count == 0 && !create) return;
            // Removed characters covered by an insert or format revision are left out; a
            // zero-length revision still covers its start through Math.Max(1, length). Deleting
            // one's own inserted letters therefore records no deleted text.
            string deletedText = ""; if (create && removed > 0) { var sb = new StringBuilder(); for (int i = start; i < oldEnd && i < oldText.Length; i++) if (!revisions.Any(delegate(RevisionInfo r) { return (r.kind == "insert" || r.kind == "format") && r.start <= i && i < r.start + Math.Max(1, r.length); })) sb.Append(oldText[i]); deletedText = sb.ToString(); }
            // previousDelete is a marker at the end of the removed range (Backspace in front of
            // it), and followingDelete is one at the edit start (forward Delete). growingInsert is
            // the single insertion allowed to grow at its end.
            RevisionInfo previousDelete = null, followingDelete = null, growingInsert = null;
            // Iterating over a copy lets revisions be removed inside the loop.
            foreach (RevisionInfo r in revisions.ToList())
            {
                // Deletions are zero-length markers. A marker at or after the old end shifts by
                // added minus removed, and one inside the removed range collapses to its start.
                // Neighbours are chosen using the position before this shift.
                if (r.kind == "delete") { if (r.start == oldEnd && removed > 0) previousDelete = r; else if (r.start == start) followingDelete = r; if (r.start >= oldEnd) r.start += added - removed; else if (r.start > start) r.start = start; continue; }
                int rs = r.start, re = r.start + r.length; int overlap = Math.Max(0, Math.Min(re, oldEnd) - Math.Max(rs, start));
                // overlap counts the revision's characters that fall inside [start, oldEnd).
                // Example: a revision at 30 of length 4 maps to 27 with length 4 when three
                // characters are removed at 10. A revision overlapping the removed range loses
                // those characters.
                int mappedStart = rs < start ? rs : rs >= oldEnd ? rs - removed : start; int mappedLength = r.length - overlap;
                // Text added strictly inside a revision widens it. At its end, only a non-empty
                // insertion grows, and only while recording and only for the first such insertion.
                // Otherwise a revision at or after the edit point moves right. Revisions left with
                // no length are dropped on the next line.
                if (added > 0) { if (start > mappedStart && start < mappedStart + mappedLength) mappedLength += added; else if (start == mappedStart + mappedLength && mappedLength > 0 && create && r.kind == "insert" && growingInsert == null) { mappedLength += added; growingInsert = r; } else if (mappedStart >= start) mappedStart += added; }
                if (mappedLength <= 0) revisions.Remove(r); else { r.start = mappedStart; r.length = mappedLength; }
            }
            if (!create) return;
            // Invariant culture keeps the stored timestamp format independent of the user's
            // locale.
            string stamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
            if (deletedText.Length > 0)
            {
                // Backspace in front of a marker prepends the text and moves the marker to the
                // edit start; a forward Delete at a marker appends. Example: with ovdje deleted at
                // p, deleting the space at p-1 leaves one deletion of " ovdje" at p-1.
                if (previousDelete != null && revisions.Contains(previousDelete)) { previousDelete.text = deletedText + previousDelete.text; previousDelete.start = start; previousDelete.createdAt = stamp; }
                else if (followingDelete != null && revisions.Contains(followingDelete)) { followingDelete.text += deletedText; followingDelete.createdAt = stamp; }
                else revisions.Add(new RevisionInfo { id = NextRevisionId(), kind = "delete", start = start, length = 0, text = deletedText, author = RevisionAuthor, createdAt = stamp });
            }
            if (added > 0)
            {
                // Retyping exactly a deletion's text at its spot cancels that deletion. The loop
                // has already moved the marker right by added, hence the start + added comparison.
                // Example: deleting Druga at w leaves a marker at w. Retyping it moves the marker
                // to w+5, the texts match, the marker is removed, and the letters get the
                // background colour back.
                if (removed == 0)
                {
                    string restored = newText.Substring(start, Math.Min(added, newText.Length - start));
                    RevisionInfo r = revisions.FirstOrDefault(delegate(RevisionInfo x) { return x.kind == "delete" && x.text == restored && x.start == start + added; });
                    if (r != null) { revisions.Remove(r); HighlightRange(start, added, editor.BackColor); return; }
                }
                // A covering insert or format revision, end included, already holds the new text
                // (usually because the loop widened it) and is only restamped. Failing that, an
                // insertion ending at the edit start is reused before a new one is made.
                RevisionInfo insert = revisions.FirstOrDefault(delegate(RevisionInfo r) { return (r.kind == "insert" || r.kind == "format") && r.start <= start && start <= r.start + Math.Max(1, r.length); });
                if (insert == null)
                {
                    RevisionInfo merging = revisions.FirstOrDefault(delegate(RevisionInfo r) { return r.kind == "insert" && r.start + r.length == start; });
                    if (merging != null) { merging.start = start; merging.length += added; merging.createdAt = stamp; }
                    else revisions.Add(new RevisionInfo { id = NextRevisionId(), kind = "insert", start = start, length = added, author = RevisionAuthor, createdAt = stamp });
                }
                else insert.createdAt = stamp;
                // A single prepared character already got the insertion colour from the selection,
                // so only other insertions are painted here.
                if (!typingPrepared || added != 1) HighlightRange(start, added, RevisionInsertColor);
            }
        }

        /// <summary>
        /// Returns one more than the highest id, or 1 when the list is empty. Example: ids 1, 2 and
        /// 5 give 6.
        /// </summary>
        int NextRevisionId() { return Revisions.Count == 0 ? 1 : Revisions.Max(delegate(RevisionInfo r) { return r.id; }) + 1; }
        /// <summary>
        /// Prepares the colour for a typed character; read-only editors, selections and control
        /// characters are left alone. With tracking on, the character takes the insertion colour
        /// and TrackRevisionEdit skips repainting it.
        /// </summary>
        void PrepareRevisionTyping(KeyPressEventArgs e)
        {
            if (editor.ReadOnly || editor.SelectionLength != 0 || char.IsControl(e.KeyChar)) return;
            if (meta.trackChanges) { editor.SelectionBackColor = RevisionInsertColor; revisionTypingPrepared = true; return; }
            // With tracking off, a caret colour picked up from a neighbouring insertion is reset
            // when RevisionAt finds no revision there, so untracked typing is not shown as
            // inserted.
            if (Revisions.Count > 0 && editor.SelectionBackColor == RevisionInsertColor && RevisionAt(editor.SelectionStart, true) == null) editor.SelectionBackColor = editor.BackColor;
        }

        /// <summary>
        /// Paints a background colour on a range and then restores the selection. Empty ranges and
        /// starts outside the text are ignored, and the length is clamped to the end of the text.
        /// </summary>
        void HighlightRange(int start, int length, Color color)
        {
            if (length <= 0 || start < 0 || start >= editor.TextLength) return;
            int oldStart = editor.SelectionStart, oldLength = editor.SelectionLength;
            // loading is held during the temporary selection and restored in finally, which keeps
            // an outer true value intact.
            bool wasLoading = loading; loading = true;
            try { editor.Select(start, Math.Min(length, editor.TextLength - start)); editor.SelectionBackColor = color; editor.Select(oldStart, oldLength); }
            finally { loading = wasLoading; }
        }

    }
}
