/*
 * Implements the editor's menu actions: HTML export, a playback pane for imported audio,
 * plain-text paste, undo, and insertion of files, timestamps, sections, a title page, page breaks,
 * comments and footnotes, plus alignment, bold and italic toggles, spaced writing and heading
 * styles. Each action works on the rich text editor and keeps the parallel metadata in meta
 * (headings, chapters, comments, footnotes, word styles) in step with the text offsets it changes.
 * Most actions that change content set modified, refresh the title, page map or web view as
 * needed, speak a confirmation through Announce and end by returning focus to the writing area.
 * The audio fields audioPath, audioName and audioTemporary are only set by SetAudio and only reset
 * by ClearAudio, which also deletes files that were marked temporary. The static paragraph helpers
 * treat carriage return, line feed and form feed alike as paragraph separators.
 */
using Microsoft.Win32;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.CodeDom.Compiler;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Xml.XPath;
using System.Collections.Generic;
using WeCantSpell.Hunspell;

namespace WriterApp {
  internal sealed partial class WriterForm : AccessibleForm {

    /// <summary>
    /// Exports the current document through SaveFormattedExport. The suggested name is the current
    /// file's name without extension, or a localized default when the document has no path yet.
    /// Focus goes back to the writing area on cancel, success and failure alike.
    /// </summary>
    private void ExportHtml() {
      var fileName = string.IsNullOrEmpty(currentPath) ? L.T("Dokument", "Dokument", "Document") : Path.GetFileNameWithoutExtension(currentPath);
      using(var dialog = new SaveFileDialog {
        InitialDirectory = string.IsNullOrEmpty(currentPath) ? Environment.GetFolderPath(Environment.SpecialFolder.Personal) : Path.GetDirectoryName(Path.GetFullPath(currentPath)),
        Filter = "HTML (*.html)|*.html",
        DefaultExt = "html",
        AddExtension = true,
        FileName = fileName + ".html",
        Title = L.T("Izvezi u HTML", "Izvezi u HTML", "Export to HTML")
      }) {
        if(dialog.ShowDialog(this) != DialogResult.OK) {
          FocusWritingArea();
          return;
        }
        try {
          SaveFormattedExport(dialog.FileName);
          Announce(L.T("Dokument je izvezen u HTML.", "Dokument je izvezen u HTML.", "The document was exported to HTML."));
        } catch(Exception ex) {
          AccessibleDialog.Alert(this, L.T("Pogreška pri izvozu", "Greška pri izvozu", "Export error"), ex.Message);
        }
      }
      FocusWritingArea();
    }

    /// <summary>
    /// Lets the user pick an MP3 or WAV file and loads it as non-temporary audio that marks the
    /// document modified. On success focus stays in the playback pane that SetAudio opens, not in
    /// the writing area.
    /// </summary>
    private void ImportAudio() {
      using(var dialog = new OpenFileDialog {
        Filter = L.T("Zvučne datoteke (*.mp3;*.wav)|*.mp3;*.wav", "Zvučne datoteke (*.mp3;*.wav)|*.mp3;*.wav", "Audio files (*.mp3;*.wav)|*.mp3;*.wav"),
        Title = L.T("Uvezi zvuk", "Uvezi zvuk", "Import audio")
      }) {
        if(dialog.ShowDialog(this) != DialogResult.OK) {
          FocusWritingArea();
          return;
        }
        try {
          SetAudio(dialog.FileName, Path.GetFileName(dialog.FileName), false, true);
        } catch(Exception ex) {
          AccessibleDialog.Alert(this, L.T("Pogreška pri uvozu zvuka", "Greška pri uvozu zvuka", "Audio import error"), ex.Message);
        }
      }
    }

    /// <summary>
    /// Replaces any loaded audio with the file at path. ClearAudio runs first so the old player is
    /// closed and any earlier temporary file is deleted before the new one opens. If Open throws,
    /// the fields stay cleared and the pane stays hidden. A temporary file given here is deleted
    /// later by ClearAudio. The display name falls back to the file name when name is blank.
    /// </summary>
    private void SetAudio(string path, string name, bool temporary, bool markModified) {
      ClearAudio(true);
      audioPlayer.Open(path);
      audioPath = path;
      audioName = string.IsNullOrWhiteSpace(name) ? Path.GetFileName(path) : name;
      audioTemporary = temporary;
      audioLabel.Text = L.T("Zvučna datoteka: ", "Zvučna datoteka: ", "Audio file: ") + audioName + L.T(". Lijevo i desno: pet sekundi; gore i dolje: glasnoća; F5: područje za pisanje.", ". Levo i desno: pet sekundi; gore i dole: glasnoća; F5: oblast za pisanje.", ". Left and Right: five seconds; Up and Down: volume; F5: writing area.");
      audioPanel.Visible = true;
      // The pane has just become visible, so the editor layout is recomputed to make room for it.
      LayoutEditor();
      // Only user imports pass true here. Other callers can load audio without making the document
      // look edited.
      if(markModified) {
        modified = true;
        UpdateTitle();
      }
      audioPlayButton.Focus();
      Announce(L.T("Zvuk je uvezen. Otvoreno je okno za preslušavanje. F5 vraća fokus u područje za pisanje.", "Zvuk je uvezen. Otvoreno je okno za preslušavanje. F5 vraća fokus u oblast za pisanje.", "Audio imported. The playback pane is open. F5 returns focus to the writing area."));
    }

    private void PlayAudio() {
      try {
        audioPlayer.Play();
        Announce(L.T("Reprodukcija je pokrenuta.", "Reprodukcija je pokrenuta.", "Playback started."));
      } catch(Exception ex) {
        AccessibleDialog.Alert(this, L.T("Pogreška zvuka", "Greška zvuka", "Audio error"), ex.Message);
      }
    }

    private void PauseAudio() {
      try {
        audioPlayer.Pause();
        Announce(L.T("Reprodukcija je pauzirana.", "Reprodukcija je pauzirana.", "Playback paused."));
      } catch(Exception ex) {
        AccessibleDialog.Alert(this, L.T("Pogreška zvuka", "Greška zvuka", "Audio error"), ex.Message);
      }
    }

    /// <summary>
    /// Switches between playing and paused in the player. The spoken text only reports that the
    /// state changed, not which state it is now in.
    /// </summary>
    private void ToggleAudio() {
      try {
        audioPlayer.Toggle();
        Announce(L.T("Promijenjeno je stanje reprodukcije.", "Promenjeno je stanje reprodukcije.", "Playback state changed."));
      } catch(Exception ex) {
        AccessibleDialog.Alert(this, L.T("Pogreška zvuka", "Greška zvuka", "Audio error"), ex.Message);
      }
    }

    /// <summary>
    /// Changes the sound-card (system) volume by delta, not the volume of the file alone. The
    /// player returns the resulting level as a percentage, and that value is spoken.
    /// </summary>
    private void ChangeAudioVolume(int delta) {
      try {
        var percent = audioPlayer.ChangeSystemVolume(delta);
        Announce(L.T("Glasnoća zvučne kartice: ", "Glasnoća zvučne kartice: ", "Sound-card volume: ") + percent + " %");
      } catch(Exception ex) {
        AccessibleDialog.Alert(this, L.T("Pogreška glasnoće", "Greška glasnoće", "Volume error"), ex.Message);
      }
    }

    /// <summary>
    /// The sign of seconds picks the backward or forward wording. When SeekSeconds returns false,
    /// no seek happened and the user is told that seeking needs active playback. On success,
    /// position is the new playback position in seconds.
    /// </summary>
    private void SeekAudio(int seconds) {
      try {
        int position;
        if(audioPlayer.SeekSeconds(seconds, out position))
          Announce((seconds < 0 ? L.T("Pomaknuto pet sekundi unatrag. Položaj: ", "Pomereno pet sekundi unazad. Položaj: ", "Moved back five seconds. Position: ") : L.T("Pomaknuto pet sekundi naprijed. Položaj: ", "Pomereno pet sekundi napred. Položaj: ", "Moved forward five seconds. Position: ")) + position + L.T(" sekundi.", " sekundi.", " seconds."));
        else
          Announce(L.T("Kretanje po snimci dostupno je dok je reprodukcija aktivna.", "Kretanje po snimku je dostupno dok je reprodukcija aktivna.", "Seeking is available while playback is active."));
      } catch(Exception ex) {
        AccessibleDialog.Alert(this, L.T("Pogreška zvuka", "Greška zvuka", "Audio error"), ex.Message);
      }
    }

    /// <summary>
    /// Removing audio counts as a document change, so the title is updated to show the unsaved
    /// state.
    /// </summary>
    private void EjectAudio() {
      ClearAudio(true);
      modified = true;
      UpdateTitle();
      Announce(L.T("Zvučna datoteka je izbačena. Okno za preslušavanje je zatvoreno.", "Zvučna datoteka je izbačena. Okno za preslušavanje je zatvoreno.", "The audio file was ejected. The playback pane is closed."));
      FocusWritingArea();
    }

    /// <summary>
    /// Closes the player and resets the audio fields and the pane. Path and temporary flag are
    /// captured before the reset because the fields are cleared before the file is deleted. Only
    /// files marked temporary are removed, and only when deleteTemporary is true. User-imported
    /// files are never deleted here.
    /// </summary>
    private void ClearAudio(bool deleteTemporary) {
      audioPlayer.Close();
      var path = audioPath;
      var temporary = audioTemporary;
      audioPath = audioName = null;
      audioTemporary = false;
      audioPanel.Visible = false;
      // A failed delete is swallowed, so clearing the audio always finishes.
      if(deleteTemporary && temporary && !string.IsNullOrEmpty(path))
        try {
          if(File.Exists(path)) File.Delete(path);
        } catch {
        }
    }

    /// <summary>
    /// Pastes clipboard text without its source formatting. In the web editor the text goes through
    /// AddBodyText. In the rich text editor it is given the formatting of the paragraph at the
    /// caret.
    /// </summary>
    private void PastePlainText() {
      if(UsingWebEditor) {
        if(Clipboard.ContainsText())
          AddBodyText(Clipboard.GetText(TextDataFormat.UnicodeText), false);
        return;
      }
      if(!Clipboard.ContainsText())
        return;
      int start = editor.SelectionStart;
      var original = editor.SelectionFont ?? editor.Font;
      // A heading counts as containing the caret from its start up to and including its end.
      // Math.Max gives zero-length headings one character of reach. For example, a heading at 10
      // with length 0 matches caret positions 10 and 11.
      var heading = meta.headings.FirstOrDefault(h => start >= h.start && start <= h.start + Math.Max(1, h.length));
      // Pasted text inside a heading takes that level's heading size and is made bold. Elsewhere
      // it uses the minimum display size and keeps the style found at the caret.
      var size = heading == null ? MinimumDisplayFontSize : WriterFormatting.HeadingSize(heading.level);
      var style = heading == null
        ? original.Style
        : original.Style | FontStyle.Bold;
      string text = Clipboard.GetText(TextDataFormat.UnicodeText).Replace("\r\n", "\n").Replace('\r', '\n');
      editor.SelectedText = text;
      // The pasted range is reselected by offset because setting SelectedText leaves the caret
      // after the inserted text.
      editor.Select(start, text.Length);
      editor.SelectionFont = SafeFont("Arial", size, style);
      RichTextFormatting.SetLineSpacing(editor, 1.5f);
      // The font is set again on the empty caret selection so text typed after the paste continues
      // in the same font rather than the earlier one.
      editor.Select(start + text.Length, 0);
      editor.SelectionFont = SafeFont("Arial", size, style);
    }

    /// <summary>
    /// Does nothing to the text when the editor has no undo step. After an undo, the web view,
    /// title and status are refreshed from the reverted content.
    /// </summary>
    private void UndoDocument() {
      if(editor.CanUndo) {
        editor.Undo();
        ScheduleWebRefreshFromModel();
        UpdateTitle();
        UpdateStatus();
      }
      FocusWritingArea();
    }

    /// <summary>
    /// Loads a DOCX, RTF or TXT file into a temporary hidden text box using DocumentFormats. Only
    /// its plain text is kept and added as body text, so formatting from the source file is
    /// dropped. The temporary box is disposed before the text is added.
    /// </summary>
    private void InsertFile() {
      using(var dialog = new OpenFileDialog {
        Filter = "DOCX, RTF, TXT (*.docx;*.rtf;*.txt)|*.docx;*.rtf;*.txt",
        Title = L.T("Umetni datoteku", "Umetni datoteku", "Insert file")
      }) {
        if(dialog.ShowDialog(this) == DialogResult.OK) {
          try {
            string text;
            using(var formatted = new WordTextBox()) {
              DocumentFormats.Open(formatted, dialog.FileName);
              text = formatted.Text;
            }
            AddBodyText(text, false);
          } catch(Exception ex) {
            AccessibleDialog.Alert(this, L.T("Pogreška pri umetanju", "Greška pri umetanju", "Insert error"), ex.Message);
          }
        } else {
          FocusWritingArea();
        }
      }
    }

    /// <summary>
    /// Replaces the selection, or inserts at the caret, a start or finish label followed by the
    /// current date and time in the short general "g" format of L.Culture, then a line break.
    /// </summary>
    private void InsertTimestamp(bool start) {
      string prefix = start ? L.T("Početak pisanja", "Početak pisanja", "Writing started") : L.T("Završetak pisanja", "Završetak pisanja", "Writing finished");
      editor.SelectedText = prefix + ": " + DateTime.Now.ToString("g", L.Culture) + Environment.NewLine;
    }

    /// <summary>
    /// Asks for a section and inserts it as a level-1 heading, followed by an optional title
    /// heading. The dialog's choices are saved in meta.chapterDefaults so the next dialog opens
    /// with them preselected.
    /// </summary>
    private void InsertChapter() {
      if(meta.chapterDefaults == null) meta.chapterDefaults = new ChapterDefaults();
      // A missing or blank default alignment falls back to "left".
      var defaultAlignment = string.IsNullOrWhiteSpace(meta.chapterDefaults.alignment)
        ? "left"
        : meta.chapterDefaults.alignment;
      var result = ChapterDialog.Show(this, meta.chapterDefaults, "Arial", WriterFormatting.HeadingSize(1), defaultAlignment);
      if(result == null) {
        FocusWritingArea();
        return;
      }
      meta.chapterDefaults.kind = result.Kind;
      meta.chapterDefaults.numberPosition = result.NumberPosition;
      meta.chapterDefaults.numberStyle = result.NumberStyle;
      meta.chapterDefaults.numberHasPeriod = result.NumberHasPeriod;
      meta.chapterDefaults.font = result.Font;
      meta.chapterDefaults.size = result.Size;
      meta.chapterDefaults.alignment = result.Alignment;
      // Only the "chapter" and "head" kinds advance the counter. For example, inserting chapter 3
      // makes the next suggested number 4, while other kinds leave the counter unchanged.
      if(result.Kind == "chapter" || result.Kind == "head") meta.chapterDefaults.nextNumber = result.Number + 1;
      string label = DocumentFeatureTools.ChapterLabel(result);
      HeadingInfo info = InsertHeadingParagraph(1, label, "Arial", WriterFormatting.HeadingSize(1), 1.5f, result.Alignment);
      // The chapter record takes its offsets from the label heading just inserted. The title
      // heading that may follow is not part of it.
      meta.chapters.Add(new ChapterInfo { start = info.start, length = info.length, number = result.Number, label = label, title = result.Title });
      if(!string.IsNullOrWhiteSpace(result.Title)) {
        InsertHeadingParagraph(1, result.Title, "Arial", WriterFormatting.HeadingSize(1), 1.5f, result.Alignment);
      }
      modified = true;
      RefreshPageMap();
      UpdateTitle();
      Announce(L.T("Umetnut je odjeljak: ", "Umetnut je odeljak: ", "Section inserted: ") + label);
      FocusWritingArea();
    }

    /// <summary>
    /// Puts a title page at the very start of the document: the author, seven line breaks, the
    /// title, ten line breaks, the place and year, then a form feed. The form feed ends the page,
    /// so existing text starts on page two.
    /// </summary>
    private void InsertTitlePage() {
      var result = TitlePageDialog.Show(this);
      if(result == null) {
        FocusWritingArea();
        return;
      }
      editor.Select(0, 0);
      string afterAuthor = string.Concat(Enumerable.Repeat("\n", 7));
      string afterTitle = string.Concat(Enumerable.Repeat("\n", 10));
      string inserted = result.Author + afterAuthor + result.Title + afterTitle + result.PublicationPlaceAndYear + "\f";
      int insertAt = editor.SelectionStart;
      editor.SelectedText = inserted;
      // Each part is located by adding up the lengths of the pieces before it in the inserted
      // string. For example, an author of 5 characters puts the title at insertAt + 5 +
      // afterAuthor.Length.
      editor.Select(insertAt, result.Author.Length);
      editor.SelectionAlignment = HorizontalAlignment.Center;
      editor.SelectionFont = SafeFont(settings.defaultFont, settings.defaultSize, FontStyle.Regular);
      RichTextFormatting.SetParagraph(editor, 1.5f, "center");
      int titleStart = insertAt + result.Author.Length + afterAuthor.Length;
      editor.Select(titleStart, result.Title.Length);
      editor.SelectionAlignment = HorizontalAlignment.Center;
      editor.SelectionFont = SafeFont("Arial", WriterFormatting.HeadingSize(1), FontStyle.Bold);
      RichTextFormatting.SetParagraph(editor, 1.5f, "center");
      // Only the title becomes a level-1 heading and is recorded in meta.headings. The author and
      // publisher lines stay regular centered text.
      RichTextFormatting.SetHeadingLevel(editor, 1);
      meta.headings.Add(new HeadingInfo { start = titleStart, length = result.Title.Length, level = 1, font = "Arial", size = WriterFormatting.HeadingSize(1), lineSpacing = 1.5f, alignment = "center" });
      int publisherStart = titleStart + result.Title.Length + afterTitle.Length;
      editor.Select(publisherStart, result.PublicationPlaceAndYear.Length);
      editor.SelectionAlignment = HorizontalAlignment.Center;
      editor.SelectionFont = SafeFont(settings.defaultFont, settings.defaultSize, FontStyle.Regular);
      RichTextFormatting.SetParagraph(editor, 1.5f, "center");
      int afterBreak = insertAt + inserted.Length;
      // The caret after the page break is reset to left alignment, the default font and heading
      // level 0. Without this, text typed there would inherit the centered formatting of the title
      // page.
      editor.Select(afterBreak, 0);
      editor.SelectionAlignment = HorizontalAlignment.Left;
      editor.SelectionFont = SafeFont(settings.defaultFont, settings.defaultSize, FontStyle.Regular);
      RichTextFormatting.SetParagraph(editor, 1.5f, "left");
      RichTextFormatting.SetHeadingLevel(editor, 0);
      modified = true;
      RefreshPageMap();
      UpdateTitle();
      Announce(L.T("Naslovna stranica je umetnuta. Prvi tekst počinje na drugoj stranici.", "Naslovna stranica je umetnuta. Prvi tekst počinje na drugoj stranici.", "The title page was inserted. The first text starts on page two."));
      FocusWritingArea();
    }

    /// <summary>
    /// In read-only mode nothing is inserted. Otherwise a form feed replaces the selection, and the
    /// page map is rebuilt so page numbering counts the new page.
    /// </summary>
    private void InsertPageBreak() {
      if(editor.ReadOnly) {
        FocusWritingArea();
        return;
      }
      editor.SelectedText = "\f";
      modified = true;
      RefreshPageMap();
      Announce(L.T("Umetnut je prekid stranice. Kursor je na novoj stranici.", "Umetnut je prelom stranice. Kursor je na novoj stranici.", "A page break was inserted. The cursor is on a new page."));
      FocusWritingArea();
    }

    /// <summary>
    /// With no selection, the comment anchors to the word around the caret: the code scans left and
    /// right over letters and digits. For example, with "cat dog" and the caret at 5, wordStart
    /// becomes 4 and wordEnd 7, so "dog" is selected. With punctuation or spaces on both sides of
    /// the caret, nothing is selected and the alert below is shown.
    /// </summary>
    private void InsertComment() {
      if(editor.SelectionLength == 0) {
        string text = editor.Text;
        // The caret is clamped to the text length so the scan never reads past the end.
        int wordStart = Math.Min(editor.SelectionStart, text.Length);
        int wordEnd = wordStart;
        while(wordStart > 0 && char.IsLetterOrDigit(text[wordStart - 1])) wordStart--;
        while(wordEnd < text.Length && char.IsLetterOrDigit(text[wordEnd])) wordEnd++;
        if(wordEnd > wordStart) editor.Select(wordStart, wordEnd - wordStart);
      }
      if(editor.SelectionLength == 0) {
        AccessibleDialog.Alert(this, L.T("Komentar nije dodan", "Komentar nije dodat", "Comment not added"), L.T("Komentar nije moguće dodati jer nije označena riječ ili rečenica. Pritisnite U redu, označite tekst i ponovno odaberite Umetni komentar.", "Komentar nije moguće dodati jer nije označena reč ili rečenica. Pritisnite U redu, označite tekst i ponovo izaberite Umetni komentar.", "A comment cannot be added because no word or sentence is selected. Press OK, select the text, and choose Insert comment again."));
        return;
      }
      int start = editor.SelectionStart, len = editor.SelectionLength;
      string sentence = SentenceAt(start);
      string text2 = Prompt.Text(this, L.T("Umetni komentar", "Umetni komentar", "Insert comment"), L.T("Tekst komentara:", "Tekst komentara:", "Comment text:"), "", true);
      // Cancelling the prompt returns without a record or highlight, but the word selection made
      // above stays in place.
      if(text2 == null) return;
      // The new id is one more than the highest existing id, not the count, so ids stay unique
      // after comments are removed. For example, ids 1 and 4 give 5, and an empty list gives 1.
      int id = meta.comments.Count == 0 ? 1 : meta.comments.Max(n => n.id) + 1;
      meta.comments.Add(new NoteInfo { start = start, length = len, text = text2, id = id, anchor = sentence, replies = new List<string>() });
      editor.Select(start, len);
      // The light yellow background is the only visible mark of the comment in the text. The range
      // itself is kept in meta.comments.
      editor.SelectionBackColor = Color.LightYellow;
      editor.Select(start + len, 0);
      modified = true;
      Announce(L.T("Komentar je spremljen.", "Komentar je sačuvan.", "Comment saved."));
    }

    private void InsertFootnote() {
      // Without a selection, the sentence is looked up at the character before the caret. This way
      // a caret placed right after a sentence's final period still finds that sentence. At
      // position 0, Math.Max keeps the lookup at 0.
      int anchor = editor.SelectionLength > 0 ? editor.SelectionStart : Math.Max(0, editor.SelectionStart - 1);
      string sentence = SentenceAt(anchor);
      if(string.IsNullOrWhiteSpace(sentence)) {
        AccessibleDialog.Alert(this, L.T("Fusnota nije dodana", "Fusnota nije dodata", "Footnote not added"), L.T("Fusnotu nije moguće dodati jer kursor nije na rečenici. Pritisnite U redu, postavite kursor na rečenicu i pokušajte ponovno.", "Fusnotu nije moguće dodati jer kursor nije na rečenici. Pritisnite U redu, postavite kursor na rečenicu i pokušajte ponovo.", "A footnote cannot be added because the cursor is not on a sentence. Press OK, place the cursor on a sentence, and try again."));
        return;
      }
      string text = Prompt.Text(this, L.T("Umetni fusnotu", "Umetni fusnotu", "Insert footnote"), L.T("Tekst fusnote:", "Tekst fusnote:", "Footnote text:"), "", true);
      if(text == null) return;
      int id = meta.footnotes.Count == 0 ? 1 : meta.footnotes.Max(n => n.id) + 1;
      // The footnote number goes right after the selection, or at the caret when nothing is
      // selected. It becomes part of the document text.
      int appendPos = editor.SelectionStart + editor.SelectionLength;
      editor.Select(appendPos, 0);
      editor.SelectedText = id.ToString();
      editor.Select(appendPos, id.ToString().Length);
      // A character offset of 6 raises the number above the baseline so it appears as a
      // superscript marker.
      editor.SelectionCharOffset = 6;
      editor.SelectionFont = SafeFont(settings.defaultFont, settings.defaultSize, FontStyle.Regular);
      // The record's length is the number of digits in the id. For example, footnote 12 covers two
      // characters starting at appendPos.
      meta.footnotes.Add(new NoteInfo { start = appendPos, length = id.ToString().Length, text = text, id = id, anchor = sentence, replies = new List<string>() });
      editor.Select(appendPos + id.ToString().Length, 0);
      modified = true;
      Announce(L.T("Fusnota je spremljena.", "Fusnota je sačuvana.", "Footnote saved."));
    }
    /// <summary>
    /// Sets the paragraph alignment through RichTextFormatting. Any value other than "right",
    /// "center" or "justify" is announced as left alignment.
    /// </summary>
    private void AlignText(string alignment) {
      RichTextFormatting.SetParagraphAlignment(editor, alignment);
      modified = true;
      UpdateTitle();
      string spoken = alignment == "right"
        ? L.T("Tekst je poravnat desno.", "Tekst je poravnat desno.", "Text aligned right.")
        : alignment == "center"
          ? L.T("Tekst je poravnat po sredini.", "Tekst je poravnat po sredini.", "Text centered.")
        : alignment == "justify"
          ? L.T("Tekst je poravnat obostrano.", "Tekst je poravnat obostrano.", "Text justified.")
          : L.T("Tekst je poravnat lijevo.", "Tekst je poravnat levo.", "Text aligned left.");
      Announce(spoken);
      editor.Focus();
      ScheduleWebRefreshFromModel();
      FocusWritingArea();
    }
    /// <summary>
    /// Toggles one font style (such as bold or italic) on the selection, or for upcoming typing
    /// when nothing is selected. Each run keeps its own font name and size, and only the one style
    /// bit changes.
    /// </summary>
    private void ToggleTextStyle(FontStyle style) {
      int start = editor.SelectionStart, len = editor.SelectionLength;
      Font current = editor.SelectionFont ?? editor.Font;
      bool enable = (current.Style & style) == 0;
      // A null SelectionFont means the selection mixes formatting. In that case the style is
      // turned on unless every uniform run already has it. For example, a half-bold selection
      // becomes fully bold, and a fully bold one loses bold.
      if(len > 0 && editor.SelectionFont == null) {
        bool allEnabled = true;
        RichTextRuns.ForEachUniformRun(editor, start, len, (at, size, character) => {
          if((character.Style & style) == 0) allEnabled = false;
        });
        enable = !allEnabled;
      }
      // With only a caret, just the typing font changes. The document is not marked modified and
      // no revision is recorded.
      if(len == 0)
        editor.SelectionFont = SafeFont(current.Name, current.Size, enable ? current.Style | style : current.Style & ~style);
      else {
        RichTextRuns.ForEachUniformRun(editor, start, len, (at, size, character) => {
          editor.Select(at, size);
          editor.SelectionFont = SafeFont(character.Name, character.Size, enable ? character.Style | style : character.Style & ~style);
        });
        editor.Select(start, len);
        modified = true;
        UpdateTitle();
        RecordFormatRevision(start, len, style, enable);
      }
      // Reselects the range after run-by-run edits, then forces a repaint so the change shows
      // before the state is spoken.
      if(len > 0) editor.Select(start, len);
      editor.Invalidate();
      editor.Update();
      string spoken = InlineStateMessage(style, enable);
      ScheduleWebRefreshFromModel();
      FocusWritingArea();
      // The announcement is made last, after focus returns to the editor.
      AnnounceFromEditor(spoken);
    }
    /// <summary>
    /// Flips the spaced-writing flag and passes the new state to the web editor with
    /// SetWebSpacedWriting. The text itself is not changed here.
    /// </summary>
    private void ToggleSpacedWriting() {
      spacedWriting = !spacedWriting;
      SetWebSpacedWriting();
      Announce(spacedWriting ? L.T("Spacionirano pisanje uključeno.", "Spacionirano pisanje uključeno.", "Spaced writing on.") : L.T("Spacionirano pisanje isključeno.", "Spacionirano pisanje isključeno.", "Spaced writing off."));
      FocusWritingArea();
    }
    /// <summary>
    /// Makes each non-blank paragraph touched by the selection a heading of the given level. Levels
    /// outside 1 to 6 are ignored without a message. Alignment comes from
    /// settings.headingAlignments for that level, or "left".
    /// </summary>
    private void AddHeading(int level) {
      if(level < 1 || level > 6) return;
      if(editor.SelectionLength <= 0 || string.IsNullOrWhiteSpace(editor.SelectedText)) {
        AccessibleDialog.Alert(this, L.T("Stil naslova nije primijenjen", "Stil naslova nije primenjen", "Heading style not applied"), L.T("Najprije označite tekst na koji želite primijeniti stil naslova.", "Najpre označite tekst na koji želite da primenite stil naslova.", "First select the text to which you want to apply the heading style."));
        FocusWritingArea();
        return;
      }
      int selectionStart = editor.SelectionStart;
      int selectionLength = editor.SelectionLength;
      string body = editor.Text;
      int firstParagraph = ParagraphStart(body, selectionStart);
      // Math.Min keeps the last selected index inside the text. ParagraphEnd then extends it to
      // the end of that paragraph, so partly selected paragraphs are fully included.
      int lastSelected = Math.Min(body.Length - 1, selectionStart + selectionLength - 1);
      int affectedEnd = ParagraphEnd(body, lastSelected);
      string key = level.ToString();
      string alignment = settings.headingAlignments.ContainsKey(key) ? settings.headingAlignments[key] : "left";
      // The paragraph style is owned by the heading. Clear excess manual runs inside the
      // affected paragraphs before applying the formatted heading paragraph.
      meta.headings.RemoveAll(h => h.start < affectedEnd && h.start + Math.Max(1, h.length) > firstParagraph);
      // Word-style records are optional, so this list is only pruned when it exists.
      if(meta.wordStyles != null)
        meta.wordStyles.RemoveAll(s => s.start < affectedEnd && s.start + Math.Max(1, s.length) > firstParagraph);
      int paragraphStart = firstParagraph;
      // Walks the paragraphs from the first affected one until the walk passes affectedEnd,
      // skipping separators between them. For example, a selection spanning "Intro" and "Body" on
      // two lines turns both into separate heading records.
      while(paragraphStart < affectedEnd) {
        int paragraphEnd = ParagraphEnd(body, paragraphStart);
        int textLength = Math.Max(0, paragraphEnd - paragraphStart);
        if(textLength > 0 && !string.IsNullOrWhiteSpace(body.Substring(paragraphStart, textLength))) {
          editor.Select(paragraphStart, textLength);
          editor.SelectionFont = SafeFont("Arial", WriterFormatting.HeadingSize(level), FontStyle.Bold);
          RichTextFormatting.SetParagraph(editor, 1.5f, alignment);
          RichTextFormatting.SetHeadingLevel(editor, level);
          meta.headings.Add(new HeadingInfo { start = paragraphStart, length = textLength, level = level, font = "Arial", size = WriterFormatting.HeadingSize(level), lineSpacing = 1.5f, alignment = alignment });
        }
        paragraphStart = SkipParagraphSeparator(body, paragraphEnd);
      }
      // Headings are sorted by start offset because the new records are appended after older ones
      // that may come later in the text.
      meta.headings = meta.headings.OrderBy(h => h.start).ToList();
      // The user's original selection is restored, because formatting each paragraph changed the
      // selection.
      editor.Select(selectionStart, selectionLength);
      modified = true;
      RefreshPageMap();
      UpdateTitle();
      UpdateStatus();
      ScheduleWebRefreshFromModel();
      Announce(L.T("Stil Naslov ", "Stil Naslov ", "Heading ") + level + L.T(" primijenjen je na označeni tekst.", " primenjen je na označeni tekst.", " style was applied to the selected text."));
      FocusWritingArea();
    }

    /// <summary>
    /// Moves left from position until the character before it is a carriage return, line feed or
    /// form feed, and returns the offset where the paragraph begins. The position is clamped to the
    /// text first. A null text gives 0 without being read.
    /// </summary>
    private static int ParagraphStart(string text, int position) {
      position = Math.Max(0, Math.Min(position, text == null ? 0 : text.Length));
      while(position > 0 && text[position - 1] != '\r' && text[position - 1] != '\n' && text[position - 1] != '\f') position--;
      return position;
    }

    /// <summary>
    /// Moves right from position to the first carriage return, line feed or form feed, or to the
    /// end of the text, and returns that offset. The returned offset is exclusive of the separator.
    /// Empty or null text gives 0.
    /// </summary>
    private static int ParagraphEnd(string text, int position) {
      if(string.IsNullOrEmpty(text)) return 0;
      position = Math.Max(0, Math.Min(position, text.Length));
      while(position < text.Length && text[position] != '\r' && text[position] != '\n' && text[position] != '\f') position++;
      return position;
    }

    /// <summary>
    /// Skips a whole run of separators, not just one. "\r\n\r\n" is passed over in one call, so
    /// empty paragraphs between headings are never visited.
    /// </summary>
    private static int SkipParagraphSeparator(string text, int position) {
      while(position < text.Length && (text[position] == '\r' || text[position] == '\n' || text[position] == '\f')) position++;
      return position;
    }

    /// <summary>
    /// Forwards to the two-argument overload with no text and the flag set to true, unlike the
    /// paste and insert-file paths, which pass false.
    /// </summary>
    private void AddBodyText() { AddBodyText(null, true); }
  }
}
