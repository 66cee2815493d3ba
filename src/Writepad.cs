/*
 * Runs a searchable dialog that lists Pandoc Markdown commands, shows each command's rule and
 * example, and closes with OK only when the chosen command may be inserted. The caller then reads
 * SelectedCommand. It also holds a self-test that drives command insertion, real Pandoc
 * conversion, Word and RTF export, guarded file replacement, the defaults roundtrip, the editor
 * forms in three languages and the dialog's search, and writes a PASS report. AtomicFile writes
 * output to a temporary sibling file and swaps it in only after the write succeeds. RecoveryInfo
 * describes one crash-recovery snapshot and formats it for display.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;

namespace WriterApp {
    internal sealed class PandocGuideForm : AccessibleForm {
        /// <summary>
        /// When false, only commands that PandocWriting reports as usable in plain writing can be
        /// inserted; the rest can still be browsed.
        /// </summary>
        private readonly bool markdownMode;
        /// <summary>
        /// Null when nothing is selected, which ShowDetails and Choose both treat as "nothing to
        /// insert".
        /// </summary>
        internal PandocCommand SelectedCommand { get { return Commands.SelectedItem as PandocCommand; } }
        internal readonly TextBox Search = new TextBox(), Details = new TextBox();
        internal readonly ListBox Commands = new ListBox();
        private readonly Button insert = new Button();
        internal PandocGuideForm(bool markdown = true) {
            markdownMode = markdown;
            Text = L.T("Pandoc Markdown — pravila i naredbe", "Pandoc Markdown — pravila i naredbe", "Pandoc Markdown — rules and commands");
            AccessibleName = Text;
            Width = 1000; Height = 740; MinimumSize = new Size(780, 560);
            StartPosition = FormStartPosition.CenterParent;
            Font = SystemFonts.MessageBoxFont; AutoScaleMode = AutoScaleMode.Font;
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(16) };
            // Rows are the label, the search box, the splitter that takes all spare height, and
            // the button strip.
            root.RowStyles.Add(new RowStyle()); root.RowStyles.Add(new RowStyle()); root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f)); root.RowStyles.Add(new RowStyle());
            var label = new Label { AutoSize = true, Text = L.T("&Traži naredbu, oznaku ili pravilo:", "&Traži naredbu, oznaku ili pravilo:", "&Search commands, syntax or rules:") };
            // The mnemonic ampersand is removed so screen readers announce plain words; the
            // buttons below do the same.
            Search.Dock = DockStyle.Top; Search.AccessibleName = label.Text.Replace("&", ""); Search.Margin = new Padding(0, 6, 0, 12);
            var split = new SplitContainer { Dock = DockStyle.Fill, SplitterDistance = 290, Width = 940, Panel1MinSize = 220, Panel2MinSize = 350 };
            Commands.Dock = DockStyle.Fill; Commands.IntegralHeight = false; Commands.HorizontalScrollbar = true; Commands.AccessibleName = L.T("Pandoc naredbe", "Pandoc naredbe", "Pandoc commands");
            Details.Dock = DockStyle.Fill; Details.Multiline = true; Details.ReadOnly = true; Details.ScrollBars = ScrollBars.Vertical;
            Details.BackColor = SystemColors.Window; Details.ForeColor = SystemColors.WindowText; Details.Font = new Font("Consolas", 11f);
            Details.AccessibleName = L.T("Pravilo i primjer sintakse", "Pravilo i primer sintakse", "Rule and syntax example");
            split.Panel1.Controls.Add(Commands); split.Panel2.Controls.Add(Details);
            var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(0, 10, 0, 0) };
            var cancel = new Button { Text = L.T("&Zatvori", "&Zatvori", "&Close"), AutoSize = true, DialogResult = DialogResult.Cancel };
            insert.Text = L.T("&Umetni u tekst", "&Umetni u tekst", "&Insert into text"); insert.AutoSize = true;
            var rules = new Button { Text = L.T("&Osnovna pravila", "&Osnovna pravila", "&Basic rules"), AutoSize = true };
            // The panel flows right to left, so Close, added first, ends up rightmost with Insert
            // and Basic rules to its left.
            foreach (var button in new[] { cancel, insert, rules }) { button.AccessibleName = button.Text.Replace("&", ""); buttons.Controls.Add(button); }
            root.Controls.Add(label); root.Controls.Add(Search); root.Controls.Add(split); root.Controls.Add(buttons);
            Controls.Add(root); CancelButton = cancel; AcceptButton = insert;
            Search.TextChanged += delegate { Filter(); };
            Commands.SelectedIndexChanged += delegate { ShowDetails(); };
            Commands.DoubleClick += delegate { Choose(); };
            insert.Click += delegate { Choose(); };
            // Clearing the selection runs ShowDetails with no command, which disables Insert
            // before the rules text replaces the details.
            rules.Click += delegate { Commands.ClearSelected(); Details.Text = PandocWriting.Rules; Details.Focus(); };
            // The splitter is placed only once the form has its real width: a third of it, but
            // never under 260 pixels, so a 960-pixel split gives 320.
            Shown += delegate { split.SplitterDistance = Math.Max(260, split.Width / 3); Search.Focus(); };
            // Fills the list once at startup and selects the first command, so the details pane is
            // never blank on opening.
            Filter();
        }
        /// <summary>
        /// Every space-separated word of the query must appear, ignoring case, somewhere in the
        /// command's display text, English label, example, rule or extension. Word order does not
        /// matter. An empty query matches everything, because All over no words is true.
        /// </summary>
        private void Filter() {
            string q = Search.Text.Trim(); Commands.BeginUpdate(); Commands.Items.Clear();
            foreach (PandocCommand c in PandocWriting.Commands) {
                string hay = c + " " + c.labelEn + " " + c.Example + " " + c.Rule + " " + c.extension;
                if (q.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).All(word => hay.IndexOf(word, StringComparison.CurrentCultureIgnoreCase) >= 0)) Commands.Items.Add(c);
            }
            // With no matches there is no selection to drive ShowDetails, so the message and the
            // disabled Insert button are set here.
            Commands.EndUpdate(); if (Commands.Items.Count > 0) Commands.SelectedIndex = 0; else { Details.Text = L.T("Nema rezultata.", "Nema rezultata.", "No results."); insert.Enabled = false; }
        }
        /// <summary>
        /// Enables Insert before the null check, so an empty selection always leaves it disabled.
        /// The example's bare \n breaks become \r\n because a multiline TextBox only breaks lines
        /// on \r\n. The extension line appears only when one is set, and a hint about the writing
        /// mode is added whenever insertion is blocked.
        /// </summary>
        private void ShowDetails() {
            PandocCommand c = SelectedCommand; insert.Enabled = c != null && (markdownMode || PandocWriting.SupportsPlainWriting(c)); if (c == null) return;
            Details.Text = c.Name + "\r\n\r\n" + c.Rule + "\r\n\r\n" + L.T("Primjer:", "Primer:", "Example:") + "\r\n" + c.Example.Replace("\n", "\r\n") +
                (string.IsNullOrEmpty(c.extension) ? "" : "\r\n\r\n" + L.T("Proširenje: ", "Proširenje: ", "Extension: ") + c.extension) + "\r\n\r\n" +
                L.T("Izvor pravila: ", "Izvor pravila: ", "Syntax reference: ") + "https://pandoc.org/MANUAL.html#pandocs-markdown" + (insert.Enabled ? "" : "\r\n\r\n" + L.T("Za umetanje ove naredbe odaberite Pisanje (Pandoc Markdown) u izborniku Pisanje.", "Za umetanje ove naredbe izaberite Pisanje (Pandoc Markdown) u meniju Pisanje.", "To insert this command, select Writing (Pandoc Markdown) in the Writing menu."));
        }
        /// <summary>
        /// The same guard serves double-click and the Insert button, so a blocked command never
        /// closes the dialog.
        /// </summary>
        private void Choose() { if (SelectedCommand != null && insert.Enabled) { DialogResult = DialogResult.OK; Close(); } }
    }

    internal static class PandocTests {
        /// <summary>
        /// Single throws if the id is missing or duplicated, so a renamed command fails loudly.
        /// </summary>
        private static PandocEdit Insert(string id, string text, int start, int length) { return PandocWriting.Insert(PandocWriting.Commands.Single(x => x.id == id), text, start, length); }
        private static void Require(bool success, string message) { WritingTests.Require(success, message); }
        internal static void Run(string directory) {
            // The settings folder and the language are set first, because later forms read both
            // when they are built.
            directory = Path.GetFullPath(directory); Directory.CreateDirectory(directory); AppSettings.TestFolder = Path.Combine(directory, "settings"); L.Set(UiLanguage.Croatian);
            WindowsFormsSynchronizationContext.AutoInstall = false;
            // A Windows Forms context is installed by hand with auto-install off, so control
            // creation does not swap in another context during the run.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            var report = new StringBuilder();
            // Exactly 106 commands, each with its own id.
            Require(PandocWriting.Commands.Count == 106 && PandocWriting.Commands.Select(x => x.id).Distinct().Count() == 106, "Command inventory mismatch.");
            // Heading, body, bold and italic kinds are left out here. Every other command is
            // inserted into empty text. It must leave no unfilled {{ placeholder and a selection
            // inside the text, and it must then convert to a Pandoc JSON AST with its own
            // extension turned on.
            foreach (var command in PandocWriting.Commands.Where(c => c.kind != "heading" && c.kind != "body" && c.kind != "bold" && c.kind != "italic")) {
                var e = PandocWriting.Insert(command, "", 0, 0); Require(!e.Text.Contains("{{") && e.SelectionStart >= 0 && e.SelectionStart + e.SelectionLength <= e.Text.Length, "Invalid insertion: " + command.id);
                var m = new DocumentMeta { markdown = true }; if (!string.IsNullOrEmpty(command.extension)) PandocEngine.SetExtension(m, command.extension, true);
                var ast = PandocEngine.Convert(e.Text, "json", m, directory).Text;
                if (new[] { "pipe-table", "grid-table", "simple-table", "multiline-table" }.Contains(command.id)) Require(ast.Contains("\"Table\""), "Table template did not parse as a table: " + command.id);
            }
            // A backtick inside the selection needs a double-backtick delimiter, and text that
            // already holds ``` needs a four-backtick fence around it.
            Require(Insert("code", "a ` b", 0, 5).Text == "``a ` b``", "Inline code delimiter collision."); Require(Insert("fence", "```\n# kod", 0, 9).Text.StartsWith("````\n```"), "Code fence collision.");
            // Spaces inside superscript are escaped, so "a b" becomes ^a\ b^, and Markdown
            // punctuation such as * and # gets a backslash.
            Require(Insert("sup", "a b", 0, 3).Text == "^a\\ b^", "Superscript spaces."); Require(Insert("escape", "*ž* #", 0, 5).Text == "\\*ž\\* \\#", "Punctuation escaping.");
            // A line break at offset 1 with length 2 is added without removing "BC". A quote over
            // a selection spanning two lines prefixes each whole line with "> ".
            Require(Insert("hardbreak", "ABC", 1, 2).Text == "A  \nBC", "Line-break insertion deleted selection."); Require(Insert("quote", "prvi\ndrugi", 2, 6).Text == "> prvi\n> drugi\n\n", "Multiline quote insertion.");
            // A selection in the middle line becomes a level-4 heading with blank lines above and
            // below. Converting a setext heading to body drops its dashed underline.
            Require(Insert("citation", "Sačuvaj", 0, 7).Text.StartsWith("Sačuvaj"), "Fixed template deleted selected prose."); Require(PandocWriting.Heading("Obični\nNaslov\nZavršetak", 7, 6, 4).Text == "Obični\n\n#### Naslov\n\nZavršetak", "Heading blank-line separation."); Require(PandocWriting.Heading("Naslov\n------\n\nTekst", 0, 0, 0).Text == "Naslov\n\nTekst", "Setext body conversion.");
            // Since [^biljeska1] already exists, the new note takes number 2 and the old reference
            // is kept.
            var note = Insert("footnote", "tekst[^biljeska1]", 0, 5); Require(note.Text.StartsWith("tekst[^biljeska2][^biljeska1]") && note.Text.Contains("[^biljeska2]: Tekst fusnote"), "Footnote uniqueness or preservation.");
            // Inserting references at offset 29 merges the field into the existing front matter
            // instead of starting a second YAML block.
            var merged = Insert("references", "---\ntitle: \"Život\"\n---\n\nTekst", 29, 0); Require(merged.Text.StartsWith("---\ntitle: \"Život\"\nreferences:") && merged.Text.EndsWith("\n\nTekst"), "Metadata merge damaged source.");
            // A YAML insert that would repeat the title must return a message and leave the
            // existing title in place.
            var duplicate = Insert("yaml", "---\ntitle: \"Život\"\n---\n\nTekst", 0, 0); Require(duplicate.Message != null && duplicate.Text.Contains("Život"), "Duplicate YAML field was not detected.");
            report.AppendLine("PASS: 106 commands; generated syntax parsed by Pandoc; selection, multiline insertion, delimiter collisions, footnote IDs and YAML merge.");

            DocumentMeta meta = new DocumentMeta { markdown = true }; PandocEngine.SetExtension(meta, "emoji", true); PandocEngine.SetExtension(meta, "mark", true);
            PandocEngine.SetExtension(meta, "wikilinks_title_before_pipe", true); PandocEngine.SetExtension(meta, "wikilinks_title_after_pipe", true);
            // The two wikilink modes exclude each other; turning on the after-pipe form switches
            // the before-pipe form off.
            Require(!PandocEngine.Extensions(meta)["wikilinks_title_before_pipe"], "Conflicting wiki extension enabled.");
            string markdown = "---\ntitle: \"Život i čitanje\"\nreferences:\n- id: autor2026\n  type: book\n  title: Knjiga\n  author:\n  - family: Prezime\n  issued:\n    date-parts: [[2026]]\n---\n\n# Prvi {#prvi}\n\n###### Šesti\n\nPodcrtani\n---------\n\n**važno** i ~~staro~~, H~2~O, x^2^, $x^2+1$.\n\n- Stavka\n- Druga\n\n> Citat\n\n| Naziv | Broj |\n|:------|-----:|\n| Život | 42 |\n\nFusnota[^a]. [@autor2026]\n\n[^a]: Bilješka.\n\n```python\nprint('život')\n```\n\n:smile: ==tekst==\n";
            string json = PandocEngine.Convert(markdown, "json", meta, directory).Text;
            // Each AST node type must appear as a quoted JSON string in Pandoc's output.
            foreach (string node in new[] { "Header", "BulletList", "BlockQuote", "Table", "Note", "Cite", "Math", "CodeBlock", "Strikeout", "Subscript", "Superscript" }) Require(json.Contains("\"" + node + "\""), "Missing Pandoc node: " + node);
            // Expects three headings: the ATX heading with an attribute, the level-6 heading and
            // the setext one, in source order.
            var outline = MarkdownDocument.Parse(markdown); Require(outline.Headings.Count == 3 && outline.Headings[1].Level == 6 && outline.Headings[2].Title == "Podcrtani" && outline.Headings[0].Title == "Prvi", "Six-level/Setext/attribute source outline failed.");
            // The source-to-text map must never decrease, or caret mapping between source and
            // outline would jump backwards.
            for (int j = 1; j < outline.SourceToText.Length; j++) Require(outline.SourceToText[j] >= outline.SourceToText[j - 1], "Source map order.");
            // The Word export must finish with no Pandoc warnings.
            string docx = Path.Combine(directory, "pandoc-full.docx"); var result = PandocEngine.Convert(markdown, "docx", meta, directory, docx); Require(string.IsNullOrWhiteSpace(result.Warnings), "Unexpected export warnings: " + result.Warnings);
            // A .docx is a ZIP package, so the main document part is read directly and checked for
            // the Heading6 style, a table, Office math and a footnote reference.
            using (var zip = ZipFile.OpenRead(docx))
            using (var reader = new StreamReader(zip.GetEntry("word/document.xml").Open())) {
                string xml = reader.ReadToEnd();
                Require(xml.Contains("Heading6") && xml.Contains("<w:tbl>") && xml.Contains("m:oMath") && xml.Contains("footnoteReference"), "Semantic Word output incomplete.");
                Require(zip.GetEntry("word/footnotes.xml") != null, "Word footnotes missing.");
            }
            var rtf = PandocEngine.Convert(markdown, "rtf", meta, directory);
            // Loading the RTF into the editor's own text box checks that non-ASCII letters and
            // citation text survive.
            using (var preview = new WordTextBox()) {
                preview.Rtf = rtf.Text; Require(preview.Text.Contains("Šesti") && preview.Text.Contains("Život") && preview.Text.Contains("Prezime"), "RTF preview lost Unicode/citations."); preview.SaveFile(Path.Combine(directory, "pandoc-preview.rtf"));
            }
            // A broken YAML header makes the export throw InvalidDataException. The original file
            // must still hold "original", because AtomicFile replaces the target only after the
            // write succeeds.
            string guarded = Path.Combine(directory, "protected.docx"); File.WriteAllText(guarded, "original"); bool failed = false;
            try { AtomicFile.Write(guarded, temp => PandocEngine.Convert("---\ntitle: [broken\n---\n", "docx", meta, directory, temp), false); } catch (InvalidDataException) { failed = true; }
            Require(failed && File.ReadAllText(guarded) == "original", "Failed export replaced the original file.");
            // Defaults are written next to sample.md and read back into a fresh DocumentMeta,
            // which must give the same input format string.
            PandocWriting.WriteDefaults(Path.Combine(directory, "sample.md"), meta); var read = new DocumentMeta(); PandocWriting.ReadDefaults(Path.Combine(directory, "sample.md"), read);
            Require(PandocEngine.InputFormat(read) == PandocEngine.InputFormat(meta), "Defaults roundtrip failed.");
            report.AppendLine("PASS: Real Pandoc AST, Unicode RTF preview, citations, Word Heading6/tables/math/footnotes, failed-export preservation, extension defaults roundtrip.");

            // Each UI language gets a fresh editor. The preview toggle is tested only once, under
            // Croatian.
            foreach (string lang in new[] { "hr", "sr", "en" }) {
                using (var writer = new WriterForm(null, lang)) {
                    report.Append(writer.TestWritingModes(directory, lang));
                    report.Append(writer.TestPandocIntegration(directory, lang));
                    report.Append(writer.TestInlineFormatting(directory, lang));
                    if (lang == "hr") report.Append(writer.TestPreviewToggle(directory));
                }
            }
            // Croatian is set again because the searches below use Croatian words.
            L.Set(UiLanguage.Croatian);
            using (var guide = new PandocGuideForm(true)) {
                // Setting Search.Text raises TextChanged, which runs Filter at once, so the item
                // count is checked immediately.
                guide.Search.Text = "fusnota"; Require(guide.Commands.Items.Count >= 1, "Croatian search failed.");
                guide.Search.Text = "no-command-matches-this"; Require(guide.Commands.Items.Count == 0, "No-results search failed.");
                guide.Search.Text = "tablica"; Require(guide.Commands.Items.Count >= 4, "Table search failed.");
                // The form is shown fully transparent and far off screen, so it gets handles and
                // layout without appearing. DoEvents lets Shown run before the capture.
                guide.ShowInTaskbar = false; guide.Opacity = 0; guide.StartPosition = FormStartPosition.Manual; guide.Location = new Point(-30000, -30000); guide.Show(); Application.DoEvents();
                using (var image = new Bitmap(guide.Width, guide.Height)) { guide.DrawToBitmap(image, new Rectangle(Point.Empty, image.Size)); image.Save(Path.Combine(directory, "pandoc-guide.png")); }
                guide.Close();
            }
            report.AppendLine("PASS: Search, accessible command browser, Croatian/Serbian/English menus and real editor dispatch.");
            File.WriteAllText(Path.Combine(directory, "pandoc-tests.txt"), report.ToString(), Encoding.UTF8);
        }
        /// <summary>
        /// Walks the menu tree depth first, yielding each item before its drop-down children, and
        /// evaluates lazily.
        /// </summary>
        internal static IEnumerable<ToolStripItem> MenuItems(ToolStripItemCollection items) {
            foreach (ToolStripItem item in items) {
                yield return item;
                var menu = item as ToolStripMenuItem; if (menu == null) continue;
                foreach (ToolStripItem child in MenuItems(menu.DropDownItems)) yield return child;
            }
        }
    }

    internal static class AtomicFile {
        public static void Write(string path, Action<string> write, bool backup) {
            // The temporary name adds a 32-digit hex GUID and repeats the extension, so "a.docx"
            // becomes "a.docx.<guid>.docx". It sits in the same folder as the target, so the final
            // Replace or Move stays on one volume.
            path = Path.GetFullPath(path); string ext = Path.GetExtension(path); string temp = path + "." + Guid.NewGuid().ToString("N") + ext;
            // Reopening the file and calling Flush(true) pushes its bytes to disk before it
            // replaces the target. If write throws, the target is never touched.
            try { write(temp); using (var flush = new FileStream(temp, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) flush.Flush(true);
                // Replace swaps an existing file in one step and keeps the old one as .bak when
                // asked. A new file is simply moved into place.
                if (File.Exists(path)) File.Replace(temp, path, backup ? path + ".bak" : null); else File.Move(temp, path);
            } finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }

    /// <summary>
    /// One crash-recovery entry: the document's path or title, caret position and save time.
    /// </summary>
    internal sealed class RecoveryInfo {
        public string OriginalPath, Title, SavedUtc; public int Caret;
        /// <summary>
        /// The snapshot location is excluded from JavaScriptSerializer output.
        /// </summary>
        [System.Web.Script.Serialization.ScriptIgnore] public string SnapshotPath;
        /// <summary>
        /// SavedUtc is parsed round-trip and shown in local time in the short "g" format of the UI
        /// culture; unparsable text is shown as stored. Entries without a path fall back to their
        /// title.
        /// </summary>
        public override string ToString() { DateTime parsed; string when = DateTime.TryParse(SavedUtc, null, System.Globalization.DateTimeStyles.RoundtripKind, out parsed) ? parsed.ToLocalTime().ToString("g", L.Culture) : SavedUtc; return (string.IsNullOrEmpty(OriginalPath) ? Title : OriginalPath) + " — " + when; }
    }
}
