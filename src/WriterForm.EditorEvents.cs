/*
 * Keeps the writing form's counters, goals and annotation positions in step with the editor text.
 * Each text change goes through EditorTextChanged. It compares the previous text snapshot with the
 * new text, then shifts or drops comments, footnotes, headings, word styles, chapters, tables and
 * bookmarks. It also passes the edit to revision and inline-formatting tracking and schedules a
 * debounced document refresh. UpdateStatus recomputes statistics for the status bar and progress
 * bar, then calls CheckReached, which can raise a one-time goal warning that blocks typing until
 * it is dismissed. Key handlers record the caret and key before each keystroke, and selection
 * changes drive the table, page, line and annotation announcements.
 */
namespace WriterApp;

using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Web.Script.Serialization;

internal sealed partial class WriterForm : AccessibleForm
{
    /// <summary>
    /// Rebuilds pagination from the editor, metadata and accessibility zoom. Layout runs only once
    /// the canvas has a window handle. If PaginateFromDisplay reports true after the first layout,
    /// the pages are invalidated and laid out a second time so they match the display-based
    /// pagination.
    /// </summary>
    private void RefreshPageMap()
    {
        pageMap = PageMap.Create(editor, meta, EffectiveAccessibilityZoom());
        InvalidateDocumentPages();
        if (canvas.IsHandleCreated)
        {
            LayoutEditor();
            if (PaginateFromDisplay())
            {
                InvalidateDocumentPages();
                LayoutEditor();
            }
        }
        UpdatePageStatus(true);
    }

    /// <summary>
    /// Any value other than 1500 is stored as 1800, so only those two units exist. Clearing
    /// cardReached lets a card goal fire again under the new unit. The document counts as modified
    /// because the choice lives in its metadata.
    /// </summary>
    private void SetCardCalculation(int characters)
    {
        meta.cardCharacters = characters == 1500 ? 1500 : 1800;
        meta.cardWithoutSpaces = false;
        cardReached = false;
        modified = true;
        RefreshCardCalculationMenu();
        UpdateTitle();
        UpdateStatus();
        FocusWritingArea();
        AnnounceFromEditor(L.T("Izračun kartica: ", "Izračun kartica: ", "Text page unit calculation: ") + meta.cardCharacters + L.T(" znakova s prazninama.", " karaktera s prazninama.", " characters including spaces."));
    }

    private void RefreshCardCalculationMenu()
    {
        // Both items derive from the same stored value, so exactly one of them is checked.
        if (card1800Item != null) card1800Item.Checked = meta.cardCharacters != 1500;
        if (card1500Item != null) card1500Item.Checked = meta.cardCharacters == 1500;
    }

    private List<string> CharacterCountItems(TextStats s) => new()
    {
        L.T("Znakovi bez praznina: ", "Karakteri bez praznina: ", "Characters excluding spaces: ") + s.Characters,
        L.T("Znakovi s prazninama: ", "Karakteri s prazninama: ", "Characters including spaces: ") + s.CharactersWithSpaces
    };

    /// <summary>
    /// Reads pageMap as it is, so callers that need a current page count must refresh it first, as
    /// ShowTextCounts does.
    /// </summary>
    private List<string> TextCountItems(TextStats s)
    {
        var items = new List<string>
        {
            L.T("Riječi: ", "Reči: ", "Words: ") + s.Words
        };
        items.AddRange(CharacterCountItems(s));
        items.Add(L.T("Stranice: ", "Stranice: ", "Pages: ") + pageMap.Count);
        items.Add(CardCountMessage(s));
        return items;
    }

    private void ShowWordCount()
    {
        // Focus is moved back to the writing area before the announcement, so the message is
        // spoken from the editor.
        var message = L.T("Riječi: ", "Reči: ", "Words: ") + Stats().Words + ".";
        FocusWritingArea();
        editor.AnnounceMessage(message);
    }

    private void ShowCharacterCounts()
    {
        InfoListDialog.Show(this, L.T("Prikaz znakova", "Prikaz karaktera", "Character counts"), CharacterCountItems(Stats()));
        FocusWritingArea();
    }

    private void ShowTextCounts()
    {
        // Repaginates before building the list so the Pages entry matches the current text.
        RefreshPageMap();
        InfoListDialog.Show(this, L.T("Broj riječi, znakova i stranica", "Broj reči, karaktera i stranica", "Word, character, and page counts"), TextCountItems(Stats()));
        FocusWritingArea();
    }

    private string CardCountMessage(TextStats s) => L.T("Kartice teksta: ", "Kartice teksta: ", "Text page units: ") + s.Cards.ToString("0.00", L.Culture) + L.T(". Izračun: ", ". Izračun: ", ". Calculation: ") + meta.cardCharacters + L.T(" znakova s prazninama po kartici.", " karaktera s prazninama po kartici.", " characters including spaces per text page unit.");

    private void ShowCardCount()
    {
        var message = CardCountMessage(Stats());
        FocusWritingArea();
        editor.AnnounceMessage(message);
    }

    private string LinePositionMessage()
    {
        var text = editor.Text ?? "";
        var caret = Math.Max(0, Math.Min(editor.SelectionStart, text.Length));
        var total = 1;
        var current = 1;
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] == '\n') total++;
        }
        for (var i = 0; i < caret; i++)
        {
            if (text[i] == '\n') current++;
        }
        return L.T("Trenutni redak: ", "Trenutni red: ", "Current line: ") + current + L.T(". Ukupno redaka: ", ". Ukupno redova: ", ". Total lines: ") + total + ".";
    }

    private void ShowLinePosition()
    {
        var message = LinePositionMessage();
        FocusWritingArea();
        // Takes the first two numbers in the message, the current line and the total. For "Current
        // line: 3. Total lines: 12." this yields 3 and 12, so the braille reading ends in "ln 3 of
        // 12". With no match the caret reading is cleared.
        var m = System.Text.RegularExpressions.Regex.Match(message, @"(\d+)\D+(\d+)");
        editor.CaretReading = m.Success ? "braille\t" + message + "\tln " + m.Groups[1].Value + " of " + m.Groups[2].Value : "";
        editor.AnnounceMessage(message);
    }

    /// <summary>
    /// Refreshes the status label, the active goal display and the progress bar from one statistics
    /// snapshot, then checks the goals only while the document has unsaved changes.
    /// </summary>
    private void UpdateStatus()
    {
        UpdatePageStatus(false);
        var s = Stats();
        countLabel.Text = L.T("Riječi: ", "Reči: ", "Words: ") + s.Words + L.T("  Znakovi: ", "  Karakteri: ", "  Characters: ") + s.Characters + "/" + s.CharactersWithSpaces + L.T("  Kartice: ", "  Kartice: ", "  Text units: ") + s.Cards.ToString("0.00", L.Culture) + L.T("  Retci: ", "  Redovi: ", "  Lines: ") + s.Lines;
        // The accessible name is taken before any line break is inserted, so screen readers always
        // get the single-line text.
        countLabel.AccessibleName = countLabel.Text;
        // If the text is wider than the status area less a 24-pixel margin, the text page unit
        // part moves onto a second line.
        if (System.Windows.Forms.TextRenderer.MeasureText(countLabel.Text, status.Font).Width > status.ClientSize.Width - 24)
        {
            countLabel.Text = countLabel.Text.Replace(L.T("  Kartice:", "  Kartice:", "  Text units:"), L.T("\nKartice:", "\nKartice:", "\nText units:"));
        }
        // Goal kinds are 0 words, 1 characters without spaces, 2 characters with spaces and 3 text
        // page units. If none is selected, or the selected one has no positive target, the display
        // falls back to FirstActiveTarget; a negative result hides the goal display.
        if (activeTargetKind < 0 || activeTargetKind == 0 && meta.wordTarget <= 0 || activeTargetKind == 1 && meta.characterTarget <= 0 || activeTargetKind == 2 && meta.characterSpaceTarget <= 0 || activeTargetKind == 3 && meta.cardTarget <= 0)
        {
            activeTargetKind = FirstActiveTarget();
        }
        if (activeTargetKind < 0)
        {
            targetLabel.Text = "";
            targetLabel.AccessibleName = "";
            progress.Value = 0;
            progress.Visible = false;
        }
        else
        {
            var current = activeTargetKind == 0 ? s.Words : activeTargetKind == 1 ? s.Characters : activeTargetKind == 2 ? s.CharactersWithSpaces : s.Cards;
            var target = activeTargetKind == 0 ? meta.wordTarget : activeTargetKind == 1 ? meta.characterTarget : activeTargetKind == 2 ? meta.characterSpaceTarget : meta.cardTarget;
            var unit = activeTargetKind == 0 ? L.T("riječi", "reči", "words") : activeTargetKind == 1 ? L.T("znakovi bez praznina", "karakteri bez praznina", "characters excluding spaces") : activeTargetKind == 2 ? L.T("znakovi s prazninama", "karakteri s prazninama", "characters including spaces") : L.T("kartice teksta", "kartice teksta", "text page units");
            // Rounded and clamped to 0–100 so it stays within the progress bar range. For example,
            // 450 words against a 1000-word target gives 45; 1200 words gives 100.
            var percent = target <= 0 ? 0 : Math.Max(0, Math.Min(100, (int)Math.Round(current * 100.0 / target)));
            // Only text page units are fractional, so only they are shown with two decimals; the
            // other counts are whole numbers.
            var currentText = activeTargetKind == 3 ? current.ToString("0.00", L.Culture) : ((int)current).ToString(L.Culture);
            targetLabel.Text = L.T("Cilj ", "Cilj ", "Goal for ") + unit + ": " + currentText + " / " + target + " (" + percent + " %)";
            targetLabel.AccessibleName = targetLabel.Text;
            progress.Value = percent;
            progress.Visible = true;
            progress.AccessibleName = targetLabel.Text;
        }
        if (modified) CheckReached(s);
    }

    /// <summary>
    /// Each goal fires once, when its count first reaches the target, because its flag stays set
    /// until ResetReached clears it. The line goal is checked here even though the status label
    /// never displays it. Several goals crossing in the same update still produce a single Reached
    /// call.
    /// </summary>
    private void CheckReached(TextStats s)
    {
        var reached = false;
        if (meta.wordTarget > 0 && s.Words >= meta.wordTarget && !wordReached) { wordReached = true; reached = true; }
        if (meta.characterTarget > 0 && s.Characters >= meta.characterTarget && !charReached) { charReached = true; reached = true; }
        if (meta.characterSpaceTarget > 0 && s.CharactersWithSpaces >= meta.characterSpaceTarget && !charSpaceReached) { charSpaceReached = true; reached = true; }
        if (meta.lineTarget > 0 && s.Lines >= meta.lineTarget && !lineReached) { lineReached = true; reached = true; }
        if (meta.cardTarget > 0 && s.Cards >= meta.cardTarget && !cardReached) { cardReached = true; reached = true; }
        if (reached) Reached();
    }

    /// <summary>
    /// Announces the goal, then, unless running automated, queues at most one pending message and
    /// blocks typing with ReadOnly. The dialog is shown through BeginInvoke, after the current
    /// event handler returns. goalWarningShowing prevents a second dialog from being scheduled
    /// while one is pending.
    /// </summary>
    private void Reached()
    {
        var message = L.T("Dosegli ste cilj. Za nastavak pisanja pritisnite U redu.", "Dostigli ste cilj. Za nastavak pisanja pritisnite U redu.", "You have reached the goal. To continue writing, press OK.");
        Announce(message);
        if (Program.AutomatedRun) return;
        if (goalWarnings.Count == 0) goalWarnings.Enqueue(message);
        if (goalWarningShowing) return;
        goalWarningShowing = true;
        editor.ReadOnly = true;
        editor.AnnounceMessage(L.T("Tipke za pisanje su blokirane. Za nastavak pisanja pritisnite U redu.", "Tasteri za pisanje su blokirani. Za nastavak pisanja pritisnite U redu.", "Writing keys are blocked. To continue writing, press OK."));
        BeginInvoke((MethodInvoker)ShowGoalWarnings);
    }

    private void ShowGoalWarnings()
    {
        try
        {
            Activate();
            BringToFront();
            if (goalWarnings.Count > 0 && !IsDisposed)
            {
                var message = goalWarnings.Dequeue();
                // Anything else still queued is dropped, so one dialog covers every goal reached
                // at the same time.
                goalWarnings.Clear();
                AccessibleDialog.GoalAlert(this, L.T("Cilj pisanja je dosegnut", "Cilj pisanja je dostignut", "Writing goal reached"), message);
            }
        }
        finally
        {
            // Always runs, even if the dialog throws, so typing is never left blocked. ReadOnly
            // goes back to the read-mode setting rather than to false, which keeps a document that
            // was in read mode read-only.
            goalWarningShowing = false;
            if (!IsDisposed)
            {
                editor.ReadOnly = readMode;
                Activate();
                FocusWritingArea();
            }
        }
    }

    private void ResetReached()
    {
        wordReached = charReached = charSpaceReached = lineReached = cardReached = false;
    }

    /// <summary>
    /// Shows the text in the goal label and sends it to the status announcer, so the label is
    /// overwritten until the next UpdateStatus.
    /// </summary>
    private void Announce(string text)
    {
        targetLabel.Text = text;
        targetLabel.AccessibleName = text;
        status.Announce(text);
    }

    private void AnnounceFromEditor(string text)
    {
        // Pending formatting speech is cancelled first so it does not talk over this message.
        CancelFormatSpeech();
        Announce(text);
        editor.AnnounceMessage(text);
    }

    /// <summary>
    /// textVersion increases on every change, including during loading, while all other work is
    /// skipped while loading. The order matters: previousText must still hold the old text when
    /// metadata and revision tracking compare it with the new text, and it is replaced only
    /// afterwards.
    /// </summary>
    private void EditorTextChanged(object? sender, EventArgs e)
    {
        textVersion++;
        if (loading) return;
        var oldText = previousText ?? "";
        var newText = editor.Text;
        // A change from empty to empty carries no edit and is ignored.
        if (oldText.Length == 0 && newText.Length == 0) return;
        // Revision-applying changes stay silent; user edits play the typewriter or braille typing
        // sound according to the settings.
        if (!applyingRevision) typingSoundPlayer.Play(settings.typewriterSoundEnabled, settings.brailleSoundEnabled);
        UpdateMetadataForEdit(oldText, newText);
        if (meta.markdown && !editingInlineMarkup) inlineFormatting.Observe(newText, lastEditStart, lastEditRemoved, lastEditAdded);
        TrackRevisionEdit(oldText, newText);
        if (meta.trackingEnabled && !writingSessionLogged)
        {
            AddActivity(oldText.Length == 0 ? L.T("Početak pisanja", "Početak pisanja", "Writing started") : L.T("Novo pisanje u dokumentu", "Novo pisanje u dokumentu", "New writing in the document"));
            writingSessionLogged = true;
        }
        previousLength = editor.TextLength;
        previousText = newText;
        var wasSaved = !modified;
        modified = true;
        // The title is updated only on the first change after a save, when the modified flag
        // flips.
        if (wasSaved) UpdateTitle();
        ScheduleDocumentRefresh();
        // Cleared so that a later programmatic change, with no keystroke before it, uses the full
        // comparison.
        simpleEditPending = false;
    }

    /// <summary>
    /// Restarting the timer postpones the refresh until typing pauses. Longer texts wait longer:
    /// 1200 at 250000 characters or more, 900 at 75000 or more, otherwise 500.
    /// </summary>
    private void ScheduleDocumentRefresh()
    {
        documentRefreshTimer.Stop();
        documentRefreshTimer.Interval = editor.TextLength >= 250000 ? 1200 : editor.TextLength >= 75000 ? 900 : 500;
        documentRefreshTimer.Start();
    }

    /// <summary>
    /// Works out one edit as a start position, a removed count and an added count. It records them
    /// for inline formatting, then moves every position-based metadata item through that edit.
    /// Anchored comments and footnotes whose anchor text has vanished are collected for deferred
    /// cleanup.
    /// </summary>
    private void UpdateMetadataForEdit(string oldText, string newText)
    {
        int start;
        int removed;
        int added;
        var delta = newText.Length - oldText.Length;
        // When a keystroke with no selection changed the length by one or two, the edit is placed
        // at the caret recorded in EditorKeyDown. A prefix comparison would put it after any run
        // of equal characters: typing "a" at 0 in "aa" compares as an insert at 2. Backspace moves
        // the start back by the removed count, so Backspace at caret 7 removing one character
        // gives start 6.
        if (simpleEditPending && Math.Abs(delta) <= 2 && delta != 0)
        {
            added = Math.Max(0, delta);
            removed = Math.Max(0, -delta);
            start = added > 0 ? pendingEditStart : pendingEditKey == Keys.Back ? Math.Max(0, pendingEditStart - removed) : pendingEditStart;
            start = Math.Max(0, Math.Min(start, oldText.Length));
        }
        else
        {
            start = 0;
            // Otherwise the common prefix and, within the rest, the common suffix are skipped. For
            // "cat" to "cart" the prefix is "ca" (start 2) and the suffix is "t" (end 1), giving
            // removed 0 and added 1.
            var commonLength = Math.Min(oldText.Length, newText.Length);
            while (start < commonLength && oldText[start] == newText[start]) start++;
            var end = 0;
            // The suffix scan is bounded by start on both strings so prefix and suffix never
            // overlap.
            while (end < oldText.Length - start && end < newText.Length - start &&
                   oldText[oldText.Length - 1 - end] == newText[newText.Length - 1 - end]) end++;
            removed = oldText.Length - start - end;
            added = newText.Length - start - end;
        }
        var oldEnd = start + removed;
        delta = added - removed;
        lastEditStart = start;
        lastEditRemoved = removed;
        lastEditAdded = added;
        // No net change, for example a character replaced by the same one, leaves all metadata
        // untouched.
        if (removed == 0 && added == 0) return;
        // Text inserted at the end of a heading, word style or chapter joins it unless it holds a
        // line break, which starts the next paragraph; a note's marker never takes text typed after it.
        var endGrows = removed == 0 && newText.IndexOf('\n', start, added) < 0;
        foreach (var note in meta.comments.Concat(meta.footnotes).ToList())
        {
            var annotationStart = note.start;
            // Notes are treated as at least one character long, so a zero-length note still has a
            // position to move or overlap.
            var annotationLength = Math.Max(1, note.length);
            // When characters are removed, any comment or footnote overlapping the deletion is
            // dropped from both lists.
            if (!TransformRange(ref annotationStart, ref annotationLength, start, oldEnd, added, delta, removed > 0, false)) { meta.comments.Remove(note); meta.footnotes.Remove(note); continue; }
            note.start = annotationStart;
            note.length = Math.Max(1, annotationLength);
        }
        foreach (var heading in meta.headings.ToList())
        {
            var markerStart = heading.start;
            var markerLength = heading.length;
            // Headings and word styles are never dropped for overlap; they are dropped only when
            // their length reaches zero.
            if (!TransformRange(ref markerStart, ref markerLength, start, oldEnd, added, delta, false, endGrows) || markerLength <= 0) meta.headings.Remove(heading);
            else { heading.start = markerStart; heading.length = markerLength; }
        }
        if (meta.wordStyles == null) meta.wordStyles = new List<WordStyleSpan>();
        foreach (var span in meta.wordStyles.ToList())
        {
            var spanStart = span.start;
            var spanLength = span.length;
            if (!TransformRange(ref spanStart, ref spanLength, start, oldEnd, added, delta, false, endGrows) || spanLength <= 0) meta.wordStyles.Remove(span);
            else { span.start = spanStart; span.length = spanLength; }
        }
        foreach (var chapter in meta.chapters.ToList())
        {
            var chapterStart = chapter.start;
            var chapterLength = chapter.length;
            // Chapters, like notes, are dropped when a deletion overlaps them.
            if (!TransformRange(ref chapterStart, ref chapterLength, start, oldEnd, added, delta, removed > 0, endGrows) || chapterLength <= 0) meta.chapters.Remove(chapter);
            else { chapter.start = chapterStart; chapter.length = chapterLength; }
        }
        foreach (var table in meta.tables.ToList())
        {
            int tableStart = table.start;
            var tableEnd = tableStart + Math.Max(1, table.length);
            // Unlike TransformRange, text inserted exactly at a table's start stays inside the
            // table, because the start is kept when nothing is removed. A start or end inside the
            // removed range snaps to the end of the inserted text. A table whose end falls at or
            // before its start is removed.
            var newTableStart = tableStart < start || start == tableStart && removed == 0 ? tableStart : tableStart >= oldEnd ? tableStart + delta : start + added;
            var newTableEnd = tableEnd <= start ? tableEnd : tableEnd >= oldEnd ? tableEnd + delta : start + added;
            if (newTableEnd <= newTableStart) meta.tables.Remove(table);
            else { table.start = newTableStart; table.length = newTableEnd - newTableStart; }
        }
        if (meta.bookmarks == null) meta.bookmarks = new List<BookmarkInfo>();
        foreach (var bookmark in meta.bookmarks)
        {
            // A bookmark after the edit shifts by delta, and a bookmark inside the replaced range
            // moves to the end of the inserted text. An insertion exactly at the bookmark also
            // moves it, because there oldEnd equals its position. The result is clamped to the new
            // text length.
            if (bookmark.position >= oldEnd) bookmark.position = Math.Max(0, bookmark.position + delta);
            else if (bookmark.position >= start) bookmark.position = Math.Max(0, start + added);
            bookmark.position = Math.Min(bookmark.position, newText.Length);
        }
        if (removed > 0)
        {
            var orphanedComments = new List<NoteInfo>();
            var orphanedFootnotes = new List<NoteInfo>();
            foreach (var note in meta.comments.ToList())
            {
                // A comment with an anchor counts as orphaned once its trimmed anchor text no
                // longer appears anywhere in the new text.
                if (!string.IsNullOrWhiteSpace(note.anchor) && newText.IndexOf(note.anchor.Trim(), StringComparison.CurrentCulture) < 0) { meta.comments.Remove(note); orphanedComments.Add(note); }
            }
            foreach (var note in meta.footnotes.ToList())
            {
                if (!string.IsNullOrWhiteSpace(note.anchor) && newText.IndexOf(note.anchor.Trim(), StringComparison.CurrentCulture) < 0) { meta.footnotes.Remove(note); orphanedFootnotes.Add(note); }
            }
            // Cleanup changes the editor text, so it is posted to run after this TextChanged
            // handler rather than changing the text from inside it.
            if (orphanedComments.Count > 0 || orphanedFootnotes.Count > 0)
                BeginInvoke((MethodInvoker)delegate { CleanupOrphanedAnnotations(orphanedComments, orphanedFootnotes); });
        }
    }

    /// <summary>
    /// Clears the highlight of orphaned comments and deletes the marker text of orphaned footnotes.
    /// Setting loading makes EditorTextChanged skip these edits. The snapshot is re-taken
    /// afterwards so the next diff starts from the cleaned text.
    /// </summary>
    private void CleanupOrphanedAnnotations(IList<NoteInfo> comments, IList<NoteInfo> footnotes)
    {
        if (IsDisposed) return;
        var keep = editor.SelectionStart;
        loading = true;
        foreach (var note in comments)
        {
            if (note.start >= 0 && note.start < editor.TextLength)
            {
                editor.Select(note.start, Math.Min(note.length, editor.TextLength - note.start));
                editor.SelectionBackColor = editor.BackColor;
            }
        }
        // Footnotes are removed from the highest start down, so each deletion leaves the positions
        // of those still to be removed unchanged. Each deletion moves the stored ranges after it.
        foreach (var note in footnotes.OrderByDescending(n => n.start))
        {
            if (note.start >= 0 && note.start < editor.TextLength)
            {
                var before = editor.Text;
                editor.Select(note.start, Math.Min(note.length, editor.TextLength - note.start));
                editor.SelectedText = "";
                UpdateMetadataForEdit(before, editor.Text);
            }
        }
        // The caret returns to its previous offset, clamped to the shortened text.
        editor.Select(Math.Min(keep, editor.TextLength), 0);
        loading = false;
        previousText = editor.Text;
        previousLength = editor.TextLength;
        modified = true;
        RefreshPageMap();
        UpdateTitle();
        UpdateStatus();
        ScheduleWebRefreshFromModel();
    }

    /// <summary>
    /// Moves one range through an edit. A range starting at or after the edit's old end shifts by
    /// delta. A range that contains the edit start, including its own start position, and its end
    /// position where growAtEnd is set, grows or shrinks by delta. A range wholly before the edit
    /// is unchanged. For a range at 10 with length 5: inserting 3 characters at 12 gives length 8;
    /// inserting at 10 moves the start to 13; inserting at 15 gives length 8 only with growAtEnd.
    /// Returns false when the length is no longer positive, or when a removing edit overlaps
    /// the range and removeOnOverlap is set.
    /// </summary>
    private static bool TransformRange(ref int start, ref int length, int editStart, int oldEnd, int inserted, int delta, bool removeOnOverlap, bool growAtEnd)
    {
        var oldAnnotationEnd = start + Math.Max(1, length);
        var overlapsEdit = oldEnd > editStart && editStart < oldAnnotationEnd && oldEnd > start;
        if (overlapsEdit && removeOnOverlap) return false;
        if (start >= oldEnd) start = Math.Max(0, start + delta);
        else if (editStart >= start && (editStart < oldAnnotationEnd || growAtEnd && editStart == oldAnnotationEnd)) length = Math.Max(0, length + delta);
        return length > 0;
    }

    /// <summary>
    /// On every caret or selection move, this updates the table context and queues a cell
    /// announcement. It also notes page and line changes and restarts the annotation delay, then
    /// syncs the page editor, web view, heading and formatting state.
    /// </summary>
    private void EditorSelectionChanged(object? sender, EventArgs e)
    {
        var caret = editor.SelectionStart;
        var line = editor.GetLineFromCharIndex(caret);
        var tableContext = "";
        var tableMarker = "";
        bool moveCell = false;
        var table = TableAt(caret);
        var row = 0;
        var col = 0;
        if (table != null && TableCellAt(table, caret, out row, out col))
        {
            // A cell is keyed by table start, row and column, so only an actual change of cell
            // queues an announcement. The tableMoveAnnounced flag suppresses the announcement for
            // one move, and it is cleared right after.
            var cell = table.start + ":" + row + ":" + col;
            tableContext = TableCellDescription(table, row, col, true); tableMarker = "tbl r" + (row + 1) + " c" + (col + 1);
            moveCell = !tableMoveAnnounced && cell != lastTableCellKey;
            lastTableCellKey = cell;
        }
        else lastTableCellKey = null;
        tableMoveAnnounced = false;
        pendingTableMarker = moveCell && !loading ? TableCellDescription(table, row, col, false) : null;
        pendingTableBraille = pendingTableMarker == null ? null : "msg " + tableMarker;
        editor.SetSemanticContext(tableContext, tableMarker, false);
        var pageIndex = pageMap.PageAt(caret);
        if (!loading && pageIndex != lastAnnouncedPage)
        {
            lastAnnouncedPage = pageIndex;
            NotePageChange(pageIndex);
        }
        if (!loading && line != lastAnnouncedLine)
        {
            lastAnnouncedLine = line;
            // The line bell rings only when the line changed during a typing edit such as Enter,
            // not during plain caret movement.
            if (settings.announceNewLine && typingEditPending) typingSoundPlayer.PlayLineBell();
        }
        annotationTimer.Stop();
        // Restarting the timer means annotations are looked up only after the caret stays in one
        // place; no lookup is scheduled while loading.
        if (!loading) annotationTimer.Start();
        PositionPageEditor();
        SetWebSelectionFromModel();
        UpdateHeadingContext();
        if (!loading && !editingInlineMarkup) RefreshInlineMenuState();
        SignalFormattingAtCaret();
        FlushPageMarker();
    }

    /// <summary>
    /// Announces the comment, footnote and revision under the caret, each only when its id differs
    /// from the one last announced.
    /// </summary>
    private void AnnotationTimerTick(object? sender, EventArgs e)
    {
        annotationTimer.Stop();
        var caret = editor.SelectionStart;
        var comment = settings.announceComments ? CommentCovering(caret) : null;
        var footnote = FindNoteAt(caret, false);
        var revision = settings.announceRevisions ? RevisionCovering(caret) : null;
        var commentId = comment?.id ?? -1;
        var footnoteId = footnote?.id ?? -1;
        var revisionId = revision?.id ?? -1;
        if (commentId < 0 && footnoteId < 0 && revisionId < 0)
        {
            // Leaving all annotations resets the memory, so returning to the same annotation
            // announces it again.
            lastCommentAnnouncement = lastFootnoteAnnouncement = lastRevisionAnnouncement = -1;
            return;
        }
        var commentChanged = commentId >= 0 && commentId != lastCommentAnnouncement;
        var footnoteChanged = footnoteId >= 0 && footnoteId != lastFootnoteAnnouncement;
        var revisionChanged = revisionId >= 0 && revisionId != lastRevisionAnnouncement;
        lastCommentAnnouncement = commentId;
        lastFootnoteAnnouncement = footnoteId;
        lastRevisionAnnouncement = revisionId;
        if (!commentChanged && !footnoteChanged && !revisionChanged) return;
        var text = new StringBuilder();
        if (comment != null)
        {
            if (commentChanged)
            {
                text.Append(CommentKindAnnouncement(comment) + " " +
                            L.T("Tekst komentara je: ", "Tekst komentara je: ", "The comment text is: ") +
                            SpokenText(comment.text));
                text.Append(RepliesAnnouncement(comment) + " ");
                formattingCues.PlayComment();
            }
        }
        string sentence;
        if (footnote != null)
        {
            if (footnoteChanged)
            {
                sentence = !string.IsNullOrWhiteSpace(footnote.anchor) ? footnote.anchor : SentenceAt(caret);
                if (!string.IsNullOrWhiteSpace(sentence)) text.Append(sentence.Trim() + " ");
                text.Append(L.T("Ima fusnotu. Tekst fusnote je: ", "Ima fusnotu. Tekst fusnote je: ", "Has a footnote. The footnote text is: ") + SpokenText(footnote.text) + " ");
            }
        }
        if (revision != null && revisionChanged)
        {
            text.Append(DescribeRevision(revision, false));
            // The revision cue plays only when no comment cue was just played, so two cues never
            // sound together.
            if ((comment == null || !commentChanged)) formattingCues.PlayRevision();
        }
        var output = text.ToString().Trim();
        if (output.Length == 0) return;
        // The marker shows the comment if present, otherwise the footnote, otherwise the revision.
        editor.SetSemanticContext(output, comment != null ? L.T("K", "K", "C") + comment.id : footnote != null ? L.T("F", "F", "F") + footnote.id : L.T("REV", "REV", "REV") + revision.id, true);
        Announce(output);
    }

    /// <summary>
    /// Trims the text and adds a period unless it already ends in ".", "!" or "?", so "Check this"
    /// becomes "Check this.". Empty text stays empty.
    /// </summary>
    private static string SpokenText(string text)
    {
        var trimmed = (text ?? "").Trim();
        return trimmed.Length == 0 || ".!?".IndexOf(trimmed[trimmed.Length - 1]) >= 0 ? trimmed : trimmed + ".";
    }

    private void EditorKeyDown(object sender, KeyEventArgs e)
    {
        NoteCaretKey(e);
        if (!e.Shift || (e.KeyCode != Keys.Up && e.KeyCode != Keys.Down)) ResetLineSelectionTracking();
        // shiftSoundDown keeps auto-repeat from replaying the shift sound while the key is held;
        // EditorKeyUp clears it.
        if (e.KeyCode == Keys.ShiftKey || e.KeyCode == Keys.LShiftKey || e.KeyCode == Keys.RShiftKey)
        {
            if (settings.typewriterSoundEnabled && !shiftSoundDown)
            {
                shiftSoundDown = true;
                typingSoundPlayer.PlayShift(true);
            }
        }
        // Tab inside a table moves between cells instead of inserting a tab, so the keystroke is
        // suppressed.
        if (e.KeyCode == Keys.Tab && HandleTableTab(e.Shift))
        {
            typingEditPending = false;
            e.SuppressKeyPress = true;
            e.Handled = true;
            return;
        }
        typingEditPending = IsTextEditingKey(e);
        // Records the caret and key that UpdateMetadataForEdit uses for its short-edit path. This
        // applies only to text keys with no Ctrl, no Alt and no selection.
        simpleEditPending = typingEditPending && !e.Control && !e.Alt && editor.SelectionLength == 0;
        pendingEditStart = editor.SelectionStart;
        pendingEditKey = e.KeyCode;
    }

    /// <summary>
    /// Any keystroke's pending-edit state ends at key release, so later changes without a keystroke
    /// use the full diff.
    /// </summary>
    private void EditorKeyUp(object? sender, KeyEventArgs e)
    {
        typingEditPending = false;
        simpleEditPending = false;
        pendingCaretUnit = CaretUnit.Character;
        if (e.KeyCode == Keys.ShiftKey || e.KeyCode == Keys.LShiftKey || e.KeyCode == Keys.RShiftKey)
        {
            if (settings.typewriterSoundEnabled && shiftSoundDown) typingSoundPlayer.PlayShift(false);
            shiftSoundDown = false;
        }
    }

    private void EditorKeyPress(object? sender, KeyPressEventArgs e)
    {
        // In dyslexia mode, each typed character or Enter gets a non-italic Verdana of at least 14
        // points. The paragraph is set through RichTextFormatting.SetParagraph with 1.5 and left.
        if (settings.dyslexiaMode && e.KeyChar != '\b' && (!char.IsControl(e.KeyChar) || e.KeyChar == '\r'))
        {
            var font = editor.SelectionFont ?? editor.Font;
            var style = font.Style & ~FontStyle.Italic;
            editor.SelectionFont = SafeFont("Verdana", Math.Max(14F, font.Size), style);
            RichTextFormatting.SetParagraph(editor, 1.5F, "left");
        }
        if (!char.IsControl(e.KeyChar) || e.KeyChar == '\r' || e.KeyChar == '\b') typingEditPending = true;
        PrepareRevisionTyping(e);
        // When spaced writing inserts the character itself, the key is marked handled so it is not
        // typed again. The revision preparation is also cancelled.
        if (spacedWriting && SpacedWritingInput.Insert(editor, e.KeyChar))
        {
            e.Handled = true;
            revisionTypingPrepared = false;
        }
    }
    /// <summary>
    /// Decides whether a key is expected to change text. Alt never counts, and with Ctrl only V and
    /// X count, as paste and cut. Editing keys, letters, digits, numeric keypad keys and OEM
    /// punctuation keys count.
    /// </summary>
    private static bool IsTextEditingKey(KeyEventArgs e)
    {
        if (e.Alt || (e.Control && e.KeyCode != Keys.V && e.KeyCode != Keys.X)) return false;
        if (e.KeyCode == Keys.Back || e.KeyCode == Keys.Delete || e.KeyCode == Keys.Return || e.KeyCode == Keys.Enter || e.KeyCode == Keys.Tab) return true;
        if (e.KeyCode == Keys.Space || (e.KeyCode >= Keys.D0 && e.KeyCode <= Keys.D9) ||
            (e.KeyCode >= Keys.A && e.KeyCode <= Keys.Z) || (e.KeyCode >= Keys.NumPad0 && e.KeyCode <= Keys.Divide)) return true;
        if ((e.KeyCode >= Keys.OemSemicolon && e.KeyCode <= Keys.OemBackslash) || e.KeyCode == Keys.Oem3 ||
            e.KeyCode == Keys.Oem4 || e.KeyCode == Keys.Oem6 || e.KeyCode == Keys.Oem7 || e.KeyCode == Keys.Oem8 ||
            e.KeyCode == Keys.OemBackslash || e.KeyCode == Keys.OemPipe) return true;
        return false;
    }

    private bool HandleTableTab(bool backwards) => MoveTableCellByTab(backwards);

    /// <summary>
    /// Prints a prepared copy of the document, so the editor on screen is not changed. The print
    /// dialog's page range is limited to the copy's own page count. Any error is shown in an alert,
    /// and focus returns to the writing area either way.
    /// </summary>
    private void PrintDocument()
    {
        try
        {
            using var copy = new WordTextBox();
            var printMeta = PreparePrintableDocument(copy);
            using var document = PdfPrinter.CreateDocument(copy, printMeta);
            using var dialog = new PrintDialog { Document = document, UseEXDialog = true, AllowSomePages = true };
            var map = PageMap.Create(copy, printMeta);
            document.PrinterSettings.MinimumPage = 1;
            document.PrinterSettings.MaximumPage = map.Count;
            document.PrinterSettings.FromPage = 1;
            document.PrinterSettings.ToPage = map.Count;
            if (dialog.ShowDialog(this) == DialogResult.OK) document.Print();
        }
        catch (Exception exception)
        {
            AccessibleDialog.Alert(this, L.T("Pogreška ispisa", "Greška pri štampi", "Print error"), exception.Message);
        }
        FocusWritingArea();
    }
}
