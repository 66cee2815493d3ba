/*
 * Opens, saves and exports documents for the writer window, and manages its accessibility display
 * settings. OpenDocument sorts the path by extension and builds the formatted content in a hidden
 * rich-text box. Notebooks and backups are parsed directly; other formats are parsed off the UI
 * thread through RunDocumentWork. Only then does it copy the resulting RTF and metadata into the
 * editor and reset every caret, announcement and selection tracker. SaveDocument writes notebooks,
 * and SaveTextDocument writes text, Markdown, Word-format, rich-text, PDF and HTML files; both
 * clear the modified flag and recovery data only after the write succeeds. RunDocumentWork runs
 * slow work on its own STA thread, shows a progress dialog only past 400 milliseconds, and
 * rethrows failures on the caller's thread.
 */
using System; 
using System.IO; 
using System.Collections.Generic; 
using System.Drawing; 
using System.Drawing.Printing; 
using System.Globalization; 
using System.Media; 
using System.Runtime.ExceptionServices; 
using System.Text; 
using System.Threading; 
using System.Windows.Forms; 

namespace WriterApp {
    internal sealed partial class WriterForm : AccessibleForm {
        /// <summary>
        /// Returns true once the document is in the editor, or shows an alert and returns false.
        /// The editor is only written after the parse step finishes, so a failure while reading or
        /// parsing leaves the current content untouched.
        /// </summary>
        private bool OpenDocument(string path) {
            try {
                // Stopped first so it cannot tick while content and metadata are swapped; nothing
                // in this method starts it again.
                documentRefreshTimer.Stop();
                Cursor.Current = Cursors.WaitCursor;
                WriterProjectOpenResult project = null;
                string rtf = null;
                // Extensions compare case-insensitively, so "Notes.TXT" counts as a text file. A
                // .bak file is parsed like a notebook and later opened as an unsaved recovery
                // copy.
                string extension = Path.GetExtension(path);
                bool textFile = string.Equals(extension, ".txt", StringComparison.OrdinalIgnoreCase);
                bool markdownFile = string.Equals(extension, ".md", StringComparison.OrdinalIgnoreCase);
                bool wordFile = string.Equals(extension, ".docx", StringComparison.OrdinalIgnoreCase) || string.Equals(extension, ".rtf", StringComparison.OrdinalIgnoreCase);
                bool legacyWriterFile = string.Equals(extension, ".writer", StringComparison.OrdinalIgnoreCase) || string.Equals(extension, ".bak", StringComparison.OrdinalIgnoreCase);
                // Any other extension lands in the catch block as an open error. That includes
                // .pdf and .html, even though SaveTextDocument can write them.
                if (!markdownFile && !textFile && !wordFile && !legacyWriterFile) throw new NotSupportedException(L.T("Nepodržana vrsta dokumenta.", "Nepodržana vrsta dokumenta.", "Unsupported document type."));
                // Copied to locals so the delegate, which may run on a worker thread, reads
                // captured values rather than the settings object.
                string defaultFont = settings.defaultFont;
                float defaultSize = settings.defaultSize;
                // Builds the document in a hidden control that it owns and disposes. It hands back
                // only the RTF string and the project result through captured variables, so it
                // never touches the visible editor.
                Action parse = delegate {
                    // Notebooks and backups load into a WordTextBox; everything else loads into a
                    // hidden rich edit box. Both start with the default font.
                    using (Font loadedDefaultFont = SafeFont(defaultFont, defaultSize, FontStyle.Regular))
                    using (RichTextBox loadedContent = legacyWriterFile ? new WordTextBox { Font = loadedDefaultFont } : RichEditText.Hidden(loadedDefaultFont)) {
                        // Plain text and Markdown are read as UTF-8 in the default font. Every
                        // paragraph then gets 1.5 line spacing and left alignment.
                        if (markdownFile || textFile) {
                            loadedContent.Font = loadedDefaultFont;
                            loadedContent.Text = File.ReadAllText(path, Encoding.UTF8);
                            loadedContent.SelectAll();
                            RichTextFormatting.SetParagraph(loadedContent, 1.5f, "left");
                            // These formats carry no metadata of their own, so the title comes
                            // from the file name: "C:\Notes\Plan.md" gives "Plan", with markdown
                            // set.
                            project = new WriterProjectOpenResult { Meta = new DocumentMeta { markdown = markdownFile, projectTitle = Path.GetFileNameWithoutExtension(path) } };
                        } else if (wordFile) project = new WriterProjectOpenResult { Meta = DocumentFormats.Open(loadedContent, path, true) };
                        else project = WriterProjectFormats.Open(loadedContent, path);
                        // For text and Markdown, a sidecar named as the full document path plus a
                        // fixed JSON suffix can hold the accessibility zoom; "Plan.md" pairs with
                        // "Plan.md.writepad.json".
                        if ((textFile || markdownFile) && File.Exists(path + ".writepad.json")) {
                            try {
                                // Any read or parse failure of the sidecar is swallowed, so a
                                // damaged sidecar cannot stop the open. Only the accessibilityZoom
                                // key is read.
                                Dictionary<string, float> zoom = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, float>>(File.ReadAllText(path + ".writepad.json"));
                                if (zoom.ContainsKey("accessibilityZoom")) project.Meta.accessibilityZoom = zoom["accessibilityZoom"];
                            } catch {}
                        }
                        // Notebooks skip this step. For other formats, Restore gets the loaded
                        // content and project.Meta by ref, so it can replace the metadata.
                        if (textFile || markdownFile || wordFile) DocumentMemory.Restore(path, loadedContent, ref project.Meta);
                        // The RTF is captured before the hidden box is disposed; it is the only
                        // content that leaves the delegate.
                        rtf = loadedContent.Rtf;
                    }
                };
                // Any exception thrown inside parse on the worker thread is rethrown here by
                // RunDocumentWork, so the catch below reports it either way.
                if (!legacyWriterFile) RunDocumentWork(L.T("Otvaranje dokumenta", "Otvaranje dokumenta", "Opening document"), L.T("Učitavam dokument. Veliki dokumenti mogu se učitavati nekoliko trenutaka.", "Učitavam dokument. Veliki dokumenti mogu da se učitavaju nekoliko trenutaka.", "Loading the document. Large documents can take a few moments to load."), parse); else parse();
                // loading stays true while the editor is refilled and trackers are reset, and is
                // cleared before the refresh calls. The catch clears it too, so a failure cannot
                // leave it set.
                loading = true;
                // Recovery data and audio from the previous document are discarded before the new
                // content goes in.
                ClearRecovery();
                ClearAudio(true);
                editor.Rtf = rtf;
                meta = project.Meta;
                // Opened documents are always shown in page view, whatever the loaded metadata
                // says.
                meta.pageView = true;
                // Applied after meta is assigned, because EffectiveAccessibilityZoom reads
                // meta.accessibilityZoom, including a value taken from the sidecar.
                editor.ZoomFactor = EffectiveAccessibilityZoom();
                if (string.IsNullOrWhiteSpace(meta.projectTitle)) meta.projectTitle = Path.GetFileNameWithoutExtension(path);
                WriterFormatting.ApplyA4Margins(meta);
                NormalizeNoteData();
                ApplyStoredHeadingFormatting();
                // A .bak opens as an untitled document. currentPath is null so a later save asks
                // for a location, its folder becomes markdownImportDirectory, and modified is set
                // true below so the content counts as unsaved.
                bool temporaryRecovery = string.Equals(extension, ".bak", StringComparison.OrdinalIgnoreCase);
                currentPath = temporaryRecovery ? null : path;
                markdownImportDirectory = temporaryRecovery ? Path.GetDirectoryName(Path.GetFullPath(path)) : null;
                // Markdown files always use their own folder as markdownImportDirectory,
                // overriding the null set above.
                if (markdownFile) {
                    markdownImportDirectory = Path.GetDirectoryName(Path.GetFullPath(path));
                    PandocWriting.ReadDefaults(path, meta);
                }
                audioPath = project.AudioPath;
                audioName = project.AudioName;
                // Audio is marked temporary whenever the project carried an audio path.
                audioTemporary = !string.IsNullOrEmpty(project.AudioPath);
                modified = temporaryRecovery;
                // Taken from the newly loaded editor, so later comparisons start from this
                // document rather than the previous one.
                previousLength = editor.TextLength;
                previousText = editor.Text;
                selectionMode = false;
                ResetLineSelectionTracking();
                // Reset to -1 so positions announced in the previous document do not carry over.
                lastCommentAnnouncement = lastFootnoteAnnouncement = lastRevisionAnnouncement = -1;
                lastFontDescription = null;
                lastFormatStyle = null;
                caretHeadingLevel = -1;
                lastLineSpacingKey = null;
                pendingPageMarker = null;
                lastAnnouncedPage = 0;
                lastAnnouncedLine = editor.GetLineFromCharIndex(editor.SelectionStart);
                writingSessionLogged = false;
                // A bookmark navigation is left pending only when the document has bookmarks.
                bookmarkNavigationPending = meta.bookmarks.Count > 0;
                activeTargetKind = FirstActiveTarget();
                loading = false;
                // These refreshes run after loading is cleared. Focus moves last, after the
                // project's semantic HTML is loaded.
                RefreshWritingArea();
                ResetReached();
                RefreshPageMap();
                UpdateTitle();
                UpdateStatus();
                editor.Refresh();
                LoadSemanticHtml(project.Html);
                FocusWritingArea();
                return true;
            } catch (Exception e) {
                loading = false;
                AccessibleDialog.Alert(this, L.T("Pogreška pri otvaranju", "Greška pri otvaranju", "Open error"), e.Message);
                return false;
            }
        }

        /// <summary>
        /// True only for a non-empty path whose extension is .writer in any letter case; a .bak
        /// path returns false.
        /// </summary>
        private static bool IsWriterNotebookPath(string path) {
            return !string.IsNullOrEmpty(path) && string.Equals(Path.GetExtension(path), ".writer", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Lists the extensions SaveTextDocument writes in place without a dialog. .pdf and .html
        /// count even though OpenDocument rejects them, so after saving as PDF a plain save writes
        /// that PDF again.
        /// </summary>
        private static bool IsTextDocumentPath(string path) {
            if (string.IsNullOrEmpty(path)) return false;
            string extension = Path.GetExtension(path);
            return string.Equals(extension, ".txt", StringComparison.OrdinalIgnoreCase)
                || string.Equals(extension, ".md", StringComparison.OrdinalIgnoreCase)
                || string.Equals(extension, ".docx", StringComparison.OrdinalIgnoreCase)
                || string.Equals(extension, ".rtf", StringComparison.OrdinalIgnoreCase)
                || string.Equals(extension, ".pdf", StringComparison.OrdinalIgnoreCase)
                || string.Equals(extension, ".html", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A plain save always takes the text-document path without forcing a dialog.
        /// </summary>
        private bool SaveCurrentDocument() {
            return SaveTextDocument(false);
        }

        /// <summary>
        /// Saves as a notebook. With forceAs false and a current .writer path, it overwrites that
        /// file. Otherwise it asks for a location, starting in the current file's folder, or in the
        /// user's documents folder when there is no path. Returns false on cancel or write failure.
        /// </summary>
        private bool SaveDocument(bool forceAs) {
            string path = !forceAs && IsWriterNotebookPath(currentPath) ? currentPath : null;
            if (string.IsNullOrEmpty(path)) {
                using (SaveFileDialog dialog = new SaveFileDialog()) {
                    dialog.InitialDirectory = string.IsNullOrEmpty(currentPath) ? Environment.GetFolderPath(Environment.SpecialFolder.Personal) : Path.GetDirectoryName(Path.GetFullPath(currentPath));
                    dialog.Filter = L.T("Bilježnica (*.writer)|*.writer", "Beležnica (*.writer)|*.writer", "Notebook (*.writer)|*.writer");
                    dialog.DefaultExt = "writer";
                    dialog.AddExtension = true;
                    dialog.FileName = L.T("Nova bilježnica.writer", "Nova beležnica.writer", "New notebook.writer");
                    dialog.Title = L.T("Spremi bilježnicu", "Sačuvaj beležnicu", "Save notebook");
                    if (dialog.ShowDialog(this) != DialogResult.OK) return false;
                    path = dialog.FileName;
                }
            }
            try {
                // Reapplied before the HTML is built and the file written, so both see the stored
                // heading formatting.
                ApplyStoredHeadingFormatting();
                // The title always follows the chosen file name: saving to "Draft 2.writer" titles
                // the project "Draft 2".
                meta.projectTitle = Path.GetFileNameWithoutExtension(path);
                string html = BuildNotebookHtml();
                // currentPath and modified change only after Save returns. If it throws, the
                // document keeps its old path and stays modified.
                WriterProjectFormats.Save(editor, path, meta, audioPath, audioName, html);
                currentPath = path;
                modified = false;
                ClearRecovery();
                UpdateTitle();
                AnnounceWithBraille(L.T("Spremljeno", "Sačuvano", "Saved"), "msg saved");
                return true;
            } catch (Exception e) {
                AccessibleDialog.Alert(this, L.T("Pogreška pri spremanju", "Greška pri čuvanju", "Save error"), e.Message);
                return false;
            }
        }

        /// <summary>
        /// Saves in the format given by the file extension. A dialog appears when forceAs is true
        /// or the current path is not a text-document extension. It suggests the current name and
        /// extension; for a new or notebook document it suggests .md for Markdown content and .txt
        /// otherwise.
        /// </summary>
        private bool SaveTextDocument(bool forceAs) {
            string path = !forceAs && IsTextDocumentPath(currentPath) ? currentPath : null;
            if (string.IsNullOrEmpty(path)) {
                string suggestedName = string.IsNullOrEmpty(currentPath) ? L.T("Novi dokument", "Novi dokument", "New document") : Path.GetFileNameWithoutExtension(currentPath);
                // For example, "Story.writer" suggests "Story.txt" unless meta.markdown is set,
                // while an untitled Markdown document suggests a ".md" name.
                string suggestedExtension = IsTextDocumentPath(currentPath) ? Path.GetExtension(currentPath).ToLowerInvariant() : meta.markdown ? ".md" : ".txt";
                using (SaveFileDialog dialog = new SaveFileDialog()) {
                    dialog.InitialDirectory = string.IsNullOrEmpty(currentPath) ? Environment.GetFolderPath(Environment.SpecialFolder.Personal) : Path.GetDirectoryName(Path.GetFullPath(currentPath));
                    dialog.Filter = L.T("Običan tekst (*.txt)|*.txt|Microsoft Word (*.docx)|*.docx|Markdown (*.md)|*.md|Oblikovani tekst (*.rtf)|*.rtf|PDF (*.pdf)|*.pdf|HTML (*.html)|*.html", "Običan tekst (*.txt)|*.txt|Microsoft Word (*.docx)|*.docx|Markdown (*.md)|*.md|Oblikovani tekst (*.rtf)|*.rtf|PDF (*.pdf)|*.pdf|HTML (*.html)|*.html", "Plain text (*.txt)|*.txt|Microsoft Word (*.docx)|*.docx|Markdown (*.md)|*.md|Rich Text (*.rtf)|*.rtf|PDF (*.pdf)|*.pdf|HTML (*.html)|*.html");
                    // FilterIndex is one-based and follows the filter order, so ".md" at array
                    // index 2 selects filter 3. The suggested extension is always one of these
                    // six, so IndexOf cannot give -1 here.
                    dialog.FilterIndex = Array.IndexOf(new[] { ".txt", ".docx", ".md", ".rtf", ".pdf", ".html" }, suggestedExtension) + 1;
                    dialog.DefaultExt = suggestedExtension.TrimStart('.');
                    dialog.AddExtension = true;
                    dialog.FileName = suggestedName + suggestedExtension;
                    dialog.Title = forceAs ? L.T("Spremi dokument kao", "Sačuvaj dokument kao", "Save document as") : L.T("Spremi dokument", "Sačuvaj dokument", "Save document");
                    if (dialog.ShowDialog(this) != DialogResult.OK) return false;
                    path = dialog.FileName;
                }
            }
            try {
                Cursor.Current = Cursors.WaitCursor;
                // Lowered so "REPORT.DOCX" takes the Word-format branch.
                string extension = Path.GetExtension(path).ToLowerInvariant();
                ApplyStoredHeadingFormatting();
                DocumentFormats.CommentAuthor = RevisionAuthor;
                // PDF and HTML are written by SaveFormattedExport into the temporary path that
                // DocumentHistory.Write passes in. The final branch writes plain text and Markdown
                // as UTF-8 without a byte order mark, after RichEditText.PlainText processes the
                // editor text.
                if (extension == ".pdf" || extension == ".html") DocumentHistory.Write(path, delegate(string temporary) { SaveFormattedExport(temporary); }, false);
                else if ((extension == ".docx" || extension == ".rtf") && meta.markdown) {
                    // Markdown saved as Word or rich text is first rendered into a separate box.
                    // That rendered result is written, then replaces the editor content and
                    // metadata, so afterwards the editor holds formatted text instead of Markdown
                    // source.
                    using (RichTextBox markdown = new WordTextBox()) {
                        DocumentMeta exportMeta = Markdown().Render(markdown, meta);
                        WriteWordDocument(markdown, path, exportMeta);
                        // loading is raised only around the RTF and meta swap; the baseline text
                        // and length are then taken from the rendered content.
                        loading = true;
                        editor.Rtf = markdown.Rtf;
                        meta = exportMeta;
                        loading = false;
                        previousText = editor.Text;
                        previousLength = editor.TextLength;
                        RefreshWritingArea();
                        RefreshPageMap();
                        UpdateStatus();
                    }
                }
                else if (extension == ".docx" || extension == ".rtf") WriteWordDocument(editor, path, meta);
                else DocumentHistory.Write(path, delegate(string temporary) { File.WriteAllText(temporary, RichEditText.PlainText(editor.Text), new UTF8Encoding(false)); }, false);
                // After a successful write the title follows the new file name. The markdown flag
                // changes only for editable formats: .md sets it, .txt, .docx and .rtf clear it,
                // and PDF or HTML exports leave it as it was.
                meta.projectTitle = Path.GetFileNameWithoutExtension(path);
                if (extension != ".pdf" && extension != ".html") meta.markdown = extension == ".md";
                // Snapshotted on the UI thread, because the DocumentMemory.Save delegate runs on
                // RunDocumentWork's worker thread and must not read the editor control.
                string rememberedRtf = editor.Rtf;
                string rememberedText = editor.Text;
                DocumentMeta rememberedMeta = meta;
                RunDocumentWork(L.T("Spremanje dokumenta", "Čuvanje dokumenta", "Saving document"), L.T("Spremam dokument. Veliki dokumenti mogu se spremati nekoliko trenutaka.", "Čuvam dokument. Veliki dokumenti mogu da se čuvaju nekoliko trenutaka.", "Saving the document. Large documents can take a few moments to save."), delegate {
                    DocumentMemory.Save(path, rememberedRtf, rememberedText, rememberedMeta);
                });
                // currentPath moves to the written file for every format, PDF and HTML included.
                // markdownImportDirectory is reset only for editable formats: to the file's folder
                // for .md, otherwise to null.
                currentPath = path;
                if (extension != ".pdf" && extension != ".html") markdownImportDirectory = extension == ".md" ? Path.GetDirectoryName(Path.GetFullPath(path)) : null;
                modified = false;
                ClearRecovery();
                UpdateTitle();
                AnnounceWithBraille(L.T("Spremljeno", "Sačuvano", "Saved"), "msg saved");
                return true;
            } catch (Exception e) {
                AccessibleDialog.Alert(this, L.T("Pogreška pri spremanju", "Greška pri čuvanju", "Save error"), e.Message);
                return false;
            }
        }

        /// <summary>
        /// Copies the RTF and a clone of the font on the calling thread. The worker rebuilds the
        /// content in a fresh hidden box and saves it through DocumentHistory.Write. The clone is
        /// disposed only after RunDocumentWork returns, which waits for the worker, so the worker
        /// never uses a disposed font.
        /// </summary>
        private void WriteWordDocument(RichTextBox source, string path, DocumentMeta documentMeta) {
            string rtf = source.Rtf;
            using (Font font = (Font)source.Font.Clone())
                RunDocumentWork(L.T("Spremanje dokumenta", "Čuvanje dokumenta", "Saving document"), L.T("Spremam dokument. Veliki dokumenti mogu se spremati nekoliko trenutaka.", "Čuvam dokument. Veliki dokumenti mogu da se čuvaju nekoliko trenutaka.", "Saving the document. Large documents can take a few moments to save."), delegate {
                    DocumentHistory.Write(path, delegate(string temporary) {
                        using (RichTextBox copy = RichEditText.Hidden(font)) {
                            copy.Rtf = rtf;
                            DocumentFormats.Save(copy, temporary, documentMeta, true);
                        }
                    }, false);
                });
        }

        /// <summary>
        /// Runs work on a new thread with a 16 MB stack and blocks the caller until it ends. A
        /// failure is captured and rethrown on the caller's thread with its original stack trace
        /// through ExceptionDispatchInfo.
        /// </summary>
        private void RunDocumentWork(string title, string message, Action work) {
            Exception failure = null;
            Thread thread = new Thread(delegate() {
                try { work(); } catch (Exception e) { failure = e; }
            }, 16 * 1024 * 1024);
            // STA is required because the work delegates create RichTextBox controls, which
            // Windows Forms needs on a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            // As a background thread it does not keep the process alive by itself.
            thread.IsBackground = true;
            thread.Start();
            // Keep quick saves silent, but give large or slow-folder saves one
            // clear foreground progress announcement.
            if (!thread.Join(400) && Visible && IsHandleCreated) {
                using (Form progressDialog = DialogLayout.Form(title, 570, 190))
                using (System.Windows.Forms.Timer finished = new System.Windows.Forms.Timer { Interval = 100 }) {
                    // With no control box, and closing cancelled while the thread lives, the user
                    // cannot dismiss the dialog before the work ends.
                    progressDialog.ControlBox = false;
                    progressDialog.ShowInTaskbar = true;
                    progressDialog.AccessibleRole = AccessibleRole.Dialog;
                    // The label carries both the message and the title as its accessible name, and
                    // it is focused when shown so screen readers read it.
                    Label text = new Label { Left = 20, Top = 24, Width = 510, Height = 70, Text = message, AccessibleName = title };
                    progressDialog.Controls.Add(text);
                    progressDialog.AccessibleName = title + ". " + message;
                    progressDialog.FormClosing += delegate(object sender, FormClosingEventArgs e) {
                        // Do not return until the file transaction completes;
                        // otherwise Writepad could be closed mid-save.
                        if (thread.IsAlive) e.Cancel = true;
                    };
                    // Polls every 100 ms on the UI thread. Once the thread has ended, the timer
                    // stops itself and closes the dialog, which the FormClosing handler then
                    // allows.
                    finished.Tick += delegate {
                        if (thread.IsAlive) return;
                        finished.Stop();
                        progressDialog.DialogResult = DialogResult.OK;
                        progressDialog.Close();
                    };
                    // The timer starts only after the dialog is shown, so a Tick cannot try to
                    // close a dialog that is not yet open.
                    progressDialog.Shown += delegate {
                        progressDialog.Activate();
                        text.Focus();
                        finished.Start();
                    };
                    progressDialog.ShowDialog(this);
                }
                // Focus returns to the writer window after the modal dialog closes.
                Activate();
            }
            // Covers both paths, the quick one and the dialog one, so failure is read only after
            // the thread has ended.
            thread.Join();
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        }

        /// <summary>
        /// Returns the accessibility help section as HTML; each argument holds the same text in one
        /// of three languages.
        /// </summary>
        private string AccessibilityHelp() {
            return L.T(
                "<h2>Pristupačnost</h2><p>U izborniku Datoteka otvorite podizbornik Pristupačnost. Povećaj font: <kbd>Ctrl++</kbd>. Smanji font: <kbd>Ctrl+-</kbd>. Vrati na zadanu veličinu: <kbd>Ctrl+Shift++</kbd>. Veličina fonta mijenja se za jednu točku, od 12 do 34 točke; stranica zadržava veličinu, a tekst se ponovno prelama. Nova stranica: <kbd>Ctrl+Enter</kbd>. Tamni način uključuje svijetli tekst na tamnoj podlozi. Prikaz za disleksiju koristi čitljiv sans-serifni font, najmanje 14 točaka u području pisanja, prored 1,5, lijevo poravnanje i toplu podlogu smanjenog odsjaja. Sve naredbe ostaju dostupne mišem i tipkovnicom.</p>",
                "<h2>Pristupačnost</h2><p>U meniju Datoteka otvorite podmeni Pristupačnost. Povećaj font: Ctrl++. Smanji font: Ctrl+-. Vrati veličinu: Ctrl+Shift++. Veličina fonta menja se za jednu tačku, od 12 do 34 tačke; stranica zadržava veličinu, a tekst se ponovo prelama. Nova stranica: Ctrl+Enter. Tamni režim koristi svetli tekst na tamnoj podlozi. Prikaz za disleksiju koristi čitljiv sans-serifni font, najmanje 14 tačaka u području za pisanje, prored 1,5, levo poravnanje i toplu podlogu sa manje odsjaja. Sve komande ostaju dostupne mišem i tastaturom.</p>",
                "<h2>Accessibility</h2><p>Open Accessibility from the File menu. Increase font: Ctrl++. Decrease font: Ctrl+-. Reset: Ctrl+Shift++. Font size changes by one point, from 12 to 34 points; the page keeps its size and the text reflows. New page: Ctrl+Enter. Dark mode uses light text on a dark background. Dyslexia-friendly display uses a legible sans-serif font, at least 14 points in the writing area, 1.5 line spacing, left alignment, and a warm low-glare background. Every command remains available by mouse and keyboard.</p>");
        }

        /// <summary>
        /// Floored at 1 point so the zoom divisions below never divide by zero or by a tiny size.
        /// </summary>
        private float BaseFontSize() {
            return Math.Max(1f, editor.Font.Size);
        }

        /// <summary>
        /// Computes the editor ZoomFactor. The stored zoom, or 1 without metadata, is clamped to
        /// 0.25 to 4 and multiplied by 1.1666666 in dyslexia mode. It is then clamped so base size
        /// times zoom stays within the display font limits. Example: a 12 pt base, zoom 1 and
        /// dyslexia mode give 1.1666666, shown as 14 pt.
        /// </summary>
        private float EffectiveAccessibilityZoom() {
            float boundedZoom = Math.Max(0.25f, Math.Min(4f, meta == null ? 1f : meta.accessibilityZoom));
            if (settings.dyslexiaMode) boundedZoom *= 1.1666666f;
            return Math.Max(MinimumDisplayFontSize / BaseFontSize(), Math.Min(MaximumDisplayFontSize / BaseFontSize(), boundedZoom));
        }

        /// <summary>
        /// Reapplies zoom only when metadata and the editor handle exist. It then sets the
        /// accessible description, which is empty when the mode is off, and notifies assistive
        /// technology. Finally it rebuilds the page map, or only invalidates pages when that cannot
        /// run yet.
        /// </summary>
        private void ApplyDyslexiaPresentation() {
            if (meta != null && editor.IsHandleCreated) editor.ZoomFactor = EffectiveAccessibilityZoom();
            editor.AccessibleDescription = settings.dyslexiaMode ? L.T("Prikaz za disleksiju: sans-serifni tekst, povećani prikaz, prored 1,5, lijevo poravnanje i podloga smanjenog odsjaja.", "Prikaz za disleksiju: sans-serifni tekst, povećani prikaz, prored 1,5, levo poravnanje i podloga sa manje odsjaja.", "Dyslexia-friendly display: sans-serif text, enlarged display, 1.5 line spacing, left alignment, and a low-glare background.") : "";
            editor.NotifyDescriptionChanged();
            if (meta != null && pageMap != null && editor.IsHandleCreated) RefreshPageMap(); else InvalidateDocumentPages();
        }

        /// <summary>
        /// Each of the four controls may be null, so each is checked before its Checked state
        /// follows the settings.
        /// </summary>
        private void UpdateAccessibilityMenuChecks() {
            if (darkModeButton != null) darkModeButton.Checked = settings.darkMode;
            if (dyslexiaModeButton != null) dyslexiaModeButton.Checked = settings.dyslexiaMode;
            if (darkModeItem != null) darkModeItem.Checked = settings.darkMode;
            if (dyslexiaModeItem != null) dyslexiaModeItem.Checked = settings.dyslexiaMode;
        }

        /// <summary>
        /// A failed settings save is ignored, so the toggle still takes effect for this session;
        /// the theme, other open forms and revision highlights are then redrawn.
        /// </summary>
        private void ToggleDarkMode() {
            settings.darkMode = !settings.darkMode;
            try { settings.Save(); } catch { }
            ApplyWritepadTheme();
            AccessibilityVisuals.ApplyOpenForms();
            RefreshRevisionHighlights();
            Announce(settings.darkMode ? L.T("Tamni način uključen.", "Tamni režim uključen.", "Dark mode on.") : L.T("Tamni način isključen.", "Tamni režim isključen.", "Dark mode off."));
            FocusWritingArea();
        }

        /// <summary>
        /// Same sequence as ToggleDarkMode, without the revision highlight refresh.
        /// </summary>
        private void ToggleDyslexiaMode() {
            settings.dyslexiaMode = !settings.dyslexiaMode;
            try { settings.Save(); } catch { }
            ApplyWritepadTheme();
            AccessibilityVisuals.ApplyOpenForms();
            Announce(settings.dyslexiaMode ? L.T("Prikaz za disleksiju uključen.", "Prikaz za disleksiju uključen.", "Dyslexia-friendly display on.") : L.T("Prikaz za disleksiju isključen.", "Prikaz za disleksiju isključen.", "Dyslexia-friendly display off."));
            FocusWritingArea();
        }

        /// <summary>
        /// Steps the displayed size one point in the direction of change's sign, or resets zoom to
        /// 1 when change is 0. Example: base 12 pt and zoom 1.5 give current 18; change +3 gives 19
        /// and stores 19/12 ≈ 1.583. In dyslexia mode the stored value is divided by 1.1666666,
        /// because EffectiveAccessibilityZoom multiplies that factor back in.
        /// </summary>
        private void ChangeAccessibleFont(int change) {
            float current = (float)Math.Round(BaseFontSize() * EffectiveAccessibilityZoom());
            float next = change == 0 ? 0f : Math.Max(MinimumDisplayFontSize, Math.Min(MaximumDisplayFontSize, current + Math.Sign(change)));
            // At a limit, next equals current, and the announcement names the largest or smallest
            // size instead of a change.
            bool limitReached = change != 0 && next == current;
            meta.accessibilityZoom = change == 0 ? 1f : next / BaseFontSize() / (settings.dyslexiaMode ? 1.1666666f : 1f);
            editor.ZoomFactor = EffectiveAccessibilityZoom();
            // Zoom lives in the document's metadata, so changing it marks the document modified.
            modified = true;
            RefreshPageMap();
            UpdateTitle();
            // Recomputed after clamping and rounded to one decimal for the announcement.
            float displayed = (float)Math.Round(BaseFontSize() * EffectiveAccessibilityZoom(), 1);
            Announce(limitReached ? (change > 0 ? L.T("Najveća veličina fonta: ", "Najveća veličina fonta: ", "Largest font size: ") : L.T("Najmanja veličina fonta: ", "Najmanja veličina fonta: ", "Smallest font size: ")) + displayed : L.T("Veličina fonta: ", "Veličina fonta: ", "Font size: ") + displayed);
        }

        /// <summary>
        /// A null choice means the dialog was cancelled and nothing changes. Font settings are
        /// applied and saved first, on their own; file association changes follow and are rolled
        /// back if registration fails.
        /// </summary>
        private void ShowApplicationSettings() {
            ApplicationSettingsResult choice = ApplicationSettingsDialog.Show(this, settings.useForTextFiles, settings.useForDocxFiles, settings.defaultFont, settings.defaultSize);
            if (choice == null) { FocusWritingArea(); return; }
            settings.defaultFont = choice.FontName;
            settings.defaultSize = choice.FontSize;
            ApplyWritepadTheme();
            InvalidateDocumentPages();
            settings.Save();
            // Kept so the catch can restore both the settings and the registration.
            bool previousTextFiles = settings.useForTextFiles;
            bool previousDocxFiles = settings.useForDocxFiles;
            try {
                TextFileAssociation.SetRegistered(choice.UseForTextFiles, choice.UseForDocxFiles, Application.ExecutablePath);
                settings.useForTextFiles = choice.UseForTextFiles;
                settings.useForDocxFiles = choice.UseForDocxFiles;
                settings.Save();
                if (choice.OpenDefaultApps) {
                    // Without a chosen extension, the announcement names .txt.
                    string extension = choice.DefaultExtension ?? ".txt";
                    Announce(L.T("Otvaram Windowsove postavke zadanih aplikacija. Potvrdite Writepad za nastavak ", "Otvaram Windows podešavanja podrazumevanih aplikacija. Potvrdite Writepad za nastavak ", "Opening Windows Default Apps settings. Confirm Writepad for the ") + extension + ".");
                    TextFileAssociation.OpenDefaultApps();
                }
                else {
                    Announce(L.T("Postavke uređivača datoteka su spremljene.", "Podešavanja uređivača datoteka su sačuvana.", "File-editor preferences were saved."));
                }
            }
            catch (Exception ex) {
                settings.useForTextFiles = previousTextFiles;
                settings.useForDocxFiles = previousDocxFiles;
                // Rollback errors are ignored so the original failure is still reported.
                try {
                    TextFileAssociation.SetRegistered(previousTextFiles, previousDocxFiles, Application.ExecutablePath);
                    settings.Save();
                } catch { }
                AccessibleDialog.Alert(this, L.T("Postavke", "Podešavanja", "Preferences"), L.T("Postavke uređivača datoteka nije moguće primijeniti.", "Podešavanja uređivača datoteka nije moguće primeniti.", "The file-editor preferences could not be applied.") + Environment.NewLine + ex.Message);
            }
            FocusWritingArea();
        }
        /// <summary>
        /// Uses the current culture's general date and time pattern, so the text follows the user's
        /// regional settings.
        /// </summary>
        internal static string DateAndTimeText(DateTime value) {
            return value.ToString("G", CultureInfo.CurrentCulture);
        }

        private void InsertDateAndTime() {
            // A read-only document gets only the announcement; nothing is inserted.
            if (editor.ReadOnly) { AnnounceFromEditor(L.T("Dokument je samo za čitanje.", "Dokument je samo za čitanje.", "The document is read only.")); return; }
            string text = DateAndTimeText(DateTime.Now);
            // Replaces the selection, or inserts at the caret when nothing is selected.
            editor.SelectedText = text;
            FocusWritingArea();
            AnnounceFromEditor(L.T("Umetnuti su datum i vrijeme: ", "Umetnuti su datum i vreme: ", "Date and time inserted: ") + text);
        }

        /// <summary>
        /// Asks for a PDF location named after the current document and writes it with
        /// SaveFormattedExport. Unlike saving as PDF, this skips DocumentHistory.Write and leaves
        /// currentPath and modified unchanged.
        /// </summary>
        private void ExportPdf() {
            string extension = "pdf";
            string output;
            using (SaveFileDialog dialog = new SaveFileDialog()) {
                dialog.InitialDirectory = string.IsNullOrEmpty(currentPath) ? Environment.GetFolderPath(Environment.SpecialFolder.Personal) : Path.GetDirectoryName(Path.GetFullPath(currentPath));
                dialog.Filter = L.T("PDF dokument (*.pdf)|*.pdf", "PDF dokument (*.pdf)|*.pdf", "PDF document (*.pdf)|*.pdf");
                dialog.DefaultExt = extension;
                dialog.AddExtension = true;
                dialog.FileName = (string.IsNullOrEmpty(currentPath) ? L.T("Dokument", "Dokument", "Document") : Path.GetFileNameWithoutExtension(currentPath)) + "." + extension;
                dialog.Title = extension == "pdf" ? L.T("Izvezi u PDF", "Izvezi u PDF", "Export to PDF") : L.T("Izvezi u Microsoft Word", "Izvezi u Microsoft Word", "Export to Microsoft Word");
                // Cancelling returns focus to the writing area without exporting.
                if (dialog.ShowDialog(this) != DialogResult.OK) {
                    FocusWritingArea();
                    return;
                }
                output = dialog.FileName;
            }
            try {
                SaveFormattedExport(output);
                Announce(L.T("Dokument je izvezen u PDF.", "Dokument je izvezen u PDF.", "The document was exported to PDF."));
            }
            catch (Exception ex) { AccessibleDialog.Alert(this, L.T("Pogreška pri izvozu", "Greška pri izvozu", "Export error"), ex.Message); }
            // Focus returns to the writing area after success or failure.
            FocusWritingArea();
        }
    }
}
