/*
 * Runs a cloud transcription behind a modal progress dialog and lets the user pick the service and
 * the spoken language from accessible lists. LongTaskDialog starts the work on a background thread
 * once it is shown and marshals progress back with BeginInvoke. When the work ends, it either
 * closes itself or shows a final message with an OK button, and it refuses to close while the
 * worker is still running. Transcription.Run first secures consent and a key through EnsureCloud,
 * then feeds the service's progress and segment callbacks into shared counters, and reads
 * Cancelled and Failure after the dialog returns. Both choosers go through ChoiceDialog and save
 * the result to settings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Forms.Automation;

namespace WriterApp
{
    /// <summary>
    /// Modal dialog that owns one worker thread, created in Start and fed by the work delegate
    /// passed to Run.
    /// </summary>
    sealed class LongTaskDialog : AccessibleForm
    {
        readonly TextBox status;
        readonly ProgressBar bar;
        readonly Button cancel;
        readonly Button ok;
        readonly Action<LongTaskDialog> work;
        readonly Func<string> finished;
        Thread thread;
        /// <summary>
        /// Set on the UI thread by Cancel and read by the worker through Cancelled, hence volatile.
        /// </summary>
        volatile bool cancelled;
        /// <summary>
        /// Tens digit of the last announced progress. For example, moving from 37 to 39 percent
        /// only updates the text, while reaching 40 is spoken.
        /// </summary>
        int announcedStep;

        /// <summary>
        /// Whatever the work delegate threw, caught on the worker thread. When it is set, the
        /// finished callback is skipped.
        /// </summary>
        internal Exception Failure { get; private set; }

        internal bool Cancelled
        {
            get { return cancelled; }
        }

        /// <summary>
        /// Becomes true once the final message is shown. Late Report calls check it so they cannot
        /// overwrite that message.
        /// </summary>
        internal bool Finished { get; private set; }

        internal int Percent
        {
            get { return bar.Value; }
        }

        internal string StatusText
        {
            get { return status.Text; }
        }

        /// <summary>
        /// Cancel and OK share one position and only one is visible at a time; ShowFinished swaps
        /// them. Escape maps to Cancel until the end, then to OK.
        /// </summary>
        LongTaskDialog(string title, string message, Action<LongTaskDialog> work, Func<string> finished)
        {
            this.work = work;
            this.finished = finished;
            Text = title;
            ClientSize = new System.Drawing.Size(570, 200);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = true;
            AutoScaleMode = AutoScaleMode.Font;
            AccessibleRole = AccessibleRole.Dialog;
            AccessibleName = title;

            status = new TextBox { Left = 18, Top = 18, Width = 534, Height = 80, Multiline = true, ReadOnly = true, Text = message, AccessibleName = title, TabIndex = 0 };
            bar = new ProgressBar { Left = 18, Top = 112, Width = 534, Height = 22, Minimum = 0, Maximum = 100, AccessibleName = title };
            cancel = DialogLayout.Button(L.T("Odustani", "Otkaži", "Cancel"), 442, 152, DialogResult.None);
            cancel.TabIndex = 1;
            cancel.Click += delegate { Cancel(); };
            ok = DialogLayout.Button(L.T("U redu", "U redu", "OK"), 442, 152, DialogResult.OK);
            ok.TabIndex = 2;
            ok.Visible = false;
            Controls.AddRange(new Control[] { status, bar, cancel, ok });
            CancelButton = cancel;
            FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                // The worker must finish before the form leaves.
                if (thread != null && thread.IsAlive)
                {
                    // Closing is refused while the worker runs and becomes a cancel request
                    // instead. The worker's final BeginInvoke then closes the form.
                    e.Cancel = true;
                    Cancel();
                }
            };
        }

        /// <summary>
        /// Blocks in ShowDialog until the form closes, then returns the dialog so the caller can
        /// read Cancelled, Failure and Finished. The worker starts from Shown, so the window handle
        /// that BeginInvoke needs already exists.
        /// </summary>
        internal static LongTaskDialog Run(IWin32Window owner, string title, string message, Action<LongTaskDialog> work, Func<string> finished = null)
        {
            LongTaskDialog dialog = new LongTaskDialog(title, message, work, finished);
            dialog.Shown += delegate
            {
                // Keyboard control and screen-reader context live in the dialog.
                dialog.Activate();
                dialog.status.Focus();
                dialog.Start();
            };
            dialog.ShowDialog(owner);
            return dialog;
        }

        void Start()
        {
            thread = new Thread(delegate()
            {
                // An exception from the work lands in Failure instead of escaping the background
                // thread.
                try { work(this); }
                catch (Exception e) { Failure = e; }
                try
                {
                    // The outcome is handled on the UI thread. With no failure, no cancel and a
                    // finished callback that returns text, that text is shown and the dialog waits
                    // for OK. Otherwise the dialog closes with DialogResult.OK, so callers must
                    // tell success apart through Cancelled and Failure.
                    BeginInvoke(new Action(delegate
                    {
                        thread.Join();
                        string message = Failure == null && !cancelled && finished != null ? finished() : null;
                        if (message == null) { DialogResult = DialogResult.OK; Close(); }
                        else { ShowFinished(message); }
                    }));
                }
                catch (InvalidOperationException) { /* form already gone */ }
            });
            // A background thread does not keep the process alive if the application exits while
            // the work runs.
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Puts the bar at 100, which worker progress never reaches because Transcription caps it
        /// at 99. Focus moves to OK, and both Enter and Escape press it.
        /// </summary>
        void ShowFinished(string message)
        {
            Finished = true;
            bar.Value = 100;
            status.Text = message;
            status.AccessibleName = message;
            cancel.Visible = false;
            ok.Visible = true;
            ok.AccessibleDescription = message;
            AcceptButton = ok;
            CancelButton = ok;
            ok.Focus();
            SetStatus(message, true);
        }

        internal void ConfirmForTest()
        {
            ok.PerformClick();
        }

        /// <summary>
        /// Only sets the flag and announces it; the work delegate must poll Cancelled and return
        /// before the dialog can close. A second call does nothing, so the button and a close
        /// attempt can both call it.
        /// </summary>
        void Cancel()
        {
            if (cancelled) { return; }
            cancelled = true;
            cancel.Enabled = false;
            SetStatus(L.T("Prekidam...", "Prekidam...", "Cancelling..."), true);
        }

        /// <summary>
        /// Callable from any thread. The check before BeginInvoke avoids posting to a disposed
        /// form. The same state is checked again inside the posted delegate, because a cancel or
        /// the finish can happen between posting and running.
        /// </summary>
        internal void Report(int percent, string message)
        {
            if (cancelled || IsDisposed) { return; }
            try
            {
                BeginInvoke(new Action(delegate
                {
                    if (cancelled || Finished) { return; }
                    // Progress never moves backwards.
                    percent = Math.Max(bar.Value, Math.Max(0, Math.Min(100, percent)));
                    bar.Value = percent;
                    // Example: bar at 30 with announcedStep 3 and a report of 47 gives step 4, so
                    // the message is announced and announcedStep becomes 4. A following 49 only
                    // updates the text.
                    int step = percent / 10;
                    bool move = step > announcedStep;
                    if (move) { announcedStep = step; }
                    SetStatus(message, move);
                }));
            }
            catch (InvalidOperationException) { /* form already gone */ }
        }

        /// <summary>
        /// Text and accessible name change together, so the box reads the same as what is
        /// announced. MostRecent processing lets a screen reader drop older pending notifications
        /// in favor of this one. Any exception from raising it is ignored, so progress goes on
        /// without assistive technology.
        /// </summary>
        void SetStatus(string message, bool announce)
        {
            if (status.Text != message)
            {
                status.Text = message;
                status.AccessibleName = message;
            }

            if (!announce) { return; }
            try { ScreenReader.Notify(AccessibilityObject, message, false); }
            catch { /* no assistive listener */ }
        }
    }

    static class Transcription
    {
        // The first use of a service asks for consent, distinguishes paid services
        // and warns about what leaves the computer.
        internal static bool EnsureCloud(IWin32Window owner, AppSettings settings, CloudService service)
        {
            // Consent is stored per service Id in settings and asked only once. A refusal returns
            // false before any key is requested.
            if (!settings.cloudConsent.Contains(service.Id))
            {
                string deal = service.Free
                    ? L.T(" Servis daje besplatan ključ API-ja ili besplatnu količinu prijepisa; nakon toga se može naplaćivati.", " Servis daje besplatan ključ API-ja ili besplatnu količinu prepisa; posle toga može da se naplaćuje.", " The service gives a free API key or a free amount of transcription; after that it may charge.")
                    : L.T(" Za servis vam treba vlastiti ključ API-ja, a korištenje se naplaćuje na vašem računu kod servisa.", " Za servis vam treba sopstveni ključ API-ja, a korišćenje se naplaćuje na vašem nalogu kod servisa.", " The service needs your own API key, and use is charged to your account with the service.");
                string question = L.T("Pri prijepisu snimka se šalje putem interneta servisu ", "Pri prepisu snimak se šalje preko interneta servisu ", "The recording is sent over the internet to ") + service.Name + " (" + service.Host + L.T("), koji je obrađuje prema svojim uvjetima korištenja.", "), koji ga obrađuje prema svojim uslovima korišćenja.", "), which processes it under its own terms of use.") + deal +
                    L.T(" Snimke koje ne smiju napustiti računalo nemojte prepisivati. Slati snimke servisu ", " Snimke koji ne smeju da napuste računar nemojte da prepisujete. Slati snimke servisu ", " Do not transcribe recordings that must not leave the computer. Send recordings to ") + service.Name + "?";
                if (AccessibleDialog.Ask(owner, L.T("Prijepis u oblaku", "Prepis u oblaku", "Cloud transcription"), question, MessageBoxButtons.YesNo) != DialogResult.Yes)
                {
                    return false;
                }
                // The consent is added in memory first, so it holds for the rest of this session
                // even if saving fails.
                settings.cloudConsent.Add(service.Id);
                try { settings.Save(); } catch { /* asks again next time */ }
            }
            // With consent in place, a stored key is enough; otherwise the key dialog's result
            // decides.
            return CloudKeys.Ready(settings, service) || CloudKeyDialog.Show(owner, settings, service);
        }

        /// <summary>
        /// Returns the formatted transcript, or null when the user declines, cancels or the request
        /// fails; a failure is shown in an alert first. An unknown service Id falls back to the
        /// entry with Id "groq".
        /// </summary>
        internal static string Run(IWin32Window owner, string audioPath, int lengthMilliseconds, TranscriptionOptions.Choice choice, AppSettings settings)
        {
            CloudService cloud = CloudService.Find(choice.Service) ?? CloudService.Find("groq");
            if (!EnsureCloud(owner, settings, cloud)) { return null; }
            string key = CloudKeys.ForRequest(settings, cloud);
            // A non-positive length is measured from the file. If the result is still not
            // positive, the messages leave out the total time.
            int length = lengthMilliseconds > 0 ? lengthMilliseconds : AudioSplitter.LengthMilliseconds(audioPath);
            List<TranscriptSegment> segments = null;
            Stopwatch clock = Stopwatch.StartNew();
            LongTaskDialog task = LongTaskDialog.Run(owner, L.T("Automatski prijepis", "Automatski prepis", "Automatic transcription"),
                L.T("Šaljem snimku servisu ", "Šaljem snimak servisu ", "Sending the recording to ") + cloud.Name + "...",
                delegate(LongTaskDialog dialog)
                {
                    // Cloud replies arrive on a background thread; the counters are
                    // guarded by a lock and the dialog is updated through Report.
                    object gate = new object();
                    // words and heard grow as segments are accepted; heard is the largest segment
                    // end so far, in milliseconds. shown is the highest percent reported so far,
                    // and phase is the last stage text.
                    int words = 0;
                    int heard = 0;
                    int shown = 0;   // out of 100
                    string phase = null;
                    // Builds the status text under the lock and calls Report outside it. Progress
                    // is capped at 99 so that only the finished message shows completion. The time
                    // estimate starts at 5 percent and scales elapsed time by the remaining share:
                    // 30000 ms elapsed at 25 percent gives 30000 * 75 / 25 = 90000 ms, which
                    // Minutes shows as 2 minutes.
                    Action<int> report = delegate(int percent)
                    {
                        string message;
                        lock (gate)
                        {
                            shown = Math.Max(shown, Math.Max(0, Math.Min(99, percent)));
                            message = (phase ?? L.T("Prijepis", "Prepis", "Transcription")) + ": " + shown.ToString(L.Culture) + " %";
                            if (heard > 0)
                            {
                                message += ", " + DictationForm.FormatTime(heard) + (length > 0 ? " / " + DictationForm.FormatTime(length) : "");
                            }
                            message += ", " + words.ToString(L.Culture) + L.T(" riječi", " reči", " words");
                            if (shown >= 5)
                            {
                                message += L.T(". Preostalo oko ", ". Preostalo oko ", ". About ") + Minutes(clock.ElapsedMilliseconds * (100 - shown) / shown) + L.T("", "", " left");
                            }
                        }
                        dialog.Report(shown, message + ".");
                    };

                    // Each accepted segment adds its words and extends heard. report(0) then
                    // rebuilds the message without lowering progress, because shown keeps its
                    // maximum.
                    Action<TranscriptSegment> accepted = delegate(TranscriptSegment segment)
                    {
                        lock (gate)
                        {
                            words += TranscriptionEngine.CountWords(segment.Text);
                            heard = Math.Max(heard, segment.End);
                        }
                        report(0);
                    };
                    // The progress callback gets the part number, the part count, a done fraction
                    // and whether the service is still working; a done of 0.42 becomes 42 percent.
                    // The delegate after accepted lets Transcribe poll for a cancel.
                    segments = CloudTranscription.Transcribe(cloud, key, audioPath, choice.Language,
                        delegate(int part, int parts, double done, bool waiting)
                        {
                            string portion = parts > 1 ? L.T(", dio ", ", deo ", ", part ") + part.ToString(L.Culture) + L.T(" od ", " od ", " of ") + parts.ToString(L.Culture) : "";
                            lock (gate)
                            {
                                phase = (waiting ? cloud.Name + L.T(" prepoznaje govor", " prepoznaje govor", " is recognizing the speech") : L.T("Šaljem snimku servisu ", "Šaljem snimak servisu ", "Sending the recording to ") + cloud.Name) + portion;
                            }
                            report((int)(done * 100));
                        },
                        accepted,
                        delegate { return dialog.Cancelled; }, 0);
                },
                delegate
                {
                    // Runs on the UI thread only after the worker ends without failure or cancel.
                    // Words are counted again from the returned segments. Both branches return
                    // text, so the dialog always waits for OK here.
                    List<TranscriptSegment> heard = segments ?? new List<TranscriptSegment>();
                    if (heard.Count == 0)
                    {
                        return L.T("Transkripcija je dovršena, ali u snimci nije prepoznat govor.", "Transkripcija je dovršena, ali u snimku nije prepoznat govor.", "The transcription is finished, but no speech was recognized in the recording.");
                    }
                    int words = heard.Sum(delegate(TranscriptSegment s) { return TranscriptionEngine.CountWords(s.Text); });
                    return L.T("Transkripcija je dovršena: ", "Transkripcija je dovršena: ", "The transcription is finished: ") + words.ToString(L.Culture) + L.T(" riječi", " reči", " words") + (length > 0 ? L.T(" iz ", " iz ", " from ") + DictationForm.FormatTime(length) + L.T(" snimke", " snimka", " of recording") : "") + L.T(", za ", ", za ", " in ") + Took(clock.ElapsedMilliseconds) + L.T(". Pritisnite U redu i tekst će biti umetnut na mjesto kursora.", ". Pritisnite U redu i tekst će biti umetnut na mesto kursora.", ". Press OK and the text is inserted at the caret.");
                });
            task.Dispose();
            // An OperationCanceledException from the service counts as a cancel and raises no
            // alert.
            if (task.Cancelled || task.Failure is OperationCanceledException) { return null; }
            if (task.Failure != null)
            {
                AccessibleDialog.Alert(owner, L.T("Prijepis nije uspio", "Prepis nije uspeo", "Transcription failed"), task.Failure.Message);
                return null;
            }

            // A null segment list formats as an empty list.
            return TranscriptionEngine.Format(segments ?? new List<TranscriptSegment>(), choice.Timestamps);
        }

        /// <summary>
        /// Rounds to the nearest second with a floor of 1: 2400 ms gives 2 s, and 300 ms gives 1 s.
        /// From one minute on, it switches to Minutes.
        /// </summary>
        static string Took(long milliseconds)
        {
            if (milliseconds >= 60000) { return Minutes(milliseconds); }
            return Math.Max(1, (milliseconds + 500) / 1000).ToString(L.Culture) + " s";
        }

        /// <summary>
        /// Rounds half up to whole minutes with a floor of 1: 90000 ms gives (90000 + 30000) /
        /// 60000 = 2.
        /// </summary>
        static string Minutes(long milliseconds)
        {
            long minutes = Math.Max(1, (milliseconds + 30000) / 60000);
            return minutes.ToString(L.Culture) + L.T(" min", " min", minutes == 1 ? " minute" : " minutes");
        }

    }

    // A list instead of a combo box: a combo box spoken by a screen reader shows
    // only the selected item. Arrow keys move through the list; Enter accepts the
    // selection.
    static class ChoiceDialog
    {
        /// <summary>
        /// Returns the index picked in items, or -1 when the dialog is closed any other way. A
        /// describe function adds a read-only description box and makes the form taller. extra is
        /// called only when extraButton is set, and only with an item selected.
        /// </summary>
        internal static int Show(IWin32Window owner, string title, string prompt, IList<string> items, int selected, Func<int, string> describe = null, string extraButton = null, Action<IWin32Window, int> extra = null)
        {
            Form form = DialogLayout.Form(title, 640, describe == null ? 380 : 470);
            try
            {
                Label label = DialogLayout.Label(prompt, 15, 12, 600);
                ListBox list = new ListBox { Left = 15, Top = 38, Width = 605, Height = 230, AccessibleName = prompt, TabIndex = 0 };
                list.Items.AddRange(items.Cast<object>().ToArray());
                TextBox detail = describe == null ? null : new TextBox { Left = 15, Top = 278, Width = 605, Height = 110, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, AccessibleName = L.T("Opis", "Opis", "Description"), TabIndex = 1 };
                int top = describe == null ? 285 : 400;
                Button ok = DialogLayout.Button(L.T("Odaberi", "Izaberi", "Choose"), 390, top, DialogResult.OK);
                Button cancel = DialogLayout.Button(L.T("Zatvori", "Zatvori", "Close"), 510, top, DialogResult.Cancel);
                ok.TabIndex = 3; cancel.TabIndex = 4;
                form.Controls.AddRange(new Control[] { label, list, ok, cancel });
                if (detail != null)
                {
                    form.Controls.Add(detail);
                    // Attached before the initial selection is set below, so the description box
                    // is filled as soon as the first item is selected.
                    list.SelectedIndexChanged += delegate
                    {
                        if (list.SelectedIndex >= 0) { detail.Text = describe(list.SelectedIndex); }
                    };
                }
                if (extraButton != null)
                {
                    Button extraCommand = new Button { Text = extraButton, AccessibleName = extraButton, Left = 15, Top = top, Width = 260, Height = 30, TabIndex = 2 };
                    extraCommand.Click += delegate
                    {
                        if (list.SelectedIndex >= 0)
                        {
                            // After the extra dialog, make the description match the
                            // (unchanged) selection and return focus to the list.
                            extra(form, list.SelectedIndex);
                            if (detail != null) { detail.Text = describe(list.SelectedIndex); }
                            list.Focus();
                        }
                    };
                    form.Controls.Add(extraCommand);
                }
                // Double-click accepts like the OK button, but only with an item selected.
                list.DoubleClick += delegate { if (list.SelectedIndex >= 0) { form.DialogResult = DialogResult.OK; form.Close(); } };
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                // The requested index is clamped into the list: -1 selects the first item, and an
                // index past the end selects the last. An empty list leaves nothing selected.
                if (list.Items.Count > 0) { list.SelectedIndex = Math.Max(0, Math.Min(selected, list.Items.Count - 1)); }
                form.Shown += delegate { list.Focus(); };
                // SelectedIndex is read before the finally block disposes the form.
                return form.ShowDialog(owner) == DialogResult.OK ? list.SelectedIndex : -1;
            }
            finally { form.Dispose(); }
        }
    }

    static class TranscriptionServiceDialog
    {
        /// <summary>
        /// Three lines: the name with model and host, the notes, and whether a key is stored.
        /// </summary>
        internal static string Describe(AppSettings settings, CloudService service)
        {
            string key = CloudKeys.Ready(settings, service) ? L.T("Ključ je spremljen.", "Ključ je sačuvan.", "The key is saved.") : L.T("Ključ nije spremljen; Writepad ga traži pri odabiru.", "Ključ nije sačuvan; Writepad ga traži pri izboru.", "No key is saved; Writepad asks for it when you choose the service.");
            return service.Name + " (" + service.Model + ", " + service.Host + ")." + "\r\n" + service.About + "\r\n" + key;
        }

        internal static string Choose(IWin32Window owner, AppSettings settings)
        {
            string title = L.T("Odabir transkripcije", "Izbor transkripcije", "Choose transcription");
            // FindIndex gives -1 when the saved service is not in All, and ChoiceDialog then
            // selects the first entry. The picked index maps straight back into CloudService.All,
            // because the names are built from it in the same order.
            int selected = Array.FindIndex(CloudService.All, delegate(CloudService s) { return s.Id == TranscriptionOptions.ServiceOf(settings); });
            int pick = ChoiceDialog.Show(owner, title, L.T("Servis za prepoznavanje govora (strelice biraju, Enter odabire):", "Servis za prepoznavanje govora (strelice biraju, Enter bira):", "Speech recognition service (arrows select, Enter chooses):"), CloudService.All.Select(delegate(CloudService s) { return s.DisplayName; }).ToList(), selected, delegate(int i) { return Describe(settings, CloudService.All[i]); }, L.T("Ključ API-ja...", "Ključ API-ja...", "API key..."), delegate(IWin32Window form, int i)
            {
                CloudKeyDialog.Show(form, settings, CloudService.All[i]);
            });
            if (pick < 0) { return null; }
            CloudService service = CloudService.All[pick];
            // Choosing a service changes where the recording goes, so the first
            // use always asks.
            if (!Transcription.EnsureCloud(owner, settings, service)) { return null; }
            // The setting changes only after consent and key succeed, so a refusal keeps the
            // previous service.
            settings.transcriptionService = service.Id;
            try { settings.Save(); } catch { /* settings file may be read-only */ }
            return service.Id;
        }

        internal static string ChooseLanguage(IWin32Window owner, AppSettings settings)
        {
            string[] names = TranscriptionOptions.Names();
            // pick indexes the names list and is used directly on Codes, so both must list the
            // languages in the same order. A saved code that is not found gives -1, which selects
            // the first language.
            int selected = Array.IndexOf(TranscriptionOptions.Codes, TranscriptionOptions.LanguageOf(settings));
            int pick = ChoiceDialog.Show(owner, L.T("Jezik govora", "Jezik govora", "Spoken language"), L.T("Jezik kojim se govori u snimci:", "Jezik kojim se govori u snimku:", "The language spoken in the recording:"), names, selected);
            if (pick < 0) { return null; }
            settings.transcriptionLanguage = TranscriptionOptions.Codes[pick];
            try { settings.Save(); } catch { /* settings file may be read-only */ }
            return settings.transcriptionLanguage;
        }
    }

}
