/*
 * Provides the word processor's modal dialogs: an HTML editor with a rendered, editable view and a
 * source view, a chooser for how text pages are counted, a read-only item list, and viewers for
 * comments and footnotes. The HTML editor keeps its two views in step by re-serializing the
 * browser when the source tab opens and reloading the browser from the text when the document tab
 * opens. Before rendering, it removes script, frame, object, embed and link tags and inline event
 * attributes. Comment and footnote dialogs work on caller-owned NoteInfo objects: replies are
 * appended in place, and deletion is handed back through a callback. Each dialog returns a flag or
 * a result object so the caller knows whether to refresh.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.XPath;
using Microsoft.Win32;
using WeCantSpell.Hunspell;

namespace WriterApp
{
    /// <summary>
    /// Two-view HTML editor. The TextBox is the source of truth until the browser finishes loading.
    /// After that, the browser body is the live copy while the Document tab is shown.
    /// </summary>
    internal sealed class HtmlCodeForm : AccessibleForm
    {
        /// <summary>
        /// resultHtml stays null until ApplyAndClose runs, so before that the getter falls back to
        /// whatever is in the source box.
        /// </summary>
        public string ResultHtml { get { return resultHtml ?? code.Text; } }
        private readonly TabControl views = new TabControl();
        private readonly TabPage documentPage = new TabPage();
        private readonly TabPage sourcePage = new TabPage();
        private readonly WebBrowser document = new WebBrowser();
        private readonly TextBox code = new TextBox();
        /// <summary>
        /// True from the moment DocumentText is assigned until DocumentCompleted fires. It lets the
        /// browser load its own content and stops DocumentHtml from reading a half-loaded page.
        /// </summary>
        private bool loadingDocument;
        private string resultHtml;
        /// <summary>
        /// Language tag read from the loaded markup's html element, kept so it can be written back
        /// on export. It starts as "hr" when the markup carries no valid lang.
        /// </summary>
        private string documentLanguage = "hr";

        public HtmlCodeForm(string html)
        {
            Text = L.T("HTML uređivač", "HTML uređivač", "HTML editor");
            Width = 960; Height = 740; StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false; MaximizeBox = true; ShowInTaskbar = false; Font = SystemFonts.MessageBoxFont;
            KeyPreview = true;

            var help = new Label { Dock = DockStyle.Top, Height = 70, Padding = new Padding(10, 8, 10, 4),
                Text = L.T("Kartica Dokument prikazuje uređiv semantički dokument u kojem čitač zaslona prepoznaje naslove i oblikovanje. Kartica HTML kod služi za izravno uređivanje izvornog koda. Ctrl+Tab mijenja karticu, a Escape primjenjuje promjene.",
                    "Kartica Dokument prikazuje semantički dokument koji može da se uređuje i u kojem čitač ekrana prepoznaje naslove i oblikovanje. Kartica HTML kod služi za direktno uređivanje izvornog koda. Ctrl+Tab menja karticu, a Escape primenjuje promene.",
                    "The Document tab is an editable semantic document where the screen reader recognizes headings and formatting. The HTML code tab edits the source directly. Press Ctrl+Tab to switch tabs; Escape applies changes."),
                AccessibleName = L.T("Uputa za HTML uređivač", "Uputstvo za HTML uređivač", "HTML editor instructions") };

            code.Dock = DockStyle.Fill; code.Multiline = true; code.AcceptsTab = true; code.AcceptsReturn = true;
            // A null argument becomes an empty string, so every later regex and Substring call
            // sees a non-null value.
            code.WordWrap = true; code.ScrollBars = ScrollBars.Vertical; code.Text = html ?? "";
            code.Font = new Font("Consolas", 11);
            code.AccessibleName = L.T("HTML kod dokumenta", "HTML kod dokumenta", "Document HTML code");
            code.AccessibleDescription = help.Text;

            document.Dock = DockStyle.Fill; document.AllowWebBrowserDrop = false;
            document.IsWebBrowserContextMenuEnabled = false; document.ScriptErrorsSuppressed = true;
            document.WebBrowserShortcutsEnabled = true;
            document.AccessibleName = L.T("Semantički HTML dokument", "Semantički HTML dokument", "Semantic HTML document");
            document.AccessibleDescription = help.Text;
            document.DocumentCompleted += DocumentCompleted;
            // Once loading has finished, every navigation except to about:blank is cancelled, for
            // example following a clicked link. Assigning DocumentText itself navigates to
            // about:blank, which is why that address is let through.
            document.Navigating += (sender, e) =>
            {
                if (!loadingDocument && e.Url != null && e.Url.ToString() != "about:blank") e.Cancel = true;
            };
            // Blocks pop-up windows so the editor never spawns a separate browser.
            document.NewWindow += (sender, e) => e.Cancel = true;

            documentPage.Text = L.T("Dokument", "Dokument", "Document");
            documentPage.AccessibleName = L.T("Dokument, semantički prikaz", "Dokument, semantički prikaz", "Document, semantic view");
            documentPage.Controls.Add(document);
            sourcePage.Text = L.T("HTML kod", "HTML kod", "HTML code");
            sourcePage.AccessibleName = L.T("HTML kod, izvorni prikaz", "HTML kod, izvorni prikaz", "HTML code, source view");
            sourcePage.Controls.Add(code);
            views.Dock = DockStyle.Fill;
            views.AccessibleName = L.T("Prikazi HTML uređivača", "Prikazi HTML uređivača", "HTML editor views");
            views.TabPages.AddRange(new[] { documentPage, sourcePage });
            views.Selected += ViewSelected;

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
            var apply = new Button { Text = L.T("Primijeni i zatvori", "Primeni i zatvori", "Apply and close"), Width = 155, Height = 32, DialogResult = DialogResult.None, AccessibleName = L.T("Primijeni HTML dokument i zatvori", "Primeni HTML dokument i zatvori", "Apply HTML document and close") };
            var cancel = new Button { Text = L.T("Odustani", "Otkaži", "Cancel"), Width = 110, Height = 32, DialogResult = DialogResult.Cancel, AccessibleName = L.T("Odustani bez promjena", "Otkaži bez promena", "Cancel without changes") };
            apply.Click += (sender, e) => ApplyAndClose();
            buttons.Controls.AddRange(new Control[] { apply, cancel });
            // Controls are added fill-first, then the two docked edges, so the top label and
            // bottom buttons take their space and the tab control fills the rest.
            Controls.Add(views); Controls.Add(buttons); Controls.Add(help);
            AcceptButton = apply; CancelButton = cancel;
            // Loading waits for Shown because the browser control needs its window created before
            // DocumentText is set and DocumentCompleted can fire.
            Shown += (sender, e) => LoadDocument(code.Text);
        }

        private void LoadDocument(string html)
        {
            // Accepts double-quoted, single-quoted or bare lang values in groups 1, 2 and 3. For
            // example, <html lang='en-GB'> succeeds through group 2 with the value en-GB.
            var langMatch = Regex.Match(html ?? "", "<html\\b[^>]*\\blang\\s*=\\s*(?:\"([^\"]+)\"|'([^']+)'|([^\\s>]+))", RegexOptions.IgnoreCase);
            if (langMatch.Success)
            {
                string value = langMatch.Groups[1].Success ? langMatch.Groups[1].Value : langMatch.Groups[2].Success ? langMatch.Groups[2].Value : langMatch.Groups[3].Value;
                // Only letter-led tags with hyphen-separated alphanumeric subtags are kept. A
                // value such as "x y" or "123" leaves the previous documentLanguage in place.
                if (Regex.IsMatch(value, "^[a-z]{2,8}(?:-[a-z0-9]{1,8})*$", RegexOptions.IgnoreCase)) documentLanguage = value;
            }
            // The flag must be raised before the assignment, because setting DocumentText starts
            // the navigation that the Navigating handler would otherwise cancel.
            loadingDocument = true;
            document.DocumentText = SafeDocument(html);
        }

        private static string SafeDocument(string html)
        {
            string h = html ?? "";
            // Removes the whole element, content included, from the opening tag up to the matching
            // close tag. The lazy match stops at the first close tag of the same name.
            h = Regex.Replace(h, "<(script|iframe|object)\\b[^>]*>[\\s\\S]*?</\\1\\s*>", "", RegexOptions.IgnoreCase);
            // These tags have no content to drop, so only the opening tag itself is removed.
            h = Regex.Replace(h, "<(embed|link)\\b[^>]*>", "", RegexOptions.IgnoreCase);
            // Strips attributes whose name starts with "on" together with their quoted or bare
            // value. For example, ` onclick="go()"` disappears, leading whitespace included.
            h = Regex.Replace(h, "\\s+on[a-z]+\\s*=\\s*(?:\"[^\"]*\"|'[^']*'|[^\\s>]+)", "", RegexOptions.IgnoreCase);
            return h;
        }

        private void DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            // A page without a body cannot be made editable. loadingDocument then stays true, so
            // DocumentHtml keeps returning the source text.
            if (document.Document == null || document.Document.Body == null) return;
            // Turns the rendered body into the editable document. DocumentHtml removes this
            // attribute again before handing markup back.
            document.Document.Body.SetAttribute("contentEditable", "true");
            loadingDocument = false;
            // Focus moves into the body so a screen reader starts reading the document as soon as
            // it loads.
            document.Document.Body.Focus();
        }

        private void ViewSelected(object sender, TabControlEventArgs e)
        {
            // Opening the source tab captures browser edits into the TextBox, and the caret is put
            // at the start so reading begins from the top.
            if (e.TabPage == sourcePage)
            {
                code.Text = DocumentHtml();
                code.Focus(); code.SelectionStart = 0; code.SelectionLength = 0;
            }
            else
            {
                // Returning to the document tab always reloads from the text box, even when
                // nothing changed, so source edits show up in the rendered view.
                LoadDocument(code.Text);
                document.Focus();
            }
        }

        private string DocumentHtml()
        {
            // While a load is in progress the browser may still hold the previous page, so the
            // text box is returned instead.
            if (loadingDocument || document.Document == null) return code.Text;
            var roots = document.Document.GetElementsByTagName("html");
            if (roots.Count == 0) return code.Text;
            string html = roots[0].OuterHtml ?? code.Text;
            // Removes the contenteditable="true" attribute added in DocumentCompleted, whether its
            // value is double-quoted, single-quoted or bare.
            html = Regex.Replace(html, "\\s+contenteditable\\s*=\\s*(?:\"true\"|'true'|true)", "", RegexOptions.IgnoreCase);
            html = RestoreDocumentLanguage(html, documentLanguage);
            // The html element's outer markup carries no doctype, so one is put back in front.
            return "<!doctype html>\r\n" + html;
        }

        /// <summary>
        /// Writes a lang attribute onto the first html opening tag, replacing any existing value.
        /// An empty or null html comes back as an empty string, and markup with no html tag comes
        /// back unchanged.
        /// </summary>
        internal static string RestoreDocumentLanguage(string html, string language)
        {
            if (string.IsNullOrEmpty(html)) return html ?? "";
            // A language that fails the tag pattern, including null or empty, is replaced by "hr"
            // so no arbitrary text is written into the attribute.
            string safe = Regex.IsMatch(language ?? "", "^[a-z]{2,8}(?:-[a-z0-9]{1,8})*$", RegexOptions.IgnoreCase) ? language : "hr";
            var root = Regex.Match(html, "<html\\b[^>]*>", RegexOptions.IgnoreCase);
            if (!root.Success) return html;
            string opening = root.Value;
            if (Regex.IsMatch(opening, "\\blang\\s*=", RegexOptions.IgnoreCase))
                opening = Regex.Replace(opening, "\\blang\\s*=\\s*(?:\"[^\"]*\"|'[^']*'|[^\\s>]+)", "lang=\"" + safe + "\"", RegexOptions.IgnoreCase);
            else
                opening = opening.Insert(opening.Length - 1, " lang=\"" + safe + "\"");
            // Splices the rewritten opening tag between the text before and after the original
            // match, leaving everything else exactly as it was.
            return html.Substring(0, root.Index) + opening + html.Substring(root.Index + root.Length);
        }

        private void ApplyAndClose()
        {
            // Takes the view that is currently shown: raw text from the source tab, otherwise
            // freshly serialized browser markup.
            resultHtml = views.SelectedTab == sourcePage ? code.Text : DocumentHtml();
            DialogResult = DialogResult.OK;
            Close();
        }

        private bool ExecuteDocumentCommand(string command, object argument)
        {
            // Formatting commands run only while focus is inside the browser. Returning false lets
            // the same keys reach the source TextBox or other controls unchanged.
            if (!document.ContainsFocus || document.Document == null) return false;
            // A command the browser rejects with an exception is treated as not handled, and the
            // key then falls through to default processing.
            try { document.Document.ExecCommand(command, false, argument); return true; }
            catch { return false; }
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Escape is caught here before the form's CancelButton handling, so it applies changes
            // instead of cancelling. Cancelling needs the Cancel button.
            if (keyData == Keys.Escape) { ApplyAndClose(); return true; }
            if (keyData == (Keys.Control | Keys.B) && ExecuteDocumentCommand("Bold", null)) return true;
            if (keyData == (Keys.Control | Keys.I) && ExecuteDocumentCommand("Italic", null)) return true;
            if (keyData == (Keys.Control | Keys.U) && ExecuteDocumentCommand("Underline", null)) return true;
            if (keyData == (Keys.Control | Keys.L) && ExecuteDocumentCommand("JustifyLeft", null)) return true;
            if (keyData == (Keys.Control | Keys.R) && ExecuteDocumentCommand("JustifyRight", null)) return true;
            if (keyData == (Keys.Control | Keys.J) && ExecuteDocumentCommand("JustifyFull", null)) return true;
            // Ctrl+Shift+1, 2 and 3 are alternative chords for bold, italic and underline.
            if (keyData == (Keys.Control | Keys.Shift | Keys.D1) && ExecuteDocumentCommand("Bold", null)) return true;
            if (keyData == (Keys.Control | Keys.Shift | Keys.D2) && ExecuteDocumentCommand("Italic", null)) return true;
            if (keyData == (Keys.Control | Keys.Shift | Keys.D3) && ExecuteDocumentCommand("Underline", null)) return true;
            for (int heading = 1; heading <= 6; heading++)
            {
                // Keys.D0 + heading gives D1 through D6, so Ctrl+1 to Ctrl+6 turn the current
                // block into H1 to H6. For example, Ctrl+3 sends FormatBlock with "<H3>".
                if (keyData == (Keys.Control | (Keys.D0 + heading)) && ExecuteDocumentCommand("FormatBlock", "<H" + heading + ">")) return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }

    internal static class HtmlCodeDialog
    {
        public static string Show(IWin32Window owner, string html)
        {
            // Returns the edited markup only when the dialog closes with OK. Cancel or closing the
            // window yields null, and the form is disposed either way.
            using (var f = new HtmlCodeForm(html)) return f.ShowDialog(owner) == DialogResult.OK ? f.ResultHtml : null;
        }
    }

    internal static class CardDialog
    {
        /// <summary>
        /// Updates m only when OK is pressed. Cancelling returns false and leaves both card fields
        /// as they were.
        /// </summary>
        public static bool Show(IWin32Window owner, DocumentMeta m)
        {
            using (var f = DialogLayout.Form(L.T("Izračun kartica", "Izračun kartica", "Text page unit calculation"), 580, 235))
            {
                string label = L.T("Način izračuna:", "Način izračuna:", "Calculation method:");
                f.Controls.Add(DialogLayout.Label(label, 15, 15, 530));
                var method = new ComboBox { Left = 15, Top = 42, Width = 530, DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = label };
                method.Items.AddRange(new object[] {
                    L.T("1800 znakova s prazninama", "1800 karaktera s prazninama", "1800 characters including spaces"),
                    L.T("1500 znakova s prazninama", "1500 karaktera s prazninama", "1500 characters including spaces")
                });
                // Only a stored value of 1500 preselects the second option. Any other value, 1800
                // or not, shows the first option and is saved back as 1800 on OK.
                method.SelectedIndex = m.cardCharacters == 1500 ? 1 : 0;
                var ok = DialogLayout.Button(L.T("U redu", "U redu", "OK"), 330, 110, DialogResult.OK);
                var cancel = DialogLayout.Button(L.T("Odustani", "Otkaži", "Cancel"), 450, 110, DialogResult.Cancel);
                f.Controls.AddRange(new Control[] { method, ok, cancel });
                f.AcceptButton = ok; f.CancelButton = cancel; f.Shown += (sender, e) => method.Focus();
                if (f.ShowDialog(owner) != DialogResult.OK) return false;
                // Both offered methods count spaces, so confirming always clears the
                // without-spaces setting.
                m.cardWithoutSpaces = false;
                m.cardCharacters = method.SelectedIndex == 1 ? 1500 : 1800;
                return true;
            }
        }
    }

    internal static class InfoListDialog
    {
        /// <summary>
        /// Builds the form without showing it. The caller owns the returned form and must dispose
        /// it, as Show does.
        /// </summary>
        internal static Form Create(string title, IEnumerable<string> items)
        {
            var f = DialogLayout.Form(title, 610, 390);
            var instructions = DialogLayout.Label(L.T("Čitajte stavke strelicama gore i dolje. Escape zatvara ovaj prozor i vraća vas u dokument.",
                "Čitajte stavke strelicama gore i dole. Escape zatvara ovaj prozor i vraća vas u dokument.",
                "Read the items with the Up and Down arrow keys. Escape closes this window and returns you to the document."), 15, 15, 560);
            instructions.Height = 42;
            var list = new ListBox { Left = 15, Top = 62, Width = 560, Height = 230, AccessibleName = title, AccessibleDescription = instructions.Text };
            // ListBox.Items.AddRange takes objects, so the strings are cast. The sequence is
            // enumerated once here.
            list.Items.AddRange(items.Cast<object>().ToArray());
            // Selecting the first item gives the screen reader something to announce on focus. An
            // empty list is left with no selection.
            if (list.Items.Count > 0) list.SelectedIndex = 0;
            var close = DialogLayout.Button(L.T("Zatvori", "Zatvori", "Close"), 465, 305, DialogResult.OK);
            f.Controls.AddRange(new Control[] { instructions, list, close });
            // The single Close button serves as both Enter and Escape target.
            f.AcceptButton = close; f.CancelButton = close;
            f.Shown += (sender, e) => list.Focus();
            return f;
        }

        public static void Show(IWin32Window owner, string title, IEnumerable<string> items)
        {
            using (var f = Create(title, items)) f.ShowDialog(owner);
        }
    }

    /// <summary>
    /// Changed covers both new replies and deletion. Deleted is only ever set together with
    /// Changed.
    /// </summary>
    internal sealed class AnnotationDialogResult { public bool Changed; public bool Deleted; }

    internal static class AnnotationDialogs
    {
        private static string Anchor(NoteInfo note)
        {
            // A null, empty or whitespace-only anchor is replaced by a fixed message, so list rows
            // and detail text never show a blank sentence.
            return string.IsNullOrWhiteSpace(note.anchor)
                ? L.T("Rečenica nije dostupna.", "Rečenica nije dostupna.", "The sentence is unavailable.")
                : note.anchor.Trim();
        }

        /// <summary>
        /// Builds the multi-line text for the detail box: the anchor sentence, then the note body,
        /// then, for comments only, numbered replies. Footnotes never show replies even when the
        /// list holds some.
        /// </summary>
        private static string Detail(NoteInfo note, bool comment)
        {
            var builder = new StringBuilder();
            builder.AppendLine(L.T("Rečenica na koju se bilješka odnosi:", "Rečenica na koju se beleška odnosi:", "Related sentence:"));
            builder.AppendLine(Anchor(note));
            builder.AppendLine();
            builder.AppendLine(comment ? L.T("Tekst komentara:", "Tekst komentara:", "Comment text:") : L.T("Tekst fusnote:", "Tekst fusnote:", "Footnote text:"));
            builder.AppendLine(note.text ?? "");
            if (comment && note.replies != null && note.replies.Count > 0)
            {
                builder.AppendLine();
                builder.AppendLine(L.T("Odgovori na komentar:", "Odgovori na komentar:", "Replies to the comment:"));
                for (int i = 0; i < note.replies.Count; i++)
                    builder.AppendLine((i + 1) + ". " + note.replies[i]);
                builder.AppendLine();
                builder.AppendLine(L.T("Odgovoreno na komentar.", "Odgovoreno na komentar.", "The comment has been answered."));
            }
            return builder.ToString();
        }

        public static AnnotationDialogResult ShowOne(IWin32Window owner, NoteInfo note, bool comment, Action<NoteInfo, bool> deleteAction)
        {
            var result = new AnnotationDialogResult();
            // A null note returns a result with both flags false, without opening any window.
            if (note == null) return result;
            using (var f = DialogLayout.Form(comment ? L.T("Prikaži komentar", "Prikaži komentar", "Show comment") : L.T("Prikaži fusnotu", "Prikaži fusnotu", "Show footnote"), 740, 500))
            {
                var detail = new TextBox { Left = 18, Top = 18, Width = 685, Height = 350, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                    AccessibleName = comment ? L.T("Rečenica, komentar i odgovori", "Rečenica, komentar i odgovori", "Sentence, comment, and replies") : L.T("Rečenica i fusnota", "Rečenica i fusnota", "Sentence and footnote") };
                detail.Text = Detail(note, comment);
                f.Controls.Add(detail);
                var delete = DialogLayout.Button(comment ? L.T("Izbriši komentar", "Izbriši komentar", "Delete comment") : L.T("Izbriši fusnotu", "Izbriši fusnotu", "Delete footnote"), 250, 390, DialogResult.None);
                delete.Width = 155;
                delete.Click += (sender, e) =>
                {
                    string question = comment ? L.T("Želite li izbrisati ovaj komentar?", "Želite li da izbrišete ovaj komentar?", "Do you want to delete this comment?")
                                              : L.T("Želite li izbrisati ovu fusnotu?", "Želite li da izbrišete ovu fusnotu?", "Do you want to delete this footnote?");
                    if (AccessibleDialog.Ask(f, delete.Text, question, MessageBoxButtons.YesNo) != DialogResult.Yes) return;
                    // The delete callback runs only after a Yes answer. A null callback still
                    // marks the result as deleted, so the caller has to remove the note itself.
                    if (deleteAction != null) deleteAction(note, comment);
                    result.Changed = result.Deleted = true;
                    f.DialogResult = DialogResult.OK; f.Close();
                };
                var reply = DialogLayout.Button(L.T("Odgovori na komentar", "Odgovori na komentar", "Reply to comment"), 415, 390, DialogResult.None);
                reply.Width = 155;
                // The reply button exists for footnotes too but is hidden there, so it can only
                // act on comments.
                reply.Visible = comment;
                reply.Click += (sender, e) =>
                {
                    string text = Prompt.Text(f, L.T("Odgovori na komentar", "Odgovori na komentar", "Reply to comment"), L.T("Tekst odgovora:", "Tekst odgovora:", "Reply text:"), "", true);
                    // A cancelled prompt or whitespace-only reply is ignored. Accepted replies are
                    // stored trimmed and added to the caller's note object directly.
                    if (text == null || string.IsNullOrWhiteSpace(text)) return;
                    if (note.replies == null) note.replies = new List<string>();
                    note.replies.Add(text.Trim());
                    result.Changed = true;
                    // Rebuilding the detail text right away shows the new reply in the list and
                    // the "answered" line without reopening the dialog.
                    detail.Text = Detail(note, true);
                    detail.Focus(); detail.SelectAll();
                    AccessibleDialog.Alert(f, L.T("Odgovor spremljen", "Odgovor sačuvan", "Reply saved"),
                        L.T("Odgovor je spremljen. Na toj će se rečenici izgovoriti: odgovoreno na komentar.",
                        "Odgovor je sačuvan. Na toj rečenici će biti izgovoreno: odgovoreno na komentar.",
                        "The reply was saved. At that sentence, the screen reader will announce: the comment has been answered."));
                };
                var close = DialogLayout.Button(L.T("Zatvori", "Zatvori", "Close"), 580, 390, DialogResult.OK);
                f.Controls.AddRange(new Control[] { delete, reply, close });
                f.AcceptButton = close; f.CancelButton = close;
                f.Shown += (sender, e) => { detail.Focus(); detail.SelectAll(); };
                f.ShowDialog(owner);
            }
            return result;
        }

        /// <summary>
        /// Returns true when any opened note got a reply or was deleted. An empty or null list
        /// shows a message and returns false without opening the dialog.
        /// </summary>
        public static bool ShowList(IWin32Window owner, IList<NoteInfo> notes, bool comments, Action<NoteInfo, bool> deleteAction)
        {
            string title = comments ? L.T("Popis komentara", "Spisak komentara", "Comment list") : L.T("Popis fusnota", "Spisak fusnota", "Footnote list");
            if (notes == null || notes.Count == 0)
            {
                AccessibleDialog.Alert(owner, title, comments ? L.T("Dokument nema komentara.", "Dokument nema komentara.", "The document has no comments.")
                                                              : L.T("Dokument nema fusnota.", "Dokument nema fusnota.", "The document has no footnotes."));
                return false;
            }
            bool changed = false;
            using (var f = DialogLayout.Form(title, 820, 560))
            {
                var list = new ListBox { Left = 18, Top = 42, Width = 300, Height = 400, AccessibleName = title };
                var instructions = DialogLayout.Label(L.T("Odaberite stavku strelicama gore i dolje.", "Izaberite stavku strelicama gore i dole.", "Select an item with the Up and Down arrow keys."), 18, 15, 760);
                var detail = new TextBox { Left = 335, Top = 42, Width = 445, Height = 400, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                    AccessibleName = comments ? L.T("Odabrani komentar", "Izabrani komentar", "Selected comment") : L.T("Odabrana fusnota", "Izabrana fusnota", "Selected footnote") };
                for (int i = 0; i < notes.Count; i++)
                    list.Items.Add((comments ? L.T("Komentar ", "Komentar ", "Comment ") : L.T("Fusnota ", "Fusnota ", "Footnote ")) + notes[i].id + ": " + Anchor(notes[i]));
                // The detail pane follows the selection. Both reads use the same index, so the
                // list and notes must stay the same length.
                list.SelectedIndexChanged += (sender, e) => { if (list.SelectedIndex >= 0) detail.Text = Detail(notes[list.SelectedIndex], comments); };
                var show = DialogLayout.Button(comments ? L.T("Prikaži i odgovori", "Prikaži i odgovori", "Show and reply") : L.T("Prikaži fusnotu", "Prikaži fusnotu", "Show footnote"), 495, 460, DialogResult.None);
                show.Width = 150;
                show.Click += (sender, e) =>
                {
                    if (list.SelectedIndex < 0) return;
                    var note = notes[list.SelectedIndex];
                    // Opens the single-note dialog as a child of this list, passing the same
                    // callback so deletion goes through the caller.
                    var itemResult = ShowOne(f, note, comments, deleteAction);
                    if (itemResult.Changed) changed = true;
                    // The list rows are built once and never rebuilt, so after a deletion the
                    // dialog closes instead of refreshing. Otherwise only the detail pane is
                    // redrawn to show new replies.
                    if (itemResult.Deleted)
                    {
                        f.DialogResult = DialogResult.OK;
                        f.Close();
                    }
                    else detail.Text = Detail(note, comments);
                };
                var close = DialogLayout.Button(L.T("Zatvori", "Zatvori", "Close"), 665, 460, DialogResult.OK);
                f.Controls.AddRange(new Control[] { instructions, list, detail, show, close });
                // Enter opens the selected note, and Escape or Close ends the list.
                f.AcceptButton = show; f.CancelButton = close;
                // Setting index 0 fires SelectedIndexChanged, which fills the detail pane for the
                // first note. The empty-list check above keeps this index valid.
                f.Shown += (sender, e) => { list.SelectedIndex = 0; list.Focus(); };
                f.ShowDialog(owner);
            }
            return changed;
        }
    }
}
