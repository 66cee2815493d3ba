/*
 * Cloud transcription (File > Text transcript) and voice input (File > Voice input) from the main
 * window, against the stand-in speech service (stubs/speech-server) started on a free loopback port,
 * with the program pointed at it through WRITEPAD_SPEECH_SERVER. The recording holds two sounds
 * with a silence between them, which the stand-in turns into two timed segments.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;
using WriterApp;
using static Writer.Tests.Ui;
using Xunit;

namespace Writer.Tests
{
    public class TranscriptionTests
    {
        const string Plain = "Segment 1.\n\nSegment 2.";

        [Fact]
        public void AnAudioFileTranscribesIntoTimedSegmentsInANewWindowAfterConsentAndKey()
        {
            using (new SpeechServer())
                Ui.Run(folder =>
                {
                    string wav = WriteTwoSounds(folder);
                    WriterForm first = Window();
                    Editor(first).Text = "Notes";
                    using (var dialogs = new Dialogs(wav))
                    {
                        Ui.Click(first, null, "File", "Text transcript", "Open audio file");
                        WriterForm transcript = Application.OpenForms.OfType<WriterForm>().Single(f => f != first);
                        Ui.Click(transcript, null, "File", "Text transcript", "Start transcription");

                        // The 2.2 s of silence between the sounds starts a new paragraph.
                        Assert.Equal(Plain, Text(transcript));
                        Assert.Equal("Notes", Text(first));
                        Assert.Equal(new[] { "Open audio file", "Cloud transcription", "API key for Groq", "Automatic transcription" }, Titles(dialogs));
                    }
                    AppSettings saved = AppSettings.Load();
                    Assert.Contains("groq", saved.cloudConsent);
                    Assert.Equal(SpeechServer.Key, CloudKeys.Get(saved, "groq"));
                    Assert.DoesNotContain(SpeechServer.Key, File.ReadAllText(AppSettings.FilePath));
                });
        }

        [Fact]
        public void AnUploadThenPollServiceChosenFromTheMenuTranscribesToo()
        {
            using (new SpeechServer())
                Ui.Run(folder =>
                {
                    string wav = WriteTwoSounds(folder);
                    Prepare(null, "speechmatics", SpeechServer.Key);
                    WriterForm form = Window();
                    using (var dialogs = new Dialogs(wav, "Speechmatics"))
                    {
                        Ui.Click(form, null, "File", "Text transcript", "Choose transcription");
                        // Start transcription in a window with no recording asks for the file first.
                        Ui.Click(form, null, "File", "Text transcript", "Start transcription");

                        Assert.Equal(Plain, Text(form));
                        Assert.Equal(new[] { "Choose transcription", "Cloud transcription", "Open audio file", "Automatic transcription" }, Titles(dialogs));
                    }
                    Assert.Equal("speechmatics", AppSettings.Load().transcriptionService);
                });
        }

        [Fact]
        public void RefusedConsentSendsNothingAndAWrongKeyShowsTheRefusedKeyMessage()
        {
            using (new SpeechServer())
                Ui.Run(folder =>
                {
                    string wav = WriteTwoSounds(folder);
                    Prepare(null, "groq", "gsk_wrong-key");
                    WriterForm form = Window();
                    Assert.True(form.BeginTranscript(wav));
                    using (var refused = new Dialogs(consent: false))
                    {
                        Ui.Click(form, null, "File", "Text transcript", "Start transcription");
                        Assert.Equal(new[] { "Cloud transcription" }, Titles(refused));
                    }
                    using (var dialogs = new Dialogs())
                    {
                        Ui.Click(form, null, "File", "Text transcript", "Start transcription");
                        // The progress window may close before it is seen, so only the others are counted.
                        Assert.Equal(new[] { "Cloud transcription", "Transcription failed" }, Titles(dialogs).Where(t => t != "Automatic transcription"));
                        Assert.StartsWith("The API key was not accepted.", dialogs.Seen.Last().AccessibleDescription);
                    }
                    Assert.Equal("", Text(form));
                });
        }

        [Fact]
        public void TimestampsInTheTranscriptTimeEachSegment()
        {
            using (new SpeechServer())
                Ui.Run(folder =>
                {
                    string wav = WriteTwoSounds(folder);
                    Prepare("groq", "groq", SpeechServer.Key);
                    WriterForm form = Window();
                    Assert.True(form.BeginTranscript(wav));
                    Ui.Click(form, null, "File", "Text transcript", "Timestamps in the transcript");
                    using (new Dialogs())
                        Ui.Click(form, null, "File", "Text transcript", "Start transcription");

                    Assert.Equal("[00:00] Segment 1.\n[00:03] Segment 2.", Text(form));
                    Assert.True(Ui.Menu(form, "File", "Text transcript", "Timestamps in the transcript").Checked);
                    Assert.True(AppSettings.Load().transcriptionTimestamps);
                });
        }

        [Fact]
        public void VoiceInputSendsTheRecordingAndInsertsTheRecognizedText()
        {
            using (new SpeechServer())
                Ui.Run(folder =>
                {
                    // The speech is loud enough to clip, as a close microphone records it.
                    Environment.SetEnvironmentVariable("WRITEPAD_STANDIN_MICROPHONE", WriteTwoSounds(folder, 40000));
                    try
                    {
                        Prepare("groq", "groq", SpeechServer.Key);
                        WriterForm form = Window();
                        Editor(form).Text = "Notes:";
                        Editor(form).Select(6, 0);
                        Ui.Click(form, null, "File", "Voice input", "Start / finish recording speech");
                        Assert.True(Ui.Menu(form, "File", "Voice input", "Start / finish recording speech").Checked);
                        // The stand-in microphone plays the 4.6 s file in real time.
                        Ui.Until(() => false, 5000);
                        Ui.Click(form, null, "File", "Voice input", "Start / finish recording speech");
                        Assert.True(Ui.Until(() => Text(form) != "Notes:", 20000));
                        Assert.Equal("Notes: Segment 1. Segment 2.", Text(form));
                    }
                    finally { Environment.SetEnvironmentVariable("WRITEPAD_STANDIN_MICROPHONE", null); }
                });
        }

        /// <summary>A main window, checked to send recordings to the stand-in and nowhere else.</summary>
        static WriterForm Window()
        {
            WriterForm form = Ui.Window();
            string server = Environment.GetEnvironmentVariable("WRITEPAD_SPEECH_SERVER") + "/";
            Assert.All(CloudService.All, service => Assert.StartsWith(server, service.Address));
            return form;
        }

        /// <summary>Consent for a service (when given) and a stored key, as the program keeps them.</summary>
        static void Prepare(string consent, string service, string key)
        {
            AppSettings settings = AppSettings.Load();
            if (consent != null) settings.cloudConsent.Add(consent);
            CloudKeys.Set(settings, service, key);
        }

        static string[] Titles(Dialogs dialogs) => dialogs.Seen.Select(d => d.Text).ToArray();

        internal static IEnumerable<T> All<T>(Control root) where T : Control
        {
            foreach (Control child in root.Controls)
            {
                if (child is T found) yield return found;
                foreach (T inner in All<T>(child)) yield return inner;
            }
        }


        static string Text(WriterForm form) => Editor(form).Text;

        /// <summary>
        /// A 16 kHz mono WAV of 4.6 s: a tone from 0.3 to 1.3 s and another from 3.5 to 4.3 s,
        /// silence elsewhere. A loudness past the 16-bit range is cut at its limits.
        /// </summary>
        internal static string WriteTwoSounds(string folder, double loudness = 12000)
        {
            const int rate = 16000;
            string path = Path.Combine(folder, "two sounds.wav");
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                int samples = rate * 46 / 10;
                writer.Write(new[] { 'R', 'I', 'F', 'F' }); writer.Write(36 + samples * 2);
                writer.Write(new[] { 'W', 'A', 'V', 'E', 'f', 'm', 't', ' ' }); writer.Write(16);
                writer.Write((short)1); writer.Write((short)1); writer.Write(rate); writer.Write(rate * 2);
                writer.Write((short)2); writer.Write((short)16);
                writer.Write(new[] { 'd', 'a', 't', 'a' }); writer.Write(samples * 2);
                for (int n = 0; n < samples; n++)
                {
                    double t = (double)n / rate;
                    bool sound = (t >= 0.3 && t < 1.3) || (t >= 3.5 && t < 4.3);
                    writer.Write((short)(sound ? Math.Max(short.MinValue, Math.Min(short.MaxValue, loudness * Math.Sin(2 * Math.PI * 440 * t))) : 0));
                }
            }
            return path;
        }
    }

    /// <summary>
    /// Answers each dialog that opens on this thread while it lives, and keeps them in Seen: the
    /// file dialog gets the recording, the service list the named service, the key dialog the
    /// stand-in's key, the progress window is confirmed once finished, and any other dialog is
    /// answered with its accept button (No instead of Yes when consent is false).
    /// </summary>
    internal sealed class Dialogs : IDisposable
    {
        internal readonly List<Form> Seen = new List<Form>();
        readonly Timer timer = new Timer { Interval = 100 };

        internal Dialogs(string file = null, string service = null, bool consent = true)
        {
            var known = new HashSet<Form>(Application.OpenForms.Cast<Form>());
            timer.Tick += delegate
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !known.Contains(f) && f.Visible && !(f is WriterForm));
                if (dialog == null) return;
                known.Add(dialog);
                Seen.Add(dialog);
                TextBox key = TranscriptionTests.All<TextBox>(dialog).FirstOrDefault(t => t.UseSystemPasswordChar);
                ListBox list = TranscriptionTests.All<ListBox>(dialog).FirstOrDefault();
                if (dialog is LongTaskDialog task)
                {
                    Ui.Until(() => task.Finished || task.DialogResult != DialogResult.None || !task.Visible, 30000);
                    if (task.Finished) task.ConfirmForTest();
                }
                else if (dialog.GetType().FullName.StartsWith("System.Windows.Forms.CommonDialog", StringComparison.Ordinal))
                {
                    TranscriptionTests.All<ComboBox>(dialog).First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = file;
                    TranscriptionTests.All<Button>(dialog).First(b => b.Text == "Open").PerformClick();
                }
                else
                {
                    if (key != null) key.Text = SpeechServer.Key;
                    if (list != null) list.SelectedIndex = list.Items.Cast<string>().ToList().FindIndex(i => i.StartsWith(service, StringComparison.Ordinal));
                    DialogResult answer = consent || key != null || list != null ? dialog.AcceptButton.DialogResult : DialogResult.No;
                    TranscriptionTests.All<Button>(dialog).First(b => b.DialogResult == answer).PerformClick();
                }
            };
            timer.Start();
        }

        public void Dispose() => timer.Dispose();
    }

    /// <summary>
    /// The stand-in speech service on a free loopback port; while it runs, WRITEPAD_SPEECH_SERVER
    /// names it, so windows opened meanwhile send their recordings there.
    /// </summary>
    internal sealed class SpeechServer : IDisposable
    {
        internal const string Key = "gsk_stand-in-key";
        readonly Process process;

        internal SpeechServer()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(folder, "stubs", "speech-server", "server.py")))
                folder = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar)) ?? throw new FileNotFoundException("stubs/speech-server/server.py");
            process = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(folder, "stubs", "speech-server", "server.py") + "\" --key " + Key)
                { UseShellExecute = false, RedirectStandardOutput = true });
            Environment.SetEnvironmentVariable("WRITEPAD_SPEECH_SERVER", process.StandardOutput.ReadLine());
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("WRITEPAD_SPEECH_SERVER", null);
            process.Kill();
            process.Dispose();
        }
    }
}
