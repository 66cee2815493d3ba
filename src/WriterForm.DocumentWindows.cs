/*
 * Handles comments and footnotes, two-step keyboard selection, new and merged documents, the save
 * prompt, and switching between several writer windows. Note data is normalized first so that
 * every meta list exists and each note has an anchor sentence, which FindNoteAt uses when offsets
 * no longer match. All deletion paths end in DeleteAnnotation, which resyncs previousText and
 * previousLength with the editor. Opening, merging and closing call ConfirmDiscard first, and
 * merging then calls NewDocument(false) and fills the fresh document with the combined text.
 * Merged files are read on a background worker, and the text is assembled on the UI thread while a
 * modal progress dialog is shown. Cycling and closing act on all undisposed WriterForm instances
 * in Application.OpenForms.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Media;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using WeCantSpell.Hunspell;

namespace WriterApp
{
    internal sealed partial class WriterForm : AccessibleForm
    {
        /// <summary>
        /// Replaces each null collection or settings object in meta with an empty one, so later
        /// code can read counts and loop without null checks, and then fills in per-item defaults.
        /// Missing note anchors are read from the current editor text, so the editor must already
        /// hold the text that the note offsets refer to.
        /// </summary>
        private void NormalizeNoteData()
        {
            if (meta.comments == null)
            {
                meta.comments = new List<NoteInfo>();
            }

            if (meta.footnotes == null)
            {
                meta.footnotes = new List<NoteInfo>();
            }

            if (meta.revisions == null)
            {
                meta.revisions = new List<RevisionInfo>();
            }

            if (meta.headings == null)
            {
                meta.headings = new List<HeadingInfo>();
            }

            if (meta.tables == null)
            {
                meta.tables = new List<TableInfo>();
            }

            if (meta.chapters == null)
            {
                meta.chapters = new List<ChapterInfo>();
            }

            if (meta.chapterDefaults == null)
            {
                meta.chapterDefaults = new ChapterDefaults();
            }

            if (meta.pageNumbers == null)
            {
                meta.pageNumbers = new PageNumberSettings();
            }

            if (meta.headerFooter == null)
            {
                meta.headerFooter = new HeaderFooterSettings();
            }
            // Normalize runs whether the settings object was loaded or just created, so its own
            // defaults hold in both cases.
            meta.headerFooter.Normalize();

            if (meta.activities == null)
            {
                meta.activities = new List<ActivityEntry>();
            }

            // Only two card sizes survive: exactly 1500 is kept and any other value, including 0
            // when the field was never set, becomes 1800. cardWithoutSpaces is always reset to
            // false, and the menu is refreshed so its checked state matches.
            meta.cardCharacters = meta.cardCharacters == 1500 ? 1500 : 1800;
            meta.cardWithoutSpaces = false;
            RefreshCardCalculationMenu();

            foreach (HeadingInfo heading in meta.headings)
            {
                // A heading with no usable spacing takes the document spacing, or 1 when that is
                // also unset. With the document at 1.5 the heading gets 1.5, and with both at 0 it
                // gets 1.
                if (heading.lineSpacing <= 0f)
                {
                    heading.lineSpacing = meta.lineSpacing > 0f ? meta.lineSpacing : 1f;
                }

                if (string.IsNullOrWhiteSpace(heading.alignment))
                {
                    heading.alignment = "left";
                }
            }

            foreach (NoteInfo note in meta.comments.Concat(meta.footnotes))
            {
                if (note.replies == null)
                {
                    note.replies = new List<string>();
                }

                // A blank anchor is rebuilt from the sentence at the note's start. For footnotes
                // the position is one character earlier, so a footnote at start 40 reads the
                // sentence at 39, and Math.Max keeps start 0 at 0.
                if (string.IsNullOrWhiteSpace(note.anchor))
                {
                    note.anchor = SentenceAt(Math.Max(0, note.start - (meta.footnotes.Contains(note) ? 1 : 0)));
                }
            }
        }

        /// <summary>
        /// Tries three matches in order and returns the first hit, or null. First it looks for a
        /// note whose range covers the position, then for any note starting inside the caret's
        /// sentence, then for a note whose stored anchor text equals that sentence. The last step
        /// can still find a note after edits have moved its offsets.
        /// </summary>
        private NoteInfo FindNoteAt(int position, bool comment)
        {
            IEnumerable<NoteInfo> notes = comment ? (IEnumerable<NoteInfo>)meta.comments : meta.footnotes;
            // The range end is inclusive and at least one character past start. Start 10 with
            // length 5 matches positions 10 through 15, and a zero-length note at 10 still matches
            // 10 and 11.
            NoteInfo exact = notes.FirstOrDefault(n => position >= n.start && position <= n.start + Math.Max(1, n.length));
            if (exact != null)
            {
                return exact;
            }

            int sentenceStart;
            int sentenceEnd;
            // Without sentence bounds both sentence-based fallbacks are skipped, so only the exact
            // range match above can succeed.
            if (!SentenceBounds(position, out sentenceStart, out sentenceEnd))
            {
                return null;
            }

            NoteInfo inSentence = notes.FirstOrDefault(n => n.start >= sentenceStart && n.start <= sentenceEnd);
            if (inSentence != null)
            {
                return inSentence;
            }

            // The sentence text is trimmed, and the comparison with the trimmed anchor is
            // case-sensitive under the current culture's rules.
            string sentence = editor.Text.Substring(sentenceStart, sentenceEnd - sentenceStart).Trim();
            return notes.FirstOrDefault(n => !string.IsNullOrEmpty(n.anchor) &&
                string.Equals(n.anchor.Trim(), sentence, StringComparison.CurrentCulture));
        }

        /// <summary>
        /// Alerts when the caret has no note. Otherwise it opens the single-note dialog with
        /// DeleteAnnotation as the delete callback, so a deletion made there updates both the list
        /// and the editor text.
        /// </summary>
        private void ShowAnnotationAtCaret(bool comment)
        {
            NoteInfo note = FindNoteAt(editor.SelectionStart, comment);
            if (note == null)
            {
                AccessibleDialog.Alert(this,
                    comment
                        ? L.T("Prikaži komentar", "Prikaži komentar", "Show comment")
                        : L.T("Prikaži fusnotu", "Prikaži fusnotu", "Show footnote"),
                    comment
                        ? L.T("Na trenutnoj rečenici nema komentara.", "Na trenutnoj rečenici nema komentara.", "There is no comment at the current sentence.")
                        : L.T("Na trenutnoj rečenici nema fusnote.", "Na trenutnoj rečenici nema fusnote.", "There is no footnote at the current sentence."));
                return;
            }

            AnnotationDialogResult result = AnnotationDialogs.ShowOne(
                this, note, comment, (item, itemComment) => DeleteAnnotation(item, itemComment));
            // The document counts as modified only when the dialog reports a change. A change that
            // is not a deletion is announced with the reply message.
            if (result.Changed)
            {
                modified = true;
                UpdateTitle();
                Announce(result.Deleted
                    ? (comment
                        ? L.T("Komentar je izbrisan.", "Komentar je izbrisan.", "Comment deleted.")
                        : L.T("Fusnota je izbrisana.", "Fusnota je izbrisana.", "Footnote deleted."))
                    : L.T("Odgovoreno na komentar.", "Odgovoreno na komentar.", "The comment has been answered."));
            }

            // Focus returns to the writing area whether or not anything changed.
            FocusWritingArea();
        }

        private void ShowAnnotationList(bool comments)
        {
            // The live list from meta is passed rather than a copy, and delete requests come back
            // through the DeleteAnnotation callback.
            bool changed = AnnotationDialogs.ShowList(
                this, comments ? (IList<NoteInfo>)meta.comments : meta.footnotes,
                comments, (item, itemComment) => DeleteAnnotation(item, itemComment));
            if (changed)
            {
                modified = true;
                UpdateTitle();
                Announce(L.T("Bilješke su ažurirane.", "Beleške su ažurirane.", "Notes updated."));
            }

            FocusWritingArea();
        }

        /// <summary>
        /// Does nothing when no note is found at the caret, and deletes only after a Yes answer.
        /// </summary>
        private void DeleteAnnotationAtCaret(bool comment)
        {
            NoteInfo note = FindNoteAt(editor.SelectionStart, comment);
            if (note == null) return;
            string title = comment
                ? L.T("Izbriši komentar", "Izbriši komentar", "Delete comment")
                : L.T("Izbriši fusnotu", "Izbriši fusnotu", "Delete footnote");
            string text = comment
                ? L.T("Želite li izbrisati ovaj komentar?", "Želite li da izbrišete ovaj komentar?", "Do you want to delete this comment?")
                : L.T("Želite li izbrisati ovu fusnotu?", "Želite li da izbrišete ovu fusnotu?", "Do you want to delete this footnote?");
            if (AccessibleDialog.Ask(this, title, text, MessageBoxButtons.YesNo) == DialogResult.Yes) DeleteAnnotation(note, comment);
        }

        /// <summary>
        /// Removes the note from its list and undoes its mark in the editor. A comment only loses
        /// its highlight, because the span's background is set back to the editor's back color. A
        /// footnote has its span of text removed from the document. loading is true while the
        /// editor is edited. previousText and previousLength are then resynced, so the next
        /// comparison starts from the text as it stands after the deletion.
        /// </summary>
        private void DeleteAnnotation(NoteInfo note, bool comment)
        {
            if (note == null) return;
            loading = true;
            if (comment)
            {
                meta.comments.Remove(note);
                // A note whose start lies outside the current text is only dropped from the list.
                // The length is clamped to the remaining text, so start 95 with length 10 in a
                // 100-character text selects 5 characters.
                if (note.start >= 0 && note.start < editor.TextLength)
                {
                    editor.Select(note.start, Math.Min(note.length, editor.TextLength - note.start));
                    editor.SelectionBackColor = editor.BackColor;
                }
            }
            else
            {
                meta.footnotes.Remove(note);
                if (note.start >= 0 && note.start < editor.TextLength)
                {
                    editor.Select(note.start, Math.Min(note.length, editor.TextLength - note.start));
                    // Assigning an empty string to the selection deletes the footnote's characters
                    // from the document.
                    editor.SelectedText = "";
                }
            }
            loading = false;
            // Resyncing here keeps the removed characters from later being treated as a fresh user
            // edit.
            previousLength = editor.TextLength;
            previousText = editor.Text;
            modified = true;
            UpdateTitle();
            UpdateStatus();
            ScheduleWebRefreshFromModel();
            FocusWritingArea();
        }

        /// <summary>
        /// Selection takes two calls. The first stores the caret as the anchor and turns the mode
        /// on. The second selects between the anchor and the current caret, in either direction,
        /// and turns the mode off. With anchor 50 and caret 20 the selection is start 20, length
        /// 30.
        /// </summary>
        private void ToggleSelectionMode()
        {
            ResetLineSelectionTracking();
            if (!selectionMode)
            {
                selectionMode = true;
                selectionAnchor = editor.SelectionStart;
                AnnounceFromEditor(L.T("Označavanje uključeno.", "Označavanje uključeno.", "Selection on."));
                return;
            }

            int start = editor.SelectionStart;
            int selectionStart = Math.Min(selectionAnchor, start);
            int selectionLength = Math.Abs(start - selectionAnchor);
            editor.Select(selectionStart, selectionLength);
            selectionMode = false;
            AnnounceFromEditor(L.T("Označavanje isključeno.", "Označavanje isključeno.", "Selection off."));
        }

        /// <summary>
        /// With confirm set, the user can cancel through ConfirmDiscard. Callers that have already
        /// confirmed pass false. The refresh timer, recovery data, audio and transcript mode are
        /// cleared before the editor is emptied, and the state resets run while loading is true.
        /// </summary>
        private void NewDocument(bool confirm)
        {
            if (confirm && !ConfirmDiscard())
            {
                return;
            }

            documentRefreshTimer.Stop();
            ClearRecovery();
            ClearAudio(true);
            EndTranscriptMode();
            loading = true;
            editor.Clear();
            editor.Font = SafeFont(settings.defaultFont, settings.defaultSize, FontStyle.Regular);
            editor.SelectionFont = editor.Font;
            // A fresh meta with page view on and 1.5 spacing replaces the old one. The same 1.5
            // spacing and left alignment are applied to the editor paragraph, so the model and the
            // editor agree.
            meta = new DocumentMeta { markdown = false };
            meta.pageView = true;
            editor.ZoomFactor = EffectiveAccessibilityZoom();
            meta.lineSpacing = 1.5f;
            RichTextFormatting.SetParagraph(editor, 1.5f, "left");
            RichTextFormatting.SetHeadingLevel(editor, 0);
            currentPath = null;
            markdownImportDirectory = null;
            modified = false;
            previousLength = 0;
            previousText = "";
            selectionMode = false;
            ResetLineSelectionTracking();
            // Every per-document tracking field goes back to its empty marker (-1, 0, null or
            // false), so nothing from the previous document carries over.
            lastCommentAnnouncement = lastFootnoteAnnouncement = lastRevisionAnnouncement = -1;
            lastFontDescription = null;
            lastFormatStyle = null;
            caretHeadingLevel = -1;
            lastLineSpacingKey = null;
            pendingPageMarker = null;
            lastAnnouncedPage = 0;
            lastAnnouncedLine = 0;
            writingSessionLogged = false;
            bookmarkNavigationPending = false;
            activeTargetKind = -1;
            loading = false;
            RefreshWritingArea();
            RefreshCardCalculationMenu();
            ResetReached();
            RefreshPageMap();
            UpdateTitle();
            UpdateStatus();
            RefreshWebEditorFromModel();
            FocusWritingArea();
        }

        /// <summary>
        /// An unmodified document never prompts. A modified document prompts when it has a path or
        /// any text. An untitled, empty one prompts only when it has audio or any of the listed
        /// items.
        /// </summary>
        private bool NeedsSavePrompt()
        {
            if (!modified)
            {
                return false;
            }

            if (!string.IsNullOrEmpty(currentPath) || editor.TextLength != 0)
            {
                return true;
            }

            // Annotation-only review edits are document changes too, even if
            // they are anchored by offsets instead of changing visible text.
            return !string.IsNullOrEmpty(audioPath) ||
                meta.comments.Count != 0 || meta.footnotes.Count != 0 ||
                meta.tables.Count != 0 || meta.chapters.Count != 0 ||
                meta.bookmarks.Count != 0 || meta.journalEntries.Count != 0;
        }

        /// <summary>
        /// Returning true means the caller may go on. Yes saves and goes on only if the save
        /// succeeds, No goes on without saving, and Cancel returns false.
        /// </summary>
        private bool ConfirmDiscard()
        {
            if (!NeedsSavePrompt())
            {
                return true;
            }

            var answer = AccessibleDialog.Ask(
                this,
                L.T("Nespremljene promjene", "Nesačuvane promene", "Unsaved changes"),
                L.T(
                    "Dokument sadrži nespremljene promjene. Odaberite Da za spremanje, Ne za zatvaranje bez spremanja ili Odustani za povratak u dokument.",
                    "Dokument sadrži nesačuvane promene. Izaberite Da za čuvanje, Ne za zatvaranje bez čuvanja ili Otkaži za povratak u dokument.",
                    "The document contains unsaved changes. Choose Yes to save, No to close without saving, or Cancel to return to the document."),
                MessageBoxButtons.YesNoCancel);
            if (answer == DialogResult.Cancel)
            {
                return false;
            }

            // The expression short-circuits. No makes answer != Yes true, so no save is attempted.
            // Yes makes the result depend on SaveCurrentDocument.
            return answer != DialogResult.Yes || SaveCurrentDocument();
        }

        private void ChooseOpenFile()
        {
            // Confirmation comes before the file picker. Cancelling the picker afterwards still
            // leaves the current document in place, because OpenDocument is only called on OK.
            if (!ConfirmDiscard())
            {
                return;
            }

            using (var dialog = new OpenFileDialog
            {
                Filter = L.T(
                    "Podržani dokumenti (*.txt;*.md;*.docx;*.rtf)|*.txt;*.md;*.docx;*.rtf|Microsoft Word (*.docx)|*.docx|Markdown (*.md)|*.md|Običan tekst (*.txt)|*.txt|Oblikovani tekst (*.rtf)|*.rtf",
                    "Podržani dokumenti (*.txt;*.md;*.docx;*.rtf)|*.txt;*.md;*.docx;*.rtf|Microsoft Word (*.docx)|*.docx|Markdown (*.md)|*.md|Običan tekst (*.txt)|*.txt|Oblikovani tekst (*.rtf)|*.rtf",
                    "Supported documents (*.txt;*.md;*.docx;*.rtf)|*.txt;*.md;*.docx;*.rtf|Microsoft Word (*.docx)|*.docx|Markdown (*.md)|*.md|Plain text (*.txt)|*.txt|Rich Text (*.rtf)|*.rtf"),
                DefaultExt = "docx",
                Title = L.T("Otvori dokument", "Otvori dokument", "Open document")
            })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    OpenDocument(dialog.FileName);
                }
            }
        }

        private void MergeTextFiles()
        {
            if (!ConfirmDiscard()) return;
            using (var dialog = new OpenFileDialog
            {
                Filter = L.T("Podržane datoteke (*.txt;*.md;*.docx)|*.txt;*.md;*.docx|Microsoft Word (*.docx)|*.docx|Tekstualne datoteke (*.txt;*.md)|*.txt;*.md", "Podržane datoteke (*.txt;*.md;*.docx)|*.txt;*.md;*.docx|Microsoft Word (*.docx)|*.docx|Tekstualne datoteke (*.txt;*.md)|*.txt;*.md", "Supported files (*.txt;*.md;*.docx)|*.txt;*.md;*.docx|Microsoft Word (*.docx)|*.docx|Text files (*.txt;*.md)|*.txt;*.md"),
                Multiselect = true,
                Title = L.T("Spoji datoteke", "Spoji datoteke", "Merge files")
            })
            {
                // Cancelling or choosing nothing returns focus and leaves the document untouched.
                if (dialog.ShowDialog(this) != DialogResult.OK || dialog.FileNames.Length == 0)
                {
                    FocusWritingArea();
                    return;
                }

                string[] paths = dialog.FileNames;
                Exception failure = null;
                bool completed = false;
                // The progress window has no control box, so the user cannot close it mid-merge.
                // It is closed only from the completion handler, which ends ShowDialog.
                using (Form progressDialog = DialogLayout.Form(
                    L.T("Spajanje je u tijeku", "Spajanje je u toku", "Merging in progress"), 570, 190))
                using (var worker = new BackgroundWorker())
                {
                    progressDialog.ControlBox = false;
                    progressDialog.ShowInTaskbar = true;
                    progressDialog.AccessibleRole = AccessibleRole.Dialog;
                    var message = new Label
                    {
                        Left = 20,
                        Top = 24,
                        Width = 510,
                        Height = 70,
                        Text = L.T("Učitavam odabrane datoteke. Writepad će zadržati fokus dok spajanje ne završi.", "Učitavam izabrane datoteke. Writepad će zadržati fokus dok se spajanje ne završi.", "Loading the selected files. Writepad will keep focus until merging is complete."),
                        AccessibleName = L.T("Spajanje je u tijeku", "Spajanje je u toku", "Merging in progress")
                    };
                    progressDialog.Controls.Add(message);
                    progressDialog.AccessibleName = message.AccessibleName + ". " + message.Text;

                    // Runs on a worker thread and reads the files in selection order. A .docx file
                    // is loaded into a WordTextBox and kept as RTF, and any other file is read as
                    // UTF-8 text. An exception stops the loop and arrives in the completion
                    // handler as e.Error.
                    worker.DoWork += (sender, e) =>
                    {
                        var payloads = new List<MergePayload>();
                        foreach (string path in paths)
                        {
                            if (string.Equals(Path.GetExtension(path), ".docx", StringComparison.OrdinalIgnoreCase))
                            {
                                using (var rich = new WordTextBox())
                                {
                                    DocumentFormats.Open(rich, path);
                                    payloads.Add(new MergePayload { Path = path, IsRtf = true, Content = rich.Rtf });
                                }
                            }
                            else
                            {
                                payloads.Add(new MergePayload { Path = path, IsRtf = false, Content = File.ReadAllText(path, Encoding.UTF8) });
                            }
                        }
                        e.Result = payloads;
                    };

                    // The worker is created on the UI thread, so this handler runs there and may
                    // touch the editor. Each RTF payload is reduced to plain text, so Word
                    // formatting does not reach the merged document.
                    worker.RunWorkerCompleted += (sender, e) =>
                    {
                        try
                        {
                            if (e.Error != null)
                            {
                                failure = e.Error.GetBaseException();
                                return;
                            }

                            message.Text = L.T("Slažem sadržaj u novi dokument...", "Slažem sadržaj u novi dokument...", "Building the new document...");
                            message.Refresh();
                            // Pending messages are processed so the updated label repaints before
                            // the build, which blocks.
                            System.Windows.Forms.Application.DoEvents();
                            var merged = new StringBuilder();
                            using (var rich = new WordTextBox())
                            {
                                foreach (MergePayload payload in (List<MergePayload>)e.Result)
                                {
                                    string content = payload.Content;
                                    if (payload.IsRtf)
                                    {
                                        rich.Clear();
                                        rich.Rtf = payload.Content;
                                        content = rich.Text;
                                    }
                                    AppendMergedText(merged, content);
                                }
                            }

                            // Discard was already confirmed at the start, so no second prompt is
                            // shown. NewDocument clears loading when it finishes, which is why
                            // loading is set again right after.
                            NewDocument(false);
                            loading = true;
                            editor.SuspendLayout();
                            try
                            {
                                // The whole text is set at once, given the default font with 1.5
                                // spacing and left alignment, and the caret is moved to the start.
                                editor.Text = merged.ToString();
                                editor.SelectAll();
                                editor.SelectionFont = SafeFont(settings.defaultFont, settings.defaultSize, FontStyle.Regular);
                                RichTextFormatting.SetParagraph(editor, 1.5f, "left");
                                editor.Select(0, 0);
                            }
                            finally
                            {
                                editor.ResumeLayout();
                                loading = false;
                            }
                            previousText = editor.Text;
                            previousLength = editor.TextLength;
                            // The markdown flag is set only when every merged file is .md. A
                            // single .txt or .docx makes it plain.
                            meta.markdown = paths.All(path => string.Equals(Path.GetExtension(path), ".md", StringComparison.OrdinalIgnoreCase));
                            // The merged document has no path but is marked modified, so closing
                            // it triggers the save prompt.
                            modified = true;
                            RefreshWritingArea();
                            UpdateTitle();
                            RefreshPageMap();
                            UpdateStatus();
                            completed = true;
                        }
                        catch (Exception ex)
                        {
                            // loading is cleared here because an exception inside the inner try
                            // may have left it set.
                            loading = false;
                            failure = ex;
                        }
                        finally
                        {
                            // Closing in finally ends the modal dialog in every outcome, including
                            // the early return on a worker error.
                            progressDialog.DialogResult = DialogResult.OK;
                            progressDialog.Close();
                        }
                    };

                    // The worker starts only after the dialog is shown, so the completion
                    // handler's Close always runs on a dialog that is already open.
                    progressDialog.Shown += (sender, e) =>
                    {
                        progressDialog.Activate();
                        message.Focus();
                        worker.RunWorkerAsync();
                    };
                    progressDialog.ShowDialog(this);
                }

                Activate(); BringToFront(); FocusWritingArea();
                // A worker error is reported with its base exception's message. The completion
                // announcement is made only when the build reached its end.
                if (failure != null)
                {
                    AccessibleDialog.Alert(this, L.T("Pogreška pri spajanju", "Greška pri spajanju", "Merge error"), failure.Message);
                }
                else if (completed)
                {
                    AnnounceFromEditor(L.T("Spajanje datoteka je završeno.", "Spajanje datoteka je završeno.", "Merging files is complete."));
                }
            }
        }

        /// <summary>
        /// Adds a line break between pieces only when the accumulated text does not already end in
        /// '\n', and treats null as empty. "a" then "b" gives "a", a newline and "b", while "a\n"
        /// then "b" gives "a\nb". An empty builder gets no leading break.
        /// </summary>
        internal static void AppendMergedText(StringBuilder merged, string text)
        {
            if (merged == null) throw new ArgumentNullException("merged");
            text = text ?? "";
            if (merged.Length > 0 && merged[merged.Length - 1] != '\n') merged.AppendLine();
            merged.Append(text);
        }

        /// <summary>
        /// Opens the chosen file in a new window, without ConfirmDiscard, because the current
        /// document stays open in its own window. Cancelling only returns focus.
        /// </summary>
        private void OpenAdditionalDocument()
        {
            string path = null;
            using (var dialog = new OpenFileDialog
            {
                Filter = L.T("Podržani dokumenti (*.txt;*.md;*.docx;*.rtf)|*.txt;*.md;*.docx;*.rtf|Microsoft Word (*.docx)|*.docx|Tekstualne datoteke (*.txt;*.md)|*.txt;*.md", "Podržani dokumenti (*.txt;*.md;*.docx;*.rtf)|*.txt;*.md;*.docx;*.rtf|Microsoft Word (*.docx)|*.docx|Tekstualne datoteke (*.txt;*.md)|*.txt;*.md", "Supported documents (*.txt;*.md;*.docx;*.rtf)|*.txt;*.md;*.docx;*.rtf|Microsoft Word (*.docx)|*.docx|Text files (*.txt;*.md)|*.txt;*.md"),
                Title = L.T("Dodaj dokument", "Dodaj dokument", "Add document")
            })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK) path = dialog.FileName;
            }
            if (string.IsNullOrEmpty(path))
            {
                FocusWritingArea();
                return;
            }
            var additional = new WriterForm(path, settings.language);
            Program.ShowDocument(additional);
            additional.Activate();
        }

        /// <summary>
        /// Steps through the open writer windows in Application.OpenForms order and wraps at the
        /// end. With three forms and this one at index 2, (2+1+3)%3 gives 0. If this form is
        /// missing from the list, index -1 also gives 0. The target window is shown, restored to
        /// normal size and focused.
        /// </summary>
        private void CycleReviewDocuments()
        {
            List<WriterForm> forms = Application.OpenForms.Cast<Form>()
                .OfType<WriterForm>()
                .Where(form => !form.IsDisposed)
                .ToList();
            if (forms.Count < 2)
            {
                AnnounceFromEditor(L.T("Nema drugog otvorenog dokumenta.", "Nema drugog otvorenog dokumenta.", "No other document is open."));
                return;
            }
            int index = forms.IndexOf(this);
            WriterForm next = forms[(index + 1 + forms.Count) % forms.Count];
            next.Show();
            next.WindowState = FormWindowState.Normal;
            next.Activate();
            next.FocusWritingArea();
        }

        /// <summary>
        /// Closes this window only when other writer windows remain. The last window instead
        /// confirms and resets to an empty document, so a writer window always stays open.
        /// </summary>
        private void CloseCurrentDocument()
        {
            int open = Application.OpenForms.Cast<Form>().OfType<WriterForm>().Count(form => !form.IsDisposed);
            if (open > 1)
            {
                Close();
                return;
            }

            if (!ConfirmDiscard())
            {
                FocusWritingArea();
                return;
            }

            NewDocument(false);
            AnnounceWithBraille(
                L.T("Dokument je zatvoren. Novi prazan dokument.",
                    "Dokument je zatvoren. Novi prazan dokument.",
                    "Document closed. New empty document."),
                "msg closed, new document");
        }

        private void CloseReviewDocument()
        {
            // This counts undisposed writer windows in the same way, but it never resets. With
            // only one window it just announces that there is nothing to close.
            int open = Application.OpenForms.Cast<Form>().OfType<WriterForm>().Count(form => !form.IsDisposed);
            if (open < 2)
            {
                AnnounceFromEditor(L.T("Nema dodatnog dokumenta za zatvaranje.", "Nema dodatnog dokumenta za zatvaranje.", "There is no additional document to close."));
                return;
            }
            Close();
        }
    }
}
