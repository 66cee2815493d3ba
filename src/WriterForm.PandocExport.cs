/*
 * Runs the editor text through Pandoc behind a modal wait dialog, and uses that to check Markdown
 * syntax and to export files. It also holds self-tests for writing modes and for inline bold,
 * italic and underline toggling. RunPandoc captures the text and folder first, converts inside the
 * dialog's Shown handler, and rethrows any failure after the dialog closes. SavePandocExport sends
 * PDF through RTF, which is restyled in an offscreen box and printed; every other format goes
 * straight from Pandoc to AtomicFile's temporary path. The tests drive the form through menu
 * clicks and ProcessCmdKey, and finish by clearing recovery and the modified flag.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.Drawing.Printing;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Security.AccessControl;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml;
using WeCantSpell.Hunspell;

namespace WriterApp
{
    internal sealed partial class WriterForm : AccessibleForm
    {
        /// <summary>
        /// Returns the conversion result, or rethrows the converter's exception once the dialog is
        /// gone. When output is null, callers read the converted text from result.Text (RTF) or use
        /// only result.Warnings (JSON).
        /// </summary>
        private PandocResult RunPandoc(string format, string output)
        {
            // The text and folder are read before the dialog opens, so the Shown delegate works on
            // this snapshot.
            var source = editor.Text;
            var folder = PandocBaseDirectory;
            // Both variables are assigned inside the Shown delegate and read only after ShowDialog
            // returns.
            PandocResult result = null; Exception failure = null;
            using (var wait = new AccessibleForm { Text = "Pandoc Markdown", Width = 430, Height = 140, StartPosition = FormStartPosition.CenterParent, ControlBox = false, FormBorderStyle = FormBorderStyle.FixedDialog, Font = AccessibilityVisuals.InterfaceFont })
            {
                var note = new Label { Dock = DockStyle.Top, Padding = new Padding(15), Text = L.T("Pandoc priprema dokument. Pričekajte…", "Pandoc priprema dokument. Sačekajte…", "Pandoc is preparing the document. Please wait…") };
                // The marquee style shows activity without a known amount of progress.
                // AccessibleName repeats the note so that a screen reader announces the wait
                // message when the bar gets focus.
                var progress = new ProgressBar { Dock = DockStyle.Bottom, Height = 24, Style = ProgressBarStyle.Marquee, AccessibleName = note.Text };
                wait.Controls.Add(note); wait.Controls.Add(progress);
                wait.Shown += delegate
                {
                    // The conversion runs on the UI thread after the dialog has been shown, so the
                    // wait message is visible while Convert blocks.
                    try { result = PandocEngine.Convert(source, format, meta, folder, output); }
                    catch (Exception error) { failure = error; }
                    finally { wait.DialogResult = DialogResult.OK; }
                };
                // The finally block always sets DialogResult, so ShowDialog returns on both
                // success and failure.
                wait.ShowDialog(this);
            }
            // The exception is caught and rethrown here so that it reaches the caller outside the
            // modal loop.
            if (failure != null) throw failure;
            return result;
        }

        private void CheckPandocSyntax()
        {
            try
            {
                // The JSON output is not used. A conversion that does not throw counts as a
                // successful parse, and only its warnings are reported.
                var structure = RunPandoc("json", null);
                AccessibleDialog.Alert(this, "Pandoc Markdown", L.T("Dokument je sintaktički obrađen. Pandoc dio nepravilnih oznaka prihvaća kao običan tekst; ovo nije provjera sadržaja.", "Dokument je sintaktički obrađen. Pandoc neke nepravilne oznake prihvata kao običan tekst; ovo nije provera sadržaja.", "The document parsed successfully. Pandoc accepts some malformed markers as literal text; this is not a content check.") + "\n\n" + structure.Warnings);
            }
            catch (Exception error) { AccessibleDialog.Alert(this, "Pandoc Markdown", error.Message); }
            // Focus goes back to the writing area whether the check passed or failed.
            FocusWritingArea();
        }

        private void SavePandocExport(string path)
        {
            // The extension is lowercased so that names such as "Report.PDF" still take the PDF
            // branch.
            var extension = Path.GetExtension(path).ToLowerInvariant(); PandocResult result = null;
            if (extension == ".pdf")
            {
                // Pandoc is asked for RTF rather than PDF. The RTF is loaded into an offscreen
                // WordTextBox and printed to PDF.
                result = RunPandoc("rtf", null);
                using (var rendered = new WordTextBox { Rtf = result.Text })
                {
                    // Normalize the body fonts and restore source headings,
                    // then let the PDF printer apply the saved margins.
                    var bodyFonts = new Dictionary<FontStyle, Font>();
                    // Each run of uniform formatting gets Arial at MinimumDisplayFontSize with its
                    // own style kept. bodyFonts caches one Font per style, so ten bold runs share
                    // a single font object.
                    RichTextRuns.ForEachUniformRun(rendered, 0, rendered.TextLength, delegate(int at, int length, Font current)
                    {
                        Font body;
                        if (!bodyFonts.TryGetValue(current.Style, out body)) bodyFonts[current.Style] = body = SafeFont("Arial", MinimumDisplayFontSize, current.Style);
                        rendered.Select(at, length); rendered.SelectionFont = body;
                    });
                    foreach (var body in bodyFonts.Values) body.Dispose();
                    // The whole rendered document is set to 1.5 line spacing before the headings
                    // are restyled.
                    rendered.SelectAll(); RichTextFormatting.SetLineSpacing(rendered, 1.5f);
                    // findFrom moves past each matched title, so a title that appears twice is
                    // matched in order. A heading whose title is not found is skipped and the
                    // search position stays where it was.
                    var findFrom = 0;
                    foreach (var heading in Markdown().Headings)
                    {
                        var at = rendered.Find(heading.Title, findFrom, RichTextBoxFinds.None);
                        if (at >= 0)
                        {
                            rendered.Select(at, heading.Title.Length);
                            var fallback = rendered.SelectionFont ?? rendered.Font;
                            // The heading gets its level's size, and bold is added to whatever
                            // style the matched text already had.
                            rendered.SelectionFont = SafeFont("Arial", WriterFormatting.HeadingSize(heading.Level), fallback.Style | FontStyle.Bold);
                            RichTextFormatting.SetHeadingLevel(rendered, heading.Level);
                            findFrom = at + heading.Title.Length;
                        }
                    }
                    // Only the margins and the page-number flag are copied into a fresh
                    // DocumentMeta for the printer.
                    var print = new DocumentMeta { marginTop = meta.marginTop, marginBottom = meta.marginBottom, marginLeft = meta.marginLeft, marginRight = meta.marginRight, pageNumbers = meta.pageNumbers };
                    // PdfPrinter writes to the temporary path that AtomicFile.Write supplies, not
                    // to the final path.
                    AtomicFile.Write(path, delegate(string temporary) { PdfPrinter.Save(rendered, temporary, print); }, false);
                }
            }
            else
            {
                // Maps the extension to a Pandoc writer name: .html to html5, .epub to epub3, .tex
                // to latex and .txt to plain. Any other extension is used without its dot, so
                // ".docx" becomes "docx" and ".pptx" becomes "pptx".
                var format = extension == ".html" ? "html5" : extension == ".epub" ? "epub3" : extension == ".tex" ? "latex" : extension == ".txt" ? "plain" : extension.TrimStart('.');
                // result is assigned inside the delegate so that the warnings can be shown after
                // the write completes.
                AtomicFile.Write(path, delegate(string temporary) { result = RunPandoc(format, temporary); }, false);
            }
            // Warnings are shown only when they are not blank. This covers the PDF branch too,
            // because result holds its RTF conversion.
            if (result != null && !string.IsNullOrWhiteSpace(result.Warnings)) AccessibleDialog.Alert(this, L.T("Poruke Pandoca", "Poruke Pandoca", "Pandoc messages"), result.Warnings);
        }

        private void ChoosePandocExport()
        {
            // The filter offers no PDF entry, so this dialog never reaches the PDF branch. Without
            // a typed extension, the file gets the .docx default.
            using (var save = new SaveFileDialog { Filter = "Word (*.docx)|*.docx|HTML (*.html)|*.html|EPUB (*.epub)|*.epub|OpenDocument (*.odt)|*.odt|LaTeX (*.tex)|*.tex|PowerPoint (*.pptx)|*.pptx|RTF (*.rtf)|*.rtf|Text (*.txt)|*.txt", AddExtension = true, DefaultExt = "docx", FileName = "Dokument" })
            {
                if (save.ShowDialog(this) != DialogResult.OK) return;
                // The success announcement is made only if SavePandocExport returns without
                // throwing. Any exception is shown as an alert instead.
                try { SavePandocExport(save.FileName); AnnounceFromEditor(L.T("Dokument je izvezen.", "Dokument je izvezen.", "Document exported.")); }
                catch (Exception error) { AccessibleDialog.Alert(this, "Pandoc Markdown", error.Message); }
            }
            FocusWritingArea();
        }

        /// <summary>
        /// Checks that meta.markdown, the two menu checkmarks and the Checked bits of their
        /// accessibility State all agree, and that exactly one of the two mode items is
        /// checked.
        /// </summary>
        private void RequireWritingMode(bool markdown, string message)
        {
            WritingTests.Require(meta.markdown == markdown && markdownItem.Checked == markdown && plainWritingItem.Checked != markdown, message);
            var speechMarkdownChecked = (markdownItem.AccessibilityObject.State & AccessibleStates.Checked) != 0;
            var speechPlainChecked = (plainWritingItem.AccessibilityObject.State & AccessibleStates.Checked) != 0;
            WritingTests.Require(speechMarkdownChecked == markdown && speechPlainChecked != markdown,
                "Accessible mode checkmarks disagree: " + message);
        }
        /// <summary>
        /// Walks a notebook through plain mode, Markdown mode, save, reopen, recovery, a legacy
        /// file without a mode field, and (for hr only) a language switch. It returns a PASS line,
        /// and a failed check is reported through WritingTests.Require.
        /// </summary>
        internal string TestWritingModes(string directory, string language)
        {
            RequireWritingMode(false, "Startup did not default to ordinary writing.");
            WritingTests.Require(plainWritingItem.Text == L.T("Pisanje (običan tekst)", "Pisanje (običan tekst)", "Writing (plain text)"), "Plain writing menu label mismatch.");
            // Clicking the already active plain item must neither switch modes nor set modified.
            plainWritingItem.PerformClick(); RequireWritingMode(false, "Clicking the active ordinary mode deselected it.");
            WritingTests.Require(!modified, "Clicking an unchanged mode marked the notebook modified.");
            // The Markdown characters are ordinary text in plain mode. Ctrl+B on "tekst" must
            // change only the font and leave the characters alone.
            editor.Text = "# Doslovno **tekst**"; var literal = editor.Text; editor.Select(literal.IndexOf("tekst"), 5); InlineTestKey(FontStyle.Bold);
            WritingTests.Require(editor.Text == literal && editor.SelectionFont.Bold, "Ordinary writing inserted Markdown instead of applying native bold.");
            // With the caret at 0, Ctrl+6 must record a single heading at level 6 in meta.headings
            // instead of inserting markers.
            editor.Select(0, 0); var message = new Message(); ProcessCmdKey(ref message, Keys.Control | Keys.D6);
            WritingTests.Require(meta.headings.Count == 1 && meta.headings[0].level == 6, "Ordinary Ctrl+6 heading was not stored as level 6.");
            // currentPath is set first because SaveDocument(false) saves to the current path.
            var plainPath = Path.Combine(directory, "plain-mode-" + language + ".writer"); currentPath = plainPath;
            WritingTests.Require(SaveDocument(false), "Ordinary notebook save failed.");
            plainWritingItem.PerformClick(); WritingTests.Require(!modified, "Selecting saved ordinary mode marked it modified.");
            var plainRtf = editor.Rtf;
            // Inserting the pipe-table command in plain mode must leave both the text and the RTF
            // unchanged and must not switch to Markdown.
            InsertPandocCommand(PandocWriting.Commands.Single(x => x.id == "pipe-table"));
            WritingTests.Require(editor.Text == literal && editor.Rtf == plainRtf && !meta.markdown, "Markdown insertion silently switched ordinary writing.");
            WritingTests.Require(pandocOnlyMenuItems.All(x => !x.Enabled), "Markdown-only commands are active in ordinary mode.");
            var docx = Path.Combine(directory, "plain-mode-" + language + ".docx"); SaveFormattedExport(docx);
            // Opens the exported .docx as a zip and reads word/document.xml. The file must contain
            // the literal Markdown characters and a Heading6 style.
            using (var archive = ZipFile.OpenRead(docx)) using (var reader = new StreamReader(archive.GetEntry("word/document.xml").Open())) { var xml = new XmlDocument(); xml.LoadXml(reader.ReadToEnd()); WritingTests.Require(xml.InnerText.Contains(literal) && xml.OuterXml.Contains("Heading6"), "Ordinary Word export lost literal Markdown text or Heading 6."); }
            markdownItem.PerformClick(); RequireWritingMode(true, "Markdown selection failed.");
            // Switching to Markdown must turn the stored level-6 heading into a "###### " prefix,
            // convert the direct bold into markers and set modified.
            WritingTests.Require(modified && editor.Text.StartsWith("###### ", StringComparison.Ordinal) && editor.Text != literal, "Mode change did not convert the stored heading and direct formatting to Markdown markers.");
            WritingTests.Require(pandocOnlyMenuItems.All(x => x.Enabled), "Markdown commands were not enabled.");
            var markdownPath = Path.Combine(directory, "markdown-mode-" + language + ".writer"); currentPath = markdownPath;
            WritingTests.Require(SaveDocument(false), "Markdown notebook save failed.");
            markdownItem.PerformClick(); RequireWritingMode(true, "Clicking active Markdown mode deselected it.");
            WritingTests.Require(!modified, "Selecting saved Markdown mode marked it modified.");
            using (var recovery = new RecoverySession(Path.Combine(directory, "mode-recovery-" + language)))
            {
                // The recovery snapshot is reopened into a separate WordTextBox, and its Meta must
                // still report Markdown mode.
                recovery.Save(editor, meta, markdownPath, null, null);
                using (var loaded = new WordTextBox()) WritingTests.Require(WriterProjectFormats.Open(loaded, recovery.PathName).Meta.markdown, "Recovery lost the notebook mode.");
                recovery.Delete();
            }
            // A new notebook must start in plain mode even right after Markdown was in use.
            NewDocument(false); RequireWritingMode(false, "New notebook inherited the previous Markdown preference.");
            WritingTests.Require(OpenDocument(markdownPath), "Saved Markdown notebook did not open."); RequireWritingMode(true, "Reopened Markdown mode was lost.");
            WritingTests.Require(OpenDocument(plainPath), "Saved ordinary notebook did not open."); RequireWritingMode(false, "Reopened ordinary mode was lost.");
            // After reopening, "tekst" must still carry the bold applied earlier in plain mode.
            editor.Select(editor.Text.IndexOf("tekst"), 5); WritingTests.Require(editor.SelectionFont.Bold, "Reopening ordinary notebook lost direct formatting.");
            var legacy = Path.Combine(directory, "legacy-mode-" + language + ".writer"); File.Copy(plainPath, legacy, true);
            using (var archive = ZipFile.Open(legacy, ZipArchiveMode.Update))
            {
                var entry = archive.GetEntry("project.json"); string project; using (var reader = new StreamReader(entry.Open())) project = reader.ReadToEnd();
                // The removal matches only the exact serialized text "markdown":false followed by
                // a comma. The check that follows confirms the field is actually gone.
                project = project.Replace("\"markdown\":false,", ""); WritingTests.Require(!project.Contains("\"markdown\""), "Legacy fixture still contains a mode field.");
                // The old entry is deleted and a new one with the same name is created to hold the
                // edited JSON.
                entry.Delete(); using (var writer = new StreamWriter(archive.CreateEntry("project.json").Open())) writer.Write(project);
            }
            WritingTests.Require(OpenDocument(legacy), "Legacy notebook did not open."); RequireWritingMode(false, "Legacy notebook was not opened in ordinary mode.");
            // Runs only for hr. Switching to English must not change the mode or the RTF, and hr
            // is restored afterwards.
            if (language == "hr") { var beforeLanguage = editor.Rtf; ApplyLanguage("en"); RequireWritingMode(false, "Language switch changed ordinary writing."); WritingTests.Require(editor.Rtf == beforeLanguage, "Language switch changed document formatting."); ApplyLanguage("hr"); }
            // Leaves a fresh plain notebook, removes recovery data and clears modified, so the
            // test leaves nothing for the next run.
            NewDocument(false); RequireWritingMode(false, "Ordinary startup default was not restored."); ClearRecovery(); modified = false;
            return "PASS: " + language + " — ordinary startup, exclusive accessible mode checkmarks, direct formatting conversion, per-notebook persistence, recovery and legacy compatibility.\n";
        }

        private void ResetInlineTest(string source, bool markdown)
        {
            // loading stays true while the text and meta are replaced and the font is set.
            // previousText and previousLength are then taken from the new text.
            loading = true; editor.Text = source; meta = new DocumentMeta { markdown = markdown };
            editor.SelectAll(); editor.SelectionFont = SafeFont("Arial", MinimumDisplayFontSize, FontStyle.Regular);
            // The caret goes to the end and the undo history is cleared, so each case starts from
            // the given source only.
            previousText = editor.Text; previousLength = editor.TextLength; loading = false; RefreshWritingArea(); editor.Select(editor.TextLength, 0); editor.ClearUndo();
        }

        // Tests invoke the same command processor as the keyboard.
        private void InlineTestKey(FontStyle style)
        {
            var message = new Message();
            // Bold maps to Ctrl+B and Italic to Ctrl+I. Any other style, Underline included, maps
            // to Ctrl+U.
            ProcessCmdKey(ref message, Keys.Control | (style == FontStyle.Bold ? Keys.B : style == FontStyle.Italic ? Keys.I : Keys.U));
        }

        private void RequireInlineSpeech(FontStyle style, bool enabled)
        {
            // The state message must appear inside the editor's AccessibleName and must be the
            // status control's whole AccessibleName.
            var announced = InlineStateMessage(style, enabled);
            WritingTests.Require(
                editor.AccessibleName.Contains(announced) && status.AccessibleName == announced,
                "Focused format announcement missing: " + announced);
            var id = style == FontStyle.Bold ? "bold" : style == FontStyle.Italic ? "italic" : "underline";
            // The menu item is found by its Tag id anywhere in the menu tree, and there must be
            // exactly one match.
            var item = PandocTests.MenuItems(menu.Items).OfType<ToolStripMenuItem>().Single(x => x.Tag as string == id);
            WritingTests.Require(item.Checked == enabled, "Wrong checked state for " + id);
        }
        internal string TestInlineFormatting(string directory, string language)
        {
            // Covers every style in both modes: an empty toggle on and off, toggling a selected
            // word, and typing continuation.
            foreach (var markdown in new[] { true, false })
            foreach (var style in new[] { FontStyle.Bold, FontStyle.Italic, FontStyle.Underline })
            {
                ResetInlineTest("", markdown);
                InlineTestKey(style); RequireInlineSpeech(style, true); InlineTestKey(style); RequireInlineSpeech(style, false);
                WritingTests.Require(editor.Text == "", "Empty format toggle left markers behind.");
                ResetInlineTest("Tekst", markdown);
                editor.SelectAll(); InlineTestKey(style); RequireInlineSpeech(style, true); InlineTestKey(style); RequireInlineSpeech(style, false); WritingTests.Require(editor.Text == "Tekst" && editor.SelectedText == "Tekst", "Selected format did not toggle off.");
                ResetInlineTest("", markdown);
                // Toggles on, types "Rijec", toggles off, then types " obicno". The first word
                // must keep the style and the second must not.
                InlineTestKey(style); editor.SelectedText = "Rijec"; InlineTestKey(style); RequireInlineSpeech(style, false); editor.SelectedText = " obicno";
                using (var rendered = new WordTextBox())
                {
                    // Markdown text is rendered to RTF through Pandoc so that both modes can be
                    // checked by real font style. Plain mode already has RTF in the editor.
                    if (markdown) rendered.Rtf = PandocEngine.Convert(editor.Text, "rtf", meta, directory, null).Text; else rendered.Rtf = editor.Rtf;
                    var wordIndex = rendered.Text.IndexOf("Rijec"); var plainIndex = rendered.Text.IndexOf("obicno");
                    WritingTests.Require(wordIndex >= 0 && plainIndex >= 0, "Typing toggle lost text.");
                    rendered.Select(wordIndex, 5); WritingTests.Require((rendered.SelectionFont.Style & style) != 0, "Existing text lost formatting on toggle off.");
                    rendered.Select(plainIndex, 6); WritingTests.Require((rendered.SelectionFont.Style & style) == 0, "Text typed after toggle off is still formatted.");
                }
            }
            // Bold on, italic on, bold off, italic off with nothing typed must leave the text
            // empty.
            ResetInlineTest("", true); InlineTestKey(FontStyle.Bold); InlineTestKey(FontStyle.Italic); InlineTestKey(FontStyle.Bold); RequireInlineSpeech(FontStyle.Bold, false); InlineTestKey(FontStyle.Italic);
            WritingTests.Require(editor.Text == "", "Nested empty toggles left markers: " + editor.Text);
            // Each case turns all three styles on and types "prvi", then turns the styles off one
            // at a time in the given order.
            foreach (var order in new[] { new[] { FontStyle.Bold, FontStyle.Italic, FontStyle.Underline }, new[] { FontStyle.Underline, FontStyle.Bold, FontStyle.Italic }, new[] { FontStyle.Italic, FontStyle.Underline, FontStyle.Bold } })
            {
                ResetInlineTest("", true); InlineTestKey(FontStyle.Bold); InlineTestKey(FontStyle.Italic); InlineTestKey(FontStyle.Underline); editor.SelectedText = "prvi";
                // expected[i] is the style that words[i] should have. For the order Underline,
                // Bold, Italic it is Bold|Italic|Underline, then Bold|Italic, then Italic, then
                // Regular.
                var active = FontStyle.Bold | FontStyle.Italic | FontStyle.Underline; var expected = new List<FontStyle> { active };
                var words = new[] { "prvi", "drugi", "treci", "cetvrti" };
                for (var step = 0; step < order.Length; step++)
                {
                    // The next word is typed after each toggle-off, so word step+1 must lack the
                    // style just removed.
                    InlineTestKey(order[step]); RequireInlineSpeech(order[step], false); active &= ~order[step]; expected.Add(active); editor.SelectedText = words[step + 1];
                }
                using (var rendered = new WordTextBox())
                {
                    rendered.Rtf = PandocEngine.Convert(editor.Text, "rtf", meta, directory, null).Text;
                    for (var index = 0; index < words.Length; index++)
                    {
                        var at = rendered.Text.IndexOf(words[index]); WritingTests.Require(at >= 0, "Nested styles lost " + words[index]);
                        // The rendered style must equal the expected set exactly, so an extra
                        // style left on fails too.
                        rendered.Select(at, words[index].Length); WritingTests.Require(rendered.SelectionFont != null && rendered.SelectionFont.Style == expected[index], "Nested format state mismatch for " + words[index] + " in " + editor.Text);
                    }
                }
            }
            // Typed text " rijec " must come out as " **rijec** ", with the spaces outside the
            // markers.
            ResetInlineTest("", true); InlineTestKey(FontStyle.Bold); editor.SelectedText = " rijec "; InlineTestKey(FontStyle.Bold); WritingTests.Require(editor.Text == " **rijec** ", "Spaces were left inside emphasis.");
            // Offset 1 and length 5 select the word inside the bracketed span. Ctrl+U must remove
            // the whole underline span syntax.
            ResetInlineTest("[Tekst]{.underline}", true); editor.Select(1, 5); InlineTestKey(FontStyle.Underline); WritingTests.Require(editor.Text == "Tekst", "Existing underline did not toggle off.");
            // With the editor read-only, Ctrl+B must leave the text unchanged.
            ResetInlineTest("Tekst", true); editor.ReadOnly = true; InlineTestKey(FontStyle.Bold); editor.ReadOnly = false; WritingTests.Require(editor.Text == "Tekst", "Read-only formatting changed the document.");
            ClearRecovery(); modified = false;
            return "PASS: " + language + " — Ctrl+B/I/U on/off, focused announcements, menu states, selected text, typing continuation, nested styles, whitespace and existing underline.\n";
        }
    }
}
