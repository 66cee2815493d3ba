/*
 * Runs a proofreading pass over a character range of a document and walks the user through the
 * issues one at a time. Scan loads the spelling engine when in spelling mode and collects issues
 * on a background task; ShowIssue then presents the first issue in context and fetches dictionary
 * suggestions asynchronously. Correct, Ignore and Add to dictionary all work on the head of the
 * issues list. A shared generation counter lets late async results notice they are stale and be
 * discarded. ReplaceCurrent pushes each edit to the host through a callback and mirrors it in a
 * local copy of the text so later offsets stay valid.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace WriterApp
{
    /// <summary>
    /// Modal proofreading dialog; the issue at index 0 of issues is always the one shown and acted
    /// on.
    /// </summary>
    internal sealed class ProofreadingForm : AccessibleForm
    {
        /// <summary>
        /// Order must match the combo box items added in the constructor, because SelectedIndex is
        /// used directly as an index into this array.
        /// </summary>
        private static readonly string[] Languages = new[] { "hr", "sr-Latn", "sr", "en" };
        /// <summary>
        /// Local mirror of the document text, kept in step with the host by ReplaceCurrent so issue
        /// offsets can be checked and shifted without asking the host.
        /// </summary>
        private string source;
        private readonly int rangeStart;
        /// <summary>
        /// Grows or shrinks by each replacement's length change so rescans still cover the same
        /// logical range.
        /// </summary>
        private int rangeLength;
        private readonly bool markdown;
        private readonly bool spell;
        private readonly Action<int, int, string> replace;
        private readonly Action<string> setLanguage;
        private List<ProofIssue> issues = new List<ProofIssue>();
        private LocalSpelling engine;
        private CancellationTokenSource cancellation = new CancellationTokenSource();
        /// <summary>
        /// Bumped by every Scan, ShowIssue and by closing; an async continuation applies its result
        /// only if the value it captured is still current.
        /// </summary>
        private int generation;
        /// <summary>
        /// Issues starting before this offset are filtered out after a rescan, so the review
        /// resumes at the last correction instead of revisiting earlier text.
        /// </summary>
        private int reviewStart;
        private readonly HashSet<string> ignored = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly ComboBox language = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240 };
        private readonly TextBox context = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
        private readonly Label statusText = new Label { AutoSize = true, MaximumSize = new Size(680, 0) };
        private readonly TextBox replacement = new TextBox { Dock = DockStyle.Fill };
        private readonly ListBox suggestions = new ListBox { Dock = DockStyle.Fill };
        private readonly Button apply = new Button { AutoSize = true };
        private readonly Button skip = new Button { AutoSize = true };
        private readonly Button add = new Button { AutoSize = true };
        private readonly Button close = new Button { AutoSize = true };

        /// <summary>
        /// Builds a single-column layout of language picker, status, context, replacement,
        /// suggestions and buttons; no scan runs until the form is shown.
        /// </summary>
        public ProofreadingForm(string text, int start, int length, bool isMarkdown, bool isSpelling,
            string selectedLanguage, Action<int, int, string> onReplace, Action<string> onLanguage)
        {
            source = text;
            // Both start at the beginning of the range; only reviewStart moves as corrections are
            // made.
            rangeStart = reviewStart = start;
            rangeLength = length;
            markdown = isMarkdown;
            spell = isSpelling;
            replace = onReplace;
            setLanguage = onLanguage;
            Text = AccessibleName = spell ? L.T("Provjera pravopisa", "Provera pravopisa", "Spelling check")
                : L.T("Provjera tipografskih pogrešaka", "Provera tipografskih grešaka", "Typography check");
            Width = 800;
            Height = 650;
            MinimumSize = new Size(680, 560);
            StartPosition = FormStartPosition.CenterParent;
            Font = SystemFonts.MessageBoxFont;
            AutoScaleMode = AutoScaleMode.Dpi;

            var table = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(16), ColumnCount = 1, RowCount = 9 };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 45));
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 55));
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            language.AccessibleName = L.T("Jezik provjere", "Jezik provere", "Proofreading language");
            language.Items.AddRange(new object[] { "Hrvatski", "Srpski (latinica)", "Српски (ћирилица)", "English (US)" });
            // An unknown language gives IndexOf -1, which Math.Max turns into the first entry.
            language.SelectedIndex = Math.Max(0, Array.IndexOf(Languages, selectedLanguage));
            language.Visible = spell; language.TabStop = false;
            var languageRow = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
            languageRow.Controls.Add(new Label { Text = language.AccessibleName, AutoSize = true, Visible = spell });
            languageRow.Controls.Add(language);
            table.Controls.Add(languageRow, 0, 0);
            table.Controls.Add(statusText, 0, 1);
            context.AccessibleName = L.T("Kontekst pogreške", "Kontekst greške", "Issue in context");
            // Context then replacement are the only tab stops before the buttons; TestDialog
            // checks this order.
            context.TabIndex = 0;
            table.Controls.Add(context, 0, 2);
            replacement.AccessibleName = L.T("Zamjena; prazno polje briše označeni tekst", "Zamena; prazno polje briše označeni tekst", "Replacement; empty text deletes the selection");
            replacement.TabIndex = 1;
            table.Controls.Add(new Label { AutoSize = true, Text = L.T("Prijedlog izmjene:", "Predlog izmene:", "Suggested change:") }, 0, 3);
            table.Controls.Add(replacement, 0, 4);
            suggestions.AccessibleName = L.T("Dodatni prijedlozi zamjene", "Dodatni predlozi zamene", "Additional replacement suggestions");
            suggestions.TabStop = false;
            table.Controls.Add(new Label { AutoSize = true, Text = suggestions.AccessibleName, Visible = spell }, 0, 5);
            table.Controls.Add(suggestions, 0, 6);
            if (!spell)
            {
                suggestions.Visible = false;
                // Typography mode has no suggestions, so that row is collapsed to zero height and
                // the window is made shorter.
                table.RowStyles[6] = new RowStyle(SizeType.Absolute, 0);
                Height = 430;
                MinimumSize = new Size(680, 390);
            }
            apply.Text = L.T("&Ispravi", "&Ispravi", "&Correct");
            skip.Text = L.T("&Zanemari", "&Zanemari", "&Ignore");
            add.Text = L.T("&Dodaj u rječnik", "&Dodaj u rečnik", "&Add to dictionary");
            add.Enabled = spell;
            // Paired with CancelButton below so Escape closes the dialog.
            close.Text = L.T("Zatvori", "Zatvori", "Close"); close.DialogResult = DialogResult.Cancel; close.TabStop = false;
            var actions = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
            actions.Controls.AddRange(new Control[] { apply, skip, add, close });
            table.Controls.Add(actions, 0, 7);
            table.Controls.Add(new Label { AutoSize = true, Text = L.T("Provjera radi lokalno. Tab: sljedeća kontrola. Escape: zatvori.", "Provera radi lokalno. Tab: sledeća kontrola. Escape: zatvori.", "Checks run locally. Tab: next control. Escape: close.") }, 0, 8);
            Controls.Add(table);
            CancelButton = close;
            // Picking a suggestion copies it into the replacement box, which is what Correct
            // applies.
            suggestions.SelectedIndexChanged += delegate { if (suggestions.SelectedItem != null) replacement.Text = suggestions.SelectedItem.ToString(); };
            apply.Click += delegate { ReplaceCurrent(); };
            // Ignoring only removes the issue from this session's list; reviewStart does not move,
            // so a later rescan can show it again.
            skip.Click += delegate { if (issues.Count > 0) { issues.RemoveAt(0); ShowIssue(); } };
            add.Click += delegate
            {
                if (issues.Count == 0 || engine == null) return;
                try
                {
                    string word = issues[0].Word;
                    engine.Add(word);
                    // Every other occurrence of the word is dropped too, compared
                    // case-insensitively, since the dictionary now accepts it.
                    issues.RemoveAll(x => string.Equals(x.Word, word, StringComparison.OrdinalIgnoreCase));
                    ShowIssue();
                }
                catch (Exception exception) { statusText.Text = exception.Message; }
            };
            language.SelectedIndexChanged += delegate
            {
                // Skips changes made before the window exists; the Shown handler does the first
                // scan.
                if (IsHandleCreated)
                {
                    // A new language restarts the review from the beginning of the range.
                    reviewStart = rangeStart;
                    ignored.Clear();
                    setLanguage(Languages[language.SelectedIndex]);
                    Scan();
                }
            };
            Shown += delegate { Scan(); };
            // Invalidates any pending scan or suggestion lookup so it does not touch disposed
            // controls.
            FormClosed += delegate { generation++; cancellation.Cancel(); };
            EnableActions(false);
        }

        private void EnableActions(bool value)
        {
            apply.Enabled = skip.Enabled = value;
            // Add to dictionary needs spelling mode and an engine loaded by a finished scan.
            add.Enabled = value && spell && engine != null;
        }

        /// <summary>
        /// Async void because it is started from event handlers; all exceptions are caught inside
        /// so none escape to the message loop.
        /// </summary>
        private async void Scan()
        {
            // Cancels any scan still running before starting this one, so only the newest scan can
            // report.
            cancellation.Cancel();
            cancellation = new CancellationTokenSource();
            var token = cancellation.Token;
            // Wraps instead of throwing if the counter ever overflows, even in a checked build.
            int local = unchecked(++generation);
            EnableActions(false);
            suggestions.Items.Clear();
            context.Clear();
            statusText.Text = L.T("Provjera je u tijeku...", "Provera je u toku...", "Checking...");
            // Snapshots of the text, language and length are taken on the UI thread so the
            // background task never reads fields that later edits change.
            string lang = Languages[language.SelectedIndex], text = source;
            int length = rangeLength;
            try
            {
                LocalSpelling loaded = null;
                var found = await Task.Run(delegate
                {
                    token.ThrowIfCancellationRequested();
                    // The dictionary is loaded on the worker for each scan and only becomes engine
                    // once the result is known to be current.
                    if (spell) loaded = new LocalSpelling(lang);
                    var result = Proofreading.Scan(text, rangeStart, length, markdown, loaded, token);
                    return result;
                });
                // A newer scan, a ShowIssue call or closing the form changes generation, and this
                // result is then discarded.
                if (IsDisposed || local != generation) return;
                engine = loaded;
                // Drops issues before reviewStart and any whose message plus word appear in the
                // ignored set.
                issues = found.Where(x => x.Start >= reviewStart && !ignored.Contains(x.Message + x.Word)).ToList();
                ShowIssue();
            }
            catch (OperationCanceledException) { }
            catch (Exception exception)
            {
                if (!IsDisposed && local == generation)
                    statusText.Text = L.T("Provjera nije uspjela: ", "Provera nije uspela: ", "Check failed: ") + exception.GetBaseException().Message;
            }
        }

        /// <summary>
        /// Taking a new generation here also makes any pending suggestion lookup for the previous
        /// issue drop its result.
        /// </summary>
        private async void ShowIssue()
        {
            int local = unchecked(++generation);
            suggestions.Items.Clear();
            EnableActions(issues.Count > 0);
            if (issues.Count == 0)
            {
                context.Clear();
                replacement.Clear();
                statusText.Text = L.T("Pregled je dovršen. Nema preostalih prijedloga.", "Pregled je završen. Nema preostalih predloga.", "Review complete. No remaining suggestions.");
                context.AccessibleName = statusText.Text;
                context.Focus();
                return;
            }
            var issue = issues[0];
            statusText.Text = IssueCountMessage(issues.Count) + " " + issue.Message;
            // Shows up to 100 characters before and 120 after the issue, with the issue in
            // brackets; for example an issue at 30 of length 5 in 200 characters gives the text
            // from 0 to 30, "[" plus characters 30 to 35 plus "]", then 35 to 155.
            int contextStart = Math.Max(0, issue.Start - 100);
            int contextEnd = Math.Min(source.Length, issue.Start + issue.Length + 120);
            context.Text = source.Substring(contextStart, issue.Start - contextStart) + "[" +
                source.Substring(issue.Start, issue.Length) + "]" +
                source.Substring(issue.Start + issue.Length, contextEnd - issue.Start - issue.Length);
            context.AccessibleName = statusText.Text + " " + L.T("Greška u kontekstu: ", "Greška u kontekstu: ", "Issue in context: ") + context.Text;
            // With no proposed replacement the original word is offered, so pressing Correct
            // unchanged writes the same text back.
            replacement.Text = issue.Replacement ?? issue.Word;
            replacement.AccessibleName = L.T("Prijedlog izmjene: ", "Predlog izmene: ", "Suggested change: ") + replacement.Text;
            context.Focus();
            // Only spelling issues get dictionary suggestions; typography issues carry their own
            // replacement.
            if (!issue.Spelling || engine == null) return;
            // The engine is captured so a rescan that swaps engine cannot change which dictionary
            // this lookup uses.
            var dictionary = engine;
            try
            {
                var candidates = await Task.Run(() => dictionary.Suggest(issue.Word));
                if (IsDisposed || local != generation) return;
                suggestions.Items.AddRange(candidates.Cast<object>().ToArray());
                // Selecting the first suggestion fires the handler that copies it into the
                // replacement box, so the accessible name is rebuilt afterwards to announce the
                // new text.
                if (candidates.Count > 0) { suggestions.SelectedIndex = 0; replacement.AccessibleName = L.T("Prijedlog izmjene: ", "Predlog izmene: ", "Suggested change: ") + replacement.Text; }
            }
            catch (Exception exception) { if (!IsDisposed && local == generation) statusText.Text += " " + exception.GetBaseException().Message; }
        }

        private string IssueCountMessage(int count)
        {
            if (spell) return count == 1 ? L.T("1 pravopisna greška.", "1 pravopisna greška.", "1 spelling error.") : count + L.T(" pravopisnih grešaka.", " pravopisnih grešaka.", " spelling errors.");
            return count == 1 ? L.T("1 tipografska greška.", "1 tipografska greška.", "1 typographical error.") : count + L.T(" tipografskih grešaka.", " tipografskih grešaka.", " typographical errors.");
        }

        /// <summary>
        /// Applies the replacement box text to the head issue, deleting the span when the box is
        /// empty.
        /// </summary>
        private void ReplaceCurrent()
        {
            if (issues.Count == 0) return;
            var issue = issues[0];
            string text = replacement.Text;
            // If the local text no longer holds the expected word at that spot, the offsets are
            // stale and a full rescan replaces the list.
            if (issue.Start + issue.Length > source.Length || source.Substring(issue.Start, issue.Length) != issue.Word)
            { Scan(); return; }
            try
            {
                replace(issue.Start, issue.Length, text);
            }
            catch (Exception exception) { statusText.Text = exception.Message; return; }
            source = source.Remove(issue.Start, issue.Length).Insert(issue.Start, text);
            // For example replacing 8 characters at 10 with 6 gives delta -2; oldEnd is 18, an
            // issue at 25 moves to 23, and issues overlapping 10 to 18, including the current one,
            // are removed.
            int delta = text.Length - issue.Length;
            rangeLength += delta;
            reviewStart = issue.Start;
            int oldEnd = issue.Start + issue.Length;
            issues.RemoveAll(x => x.Start < oldEnd && x.Start + x.Length > issue.Start);
            foreach (var other in issues) if (other.Start >= oldEnd) other.Start += delta;
            // A typography fix can create or remove neighbouring issues, so that mode rescans;
            // spelling mode simply moves to the next issue.
            if (!spell) { Scan(); return; }
            ShowIssue();
        }

        /// <summary>
        /// Self-test: shows the dialog off-screen and invisible, waits for scanning and
        /// suggestions, saves a screenshot, checks layout and accessibility, then applies
        /// corrections.
        /// </summary>
        internal void TestDialog(string folder, string name)
        {
            ShowInTaskbar = false; Opacity = 0; StartPosition = FormStartPosition.Manual; Location = new Point(-30000, -30000); Show();
            // One 30-second deadline covers every wait in this routine, including the typography
            // loop below.
            DateTime timeout = DateTime.UtcNow.AddSeconds(30);
            // Pumping messages lets the awaited continuations, which resume on the UI thread, run
            // while this loop blocks it.
            while (!apply.Enabled && DateTime.UtcNow < timeout) { Application.DoEvents(); Thread.Sleep(10); }
            if (spell) while (suggestions.Items.Count == 0 && DateTime.UtcNow < timeout) { Application.DoEvents(); Thread.Sleep(10); }
            using (var bitmap = new Bitmap(Width, Height)) { DrawToBitmap(bitmap, new Rectangle(0, 0, Width, Height)); bitmap.Save(Path.Combine(folder, name + ".png")); }
            WritingTests.Require(apply.Enabled && issues.Count > 0, "Proofreading dialog did not finish scanning: " + name + " / " + statusText.Text + " / " + generation + " / " + Visible);
            WritingTests.Require(context.Text.Contains("[") && !string.IsNullOrWhiteSpace(context.AccessibleName), "Issue context is inaccessible.");
            WritingTests.Require(context.TabIndex == 0 && replacement.TabIndex == 1 && !suggestions.TabStop && !close.TabStop, "Proofreading tab order is not issue, suggestion, actions.");
            WritingTests.Require(apply.Text.Contains(L.T("Ispravi", "Ispravi", "Correct")) && skip.Text.Contains(L.T("Zanemari", "Zanemari", "Ignore")) && add.Text.Contains(L.T("Dodaj u rječnik", "Dodaj u rečnik", "Add to dictionary")), "Proofreading actions are not localized or accessible.");
            WritingTests.Require(statusText.Text.Contains(issues.Count.ToString()), "Proofreading issue count was not announced.");
            if (spell) WritingTests.Require(suggestions.Items.Count > 0, "Spelling suggestions did not reach the dialog.");
            apply.PerformClick();
            if (spell) WritingTests.Require(!source.Contains("knjiggaa"), "Spelling replacement failed.");
            else
            {
                // Applying a typography replacement rescans the edited range, so keep
                // applying until every suggestion has been handled.
                for (int guard = 0; guard < 6 && issues.Count > 0; guard++)
                {
                    // Each typography correction triggers a rescan that first disables the
                    // buttons, so this waits for it to finish before clicking again.
                    while (!apply.Enabled && issues.Count > 0 && DateTime.UtcNow < timeout) { Application.DoEvents(); Thread.Sleep(10); }
                    if (apply.Enabled) apply.PerformClick();
                }
                // Checks the beginning of the edited text after all typography corrections have
                // been applied.
                WritingTests.Require(source.StartsWith("Knjiga je dobra, ali"), "Sequential typography replacements failed: " + source + " / " + statusText.Text);
            }
            Close();
        }
    }

}
