/*
 * Provides the writer's find/replace window, a help viewer and two input forms for inserting
 * headings and a title page. The find dialog keeps its search position in fields shared by
 * FindNext, ReplaceCurrent and ReplaceAll. Every successful operation ends in CompleteAtCaret,
 * which writes the message to a label, returns focus and speaks it. ChapterDialog and
 * TitlePageDialog build their controls, run ShowDialog and validate only after OK. They return
 * null on cancel or invalid input, so callers must check for null before inserting anything.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Drawing;
using System.Drawing.Printing;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using WeCantSpell.Hunspell;

namespace WriterApp
{
    /// <summary>
    /// Searches and edits the given editor in place, reading its current text and selection on
    /// every call.
    /// </summary>
    internal sealed class FindReplaceDialog : AccessibleForm
    {
        private readonly RichTextBox editor;
        private readonly TextBox find;
        private readonly TextBox replace;
        private readonly Label feedback;
        private readonly Action returnFocus;
        private readonly Action<string> announce;
        private readonly bool showReplace;
        /// <summary>
        /// The search text that the stored position belongs to; when the box holds different text,
        /// FindNextMatch starts over from the caret.
        /// </summary>
        private string activeFind = "";
        /// <summary>
        /// nextSearchStart is where the next Find begins; currentMatchStart is the start of the
        /// last match found, or -1 when none is pending, and currentMatchLength is that match's
        /// length.
        /// </summary>
        private int nextSearchStart, currentMatchStart = -1, currentMatchLength;

        public FindReplaceDialog(RichTextBox editor, bool showReplace, Action returnFocus, Action<string> announce)
        {
            this.editor = editor; this.returnFocus = returnFocus; this.announce = announce; this.showReplace = showReplace;
            // Searching starts just past the current selection, so a selected word is not found
            // again as the first match; a selection at 5 with length 3 starts the first search at
            // 8.
            nextSearchStart = editor.SelectionStart + editor.SelectionLength;
            Text = showReplace ? L.T("Traži i zamijeni", "Pronađi i zameni", "Find and replace") : L.T("Traži", "Pronađi", "Find");
            Width = 540; Height = showReplace ? 310 : 245; StartPosition = FormStartPosition.CenterParent;
            Font = SystemFonts.MessageBoxFont; ShowInTaskbar = false;

            Controls.Add(DialogLayout.Label(L.T("Tekst za traženje:", "Tekst za pretragu:", "Find what:"), 15, 15, 480));
            find = new TextBox { Left = 15, Top = 42, Width = 480, AccessibleName = L.T("Tekst za traženje", "Tekst za pretragu", "Find what") };
            Controls.Add(find);
            replace = new TextBox { Left = 15, Top = 105, Width = 480, AccessibleName = L.T("Zamijeni tekstom", "Zameni tekstom", "Replace with"), Visible = showReplace };
            var replaceLabel = DialogLayout.Label(L.T("Zamijeni tekstom:", "Zameni tekstom:", "Replace with:"), 15, 80, 480);
            replaceLabel.Visible = showReplace; Controls.Add(replaceLabel); Controls.Add(replace);
            var next = new Button { Left = 135, Top = showReplace ? 165 : 100, Width = 110, Height = 30, Text = showReplace ? L.T("Zamijeni", "Zameni", "Replace") : L.T("Traži sljedeće", "Pronađi sledeće", "Find next") };
            // The same button replaces in replace mode and finds in find mode; Enter in the find
            // box still runs FindNext in both modes.
            next.Click += (sender, e) => { if (showReplace) ReplaceCurrent(); else FindNext(); };
            Controls.Add(next);
            var all = new Button { Left = 255, Top = 165, Width = 110, Height = 30, Text = L.T("Zamijeni sve", "Zameni sve", "Replace all"), Visible = showReplace };
            all.Click += (sender, e) => ReplaceAll(); Controls.Add(all);
            var close = DialogLayout.Button(L.T("Zatvori", "Zatvori", "Close"), 375, showReplace ? 165 : 100, DialogResult.None);
            // Closing goes through CloseAndReturn; CancelButton also ties this button to Escape,
            // though ProcessCmdKey handles Escape first.
            close.Click += (sender, e) => CloseAndReturn(); Controls.Add(close); CancelButton = close;
            Shown += (sender, e) => find.Focus();
            // Focus goes back to the document however the form closes, whether by button, Escape
            // or the window frame.
            FormClosed += (sender, e) => ReturnToDocument();
            // The label sits under the buttons of whichever mode is shown and holds the last
            // result message.
            feedback = DialogLayout.Label("", 15, showReplace ? 210 : 145, 480); feedback.Height = 35;
            feedback.AccessibleName = L.T("Poruka traženja i zamjene", "Poruka pretrage i zamene", "Find and replace message");
            Controls.Add(feedback);
        }

        /// <summary>
        /// Puts the caret at the match start with an empty selection; keeping SelectionStart equal
        /// to currentMatchStart is what lets the next call continue the same run instead of
        /// starting over.
        /// </summary>
        public void FindNext()
        {
            int at; string found;
            if (FindNextMatch(out at, out found)) { editor.Select(at, 0); CompleteAtCaret(found); }
        }

        /// <summary>
        /// Returns the next match at or after nextSearchStart, with its index and the text actually
        /// found; returns false for an empty search box, and beeps and alerts when nothing more is
        /// found.
        /// </summary>
        private bool FindNextMatch(out int at, out string found)
        {
            at = -1; found = "";
            if (string.IsNullOrEmpty(find.Text)) return false;
            // Restart from the caret when the search text changed, or when a match is pending and
            // the caret was moved away from it, so searching always follows the user's current
            // position.
            if (!string.Equals(activeFind, find.Text, StringComparison.CurrentCulture) ||
                (currentMatchStart >= 0 && editor.SelectionStart != currentMatchStart))
            {
                activeFind = find.Text;
                nextSearchStart = editor.SelectionStart + editor.SelectionLength;
                currentMatchStart = -1; currentMatchLength = 0;
            }
            // Clamp the start into 0..TextLength, because the text may have become shorter since
            // the position was stored.
            int start = Math.Max(0, Math.Min(nextSearchStart, editor.TextLength));
            // RichTextBoxFinds.None does not match case, so searching for 'The' also finds 'the'.
            at = editor.Find(find.Text, start, RichTextBoxFinds.None);
            if (at < 0) { NoMoreMatches(); return false; }
            currentMatchStart = at;
            currentMatchLength = find.Text.Length;
            // Continue after the match: a match of 'ab' at 10 gives 12 as the next start, and
            // Math.Max keeps the position moving by at least one.
            nextSearchStart = Math.Min(editor.TextLength, at + Math.Max(1, currentMatchLength));
            // Report the document's own characters rather than the search text, since a
            // case-insensitive match may differ in case; the length is clamped to the end of the
            // text.
            found = editor.Text.Substring(at, Math.Min(currentMatchLength, editor.TextLength - at));
            return true;
        }

        /// <summary>
        /// Replaces the pending match if the caret still sits at its start and the text there still
        /// equals the search text; otherwise it first finds the next match and replaces that one
        /// instead.
        /// </summary>
        internal void ReplaceCurrent()
        {
            if (!showReplace || string.IsNullOrEmpty(find.Text)) return;
            int at = currentMatchStart;
            // Each check guards against edits made since the match was found: the caret moved, the
            // text became shorter, or the characters changed. The comparison ignores case because
            // the search did too.
            if (at < 0 || editor.SelectionStart != at || at + currentMatchLength > editor.TextLength ||
                !string.Equals(editor.Text.Substring(at, currentMatchLength), find.Text, StringComparison.CurrentCultureIgnoreCase))
            {
                string ignored;
                if (!FindNextMatch(out at, out ignored)) return;
            }
            // Selecting the match and then setting SelectedText replaces exactly those characters
            // with the replacement text.
            editor.Select(at, currentMatchLength);
            editor.SelectedText = replace.Text;
            editor.Select(at, 0);
            // Searching continues after the inserted text, so a replacement that contains the
            // search text is not matched again; replacing 'cat' at 4 with 'cats' resumes at 8.
            nextSearchStart = Math.Min(editor.TextLength, at + replace.Text.Length);
            // Clearing the pending match makes the next Replace look up a fresh match from
            // nextSearchStart instead of reusing the old index.
            currentMatchStart = -1; currentMatchLength = 0;
            CompleteAtCaret(L.T("Zamjena je izvršena.", "Zamena je izvršena.", "Replacement completed."));
        }

        /// <summary>
        /// Replaces every match from the start of the document, wherever the caret is, then leaves
        /// the caret at the first replacement and reports the count.
        /// </summary>
        internal void ReplaceAll()
        {
            if (!showReplace || string.IsNullOrEmpty(find.Text)) return;
            int count = 0, position = 0, firstMatch = -1;
            while (position <= editor.TextLength)
            {
                int at = editor.Find(find.Text, position, RichTextBoxFinds.None);
                if (at < 0) break;
                if (firstMatch < 0) firstMatch = at;
                editor.Select(at, find.Text.Length); editor.SelectedText = replace.Text;
                // Resume after the inserted text, not after the old match: replacing 'a' with 'aa'
                // in 'aaa' matches at 0, 2 and 4, giving 'aaaaaa' with three replacements instead
                // of matching the new letters again.
                count++; position = at + replace.Text.Length;
                if (find.Text.Length == 0) position++;
            }
            // With no match at all nothing was changed, so only the no-more-matches alert is
            // given.
            if (count == 0) { NoMoreMatches(); return; }
            // Bring the stored state in line with the finished run, so a following Find next
            // continues after the first replacement instead of restarting from the caret.
            activeFind = find.Text;
            currentMatchStart = -1; currentMatchLength = 0;
            nextSearchStart = Math.Min(editor.TextLength, firstMatch + replace.Text.Length);
            editor.Select(firstMatch, 0);
            CompleteAtCaret(L.T("Izmjena je završena. Broj zamjena: ", "Izmena je završena. Broj zamena: ", "Replacement completed. Number of replacements: ") + count + ".");
        }

        /// <summary>
        /// The end of the search is reported both by a system beep and by an alert dialog.
        /// </summary>
        private void NoMoreMatches() { System.Media.SystemSounds.Beep.Play(); AccessibleDialog.Alert(this, L.T("Traženje", "Pretraga", "Find"), L.T("Nema više podudaranja.", "Nema više podudaranja.", "No more matches.")); }
        /// <summary>
        /// Stores the message in the label and its accessible name and returns focus to the
        /// document before speaking the message. It speaks through the announce callback, or
        /// without one through the editor if it is an AccessibleRichTextBox; otherwise the label is
        /// the only feedback.
        /// </summary>
        private void CompleteAtCaret(string message)
        {
            feedback.Text = message;
            feedback.AccessibleName = message;
            ReturnToDocument();
            if (announce != null) announce(message);
            else if (editor as AccessibleRichTextBox != null) ((AccessibleRichTextBox)editor).AnnounceMessage(message);
        }
        /// <summary>
        /// Uses the caller's focus action when one was given; otherwise it focuses the editor,
        /// skipping an editor that is already disposed.
        /// </summary>
        private void ReturnToDocument()
        {
            if (returnFocus != null) returnFocus();
            else if (!editor.IsDisposed) editor.Focus();
        }
        public void CloseAndReturn() { Close(); }
        /// <summary>
        /// Ctrl+Shift+F3 finds the next match from any control. Enter acts on the focused box, so
        /// in replace mode Enter in the find box searches and Enter in the replace box replaces.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Escape) { CloseAndReturn(); return true; }
            if (keyData == (Keys.Control | Keys.Shift | Keys.F3)) { FindNext(); return true; }
            if (keyData == Keys.Enter && find.Focused) { FindNext(); return true; }
            if (keyData == Keys.Enter && showReplace && replace.Focused) { ReplaceCurrent(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }
        /// <summary>
        /// Sends a key combination through the same handling as a real key press; keys not handled
        /// here reach the base class with an empty message.
        /// </summary>
        internal bool DispatchShortcut(Keys keyData) { Message ignored = new Message(); return ProcessCmdKey(ref ignored, keyData); }
        /// <summary>
        /// Read-only access to the two boxes and to the last feedback message.
        /// </summary>
        internal TextBox FindBox { get { return find; } }
        internal TextBox ReplaceBox { get { return replace; } }
        internal string FeedbackText { get { return feedback.Text; } }
    }

    /// <summary>
    /// Shows the given HTML in a browser control, loading it only once the form is visible and
    /// moving focus into the page when loading ends.
    /// </summary>
    internal sealed class HelpForm : AccessibleForm
    {
        private readonly WebBrowser browser;
        private readonly string helpHtml;
        /// <summary>
        /// Set by the first Shown event, so the page is assigned only once.
        /// </summary>
        private bool helpLoaded;
        public HelpForm(string html)
            : this(html, L.T("Writepad pomoć", "Writepad pomoć", "Writepad Help")) { }

        public HelpForm(string html, string title)
        {
            // A null page becomes empty text, so the later DocumentText assignment never receives
            // null.
            helpHtml = html ?? string.Empty;
            Text = title;
            Width = 900; Height = 680; StartPosition = FormStartPosition.CenterParent;
            // KeyPreview lets the form see key presses before the browser control does.
            KeyPreview = true;
            browser = new WebBrowser
            {
                Dock = DockStyle.Fill,
                AccessibleName = Text,
                IsWebBrowserContextMenuEnabled = false,
                AllowWebBrowserDrop = false,
                TabStop = true
            };
            browser.DocumentCompleted += OnHelpDocumentCompleted;
            Controls.Add(browser);
            Shown += OnHelpShown;
        }

        private void OnHelpShown(object sender, EventArgs e)
        {
            if (helpLoaded) return;
            helpLoaded = true;
            // BeginInvoke queues the load to run after the Shown handler returns; the disposal
            // check covers a form that was closed in between.
            BeginInvoke((MethodInvoker)delegate()
            {
                if (IsDisposed || browser.IsDisposed) return;
                // Load the Help only after its frame has been displayed. This
                // gives screen readers a stable, fully rendered document.
                browser.DocumentText = helpHtml;
                browser.Focus();
            });
        }

        private void OnHelpDocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            // Focus the control first and then the page body, so reading starts inside the help
            // text; both the document and its body are checked for null.
            browser.Focus();
            if (browser.Document != null && browser.Document.Body != null) browser.Document.Body.Focus();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Escape) { Close(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }

    /// <summary>
    /// Carries the choices from ChapterDialog. Kind is one of chapter, head, prologue, epilogue or
    /// custom, and Number is 0 for unnumbered kinds and at least 1 otherwise. NumberPosition is
    /// before or after, and NumberStyle is digits or words.
    /// </summary>
    internal sealed class ChapterInsertResult
    {
        public string Kind, NumberPosition, NumberStyle, Title, CustomLabel, Font, Alignment;
        public float Size;
        public int Number;
        public bool NumberHasPeriod;
    }

    internal static class ChapterDialog
    {
        /// <summary>
        /// Builds the insert-item form from saved defaults, shows it modally and returns the
        /// validated choices, or null on cancel, an invalid number or empty custom text.
        /// </summary>
        public static ChapterInsertResult Show(IWin32Window owner, ChapterDefaults defaults, string defaultFont, float defaultSize, string defaultAlignment)
        {
            using (var dialog = DialogLayout.Form(L.T("Umetni stavku", "Umetni stavku", "Insert item"), 680, 560))
            {
                string kindLabel = L.T("Vrsta stavke:", "Vrsta stavke:", "Item type:");
                // Map the saved kind to a list index; any unknown value selects Chapter.
                int selectedKind = defaults.kind == "head" ? 1 : defaults.kind == "prologue" ? 2 : defaults.kind == "epilogue" ? 3 : defaults.kind == "custom" ? 4 : 0;
                var kind = Choice(kindLabel, 18, 45, 300, new object[] { L.T("Poglavlje", "Poglavlje", "Chapter"), L.T("Glava", "Glava", "Part"), L.T("Prolog", "Prolog", "Prologue"), L.T("Epilog", "Epilog", "Epilogue"), L.T("Prilagođeno", "Prilagođeno", "Custom") }, selectedKind); // AccessibleName kept as this visible label
                string positionLabel = L.T("Položaj broja:", "Položaj broja:", "Number position:");
                var position = Choice(positionLabel, 340, 45, 300, new object[] { L.T("Broj prije", "Broj pre", "Number before"), L.T("Broj poslije", "Broj posle", "Number after") }, defaults.numberPosition == "after" ? 1 : 0);
                string styleLabel = L.T("Način pisanja broja:", "Način pisanja broja:", "Number style:");
                var style = Choice(styleLabel, 18, 120, 300, new object[] { L.T("Znamenkom", "Cifrom", "Digits"), L.T("Riječima", "Rečima", "Words") }, defaults.numberStyle == "words" ? 1 : 0);
                string numberLabel = L.T("Broj; točka je neobavezna (prazno = automatski sljedeći broj):", "Broj; tačka nije obavezna (prazno = automatski sledeći broj):", "Number; the period is optional (blank = next automatic number):");
                // The description tells screen reader users which number a blank box will produce,
                // never less than 1.
                var number = new TextBox { Left = 340, Top = 120, Width = 300, AccessibleName = numberLabel, AccessibleDescription = L.T("Sljedeći automatski broj je ", "Sledeći automatski broj je ", "The next automatic number is ") + Math.Max(1, defaults.nextNumber) };
                string customLabel = L.T("Prilagođeni naziv (upišite vlastiti tekst):", "Prilagođeni naziv (upišite sopstveni tekst):", "Custom text:");
                var custom = new TextBox { Left = 18, Top = 195, Width = 622, AccessibleName = customLabel, Text = "" };
                string titleLabel = L.T("Naslov (nije obavezan):", "Naslov (nije obavezan):", "Title (optional):");
                var title = new TextBox { Left = 18, Top = 270, Width = 622, Height = 80, Multiline = true, ScrollBars = ScrollBars.Vertical, AccessibleName = titleLabel };
                string alignLabel = L.T("Poravnanje:", "Poravnanje:", "Alignment:");
                // A non-blank saved alignment takes precedence over the document default; any
                // value other than right or center selects Left.
                string defaultAlign = string.IsNullOrWhiteSpace(defaults.alignment) ? defaultAlignment : defaults.alignment;
                var align = Choice(alignLabel, 18, 400, 300, new object[] { L.T("Lijevo", "Levo", "Left"), L.T("Desno", "Desno", "Right"), L.T("Sredina", "Sredina", "Center") }, defaultAlign == "right" ? 1 : defaultAlign == "center" ? 2 : 0);
                dialog.Controls.AddRange(new Control[] { DialogLayout.Label(kindLabel, 18, 18, 300), kind, DialogLayout.Label(positionLabel, 340, 18, 300), position, DialogLayout.Label(styleLabel, 18, 93, 300), style, DialogLayout.Label(numberLabel, 340, 93, 300), number, DialogLayout.Label(customLabel, 18, 168, 622), custom, DialogLayout.Label(titleLabel, 18, 243, 622), title, DialogLayout.Label(alignLabel, 18, 373, 300), align });
                Button ok = DialogLayout.Button(L.T("Umetni", "Umetni", "Insert"), 410, 450, DialogResult.OK), cancel = DialogLayout.Button(L.T("Odustani", "Otkaži", "Cancel"), 530, 450, DialogResult.Cancel);
                dialog.Controls.AddRange(new Control[] { ok, cancel }); dialog.AcceptButton = ok; dialog.CancelButton = cancel;
                // Only Chapter and Part, at indexes 0 and 1, take a number, so the number controls
                // are enabled just for them, and the custom text box only for Custom.
                Action updateKind = delegate ()
                {
                    bool numbered = kind.SelectedIndex <= 1;
                    position.Enabled = style.Enabled = number.Enabled = numbered;
                    custom.Enabled = kind.SelectedIndex == 4;
                };
                kind.SelectedIndexChanged += (sender, e) => updateKind();
                // Run once now so the initial enabled state matches the kind chosen from the
                // defaults.
                updateKind();
                dialog.Shown += (sender, e) => kind.Focus();
                if (dialog.ShowDialog(owner) != DialogResult.OK) return null;
                string[] values = { "chapter", "head", "prologue", "epilogue", "custom" };
                // Clamp the index into the five kinds before mapping it to the stored value.
                string itemKind = values[Math.Max(0, Math.Min(4, kind.SelectedIndex))];
                bool numbered2 = itemKind == "chapter" || itemKind == "head";
                string typedNumber = number.Text.Trim();
                // A blank number box keeps the next automatic number.
                int parsedNumber = numbered2 ? Math.Max(1, defaults.nextNumber) : 0;
                // Trailing periods are removed before parsing, so '7.' parses as 7; text that is
                // not a whole number fails the parse, and the item is not inserted.
                if (numbered2 && typedNumber.Length > 0 && !int.TryParse(typedNumber.TrimEnd('.'), out parsedNumber))
                {
                    AccessibleDialog.Alert(owner, L.T("Neispravan broj", "Neispravan broj", "Invalid number"), L.T("Broj stavke može sadržavati samo znamenke i neobaveznu završnu točku.", "Broj stavke može sadržati samo cifre i neobaveznu završnu tačku.", "The item number may contain digits and an optional final period only."));
                    return null;
                }
                // The Custom kind needs its own text, since that text is what gets inserted;
                // whitespace alone counts as empty.
                if (itemKind == "custom" && string.IsNullOrWhiteSpace(custom.Text))
                {
                    AccessibleDialog.Alert(owner, L.T("Prilagođeni naziv nije upisan", "Prilagođeni naziv nije unet", "Custom text is missing"), L.T("U prazno polje upišite tekst koji želite umetnuti kao Naslov 1.", "U prazno polje unesite tekst koji želite da umetnete kao Naslov 1.", "Enter the text to insert as Heading 1 in the blank field."));
                    return null;
                }
                // A typed number below 1, such as -3, is raised to 1. The period flag follows the
                // typed text when a number was typed, and the saved default when the box was
                // blank. Position and style are read even when their controls were disabled, and
                // font and size are fixed to Arial at heading level 1.
                return new ChapterInsertResult { Kind = itemKind, NumberPosition = position.SelectedIndex == 1 ? "after" : "before", NumberStyle = style.SelectedIndex == 1 ? "words" : "digits", Number = numbered2 ? Math.Max(1, parsedNumber) : 0, NumberHasPeriod = numbered2 && (typedNumber.Length == 0 ? defaults.numberHasPeriod : typedNumber.EndsWith(".")), Title = title.Text.Trim(), CustomLabel = custom.Text.Trim(), Font = "Arial", Size = WriterFormatting.HeadingSize(1), Alignment = align.SelectedIndex == 1 ? "right" : align.SelectedIndex == 2 ? "center" : "left" };
            }
        }
        /// <summary>
        /// Creates a fixed list that allows only the given items; selected must be a valid index,
        /// because setting SelectedIndex outside the list throws.
        /// </summary>
        private static ComboBox Choice(string accessibleName, int left, int top, int width, object[] items, int selected)
        {
            var c = new ComboBox { Left = left, Top = top, Width = width, DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = accessibleName };
            c.Items.AddRange(items);
            c.SelectedIndex = selected;
            return c;
        }
    }

    /// <summary>
    /// Trimmed title-page text from TitlePageDialog; all three fields are non-empty.
    /// </summary>
    internal sealed class TitlePageResult { public string Author, Title, PublicationPlaceAndYear; }
    internal static class TitlePageDialog
    {
        /// <summary>
        /// Asks for the author, the title and the place with year, and returns the trimmed values.
        /// It returns null on cancel, and also after an alert when any field is blank or
        /// whitespace.
        /// </summary>
        public static TitlePageResult Show(IWin32Window owner)
        {
            using (var dialog = DialogLayout.Form(L.T("Umetni naslovnu stranicu", "Umetni naslovnu stranicu", "Insert title page"), 620, 405))
            {
                string authorLabel = L.T("Ime i prezime autora:", "Ime i prezime autora:", "Author's full name:");
                var author = new TextBox { Left = 18, Top = 45, Width = 560, AccessibleName = authorLabel };
                string titleLabel = L.T("Naslov djela:", "Naslov dela:", "Title of the work:");
                // Multiline, so the title can span several lines.
                var title = new TextBox { Left = 18, Top = 120, Width = 560, Height = 90, Multiline = true, AccessibleName = titleLabel };
                string datelineLabel = L.T("Mjesto i godina izdanja:", "Mesto i godina izdanja:", "Place and year of publication:");
                // Prefilled with the current year, preceded by a place name in two of the three
                // language variants and by nothing in the third.
                var dateline = new TextBox { Left = 18, Top = 260, Width = 300, Text = L.T("Zagreb, ", "Zagreb, ", "") + DateTime.Now.Year, AccessibleName = datelineLabel };
                dialog.Controls.AddRange(new Control[] { DialogLayout.Label(authorLabel, 18, 18, 560), author, DialogLayout.Label(titleLabel, 18, 93, 560), title, DialogLayout.Label(datelineLabel, 18, 233, 300), dateline });
                Button ok = DialogLayout.Button(L.T("Umetni", "Umetni", "Insert"), 350, 285, DialogResult.OK), cancel = DialogLayout.Button(L.T("Odustani", "Otkaži", "Cancel"), 470, 285, DialogResult.Cancel);
                dialog.Controls.AddRange(new Control[] { ok, cancel }); dialog.AcceptButton = ok; dialog.CancelButton = cancel;
                dialog.Shown += (sender, e) => author.Focus();
                if (dialog.ShowDialog(owner) != DialogResult.OK) return null;
                // Validation happens after the dialog has closed, so a missing field ends the
                // command instead of returning to the form.
                if (string.IsNullOrWhiteSpace(author.Text) || string.IsNullOrWhiteSpace(title.Text) || string.IsNullOrWhiteSpace(dateline.Text))
                {
                    AccessibleDialog.Alert(owner, L.T("Naslovna stranica nije umetnuta", "Naslovna stranica nije umetnuta", "Title page not inserted"), L.T("Upišite autora, naslov te mjesto i godinu izdanja.", "Unesite autora, naslov, mesto i godinu izdanja.", "Enter the author, title, place, and year of publication."));
                    return null;
                }
                return new TitlePageResult { Author = author.Text.Trim(), Title = title.Text.Trim(), PublicationPlaceAndYear = dateline.Text.Trim() };
            }
        }
    }
}
