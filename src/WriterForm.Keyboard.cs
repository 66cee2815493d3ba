/*
 * Handles the main form's editing commands: find and replace, editing the whole document as HTML,
 * drawing page boundary markers, and the read, focus and full-screen toggles. ProcessCmdKey is the
 * one keyboard entry point, and the order of its checks decides which handler wins a key. Shift+Up
 * and Shift+Down selection does not use the RichTextBox's own line walk: ExactLineEndpoint finds
 * line ends in the text string, and the lineSelectionAnchor and lineSelectionActive fields carry
 * the selection from one key press to the next. Any other navigation key in the editor resets
 * those two fields.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace WriterApp
{
    internal sealed partial class WriterForm : AccessibleForm
    {
        /// <summary>
        /// Fills the given box for printing. Markdown documents are rendered and return the
        /// DocumentMeta that Render produces. Other documents get a copy of the editor's RTF and
        /// return the form's own meta object.
        /// </summary>
        private DocumentMeta PreparePrintableDocument(RichTextBox printable)
        {
            if (meta.markdown)
            {
                return Markdown().Render(printable, meta);
            }

            printable.Rtf = editor.Rtf;
            return meta;
        }

        private void ShowFind(bool replace)
        {
            // Only one find dialog is kept: a live one is closed before a new one is made with the
            // requested mode. A disposed one is simply replaced.
            if (findDialog != null && !findDialog.IsDisposed)
            {
                findDialog.Close();
            }
            // The dialog gets the editor itself plus two callbacks, so it moves the selection
            // directly. It opens modeless and owned by this form.
            findDialog = new FindReplaceDialog(editor, replace, FocusWritingArea, AnnounceFromEditor);
            findDialog.Show(this);
        }

        private void FindNext()
        {
            // Reuses an open dialog so the last search continues. With no dialog open, it falls
            // back to opening one in find-only mode.
            if (findDialog != null && !findDialog.IsDisposed)
            {
                findDialog.FindNext();
            }
            else
            {
                ShowFind(false);
            }
        }

        private void ShowHtmlCode()
        {
            // Title fallback order: project title, then the file name without its extension, then
            // a localized default for unsaved documents.
            string title = !string.IsNullOrWhiteSpace(meta.projectTitle)
                ? meta.projectTitle
                : !string.IsNullOrEmpty(currentPath)
                    ? Path.GetFileNameWithoutExtension(currentPath)
                    : L.T("Novi Writepad dokument", "Novi Writepad dokument", "New Writepad document");
            string html = HtmlDocumentCodec.Build(editor, meta, settings.language, title);
            string edited = HtmlCodeDialog.Show(this, html);
            // A null result means the dialog was cancelled and nothing changes.
            if (edited == null)
            {
                FocusWritingArea();
                return;
            }

            // Snapshot taken before any change. oldRtf is what the catch block puts back.
            string oldText = editor.Text;
            string oldRtf = editor.Rtf;
            try
            {
                loading = true;
                HtmlApplyResult result;
                // Parsing goes into a separate box first. If Apply throws, the editor still holds
                // its old content, and the using block disposes the scratch box either way.
                using (RichTextBox parsed = new WordTextBox())
                {
                    result = HtmlDocumentCodec.Apply(parsed, edited);
                    editor.Rtf = parsed.Rtf;
                }
                loading = false;
                // Headings are emptied before UpdateMetadataForEdit and replaced with the parsed
                // list right after. So result.Headings always ends up as the stored heading list,
                // whatever the call does to headings.
                meta.headings.Clear();
                UpdateMetadataForEdit(oldText, editor.Text);
                meta.headings = result.Headings;
                // A blank title in the HTML keeps the existing project title.
                if (!string.IsNullOrWhiteSpace(result.Title))
                {
                    meta.projectTitle = result.Title;
                }
                ApplyStoredHeadingFormatting();
                // previousText and previousLength are set to the new content, so the next edit is
                // compared against the applied HTML and not the old text.
                previousText = editor.Text;
                previousLength = editor.TextLength;
                modified = true;
                RefreshPageMap();
                UpdateTitle();
                UpdateStatus();
                LoadSemanticHtml(edited);
                Announce(L.T("HTML kod je primijenjen.", "HTML kod je primenjen.", "The HTML code was applied."));
            }
            catch (Exception ex)
            {
                // Any exception from the apply steps restores the saved RTF. loading is raised
                // around that assignment, just as in the try block.
                loading = true;
                editor.Rtf = oldRtf;
                loading = false;
                previousText = editor.Text;
                previousLength = editor.TextLength;
                AccessibleDialog.Alert(this, L.T("Pogreška HTML koda", "Greška HTML koda", "HTML code error"), ex.Message);
            }
            FocusWritingArea();
        }

        private void LayoutEditor()
        {
            LayoutDocumentPages();
        }

        private void ClearPageMarkers()
        {
            // Each marker is removed from the canvas before it is disposed. The list is then
            // emptied, so calling this twice is harmless.
            foreach (Panel marker in pageMarkers)
            {
                canvas.Controls.Remove(marker);
                marker.Dispose();
            }
            pageMarkers.Clear();
        }

        private void UpdatePageMarkers()
        {
            ClearPageMarkers();
            // With fewer than two pages there is no boundary to mark. Without an editor handle,
            // GetPositionFromCharIndex cannot report positions.
            if (pageMap == null || pageMap.Count < 2 || !editor.IsHandleCreated)
            {
                return;
            }

            // Page indicators occupy their own line gap. The adjacent line is
            // never covered, preventing the indicator from becoming text.
            for (int i = 1; i < pageMap.Starts.Count; i++)
            {
                // Starts[0] is the first page and has no boundary above it, so the loop starts at
                // 1. The marker name uses i + 1: the boundary before Starts[1] is announced as
                // page boundary 2.
                int localY = editor.GetPositionFromCharIndex(pageMap.Starts[i]).Y;
                // localY is relative to the editor. Adding editor.Top places the marker in canvas
                // coordinates. Example: localY 300 gives Top + 298, and localY 0 is clamped to Top
                // + 1.
                int y = editor.Top + Math.Max(1, localY - 2);
                // The marker is painted in the canvas colour, disabled and out of the tab order,
                // so it shows as a gap and cannot take focus. BringToFront draws it over the
                // editor.
                Panel marker = new Panel
                {
                    Left = editor.Left,
                    Top = y,
                    Width = editor.Width,
                    Height = 4,
                    BackColor = canvas.BackColor,
                    Enabled = false,
                    TabStop = false,
                    AccessibleName = L.T("Granica stranice ", "Granica stranice ", "Page boundary ") + (i + 1)
                };
                canvas.Controls.Add(marker);
                marker.BringToFront();
                pageMarkers.Add(marker);
            }
        }

        private void ToggleReadMode()
        {
            // readMode drives both the RichTextBox and the web view through SetWebReadOnly. Escape
            // in ProcessCmdKey calls this method again to leave read mode.
            readMode = !readMode;
            editor.ReadOnly = readMode;
            SetWebReadOnly();
            Announce(readMode
                ? L.T("Način čitanja uključen. Escape ga isključuje.", "Režim čitanja je uključen. Escape ga isključuje.", "Read mode on. Press Escape to turn it off.")
                : L.T("Način čitanja isključen.", "Režim čitanja je isključen.", "Read mode off."));
            FocusWritingArea();
        }

        private void ToggleFocus()
        {
            // Focus mode only hides the menu and the status bar. Escape leaves it by returning
            // focus to the writing area.
            focusMode = !focusMode;
            menu.Visible = !focusMode;
            status.Visible = !focusMode;
            Announce(focusMode ? L.T("Način fokusa. Escape za izlaz.", "Režim fokusa. Escape za izlaz.", "Focus mode. Press Escape to exit.") : L.T("Način fokusa isključen.", "Režim fokusa je isključen.", "Focus mode off."));
            FocusWritingArea();
        }

        private void ToggleFullScreen()
        {
            // The current state comes from the border style, not from a stored flag. Leaving full
            // screen always restores a sizable, normal window, not the earlier window state.
            bool leavingFullScreen = FormBorderStyle == FormBorderStyle.None;
            FormBorderStyle = leavingFullScreen ? FormBorderStyle.Sizable : FormBorderStyle.None;
            WindowState = leavingFullScreen ? FormWindowState.Normal : FormWindowState.Maximized;
        }

        protected override void WndProc(ref Message m)
        {
            const int WM_SYSCOMMAND = 0x0112;

            // The system menu request raised by Alt alone is redirected to the
            // form's own menu bar activation.
            if (m.Msg == WM_SYSCOMMAND && ((long)m.WParam & 0xFFF0L) == 0xF100L && m.LParam == IntPtr.Zero)
            {
                // BeginInvoke runs the menu activation after this message returns. Returning
                // without base.WndProc stops Windows from handling the request itself.
                BeginInvoke(new MethodInvoker(ActivateMenuBar));
                return;
            }

            base.WndProc(ref m);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == (Keys.Alt | Keys.F4))
            {
                // menuAltDown is cleared before closing, so a pending Alt state is not acted on
                // during shutdown.
                menuAltDown = false;
                Close();
                return true;
            }
            if (keyData == (Keys.Control | Keys.G))
            {
                GoToLine();
                return true;
            }
            if (keyData == (Keys.Control | Keys.Shift | Keys.G))
            {
                GoToPage();
                return true;
            }
            // The checks run in order and the first handler that returns true consumes the key.
            // Go-to-line and go-to-page therefore override table, transcript, voice-input and
            // writing shortcuts, and those four override everything below.
            if (editor.Focused && HandleTableNavigation(keyData)) return true;
            if (HandleTranscriptKey(keyData)) return true;
            if (HandleVoiceInputKey(keyData)) return true;
            if (HandleWritingShortcut(keyData)) return true;
            Keys key = keyData & Keys.KeyCode;

            // A lone Alt press arriving here opens the menu bar, the same result as the
            // system-command redirect in WndProc.
            if (keyData == Keys.Menu || keyData == Keys.LMenu)
            {
                ActivateMenuBar();
                return true;
            }

            // Mnemonics are deliberately applied to the top-level commands only;
            // arrow keys and incremental letter search remain untouched inside
            // submenus. Alt held by a screen reader shortcut does not steal
            // modified commands such as Control+I.
            if ((keyData & Keys.Alt) == Keys.Alt && (keyData & (Keys.Control | Keys.Shift)) == Keys.None &&
                key >= Keys.A && key <= Keys.Z)
            {
                // Keys.A to Keys.Z are consecutive values, so the offset gives the letter.
                // Example: Alt+F gives 'A' + 5, which is 'F'.
                ActivateMenuMnemonic((char)('A' + ((int)key - (int)Keys.A)));
                return true;
            }
            if (keyData == (Keys.Control | Keys.Shift | Keys.P))
            {
                ShowApplicationSettings();
                return true;
            }
            if (keyData == (Keys.Control | Keys.Oemplus) || keyData == (Keys.Control | Keys.Add))
            {
                ChangeAccessibleFont(1);
                return true;
            }
            if (keyData == (Keys.Control | Keys.OemMinus) || keyData == (Keys.Control | Keys.Subtract))
            {
                ChangeAccessibleFont(-1);
                return true;
            }
            if (keyData == (Keys.Control | Keys.Shift | Keys.Oemplus) || keyData == (Keys.Control | Keys.Shift | Keys.Add))
            {
                ChangeAccessibleFont(0);
                return true;
            }
            if (keyData == (Keys.Control | Keys.Enter))
            {
                // Returning false outside the editor leaves Control+Enter to other controls, for
                // example a dialog default button.
                if (!editor.Focused) return false;
                InsertPageBreak();
                return true;
            }
            if (keyData == Keys.F1)
            {
                ShowHelp();
                return true;
            }
            // Alt+F1 counts only when the high bit of the right Alt key's state is clear, so a
            // right Alt held with F1 is not taken for this shortcut.
            if (keyData == (Keys.Alt | Keys.F1) && (GetAsyncKeyState(Keys.RMenu) & 0x8000) == 0)
            {
                ShowAccessibilityWindow(); return true;
            }
            if (keyData == (Keys.Control | Keys.N))
            {
                NewDocument(true); return true;
            }
            if (keyData == (Keys.Control | Keys.O))
            {
                ChooseOpenFile(); return true;
            }
            if (keyData == (Keys.Shift | Keys.Control | Keys.N))
            {
                NewDocument(true); return true;
            }
            if (keyData == (Keys.Shift | Keys.Control | Keys.O))
            {
                ChooseOpenFile(); return true;
            }
            if (keyData == (Keys.Shift | Keys.Control | Keys.T))
            {
                OpenTextTranscript(); return true;
            }
            if (keyData == (Keys.Alt | Keys.Shift | Keys.S))
            {
                MergeTextFiles(); return true;
            }
            if (keyData == (Keys.Control | Keys.P))
            {
                PrintDocument(); return true;
            }
            if (keyData == (Keys.Shift | Keys.Control | Keys.I))
            {
                OpenAdditionalDocument(); return true;
            }
            if (keyData == (Keys.Control | Keys.F6))
            {
                CycleReviewDocuments(); return true;
            }
            if (keyData == (Keys.Shift | Keys.Control | Keys.F4))
            {
                CloseReviewDocument(); return true;
            }
            if (keyData == (Keys.Control | Keys.S))
            {
                SaveTextDocument(false); return true;
            }
            if (keyData == (Keys.Shift | Keys.Control | Keys.S))
            {
                SaveTextDocument(true); return true;
            }
            if (keyData == (Keys.Control | Keys.W))
            {
                CloseCurrentDocument(); return true;
            }
            if (keyData == (Keys.Control | Keys.Z))
            {
                UndoDocument(); return true;
            }
            if (keyData == (Keys.Control | Keys.C))
            {
                CopySelectionToClipboard();
                return true;
            }
            if (keyData == (Keys.Control | Keys.V))
            {
                PastePlainText(); return true;
            }
            if (keyData == (Keys.Control | Keys.M))
            {
                ToggleSelectionMode(); return true;
            }
            if (keyData == (Keys.Control | Keys.Shift | Keys.F3))
            {
                FindNext();
                return true;
            }
            if (keyData == (Keys.Control | Keys.F5))
            {
                InsertDateAndTime();
                return true;
            }
            // While the menu has focus or a dropdown is open, Escape goes to the default handling
            // so the menu closes. The writing area's Escape action is not run in that case.
            if (keyData == Keys.Escape && (((Control)menu).ContainsFocus || menu.Items.OfType<ToolStripMenuItem>().Any(x => x.DropDown.Visible)))
            {
                return base.ProcessCmdKey(ref msg, keyData);
            }
            if (keyData == Keys.Escape)
            {
                // Escape leaves read mode if it is on. Otherwise it just returns focus to the
                // writing area.
                if (readMode) ToggleReadMode(); else FocusWritingArea();
                return true;
            }
            if (keyData == Keys.F2)
            {
                ShowTextCounts();
                return true;
            }
            if (keyData == Keys.F3)
            {
                ShowLinePosition();
                return true;
            }
            if (keyData == Keys.F4)
            {
                SetWritingGoal();
                return true;
            }
            if (keyData == Keys.F5)
            {
                UseBookmarkShortcut();
                return true;
            }
            if (keyData == Keys.F6)
            {
                AddBookmark(false);
                return true;
            }
            if (keyData == Keys.F7)
            {
                GoToBookmark(); return true;
            }
            if (keyData == Keys.F8)
            {
                DeleteBookmark(); return true;
            }
            // Shift+Up and Shift+Down, and plain Up and Down in selection mode, are consumed here.
            // They never reach the navigation branch below.
            if (editor.Focused && HandleExactLineSelection(keyData))
            {
                return true;
            }

            if (editor.Focused && IsDocumentNavigationKey(keyData))
            {
                // Any other caret movement ends the tracked line selection, so the next Shift+Up
                // or Shift+Down takes a fresh anchor from the current selection. The key is still
                // passed to base, so the RichTextBox moves the caret itself.
                ResetLineSelectionTracking();
                if (keyData == (Keys.Control | Keys.Home))
                {
                    typingSoundPlayer.PlayDocumentBoundary(true);
                }
                else if (keyData == (Keys.Control | Keys.End))
                {
                    typingSoundPlayer.PlayDocumentBoundary(false);
                }
                return base.ProcessCmdKey(ref msg, keyData);
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private bool HandleExactLineSelection(Keys keyData)
        {
            Keys key = keyData & Keys.KeyCode;
            Keys modifiers = keyData & Keys.Modifiers;
            bool selectByLine = modifiers == Keys.Shift && (key == Keys.Up || key == Keys.Down);
            bool continueSelection = selectionMode && modifiers == Keys.None &&
                                     (key == Keys.Up || key == Keys.Down);
            // Only two cases are handled: Shift with Up or Down, and bare Up or Down while
            // selectionMode is on. Any other key combination returns false.
            if (!selectByLine && !continueSelection) return false;

            int direction = key == Keys.Down ? 1 : -1;
            // In selection mode a plain arrow drops the selection and puts the caret at the next
            // line start in that direction.
            if (continueSelection)
            {
                ResetLineSelectionTracking();
                int caretTarget = ExactLineEndpoint(editor.Text, editor.SelectionStart, direction);
                editor.Select(caretTarget, 0);
                return true;
            }

            // A negative anchor means no line selection is in progress. An existing selection is
            // oriented so the end that moves is the one in the key's direction. Example: start 10,
            // length 5, Shift+Down gives anchor 10 and active end 15. Shift+Up gives anchor 15 and
            // active end 10.
            if (lineSelectionAnchor < 0)
            {
                if (editor.SelectionLength == 0)
                {
                    lineSelectionAnchor = lineSelectionActive = editor.SelectionStart;
                }
                else if (direction > 0)
                {
                    lineSelectionAnchor = editor.SelectionStart;
                    lineSelectionActive = editor.SelectionStart + editor.SelectionLength;
                }
                else
                {
                    lineSelectionAnchor = editor.SelectionStart + editor.SelectionLength;
                    lineSelectionActive = editor.SelectionStart;
                }
            }

            // Always evaluate the endpoint from the document model. Holding
            // Shift and advancing by character must not trigger RichTextBox's
            // Shift+Down/Up COM selection walk on very large files.
            lineSelectionActive = ExactLineEndpoint(editor.Text, lineSelectionActive, direction);
            // Min and Abs let the active end cross over the anchor. Example: anchor 20 and active
            // end 8 select from 8 with length 12.
            editor.Select(Math.Min(lineSelectionAnchor, lineSelectionActive),
                Math.Abs(lineSelectionActive - lineSelectionAnchor));
            return true;
        }

        private static int ExactLineEndpoint(string text, int position, int direction)
        {
            // Null text counts as empty, and the position is clamped into 0 to text.Length, so the
            // indexing below cannot go out of range.
            text = text ?? "";
            position = Math.Max(0, Math.Min(position, text.Length));

            if (direction > 0)
            {
                for (int i = position; i < text.Length; i++)
                {
                    // Going down returns the index just past the first line end at or after
                    // position. \r\n, a lone \r, \n and the form feed \f each count as a line end.
                    // Example: in "ab\r\ncd", position 1 returns 4, the start of "cd". With no
                    // line end left, the result is text.Length.
                    if (text[i] == '\r')
                    {
                        return i + 1 < text.Length && text[i + 1] == '\n' ? i + 2 : i + 1;
                    }
                    if (text[i] == '\n' || text[i] == '\f')
                    {
                        return i + 1;
                    }
                }
                return text.Length;
            }

            int start = position;
            // Going up first finds the start of the current line by stepping back until a line-end
            // character comes before the position.
            while (start > 0 && text[start - 1] != '\r' && text[start - 1] != '\n' && text[start - 1] != '\f')
            {
                start--;
            }

            // When the caret is already at a boundary it moves to the line
            // above, matching ordinary single-line movement in other editors.
            if (start < position)
            {
                return start;
            }

            // From a line start, the single line end before it is skipped, and a \r\n pair counts
            // as one boundary. The scan then goes back to the start of that line.
            // Example: in "ab\r\ncd", position 4 skips to 2 and returns 0.
            int previousLineEnd = start;
            if (previousLineEnd > 0)
            {
                previousLineEnd -= previousLineEnd > 1 && text[previousLineEnd - 1] == '\n' && text[previousLineEnd - 2] == '\r' ? 2 : 1;
            }
            int previousLineStart = previousLineEnd;
            while (previousLineStart > 0 &&
                   text[previousLineStart - 1] != '\r' && text[previousLineStart - 1] != '\n' && text[previousLineStart - 1] != '\f')
            {
                previousLineStart--;
            }
            return previousLineStart;
        }

        private void ResetLineSelectionTracking()
        {
            // -1 is the "no selection in progress" value that HandleExactLineSelection checks
            // through the anchor.
            lineSelectionAnchor = lineSelectionActive = -1;
        }

        private static bool IsDocumentNavigationKey(Keys keyData)
        {
            Keys key = keyData & Keys.KeyCode;
            Keys modifiers = keyData & Keys.Modifiers;
            // Only Control and Shift may be held with these keys. Any Alt combination is not
            // counted as navigation.
            if ((modifiers & ~(Keys.Control | Keys.Shift)) != Keys.None) return false;
            return key == Keys.Up || key == Keys.Down || key == Keys.Left || key == Keys.Right ||
                   key == Keys.Home || key == Keys.End || key == Keys.PageUp || key == Keys.PageDown;
        }

        private void ToggleAudioFocus()
        {
            // A hidden pane is taken to mean no audio was loaded. The user is told this and focus
            // stays in the writing area.
            if (!audioPanel.Visible)
            {
                Announce(L.T("Okno za preslušavanje nije dostupno jer zvuk nije uvezen.", "Okno za preslušavanje nije dostupno jer zvuk nije uvezen.", "The playback pane is unavailable because no audio has been imported."));
                FocusWritingArea();
                return;
            }
            // The same command moves focus back and forth. Inside the pane it returns to the
            // writing area; elsewhere it focuses the play button and reads out the pane's keys.
            if (audioPanel.ContainsFocus)
            {
                FocusWritingArea();
                Announce(L.T("Područje za pisanje.", "Oblast za pisanje.", "Writing area."));
            }
            else
            {
                audioPlayButton.Focus();
                Announce(L.T("Okno za preslušavanje zvuka. Razmaknica reproducira ili pauzira. Strelice lijevo i desno pomiču snimku po pet sekundi dok reprodukcija traje. Strelice gore i dolje mijenjaju glasnoću. F5 se vraća u područje za pisanje.",
                    "Okno za preslušavanje zvuka. Razmaknica reprodukuje ili pauzira. Strelice levo i desno pomeraju snimak po pet sekundi dok reprodukcija traje. Strelice gore i dole menjaju glasnoću. F5 se vraća u oblast za pisanje.",
                    "Audio playback pane. Space plays or pauses. Left and Right arrows move by five seconds while playback is active. Up and Down arrows change volume. F5 returns to the writing area."));
            }
        }

        private string AccessibleHelpCss(string widthRule, string extraRules)
        {
            // Dyslexia mode changes the font, the size and the light background. Dark mode takes
            // priority for the background and also sets the text, panel and link colours.
            string family = settings.dyslexiaMode ? "Verdana" : "Arial";
            string size = settings.dyslexiaMode ? "14pt" : "12pt";
            string background = settings.darkMode ? "#121212" : settings.dyslexiaMode ? "#fffdeb" : "#ffffff";
            string foreground = settings.darkMode ? "#ffffff" : "#111820";
            string panel = settings.darkMode ? "#2d2d2d" : "#eef4f8";
            string link = settings.darkMode ? "#8bd7ff" : "#005a9c";
            // widthRule is pasted into the body rule as a full declaration with no trailing
            // semicolon of its own. extraRules is added as complete rules just before the closing
            // tag.
            return "<style>" +
                "html,body{background:" + background + ";color:" + foreground + "}" +
                "body{font-family:" + family + ",sans-serif;font-size:" + size + ";line-height:1.5;" + widthRule + ";margin:2em auto;padding:0 1em}" +
                "h1{font-size:18pt}h2{font-size:16pt}kbd{border:2px solid " +
                System.Drawing.ColorTranslator.ToHtml(AccessibilityVisuals.BorderColor) +
                ";border-radius:.2em;padding:.1em .35em;background:" + panel + ";color:" + foreground + "}" +
                "a{color:" + link + "}a:focus,:focus-visible{outline:3px solid #ffbf47;outline-offset:3px}" + extraRules +
                "</style>";
        }
    }
}
