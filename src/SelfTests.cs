/*
 * Runs an end-to-end check of the application in a scratch folder, throwing InvalidDataException
 * at the first failed expectation. It builds one sample document in a WordTextBox with matching
 * DocumentMeta and exports it to RTF, text, HTML, DOCX and PDF. It then reopens DOCX, HTML and
 * project files and checks settings, sounds, statistics, labels, update parsing, installer checks
 * and the what's-new marker. Later expectations depend on the exact sample text and offsets built
 * early on. The success marker file is written only after every check passed.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml;

namespace WriterApp
{
    internal static class SelfTests
    {
        public static void Run(string folder)
        {
            Directory.CreateDirectory(folder);
            // Croatian is selected first because the chapter labels checked later are expected in
            // Croatian.
            L.Set(UiLanguage.Croatian);
            // Settings with the useBrailleSound flag must normalize to braille on, typewriter off
            // and the flag cleared.
            AppSettings upgradedSettings = new AppSettings
            {
                typewriterSoundEnabled = false,
                useBrailleSound = true
            };
            upgradedSettings.Normalize();
            if (!upgradedSettings.brailleSoundEnabled || upgradedSettings.typewriterSoundEnabled || upgradedSettings.useBrailleSound)
                throw new InvalidDataException("Writepad 1.0.4 sound-setting migration test failed.");
            if (!new AppSettings().wordWrap)
                throw new InvalidDataException("Word wrap must be enabled by default for existing and new settings.");
            // When both sounds are on, Normalize keeps typewriter and turns braille off. The
            // setters then keep at most one sound on, and turning typewriter off leaves both off.
            AppSettings conflictingSettings = new AppSettings
            {
                typewriterSoundEnabled = true,
                brailleSoundEnabled = true
            };
            conflictingSettings.Normalize();
            if (!conflictingSettings.typewriterSoundEnabled || conflictingSettings.brailleSoundEnabled)
                throw new InvalidDataException("Typing-sound upgrade normalization test failed.");
            conflictingSettings.SetBrailleSound(true);
            if (conflictingSettings.typewriterSoundEnabled || !conflictingSettings.brailleSoundEnabled)
                throw new InvalidDataException("Braille sound did not disable the typewriter sound.");
            conflictingSettings.SetTypewriterSound(true);
            if (!conflictingSettings.typewriterSoundEnabled || conflictingSettings.brailleSoundEnabled)
                throw new InvalidDataException("Typewriter sound did not disable the braille sound.");
            conflictingSettings.SetTypewriterSound(false);
            if (conflictingSettings.typewriterSoundEnabled || conflictingSettings.brailleSoundEnabled)
                throw new InvalidDataException("Both typing sounds could not be disabled.");
            using (TypingSoundPlayer soundPlayer = new TypingSoundPlayer())
            {
                if (!soundPlayer.Ready)
                    throw new InvalidDataException("Embedded typing-sound resources test failed.");
                // Each boundary call must advance its own sequence counter exactly once.
                soundPlayer.PlayDocumentBoundary(true);
                soundPlayer.PlayDocumentBoundary(false);
                if (soundPlayer.DocumentStartSequence != 1 || soundPlayer.DocumentEndSequence != 1)
                    throw new InvalidDataException("Document-boundary sound test failed.");
            }
            RichTextBox box = new WordTextBox();
            box.Font = new Font("Arial", 12f, FontStyle.Regular);
            // Sample text: a six-character heading, a form feed page break after the first
            // sentence, and two tab-separated rows that later form a 2×2 table.
            box.Text = "Naslov\r\nPrva rečenica.\f\r\nDrugi red.\r\nTablica 1\r\nA\tB\r\nC\tD";
            box.Select(0, 6);
            box.SelectionFont = new Font("Arial", WriterFormatting.HeadingSize(1), FontStyle.Bold);
            RichTextFormatting.SetParagraph(box, 1.5f, "center");
            DocumentMeta meta = new DocumentMeta();
            // A fresh DocumentMeta must default to 2.5 cm on every side; the DOCX and HTML checks
            // below rely on these values.
            if (Math.Abs(meta.marginTop - 2.5f) > 0.001f || Math.Abs(meta.marginBottom - 2.5f) > 0.001f
                || Math.Abs(meta.marginLeft - 2.5f) > 0.001f || Math.Abs(meta.marginRight - 2.5f) > 0.001f)
                throw new InvalidDataException("A4 margin defaults test failed.");
            // This heading metadata mirrors the formatting applied to the first six characters
            // above.
            meta.headings.Add(new HeadingInfo
            {
                start = 0, length = 6, level = 1, font = "Arial",
                size = WriterFormatting.HeadingSize(1), lineSpacing = 1.5f, alignment = "center"
            });
            // Numbering starts and stops on page 2, so only that page carries a number, counted
            // from 1.
            meta.pageNumbers = new PageNumberSettings
            {
                enabled = true, startPage = 2, startNumber = 1, stopEnabled = true, stopPage = 2,
                vertical = "bottom", horizontal = "center", format = "arabic"
            };
            meta.trackingEnabled = true;
            meta.writingStarted = "test";
            meta.activities.Add(new ActivityEntry { dateTime = "test", action = "Početak pisanja" });
            meta.wordTarget = 5;
            meta.bookmarks.Add(new BookmarkInfo { position = 8, label = "Dnevna oznaka", createdAt = "test" });
            meta.journalEntries.Add(new JournalEntry { createdAt = "2026-09-03T12:34:56.0000000+02:00", text = "Bilješka za projekt." });
            // tableStart and the table length are taken before the footnote marker is appended, so
            // the table ends at "C\tD" and excludes the marker.
            int tableStart = box.Text.IndexOf("A\tB");
            meta.tables.Add(new TableInfo {
                start = tableStart, length = box.TextLength - tableStart, rows = 2, columns = 2,
                caption = "Tablica 1"
            });
            int commentStart = box.Text.IndexOf("Prva");
            meta.comments.Add(new NoteInfo { start = commentStart, length = 4, text = "Test comment", id = 1, anchor = "Prva rečenica.", replies = new System.Collections.Generic.List<string> { "Test reply" } });
            // footnoteStart is the length before appending, so the footnote's one-character range
            // covers exactly the appended "1".
            int footnoteStart = box.TextLength;
            box.AppendText("1");
            meta.footnotes.Add(new NoteInfo { start = footnoteStart, length = 1, text = "Test footnote", id = 1, anchor = "C D", replies = new System.Collections.Generic.List<string>() });
            meta.cardTarget = 2;
            string rtfPath = Path.Combine(folder, "test.rtf");
            string textPath = Path.Combine(folder, "test.txt");
            string htmlPath = Path.Combine(folder, "test.html");
            string docxPath = Path.Combine(folder, "test.docx");
            string pdfPath = Path.Combine(folder, "test.pdf");
            string projectPath = Path.Combine(folder, "test.writer");
            string audioPath = Path.Combine(folder, "interview.wav");
            // The four saves differ only in the path's extension. The PDF save waits for the
            // printer check below.
            DocumentFormats.Save(box, rtfPath, meta);
            DocumentFormats.Save(box, textPath, meta);
            DocumentFormats.Save(box, htmlPath, meta);
            DocumentFormats.Save(box, docxPath, meta);
            string htmlText = File.ReadAllText(htmlPath);
            // A DOCX under 1000 bytes counts as broken. The HTML must carry the A4 page rule and
            // the 2.5cm padding from the default margins.
            if (!File.Exists(docxPath) || new FileInfo(docxPath).Length < 1000
                || !htmlText.Contains("<h1 ")
                || !htmlText.Contains("@page{size:A4;margin:2.5cm}") || !htmlText.Contains("padding:2.5cm"))
                throw new InvalidDataException("Export test failed.");
            using (ZipArchive archive = ZipFile.OpenRead(docxPath))
            {
                if (archive.GetEntry("word/comments.xml") == null || archive.GetEntry("word/footnotes.xml") == null)
                    throw new InvalidDataException("DOCX annotation export failed.");
                if (archive.GetEntry("word/footer-default-numbered.xml") == null || archive.GetEntry("word/footer-default.xml") == null)
                    throw new InvalidDataException("DOCX page number export failed.");
                string documentXml;
                using (StreamReader reader = new StreamReader(
                    archive.GetEntry("word/document.xml").Open()))
                    documentXml = reader.ReadToEnd();
                if (!documentXml.Contains("<w:tbl>") || !documentXml.Contains("w:footerReference")
                    || !documentXml.Contains("w:val=\"nextPage\"") || !documentXml.Contains("<w:jc w:val=\"center\"")
                    || !documentXml.Contains(" w:line=\"360\" w:lineRule=\"auto\"")
                    || !documentXml.Contains("<w:pgSz w:w=\"11906\" w:h=\"16838\"")
                    || !documentXml.Contains("<w:pgMar w:top=\"1417\" w:right=\"1417\" w:bottom=\"1417\" w:left=\"1417\""))
                    throw new InvalidDataException("DOCX table, page break, A4 section, margin, or heading format export failed.");
                XmlDocument documentXmlDocument = new XmlDocument();
                // LoadXml throws on malformed XML, so this also checks that document.xml is well
                // formed.
                documentXmlDocument.LoadXml(documentXml);
                string stylesXml;
                using (StreamReader reader = new StreamReader(
                    archive.GetEntry("word/styles.xml").Open()))
                    stylesXml = reader.ReadToEnd();
                // Styles must define heading levels up to Heading6 but not Heading7. A size of 36
                // half-points is the 18 pt heading.
                if (!stylesXml.Contains("Heading6") || stylesXml.Contains("Heading7")
                    || !stylesXml.Contains("w:ascii=\"Arial\"") || !stylesXml.Contains("w:sz w:val=\"36\""))
                    throw new InvalidDataException("DOCX fixed styles test failed.");
            }
            // PDF export needs the Microsoft Print to PDF printer, so this step is skipped without
            // it. The first five bytes must be the PDF signature.
            if (PrinterSettings.InstalledPrinters.Cast<string>().Any(p => p == "Microsoft Print to PDF"))
            {
                DocumentFormats.Save(box, pdfPath, meta);
                byte[] pdfHeader = File.ReadAllBytes(pdfPath).Take(5).ToArray();
                if (Encoding.ASCII.GetString(pdfHeader) != "%PDF-")
                    throw new InvalidDataException("PDF export failed.");
            }
            RichTextBox imported = new WordTextBox();
            // Reopening the DOCX must keep the text and turn the page break back into a form feed.
            DocumentFormats.Open(imported, docxPath);
            if (!imported.Text.Contains("Prva rečenica") || !imported.Text.Contains("\f"))
                throw new InvalidDataException("DOCX import or page break test failed.");
            imported.Dispose();
            TextStats stats = TextStats.Calculate(box.Text, box, meta);
            // One letter must count as one word and one character, with or without spaces. The
            // sample has spaces, so its with-spaces count must be larger.
            TextStats one = TextStats.Calculate("E", null, meta);
            // Cards are expected as length over cardCharacters: 1800/1800 = 1.0, 1500/1500 = 1.0
            // and 1800/1500 = 1.2.
            string eighteenHundred = new string('A', 1800);
            DocumentMeta cardMeta = new DocumentMeta();
            cardMeta.cardCharacters = 1800;
            var card = TextStats.Calculate(eighteenHundred, null, cardMeta);
            string fifteenHundred = new string('A', 1500);
            DocumentMeta fifteenMeta = new DocumentMeta();
            fifteenMeta.cardCharacters = 1500;
            var fifteen = TextStats.Calculate(fifteenHundred, null, fifteenMeta);
            string eighteenHundredByFifteen = new string('A', 1800);
            DocumentMeta eighteenMeta = new DocumentMeta();
            eighteenMeta.cardCharacters = 1500;
            var eighteen = TextStats.Calculate(eighteenHundredByFifteen, null, eighteenMeta);
            if (stats.Words < 5 || stats.CharactersWithSpaces <= stats.Characters
                || one.Words != 1 || one.Characters != 1 || one.CharactersWithSpaces != 1
                || Math.Abs(card.Cards - 1.0) > 0.001 || Math.Abs(fifteen.Cards - 1.0) > 0.001
                || Math.Abs(eighteen.Cards - 1.2) > 0.001)
                throw new InvalidDataException("Statistics or text-page-unit calculation test failed.");
            // With upper-case roman numbering from page 2 to 3, page 2 must give I, and page 4,
            // past the stop page, must give null.
            if (DocumentFeatureTools.PageNumber(new PageNumberSettings { enabled=true, startPage=2, startNumber=1, stopEnabled=true, stopPage=3, format="roman-upper" }, 2) != "I"
                || DocumentFeatureTools.PageNumber(new PageNumberSettings { enabled=true, startPage=2, startNumber=1, stopEnabled=true, stopPage=3, format="roman-upper" }, 4) != null)
                throw new InvalidDataException("Page number formatting test failed.");
            if (DocumentFeatureTools.ChapterLabel(new ChapterInsertResult { Kind="chapter", NumberPosition="after", NumberStyle="words", Number=2 }) != "Poglavlje drugo"
                || DocumentFeatureTools.ChapterLabel(new ChapterInsertResult { Kind="prologue" }) != "Prolog"
                || DocumentFeatureTools.ChapterLabel(new ChapterInsertResult { Kind="epilogue" }) != "Epilog"
                || DocumentFeatureTools.ChapterLabel(new ChapterInsertResult { Kind="custom", CustomLabel="Međupoglavlje" }) != "Međupoglavlje")
                throw new InvalidDataException("Chapter and section label test failed.");
            RichTextBox tableBox = new WordTextBox();
            // Two rows of empty cell lists must produce native RTF table rows (\trowd) with no
            // non-breaking space filler in the text.
            tableBox.Rtf = DocumentFeatureTools.TableRtf(2, 2, new System.Collections.Generic.List<System.Collections.Generic.IList<string>>{new System.Collections.Generic.List<string>(), new System.Collections.Generic.List<string>()}, "Arial", 12f);
            if (!tableBox.Rtf.Contains("\\trowd") || tableBox.Text.Contains("\u00A0"))
                throw new InvalidDataException("Native table rendering test failed.");
            tableBox.Dispose();
            string documentTitle = Path.GetFileNameWithoutExtension(projectPath);
            // The title comes from the project file name without extension, test. With a single
            // level-1 heading, no h4 may appear.
            string savedHtml = HtmlDocumentCodec.Build(box, meta, "hr", documentTitle);
            if (!savedHtml.Contains("<meta charset=\"utf-8\">")
                || !savedHtml.Contains("name=\"viewport\"")
                || !savedHtml.Contains("<title>test</title>")
                || !savedHtml.Contains("<h1 ")
                || !savedHtml.Contains("@page { size: A4; margin: 2.5cm; }")
                || savedHtml.Contains("<h4"))
                throw new InvalidDataException("Semantic HTML generation test failed.");
            // A tiny byte array serves as the audio file; only its presence and name are checked
            // after the round trip.
            File.WriteAllBytes(audioPath, new byte[] { 0x52, 0x49, 0x46, 0x46, 0x04, 0, 0, 0, 0x57, 0x41, 0x56, 0x45 });
            // The project bundles document, meta, audio and HTML. It is reopened into a new box,
            // so every value below must come from the file.
            WriterProjectFormats.Save(box, projectPath, meta, audioPath, "interview.wav", savedHtml);
            RichTextBox editor = new WordTextBox();
            WriterProjectOpenResult opened = WriterProjectFormats.Open(editor, projectPath);
            DocumentMeta reloaded = opened.Meta;
            // projectTitle must be test even though the sample meta never sets it. The heading
            // size must come back as 18.
            if (!editor.Text.Contains("Prva rečenica") || string.IsNullOrEmpty(opened.Html)
                || !opened.Html.Contains("<title>test</title>")
                || string.IsNullOrEmpty(opened.AudioPath) || !File.Exists(opened.AudioPath) || opened.AudioName != "interview.wav"
                || reloaded.projectTitle != "test" || reloaded.wordTarget != 5
                || reloaded.bookmarks.Count != 1 || reloaded.bookmarks[0].position != 8
                || reloaded.bookmarks[0].label != "Dnevna oznaka"
                || reloaded.journalEntries.Count != 1 || reloaded.journalEntries[0].text != "Bilješka za projekt."
                || !reloaded.pageNumbers.enabled || reloaded.pageNumbers.startPage != 2
                || !reloaded.trackingEnabled || reloaded.activities.Count != 1
                || reloaded.comments.Count != 1 || reloaded.comments[0].replies == null || reloaded.comments[0].replies.Count != 1
                || reloaded.comments[0].anchor != "Prva rečenica."
                || reloaded.headings.Count != 1 || reloaded.headings[0].size != 18
                || reloaded.headings[0].font != "Arial"
                || reloaded.headings[0].alignment != "center" || Math.Abs(reloaded.headings[0].lineSpacing - 1.5f) > 0.01f
                || Math.Abs(reloaded.marginTop - 2.5f) > 0.001f || Math.Abs(reloaded.marginBottom - 2.5f) > 0.001f
                || Math.Abs(reloaded.marginLeft - 2.5f) > 0.001f || Math.Abs(reloaded.marginRight - 2.5f) > 0.001f)
                throw new InvalidDataException("Writer project test failed.");
            // The audio file reported by Open is deleted once checked.
            File.Delete(opened.AudioPath);
            editor.Dispose();
            box.Dispose();
            if (reloaded.cardTarget != 2 || string.IsNullOrEmpty(WriterProjectFormats.ReadDocumentRtf(projectPath)))
                throw new InvalidDataException("Text-page-unit goal or merge notebook source did not persist.");
            RichTextBox reopenedHtmlEditor = new WordTextBox();
            // The input has an h2 wrapped in em, strong text and a page-break span. Apply must
            // report the title and a level-2 heading, and insert a form feed for the span.
            HtmlApplyResult htmlResult = HtmlDocumentCodec.Apply(reopenedHtmlEditor,
                "<!doctype html><html><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width, initial-scale=1\"><title>Ispravljen naslov</title></head><body><h2><em>Drugi naslov</em></h2><p>Tekst <strong>važan</strong>.</p><span class=\"page-break\"></span><p>Kraj.</p></body></html>");
            if (htmlResult.Title != "Ispravljen naslov"
                || htmlResult.Headings.Count != 1 || htmlResult.Headings[0].level != 2
                || !reopenedHtmlEditor.Text.Contains("Drugi naslov")
                || !reopenedHtmlEditor.Text.Contains("\f"))
                throw new InvalidDataException("Editable HTML parsing test failed.");
            reopenedHtmlEditor.Dispose();
            // Upper-case tags and an invalid lang value must end up with lang="hr".
            if (!HtmlCodeForm.RestoreDocumentLanguage("<HTML lang=0><BODY></BODY></HTML>", "hr").Contains("lang=\"hr\""))
                throw new InvalidDataException("Semantic HTML editor language preservation test failed.");
            // Three installer links carry versions 1.6, 2 and 3.1. From 2.9 the newest, 3.1, must
            // be offered with a download address built from its file name, while 3.1 itself must
            // see no update.
            string fakeIndex =
                "<a href=\"writepad_setup_1.6.exe\">writepad_setup_1.6.exe</a>"
                + "<a href=\"writepad_setup_2.exe\">writepad_setup_2.exe</a>"
                + "<a href=\"writepad_setup_3.1.exe\">writepad_setup_3.1.exe</a>";
            UpdateCheckResult current = UpdateChecker.ParseDirectoryIndex(
                fakeIndex, new Version(2, 9, 0, 0));
            UpdateCheckResult latest = UpdateChecker.ParseDirectoryIndex(
                fakeIndex, new Version(3, 1, 0, 0));
            if (!current.HasUpdate || current.Version != "3.1"
                || !current.HasInstallerAsset
                || current.DownloadUrl != "https://talmeno.eu/wp-content/uploads/2026/09/writepad/writepad_setup_3.1.exe"
                || latest.HasUpdate)
                throw new InvalidDataException("Talmeno update index parsing test failed.");
            Uri trustedUri;
            Uri rejectedUri;
            // The parsed address must be accepted. A host that merely begins with the expected
            // host name must be rejected, and so must an installer file with another name prefix.
            if (!UpdatePackage.TryGetTrustedUri(current.DownloadUrl, out trustedUri)
                || UpdatePackage.TryGetTrustedUri("https://talmeno.eu.example.org/wp-content/uploads/2026/09/writepad/writepad_setup_3.1.exe", out rejectedUri)
                || UpdatePackage.TryGetTrustedUri("https://talmeno.eu/wp-content/uploads/2026/09/writepad/other_setup_3.1.exe", out rejectedUri))
                throw new InvalidDataException("Update download origin validation test failed.");
            string fakeInstaller = Path.Combine(folder, "update-package-test.exe");
            File.WriteAllBytes(fakeInstaller, new byte[] { 1, 2, 3 });
            // badVersion is Major.Minor plus .Build only when Build is above 0: 5.2.0 gives 5.2,
            // and 5.2.3 gives 5.2.3. A three-byte file must never verify for it.
            string badVersion = string.Concat(UpdateChecker.CurrentVersion.Major, ".", UpdateChecker.CurrentVersion.Minor, UpdateChecker.CurrentVersion.Build > 0 ? ("." + UpdateChecker.CurrentVersion.Build) : "");
            string appFolder = Path.GetDirectoryName(Application.ExecutablePath);
            // An installer for the running version is looked for beside the executable and in
            // ../writer-dist. If found, it must verify for that version and fail for 2.9.5.
            string local = new[]
            {
                Path.Combine(appFolder, "writepad_setup_" + badVersion + ".exe"),
                Path.Combine(appFolder, "..", "writer-dist", "writepad_setup_" + badVersion + ".exe")
            }.FirstOrDefault(File.Exists);
            if (UpdatePackage.VerifyInstaller(fakeInstaller, badVersion)
                || (local != null
                    && (!UpdatePackage.VerifyInstaller(local, badVersion)
                        || UpdatePackage.VerifyInstaller(local, "2.9.5"))))
                throw new InvalidDataException("Update installer verification test failed.");
            // Exports must not write a .writer.json file next to their output.
            if (File.Exists(docxPath + ".writer.json") || File.Exists(pdfPath + ".writer.json"))
                throw new InvalidDataException("Export created an obsolete sidecar metadata file.");
            string originalSettingsFolder = AppSettings.TestFolder;
            // Settings paths point at a scratch folder for the marker checks and are restored in
            // finally, even when a check throws.
            AppSettings.TestFolder = Path.Combine(folder, "whats-new-settings");
            Directory.CreateDirectory(AppSettings.TestFolder);
            try
            {
                // A marker holding the current Major.Minor must be taken once and deleted, so a
                // second take returns false.
                File.WriteAllText(UpdatePackage.WhatsNewMarker, UpdateChecker.CurrentVersion.ToString(2));
                if (!UpdatePackage.TakeWhatsNewMarker()
                    || File.Exists(UpdatePackage.WhatsNewMarker)
                    || UpdatePackage.TakeWhatsNewMarker())
                    throw new InvalidDataException("What's new after an update is not shown exactly once.");
                // A marker naming a version that is not running must return false and still be
                // removed.
                File.WriteAllText(UpdatePackage.WhatsNewMarker, "99.0");
                if (UpdatePackage.TakeWhatsNewMarker() || File.Exists(UpdatePackage.WhatsNewMarker))
                    throw new InvalidDataException("What's new is shown although the update did not install.");
            }
            finally
            {
                AppSettings.TestFolder = originalSettingsFolder;
            }
            // Reached only when no check threw.
            File.WriteAllText(Path.Combine(folder, "writer-self-test-ok.txt"),
                "Writepad 3.4.1: all tests passed.");
        }
    }
}
