/*
 * Two dictation-practice windows built on PlainWritingForm. DictationForm keeps a
 * BackgroundAudioPlayer behind a player panel that stays hidden until a file opens. Menu items,
 * panel buttons and the ProcessCmdKey shortcuts all call the same TogglePlayback, Seek, Restart
 * and SwitchFocus methods; each checks RequireAudio, announces its result and refreshes the label.
 * A timer started on open keeps the position text current. WritingSpeedForm watches editor key
 * events: the first printable character starts a stopwatch, two plain Enter presses in a row stop
 * it, and Finish appends a report to the text.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace WriterApp
{
    /// <summary>
    /// Window for typing along with a recording; the editor keeps normal focus while the shortcuts
    /// below control playback.
    /// </summary>
    internal sealed class DictationForm : PlainWritingForm
    {
        /// <summary>
        /// Owned by this form and disposed when it closes.
        /// </summary>
        private readonly BackgroundAudioPlayer player = new BackgroundAudioPlayer();
        private readonly Panel playerPanel = new Panel();
        private readonly Label playerLabel = new Label();
        private readonly Button playButton = new Button();
        private readonly Button backButton = new Button();
        private readonly Button forwardButton = new Button();
        private readonly Button restartButton = new Button();
        /// <summary>
        /// Started only after a successful open; each tick refreshes the player and the label on
        /// the UI thread.
        /// </summary>
        private readonly Timer positionTimer = new Timer();
        /// <summary>
        /// Kept as fields so UpdateAudioCommands can enable or disable them together with the
        /// panel's visibility.
        /// </summary>
        private ToolStripMenuItem toggleItem;
        private ToolStripMenuItem backItem;
        private ToolStripMenuItem forwardItem;
        private ToolStripMenuItem restartItem;
        /// <summary>
        /// File name without folder, shown in the label; set only after player.Open succeeds and
        /// cleared when it fails.
        /// </summary>
        private string audioName;
        /// <summary>
        /// Shared by the menu items, buttons and arrow keys, but the menu and help texts write out
        /// 5 separately, so they must change with it.
        /// </summary>
        private const int SeekSeconds = 5;

        public DictationForm(AppSettings settings)
            : base(settings, L.T("Diktat", "Diktat", "Dictation"))
        {
            var file = TopMenu(L.T("&Datoteka", "&Datoteka", "&File"));
            file.DropDownItems.Add(Item(L.T("&Otvori zvučnu datoteku...", "&Otvori zvučnu datoteku...", "&Open audio file..."), delegate { OpenAudio(); }, "Ctrl+Shift+O"));
            AddFileSaveAndClose(file, L.T("&Zatvori pisanje s diktatom", "&Zatvori pisanje sa diktatom", "&Close dictation writing"));

            var sound = TopMenu(L.T("&Zvuk", "&Zvuk", "&Sound"));
            toggleItem = Item(L.T("&Pokreni / zaustavi", "&Pokreni / zaustavi", "&Play / pause"), delegate { TogglePlayback(); }, "Ctrl+Space");
            // The arrow keys named here are handled in ProcessCmdKey, and only while focus is
            // inside the player panel.
            backItem = Item(L.T("&Natrag 5 sekundi", "&Nazad 5 sekundi", "&Back 5 seconds"), delegate { Seek(-SeekSeconds); }, L.T("Lijeva strelica u sviraču", "Leva strelica u plejeru", "Left arrow in the player"));
            forwardItem = Item(L.T("Na&prijed 5 sekundi", "Na&pred 5 sekundi", "&Forward 5 seconds"), delegate { Seek(SeekSeconds); }, L.T("Desna strelica u sviraču", "Desna strelica u plejeru", "Right arrow in the player"));
            restartItem = Item(L.T("&Vrati na početak", "&Vrati na početak", "&Return to start"), delegate { Restart(); }, "Ctrl+Shift+Space");
            ToolStripMenuItem focus = Item(L.T("Prebaci između &teksta i svirača", "Prebaci između &teksta i plejera", "Switch between &text and player"), delegate { SwitchFocus(); }, "Ctrl+Tab");
            sound.DropDownItems.AddRange(new ToolStripItem[] { toggleItem, backItem, forwardItem, restartItem, new ToolStripSeparator(), focus });

            menu.Items.Add(file);
            menu.Items.Add(sound);

            // Player
            playerPanel.Dock = DockStyle.Bottom;
            playerPanel.Height = 96;
            playerPanel.Padding = new Padding(10, 6, 10, 6);
            playerPanel.BorderStyle = BorderStyle.FixedSingle;
            playerPanel.Visible = false;
            playerPanel.AccessibleName = L.T("Svirač", "Plejer", "Player");
            playerPanel.AccessibleRole = AccessibleRole.Grouping;

            playerLabel.Dock = DockStyle.Top;
            playerLabel.Height = 28;
            playerLabel.TextAlign = ContentAlignment.MiddleLeft;
            playerLabel.AutoSize = false;

            var buttons = new FlowLayoutPanel();
            buttons.Dock = DockStyle.Fill;
            buttons.FlowDirection = FlowDirection.LeftToRight;
            buttons.WrapContents = false;
            buttons.AutoScroll = true;

            string audioHelp = L.T("Lijeva i desna strelica: natrag i naprijed 5 sekundi. Ctrl+Tab: povratak u tekst.",
                                 "Leva i desna strelica: nazad i napred 5 sekundi. Ctrl+Tab: povratak u tekst.",
                                 "Left and right arrows: back and forward 5 seconds. Ctrl+Tab: back to the text.");
            SetupButton(playButton, L.T("Pokreni / zaustavi", "Pokreni / zaustavi", "Play / pause"), audioHelp, delegate { TogglePlayback(); });
            SetupButton(backButton, L.T("Natrag 5 s", "Nazad 5 s", "Back 5 s"), audioHelp, delegate { Seek(-SeekSeconds); });
            SetupButton(forwardButton, L.T("Naprijed 5 s", "Napred 5 s", "Forward 5 s"), audioHelp, delegate { Seek(SeekSeconds); });
            SetupButton(restartButton, L.T("Na početak", "Na početak", "To start"), audioHelp, delegate { Restart(); });
            buttons.Controls.AddRange(new Control[] { playButton, backButton, forwardButton, restartButton });

            // Docking lays out the last-added control first, so the label added after this takes
            // its 28 pixels at the top and the Fill panel gets the rest.
            playerPanel.Controls.Add(buttons);
            playerPanel.Controls.Add(playerLabel);

            // UpdatePlayerLabel writes only when the text changes, so ticks do not keep resetting
            // the accessible name.
            positionTimer.Tick += delegate { player.RefreshInBackground(); UpdatePlayerLabel(); };
            // The timer is stopped before disposal so no later tick touches the disposed player.
            FormClosed += delegate { positionTimer.Stop(); player.Dispose(); };
            FinishLayout(playerPanel);
            // Called once here so the panel and sound items match player.IsOpen before any file is
            // chosen.
            UpdateAudioCommands();
            Shown += delegate { ShowStatus(L.T("Za otvaranje zvučne datoteke pritisnite Ctrl+Shift+O.", "Za otvaranje zvučne datoteke pritisnite Ctrl+Shift+O.", "Press Ctrl+Shift+O to open an audio file.")); };
        }

        protected override string WindowName { get { return L.T("Pisanje s diktatom", "Pisanje sa diktatom", "Dictation writing"); } }

        private void SetupButton(Button button, string text, string description, EventHandler click)
        {
            button.Text = text;
            button.AccessibleName = text;
            button.AccessibleDescription = description;
            button.AutoSize = true;
            button.MinimumSize = new Size(120, 36);
            button.Margin = new Padding(4);
            button.Click += click;
        }

        /// <summary>
        /// Runs before the focused control sees the key, so these shortcuts work while typing in
        /// the editor; returning true keeps the key from reaching it. Ctrl+Shift+Tab does the same
        /// as Ctrl+Tab because there are only two places to switch between.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Text-box keyboard rules: commands are immediate and can be used from the editor.
            if (keyData == (Keys.Control | Keys.Shift | Keys.O)) { OpenAudio(); return true; }
            if (keyData == (Keys.Control | Keys.Space)) { TogglePlayback(); return true; }
            if (keyData == (Keys.Control | Keys.Shift | Keys.Space)) { Restart(); return true; }
            if (keyData == (Keys.Control | Keys.Tab) || keyData == (Keys.Control | Keys.Shift | Keys.Tab)) { SwitchFocus(); return true; }
            // Limited to the player so Left and Right still move the caret in the text.
            if (playerPanel.ContainsFocus && (keyData == Keys.Left || keyData == Keys.Right)) { Seek(keyData == Keys.Left ? -SeekSeconds : SeekSeconds); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// A given path skips the dialog. Returns true only when the player opened the file;
        /// cancelling the dialog returns focus to the editor.
        /// </summary>
        internal bool OpenAudio(string path = null)
        {
            if (path == null)
            {
                using (var dialog = new OpenFileDialog())
                {
                    dialog.Title = L.T("Otvori zvučnu datoteku", "Otvori zvučnu datoteku", "Open audio file");
                    dialog.Filter = L.T("Zvučne datoteke (*.mp3, *.wav)|*.mp3;*.wav", "Zvučne datoteke (*.mp3, *.wav)|*.mp3;*.wav", "Audio files (*.mp3, *.wav)|*.mp3;*.wav");
                    dialog.CheckFileExists = true;
                    if (dialog.ShowDialog(this) != DialogResult.OK) { editor.Focus(); return false; }
                    path = dialog.FileName;
                }
            }
            // Also applies to paths passed in directly, which never pass through the dialog
            // filter. For example, "Lesson.MP3" gives ".mp3"; a name without an extension gives ""
            // and is rejected.
            string extension = System.IO.Path.GetExtension(path).ToLowerInvariant();
            if (extension != ".mp3" && extension != ".wav") { AccessibleDialog.Alert(this, WindowName, L.T("Podržane su samo datoteke MP3 i WAV.", "Podržane su samo datoteke MP3 i WAV.", "Only MP3 and WAV files are supported.")); return false; }
            try { player.Open(path); }
            catch (Exception ex)
            {
                // Visibility follows player.IsOpen, not audioName, so the panel shows whatever
                // state Open left the player in.
                audioName = null;
                UpdateAudioCommands();
                AccessibleDialog.Alert(this, L.T("Zvučna datoteka nije otvorena", "Zvučna datoteka nije otvorena", "Audio file not opened"), ex.Message);
                editor.Focus();
                return false;
            }
            audioName = System.IO.Path.GetFileName(path);
            UpdateAudioCommands();
            positionTimer.Start();
            UpdatePlayerLabel();
            editor.Focus();
            // Reads, for example, "Opened audio file a.mp3, length 02:30. Press Ctrl+Space to play
            // and pause."
            Announce(L.T("Otvorena zvučna datoteka ", "Otvorena zvučna datoteka ", "Opened audio file ") + audioName + L.T(", trajanje ", ", trajanje ", ", length ") + FormatTime(player.LengthMilliseconds) + ". " + L.T("Za reprodukciju i zaustavljanje pritisnite Ctrl+razmaknicu.", "Za reprodukciju i zaustavljanje pritisnite Ctrl+razmak.", "Press Ctrl+Space to play and pause."));
            return true;
        }

        private void UpdateAudioCommands()
        {
            bool open = player.IsOpen;
            // The player is exposed only after a real audio file has been opened.
            playerPanel.Visible = open;
            // One flag drives all four sound items; the focus-switch item stays enabled and
            // reports for itself.
            toggleItem.Enabled = backItem.Enabled = forwardItem.Enabled = restartItem.Enabled = open;
        }

        /// <summary>
        /// Gate for every playback command: speaks a hint and returns false when nothing is open,
        /// so callers do nothing else.
        /// </summary>
        private bool RequireAudio()
        {
            if (player.IsOpen) return true;
            Announce(L.T("Zvučna datoteka nije otvorena. Otvorite je s Ctrl+Shift+O.", "Zvučna datoteka nije otvorena. Otvorite je sa Ctrl+Shift+O.", "No audio file is open. Open one with Ctrl+Shift+O."));
            return false;
        }

        internal void TogglePlayback()
        {
            if (!RequireAudio()) return;
            // Player errors are spoken instead of thrown, so a failing command never escapes the
            // key handler.
            try { if (player.IsPlaying) { player.Pause(); Announce(L.T("Zaustavljeno, ", "Zaustavljeno, ", "Paused, ") + FormatTime(player.PositionMilliseconds)); } else { player.Play(); Announce(L.T("Reprodukcija", "Reprodukcija", "Playing")); } }
            catch (Exception ex) { Announce(ex.Message); }
            UpdatePlayerLabel();
        }

        internal void Seek(int seconds)
        {
            if (!RequireAudio()) return;
            // SeekBy returns the new position, which is announced, for example "00:15".
            try { int position = player.SeekBy(seconds); Announce(FormatTime(position)); }
            catch (Exception ex) { Announce(ex.Message); }
            UpdatePlayerLabel();
        }

        internal void Restart()
        {
            if (!RequireAudio()) return;
            try { player.Restart(); Announce(L.T("Na početku zvučne datoteke.", "Na početku zvučne datoteke.", "At the start of the audio file.")); }
            catch (Exception ex) { Announce(ex.Message); }
            UpdatePlayerLabel();
        }

        internal void SwitchFocus()
        {
            // Ctrl+Tab belongs to the app rather than the text box.
            if (!player.IsOpen) { Announce(L.T("Svirač nije dostupan jer zvučna datoteka nije otvorena.", "Plejer nije dostupan jer zvučna datoteka nije otvorena.", "The player is unavailable because no audio file is open.")); editor.Focus(); return; }
            // Toggles between the two places: from the panel back to the editor, otherwise to the
            // play button while the current label is read.
            if (playerPanel.ContainsFocus) { editor.Focus(); Announce(L.T("Tekst", "Tekst", "Text")); }
            else { playButton.Focus(); Announce(L.T("Svirač, ", "Plejer, ", "Player, ") + playerLabel.Text); }
        }

        private void UpdatePlayerLabel()
        {
            // Clearing the text keeps a stale file name from being shown or read.
            if (!player.IsOpen) { playerLabel.Text = ""; return; }
            string state = player.IsPlaying ? L.T("reprodukcija", "reprodukcija", "playing") : L.T("zaustavljeno", "zaustavljeno", "paused");
            string text = audioName + " – " + FormatTime(player.PositionMilliseconds) + " / " + FormatTime(player.LengthMilliseconds) + ", " + state;
            // AccessibleName is set too, so screen readers read the same string as the label.
            if (playerLabel.Text != text) { playerLabel.Text = text; playerLabel.AccessibleName = text; }
        }

        internal static string FormatTime(int milliseconds)
        {
            // Negative values are clamped to zero. Hours appear only from one hour up: 65,000 ms
            // gives "01:05", while 3,725,000 ms gives "1:02:05".
            var time = TimeSpan.FromMilliseconds(Math.Max(0, milliseconds));
            return time.TotalHours >= 1 ? ((int)time.TotalHours).ToString(CultureInfo.InvariantCulture) + ":" + time.Minutes.ToString("00", CultureInfo.InvariantCulture) + ":" + time.Seconds.ToString("00", CultureInfo.InvariantCulture) : time.Minutes.ToString("00", CultureInfo.InvariantCulture) + ":" + time.Seconds.ToString("00", CultureInfo.InvariantCulture);
        }

        internal bool IsPlayingForTest { get { return player.QueryPlaying(); } }
        internal bool PlayerHasFocusForTest { get { return playerPanel.ContainsFocus; } }
        /// <summary>
        /// DoEvents lets the pending messages from the insert run before the test continues.
        /// </summary>
        internal void TypeForTest(string text) { editor.Focus(); editor.SelectedText = text; Application.DoEvents(); }
        /// <summary>
        /// Builds a WM_KEYDOWN message for the active control, or the form, with the modifiers
        /// masked off, and passes it straight to ProcessCmdKey.
        /// </summary>
        internal void PressForTest(Keys keys) { var message = Message.Create(ActiveControl == null ? Handle : ActiveControl.Handle, 0x100, new IntPtr((int)keys & 0xFFFF), IntPtr.Zero); ProcessCmdKey(ref message, keys); }
    }

    /// <summary>
    /// Times free typing from the first character to a double Enter, then writes the report into
    /// the editor.
    /// </summary>
    internal sealed class WritingSpeedForm : PlainWritingForm
    {
        private readonly System.Diagnostics.Stopwatch clock = new System.Diagnostics.Stopwatch();
        private bool started;
        private bool finished;
        /// <summary>
        /// Set by a plain Enter and cleared by any other key, so only two Enters in a row finish.
        /// </summary>
        private bool lastKeyWasEnter;
        /// <summary>
        /// Null until Finish runs.
        /// </summary>
        internal WritingSpeedResult Result { get; private set; }

        public WritingSpeedForm(AppSettings settings) : base(settings, L.T("Mjerenje pisanja", "Merenje pisanja", "Writing speed"))
        {
            var file = TopMenu(L.T("&Datoteka", "&Datoteka", "&File"));
            AddFileSaveAndClose(file, L.T("&Zatvori mjerenje", "&Zatvori merenje", "&Close measurement"));
            menu.Items.Add(file);
            editor.KeyDown += EditorKeyDown;
            editor.KeyPress += EditorKeyPress;
            FinishLayout(null);
            Shown += delegate { Announce(L.T("Mjerenje pisanja. Vrijeme počinje teći kad počnete pisati, a zaustavlja se kad dvaput pritisnete Enter.", "Merenje pisanja. Vreme počinje da teče kad počnete da pišete, a zaustavlja se kad dvaput pritisnete Enter.", "Writing speed. Timing starts when you begin typing and stops when you press Enter twice.")); };
        }

        protected override string WindowName { get { return L.T("Mjerenje pisanja", "Merenje pisanja", "Writing speed"); } }

        private void EditorKeyPress(object sender, KeyPressEventArgs e)
        {
            // Enter's '\r' returns early so it does not clear the flag set in EditorKeyDown.
            // Control characters such as Backspace do not start the clock, but any other key
            // clears the flag.
            if (finished || e.KeyChar == '\r') return;
            if (!started && !char.IsControl(e.KeyChar)) { started = true; clock.Start(); ShowStatus(L.T("Mjerenje je u tijeku.", "Merenje je u toku.", "Measuring.")); }
            lastKeyWasEnter = false;
        }

        private void EditorKeyDown(object sender, KeyEventArgs e)
        {
            // Enter before typing starts is ignored, so blank lines at the top never finish the
            // measurement.
            if (finished || !started) return;
            // KeyDown comes before KeyPress. The first Enter still inserts a newline; Shift+Enter
            // falls to the else branch and clears the flag.
            if (e.KeyCode == Keys.Enter && e.Modifiers == Keys.None)
            {
                // SuppressKeyPress keeps the second newline out of the text.
                if (lastKeyWasEnter) { e.SuppressKeyPress = true; e.Handled = true; Finish(); }
                else lastKeyWasEnter = true;
            }
            else if (e.KeyCode != Keys.ShiftKey && e.KeyCode != Keys.ControlKey && e.KeyCode != Keys.Menu) lastKeyWasEnter = false;
        }

        internal void Finish()
        {
            if (finished) return;
            clock.Stop();
            finished = true;
            // Removes the newline left by the first Enter and any trailing spaces, so "Hello\r\n"
            // is measured as "Hello".
            string text = editor.Text.TrimEnd('\r', '\n', ' ', '\t');
            // Elapsed covers only the time from the first printable character, not time spent
            // before typing.
            Result = WritingSpeed.Measure(text, clock.Elapsed);
            string report = Result.Report();
            // Replaces the whole editor text, leaving the report after a blank line, with the
            // caret at the end.
            editor.Text = text + "\r\n\r\n" + report;
            editor.SelectionStart = editor.TextLength;
            editor.ScrollToCaret();
            // Line breaks become ". " so the report is spoken as separate sentences.
            Announce(report.Replace("\r\n", ". "));
        }

        /// <summary>
        /// Starts timing without needing a typed character.
        /// </summary>
        internal void StartForTest() { started = true; clock.Start(); }
    }
}
