/*
 * Keeps the window title, page header fields and the editor's accessible name in step with the
 * current document, tears down timers, hooks and players when the form closes, and provides
 * self-test reports that drive the editor's real handlers. Each report uses the same pattern. With
 * loading raised, it replaces editor text and meta with a fixed sample and aligns previousText and
 * previousLength with it. It then clears loading, moves the caret and calls the same methods the
 * function keys and menus use. Finally it reads back status.AccessibleName, targetLabel.Text and
 * editor.AccessibleName into Key=Value lines. Every report discards the open document, so
 * CloseAfterReport exists to close afterwards without a discard prompt.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Windows.Forms;

namespace WriterApp
{
    sealed partial class WriterForm : AccessibleForm
    {
        /// <summary>Mirrors the document name and modified state into the window title and the editor's accessible name.</summary>
        void UpdateTitle()
        {
            // A leading asterisk marks unsaved changes, so a modified document named Notes shows
            // as "*Notes - Writepad …" and the same name without the asterisk once saved.
            Text = (modified ? "*" : "") + DocumentDisplayName + " - Writepad 3.4.1";
            RefreshWordMenu();
            RefreshTranscriptMenu();
            // The page header title and author are refreshed here as well, so a rename or author
            // change reaches printed output without a separate call.
            PageFurniture.Title = DocumentDisplayName;
            PageFurniture.Author = RevisionAuthor;
            // The localized writing-area suffix is stored as DocumentAccessibleName and then
            // copied to AccessibleName, so screen readers hear the document name when focus enters
            // the editor.
            editor.DocumentAccessibleName = DocumentDisplayName + L.T(", područje za pisanje", ", oblast za pisanje", ", writing area");
            editor.AccessibleName = editor.DocumentAccessibleName;
            RefreshDocumentSwitchers();
        }

void OnClosing(object sender, FormClosingEventArgs e)
        {
            // ConfirmDiscard is skipped only when closingForUpdate is set. If the user declines,
            // the close is cancelled before any teardown, so timers and players keep running.
            if (!closingForUpdate && !ConfirmDiscard()) { e.Cancel = true; return; }
            // Both timers are stopped before ClearRecovery and the disposals, so neither can tick
            // again once teardown has begun.
            recoveryTimer.Stop();
            documentRefreshTimer.Stop();
            documentRefreshTimer.Dispose();
            ClearRecovery();
            // updateDownloader is null when no update download was started, so it is cancelled
            // only when it exists.
            if (updateDownloader != null) updateDownloader.CancelAsync();
            RemoveMenuKeyboardHook();
            // Playback is cleared before audioPlayer is disposed, so nothing is still playing on a
            // disposed player.
            ClearAudio(true);
            audioPlayer.Dispose();
            typingSoundPlayer.Dispose();
        }

        public string BuildAccessibilityReport()
        {
            // The first top-level menu is captured before the menu bar is activated, so the later
            // lines can check whether activation selected it and opened its submenu. With an empty
            // menu bar it stays null, and the Alt lines report False and an empty announcement.
            ToolStripMenuItem altMenu = menu.Items.Count == 0 ? null : menu.Items[0] as ToolStripMenuItem;
            ActivateMenuBar();
            // DoEvents lets the pending activation messages be processed, so Selected and
            // DropDown.Visible reflect the result rather than the state before activation.
            Application.DoEvents();
            StringBuilder report = new StringBuilder();
            report.AppendLine("Product=Writepad 3.4.1");
            report.AppendLine("Window=" + Text);
            report.AppendLine("Editor=" + editor.AccessibleName);
            report.AppendLine("EditorDescription=" + editor.AccessibleDescription);
            report.AppendLine("EditorRole=" + editor.AccessibleRole);
            report.AppendLine("EditorEngine=Windows Forms RichTextBox");
            report.AppendLine("PaperTheme=" + (SystemInformation.HighContrast ? "System high contrast" : "Simple paper workspace"));
            report.AppendLine("VisibleTopMenus=" + menu.Items.Count);
            // A non-zero handle means the low-level menu keyboard hook is still installed.
            report.AppendLine("MenuAltHookInstalled=" + (menuKeyboardHook != IntPtr.Zero));
            report.AppendLine("AltSelectedTopLevelMenu=" + (altMenu != null && altMenu.Selected));
            report.AppendLine("AltOpenedSubmenu=" + (altMenu != null && altMenu.DropDown.Visible));
            report.AppendLine("AltAnnouncement=" + (altMenu == null ? "" : altMenu.AccessibleName));
            report.AppendLine("Status=" + status.AccessibleName);
            report.AppendLine("CounterStatus=" + countLabel.AccessibleName);
            report.AppendLine("Progress=" + progress.AccessibleName);
            report.AppendLine("TypingSoundsReady=" + typingSoundPlayer.Ready);
            // Reports True unless both the typewriter and the braille sound items are checked at
            // once.
            report.AppendLine("TypingSoundsMutuallyExclusive=" + !(typewriterSoundItem.Checked && brailleSoundItem.Checked));
            report.AppendLine("TypingSoundDescriptionsEmpty=" + (string.IsNullOrEmpty(typewriterSoundItem.AccessibleDescription) && string.IsNullOrEmpty(brailleSoundItem.AccessibleDescription)));
            report.AppendLine("DyslexiaMode=" + settings.dyslexiaMode);
            Uri updateUri;
            // Records only whether UpdatePackage.TryGetTrustedUri accepts a fixed installer
            // address. The parsed Uri itself is not used.
            report.AppendLine("AutomaticUpdaterReady=" + UpdatePackage.TryGetTrustedUri("https://downloads.example/wp-content/uploads/2026/09/writepad/writepad_setup_2.9.exe", out updateUri));
            report.AppendLine("FunctionKeys=F1 Help; F2 WordCharacterAndPageCounts; F3 CurrentAndTotalLines; F4 WritingGoal; F5 WritingPositionBookmark; F6 AddBookmark; F7 GoToBookmark; F8 DeleteBookmark");
            // Each top-level item is passed at depth 0, and AppendMenuReport writes that item and
            // its children into the same builder.
            foreach (ToolStripMenuItem item in menu.Items) AppendMenuReport(report, item, 0);
            return report.ToString();
        }

        public string BuildCounterFeatureReport()
        {
            // The sample is two lines, "Jedna dva" and "tri.". previousText and previousLength are
            // set to it before loading is cleared, so the next status update starts from this
            // text.
            loading = true;
            editor.Text = "Jedna dva\r\ntri.";
            // A word target of 6 and 1800 characters per card give known values for the goal
            // label, the progress bar and the card count below.
            meta = new DocumentMeta { wordTarget = 6, cardCharacters = 1800 };
            activeTargetKind = 0;
            previousText = editor.Text;
            previousLength = editor.TextLength;
            loading = false;
            UpdateStatus();
            TextStats stats = Stats();
            // Counts a document consisting of the single letter E, with a null second argument, to
            // check the counters for one typed character.
            TextStats typedStats = TextStats.Calculate("E", null, meta);
            string accessibleCounter = countLabel.AccessibleName;
            string goal = targetLabel.Text;
            int progressValue = progress.Value;
            bool progressVisible = progress.Visible;
            List<string> f2Items = TextCountItems(stats);
            bool f2HasEscape, f2HasArrowList;
            // The F2 dialog is built but never shown. Only its controls are inspected: it needs a
            // cancel button, and it needs a list of exactly three items that has an accessible
            // description.
            using (var dialog = InfoListDialog.Create(L.T("Broj riječi i znakova", "Broj reči i karaktera", "Word and character counts"), f2Items))
            {
                f2HasEscape = dialog.CancelButton != null;
                var list = dialog.Controls.OfType<ListBox>().FirstOrDefault();
                f2HasArrowList = list != null && list.Items.Count == 3 && !string.IsNullOrEmpty(list.AccessibleDescription);
            }
            // ShowCardCount speaks through editor.AccessibleName, so the spoken card count is read
            // from there once for 1800 and once for 1500 characters per card.
            ShowCardCount();
            string cards1800 = editor.AccessibleName;
            meta.cardCharacters = 1500;
            ShowCardCount();
            string cards1500 = editor.AccessibleName;
            // Places the caret at the start of "tri" on the second line, then at the very end of
            // the text, to capture the spoken current-line and end-line positions.
            editor.Select(editor.Text.IndexOf("tri"), 0);
            ShowLinePosition();
            string currentLine = editor.AccessibleName;
            editor.Select(editor.TextLength, 0);
            ShowLinePosition();
            string endLine = editor.AccessibleName;
            bool goalDialogAccessible;
            using (var dialog = new GoalAlertForm(L.T("Cilj pisanja je dosegnut", "Cilj pisanja je dostignut", "Writing goal reached"), L.T("Dosegnut je zadani broj riječi.", "Dostignut je zadati broj reči.", "The word target has been reached.")))
            {
                TextBox readOnlyTextBox = dialog.Controls.OfType<TextBox>().FirstOrDefault();
                // The blocked-key signal is played once, so the accessibility check expects
                // KeySignalSequence to be exactly 1. It also needs the dialog to be topmost, shown
                // in the taskbar and to contain a named read-only text box.
                dialog.PlayBlockedKeySignal();
                goalDialogAccessible = dialog.CancelButton != null && dialog.ShowInTaskbar && dialog.TopMost &&
                    dialog.AccessibleRole == AccessibleRole.Dialog && dialog.KeySignalSequence == 1 &&
                    readOnlyTextBox != null && readOnlyTextBox.ReadOnly && !string.IsNullOrEmpty(readOnlyTextBox.AccessibleName);
            }
            CheckBox useText;
            Button setDefault;
            bool settingsDialogAccessible;
            using (var dialog = ApplicationSettingsDialog.Create(false, out useText, out setDefault))
                settingsDialogAccessible = dialog.CancelButton != null && !string.IsNullOrEmpty(useText.AccessibleName) && !string.IsNullOrEmpty(setDefault.AccessibleDescription);
            // The card size is restored to 1800 characters before the bookmark step.
            meta.cardCharacters = 1800;
            editor.Select(editor.TextLength, 0);
            // A bookmark is added at the end of the text, and five characters ("Nova ") are then
            // inserted at offset 0. If the bookmark was at p, the check below expects p + 5, which
            // shows that bookmarks shift with edits made before them.
            AddBookmark(false);
            int bookmarkPosition = meta.bookmarks[0].position;
            editor.Select(0, 0);
            editor.SelectedText = "Nova ";
            int shiftedBookmarkPosition = meta.bookmarks[0].position;
            StringBuilder report = new StringBuilder();
            report.AppendLine("Words=" + stats.Words);
            report.AppendLine("CharactersExcludingSpaces=" + stats.Characters);
            report.AppendLine("CharactersIncludingSpaces=" + stats.CharactersWithSpaces);
            report.AppendLine("Lines=" + stats.Lines);
            report.AppendLine("TypedEWords=" + typedStats.Words);
            report.AppendLine("TypedECharacters=" + typedStats.Characters);
            report.AppendLine("AccessibleCounterStatus=" + accessibleCounter);
            report.AppendLine("F2Item1=" + f2Items[0]);
            report.AppendLine("F2Item2=" + f2Items[1]);
            report.AppendLine("F2Item3=" + f2Items[2]);
            report.AppendLine("F2DialogHasArrowList=" + f2HasArrowList);
            report.AppendLine("F2DialogHasEscape=" + f2HasEscape);
            report.AppendLine("SpokenCards1800=" + cards1800);
            report.AppendLine("SpokenCards1500=" + cards1500);
            report.AppendLine("SpokenCurrentLine=" + currentLine);
            report.AppendLine("SpokenEndLine=" + endLine);
            report.AppendLine("GoalDialogAccessible=" + goalDialogAccessible);
            report.AppendLine("SettingsDialogAccessible=" + settingsDialogAccessible);
            report.AppendLine("GoalStatus=" + goal);
            report.AppendLine("ProgressVisible=" + progressVisible);
            report.AppendLine("ProgressValue=" + progressValue);
            report.AppendLine("BookmarkCount=" + meta.bookmarks.Count);
            report.AppendLine("BookmarkMovedAfterPrefixInsert=" + (shiftedBookmarkPosition == bookmarkPosition + 5));
            return report.ToString();
        }

        public string BuildBookmarkFeatureReport()
        {
            // The sample is "Prvi red." and "Drugi red." on two lines. A fresh DocumentMeta starts
            // with no bookmarks, so the first bookmark created is at index 0.
            loading = true;
            editor.Text = "Prvi red.\r\nDrugi red.";
            meta = new DocumentMeta();
            editor.ZoomFactor = 1f;
            previousText = editor.Text;
            previousLength = editor.TextLength;
            loading = false;
            // With the caret at offset 5, inside the first line, UseBookmarkShortcut must create a
            // bookmark, because meta.bookmarks[0] is read right after it.
            editor.Select(5, 0);
            UseBookmarkShortcut();
            string addSpeech = status.AccessibleName;
            string addVisual = targetLabel.Text;
            string addFocused = editor.AccessibleName;
            int writingPosition = meta.bookmarks[0].position;
            // A second bookmark is added at the end of the text, and the resulting count is
            // recorded as the F7 count.
            editor.Select(editor.TextLength, 0);
            AddBookmark(false);
            string duplicateSpeech = status.AccessibleName;
            string duplicateVisual = targetLabel.Text;
            string duplicateFocused = editor.AccessibleName;
            int countAfterDuplicate = meta.bookmarks.Count;
            // The list is reduced to the bookmark at writingPosition alone. First throws if no
            // such bookmark exists, so that position must be unchanged by the second add.
            meta.bookmarks = new List<BookmarkInfo> { meta.bookmarks.First(bookmark => bookmark.position == writingPosition) };
            // From offset 0, GoToBookmark is expected to move the caret to the remaining bookmark.
            // This is checked by comparing SelectionStart with writingPosition.
            editor.Select(0, 0);
            GoToBookmark();
            string nextSpeech = status.AccessibleName;
            string nextVisual = targetLabel.Text;
            string nextFocused = editor.AccessibleName;
            int movedPosition = editor.SelectionStart;
            DeleteBookmark();
            string deleteSpeech = status.AccessibleName;
            string deleteVisual = targetLabel.Text;
            string deleteFocused = editor.AccessibleName;
            StringBuilder report = new StringBuilder();
            report.AppendLine("F6Speech=" + addSpeech);
            report.AppendLine("F6Visual=" + addVisual);
            report.AppendLine("F6FocusedSpeech=" + addFocused);
            report.AppendLine("F6BookmarkPosition=" + writingPosition);
            report.AppendLine("F7Speech=" + duplicateSpeech);
            report.AppendLine("F7Visual=" + duplicateVisual);
            report.AppendLine("F7FocusedSpeech=" + duplicateFocused);
            report.AppendLine("F7BookmarkCount=" + countAfterDuplicate);
            report.AppendLine("F8Speech=" + nextSpeech);
            report.AppendLine("F8Visual=" + nextVisual);
            report.AppendLine("F8FocusedSpeech=" + nextFocused);
            report.AppendLine("F8MovedToBookmark=" + (movedPosition == writingPosition));
            report.AppendLine("F9Speech=" + deleteSpeech);
            report.AppendLine("F9Visual=" + deleteVisual);
            report.AppendLine("F9FocusedSpeech=" + deleteFocused);
            report.AppendLine("F9BookmarkCount=" + meta.bookmarks.Count);
            // True only if every action produced identical text in the status speech, the visible
            // target label and the focused editor name, so each result is both visible and spoken.
            report.AppendLine("AllFeedbackVisibleAndSpoken=" + (addSpeech == addVisual && addSpeech == addFocused && duplicateSpeech == duplicateVisual && duplicateSpeech == duplicateFocused && nextSpeech == nextVisual && nextSpeech == nextFocused && deleteSpeech == deleteVisual && deleteSpeech == deleteFocused));
            return report.ToString();
        }

        /// <summary>
        /// modified is cleared first so the report's sample text is treated as unchanged when Close
        /// runs the closing handler.
        /// </summary>
        public void CloseAfterReport() { modified = false; Close(); }

        public void PrepareWebHeadingDemo()
        {
            // Loads a first line marked as a level-1 heading, followed by a plain paragraph, as a
            // prepared document rather than a report.
            loading = true;
            editor.Clear();
            editor.Text = "Naslov testa\r\nOdlomak teksta.";
            meta = new DocumentMeta();
            editor.ZoomFactor = 1f;
            // The heading covers exactly the first line ("Naslov testa", 12 characters), with size
            // taken from WriterFormatting.HeadingSize(1).
            meta.headings.Add(new HeadingInfo { start = 0, length = "Naslov testa".Length, level = 1, font = "Arial", size = WriterFormatting.HeadingSize(1), lineSpacing = 1.5f, alignment = "left" });
            ApplyStoredHeadingFormatting();
            previousText = editor.Text;
            previousLength = editor.TextLength;
            loading = false;
            // modified is cleared after the text is loaded, so the title shows no asterisk when
            // UpdateTitle runs.
            modified = false;
            UpdateTitle();
            UpdateStatus();
        }

        public string BuildAnnotationFeatureReport()
        {
            loading = true;
            editor.Text = "Ovo je rečenica s komentarom. Ovo je rečenica s fusnotom.";
            meta = new DocumentMeta();
            editor.ZoomFactor = 1f;
            // The comment spans the whole phrase "rečenica s komentarom", while the footnote below
            // is anchored to just the first character of its phrase.
            int commentStart = editor.Text.IndexOf("rečenica s komentarom");
            var comment = new NoteInfo { id = 1, start = commentStart, length = "rečenica s komentarom".Length, anchor = "Ovo je rečenica s komentarom.", text = "Provjerite ovu tvrdnju.", replies = new List<string>() };
            meta.comments.Add(comment);
            int footnoteStart = editor.Text.IndexOf("rečenica s fusnotom");
            meta.footnotes.Add(new NoteInfo { id = 1, start = footnoteStart, length = 1, anchor = "Ovo je rečenica s fusnotom.", text = "Izvor je naveden u bibliografiji.", replies = new List<string>() });
            previousLength = editor.TextLength;
            previousText = editor.Text;
            loading = false;
            StringBuilder report = new StringBuilder();
            // The caret is placed two characters into the commented phrase. Both last-announced
            // markers are reset to -1, so the next tick treats the comment as new.
            editor.Select(commentStart + 2, 0);
            lastCommentAnnouncement = lastFootnoteAnnouncement = -1;
            AnnotationTimerTick(null, EventArgs.Empty);
            report.AppendLine("CommentAnnouncement=" + status.AccessibleName);
            // The second tick runs without a reset, recording what is spoken when the caret stays
            // on an already announced comment.
            AnnotationTimerTick(null, EventArgs.Empty);
            report.AppendLine("RepeatedCommentAnnouncement=" + status.AccessibleName);
            // After a reply is added, only the comment marker is reset, so the next tick announces
            // the comment again and the reply is included.
            comment.replies.Add("Tvrdnja je provjerena.");
            lastCommentAnnouncement = -1;
            AnnotationTimerTick(null, EventArgs.Empty);
            report.AppendLine("ReplyAnnouncement=" + status.AccessibleName);
            editor.Select(footnoteStart + 2, 0);
            lastCommentAnnouncement = lastFootnoteAnnouncement = -1;
            AnnotationTimerTick(null, EventArgs.Empty);
            report.AppendLine("FootnoteAnnouncement=" + status.AccessibleName);
            // Selection mode is toggled on at offset 0, the caret moves to 4, and it is toggled
            // off. The report then shows the resulting selection length and its announcement.
            editor.Select(0, 0);
            ToggleSelectionMode();
            editor.Select(4, 0);
            ToggleSelectionMode();
            report.AppendLine("SelectionLength=" + editor.SelectionLength);
            report.AppendLine("SelectionAnnouncement=" + status.AccessibleName);
            report.AppendLine("ContextCommentAvailable=" + (FindNoteAt(commentStart, true) != null));
            report.AppendLine("ContextFootnoteAvailable=" + (FindNoteAt(footnoteStart, false) != null));
            // Deleting the whole commented text shows whether the comment is removed with it.
            editor.Select(commentStart, comment.length);
            editor.SelectedText = "";
            report.AppendLine("CommentsAfterTextDeletion=" + meta.comments.Count);
            // The footnote phrase is searched again because the earlier deletion shifted every
            // later offset.
            int stillPresentFootnoteStart = editor.Text.IndexOf("rečenica s fusnotom");
            editor.Select(stillPresentFootnoteStart, "rečenica s fusnotom".Length);
            editor.SelectedText = "";
            report.AppendLine("FootnotesAfterTextDeletion=" + meta.footnotes.Count);
            return report.ToString();
        }

        public string BuildSemanticFeatureReport()
        {
            loading = true;
            editor.Clear();
            // A form feed separates page one from page two. The heading covers "Prvi naslov", and
            // page numbers start on page 2, counting from 1.
            editor.Text = "Prvi naslov\r\nTekst prve stranice.\f" + "Tekst druge stranice.\r\n";
            meta = new DocumentMeta();
            editor.ZoomFactor = 1f;
            meta.headings.Add(new HeadingInfo { start = 0, length = "Prvi naslov".Length, level = 1, font = settings.defaultFont, size = 18 });
            meta.pageNumbers = new PageNumberSettings { enabled = true, startPage = 2, startNumber = 1, vertical = "bottom", horizontal = "center", format = "arabic" };
            // The 2×2 table is appended as RTF at the end. Its recorded range runs from the old
            // text length to the new one, so the length is whatever the RTF insertion added.
            int tableStart = editor.TextLength;
            editor.Select(tableStart, 0);
            editor.SelectedRtf = DocumentFeatureTools.TableRtf(2, 2, new List<IList<string>> { (IList<string>)new List<string>(), new List<string>() }, settings.defaultFont, settings.defaultSize);
            meta.tables.Add(new TableInfo { start = tableStart, length = editor.TextLength - tableStart, rows = 2, columns = 2, caption = "Tablica 1" });
            previousText = editor.Text;
            previousLength = editor.TextLength;
            loading = false;
            // The page map is rebuilt after loading is cleared and after the table is in place, so
            // page lookups below see the final text.
            RefreshPageMap();
            StringBuilder report = new StringBuilder();
            // After each programmatic Select, the selection handler is invoked directly so the
            // accessible name, description and status are recomputed for that caret before being
            // read. The three positions checked are inside the heading, at the start of page two
            // and at the table.
            editor.Select(2, 0);
            EditorSelectionChanged(null, EventArgs.Empty);
            report.AppendLine("HeadingAccessibleName=" + editor.AccessibleName);
            report.AppendLine("HeadingAccessibleDescription=" + editor.AccessibleDescription);
            int secondPageStart = editor.Text.IndexOf('\f') + 1;
            editor.Select(secondPageStart, 0);
            EditorSelectionChanged(null, EventArgs.Empty);
            report.AppendLine("NumberedPageAnnouncement=" + status.AccessibleName);
            editor.Select(tableStart, 0);
            EditorSelectionChanged(null, EventArgs.Empty);
            report.AppendLine("TableAccessibleName=" + editor.AccessibleName);
            report.AppendLine("TableAccessibleDescription=" + editor.AccessibleDescription);
            return report.ToString();
        }

        public string BuildTextFormattingFeatureReport()
        {
            // The editor is made visible and focused before keystrokes are simulated, so the key
            // handler runs against an active editor.
            editor.Visible = true;
            editor.Focus();
            loading = true;
            editor.Clear();
            meta = new DocumentMeta();
            editor.ZoomFactor = 1f;
            previousText = "";
            previousLength = 0;
            loading = false;
            // If spaced writing is already on, it is switched off first, so the following toggle
            // always turns it on from a known state.
            if (spacedWriting) ToggleSpacedWriting();
            ToggleSpacedWriting();
            bool checkedWhileSpacedWriting = spacedWriting;
            // The keys A, B, space, C and a period are passed through EditorKeyPress, so the
            // captured text shows how spaced writing rewrote them.
            foreach (char character in new[] { 'A', 'B', ' ', 'C', '.' })
                EditorKeyPress(editor, new KeyPressEventArgs(character));
            string spacedText = editor.Text;
            ToggleSpacedWriting();
            bool checkedAfterSpacedWriting = spacedWriting;
            // After spaced writing is turned off, D is inserted directly, showing whether plain
            // insertion is unaffected.
            editor.SelectedText = "D";
            string textAfterSpacedWriting = editor.Text;
            // The whole text is justified, then read back from offset 0. The style toggles that
            // follow act on this full selection.
            editor.SelectAll();
            RichTextFormatting.SetParagraphAlignment(editor, "justify");
            string paragraphAlignment = RichTextFormatting.GetParagraphAlignment(editor, 0);
            // Italic is toggled twice to check both the on and the off announcement. Bold and
            // underline are then toggled once each, so the final font is expected to be bold and
            // underlined but not italic.
            ToggleTextStyle(FontStyle.Italic);
            string italicOnAnnouncement = status.AccessibleName;
            bool italicOn = editor.SelectionFont != null && editor.SelectionFont.Italic;
            ToggleTextStyle(FontStyle.Italic);
            string italicOffAnnouncement = status.AccessibleName;
            bool italicOff = editor.SelectionFont != null && !editor.SelectionFont.Italic;
            ToggleTextStyle(FontStyle.Bold);
            string boldAnnouncement = status.AccessibleName;
            ToggleTextStyle(FontStyle.Underline);
            string underlineAnnouncement = status.AccessibleName;
            Font finalFontState = editor.SelectionFont;
            // The RTF is captured before Clear, so the bold and underline checks test the saved
            // markup and not only the font object.
            string rtf = editor.Rtf;
            editor.Clear();
            // An empty editor with the default regular font and italic toggled on and no selection
            // tests whether the next typed character (X) comes out italic.
            editor.SelectionFont = SafeFont(settings.defaultFont, settings.defaultSize, FontStyle.Regular);
            ToggleTextStyle(FontStyle.Italic);
            editor.SelectedText = "X";
            editor.Select(0, 1);
            Font typedWhileToggleOn = editor.SelectionFont;
            StringBuilder report = new StringBuilder();
            report.AppendLine("SpacedText=" + spacedText);
            report.AppendLine("TextAfterOff=" + textAfterSpacedWriting);
            report.AppendLine("CheckedWhileOn=" + checkedWhileSpacedWriting);
            report.AppendLine("CheckedWhileOff=" + checkedAfterSpacedWriting);
            report.AppendLine("ParagraphAlignment=" + paragraphAlignment);
            report.AppendLine("ItalicOn=" + italicOn);
            report.AppendLine("ItalicOnAnnouncement=" + italicOnAnnouncement);
            report.AppendLine("ItalicOffAfterSecondToggle=" + italicOff);
            report.AppendLine("ItalicOffAnnouncement=" + italicOffAnnouncement);
            report.AppendLine("BoldOn=" + (finalFontState != null && finalFontState.Bold));
            report.AppendLine("BoldAnnouncement=" + boldAnnouncement);
            report.AppendLine("UnderlineOn=" + (finalFontState != null && finalFontState.Underline));
            report.AppendLine("UnderlineAnnouncement=" + underlineAnnouncement);
            report.AppendLine("WriterRtfHasBold=" + rtf.Contains(@"\b"));
            report.AppendLine("WriterRtfHasUnderline=" + rtf.Contains(@"\ul"));
            report.AppendLine("TypedAfterItalicToggleIsItalic=" + (typedWhileToggleOn != null && typedWhileToggleOn.Italic));
            return report.ToString();
        }

        public string BuildHeadingStyleFeatureReport()
        {
            loading = true;
            editor.Clear();
            editor.Text = "Prvi naslov\r\nObičan tekst.";
            // The heading is applied to a 5-character selection starting at offset 2 inside "Prvi
            // naslov". The recorded start and length show what range AddHeading actually stored.
            meta = new DocumentMeta();
            editor.ZoomFactor = 1f;
            previousText = editor.Text;
            previousLength = editor.TextLength;
            loading = false;
            string originalText = editor.Text;
            editor.Select(2, 5);
            AddHeading(2);
            // Single throws unless AddHeading produced exactly one heading.
            HeadingInfo heading = meta.headings.Single();
            editor.Select(heading.start, heading.length);
            // SelectionFont is null when the range holds mixed fonts, which the size line reports
            // as "mixed".
            Font headingFont = editor.SelectionFont;
            string title = L.T("Test", "Test", "Test");
            // HTML is built from the live editor and meta, so finding "<h2 " shows that the
            // level-2 heading survives export.
            string html = HtmlDocumentCodec.Build(editor, meta, settings.language, title);
            StringBuilder report = new StringBuilder();
            report.AppendLine("EditorEngine=Windows Forms RichTextBox");
            // An ordinal comparison confirms that AddHeading changed only formatting, never the
            // characters.
            report.AppendLine("TextUnchanged=" + string.Equals(originalText, editor.Text, StringComparison.Ordinal));
            report.AppendLine("HeadingCount=" + meta.headings.Count);
            report.AppendLine("HeadingStart=" + heading.start);
            report.AppendLine("HeadingLength=" + heading.length);
            report.AppendLine("HeadingLevel=" + heading.level);
            report.AppendLine("HeadingBold=" + (headingFont != null && headingFont.Bold));
            // Invariant culture keeps the decimal point fixed, so a size prints as 14.5 on every
            // system rather than 14,5.
            report.AppendLine("HeadingSize=" + (headingFont == null ? "mixed" : headingFont.Size.ToString(global::System.Globalization.CultureInfo.InvariantCulture)));
            report.AppendLine("HtmlHasH2=" + html.Contains("<h2 "));
            report.AppendLine("Announcement=" + status.AccessibleName);
            return report.ToString();
        }
    }
}
