/*
 * Adds the writer window's document switcher, its right-click menu, writing-mode commands,
 * keyboard shortcuts, word wrap and recovery-timer setup. The switcher rebuilds its list from
 * every open, undisposed WriterForm each time it drops down. The right-click menu copies the main
 * menu recursively, and each copy keeps its source item in Tag so it can be re-synced whenever the
 * menu opens. Markdown parsing is cached against textVersion, and RefreshWritingArea clears that
 * cache and rebuilds inline formatting whenever the writing mode changes.
 * AddExtendedContextCommands inserts at fixed indexes, so it must run after the mirrored commands
 * are in place.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace WriterApp
{
    // The full writing application window.
    internal sealed partial class WriterForm : AccessibleForm
    {
        /// <summary>
        /// Adds the picker to its own bar and sets the control order and status-strip layout. It
        /// also hooks the window events that keep every window's picker label current.
        /// </summary>
        private void InitializeDocumentSwitcher() {
            documentPicker.AutoToolTip = false;
            // The list is rebuilt on every opening, so it always matches the windows open at that
            // moment. A modified "Notes" saved at C:\Docs\Notes.md shows as "* Notes — C:\Docs",
            // and the entry for this window is checked.
            documentPicker.DropDownOpening += delegate {
                documentPicker.DropDownItems.Clear();
                foreach (WriterForm target in Application.OpenForms.OfType<WriterForm>().Where(f => !f.IsDisposed)) {
                    ToolStripMenuItem item = new ToolStripMenuItem((target.modified ? "* " : "") + target.DocumentDisplayName + (string.IsNullOrEmpty(target.currentPath) ? "" : " — " + Path.GetDirectoryName(target.currentPath))) { Checked = target == this };
                    // Restores a minimized target before activating it, then moves focus into its
                    // writing area so typing continues there.
                    item.Click += delegate { if (target.WindowState == FormWindowState.Minimized) target.WindowState = FormWindowState.Normal; target.Show(); target.Activate(); target.FocusWritingArea(); };
                    documentPicker.DropDownItems.Add(item);
                }
            };
            documentBar.Items.Add(documentPicker);
            Controls.Add(documentBar);
            // Windows Forms docks controls from the highest child index down. This places the menu
            // first, the document bar second and the canvas, at index 0, last.
            Controls.SetChildIndex(canvas, 0);
            Controls.SetChildIndex(menu, Controls.Count - 1);
            Controls.SetChildIndex(documentBar, Controls.Count - 2);
            // A wrapping flow layout moves status items onto extra rows instead of dropping those
            // that do not fit.
            status.LayoutStyle = ToolStripLayoutStyle.Flow;
            ((FlowLayoutSettings)status.LayoutSettings).WrapContents = true;
            status.SizingGrip = false;
            // Any window's save state or name can change while another window is active, so all
            // labels are refreshed on show, activation and close.
            Shown += delegate { RefreshDocumentSwitchers(); };
            Activated += delegate { RefreshDocumentSwitchers(); };
            FormClosed += delegate { RefreshDocumentSwitchers(); };
        }

        /// <summary>
        /// Updates the label on every open window, not just the caller. The tooltip falls back to
        /// the display name for unsaved documents, and the accessible name repeats the visible text
        /// so screen readers announce the star and the name.
        /// </summary>
        internal static void RefreshDocumentSwitchers() {
            foreach (WriterForm form in Application.OpenForms.OfType<WriterForm>().Where(f => !f.IsDisposed)) {
                form.documentPicker.Text = L.T("Dokument: ", "Dokument: ", "Document: ") + (form.modified ? "* " : "") + form.DocumentDisplayName;
                form.documentPicker.ToolTipText = form.currentPath ?? form.DocumentDisplayName;
                form.documentPicker.AccessibleName = form.documentPicker.Text;
            }
        }

        /// <summary>
        /// Appends a separator and a copy of each top-level main-menu entry. The copies start stale
        /// and are brought up to date on every Opening.
        /// </summary>
        private void AddMainMenuContextCommands() {
            editorContext.Items.Add(new ToolStripSeparator());
            foreach (ToolStripItem item in menu.Items) editorContext.Items.Add(CopyContextCommand(item));
            editorContext.Opening += delegate { RefreshContextCommands(editorContext.Items); };
        }
        /// <summary>
        /// Recursive copy. Each copy's Tag holds its source item, which RefreshContextCommands
        /// later reads. Only leaf items get a click handler; submenus just open.
        /// </summary>
        private ToolStripItem CopyContextCommand(ToolStripItem source) {
            if (source is ToolStripSeparator) { ToolStripSeparator separator = new ToolStripSeparator(); separator.Tag = source; return separator; }
            ToolStripMenuItem command = (ToolStripMenuItem)source; ToolStripMenuItem copy = MenuItem(command.Text); copy.Tag = command;
            foreach (ToolStripItem item in command.DropDownItems) copy.DropDownItems.Add(CopyContextCommand(item));
            // Forwards the click to the real menu item only while it still exists, is enabled and
            // is available. A copy that was not refreshed in time therefore cannot run a disabled
            // command.
            if (command.DropDownItems.Count == 0) copy.Click += delegate { if (!command.IsDisposed && command.Enabled && command.Available) command.PerformClick(); };
            // Submenus re-sync their own children when opened, because the top-level Opening
            // refresh may be outdated by then.
            copy.DropDownOpening += delegate { RefreshContextCommands(copy.DropDownItems); };
            return copy;
        }
        /// <summary>
        /// Copies the live state of each Tag source onto its mirror and recurses into submenus.
        /// Entries whose Tag is neither a separator nor an undisposed menu item are skipped, so
        /// they keep their own state.
        /// </summary>
        private void RefreshContextCommands(ToolStripItemCollection items) {
            foreach (ToolStripItem item in items) {
                ToolStripSeparator separator = item.Tag as ToolStripSeparator;
                if (separator != null) { item.Available = separator.Available; continue; }
                ToolStripMenuItem copy = item as ToolStripMenuItem, command = item.Tag as ToolStripMenuItem; if (copy == null || command == null || command.IsDisposed) continue;
                copy.Text = command.Text; copy.AccessibleName = command.AccessibleName; copy.AccessibleDescription = command.AccessibleDescription;
                copy.Enabled = command.Enabled; copy.Available = command.Available; copy.CheckState = command.CheckState;
                copy.ShortcutKeyDisplayString = command.ShortcutKeyDisplayString; copy.ShowShortcutKeys = command.ShowShortcutKeys; RefreshContextCommands(copy.DropDownItems);
            }
        }
        /// <summary>
        /// Passes Keys.None, so the shortcut appears only as display text. The keys themselves are
        /// handled by the main menu or by HandleWritingShortcut.
        /// </summary>
        private ToolStripMenuItem ContextCommand(string label, Action action, string shortcut) {
            ToolStripMenuItem item = Item(label, delegate { action(); }, Keys.None); item.ShortcutKeyDisplayString = shortcut; return item;
        }
        private void AddExtendedContextCommands() {
            ToolStripMenuItem format = new ToolStripMenuItem(L.T("Oblikovanje", "Oblikovanje", "Formatting"));
            format.DropDownItems.Add(ContextCommand(L.T("Podebljano", "Podebljano", "Bold"), delegate { ApplyLineOrSelectionStyle(FontStyle.Bold); }, "Ctrl+Shift+1"));
            format.DropDownItems.Add(ContextCommand(L.T("Kurziv", "Kurziv", "Italic"), delegate { ApplyLineOrSelectionStyle(FontStyle.Italic); }, "Ctrl+Shift+2"));
            format.DropDownItems.Add(ContextCommand(L.T("Podcrtano", "Podvučeno", "Underline"), delegate { ApplyLineOrSelectionStyle(FontStyle.Underline); }, "Ctrl+Shift+3"));
            format.DropDownItems.Add(new ToolStripSeparator());
            format.DropDownItems.Add(ContextCommand(L.T("Vrsta i veličina slova...", "Vrsta i veličina slova...", "Font and size..."), ChooseDocumentFont, ""));
            ToolStripMenuItem alignment = new ToolStripMenuItem(L.T("Poravnanje", "Poravnanje", "Alignment"));
            alignment.DropDownItems.Add(ContextCommand(L.T("Lijevo", "Levo", "Left"), delegate { AlignText("left"); }, ""));
            alignment.DropDownItems.Add(ContextCommand(L.T("Sredina", "Sredina", "Center"), delegate { AlignText("center"); }, ""));
            alignment.DropDownItems.Add(ContextCommand(L.T("Desno", "Desno", "Right"), delegate { AlignText("right"); }, ""));
            alignment.DropDownItems.Add(ContextCommand(L.T("Obostrano", "Obostrano", "Justify"), delegate { AlignText("justify"); }, ""));
            format.DropDownItems.Add(alignment);
            ToolStripMenuItem styles = new ToolStripMenuItem(L.T("Naslovi i običan tekst", "Naslovi i običan tekst", "Headings and body text"));
            // The loop variable is copied into level so each delegate keeps its own value. Without
            // the copy, every heading entry would see the value after the loop ends, which is 7.
            for (int i = 1; i <= 6; i++) { int level = i; styles.DropDownItems.Add(ContextCommand(L.T("Naslov ", "Naslov ", "Heading ") + level, delegate { SetWritingStyle(level); }, "Ctrl+" + level)); }
            styles.DropDownItems.Add(ContextCommand(L.T("Običan tekst", "Običan tekst", "Body text"), delegate { SetWritingStyle(0); }, "Ctrl+7"));
            format.DropDownItems.Add(styles);
            ToolStripMenuItem insert = new ToolStripMenuItem(L.T("Umetni", "Umetni", "Insert"));
            ToolStripMenuItem comment = ContextCommand(L.T("Komentar...", "Komentar...", "Comment..."), InsertComment, "");
            insert.DropDownItems.Add(comment); insert.DropDownItems.Add(ContextCommand(L.T("Fusnotu...", "Fusnotu...", "Footnote..."), InsertFootnote, ""));
            insert.DropDownItems.Add(ContextCommand(L.T("Prijelom stranice", "Prelom stranice", "Page break"), InsertPageBreak, "Ctrl+Enter"));
            insert.DropDownItems.Add(ContextCommand(L.T("Datum i vrijeme", "Datum i vreme", "Date and time"), InsertDateAndTime, "Ctrl+F5"));
            insert.DropDownItems.Add(ContextCommand(L.T("Tablicu...", "Tabelu...", "Table..."), InsertTable, ""));
            insert.DropDownItems.Add(ContextCommand(L.T("Svojstva tablice...", "Svojstva tabele...", "Table properties..."), TableProperties, ""));
            insert.DropDownItems.Add(ContextCommand(L.T("Tekst iz datoteke...", "Tekst iz datoteke...", "Text from file..."), InsertFile, ""));
            ToolStripMenuItem find = new ToolStripMenuItem(L.T("Traženje i kretanje", "Pretraga i kretanje", "Find and navigate"));
            find.DropDownItems.Add(ContextCommand(L.T("Traži...", "Pronađi...", "Find..."), delegate { ShowFind(false); }, "Ctrl+F"));
            ToolStripMenuItem replace = ContextCommand(L.T("Zamijeni tekst...", "Zameni tekst...", "Replace text..."), delegate { ShowFind(true); }, "Ctrl+H"); find.DropDownItems.Add(replace);
            find.DropDownItems.Add(ContextCommand(L.T("Idi na redak...", "Idi na red...", "Go to line..."), GoToLine, "Ctrl+G")); find.DropDownItems.Add(ContextCommand(L.T("Idi na stranicu...", "Idi na stranicu...", "Go to page..."), GoToPage, "Ctrl+Shift+G")); find.DropDownItems.Add(ContextCommand(L.T("Popis naslova...", "Spisak naslova...", "Heading list..."), ListWritingHeadings, "Ctrl+Shift+H"));
            find.DropDownItems.Add(ContextCommand(L.T("Dodaj knjižnu oznaku", "Dodaj obeleživač", "Add bookmark"), delegate { AddBookmark(false); }, "F6")); find.DropDownItems.Add(ContextCommand(L.T("Idi na knjižnu oznaku...", "Idi na obeleživač...", "Go to bookmark..."), GoToBookmark, "F7"));
            // The fixed indexes need at least nine items already in editorContext, or Insert
            // throws ArgumentOutOfRangeException.
            editorContext.Items.Insert(9, format); editorContext.Items.Insert(10, insert); editorContext.Items.Add(new ToolStripSeparator()); editorContext.Items.Add(find);
            editorContext.Items.Add(ContextCommand(L.T("Broj riječi, znakova i stranica...", "Broj reči, karaktera i stranica...", "Word, character, and page counts..."), ShowTextCounts, "F2"));
            editorContext.Items.Add(ContextCommand(L.T("Dnevnik pisanja...", "Dnevnik pisanja...", "Writing journal..."), ShowWritingJournal, "Shift+F12"));
            editorContext.Items.Add(ContextCommand(L.T("Prethodne verzije dokumenta...", "Prethodne verzije dokumenta...", "Previous document versions..."), ShowDocumentHistory, ""));
            // Editing submenus and Replace are disabled for read-only text. Comment needs a
            // selection of at least one character.
            editorContext.Opening += delegate { format.Enabled = insert.Enabled = replace.Enabled = !editor.ReadOnly; comment.Enabled = editor.SelectionLength > 0; };
        }
        /// <summary>
        /// Returns the cached parse when it matches the current textVersion and editor length.
        /// Otherwise it re-parses only if the text really differs, and it always records the new
        /// version.
        /// </summary>
        private MarkdownDocument Markdown() {
            if (parsedMarkdown != null && parsedMarkdownVersion == textVersion && parsedMarkdown.Source.Length == editor.TextLength) return parsedMarkdown;
            string source = editor.Text;
            bool blankHeaders = true;
            // If the extension lookup throws, headers keep the default of needing a blank line
            // before them.
            try { blankHeaders = PandocEngine.Extensions(meta)["blank_before_header"]; } catch { }
            // If only the version moved but the text is identical, such as after an undo back to
            // the same text, the old parse is kept and simply re-stamped.
            if (parsedMarkdown == null || parsedMarkdown.Source != source) parsedMarkdown = MarkdownDocument.Parse(source, blankHeaders);
            parsedMarkdownVersion = textVersion;
            return parsedMarkdown;
        }
        /// <summary>
        /// Returns null whenever the cache is stale, so callers must handle null and never trigger
        /// a parse.
        /// </summary>
        private MarkdownDocument CurrentMarkdown() {
            // Cursor and screen-reader events must never tokenize a long writing.
            return parsedMarkdown != null && parsedMarkdownVersion == textVersion && parsedMarkdown.Source.Length == editor.TextLength ? parsedMarkdown : null;
        }

        /// <summary>
        /// Adds recovery, history and export commands to the File menu and builds the Writing menu
        /// with its mode, Pandoc and journal items.
        /// </summary>
        private ToolStripMenuItem BuildWritingMenu(ToolStripMenuItem file) {
            // The commands go before the last four File items. With 10 items they land at indexes
            // 6 to 9 and push the old last four to 10 to 13. Math.Max uses index 0 when there are
            // fewer than four items.
            int fileInsert = Math.Max(0, file.DropDownItems.Count - 4);
            file.DropDownItems.Insert(fileInsert++, Item(L.T("Oporavi dokument...", "Oporavi dokument...", "Recover document..."), delegate { RecoverWorkingCopy(false); }, Keys.Control | Keys.F10));
            file.DropDownItems.Insert(fileInsert++, Item(L.T("Spremi kopiju za oporavak", "Sačuvaj kopiju za oporavak", "Save recovery copy"), delegate { SaveRecoveryNow(true); }, Keys.Control | Keys.F11));
            file.DropDownItems.Insert(fileInsert++, Item(L.T("Prethodne verzije dokumenta...", "Prethodne verzije dokumenta...", "Previous document versions..."), delegate { ShowDocumentHistory(); }, Keys.None));
            file.DropDownItems.Insert(fileInsert, Item(L.T("Izvezi Markdown...", "Izvezi Markdown...", "Export Markdown..."), delegate { ExportMarkdown(); }, Keys.Control | Keys.F12));

            ToolStripMenuItem writing = MenuItem(L.T("&Pisanje", "&Pisanje", "&Writing"));
            plainWritingItem = Item(L.T("Pisanje (običan tekst)", "Pisanje (običan tekst)", "Writing (plain text)"), delegate { SetWritingMode(false); }, Keys.None);
            markdownItem = Item(L.T("Pisanje (Pandoc Markdown)", "Pisanje (Pandoc Markdown)", "Writing (Pandoc Markdown)"), delegate { SetWritingMode(true); }, Keys.None);
            writing.DropDownItems.Add(plainWritingItem); writing.DropDownItems.Add(markdownItem);
            writing.DropDownItems.Add(new ToolStripSeparator());
            BuildPandocMenu(writing);
            writing.DropDownItems.Add(new ToolStripSeparator());
            writing.DropDownItems.Add(Item(L.T("Dnevnik pisanja...", "Dnevnik pisanja...", "Writing journal..."), delegate { ShowWritingJournal(); }, Keys.Shift | Keys.F12));
            // Runs after both mode items exist, so their check marks match meta.markdown from the
            // start.
            RefreshWritingModeMenu();
            return writing;
        }

        /// <summary>
        /// Returns true when the key is consumed. Exact combinations are compared first, so
        /// Ctrl+Shift+1 is handled by its own branch and never reaches the Control-only checks
        /// below.
        /// </summary>
        private bool HandleWritingShortcut(Keys key) {
            if (key == (Keys.Control | Keys.Alt | Keys.M)) { ShowPandocGuide(); return true; }
            if (key == (Keys.Shift | Keys.F6)) { ShowMarkdownPreview(); return true; }
            if (key == (Keys.Shift | Keys.F12)) { ShowWritingJournal(); return true; }
            if (key == (Keys.Control | Keys.Shift | Keys.H)) { ListWritingHeadings(); return true; }
            if (key == (Keys.Control | Keys.Shift | Keys.D1)) { ApplyLineOrSelectionStyle(FontStyle.Bold); return true; }
            if (key == (Keys.Control | Keys.Shift | Keys.D2)) { ApplyLineOrSelectionStyle(FontStyle.Italic); return true; }
            if (key == (Keys.Control | Keys.Shift | Keys.D3)) { ApplyLineOrSelectionStyle(FontStyle.Underline); return true; }
            if (key == (Keys.Control | Keys.B)) { ToggleInlineStyle(true); return true; }
            if (key == (Keys.Control | Keys.I)) { ToggleInlineStyle(false); return true; }
            if (key == (Keys.Control | Keys.U)) { ToggleInlineStyle(FontStyle.Underline); return true; }
            Keys modifiers = key & Keys.Modifiers;
            // The remaining shortcuts need Control alone. Ctrl+Shift+4 or Ctrl+Alt+2 falls through
            // as unhandled.
            if (modifiers != Keys.Control) return false;
            Keys code = key & Keys.KeyCode;
            // Maps the digit to a heading level. Ctrl+3 gives (int)D3 - (int)D1 + 1 = 3, and the
            // number-pad keys follow the same rule.
            if (code >= Keys.D1 && code <= Keys.D6) { SetWritingStyle((int)code - (int)Keys.D1 + 1); return true; }
            if (code >= Keys.NumPad1 && code <= Keys.NumPad6) { SetWritingStyle((int)code - (int)Keys.NumPad1 + 1); return true; }
            // Level 0 means body text.
            if (code == Keys.D7 || code == Keys.NumPad7) { SetWritingStyle(0); return true; }
            if (code == Keys.F1) { MoveHeading(false); return true; }
            if (code == Keys.F2) { MoveHeading(true); return true; }
            if (code == Keys.F10) { RecoverWorkingCopy(false); return true; }
            if (code == Keys.F11) { SaveRecoveryNow(true); return true; }
            if (code == Keys.F12) { ExportMarkdown(); return true; }
            return false;
        }
        private void InitializeWritingTools() {
            // Each timer tick saves a silent recovery copy and prunes history; one cleanup also
            // runs at startup.
            RefreshWritingArea(); recoveryTimer.Tick += delegate { SaveRecoveryNow(false); DocumentHistory.TryCleanup(); }; DocumentHistory.TryCleanup();
            // Automated runs start no timer and show no recovery, news or update prompt.
            // BeginInvoke delays that work until the Shown event has returned and the window is on
            // screen.
            if (!Program.AutomatedRun) { recoveryTimer.Start(); EventHandler shown = null; shown = delegate { BeginInvoke(new MethodInvoker(delegate { RecoverWorkingCopy(true); if (UpdatePackage.TakeWhatsNewMarker()) ShowWhatsNew(); BeginAutomaticUpdateCheck(); })); }; Shown += shown; }
            editor.NvdaCaretKey = PrepareNvdaCaretReading;
            // Disposing the timer on close keeps a pending tick from saving a recovery copy of a
            // closed window.
            FormClosed += delegate { recoveryTimer.Dispose(); formattingCues.Dispose(); };
        }
        /// <summary>
        /// With wrap on, no scroll bars are shown; with it off, only a horizontal bar is.
        /// </summary>
        private void ApplyEditorWordWrap() {
            editor.WordWrap = settings.wordWrap;
            editor.ScrollBars = settings.wordWrap ? RichTextBoxScrollBars.None : RichTextBoxScrollBars.Horizontal;
        }
        private void WordWrapSettingChanged() {
            // Setting wordWrapItem.Checked in the catch block can call this method again. The flag
            // makes those nested calls return at once.
            if (changingWordWrapSetting || wordWrapItem == null) return;
            changingWordWrapSetting = true;
            bool previous = settings.wordWrap;
            try {
                settings.wordWrap = wordWrapItem.Checked;
                ApplyEditorWordWrap();
                // If saving fails, the catch block restores the previous setting, check mark and
                // editor state before reporting the error.
                settings.Save();
            } catch (Exception x) {
                settings.wordWrap = previous;
                wordWrapItem.Checked = previous;
                ApplyEditorWordWrap();
                AccessibleDialog.Alert(this, L.T("Prijelom riječi", "Prelamanje reči", "Word wrap"), x.Message);
            } finally {
                changingWordWrapSetting = false;
            }
            // Layout, focus and the announcement run whether or not the save worked, and the
            // message reflects the setting actually in effect.
            LayoutEditor();
            FocusWritingArea();
            AnnounceFromEditor(settings.wordWrap ? L.T("Prijelom riječi uključen.", "Prelamanje reči uključeno.", "Word wrap on.") : L.T("Prijelom riječi isključen.", "Prelamanje reči isključeno.", "Word wrap off."));
        }
        /// <summary>
        /// Rebuilds state that depends on the writing mode. Clearing the spans, the heading context
        /// and the cached parse makes later calls work from the current text.
        /// </summary>
        private void RefreshWritingArea() {
            inlineFormatting.Spans.Clear();
            RefreshWritingModeMenu();
            editor.DocumentAccessibleName = meta.markdown ? L.T("Pandoc Markdown okvir, dokument za pisanje", "Pandoc Markdown okvir, dokument za pisanje", "Pandoc Markdown writing area, writing document") : L.T("Pisanje (običan tekst), dokument za pisanje", "Pisanje (običan tekst), dokument za pisanje", "Writing (plain text), writing document");
            editor.AccessibleName = editor.DocumentAccessibleName;
            lastHeadingContext = null;
            parsedMarkdown = null;
            if (meta.markdown) {
                MarkdownDocument document = Markdown();
                // Inline formatting is found from a fresh parse, and the code ranges are passed
                // along with the source.
                inlineFormatting.Discover(document.Source, document.CodeRanges);
            }
            RefreshInlineMenuState();
        }
        /// <summary>
        /// The null checks allow this to run before BuildWritingMenu has created the mode items.
        /// Pandoc-only commands are enabled only in Markdown mode.
        /// </summary>
        private void RefreshWritingModeMenu() {
            if (plainWritingItem != null) plainWritingItem.Checked = !meta.markdown;
            if (markdownItem != null) markdownItem.Checked = meta.markdown;
            foreach (ToolStripMenuItem item in pandocOnlyMenuItems) item.Enabled = meta.markdown;
        }
        private void SetWritingMode(bool markdown) {
            if (meta.markdown != markdown) {
                // Conversion runs before meta.markdown flips, while the text is still treated as
                // plain.
                if (markdown) ConvertPlainFormattingToMarkdown();
                meta.markdown = markdown; modified = true;
                RefreshWritingArea(); UpdateTitle(); UpdateStatus();
            } else RefreshWritingModeMenu();
            FocusWritingArea();
            // The mode is announced even when nothing changed, so screen-reader users always hear
            // which mode is active.
            AnnounceFromEditor(meta.markdown ? L.T("Pisanje (Pandoc Markdown) odabrano. Control+Alt+M otvara pravila, a Shift+F6 pregled.", "Pisanje (Pandoc Markdown) izabrano. Control+Alt+M otvara pravila, a Shift+F6 pregled.", "Writing (Pandoc Markdown) selected. Control+Alt+M opens the guide; Shift+F6 opens preview.") : L.T("Pisanje (običan tekst) odabrano.", "Pisanje (običan tekst) izabrano.", "Writing (plain text) selected."));
        }
    }
}
