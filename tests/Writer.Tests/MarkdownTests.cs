/*
 * Markdown writing through the main window: switching modes, headings, Pandoc commands from the
 * Writing menu and the guide, extensions, the Pandoc syntax check and export, and .md files. The
 * catalogue and the machine's Pandoc are also checked without a window.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using WriterApp;
using static Writer.Tests.Ui;
using Xunit;

namespace Writer.Tests
{
    /// <summary>
    /// Drives Markdown mode through the main window and its dialogs, and checks the results against
    /// the output of a real Pandoc process.
    /// </summary>
    public class MarkdownTests
    {
        /// <summary>
        /// The sample has two heading levels, bold text, a pipe table with left and right aligned
        /// columns, and non-ASCII letters. The export and .md tests reuse it.
        /// </summary>
        const string Sample = "# Uvod\n\nOvo je **važno**.\n\n## Podaci\n\n| Naziv | Broj |\n|:------|-----:|\n| Život | 42 |\n";


        /// <summary>A window in Markdown mode (chosen from the Writing menu) holding text.</summary>
        static WriterForm MarkdownWindow(string text)
        {
            WriterForm form = Ui.Window();
            Ui.Click(form, null, "Writing", "Writing (Pandoc Markdown)");
            Editor(form).Text = text;
            return form;
        }

        /// <summary>
        /// An empty Message is enough for ProcessCmdKey here. DoEvents then lets any queued UI work
        /// finish before the test reads the editor.
        /// </summary>
        static void Key(WriterForm form, Keys keys) { Ui.Call(form, "ProcessCmdKey", new Message(), keys); Application.DoEvents(); }

        /// <summary>Answers the next dialog that is not Pandoc's wait window.</summary>
        static void OnDialogAfterPandoc(Action<Form> answer)
        {
            // A dialog with a progress bar is taken as Pandoc's wait window. The answer is then
            // queued again for the next dialog instead of being used on it.
            Ui.OnDialog(f => { if (f.Controls.OfType<ProgressBar>().Any()) OnDialogAfterPandoc(answer); else answer(f); });
        }

        /// <summary>Types path into a file dialog's name box (the editable one) and presses Save.</summary>
        static void SaveAs(Form dialog, string path)
        {
            // The lambda is declared first as null so that its body can call itself. Together with
            // the next line it flattens every nested control of the dialog.
            Func<Control, IEnumerable<Control>> all = null;
            all = c => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(all(x)));
            // The editable name box is the one that is not a DropDownList.
            all(dialog).OfType<ComboBox>().First(c => c.DropDownStyle != ComboBoxStyle.DropDownList).Text = path;
            all(dialog).OfType<Button>().First(b => b.Text.Replace("&", "") == "Save").PerformClick();
        }

        static string ReadWithPandoc(string docx)
        {
            // The "+styles" extension makes Pandoc report custom-style attributes. UTF-8 output
            // keeps letters such as "Ž" intact.
            var start = new ProcessStartInfo("pandoc", "-f docx+styles -t markdown \"" + docx + "\"") { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = System.Text.Encoding.UTF8 };
            // Standard output is read to the end before WaitForExit, so a full pipe cannot stall
            // Pandoc.
            using (Process pandoc = Process.Start(start)) { string text = pandoc.StandardOutput.ReadToEnd(); pandoc.WaitForExit(); return text; }
        }

        [Fact]
        public void SwitchingToMarkdownTurnsFormattingIntoMarkersAndBack()
        {
            Ui.Run(folder =>
            {
                WriterForm form = Ui.Window();
                RichTextBox editor = Editor(form);
                // In this text "Važno" spans 7 to 11 and "crta" spans 15 to 18, which are the
                // ranges selected below.
                editor.Text = "Naslov\nVažno i crta";
                editor.Select(0, 0);
                Ui.Click(form, null, "Writing", "Headings and body text", "Heading 1");
                editor.Select(7, 5);
                Ui.Click(form, null, "Writing", "Emphasis", "Bold");
                editor.Select(15, 4);
                Ui.Click(form, null, "Writing", "Emphasis", "Underline");
                Ui.Click(form, null, "Writing", "Writing (Pandoc Markdown)");
                Assert.True(Meta(form).markdown);
                // On the switch, the Heading 1 becomes "# ", the bold becomes "**" and the
                // underline becomes a bracketed span with the .underline class.
                const string markers = "# Naslov\n**Važno** i [crta]{.underline}";
                Assert.Equal(markers, editor.Text);
                // A bracketed note before the underlined word stays out of its markers.
                editor.Text = "";
                editor.Text = "[napomena] i [crta]{.underline}";
                // Positions 14 to 17 are "crta" inside its own brackets. Underline turns off and
                // removes only that span's markers.
                editor.Select(14, 4);
                Ui.Click(form, null, "Writing", "Emphasis", "Underline");
                Assert.Equal("[napomena] i crta", editor.Text);
                editor.Text = markers;
                // Switching back to plain text keeps the marker text unchanged.
                Ui.Click(form, null, "Writing", "Writing (plain text)");
                Assert.False(Meta(form).markdown);
                Assert.Equal(markers, editor.Text);
                Assert.False(Ui.Menu(form, "Writing", "Tables").Enabled);
            });
        }

        [Fact]
        public void HeadingShortcutsWriteMarkersAndCtrl7MakesBodyText()
        {
            Ui.Run(folder =>
            {
                WriterForm form = MarkdownWindow("Uvod\n\nTekst");
                RichTextBox editor = Editor(form);
                // The caret sits inside "Uvod", so the heading keys act on that line.
                editor.Select(1, 0);
                Key(form, Keys.Control | Keys.D2);
                Assert.Equal("## Uvod\n\nTekst", editor.Text);
                // Ctrl+6 replaces the level with six hashes instead of adding to it, and Ctrl+7
                // then removes the markers.
                Key(form, Keys.Control | Keys.D6);
                Assert.Equal("###### Uvod\n\nTekst", editor.Text);
                Key(form, Keys.Control | Keys.D7);
                Assert.Equal("Uvod\n\nTekst", editor.Text);
                editor.Text = "Uvod\nTekst\nKraj";
                // Position 10 is the end of "Tekst". The new heading gets a blank line before it
                // and after it.
                editor.Select(10, 0);
                Key(form, Keys.Control | Keys.D3);
                Assert.Equal("Uvod\n\n### Tekst\n\nKraj", editor.Text);
            });
        }

        [Fact]
        public void PandocCommandsInsertFromTheWritingMenu()
        {
            Ui.Run(folder =>
            {
                WriterForm form = MarkdownWindow("Citat");
                RichTextBox editor = Editor(form);
                editor.Select(0, 5);
                Ui.Click(form, null, "Writing", "Blocks", "Block quote");
                Assert.Equal("> Citat\n\n", editor.Text);
                // Positions 2 to 6 are "Citat" after the "> " marker. The footnote reference
                // follows it, and the note text goes further down.
                editor.Select(2, 5);
                Ui.Click(form, null, "Writing", "Notes and citations", "Footnote");
                editor.Select(editor.TextLength, 0);
                Ui.Click(form, null, "Writing", "Tables", "Pipe table");
                string text = editor.Text;
                Assert.StartsWith("> Citat[^biljeska1]", text);
                Assert.Contains("[^biljeska1]: Footnote text", text);
                Assert.Contains("|:--|--:|", text);
                // The text is converted to Pandoc's JSON AST. A quoted node name appears in it
                // only if Pandoc parsed that construct.
                string ast = PandocEngine.Convert(text, "json", Meta(form), folder).Text;
                foreach (string node in new[] { "BlockQuote", "Note", "Table" }) Assert.Contains("\"" + node + "\"", ast);
            });
        }

        [Fact]
        public void GuideSearchFindsACommandAndInsertsIt()
        {
            Ui.Run(folder =>
            {
                WriterForm form = MarkdownWindow("Rečenica");
                Editor(form).Select(8, 0);
                int found = -1, none = -1;
                Ui.Click(form, dialog =>
                {
                    var guide = (PandocGuideForm)dialog;
                    // A search that matches nothing empties the command list. "inline footnote"
                    // should leave exactly one command, which Accept inserts at the caret at
                    // position 8.
                    guide.Search.Text = "no-command-matches-this";
                    none = guide.Commands.Items.Count;
                    guide.Search.Text = "inline footnote";
                    found = guide.Commands.Items.Count;
                    guide.AcceptButton.PerformClick();
                }, "Writing", "Pandoc Markdown rules and all commands");
                Assert.Equal(0, none);
                Assert.Equal(1, found);
                Assert.Equal("Rečenica^[text]", Editor(form).Text);
            });
        }

        [Fact]
        public void ExtensionToggledInTheDialogIsUsedForTheDocument()
        {
            Ui.Run(folder =>
            {
                WriterForm form = MarkdownWindow("Smiješak :smile:");
                Ui.Click(form, dialog =>
                {
                    var list = dialog.Controls.OfType<CheckedListBox>().Single();
                    // The emoji extension is off for a new document, and checking it adds "+emoji"
                    // to the input format.
                    list.SetItemChecked(list.Items.IndexOf("emoji"), true);
                    dialog.AcceptButton.PerformClick();
                }, "Writing", "Pandoc extensions");
                Assert.Equal("markdown+emoji", PandocEngine.InputFormat(Meta(form)));
                // With the extension on, Pandoc reads ":smile:", and the AST then contains the
                // quoted word emoji.
                Assert.Contains("\"emoji\"", PandocEngine.Convert(Editor(form).Text, "json", Meta(form), folder).Text);
            });
        }

        [Fact]
        public void CheckSyntaxReportsPandocsErrorWithItsLine()
        {
            Ui.Run(folder =>
            {
                // The front matter's closing fence is missing, so the code fence below it is read
                // as YAML until the later rule.
                WriterForm form = MarkdownWindow("---\ntitle: Izvještaj\n\n```\nkod\n```\n\n---\n");
                string report = null;
                // The answer is registered before the click, because the check first runs Pandoc
                // and may show the wait window.
                OnDialogAfterPandoc(alert => { report = alert.AccessibleDescription; alert.Close(); });
                Ui.Menu(form, "Writing", "Check Pandoc syntax").PerformClick();
                Assert.True(Ui.Until(() => report != null));
                // [\s\S]* also spans line breaks, so the report must start with "Pandoc: " and
                // name a line somewhere after that.
                Assert.Matches(@"^Pandoc: [\s\S]*line \d+", report);
            });
        }

        [Fact]
        public void ExportWithPandocWritesAWordFilePandocMade()
        {
            Ui.Run(folder =>
            {
                WriterForm form = MarkdownWindow(Sample);
                string docx = Path.Combine(folder, "izvoz.docx");
                Ui.OnDialog(dialog => SaveAs(dialog, docx));
                Ui.Menu(form, "Writing", "Export with Pandoc").PerformClick();
                // The export runs Pandoc in the background, so the test waits for the file to
                // appear.
                Assert.True(Ui.Until(() => File.Exists(docx)));
                // Pandoc reads it back: the headings, the bold, the table, and the First Paragraph
                // style that only Pandoc's Word writer gives.
                string back = ReadWithPandoc(docx);
                foreach (string part in new[] { "# Uvod", "## Podaci", "**važno**", "Život", "custom-style=\"First Paragraph\"" }) Assert.Contains(part, back);
                // Word refuses a style whose run properties come before its paragraph properties.
                using (var zip = new System.IO.Compression.ZipArchive(File.OpenRead(docx)))
                {
                    var styles = new System.Xml.XmlDocument();
                    styles.Load(zip.GetEntry("word/styles.xml").Open());
                    foreach (System.Xml.XmlElement style in styles.GetElementsByTagName("w:style"))
                    {
                        var names = style.ChildNodes.Cast<System.Xml.XmlNode>().Select(n => n.LocalName).ToList();
                        // Only styles that have both property groups are checked. A failure names
                        // the style id.
                        if (names.Contains("pPr") && names.Contains("rPr")) Assert.True(names.IndexOf("pPr") < names.IndexOf("rPr"), style.GetAttribute("w:styleId"));
                    }
                }
            });
        }

        [Fact]
        public void MarkdownFileOpensInMarkdownModeWithItsHeadingsAndSavesAsMarkdown()
        {
            Ui.Run(folder =>
            {
                string path = Path.Combine(folder, "izvjestaj.md");
                File.WriteAllText(path, Sample);
                // Opening a .md file sets Markdown mode and ticks its menu item without any choice
                // in the Writing menu.
                WriterForm form = Ui.Window(path);
                Assert.True(Meta(form).markdown);
                Assert.True(Ui.Menu(form, "Writing", "Writing (Pandoc Markdown)").Checked);
                string[] headings = null;
                Ui.Click(form, dialog =>
                {
                    headings = dialog.Controls.OfType<ListBox>().Single().Items.Cast<object>().Select(x => x.ToString()).ToArray();
                    dialog.Close();
                }, "Review", "Heading list");
                Assert.Equal(new[] { "Heading 1: Uvod", "Heading 2: Podaci" }, headings);
                RichTextBox editor = Editor(form);
                editor.Select(editor.TextLength, 0);
                editor.SelectedText = "\nKraj.\n";
                Ui.Click(form, null, "File", "Save");
                // Carriage returns are removed so the comparison does not depend on the line
                // endings the save writes.
                string saved = File.ReadAllText(path).Replace("\r", "");
                Assert.StartsWith(Sample, saved);
                Assert.EndsWith("Kraj.\n", saved);
            });
        }

        [Fact]
        public void EveryCatalogueCommandInsertsMarkdownThatPandocReads()
        {
            // 106 distinct ids and 106 commands together mean that no id repeats.
            Assert.Equal(106, PandocWriting.Commands.Select(c => c.id).Distinct().Count());
            Assert.Equal(106, PandocWriting.Commands.Count);
            string[] kinds = { "heading", "body", "bold", "italic", "inline", "literal", "metadata", "prefix", "code", "inlinecodeattr", "fence", "escape", "footnote", "supsub", "block" };
            var defaults = PandocEngine.Extensions(new DocumentMeta());
            // Only these ten commands may be used outside Markdown mode.
            Assert.Equal(new[] { "body", "bold", "heading1", "heading2", "heading3", "heading4", "heading5", "heading6", "italic", "underline" },
                PandocWriting.Commands.Where(PandocWriting.SupportsPlainWriting).Select(c => c.id).OrderBy(x => x));
            // This test does not run in Ui.Run, so the temp folder is Pandoc's working folder.
            string folder = Path.GetTempPath();
            foreach (PandocCommand command in PandocWriting.Commands)
            {
                Assert.True(kinds.Contains(command.kind), command.id + ": unknown kind " + command.kind);
                Assert.True(command.template.Length > 0 && new[] { command.label, command.labelSr, command.labelEn, command.category, command.categoryEn, command.rule, command.ruleEn }.All(x => !string.IsNullOrWhiteSpace(x)), command.id);
                // A command that needs an extension must name one that is off by default.
                Assert.True(string.IsNullOrEmpty(command.extension) || !defaults[command.extension], command.id + ": extension " + command.extension);
                if (new[] { "heading", "body", "bold", "italic" }.Contains(command.kind)) continue;
                // Inserting around "Odabrano", selected with length 8, must keep the selected
                // text.
                PandocEdit kept = PandocWriting.Insert(command, "Odabrano", 0, 8);
                Assert.True(kept.Text.Contains("Odabrano"), command.id + " lost the selected text");
                PandocEdit edit = PandocWriting.Insert(command, "", 0, 0);
                // With nothing selected, the insertion must leave no "{{" placeholder, and its
                // selection must lie within the new text.
                Assert.True(!edit.Text.Contains("{{") && edit.SelectionStart >= 0 && edit.SelectionStart + edit.SelectionLength <= edit.Text.Length, command.id);
                var meta = new DocumentMeta { markdown = true };
                if (!string.IsNullOrEmpty(command.extension)) PandocEngine.SetExtension(meta, command.extension, true);
                string ast = PandocEngine.Convert(edit.Text, "json", meta, folder).Text;
                // Every command must convert without an exception, and commands whose id ends in
                // "-table" must also give a Table node.
                if (command.id.EndsWith("-table")) Assert.True(ast.Contains("\"Table\""), command.id + " is not a table");
            }
        }

        [Fact]
        public void WithoutTheBundledArchiveThePandocOfThisMachineRuns()
        {
            try
            {
                // PANDOC points at a file that does not exist, so starting the process fails with
                // a Win32Exception.
                Environment.SetEnvironmentVariable("PANDOC", Path.Combine(Path.GetTempPath(), "no-such-pandoc"));
                Assert.ThrowsAny<Win32Exception>(() => PandocEngine.Convert("# A", "json", new DocumentMeta(), "."));
            }
            finally { Environment.SetEnvironmentVariable("PANDOC", null); }
            // With the variable cleared in the finally block, the same call runs the Pandoc found
            // on this machine.
            Assert.Contains("\"Header\"", PandocEngine.Convert("# A", "json", new DocumentMeta(), ".").Text);
        }
    }
}
