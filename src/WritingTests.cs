/*
 * Runs the writing application's self-checks in one pass and stops at the first failure, because
 * Require throws InvalidDataException with its message. Run first sets up a Windows Forms
 * synchronization context, a settings folder inside the target folder and a Croatian UI. It then
 * checks document history, Markdown parsing and Word export, spelling and typography, atomic
 * saving and recovery, HTML preview, the journal and several dialogs. Each group appends a PASS
 * line to one shared StringBuilder, which is written to writing-tests.txt only at the very end.
 * Some groups also write their own result files along the way. Later steps reuse state from
 * earlier ones, such as the markdown sample, the settings folder and the Croatian spelling
 * checker.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace WriterApp {
 static class WritingTests {
  /// <summary>
  /// This is the only assertion helper; a throw here ends Run, so no later group runs and the main
  /// report is never written.
  /// </summary>
  internal static void Require(bool value, string message) { if (!value) throw new InvalidDataException(message); }
  public static void Run(string folder) {
   // With AutoInstall off, creating controls does not replace the current context, so the context
   // installed on the next line stays in effect for every form below.
   WindowsFormsSynchronizationContext.AutoInstall = false;
   SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
   // Later checks compare localized strings, such as "blokirane" in the goal alert, so the UI
   // language must be Croatian before any form is created.
   folder = Path.GetFullPath(folder); Directory.CreateDirectory(folder); AppSettings.TestFolder = Path.Combine(folder, "settings"); L.Set(UiLanguage.Croatian);
   StringBuilder report = new StringBuilder();
   string history = Path.Combine(folder, "history.txt");
   // Both the history store and the test document are removed first, so the version counts below
   // start from zero on every run.
   if (Directory.Exists(DocumentHistory.Root)) Directory.Delete(DocumentHistory.Root, true);
   if (File.Exists(history)) File.Delete(history);
   // The first save of a new file has nothing to keep. The second save keeps "first". An identical
   // save adds no version, and a writer that throws must leave both the document and its history
   // as they were.
   DocumentHistory.Write(history, p => File.WriteAllText(p, "first"), false);
   Require(DocumentHistory.Available(history).Length == 0, "First save must not create a previous version.");
   DocumentHistory.Write(history, p => File.WriteAllText(p, "second"), false);
   Require(File.ReadAllText(DocumentHistory.Available(history)[0]) == "first", "Previous saved text was not retained.");
   DocumentHistory.Write(history, p => File.WriteAllText(p, "second"), false);
   Require(DocumentHistory.Available(history).Length == 1, "Unchanged save created a duplicate version.");
   try { DocumentHistory.Write(history, p => { throw new IOException("simulated"); }, false); } catch (IOException) { }
   Require(File.ReadAllText(history) == "second" && DocumentHistory.Available(history).Length == 1, "Failed save changed document or history.");
   // Twelve distinct saves on top of the one existing version must be capped at ten, and the file
   // ends up holding "version 11".
   for (int i = 0; i < 12; i++) { string value = "version " + i; DocumentHistory.Write(history, p => File.WriteAllText(p, value), false); }
   Require(DocumentHistory.Available(history).Length == 10, "History must retain at most ten previous versions.");
   // History is found by file name alone, without regard to case: another folder with
   // "HISTORY.TXT" sees the same ten versions, while "different.txt" sees none.
   Require(DocumentHistory.Available(Path.Combine(folder, "other", "HISTORY.TXT")).Length == 10, "History is not linked to the filename.");
   Require(DocumentHistory.Available(Path.Combine(folder, "different.txt")).Length == 0, "History leaked across document names.");
   // Every version is backdated by 31 days, so the thirty-day cleanup must remove all of them
   // while leaving the document itself untouched.
   foreach (string old in DocumentHistory.Available(history)) File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-31.0));
   DocumentHistory.TryCleanup();
   Require(DocumentHistory.Available(history).Length == 0 && File.ReadAllText(history) == "version 11", "Retention cleanup failed or changed the document.");
   // Each save format must round-trip its previous version. Markdown is written as plain text,
   // while .docx and .rtf go through DocumentFormats, and the Croatian diacritics must survive.
   using (var historyEditor = new WordTextBox())
   using (var historyRecovered = new WordTextBox()) foreach (string format in new[] { ".docx", ".rtf", ".md" }) {
    string source = Path.Combine(folder, "history-format" + format); if (File.Exists(source)) File.Delete(source);
    historyEditor.Text = "Prethodni tekst čćžšđ";
    DocumentHistory.Write(source, p => { if (format == ".md") File.WriteAllText(p, historyEditor.Text); else DocumentFormats.Save(historyEditor, p, new DocumentMeta()); }, false);
    historyEditor.Text = "Novi tekst";
    DocumentHistory.Write(source, p => { if (format == ".md") File.WriteAllText(p, historyEditor.Text); else DocumentFormats.Save(historyEditor, p, new DocumentMeta()); }, false);
    // After two saves of a fresh file exactly one previous version exists, and it holds the first
    // text.
    string previous = DocumentHistory.Available(source)[0];
    if (format == ".md") { historyRecovered.Text = File.ReadAllText(previous); }
    else DocumentFormats.Open(historyRecovered, previous);
    Require(historyRecovered.Text.Contains("Prethodni tekst čćžšđ"), "History preview lost text in " + format);
   }
   report.AppendLine("PASS: Document history first save, previous contents, unchanged save, failed save, ten-version limit, filename identity and 30-day cleanup.");

   // The sample has three real headings and three lookalikes: an escaped hash, inline code and a
   // fenced block. None of the lookalikes may count as a heading, but their text must still appear
   // literally.
   string markdown = "# Prvi naslov\nTekst **podebljano** i *kurziv*.\n\n## Drugi naslov\n### Treći naslov\n\\# Doslovno\n`# kod`\n```\n# Nije naslov\n```\n";
   MarkdownDocument doc = MarkdownDocument.Parse(markdown);
   Require(doc.Headings.Count == 3 && doc.Headings[2].Level == 3, "Markdown headings or code exclusions failed.");
   Require(doc.Text.Contains("Tekst podebljano i kurziv.") && doc.Text.Contains("# Doslovno") && doc.Text.Contains("# Nije naslov"), "Markdown rendering lost literal text.");
   // "#test" has no space after the hash and is not a heading, while "#### four" is one, so the
   // count is 1. The unmatched "*" must not disturb parsing.
   Require(MarkdownDocument.Parse("#test\n\n#### four\n* unmatched").Headings.Count == 1, "Pandoc headings must include levels 4–6.");
   // By default a heading needs a blank line before it; passing false relaxes this, so "# Naslov"
   // directly after a paragraph counts.
   Require(MarkdownDocument.Parse("Odlomak\n# Nije naslov").Headings.Count == 0 && MarkdownDocument.Parse("Odlomak\n# Naslov", false).Headings.Count == 1, "blank_before_header handling failed.");
   // Each construct maps to its visible text in the order listed on the next line. For example,
   // "H~2~O" becomes "H2O", "$x*y*z$" keeps its asterisks as math, and the heading inside the
   // blockquote still counts.
   MarkdownDocument inline = MarkdownDocument.Parse("**a *b***, __c__, snake_case_word, [pod]{.underline}, [veza](https://example.com), ![slika](a.png), ~~staro~~, H~2~O, x^2^, ``kod ` s``, $x*y*z$, <!-- -->kraj, <https://writer.example>, \\*doslovno\\*\n\n---\n\n> # Citat");
   Require(inline.Text.StartsWith("a b, c, snake_case_word, pod, veza, slika, staro, H2O, x2, kod ` s, x*y*z, kraj, https://writer.example, *doslovno*") && inline.Headings.Count == 1 && inline.Headings[0].Title == "Citat", "Pandoc inline syntax mapping failed: " + inline.Text);
   // Style is looked up at the first source occurrence of each probe, so the probes are chosen to
   // be unique. "a " lands inside "**a *b***" and is bold only, while the underscores in
   // snake_case_word must not become emphasis.
   Func<string, FontStyle> styleFor = word => inline.StyleAt(inline.Source.IndexOf(word));
   Require(styleFor("a ") == FontStyle.Bold && styleFor("b*") == (FontStyle.Bold | FontStyle.Italic) && styleFor("c__") == FontStyle.Bold && styleFor("pod]") == FontStyle.Underline && styleFor("staro") == FontStyle.Strikeout && styleFor("snake") == FontStyle.Regular && styleFor("x*y") == FontStyle.Regular, "Markdown emphasis styles failed.");
   // At least the inline code span and the math span must be recorded, so spelling skips them.
   Require(inline.CodeRanges.Count >= 2, "Inline code and math must be excluded from spelling.");
   System.Diagnostics.Stopwatch parseTime = System.Diagnostics.Stopwatch.StartNew();
   // There are 4000 copies of a heading plus a paragraph, so exactly 4000 headings are expected in
   // under 3000 ms. The timing is reported even when the check passes.
   string largeMarkdown = string.Concat(Enumerable.Repeat("## Naslov\n\nOdlomak s **podebljanim** i *kurzivom* te `kodom`, [vezom](https://writer.example) i ~~precrtanim~~ tekstom.\n\n", 4000));
   MarkdownDocument largeDoc = MarkdownDocument.Parse(largeMarkdown); parseTime.Stop();
   Require(largeDoc.Headings.Count == 4000 && parseTime.ElapsedMilliseconds < 3000, "Large Markdown documents parse too slowly: " + parseTime.ElapsedMilliseconds + " ms.");
   report.AppendLine("Markdown parse of " + largeMarkdown.Length + " characters: " + parseTime.ElapsedMilliseconds + " ms.");
   // CRLF is normalized: "# Jedan\r\n## Dva" renders as "Jedan\nDva", with the \r dropped.
   Require(MarkdownDocument.Parse("# Jedan\r\n## Dva").Text == "Jedan\nDva", "CRLF mapping failed.");
   // SourceToText gives a rendered offset for each source offset. Because it never decreases,
   // source positions such as bookmarks translate in order.
   for (int i = 1; i < doc.SourceToText.Length; i++) Require(doc.SourceToText[i] >= doc.SourceToText[i - 1], "Source mapping must be monotonic.");
   using (RichTextBox rendered = new WordTextBox()) {
    // The bookmark is given as a source offset into the sample. After Render it must point at the
    // same word in the rendered text.
    DocumentMeta input = new DocumentMeta { markdown = true }; input.bookmarks.Add(new BookmarkInfo { position = markdown.IndexOf("Drugi") });
    DocumentMeta meta = doc.Render(rendered, input);
    Require(meta.headings.Count == 3 && rendered.Text == doc.Text, "Rendered heading metadata mismatch.");
    Require(meta.bookmarks[0].position == rendered.Text.IndexOf("Drugi"), "Bookmark source mapping failed.");
    // Four characters inside the word are selected, so SelectionFont reflects only that word's
    // formatting.
    rendered.Select(rendered.Text.IndexOf("podebljano"), 4); Require(rendered.SelectionFont.Bold, "Bold formatting missing.");
    rendered.Select(rendered.Text.IndexOf("kurziv"), 4); Require(rendered.SelectionFont.Italic, "Italic formatting missing.");
    string output = Path.Combine(folder, "markdown.docx"); DocumentFormats.Save(rendered, output, meta);
    // A .docx file is a zip archive. Its word/document.xml must name the Heading1 to Heading3
    // styles and must not contain raw Markdown asterisks.
    using (var archive = System.IO.Compression.ZipFile.OpenRead(output))
    using (var reader = new StreamReader(archive.GetEntry("word/document.xml").Open())) {
     string xml = reader.ReadToEnd(); Require(xml.Contains("Heading1") && xml.Contains("Heading2") && xml.Contains("Heading3") && !xml.Contains("**podebljano**"), "Word export does not contain semantic Markdown headings.");
    }
   }
   report.AppendLine("PASS: Markdown headings, inline styles, escaping, code blocks, CRLF, source offsets, Word export.");

   // "knjigama" is an inflected form, so it passes only if affix rules are applied and not just
   // the plain word list.
   LocalSpelling croatian = new LocalSpelling("hr"); Require(croatian.Check("knjiga") && croatian.Check("knjigama") && croatian.Check("pisanje") && !croatian.Check("knjiggaa"), "Croatian dictionary or affix support failed.");
   Require(croatian.Suggest("knjiggaa").Count > 0, "Croatian suggestions missing.");
   // Serbian is checked in both Latin ("sr-Latn") and Cyrillic ("sr") scripts, and a nonsense word
   // must be rejected in every language.
   foreach (string language in new[] { "sr-Latn", "sr", "en" }) { LocalSpelling checker = new LocalSpelling(language); string good = language == "en" ? "writing" : language == "sr" ? "књига" : "knjiga"; Require(checker.Check(good) && !checker.Check("qqqzzzxxyyy"), "Dictionary failed: " + language); }
   // A freshly constructed checker must accept the added word, so the addition has to be stored
   // outside the instance that added it.
   croatian.Add("Zmajobrundek"); Require(new LocalSpelling("hr").Check("Zmajobrundek"), "Personal dictionary was not persisted.");
   // The text mixes typography problems, such as the double space, the repeated word and the space
   // before the comma, with a misspelling and an unknown word hidden in inline code and a URL.
   string proof = "Knjiga  je je dobra , ali knjiggaa. `xyzqzz` https://example.invalid/xyzqzz";
   List<ProofIssue> issues = Proofreading.Scan(proof, 0, proof.Length, true, null, CancellationToken.None);
   // With no checker passed, exactly three issues are expected. Each issue's Word must equal the
   // substring at its Start and Length, which proves the offsets index the full text.
   Require(issues.Count == 3 && issues.All(x => proof.Substring(x.Start, x.Length) == x.Word), "Typography detection or offsets failed.");
   List<ProofIssue> spelling = Proofreading.Scan(proof, 0, proof.Length, true, croatian, CancellationToken.None);
   Require(spelling.Any(x => x.Word == "knjiggaa") && spelling.All(x => x.Word != "xyzqzz"), "Spelling scan or Markdown/URL exclusions failed.");
   // The range 0 to 6 covers only "Knjiga", before the double space, so no issue may be reported
   // from outside it.
   Require(Proofreading.Scan(proof, 0, 6, false, null, CancellationToken.None).Count == 0, "Selection boundary was ignored.");
   report.AppendLine("PASS: Croatian inflections and suggestions, Serbian Latin/Cyrillic, English, personal dictionary, typography and selection checks.");
   // Both modes are exercised. On failure, the full exception is written to dialog-error.txt
   // before being rethrown, so its details survive the abort.
   foreach (bool spellingMode in new[] { false, true }) {
    using (ProofreadingForm form = new ProofreadingForm(proof, 0, proof.Length, true, spellingMode, "hr", (at, count, value) => { }, value => { })) {
     try { form.TestDialog(folder, spellingMode ? "spelling" : "typography"); } catch (Exception ex) { File.WriteAllText(Path.Combine(folder, "dialog-error.txt"), ex.ToString()); throw; }
    }
   }
   using (RichTextBox editor = new WordTextBox()) {
    editor.Text = markdown;
    // The cardCharacters value of 1500 is the same unit the writing-goal check expects further
    // down.
    DocumentMeta meta = new DocumentMeta { markdown = true, proofLanguage = "hr", cardCharacters = 1500 };
    // A fixed timestamp string lets the journal entry be compared exactly after the round trip.
    meta.journalEntries.Add(new JournalEntry { createdAt = "2026-09-03T12:34:56.0000000+02:00", text = "Bilješka u projektu." });
    string notebook = Path.Combine(folder, "safe.writer"); WriterProjectFormats.Save(editor, notebook, meta, null, null, "");
    byte[] original = File.ReadAllBytes(notebook);
    // The writer leaves partial data in the temporary path and then throws. The next check
    // requires the notebook bytes to be unchanged.
    try { AtomicFile.Write(notebook, temporary => { File.WriteAllText(temporary, "partial"); throw new IOException("simulated write failure"); }, true); } catch (IOException) { }
    Require(File.ReadAllBytes(notebook).SequenceEqual(original), "Failed save damaged the original notebook.");
    // A second successful save must leave the previous bytes in notebook + ".bak".
    editor.AppendText("Kraj."); WriterProjectFormats.Save(editor, notebook, meta, null, null, "");
    Require(File.ReadAllBytes(notebook + ".bak").SequenceEqual(original), "Previous notebook backup missing.");
    using (RichTextBox opened = new WordTextBox()) {
     WriterProjectOpenResult result = WriterProjectFormats.Open(opened, notebook);
     Require(result.Meta.markdown && result.Meta.proofLanguage == "hr" && result.Meta.cardCharacters == 1500 && result.Meta.journalEntries.Count == 1 && result.Meta.journalEntries[0].text == "Bilješka u projektu." && opened.Text == editor.Text, "Notebook, text-page-unit setting, and journal roundtrip failed.");
    }
    string recoveryFolder = Path.Combine(folder, "recovery-tests");
    if (Directory.Exists(recoveryFolder)) Directory.Delete(recoveryFolder, true);
    string path;
    // While the session is open, Available must not list its file, because that window is still
    // active. After disposal the file is offered with caret 5 and no original path.
    using (RecoverySession session = new RecoverySession(recoveryFolder)) {
     path = session.PathName; editor.Select(5, 0); session.Save(editor, meta, null, null, null);
     Require(RecoverySession.Available(recoveryFolder).Count == 0, "An active window's recovery was offered to another window.");
    }
    List<RecoveryInfo> recovered = RecoverySession.Available(recoveryFolder); Require(recovered.Count == 1 && recovered[0].Caret == 5 && recovered[0].OriginalPath == null, "Unsaved notebook recovery failed.");
    using (RichTextBox content = new WordTextBox()) { WriterProjectFormats.Open(content, path); Require(content.Text == editor.Text, "Recovery contents mismatch."); }
    // Claim takes over the leftover recovery file, and Delete removes it before the tests move on.
    using (RecoverySession adopted = RecoverySession.Claim(path)) adopted.Delete();
   }
   report.AppendLine("PASS: Atomic-save failure, previous version backup, notebook roundtrip, unsaved-document recovery and multiple-window isolation.");
   // The same HTML is prepared with the last argument true and then false. True must add
   // anywhere-wrapping CSS, while false must keep nowrap and pre styling.
   string preview = HtmlPreviewDocument.Prepare("<!doctype html><html><head></head><body><p>Dugi redak</p></body></html>", folder, "hr", true);
   string preserved = HtmlPreviewDocument.Prepare("<!doctype html><html><head></head><body><p>Dugi redak</p></body></html>", folder, "hr", false);
   Require(preview.Contains("overflow-wrap:anywhere") && preserved.Contains("white-space:nowrap") && preserved.Contains("white-space:pre!important"), "HTML preview preparation modes failed.");
   report.AppendLine("PASS: HTML preview preparation keeps wrapping independent from the writing-area preference.");
   List<JournalEntry> journal = new List<JournalEntry>();
   // The form edits the passed list directly, so after disposal the list must hold the entry with
   // a timestamp that parses in round-trip form.
   using (WritingJournalForm form = new WritingJournalForm(journal)) {
    Require(form.TestAccessibility(), "Writing journal controls are not accessible or localized.");
    form.TestAddEntry("Nova bilješka.");
   }
   Require(journal.Count == 1 && journal[0].text == "Nova bilješka." && DateTime.TryParse(journal[0].createdAt, null, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime ignoredTimestamp), "Writing journal entry or timestamp failed.");
   report.AppendLine("PASS: Accessible writing-journal controls, Ctrl+F4 close, automatic timestamp and project persistence.");
   string infoTitle = "Broj riječi i znakova";
   // The dialog must hold exactly one ListBox with three items, a Cancel button for Escape, and an
   // accessible description.
   using (Form info = InfoListDialog.Create(infoTitle, new[] { "Riječi: 2", "Znakovi bez praznina: 10", "Znakovi s prazninama: 12" })) {
    ListBox list = info.Controls.OfType<ListBox>().Single();
    Require(list.Items.Count == 3 && info.CancelButton != null && !string.IsNullOrEmpty(list.AccessibleDescription), "F2 word-and-character dialog is not accessible by arrows and Escape.");
   }
   // The out parameters hand back the inner controls so their accessible names and descriptions
   // can be checked.
   using (Form settings = ApplicationSettingsDialog.Create(false, false, out CheckBox useText, out CheckBox useDocx, out Button setTextDefault, out Button setDocxDefault))
    Require(settings.CancelButton != null && !string.IsNullOrEmpty(useText.AccessibleName) && !string.IsNullOrEmpty(useDocx.AccessibleName) && !string.IsNullOrEmpty(setTextDefault.AccessibleDescription) && !string.IsNullOrEmpty(setDocxDefault.AccessibleDescription), "Application settings dialog or DOCX default-editor controls are not accessible.");
   // PlayBlockedKeySignal is called once before showing, so KeySignalSequence must equal 1.
   // BeginInvoke inside Shown queues the probe until the modal loop runs. The default action must
   // close the dialog, which ends ShowDialog.
   using (GoalAlertForm initialFocusAlert = new GoalAlertForm("Cilj pisanja je dosegnut", "Dosegli ste cilj. Za nastavak pisanja pritisnite U redu.")) {
    bool initiallyFocused = false; bool enterClosed = false; initialFocusAlert.PlayBlockedKeySignal();
    initialFocusAlert.Shown += (sender, e) => initialFocusAlert.BeginInvoke(new MethodInvoker(() => { initiallyFocused = initialFocusAlert.OkHasInitialFocusForTest; enterClosed = initialFocusAlert.ActivateDefaultActionForTest(); }));
    DialogResult result = initialFocusAlert.ShowDialog();
    bool messageAccessible = initialFocusAlert.Controls.OfType<TextBox>().Any(x => x.ReadOnly && x.Text == "Dosegli ste cilj. Za nastavak pisanja pritisnite U redu." && !string.IsNullOrEmpty(x.AccessibleName));
    // The accept button's name must contain the Croatian word from the UI language set at the
    // start, along with a single blocking announcement.
    bool blockingAnnounced = initialFocusAlert.BlockingAnnouncementSequence == 1 && ((Button)initialFocusAlert.AcceptButton).AccessibleName.Contains("blokirane");
    Require(result == DialogResult.OK && enterClosed && !initialFocusAlert.Visible && initiallyFocused && initialFocusAlert.CancelButton != null && initialFocusAlert.ShowInTaskbar && initialFocusAlert.TopMost && initialFocusAlert.AccessibleRole == AccessibleRole.Dialog && initialFocusAlert.KeySignalSequence == 1 && blockingAnnounced && messageAccessible, "Modal goal alert diagnostics: result=" + result + ", enterClosed=" + enterClosed + ", visibleAfterDialog=" + initialFocusAlert.Visible + ", initiallyFocused=" + initiallyFocused + ", cancelButton=" + (initialFocusAlert.CancelButton != null) + ", showInTaskbar=" + initialFocusAlert.ShowInTaskbar + ", topMost=" + initialFocusAlert.TopMost + ", role=" + initialFocusAlert.AccessibleRole + ", signal=" + initialFocusAlert.KeySignalSequence + ", blockingAnnounced=" + blockingAnnounced + ", messageAccessible=" + messageAccessible + ".");
   }
   // This alert is closed through a click on the visible OK button instead of the default-action
   // hook.
   using (GoalAlertForm foregroundAlert = new GoalAlertForm("Cilj pisanja je dosegnut", "Dosegli ste cilj.")) {
    bool initiallyFocused = false;
    foregroundAlert.Shown += (sender, e) => foregroundAlert.BeginInvoke(new MethodInvoker(() => { initiallyFocused = foregroundAlert.OkHasInitialFocusForTest; ((Button)foregroundAlert.AcceptButton).PerformClick(); }));
    DialogResult result = foregroundAlert.ShowDialog();
    Require(result == DialogResult.OK && initiallyFocused && !foregroundAlert.Visible, "The visible OK button did not close the real modal writing-goal alert.");
   }
   // The fourth goal kind must mention the 1500-character unit passed in.
   object[] goalKinds = WritingGoalDialog.KindItems(1500);
   Require(goalKinds.Length == 4 && goalKinds[3].ToString().Contains("1500"), "Writing-goal dialog does not offer text page units using the selected calculation.");
   report.AppendLine("PASS: F2 three-item arrow-list, Escape return path, settings controls and foreground writing-goal alert are accessible.");
   // The empty-document result is also written to its own file as soon as that check passes.
   using (WriterForm empty = new WriterForm(null, "hr")) { empty.TestEmptyDocumentSavePrompt(); report.AppendLine("PASS: empty document save prompts and protection of existing content, comments and audio."); File.WriteAllText(Path.Combine(folder, "empty-document-tests.txt"), "PASS: empty document save prompts and protection of existing content, comments and audio."); }
   using (WriterForm writing = new WriterForm(null, "hr")) report.Append(writing.TestWritingIntegration(folder));
   using (WriterForm tracking = new WriterForm(null, "hr")) report.Append(tracking.TestTracking());
   // The page-tools result is saved separately as UTF-8 as well as added to the report.
   using (WriterForm pageTools = new WriterForm(null, "hr")) { string tested = pageTools.TestPageTools(); report.Append(tested); File.WriteAllText(Path.Combine(folder, "page-tools-tests.txt"), tested, Encoding.UTF8); }
   // The menu is built and checked once per UI language, each time in a new form.
   foreach (string language in new[] { "hr", "sr", "en" }) using (WriterForm menu = new WriterForm(null, language)) report.Append(menu.TestWritingMenu(language));
   // This point is reached only if every Require passed, so the file exists only after a fully
   // passing run.
   File.WriteAllText(Path.Combine(folder, "writing-tests.txt"), report.ToString(), Encoding.UTF8);
  }
 }
}
