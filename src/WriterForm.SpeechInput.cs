/*
 * Adds two ways of getting speech into the document: dictation from the microphone and
 * transcription of an MP3 or WAV file. For dictation, a first Alt+Shift+G runs ToggleVoiceInput,
 * which checks the document, the cloud service and the microphone and then starts recording. A
 * second press goes to FinishVoiceInput, which saves a temporary WAV, rejects recordings that are
 * too short or silent, and transcribes on a background thread. The result is posted back to
 * InsertRecognizedSpeech on the UI thread. The voiceRecognizing flag blocks a new recording while
 * a result is pending, and voiceClosed, set when the form closes, makes the worker drop its
 * result. For files, OpenTextTranscript picks a file and chooses a window, BeginTranscript puts
 * that window in transcript mode, and StartTranscript runs the transcription and inserts the text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace WriterApp {
    internal sealed partial class WriterForm : AccessibleForm {
        /// <summary>
        /// Keeps the menu and its timestamp and key items in fields so that RefreshTranscriptMenu
        /// can update the check mark later. The language and service items call the same handlers
        /// as the voice menu, so one choice serves both features.
        /// </summary>
        private ToolStripMenuItem BuildTranscriptMenu() {
            transcriptMenu = MenuItem(L.T("&Transkript teksta", "&Transkript teksta", "&Text transcript"));
            transcriptMenu.DropDownItems.Add(Item(L.T("&Otvori zvučnu datoteku...", "&Otvori zvučnu datoteku...", "&Open audio file..."), delegate { OpenTextTranscript(); }, Keys.Control | Keys.Shift | Keys.T));
            // Alt+Shift+T is also caught by HandleTranscriptKey, so it works even when the menu is
            // not open.
            transcriptMenu.DropDownItems.Add(Item(L.T("&Počni prijepis", "&Počni prepis", "&Start transcription"), delegate { StartTranscriptCommand(); }, Keys.Alt | Keys.Shift | Keys.T));
            transcriptMenu.DropDownItems.Add(Item(L.T("&Jezik govora...", "&Jezik govora...", "Spoken &language..."), delegate { ChooseTranscriptLanguage(); }));
            transcriptMenu.DropDownItems.Add(Item(L.T("Odabir &transkripcije...", "Izbor &transkripcije...", "Choose &transcription..."), delegate { ChooseTranscriptService(); }));
            transcriptMenu.DropDownItems.Add(new ToolStripSeparator());
            // The item is stored in its field before it is added because RefreshTranscriptMenu
            // skips a null field, and the call at the end of this method must find it.
            transcriptTimestampsItem = Item(L.T("&Vremenske oznake u prijepisu", "&Vremenske oznake u prepisu", "Time&stamps in the transcript"), delegate { ToggleTranscriptTimestamps(); });
            transcriptKeyItem = Item(L.T("&Ključ API-ja za servis...", "&Ključ API-ja za servis...", "Service API &key..."), delegate { EditCloudKey(); });
            transcriptMenu.DropDownItems.Add(transcriptTimestampsItem);
            transcriptMenu.DropDownItems.Add(transcriptKeyItem);
            MarkSubmenu(transcriptMenu);
            // Sets the initial timestamp check from the saved settings.
            RefreshTranscriptMenu();
            return transcriptMenu;
        }

        // Recognition runs in the background; only the inserting happens on the UI thread when it is done.
        private ToolStripMenuItem BuildVoiceInputMenu() {
            voiceMenu = MenuItem(L.T("&Glasovni unos", "&Glasovni unos", "&Voice input"));
            // This item stays checked for as long as the recorder runs. Every path out of
            // FinishVoiceInput clears it.
            voiceRecordItem = Item(L.T("&Počni / završi snimanje govora", "&Počni / završi snimanje govora", "&Start / finish recording speech"), delegate { ToggleVoiceInput(); }, Keys.Alt | Keys.Shift | Keys.G);
            voiceMenu.DropDownItems.Add(voiceRecordItem);
            voiceMenu.DropDownItems.Add(Item(L.T("&Jezik govora...", "&Jezik govora...", "Spoken &language..."), delegate { ChooseTranscriptLanguage(); }));
            voiceMenu.DropDownItems.Add(Item(L.T("&Servis za prepoznavanje govora...", "&Servis za prepoznavanje govora...", "Speech recognition &service..."), delegate { ChooseTranscriptService(); }));
            MarkSubmenu(voiceMenu);
            // voiceClosed is set before the recorder is disposed. A worker still running then sees
            // it in its cancel callback and before posting, so no result reaches a closed form.
            FormClosed += delegate { voiceClosed = true; voiceRecorder.Dispose(); };
            return voiceMenu;
        }

        /// <summary>
        /// Returns true only for Alt+Shift+G, after toggling recording; any other key is left to
        /// the caller.
        /// </summary>
        private bool HandleVoiceInputKey(Keys keyData) {
            if (keyData == (Keys.Alt | Keys.Shift | Keys.G)) {
                ToggleVoiceInput();
                return true;
            }
            return false;
        }

        /// <summary>
        /// The recording test comes first, so a second press always stops the recording, even if
        /// the document has since become read only. Every refusal returns focus to the editor so
        /// the screen reader stays in the text.
        /// </summary>
        internal void ToggleVoiceInput() {
            if (voiceRecorder.IsRecording) {
                FinishVoiceInput();
                return;
            }
            if (editor.ReadOnly) {
                AnnounceFromEditor(L.T("Dokument je samo za čitanje.", "Dokument je samo za čitanje.", "The document is read only."));
                return;
            }
            // Allowing a second recording while the first is still being recognized would let two
            // results race for the caret.
            if (voiceRecognizing) {
                AnnounceFromEditor(L.T("Još prepoznajem prethodni govor. Pričekajte trenutak.", "Još prepoznajem prethodni govor. Sačekajte trenutak.", "Still recognizing the previous speech. Please wait a moment."));
                return;
            }
            CloudService cloud = VoiceService();
            // When the cloud check fails, nothing is recorded and the user stays in the document.
            if (!Transcription.EnsureCloud(this, settings, cloud)) {
                FocusWritingArea();
                return;
            }
            if (!MicrophoneReady()) {
                FocusWritingArea();
                return;
            }
            // If Start throws, the menu item is never checked, so the state stays "not recording".
            try {
                voiceRecorder.Start();
            } catch (Exception exception) {
                AccessibleDialog.Alert(this, L.T("Glasovni unos", "Glasovni unos", "Voice input"), exception.Message);
                FocusWritingArea();
                return;
            }
            voiceRecordItem.Checked = true;
            FocusWritingArea();
            AnnounceFromEditor(L.T("Snimam. Govorite, a za kraj pritisnite Alt+Shift+G.", "Snimam. Govorite, a za kraj pritisnite Alt+Shift+G.", "Recording. Speak, then press Alt+Shift+G to finish."));
        }

        /// <summary>
        /// Returns false when the user declines to unmute or unmuting fails; then ToggleVoiceInput
        /// starts nothing.
        /// </summary>
        private bool MicrophoneReady() {
            // A muted microphone records pure silence and the only complaint would come after the whole recording,
            // so it is caught before recording starts.
            string caption = L.T("Glasovni unos", "Glasovni unos", "Voice input");
            // Only a result equal to true stops here. Any other result lets recording go ahead
            // without asking.
            if (MicrophoneEndpoint.Muted() == true) {
                if (AccessibleDialog.Ask(this, caption, L.T("Mikrofon je u sustavu Windows utišan, pa bi se snimila samo tišina. Uključiti mikrofon?", "Mikrofon je u Windowsu utišan, pa bi se snimila samo tišina. Uključiti mikrofon?", "The microphone is muted in Windows, so only silence would be recorded. Switch the microphone on?"), MessageBoxButtons.YesNo) != DialogResult.Yes) {
                    return false;
                }
                if (!MicrophoneEndpoint.Unmute()) {
                    AccessibleDialog.Alert(this, caption, L.T("Mikrofon nije moguće uključiti iz Writepada. Ako slušalice imaju gumb za utišavanje mikrofona, pritisnite ga; inače uključite mikrofon u postavkama sustava Windows (Postavke > Sustav > Zvuk > Ulaz).", "Mikrofon nije moguće uključiti iz Writepada. Ako slušalice imaju dugme za utišavanje mikrofona, pritisnite ga; inače uključite mikrofon u podešavanjima Windowsa (Podešavanja > Sistem > Zvuk > Ulaz).", "Writepad could not switch the microphone on. If the headset has a microphone mute button, press it; otherwise switch the microphone on in Windows Settings (System > Sound > Input)."));
                    return false;
                }
                AnnounceFromEditor(L.T("Mikrofon je uključen.", "Mikrofon je uključen.", "The microphone is on."));
            }
            return true;
        }

        /// <summary>
        /// Each stop writes to its own temporary file, named with a 32-digit hex GUID, so a file
        /// still being sent by an earlier worker is never overwritten.
        /// </summary>
        private void FinishVoiceInput() {
            string recording = Path.Combine(Path.GetTempPath(), "Writepad-glas-" + Guid.NewGuid().ToString("N") + ".wav");
            int seconds;
            try {
                // If Stop throws, the check mark is cleared and any partly written file is removed
                // before the error is announced.
                seconds = voiceRecorder.Stop(recording);
            } catch (Exception exception) {
                voiceRecordItem.Checked = false;
                TryDeleteVoiceFile(recording);
                AnnounceFromEditor(exception.Message);
                return;
            }
            voiceRecordItem.Checked = false;
            // Values from Stop below 500 count as too short. A missing file is treated the same
            // way.
            if (seconds < 500 || !File.Exists(recording)) {
                // Recognition services return an error or empty text for recordings a few tenths of a second long.
                TryDeleteVoiceFile(recording);
                AnnounceFromEditor(L.T("Snimka je prekratka; ništa nije poslano.", "Snimak je prekratak; ništa nije poslato.", "The recording is too short; nothing was sent."));
                return;
            }
            // A recording whose peak level is this low holds no usable speech, so it is not sent.
            int level = MicrophoneRecorder.PeakLevel(recording);
            // A negative peak skips this test and the recording is sent. For example, a peak of
            // 120 is rejected, while a peak of 300 or -1 goes on to recognition.
            if (level >= 0 && level < 300) {
                TryDeleteVoiceFile(recording);
                // The mute state is read again so the message can name the likely cause: muted, or
                // some other device or permission problem.
                if (MicrophoneEndpoint.Muted() == true) {
                    AccessibleDialog.Alert(this, L.T("Glasovni unos", "Glasovni unos", "Voice input"), L.T("Mikrofon je utišan, pa je snimljena samo tišina i ništa nije poslano. Uključite mikrofon (gumb na slušalicama ili Postavke > Sustav > Zvuk > Ulaz) i pokušajte ponovno.", "Mikrofon je utišan, pa je snimljena samo tišina i ništa nije poslato. Uključite mikrofon (dugme na slušalicama ili Podešavanja > Sistem > Zvuk > Ulaz) i pokušajte ponovo.", "The microphone is muted, so only silence was recorded and nothing was sent. Switch the microphone on (the headset button or Settings > System > Sound > Input) and try again."));
                    FocusWritingArea();
                } else {
                    AccessibleDialog.Alert(this, L.T("Glasovni unos", "Glasovni unos", "Voice input"), L.T("Mikrofon nije snimio zvuk, pa ništa nije poslano. Provjerite je li mikrofon uključen i nije li utišan, je li u Windowsima odabran kao zadani uređaj za snimanje (Postavke > Sustav > Zvuk > Ulaz) i smiju li desktop aplikacije koristiti mikrofon (Postavke > Privatnost i sigurnost > Mikrofon).", "Mikrofon nije snimio zvuk, pa ništa nije poslato. Proverite da li je mikrofon uključen i nije li utišan, da li je u Windowsu izabran kao podrazumevani uređaj za snimanje (Podešavanja > Sistem > Zvuk > Ulaz) i smeju li desktop aplikacije da koriste mikrofon (Podešavanja > Privatnost i bezbednost > Mikrofon).", "The microphone recorded no sound, so nothing was sent. Check that the microphone is on and not muted, that Windows uses it as the default recording device (Settings > System > Sound > Input) and that desktop apps may use the microphone (Settings > Privacy & security > Microphone)."));
                    FocusWritingArea();
                }
                return;
            }
            // The service, key and language are read on the UI thread before the worker starts.
            // The worker never touches settings, and a change made during recognition does not
            // affect this request.
            CloudService cloud = VoiceService();
            string key = CloudKeys.ForRequest(settings, cloud);
            string language = TranscriptionOptions.LanguageOf(settings);
            // Set before the thread starts and cleared only in the callback posted back to the UI
            // thread, so the flag covers the whole round trip.
            voiceRecognizing = true;
            AnnounceFromEditor(cloud.Name + L.T(" prepoznaje govor...", " prepoznaje govor...", " is recognizing the speech..."));
            new System.Threading.Thread(delegate() {
                List<TranscriptSegment> segments = null;
                string text = null;
                Exception failure = null;
                try {
                    try {
                        // Progress and segment callbacks are ignored for dictation. The last
                        // delegate reports voiceClosed, which the transcription can poll to stop
                        // once the form is gone.
                        segments = CloudTranscription.Transcribe(cloud, key, recording, language, delegate(int done, int total, double progress, bool poll) {}, delegate(TranscriptSegment segment) {}, delegate { return voiceClosed; });
                        // Null segment text counts as empty, and each piece is trimmed, empty ones
                        // dropped and the rest joined by single spaces. For example, " Hello", ""
                        // and "world " give "Hello world".
                        text = string.Join(" ", segments.Select(s => (s.Text ?? "").Trim()).Where(s => s.Length > 0));
                        // A result that is nothing but a known outro phrase is treated as no
                        // speech, so InsertRecognizedSpeech announces that nothing was recognized.
                        if (IsWhisperOutro(text)) {
                            text = "";
                        }
                    } catch (Exception exception) {
                        failure = exception;
                    }
                } finally {
                    // The temporary recording is deleted whether recognition succeeded or threw.
                    TryDeleteVoiceFile(recording);
                }
                if (voiceClosed) {
                    return;
                }
                try {
                    // BeginInvoke runs the insertion on the UI thread that owns the editor.
                    // InvalidOperationException is swallowed for the case where the window handle
                    // goes away between the voiceClosed test and this call.
                    BeginInvoke(new Action(delegate() {
                        voiceRecognizing = false;
                        InsertRecognizedSpeech(text, failure);
                    }));
                } catch (InvalidOperationException) {
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Reached on the UI thread after recognition. Cancellation ends silently, any other
        /// failure is shown in a dialog, and an empty result is only announced.
        /// </summary>
        internal void InsertRecognizedSpeech(string text, Exception failure) {
            if (voiceClosed || failure is OperationCanceledException) {
                return;
            }
            if (failure != null) {
                AccessibleDialog.Alert(this, L.T("Glasovni unos nije uspio", "Glasovni unos nije uspeo", "Voice input failed"), failure.Message);
                FocusWritingArea();
                return;
            }
            if (string.IsNullOrWhiteSpace(text)) {
                AnnounceFromEditor(L.T("Govor nije prepoznat.", "Govor nije prepoznat.", "No speech was recognized."));
                return;
            }
            // Read only is checked again because the document may have changed during recognition.
            if (editor.ReadOnly) {
                AnnounceFromEditor(L.T("Dokument je samo za čitanje.", "Dokument je samo za čitanje.", "The document is read only."));
                return;
            }
            int position = editor.SelectionStart;
            // A space is put before the text when the character before the caret is not
            // whitespace. For example, with "Hello" before the caret, "world" becomes " world". At
            // the start of the text or after a space or newline, nothing is added.
            if (position > 0 && !char.IsWhiteSpace(editor.Text[position - 1])) {
                text = " " + text;
            }
            // Setting SelectedText replaces any selection and leaves the caret after the inserted
            // text.
            editor.SelectedText = text;
            FocusWritingArea();
            // Trim drops the added space so it is not part of what is announced.
            AnnounceFromEditor(L.T("Umetnuto: ", "Umetnuto: ", "Inserted: ") + text.Trim());
        }

        private CloudService VoiceService() {
            // When the saved service id finds no entry, the "groq" entry is used instead.
            return CloudService.Find(TranscriptionOptions.ServiceOf(settings)) ?? CloudService.Find("groq");
        }

        /// <summary>
        /// Text is lowercased, every character that is not a letter or whitespace becomes a space,
        /// runs of whitespace collapse to one space, and the result is trimmed before an exact
        /// lookup in whisperOutros. For example, "  Hello,  World! " becomes "hello world". Text
        /// that is empty after this step is never an outro.
        /// </summary>
        internal static bool IsWhisperOutro(string text) {
            string normalized = Regex.Replace((text ?? "").ToLowerInvariant(), @"[^\p{L}\s]", " ");
            normalized = Regex.Replace(normalized, @"\s+", " ").Trim();
            return normalized.Length > 0 && whisperOutros.Contains(normalized);
        }

        /// <summary>
        /// Deletion is best effort: any error is swallowed so that cleanup never interrupts the
        /// dictation flow or the worker thread.
        /// </summary>
        private static void TryDeleteVoiceFile(string path) {
            try {
                if (File.Exists(path)) {
                    File.Delete(path);
                }
            } catch {
            }
        }

        private void RefreshTranscriptMenu() {
            // The null test covers calls made before BuildTranscriptMenu has created the item.
            if (transcriptTimestampsItem != null) {
                transcriptTimestampsItem.Checked = settings.transcriptionTimestamps;
            }
        }

        /// <summary>
        /// Produces "Language: …, recognition: …." from the saved settings. It is announced when a
        /// window enters transcript mode.
        /// </summary>
        private string TranscriptSettingsText() {
            return L.T("Jezik: ", "Jezik: ", "Language: ") + TranscriptionOptions.LanguageName(TranscriptionOptions.LanguageOf(settings)) + L.T(", prepoznavanje: ", ", prepoznavanje: ", ", recognition: ") + TranscriptionOptions.ServiceName(TranscriptionOptions.ServiceOf(settings)) + ".";
        }

        /// <summary>
        /// Returns null when the dialog is cancelled. CheckFileExists stops the dialog from
        /// returning a path to a file that does not exist.
        /// </summary>
        private static string ChooseAudioFile(IWin32Window owner) {
            using (OpenFileDialog dialog = new OpenFileDialog()) {
                dialog.Title = L.T("Otvori zvučnu datoteku", "Otvori zvučnu datoteku", "Open audio file");
                dialog.Filter = L.T("Zvučne datoteke (*.mp3, *.wav)|*.mp3;*.wav", "Zvučne datoteke (*.mp3, *.wav)|*.mp3;*.wav", "Audio files (*.mp3, *.wav)|*.mp3;*.wav");
                dialog.CheckFileExists = true;
                return dialog.ShowDialog(owner) == DialogResult.OK ? dialog.FileName : null;
            }
        }

        /// <summary>
        /// The current window is reused only when it is unmodified, untitled, empty and not already
        /// holding an audio file; otherwise a new window is opened in the same interface language.
        /// Returns the window that accepted the file, or null if the user cancelled or
        /// BeginTranscript refused it.
        /// </summary>
        private WriterForm OpenTextTranscript() {
            string path = ChooseAudioFile(this);
            if (path == null) {
                FocusWritingArea();
                return null;
            }
            bool reuseCurrent = !modified && string.IsNullOrEmpty(currentPath) && editor.TextLength == 0 && string.IsNullOrEmpty(transcriptAudioPath);
            WriterForm target = this;
            if (!reuseCurrent) {
                target = new WriterForm(null, settings.language);
                Program.ShowDocument(target);
            }
            return target.BeginTranscript(path) ? target : null;
        }

        /// <summary>
        /// Checks the path again because it is internal and may be given paths that did not come
        /// from the file dialog. The extension is lowercased, so ".MP3" is accepted too.
        /// </summary>
        internal bool BeginTranscript(string path) {
            string extension = Path.GetExtension(path).ToLowerInvariant();
            if (!File.Exists(path) || (extension != ".mp3" && extension != ".wav")) {
                AccessibleDialog.Alert(this, L.T("Zvučna datoteka nije otvorena", "Zvučna datoteka nije otvorena", "Audio file not opened"), L.T("Podržane su samo postojeće datoteke MP3 i WAV.", "Podržane su samo postojeće datoteke MP3 i WAV.", "Only existing MP3 and WAV files are supported."));
                FocusWritingArea();
                return false;
            }
            // These three fields are set together and cleared together in EndTranscriptMode.
            transcriptMode = true;
            transcriptAudioPath = path;
            transcriptName = L.T("Transkript ", "Transkript ", "Transcript ") + Path.GetFileNameWithoutExtension(path);
            UpdateTitle();
            Activate();
            FocusWritingArea();
            AnnounceFromEditor(transcriptName + ". " + TranscriptSettingsText() + L.T(" Prijepis pokrećete s Alt+Shift+T; jezik i prepoznavanje birate u izborniku Datoteka > Transkript teksta.", " Prepis pokrećete sa Alt+Shift+T; jezik i prepoznavanje birate u meniju Datoteka > Transkript teksta.", " Start the transcription with Alt+Shift+T; choose the language and recognition in File > Text transcript."));
            return true;
        }

        /// <summary>
        /// Clearing transcriptAudioPath makes StartTranscript ask for a file again. It also lets
        /// OpenTextTranscript reuse this window once the other conditions hold.
        /// </summary>
        private void EndTranscriptMode() {
            transcriptMode = false;
            transcriptName = null;
            transcriptAudioPath = null;
            RefreshTranscriptMenu();
        }

        private bool HandleTranscriptKey(Keys keyData) {
            if (keyData == (Keys.Alt | Keys.Shift | Keys.T)) {
                StartTranscriptCommand();
                return true;
            }
            return false;
        }

        /// <summary>
        /// In a transcript window the transcription starts at once. From any other window a file is
        /// chosen first, and the transcription runs in whichever window accepted it, which may be a
        /// new one.
        /// </summary>
        private void StartTranscriptCommand() {
            if (transcriptMode) {
                StartTranscript();
                return;
            }
            WriterForm target = OpenTextTranscript();
            if (target != null) {
                target.StartTranscript();
            }
        }

        private void ChooseTranscriptLanguage() {
            // A null result means nothing changed, so the announcement names the language still in
            // effect.
            string selected = TranscriptionServiceDialog.ChooseLanguage(this, settings);
            FocusWritingArea();
            RefreshTranscriptMenu();
            AnnounceFromEditor(selected == null ? L.T("Jezik govora nije promijenjen: ", "Jezik govora nije promenjen: ", "Spoken language not changed: ") + TranscriptionOptions.LanguageName(TranscriptionOptions.LanguageOf(settings)) : L.T("Jezik govora: ", "Jezik govora: ", "Spoken language: ") + TranscriptionOptions.LanguageName(selected));
        }

        private void ChooseTranscriptService() {
            // As with the language, null means no change, and the current service is announced.
            string selected = TranscriptionServiceDialog.Choose(this, settings);
            FocusWritingArea();
            RefreshTranscriptMenu();
            AnnounceFromEditor(selected == null ? L.T("Prepoznavanje nije promijenjeno: ", "Prepoznavanje nije promenjeno: ", "Recognition not changed: ") + TranscriptionOptions.ServiceName(TranscriptionOptions.ServiceOf(settings)) : L.T("Prepoznavanje govora: ", "Prepoznavanje govora: ", "Speech recognition: ") + TranscriptionOptions.ServiceName(selected));
        }

        /// <summary>
        /// Writes the language straight into the settings and saves it.
        /// </summary>
        private void SetTranscriptLanguage(string code) {
            settings.transcriptionLanguage = code;
            SaveTranscriptSettings();
            AnnounceFromEditor(L.T("Jezik govora: ", "Jezik govora: ", "Spoken language: ") + TranscriptionOptions.LanguageName(code));
        }

        private void ToggleTranscriptTimestamps() {
            // The flag is flipped before saving. SaveTranscriptSettings then refreshes the menu
            // check to match.
            settings.transcriptionTimestamps = !settings.transcriptionTimestamps;
            SaveTranscriptSettings();
            AnnounceFromEditor(settings.transcriptionTimestamps ? L.T("Vremenske oznake uključene.", "Vremenske oznake uključene.", "Timestamps on.") : L.T("Vremenske oznake isključene.", "Vremenske oznake isključene.", "Timestamps off."));
        }

        /// <summary>
        /// Uses the saved service without the fallback used for dictation. The announcement depends
        /// only on whether the key dialog reports that the key was saved.
        /// </summary>
        private void EditCloudKey() {
            CloudService service = CloudService.Find(TranscriptionOptions.ServiceOf(settings));
            bool saved = CloudKeyDialog.Show(this, settings, service);
            FocusWritingArea();
            AnnounceFromEditor(saved ? L.T("Ključ za ", "Ključ za ", "The key for ") + service.Name + L.T(" je spremljen.", " je sačuvan.", " was saved.") : L.T("Ključ za ", "Ključ za ", "No key for ") + service.Name + L.T(" nije spremljen.", " nije sačuvan.", " is saved."));
        }

        private void SaveTranscriptSettings() {
            // A failed save is swallowed. The change still applies for this session, and the menu
            // is refreshed either way.
            try {
                settings.Save();
            } catch {
            }
            RefreshTranscriptMenu();
        }

        /// <summary>
        /// Read only is checked before anything else. If no audio file is attached yet, one is
        /// chosen and attached first; refusing it ends the command.
        /// </summary>
        internal void StartTranscript() {
            if (editor.ReadOnly) {
                AnnounceFromEditor(L.T("Dokument je samo za čitanje.", "Dokument je samo za čitanje.", "The document is read only."));
                return;
            }
            if (string.IsNullOrEmpty(transcriptAudioPath)) {
                string path = ChooseAudioFile(this);
                if (path == null || !BeginTranscript(path)) {
                    FocusWritingArea();
                    return;
                }
            }
            // Three outcomes come back from Run. Null means cancelled, an empty string means no
            // speech was found, and anything else is inserted.
            string result = Transcription.Run(this, transcriptAudioPath, 0, TranscriptionOptions.FromSettings(settings), settings);
            // Activation and focus are restored before any announcement so the screen reader
            // speaks from the editor.
            Activate();
            FocusWritingArea();
            RefreshTranscriptMenu();
            if (result == null) {
                AnnounceFromEditor(L.T("Prijepis je prekinut.", "Prepis je prekinut.", "Transcription cancelled."));
                return;
            }
            if (result.Length == 0) {
                AnnounceFromEditor(L.T("U snimci nije prepoznat govor.", "U snimku nije prepoznat govor.", "No speech was recognized in the recording."));
                return;
            }
            InsertTranscript(result);
            // The announcement includes the word count, formatted for the interface culture.
            AnnounceFromEditor(L.T("Prijepis je gotov: ", "Prepis je gotov: ", "Transcription finished: ") + TranscriptionEngine.CountWords(result).ToString(L.Culture) + L.T(" riječi. Tekst je umetnut na mjesto kursora.", " reči. Tekst je umetnut na mesto kursora.", " words. The text was inserted at the caret."));
        }
    }
}
