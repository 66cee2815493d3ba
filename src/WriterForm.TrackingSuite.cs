/*
 * Runs a scripted self-test of the tracking and accessibility features against the live editor and
 * returns a report of PASS lines and captured readings. The sections run in order and share state.
 * Settings turned on early stay on for later sections, text is reseeded while loading is held, and
 * meta's comments, revisions and headings are cleared between sections. Each check passes a
 * condition and a failure message to WritingTests.Require. The sections cover track changes,
 * comments, formatting speech, tones and braille messages, the formatted text window, the options
 * window, a .docx round trip, headings and Markdown mode.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Printing;
using System.Drawing.Text;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Security.Authentication;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using WeCantSpell.Hunspell;

namespace WriterApp
{
    sealed partial class WriterForm : AccessibleForm
    {
        // Track changes tests: edits are recorded as tracked insertion or deletion.
        internal string TestTracking()
        {
            // CreateControl gives the editor a window handle before any text or selection is set.
            System.Text.StringBuilder report = new System.Text.StringBuilder();
            editor.CreateControl();
            NewDocument(false);
            // A fresh document must have every announcement option off. The assignment below then
            // turns on all of them except line spacing and new-line announcements.
            WritingTests.Require(!settings.announceComments && !settings.announceRevisions
                                 && !settings.formattingSignals && !settings.formattingSounds
                                 && !settings.announceFontChanges && !settings.announceHeadings
                                 && !settings.announceLineSpacing && !settings.announcePageFurniture
                                 && !settings.announceNewLine,
                "An accessibility announcement is on by default.");
            settings.announcePageFurniture = settings.announceHeadings = settings.announceFontChanges
                = settings.formattingSounds = settings.formattingSignals = settings.announceRevisions
                = settings.announceComments = true;
            // typeAt replaces an empty selection at a position. Clearing typingEditPending first
            // makes the insert a non-typing edit, unlike the later typing check, which sets it to
            // true.
            Action<string, int> typeAt = (value, at) =>
            {
                typingEditPending = false;
                editor.Select(at, 0);
                editor.SelectedText = value;
            };
            // deleteAt removes a range by replacing it with an empty string.
            Action<int, int> deleteAt = (at, length) =>
            {
                editor.Select(at, length);
                editor.SelectedText = "";
            };

            // loading is held while the text is seeded, and previousText and previousLength are
            // set from it, so they match the editor before the scripted edits begin.
            loading = true;
            editor.Text = "Prva rečenica ovdje. Druga rečenica.";
            previousText = editor.Text; previousLength = editor.TextLength;
            loading = false;
            // Turns tracking on through the same path as the menu command, which also syncs
            // trackChangesItem.
            ToggleTrackChanges();
            WritingTests.Require(meta.trackChanges && trackChangesItem.Checked,
                "Track changes did not turn on.");
            // Inserting NOVA and a space at 5 must give one insertion spanning 5 to 10, credited
            // to the current author.
            typeAt("NOVA ", 5);
            RevisionInfo insertion = Revisions.Single();
            WritingTests.Require(insertion.kind == "insert" && insertion.start == 5
                                 && insertion.length == 5 && RevisionText(insertion) == "NOVA "
                                 && insertion.author == RevisionAuthor,
                "Insertion was not recorded.");
            // The insertion ends at 10, so TrackRevisionEdit widens it to 6 instead of adding a
            // second revision.
            typeAt("x", 10);     // typing at the end of an insertion extends it
            WritingTests.Require(Revisions.Count == 1 && insertion.length == 6,
                "Typing at the end of an insertion did not extend it.");
            // Index 10 lies inside the insertion, so no deleted text is collected and only the
            // insertion's length drops.
            deleteAt(10, 1);     // deleting own inserted characters removes them
            WritingTests.Require(Revisions.Count == 1 && insertion.length == 5,
                "Deleting own inserted text created a deletion.");
            // ovdje is untracked text, so deleting it leaves the editor without the word and adds
            // a zero-length deletion marker at its old start that keeps the text.
            int position = editor.Text.IndexOf("ovdje");
            deleteAt(position, "ovdje".Length);
            RevisionInfo deletion = Revisions.Single(r => r.kind == "delete");
            WritingTests.Require(deletion.text == "ovdje" && deletion.start == position
                                 && !editor.Text.Contains("ovdje"),
                "Deletion was not recorded outside the text.");
            // The marker sits at the end of the removed range, so the space is prepended and the
            // marker moves back by one.
            deleteAt(position - 1, 1);      // Backspace merges into the deletion
            WritingTests.Require(Revisions.Count(r => r.kind == "delete") == 1
                                 && deletion.text == " ovdje" && deletion.start == position - 1,
                "Backspace did not merge with the deletion.");
            // A caret placed exactly on the marker must find the deletion.
            editor.Select(deletion.start, 0);
            WritingTests.Require(RevisionAt(editor.SelectionStart) == deletion,
                "Deletion is not found at the caret.");
            // Resetting the last announced positions to -1 makes the tick treat the revision under
            // the caret as new; the result lands in status.AccessibleName.
            lastRevisionAnnouncement = lastCommentAnnouncement = lastFootnoteAnnouncement = -1;
            AnnotationTimerTick(null, EventArgs.Empty);
            WritingTests.Require(status.AccessibleName.Contains("Izbrisano")
                                 && status.AccessibleName.Contains("ovdje"),
                "Deletion was not announced: " + status.AccessibleName);
            report.AppendLine("RevisionAnnouncement=" + status.AccessibleName);
            // Reading a line with changes: the markers guard both the inserted text and the
            // deleted text, and say whose change it is.
            string revisedLine = UnitAnnouncement(CaretUnit.Paragraph, 0) ?? "";
            WritingTests.Require(revisedLine.StartsWith("Prva Početak umetnutog teksta, autor " + RevisionAuthor
                                 + ", NOVA Kraj umetnutog teksta, rečenica Ovdje je izbrisano: ovdje, autor ")
                                 && revisedLine.EndsWith(RevisionAuthor + ". Druga rečenica."),
                "A line with changes is not read with its change markers: " + revisedLine);
            report.AppendLine("RevisionLine=" + revisedLine);
            // The change list says what was changed and where it is (page, line, sentence).
            string deletedPlace = DescribeRevisionPlace(deletion, false);
            string insertedPlace = DescribeRevisionPlace(insertion, false);
            WritingTests.Require(deletedPlace.StartsWith("Izbrisano „ovdje“, stranica 1, redak 1."
                                 + " Bilo je između „Prva NOVA rečenica“ i „. Druga rečenica.“"),
                "The change list does not say where text was deleted: " + deletedPlace);
            WritingTests.Require(insertedPlace.StartsWith("Umetnuto „NOVA“, stranica 1, redak 1."
                                 + " U rečenici „Prva NOVA rečenica."),
                "The change list does not say where text was inserted: " + insertedPlace);
            report.AppendLine("RevisionListEntries=" + deletedPlace + " | " + insertedPlace);
            // At this point the summary counts exactly one insertion and one deletion.
            WritingTests.Require(RevisionSummary().Contains("Umetanja: 1") && RevisionSummary().Contains("Brisanja: 1"),
                "Revision summary is wrong: " + RevisionSummary());
            // Both revisions go: the inserted text is taken out and the deleted text is put back,
            // leaving no revision.
            ResolveAll(false);      // Reject all: restore the original text
            WritingTests.Require(editor.Text == "Prva rečenica ovdje. Druga rečenica."
                                 && Revisions.Count == 0,
                "Rejecting all changes did not restore the text: " + editor.Text);
            // The retyping moves the new deletion marker from where to where + 5, where it matches
            // the typed text and is cancelled.
            int where = editor.Text.IndexOf("Druga");       // delete non-inserted text, then restore it by typing
            deleteAt(where, 5); typeAt("Druga", where);
            WritingTests.Require(editor.Text == "Prva rečenica ovdje. Druga rečenica."
                                 && Revisions.Count == 0,
                "Restoring deleted text (undo) left a revision.");
            // A fresh insertion at 4 is accepted, so its text stays and the revision disappears.
            typeAt(" zadržano", 4);
            ResolveRevision(Revisions.Single(), true);
            WritingTests.Require(editor.Text.StartsWith("Prva zadržano") && Revisions.Count == 0,
                "Accepting an insertion failed.");
            // With tracking off and no revisions left, TrackRevisionEdit returns before remapping,
            // so the typed y records nothing.
            ToggleTrackChanges();
            typeAt("y", 0);         // tracking off: no revisions
            WritingTests.Require(Revisions.Count == 0 && !meta.trackChanges,
                "Edits were recorded with tracking off.");
            report.AppendLine("PASS: track changes records, merges, announces, accepts and rejects insertions and deletions.");
            // Comments: announced when the caret enters one, not repeated, read on the line,
            // listed and navigable, and leading the context menu.
            loading = true;
            // Comments and revisions are cleared so only the two comments added next exist: one on
            // the first word and one on a two-word span.
            editor.Text = "Riječ ima komentar. Ovdje je duži tekst s komentarom.";
            previousText = editor.Text; previousLength = editor.TextLength;
            meta.comments.Clear(); meta.revisions.Clear();
            loading = false;
            // Selecting the first five letters makes the first comment cover exactly one word.
            editor.Select(0, 5);
            InsertCommentForTest("Provjeri riječ.");      // on the word
            int span = editor.Text.IndexOf("duži tekst");
            editor.Select(span, "duži tekst".Length);
            InsertCommentForTest("Provjeri tekst.");      // on the text after it
            // Caret position 2 is inside the word comment, so the tick must report a word comment
            // together with its text.
            editor.Select(2, 0);
            lastCommentAnnouncement = lastFootnoteAnnouncement = lastRevisionAnnouncement = -1;
            AnnotationTimerTick(null, EventArgs.Empty);
            WritingTests.Require(status.AccessibleName.StartsWith("Riječ ima komentar.")
                                 && status.AccessibleName.Contains("Provjeri riječ."),
                "Word comment announcement is wrong: " + status.AccessibleName);
            report.AppendLine("WordCommentAnnouncement=" + status.AccessibleName);
            // Moving into the second comment with only the comment position reset must report a
            // text comment, not a word comment.
            editor.Select(span + 2, 0);
            lastCommentAnnouncement = -1;
            AnnotationTimerTick(null, EventArgs.Empty);
            WritingTests.Require(status.AccessibleName.StartsWith("Tekst ima komentar."),
                "Text comment announcement is wrong: " + status.AccessibleName);
            report.AppendLine("TextCommentAnnouncement=" + status.AccessibleName);
            string heardComment = status.AccessibleName;
            // Clearing the status and ticking again while still inside the same comment must
            // produce nothing.
            Announce("");                         // staying in it: not announced again
            AnnotationTimerTick(null, EventArgs.Empty);
            WritingTests.Require(status.AccessibleName == "",
                "The same comment was announced again without leaving it.");
            // AddAnnotationContextCommands inserted these three items at the top of the context
            // menu.
            WritingTests.Require(ReferenceEquals(editorContext.Items[0], replyCommentContext)
                                 && ReferenceEquals(editorContext.Items[1], showCommentContext)
                                 && ReferenceEquals(editorContext.Items[2], deleteCommentContext),
                "Comment commands are not first in the context menu.");
            // From 0, inside the first comment, the next comment is the two-word span, announced
            // as the second of two.
            editor.Select(0, 0); MoveComment(true);
            WritingTests.Require(editor.SelectionStart == span
                                 && status.AccessibleName.Contains("Komentar 2 od 2"),
                "Next comment navigation failed: " + status.AccessibleName);
            // Entering a comment letter by letter is spoken once.
            Action<int> moveTo = at =>
            {
                typingEditPending = false; lastCueTextVersion = textVersion;
                pendingCaretUnit = CaretUnit.Character; editor.Select(at, 0);
                if (lastCuePosition != at) SignalFormattingAtCaret(); FlushFormatSpeech();
            };
            // The moves to 6 and then 5 stay outside the word comment, which covers indices 0 to
            // 4. The move to 4 enters it and must add exactly one utterance carrying the comment
            // text.
            moveTo(6);
            moveTo(5);
            int cuesBefore = EditorSpeech.Sequence;
            moveTo(4);
            WritingTests.Require(EditorSpeech.Sequence == cuesBefore + 1
                                 && EditorSpeech.Last.StartsWith("Riječ ima komentar. č. Tekst komentara je: Provjeri riječ."),
                "Entering a comment letter by letter was not spoken: " + EditorSpeech.Last);
            // Position 5 is the space right after the commented word.
            moveTo(5);                                  // leaving it too: announced at once
            WritingTests.Require(EditorSpeech.Last == "Kraj komentara. razmak.",
                "Leaving a comment letter by letter was not spoken: " + EditorSpeech.Last);
            report.AppendLine("CommentLetters=" + EditorSpeech.Last);
            // Reading a whole line: the comment markers guard the commented word and text.
            string commentedLine = UnitAnnouncement(CaretUnit.Paragraph, 0) ?? "";
            WritingTests.Require(commentedLine == "Početak komentara, Riječ Kraj komentara, komentar glasi: Provjeri riječ."
                                 + " ima komentar. Ovdje je Početak komentara, duži tekst Kraj komentara,"
                                 + " komentar glasi: Provjeri tekst. s komentarom.",
                "A line with comments is not read with its comment markers: " + commentedLine);
            report.AppendLine("CommentLine=" + commentedLine);
            // The comment list says what the comment refers to and where it is.
            string commentEntry = DescribeCommentPlace(meta.comments.OrderBy(n => n.start).Last(), false);
            WritingTests.Require(commentEntry == "Komentar na tekst „duži tekst“, stranica 1, redak 1,"
                                 + " u rečenici „Ovdje je duži tekst s komentarom.“",
                "The comment list does not say what the comment refers to: " + commentEntry);
            report.AppendLine("CommentListEntry=" + commentEntry);
            report.AppendLine("PASS: comments announce word or text, are not repeated, navigate and lead the context menu.");
            // Bold, italic and underline: a change is spoken once while entering the text
            // (every letter within it stays silent) and once on leaving it, together with a
            // font change.
            loading = true;
            // Three runs are seeded: plain Arial at the minimum display size, sve in bold, italic
            // and underline, and a 16-point Times New Roman run.
            editor.Clear();
            editor.SelectionFont = SafeFont("Arial", MinimumDisplayFontSize, FontStyle.Regular);
            editor.AppendText("obično ");
            editor.SelectionFont = SafeFont("Arial", MinimumDisplayFontSize, FontStyle.Bold | FontStyle.Italic | FontStyle.Underline);
            editor.AppendText("sve");
            editor.SelectionFont = SafeFont("Times New Roman", 16f, FontStyle.Regular);
            editor.AppendText(" drugi");
            previousText = editor.Text; previousLength = editor.TextLength;
            meta.comments.Clear();
            loading = false;
            // The caret is parked at 1 so the probe can be checked for leaving the selection
            // untouched.
            editor.Select(1, 0);
            FontStyle style;
            string probedName;
            float probedSize;
            // RichTextFormatProbe reads the style, font name and size at a given index.
            bool probed = RichTextFormatProbe.TryRead(editor, editor.Text.IndexOf("sve"),
                                                      out style, out probedName, out probedSize);
            WritingTests.Require(probed && style == (FontStyle.Bold | FontStyle.Italic | FontStyle.Underline)
                                 && probedName == "Arial"
                                 && Math.Abs(probedSize - MinimumDisplayFontSize) < 0.1,
                "Formatting probe failed: " + style + " " + probedName + " " + probedSize);
            WritingTests.Require(editor.SelectionStart == 1 && editor.SelectionLength == 0,
                "Formatting probe moved the selection.");
            // StyleTransition names only the styles that differ, each switched on or off, and
            // returns an empty string when nothing changes.
            WritingTests.Require(StyleTransition(FontStyle.Regular, FontStyle.Bold | FontStyle.Italic) == "Bold on, italic on."
                                 && StyleTransition(FontStyle.Bold | FontStyle.Underline, FontStyle.Regular) == "Bold off, underline off."
                                 && StyleTransition(FontStyle.Bold, FontStyle.Bold) == "",
                "Formatting announcement text is wrong.");
            // moveAt is moveTo without a navigation unit and without flushing, so each check
            // decides when queued speech is spoken.
            Action<int> moveAt = at =>
            {
                typingEditPending = false; lastCueTextVersion = textVersion;
                editor.Select(at, 0);
                if (lastCuePosition != at) SignalFormattingAtCaret();
            };
            // Spoken markers and font changes are on and tones are off. Clearing
            // lastFontDescription and lastFormatStyle lets the move to 0 set a baseline, and
            // counting starts after it.
            settings.announceFontChanges = settings.formattingSignals = true;
            settings.formattingSounds = false;
            lastFontDescription = null; lastFormatStyle = null;
            moveAt(0);
            int cuesBase = EditorSpeech.Sequence;
            // Entering sve must give exactly one utterance: the three styles switched on, followed
            // by the letter.
            moveAt(editor.Text.IndexOf("sve"));
            FlushFormatSpeech();
            WritingTests.Require(EditorSpeech.Sequence == cuesBase + 1
                                 && EditorSpeech.Last == "Bold on, italic on, underline on. s.",
                "Entering formatted text was not spoken: " + EditorSpeech.Last);
            report.AppendLine("FormattingOn=" + EditorSpeech.Last);
            moveAt(editor.Text.IndexOf("sve") + 1);       // inside the word: nothing is repeated
            FlushFormatSpeech();
            WritingTests.Require(EditorSpeech.Sequence == cuesBase + 1,
                "Formatting was repeated inside the same word.");
            // Leaving for drugi switches the three styles off and adds the font change, and the
            // same text must also appear in status.
            moveAt(editor.Text.IndexOf("drugi"));
            FlushFormatSpeech();
            WritingTests.Require(EditorSpeech.Last == "Bold off, italic off, underline off. Font Times New Roman 16. d."
                                 && status.AccessibleName == EditorSpeech.Last,
                "Leaving formatting or the font change was not spoken by the editor: " + EditorSpeech.Last);
            report.AppendLine("FormattingOffAndFont=" + EditorSpeech.Last);
            // Reading a line with formatting: the markers go before and after the formatted
            // text. Reading a word with formatting: marked too.
            string formattedLine = UnitAnnouncement(CaretUnit.Paragraph, 0);
            string formattedWord = UnitAnnouncement(CaretUnit.Word, editor.Text.IndexOf("sve"));
            WritingTests.Require(formattedLine == "obično Bold on, italic on, underline on sve Bold off, italic off,"
                                 + " underline off, font Times New Roman 16, drugi.",
                "A line is not read with formatting markers before and after the formatted text: " + formattedLine);
            WritingTests.Require(formattedWord == "Bold on, italic on, underline on sve Bold off, italic off, underline off.",
                "A word is not read with formatting markers: " + formattedWord);
            WritingTests.Require(UnitAnnouncement(CaretUnit.Word, 0) == null,
                "A word without markers was read again.");
            report.AppendLine("FormattingLine=" + formattedLine);
            report.AppendLine("FormattingWord=" + formattedWord);
            // Match surrounding font gives the selection the font of the text around it.
            editor.Select(editor.Text.IndexOf("drugi"), 5);
            MatchSurroundingFont();
            bool matched = RichTextFormatProbe.TryRead(editor, editor.Text.IndexOf("drugi"),
                                                       out style, out probedName, out probedSize)
                           && probedName == "Arial" && Math.Abs(probedSize - MinimumDisplayFontSize) < 0.1;
            WritingTests.Require(matched,
                "Match surrounding font failed: " + probedName + " " + probedSize);
            // Typing does not speak formatting announcements.
            moveAt(editor.TextLength);
            cuesBase = EditorSpeech.Sequence;
            typingEditPending = true; editor.SelectedText = "z";
            FlushFormatSpeech();
            WritingTests.Require(EditorSpeech.Sequence == cuesBase,
                "Typing spoke formatting announcements.");
            // Bold is announced around the word it belongs to, a font change before the
            // text it belongs to.
            loading = true;
            // New content for placement checks: bold Marko, a plain run, a line break, a 15-point
            // sentence, and a return to the minimum size.
            editor.Clear();
            editor.SelectionFont = SafeFont("Arial", MinimumDisplayFontSize, FontStyle.Bold);
            editor.AppendText("Marko");
            editor.SelectionFont = SafeFont("Arial", MinimumDisplayFontSize, FontStyle.Regular);
            editor.AppendText(" živi sam.\nUvod. ");
            editor.SelectionFont = SafeFont("Arial", 15, FontStyle.Regular);
            editor.AppendText("Život je san.");
            editor.SelectionFont = SafeFont("Arial", MinimumDisplayFontSize, FontStyle.Regular);
            editor.AppendText(" I dalje.");
            previousText = editor.Text; previousLength = editor.TextLength;
            loading = false;
            // Bold markers must enclose just the bold word, and each font change must be named
            // just before the text set in that font.
            string userMarkedLine = UnitAnnouncement(CaretUnit.Paragraph, 0);
            string userFontLine = UnitAnnouncement(CaretUnit.Paragraph, editor.Text.IndexOf("Uvod"));
            WritingTests.Require(userMarkedLine == "Bold on Marko Bold off živi sam.",
                "Bold is not announced around the word it belongs to: " + userMarkedLine);
            WritingTests.Require(userFontLine == "Uvod. Font Arial 15, Život je san. Font Arial 12, I dalje.",
                "Font changes are not announced before the text they belong to: " + userFontLine);
            report.AppendLine("UserExamples=" + userMarkedLine + " | " + userFontLine);
            int spokenUpToNow = EditorSpeech.Sequence;
            // NvdaCaretKey.Invoke returns a request number. The next move publishes a reading that
            // starts with that number in CaretReading and in the accessibility Help, while
            // EditorSpeech stays unchanged. Request 4 puts the paragraph reading in the fourth
            // tab-separated field.
            int paragraphRequest = editor.NvdaCaretKey.Invoke(4);
            moveAt(editor.Text.IndexOf("Uvod"));
            FlushFormatSpeech();
            string paragraphReading = editor.CaretReading;
            WritingTests.Require(paragraphRequest > 0
                                 && paragraphReading == paragraphRequest + "\t\t\t" + userFontLine
                                 && editor.AccessibilityObject.Help == paragraphReading && EditorSpeech.Sequence == spokenUpToNow,
                "The line reading was not published for NVDA: " + paragraphReading);
            // Request 1 publishes only the letter's markers, here Bold on in the second
            // tab-separated field.
            int characterRequest = editor.NvdaCaretKey.Invoke(1);
            moveAt(0);
            FlushFormatSpeech();
            WritingTests.Require(editor.CaretReading == characterRequest + "\tBold on.\t\t"
                                 && EditorSpeech.Sequence == spokenUpToNow,
                "The letter markers were not published for NVDA: " + editor.CaretReading.Replace('\t', '|'));
            // Position 2 is inside the bold word and has no markers, so nothing is spoken.
            moveAt(2);                          // without markers: nothing is spoken
            FlushFormatSpeech();
            WritingTests.Require(EditorSpeech.Sequence == spokenUpToNow, "A move without markers was spoken.");
            report.AppendLine("NvdaReading=" + editor.CaretReading.Replace('\t', '|'));
            report.AppendLine("PASS: formatting probe, Bold/Italic/Underline on and off, font change spoken by the editor and font matching.");
            // Bold, italic and underline as tones around the formatted text, with braille
            // messages for formatting and fonts.
            settings.formattingSounds = true;
            // With both spoken markers and tones on, the line keeps its words and carries two tone
            // cues; StripCues removes the cues and ParseCues counts them.
            string toneLine = UnitAnnouncement(CaretUnit.Paragraph, 0);
            WritingTests.Require(StripCues(toneLine) == "Bold on Marko Bold off živi sam."
                                 && ParseCues(toneLine).Count == 2, "With words and tones on, both are not announced: " + StripCues(toneLine));
            // With tones alone, spoken markers give way to cue marks around the word,
            // caretHasWords is false, and braille gets a short msg b message.
            settings.formattingSignals = false;         // tones alone: no spoken markers
            // showCues swaps the cue delimiters for brackets so the expected strings can be
            // written out plainly.
            Func<string, string> showCues = value => (value ?? "").Replace(CueStart, '[').Replace(CueEnd, ']');
            string soundOnlyLine = UnitAnnouncement(CaretUnit.Paragraph, 0);
            string soundOnlyBraille = CaretBraille;
            WritingTests.Require(showCues(soundOnlyLine) == "[220:90] Marko [165:50] živi sam."
                                 && !caretHasWords, "Bold tones are not placed around the word: " + showCues(soundOnlyLine));
            WritingTests.Require(soundOnlyBraille == "msg b Marko živi sam.",
                "The braille message for bold is wrong: " + soundOnlyBraille);
            WritingTests.Require(StripCues(soundOnlyLine) == "Marko živi sam." && ParseCues(soundOnlyLine).Count == 2,
                "Tones are not removed from the spoken text: " + StripCues(soundOnlyLine));
            // Reading the font line fills CaretBraille with msg messages that name each font in
            // lower case, followed by its size.
            UnitAnnouncement(CaretUnit.Paragraph, editor.Text.IndexOf("Uvod"));
            WritingTests.Require(CaretBraille == "Uvod. msg arial 15 Život je san. msg arial 12 I dalje.",
                "The braille font message is wrong: " + CaretBraille);
            // No cue string is expected for this transition, and the tone frequencies must rise
            // from bold through italic to underline.
            WritingTests.Require(StyleCues(FontStyle.Regular, FontStyle.Bold | FontStyle.Italic | FontStyle.Underline) == ""
                                 && StyleCueFrequency(FontStyle.Bold) < StyleCueFrequency(FontStyle.Italic)
                                 && StyleCueFrequency(FontStyle.Italic) < StyleCueFrequency(FontStyle.Underline),
                "Tone heights are wrong.");
            // Moving onto a bold line plays its tones without reading it again; entering
            // bold letter by letter plays the bold tone.
            moveAt(editor.Text.IndexOf("Uvod")); FlushFormatSpeech();
            // The style cue and speech counters are saved so the line move can be shown to play
            // its tones once without speaking.
            int cueSequence = formattingCues.StyleSequence, speechSequence = EditorSpeech.Sequence;
            // A line move to the bold line must play both of that line's tone cues and read
            // nothing again.
            pendingCaretUnit = CaretUnit.Line; moveAt(0); FlushFormatSpeech();
            WritingTests.Require(formattingCues.StyleSequence == cueSequence + 1
                                 && formattingCues.LastStyleCues == "220:90 165:50"
                                 && EditorSpeech.Sequence == speechSequence, "Line tones were not played or the line was read again: " + formattingCues.LastStyleCues);
            // After moving to plain text, lastFormatStyle is set to regular, so the move to 2
            // inside the bold word counts as entering bold. That move must give one bold tone, no
            // speech, and the msg b braille message with the letter.
            moveAt(editor.Text.IndexOf("I dalje"));
            lastFormatStyle = FontStyle.Regular;
            moveAt(2); FlushFormatSpeech();
            WritingTests.Require(formattingCues.LastStyleCues == "220:90" && EditorSpeech.Sequence == speechSequence && CaretBraille == "msg b r",
                "Entering bold letter by letter did not play the bold tone: " + formattingCues.LastStyleCues + " " + CaretBraille);
            // The NVDA reading carries the tones and the braille line.
            moveAt(editor.Text.IndexOf("Uvod"));
            // Adding NvdaTonesFlag to the paragraph request adds the cue-marked line and the
            // braille message as extra tab-separated fields.
            int tonesOn = editor.NvdaCaretKey.Invoke(NvdaTonesFlag | 4);
            moveAt(0); FlushFormatSpeech();
            string tonedReading = editor.CaretReading;
            WritingTests.Require(tonedReading == tonesOn + "\t\t\t" + soundOnlyLine + "\tmsg b Marko živi sam."
                                 && EditorSpeech.Sequence == speechSequence,
                "Tones and braille were not published for NVDA: " + showCues(editor.CaretReading).Replace('\t', '|'));
            report.AppendLine("ToneLine=" + showCues(soundOnlyLine) + " | Braille=" + soundOnlyBraille);
            // The formatted text window lists the text with its formatting and comments.
            List<MarkedTextEntry> marked = CollectMarkedText();
            WritingTests.Require(marked.Count == 1
                                 && marked[0].line == "msg b: Marko (podebljano, stranica 1, redak 1)",
                "The formatted text window is wrong: "
                + string.Join(" | ", marked.Select(m => m.line)));
            editor.Select(editor.Text.IndexOf("san"), 3);
            InsertCommentForTest("Lijepo.");
            marked = CollectMarkedText();
            WritingTests.Require(marked.Count == 2
                                 && marked[1].line == "msg cmn: san (komentar: Lijepo., stranica 1, redak 2)"
                                 && marked[1].start == editor.Text.IndexOf("san"),
                "A comment is missing from the formatted text window: "
                + string.Join(" | ", marked.Select(m => m.line)));
            // The braille line now also marks the commented word with msg cmn.
            UnitAnnouncement(CaretUnit.Paragraph, editor.Text.IndexOf("Uvod"));
            WritingTests.Require(CaretBraille == "Uvod. msg arial 15 Život je msg cmn san. msg arial 12 I dalje.",
                "The braille comment message is wrong: " + CaretBraille);
            // Choosing a line picks its entry.
            using (MarkedTextForm form = new MarkedTextForm(marked))
            {
                form.CreateControl();
                string listing = form.ContentForTest;
                form.ChooseLineForTest(1);
                WritingTests.Require(ReferenceEquals(form.Chosen, marked[1])
                                     && listing.StartsWith("msg b: Marko"),
                    "Enter in the formatted text window did not choose the entry.");
            }
            // Accessibility options.
            AppSettings fresh = new AppSettings();
            // A new AppSettings must start with every accessibility option off.
            WritingTests.Require(!fresh.darkMode && !fresh.dyslexiaMode && !fresh.announceNewLine
                && !fresh.typewriterSoundEnabled && !fresh.brailleSoundEnabled && !fresh.announceComments
                && !fresh.announceRevisions && !fresh.formattingSignals && !fresh.formattingSounds
                && !fresh.announceFontChanges && !fresh.announceHeadings && !fresh.announceLineSpacing
                && !fresh.announcePageFurniture,
                "An accessibility option is on by default.");
            // The sound and heading settings are saved here and restored after the window test,
            // and the menu checks are resynced at that point.
            bool typewriter = settings.typewriterSoundEnabled, braille = settings.brailleSoundEnabled;
            bool headingsAnnounced = settings.announceHeadings;
            settings.SetTypewriterSound(false); settings.SetBrailleSound(false);
            settings.announceHeadings = false;
            // The accessibility window lists every option and toggles each with Enter.
            List<AccessibilityOption> all = AccessibilityOptions();
            // The options list must have 13 entries, and the heading and two typing-sound options
            // are looked up by name.
            int headingsIndex = all.FindIndex(o => o.name == "Najavi naslove");
            int typingIndex = all.FindIndex(o => o.name == "Uključi zvuk pisaćeg stroja");
            int brailleIndex = all.FindIndex(o => o.name == "Uključi zvuk brajičnog stroja");
            WritingTests.Require(all.Count == 13 && headingsIndex >= 0
                                 && typingIndex >= 0 && brailleIndex >= 0,
                "The accessibility window does not list every option.");
            // Enter toggles an option in place without closing the window. Turning on the braille
            // sound after the typewriter sound leaves only braille on, so the two exclude each
            // other. Escape closes the window with Cancel.
            using (AccessibilityOptionsForm form = new AccessibilityOptionsForm(all))
            {
                form.CreateControl();
                WritingTests.Require(!form.CheckedForTest(headingsIndex) && !form.CheckedForTest(typingIndex),
                    "The accessibility window does not show the options as off.");
                form.PressForTest(headingsIndex, Keys.Enter);
                WritingTests.Require(settings.announceHeadings && form.CheckedForTest(headingsIndex)
                                     && form.DialogResult == DialogResult.None && !form.IsDisposed,
                    "Enter did not turn the option on in the accessibility window, or closed it.");
                form.PressForTest(headingsIndex, Keys.Enter);
                WritingTests.Require(!settings.announceHeadings && !form.CheckedForTest(headingsIndex),
                    "Enter did not turn the option off in the accessibility window.");
                form.PressForTest(typingIndex, Keys.Enter);              // the two typing sounds
                form.PressForTest(brailleIndex, Keys.Enter);             // cannot be on together
                WritingTests.Require(settings.brailleSoundEnabled && !settings.typewriterSoundEnabled
                                     && form.CheckedForTest(brailleIndex) && !form.CheckedForTest(typingIndex),
                    "The typing sounds in the accessibility window do not exclude each other.");
                form.PressForTest(brailleIndex, Keys.Enter);
                form.PressForTest(0, Keys.Escape);
                WritingTests.Require(form.DialogResult == DialogResult.Cancel,
                    "Escape did not close the accessibility window.");
            }
            settings.SetTypewriterSound(typewriter); settings.SetBrailleSound(braille);
            settings.announceHeadings = headingsAnnounced;
            SyncAccessibilityMenuChecks();
            // Help must describe the accessibility window and its shortcut.
            WritingTests.Require(HelpHtml().Contains("Prozor pristupačnosti") && HelpHtml().Contains("Lijevi Alt+F1"),
                "Help does not describe the accessibility window.");
            // The NVDA add-on address is taken from the downloads page and trusted only on
            // the download server over HTTPS.
            WritingTests.Require(NvdaAddonDownload.FindAddon("<a href=\"writepad_setup_3.0.exe\">x</a>") == null
                && NvdaAddonDownload.FindAddon("<a href=\"Writepad-2.9.9.nvda-addon\">a</a> "
                    + "<a href=\"Writepad-3.0.nvda-addon\">b</a>")
                    == "https://talmeno.eu/wp-content/uploads/2026/09/writepad/Writepad-3.0.nvda-addon"
                && NvdaAddonDownload.IsTrusted("https://talmeno.eu/wp-content/uploads/2026/09/writepad/Writepad-3.0.nvda-addon")
                && !NvdaAddonDownload.IsTrusted("https://talmeno.eu.example.org/wp-content/uploads/2026/09/writepad/Writepad-3.0.nvda-addon")
                && !NvdaAddonDownload.IsTrusted("http://talmeno.eu/wp-content/uploads/2026/09/writepad/Writepad-3.0.nvda-addon"),
                "The NVDA add-on download address is wrong.");
            // Help must also describe the add-on and name its install command.
            WritingTests.Require(HelpHtml().Contains("<h2>Dodatak Writepad za NVDA</h2>")
                && HelpHtml().Contains("Instaliraj dodatak za NVDA"),
                "Help does not describe the NVDA add-on.");
            // Word save/open round trip: tracked changes and comments are kept.
            Func<RevisionInfo, bool> isInsertedUvod = null, isStaroDeletion = null;
            {
                int deletedAt = editor.Text.IndexOf(" I dalje");
                meta.revisions.Clear();
                // Three revisions are seeded directly: an insertion over Uvod, a deletion marker
                // holding staro, and a format revision on the first five letters.
                meta.revisions.Add(new RevisionInfo { id = 1, kind = "insert", start = editor.Text.IndexOf("Uvod"),
                    length = 4, author = "Ana", createdAt = "2026-10-05 10:30" });
                meta.revisions.Add(new RevisionInfo { id = 2, kind = "delete", start = deletedAt, text = "staro",
                    author = "Ana", createdAt = "2026-10-05 10:31" });
                // A formatting change on "Marko" (the first five letters).
                meta.revisions.Add(new RevisionInfo { id = 3, kind = "format", start = 0, length = 5,
                    style = 1, enabled = true, author = "Ana", createdAt = "2026-10-05 10:32" });
                // A reply on the first comment checks that replies survive the file.
                meta.comments[0].replies = new List<string> { "Slažem se." };
                // A unique temporary .docx path keeps runs apart, and the finally block deletes
                // the file.
                string tempPath = Path.Combine(Path.GetTempPath(),
                                               "writepad-revisions-" + Guid.NewGuid().ToString("N") + ".docx");
                try
                {
                    // The comment author set here must appear in comments.xml together with
                    // two-letter initials.
                    DocumentFormats.CommentAuthor = "Ana Anić";
                    DocumentFormats.Save(editor, tempPath, meta);
                    string document, comments;
                    // The saved package is opened as a zip so the body and comment parts can be
                    // read as raw XML.
                    using (ZipArchive archive = ZipFile.OpenRead(tempPath))
                    {
                        using (StreamReader reader = new StreamReader(archive.GetEntry("word/document.xml").Open()))
                            document = reader.ReadToEnd();
                        using (StreamReader reader = new StreamReader(archive.GetEntry("word/comments.xml").Open()))
                            comments = reader.ReadToEnd();
                    }
                    // The body must hold w:ins for the insertion, w:delText for the deleted text,
                    // w:rPrChange for the format change, and comment range start and reference
                    // elements carrying the comment id.
                    WritingTests.Require(document.Contains("<w:ins w:id=") && document.Contains("w:author=\"Ana\"")
                        && document.Contains("<w:delText xml:space=\"preserve\">staro</w:delText>")
                        && document.Contains("<w:rPrChange")
                        && document.Contains("<w:commentRangeStart w:id=\"" + meta.comments[0].id + "\"/>")
                        && document.Contains("<w:commentReference w:id=\"" + meta.comments[0].id + "\"/>"),
                        "Revisions or comments are missing from the Word document.");
                    WritingTests.Require(comments.Contains("w:author=\"Ana Anić\"") && comments.Contains("w:initials=\"AA\"")
                        && comments.Contains("<w:annotationRef/>") && comments.Contains(">Lijepo.<"),
                        "The Word comment is incomplete: " + comments);
                    using (WordTextBox reopened = new WordTextBox())
                    {
                        // Opening the file into a new WordTextBox must restore the same text, the
                        // comment on san with its reply, and all three revisions at their
                        // positions.
                        DocumentMeta loaded = DocumentFormats.Open(reopened, tempPath);
                        NoteInfo note = loaded.comments.SingleOrDefault();
                        WritingTests.Require(reopened.Text == editor.Text && note != null
                            && reopened.Text.Substring(note.start, note.length) == "san" && note.text == "Lijepo."
                            && note.replies.SequenceEqual(new[] { "Slažem se." }),
                            "Comments were not read back from the Word document.");
                        WritingTests.Require(loaded.revisions.Any(isInsertedUvod
                            = r => r.kind == "insert" && reopened.Text.Substring(r.start, r.length) == "Uvod"
                                   && r.author == "Ana")
                            && loaded.revisions.Any(isStaroDeletion
                            = r => r.kind == "delete" && r.text == "staro" && r.start == deletedAt)
                            && loaded.revisions.Any(r => r.kind == "format" && r.style == 1 && r.enabled
                                                        && r.start == 0 && r.length == 5),
                            "Revisions were not read back from the Word document: "
                            + string.Join(", ", loaded.revisions.Select(r => r.kind + "@" + r.start)));
                    }
                }
                finally { try { File.Delete(tempPath); } catch { } meta.revisions.Clear(); }
                report.AppendLine("PASS: Word documents keep comments (author, replies) and "
                                  + "revisions (insertions, deletions, formatting changes) and read them back.");
                // Revisions were already cleared in the finally block; clearing comments here
                // leaves the heading section with neither.
                meta.comments.Clear();
                report.AppendLine("MarkedText=" + string.Join(" | ", marked.Select(m => m.line)));
            }
            report.AppendLine("PASS: bold, italic and underline tones, braille msg messages and the formatted text window.");
            // Headings: a heading paragraph is announced with its level and the braille marks
            // h1-h6, also when the caret enters it letter by letter.
            loading = true;
            // Three paragraphs are seeded, and the first and last are registered in meta.headings
            // as level 1 and level 2 ranges.
            editor.Clear();
            editor.SelectionFont = SafeFont("Arial", MinimumDisplayFontSize, FontStyle.Regular);
            editor.AppendText("Uvod\nTekst ovdje.\nDrugi dio");
            previousText = editor.Text; previousLength = editor.TextLength;
            meta.headings.Clear();
            meta.headings.Add(new HeadingInfo { start = 0, length = 4, level = 1 });
            meta.headings.Add(new HeadingInfo { start = editor.Text.IndexOf("Drugi"), length = 9, level = 2 });
            meta.comments.Clear(); meta.revisions.Clear();
            loading = false;
            settings.announceHeadings = true;
            // caretHeadingLevel is reset to -1 before the headings are read.
            caretHeadingLevel = -1;
            // A heading paragraph is read with its level and mirrored in braille as msg h1 or msg
            // h2; body text returns null.
            string firstHeading = UnitAnnouncement(CaretUnit.Paragraph, 0);
            string firstHeadingBraille = CaretBraille;
            WritingTests.Require(firstHeading == "Heading 1, Uvod." && firstHeadingBraille == "msg h1 Uvod",
                "A heading line is not announced as Heading 1: " + firstHeading + " | " + firstHeadingBraille);
            WritingTests.Require(UnitAnnouncement(CaretUnit.Paragraph, editor.Text.IndexOf("Drugi")) == "Heading 2, Drugi dio."
                                 && CaretBraille == "msg h2 Drugi dio"
                                 && UnitAnnouncement(CaretUnit.Paragraph, editor.Text.IndexOf("Tekst")) == null,
                "Heading 2 or body text is announced wrongly.");
            // Coming from body text, entering the first heading at 1 speaks its level and the
            // letter. A further move to 2 inside it speaks the level again, one utterance per
            // move.
            moveAt(editor.Text.IndexOf("Tekst"));
            FlushFormatSpeech();
            moveAt(1); FlushFormatSpeech();
            WritingTests.Require(EditorSpeech.Last == "Heading 1. v." && CaretBraille == "msg h1 v",
                "Entering a heading letter by letter was not announced: " + EditorSpeech.Last + " | " + CaretBraille);
            int headingLetterSequence = EditorSpeech.Sequence;
            moveAt(2); FlushFormatSpeech();
            WritingTests.Require(EditorSpeech.Sequence == headingLetterSequence + 1
                                 && EditorSpeech.Last == "Heading 1. o." && CaretBraille == "msg h1 o",
                "The heading was not announced on the next move inside it: " + EditorSpeech.Last);
            // With Announce headings off, the heading paragraph gives null; the option is then
            // turned back on.
            settings.announceHeadings = false;
            WritingTests.Require(UnitAnnouncement(CaretUnit.Paragraph, 0) == null,
                "Headings were announced with Announce headings off.");
            settings.announceHeadings = true;
            report.AppendLine("Headings=" + firstHeading + " | " + firstHeadingBraille);
            report.AppendLine("PASS: headings announced as Heading 1-6 with braille msg h1-h6.");
            // The document is reset before Markdown mode is switched on with SetWritingMode(true).
            NewDocument(false);
            // Markdown writing mode reads bold and underline at the caret but announces no formatting.
            SetWritingMode(true);
            loading = true;
            editor.Text = "Tekst **jako** i [ovo]{.underline}.";
            previousText = editor.Text; previousLength = editor.TextLength;
            loading = false;
            // TryReadFormatAt must find bold inside the asterisk markup and underline inside the
            // braced underline markup, yet a paragraph reading must add no formatting markers.
            WritingTests.Require(TryReadFormatAt(editor.Text.IndexOf("jako"), out style, out probedName, out probedSize)
                                 && style == FontStyle.Bold
                                 && TryReadFormatAt(editor.Text.IndexOf("ovo"), out style, out probedName, out probedSize)
                                 && style == FontStyle.Underline,
                "Markdown formatting at the caret is wrong.");
            WritingTests.Require(UnitAnnouncement(CaretUnit.Paragraph, 0) == null,
                "Markdown text was read with formatting announcements.");
            report.AppendLine("PASS: Markdown formatting cues; no formatting announcements in Markdown.");
            // The document is reset again so the test leaves no seeded text behind.
            NewDocument(false);
            return report.ToString();
        }
    }
}
