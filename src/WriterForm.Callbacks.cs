/*
 * Runs a hidden test window with a Croatian interface. The test checks the transcript and
 * voice-input submenus and their shortcuts, confirms that recognized speech and transcripts land
 * at the caret, and checks that language and timestamp choices are saved at once. The same partial
 * class holds the helper that places a transcript as its own paragraphs, and handlers that keep
 * layout, status and the recovery copy current while the window lives. It also holds a
 * worker-thread add-on download that hands its result back to the form thread. Small predicates
 * and selectors serve as LINQ callbacks over menus, dialogs, buttons and revisions.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;

namespace WriterApp {
    internal sealed partial class WriterForm : AccessibleForm {
        /// <summary>
        /// Matches an ATX heading line: up to three leading spaces, any number of quote markers,
        /// then one to six hashes captured as group 1, followed by a space, a tab or the line end.
        /// For example, "  &gt; ## Naslov" captures "##", while "#Naslov" and seven hashes do not
        /// match.
        /// </summary>
        private static readonly Regex MarkdownAtxLine = new Regex(@"^ {0,3}(?:> ?)*(#{1,6})(?:[ \t]|$)", RegexOptions.Compiled);
        /// <summary>
        /// Three font styles, usable as distinct visual cues.
        /// </summary>
        private static readonly FontStyle[] CueStyles = { FontStyle.Bold, FontStyle.Italic, FontStyle.Underline };
        /// <summary>
        /// Line spacing multiples offered as choices, from single spacing to triple.
        /// </summary>
        private static readonly float[] LineSpacingChoices = { 1.0f, 1.15f, 1.5f, 2.0f, 2.5f, 3.0f };
        private static readonly string[] HorizontalPositions = { "left", "center", "right" };
        private static readonly string[] whisperOutros = { "hvala što pratite kanal", "hvala što pratite", "hvala na gledanju", "hvala vam na gledanju", "hvala što ste gledali", "pretplatite se na kanal", "thank you for watching", "thanks for watching" };

        private sealed class MergePayload {
            public string Path;
            public string Content;
            public bool IsRtf;
        }

        // Checks the Text transcript submenu, the Voice input submenu and the transcript window.
        internal static string TestTranscriptWindow(string wav) {
            // The using block disposes the form even when a Require call throws. Zero opacity and
            // no taskbar entry keep the window unseen, while Show and DoEvents create it and let
            // queued messages run.
            using (WriterForm f = new WriterForm(null, "hr")) {
                f.ShowInTaskbar = false; f.Opacity = 0;
                f.Show(); Application.DoEvents();
                // The first top-level menu is taken as File; the cast throws if it is not a menu
                // item.
                ToolStripMenuItem file = (ToolStripMenuItem)f.menu.Items[0];
                List<ToolStripItem> all = PandocTests.MenuItems(f.menu.Items).ToList();
                // Single throws when the submenu is missing or appears twice, which fails the test
                // as well.
                ToolStripMenuItem transcript = file.DropDownItems.OfType<ToolStripMenuItem>().Single(x => x.AccessibleName == "Transkript teksta");
                List<string> items = transcript.DropDownItems.OfType<ToolStripMenuItem>().Select(x => x.AccessibleName).ToList();
                // The comparison is exact and ordered, and each accessible name carries its
                // shortcut text.
                WritingTests.Require(items.SequenceEqual(new[] { "Otvori zvučnu datoteku... - Ctrl+Shift+T", "Počni prijepis - Alt+Shift+T", "Jezik govora...", "Odabir transkripcije...", "Vremenske oznake u prijepisu", "Ključ API-ja za servis..." }),
                    "File > Text transcript has the wrong items: " + string.Join(" | ", items));
                WritingTests.Require(transcript.DropDownItems.OfType<ToolStripMenuItem>().All(x => x.DropDownItems.Count == 0 && x.Available),
                    "Spoken language and Choose transcription must open a list, not a submenu, and every item is always there.");
                // The item after the submenu is the Voice input submenu.
                ToolStripMenuItem service = file.DropDownItems[file.DropDownItems.IndexOf(transcript) + 1] as ToolStripMenuItem;
                // The as-cast gives null when the neighbour is a separator or absent, and the
                // empty list keeps the failure message printable.
                List<string> serviceItems = service == null ? new List<string>() :
                    service.DropDownItems.OfType<ToolStripMenuItem>().Select(x => x.AccessibleName).ToList();
                WritingTests.Require(service != null && service.AccessibleName == "Glasovni unos" &&
                        serviceItems.SequenceEqual(new[] { "Počni / završi snimanje govora - Alt+Shift+G", "Jezik govora...", "Servis za prepoznavanje govora..." }) &&
                        ((ToolStripMenuItem)service.DropDownItems[0]).ShortcutKeys == (Keys.Alt | Keys.Shift | Keys.G),
                    "File > Voice input must follow Text transcript with its items: " + string.Join(" | ", serviceItems));
                // Speech is recognized and the text goes to the editor.
                f.editor.Text = "Ana ima psa.";
                // The caret goes to the end so the recognized text is appended.
                f.editor.Select(f.editor.TextLength, 0);
                f.InsertRecognizedSpeech("Pas laje.", null);
                // Whitespace-only speech must add nothing, so the expected text has only the first
                // phrase, with one space before it.
                f.InsertRecognizedSpeech("  ", null);
                WritingTests.Require(f.editor.Text == "Ana ima psa. Pas laje." && !f.voiceRecorder.IsRecording,
                    "Recognized speech must be inserted at the caret with a space before it: " + f.editor.Text);
                // Clears the text and the modified flag so the title shows an unchanged document.
                f.editor.Text = ""; f.modified = false; f.UpdateTitle();
                // The transcript keys and the key of Merge files.
                ToolStripMenuItem ctrlShiftT = transcript.DropDownItems.OfType<ToolStripMenuItem>().First();
                ToolStripMenuItem altShiftT = transcript.DropDownItems.OfType<ToolStripMenuItem>().ElementAt(1);
                ToolStripMenuItem merge = all.OfType<ToolStripMenuItem>().Single(x => x.AccessibleName == "Spoji datoteke... - Alt+Shift+S");
                WritingTests.Require(ctrlShiftT.ShortcutKeys == (Keys.Control | Keys.Shift | Keys.T) &&
                    altShiftT.ShortcutKeys == (Keys.Alt | Keys.Shift | Keys.T) &&
                    merge.OwnerItem == file && merge.ShortcutKeys == (Keys.Alt | Keys.Shift | Keys.S),
                    "Ctrl+Shift+T, Alt+Shift+T or Merge files (Alt+Shift+S) are wrong.");
                // This looks at the visible Text of every item, not its accessible name.
                WritingTests.Require(!all.Any(x => x.Text.Contains("Whisper") || x.Text.Contains("Na ovom računalu")),
                    "Recognition on this computer (Whisper) is still in a menu.");
                // Choose transcription is also in the Help menu > Language submenu.
                ToolStripMenuItem helpChoose = all.OfType<ToolStripMenuItem>().SingleOrDefault(x => x.AccessibleName == "Odabir transkripcije..." && x.OwnerItem != transcript);
                WritingTests.Require(helpChoose != null && helpChoose.OwnerItem != null && helpChoose.OwnerItem.Text.Replace("&", "") == "Jezik" &&
                    helpChoose.OwnerItem.OwnerItem == f.menu.Items.OfType<ToolStripMenuItem>().Last(),
                    "Help > Language > Choose transcription is missing.");
                // Every service has a key page and a description.
                WritingTests.Require(CloudService.All.Length >= 8 &&
                    CloudService.All.All(s => !string.IsNullOrEmpty(s.KeyPage) && s.About.Length > 0) &&
                    CloudService.All[0].Id == "groq" &&
                    new[] { "openai", "deepgram", "assemblyai", "elevenlabs", "speechmatics", "gladia", "mistral" }
                        .All(id => CloudService.Find(id) != null),
                    "Not every service with an API key is offered.");
                // The old local service falls back to Groq.
                f.settings.transcriptionService = "local";
                WritingTests.Require(TranscriptionOptions.ServiceOf(f.settings) == "groq" &&
                    TranscriptionOptions.FromSettings(f.settings).Service == "groq",
                    "The old local service must become Groq.");
                // A fixed language and service make the settings line below predictable.
                f.settings.transcriptionLanguage = "sl"; f.settings.transcriptionService = "deepgram";
                WritingTests.Require(!f.IsTranscript && f.BeginTranscript(wav) && f.IsTranscript &&
                        f.Text.StartsWith("Transkript diktat - Writepad", StringComparison.Ordinal),
                    "The transcript window did not open with the recording: " + f.Text);
                WritingTests.Require(f.TranscriptSettingsText() == "Jezik: Slovenski, prepoznavanje: Deepgram (nova-3, besplatno za početak).",
                    "The transcript settings were not read: " + f.TranscriptSettingsText());
                // Choosing the language in the submenu saves to the settings.
                f.SetTranscriptLanguage("en");
                WritingTests.Require(f.settings.transcriptionLanguage == "en" &&
                        AppSettings.Load().transcriptionLanguage == "en",
                    "Choosing the language did not save it.");
                // Timestamps in the transcript save just as immediately.
                f.ToggleTranscriptTimestamps();
                WritingTests.Require(f.transcriptTimestampsItem.Checked && AppSettings.Load().transcriptionTimestamps,
                    "Timestamps were not saved.");
                f.ToggleTranscriptTimestamps();
                // The transcript is inserted on its own line in the middle of the text, not replacing it.
                f.editor.Text = "Uvod";
                // Caret after "Uvod" (4 characters). That text has no trailing newline, so two
                // breaks are added and the caret ends at 4 + 2 = 6, the first transcript
                // character.
                f.editor.Select(4, 0);
                f.InsertTranscript("Dobar dan.\r\n\r\nNovi odlomak.");
                WritingTests.Require(f.editor.Text.Replace("\r", "\n") == "Uvod\n\nDobar dan.\n\nNovi odlomak." &&
                        f.editor.SelectionStart == 6, "The transcript was not inserted as its own paragraphs: " + f.editor.Text);
                // A transcript keeps its recording in transcriptAudioPath, shows no player, and
                // lets both keys pass through unhandled.
                WritingTests.Require(!f.audioPanel.Visible && string.IsNullOrEmpty(f.audioPath) &&
                    f.transcriptAudioPath == wav && !f.HandleTranscriptKey(Keys.Control | Keys.Space) &&
                    !f.HandleTranscriptKey(Keys.Alt | Keys.Shift | Keys.S),
                    "A transcript must not have a player, and Alt+Shift+S no longer starts it.");
                // A new document ends the transcript like any other document.
                f.modified = false;
                f.NewDocument(false);
                WritingTests.Require(!f.IsTranscript && !f.Text.StartsWith("Transkript", StringComparison.Ordinal), "A new document did not end the transcript.");
                f.modified = false;
                f.Close();
            }
            return "PASS: File > Text transcript submenu (open Ctrl+Shift+T, start Alt+Shift+T, spoken language and choose transcription as lists, timestamps, API key), every service with an API key and no local Whisper; Merge files on Alt+Shift+S; File > Voice input below it (Alt+Shift+G) inserts recognized speech at the caret.";
        }
        // Inserts the transcript as its own lines in the place that is being edited.
        internal void InsertTranscript(string text) {
            // With CRLF turned into single newlines, the separator checks and the caret arithmetic
            // count one character per break.
            text = text.Replace("\r\n", "\n");
            int start = editor.SelectionStart;
            // Math.Min guards against a caret reported past the end of the text.
            string before = editor.Text.Substring(0, Math.Min(start, editor.TextLength));
            // At the start of the text, or after a blank line, no separator is needed. After one
            // newline, one more completes a blank line; otherwise two are added. Any selected text
            // is replaced.
            string separator = start == 0 || before.EndsWith("\n\n", StringComparison.Ordinal) ? "" :
                before.EndsWith("\n", StringComparison.Ordinal) ? "\n" : "\n\n";
            editor.SelectedText = separator + text;
            // The caret goes to the first transcript character, not after it, and is scrolled into
            // view.
            editor.Select(start + separator.Length, 0);
            editor.ScrollToCaret();
        }

        // Text counts
        private void ShowTextCounts_Click(object sender, EventArgs e) { ShowTextCounts(); }

        private void GoToPage_Click(object sender, EventArgs e) { GoToPage(); }

        private void WritingGoal_Click(object sender, EventArgs e) { SetWritingGoal(); }

        private void OnDocumentRefreshTimerTick(object sender, EventArgs e) {
            // The timer stops itself, so each scheduling gives one refresh; the check then skips
            // work when the tick arrives after the form is gone.
            documentRefreshTimer.Stop();
            if (IsDisposed) return;
            RefreshPageMap();
            UpdateStatus();
            ScheduleWebRefreshFromModel();
        }

        private void OnFormResize(object sender, EventArgs e) { LayoutEditor(); }

        /// <summary>
        /// Layout is redone on every paint, and the status is refreshed only once meta exists.
        /// </summary>
        private void OnFormPaint(object sender, PaintEventArgs e) {
            LayoutEditor();
            if (meta != null) UpdateStatus();
        }

        /// <summary>
        /// Each activation reinstalls the menu key hook and returns focus to the writing area.
        /// </summary>
        private void OnFormActivated(object sender, EventArgs e) {
            LayoutEditor();
            InstallMenuKeyboardHook();
            FocusWritingArea();
        }

        private static bool IsPipeTable(PandocCommand x) { return x.id == "pipe-table"; }
        private static bool IsNotEnabled(ToolStripMenuItem x) { return !x.Enabled; }
        private static bool IsEnabled(ToolStripMenuItem x) { return x.Enabled; }
        private static bool IsFormattingMenu(ToolStripMenuItem x) { return x.Text == "Oblikovanje"; }
        private static bool IsInsertMenu(ToolStripMenuItem x) { return x.Text == "Umetni"; }
        /// <summary>
        /// True when the item's Tag refers to the first top-level menu.
        /// </summary>
        private bool IsFileMenu(ToolStripMenuItem x) { return x.Tag == menu.Items[0]; }
        /// <summary>
        /// True when any direct child menu item is tagged with the dark mode item.
        /// </summary>
        private bool ContainsDarkMode(ToolStripMenuItem x) { return x.DropDownItems.OfType<ToolStripMenuItem>().Any(c => c.Tag == darkModeItem); }
        private bool IsDarkModeParent(ToolStripMenuItem x) { return x.Tag == darkModeItem; }
        private static IEnumerable<ToolStripMenuItem> DropDownItemsOf(ToolStripMenuItem x) { return x.DropDownItems.OfType<ToolStripMenuItem>(); }
        private static string TextOf(ToolStripMenuItem x) { return x.Text; }
        private static bool IsProtectedProgressDialog(string x) { return x == "Pregled stranice" || x == "Kontinuirani prikaz"; }
        private static bool IsDialogActions(FlowLayoutPanel c) { return c.Name == "DialogActions"; }

        // Keeps the disk copy fresh and cleans up the document history.
        private void OnRecoveryTimer(object sender, EventArgs e) {
            SaveRecoveryNow(false);
            DocumentHistory.TryCleanup();
        }

        private void OnFormShown(object sender, EventArgs e) {
            // BeginInvoke queues the work to run after the Shown handler returns, so recovery, the
            // what's-new notice and the update check start with the window already on screen.
            BeginInvoke((MethodInvoker)delegate {
                RecoverWorkingCopy(true);
                if (UpdatePackage.TakeWhatsNewMarker()) ShowWhatsNew();
                BeginAutomaticUpdateCheck();
            });
        }

        private void OnFormClosed(object sender, FormClosedEventArgs e) {
            // Both are released when the window closes.
            recoveryTimer.Dispose();
            formattingCues.Dispose();
        }

        // Downloads on a worker thread and finishes on the form thread when the window is still there.
        private void DownloadNvdaAddon(object _) {
            string zip = null;
            Exception failure = null;
            try { zip = NvdaAddonDownload.Download(); } catch (Exception ex) { failure = ex; }
            try {
                // Nothing is posted when the window is gone. InvalidOperationException, which
                // BeginInvoke throws when the handle disappears between this check and the call,
                // is swallowed.
                if (IsDisposed || !IsHandleCreated) return;
                BeginInvoke((MethodInvoker)delegate {
                    // The flag is reset on the form thread, together with the install step.
                    nvdaAddonDownloading = false;
                    FinishNvdaAddonInstall(zip, failure);
                });
            } catch (InvalidOperationException) { }
        }

        // Closes Pandoc's message windows that are still open.
        private static void CloseOpenPandocMessages(object s, EventArgs e) {
            // The snapshot is taken first because closing a form changes Application.OpenForms
            // during the loop.
            foreach (Form f in Application.OpenForms.Cast<Form>().ToArray()) if (f.Text == "Poruke Pandoca") f.Close();
        }

        /// <summary>
        /// Sort keys that order buttons from left to right and identify them by caption.
        /// </summary>
        private static int ButtonOrder(Button button) { return button.Left; }
        private static string ButtonTag(Button button) { return button.Text; }

        private static void ClosePandocMessageWindows(object s, EventArgs e) {
            // Snapshot taken for the same reason: closing removes forms from the live collection.
            Form[] open = Application.OpenForms.Cast<Form>().ToArray();
            foreach (Form window in open) {
                if (window.Text == "Poruke Pandoca") window.Close();
            }
        }

        /// <summary>
        /// True for a visible item that has a parent and no submenu of its own.
        /// </summary>
        private static bool IsVisibleLeafMenuItem(ToolStripMenuItem x) {
            return x.OwnerItem != null && x.DropDownItems.Count == 0 && x.Visible;
        }

        // The menu text without the ampersand and without the shortcut written after it.
        private static string MenuItemLabel(ToolStripMenuItem x) {
            string label = x.Text.Replace("&", "");
            if (x.ShortcutKeys != Keys.None) {
                // For Text "&Spremi - Ctrl+S" with that shortcut set, the suffix " - Ctrl+S" is
                // removed and "Spremi" is left. Text that does not end with the converter's
                // spelling stays whole.
                string suffix = " - " + new KeysConverter().ConvertToString(x.ShortcutKeys);
                if (label.EndsWith(suffix, StringComparison.Ordinal)) label = label.Substring(0, label.Length - suffix.Length);
            }
            return label;
        }

        // The first character that is shown below the first line, or 0 when the text fits on one line.
        private int FirstIndexOnSecondLine() {
            // Indices 1 to TextLength are compared with the top of character 0. The first one on a
            // lower line wins, and FirstOrDefault's 0 doubles as the answer for single-line text.
            return Enumerable.Range(1, editor.TextLength).FirstOrDefault(i => {
                Point position = editor.GetPositionFromCharIndex(i);
                return position.Y != editor.GetPositionFromCharIndex(0).Y;
            });
        }

        private static int RevisionStart(RevisionInfo x) { return x.start; }
        /// <summary>
        /// Gives 1 for deletions and 0 for every other kind, so an ascending sort puts deletions
        /// last.
        /// </summary>
        private static int DeletionRank(RevisionInfo x) { return x.kind == "delete" ? 1 : 0; }
    }
}
