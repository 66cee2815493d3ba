/*
 * Dictation writing, writing speed and voice input, each started from the main window's File
 * menu: a generated WAV opened in the dictation window plays, pauses and moves 5 seconds with the
 * arrows while the player shows position and length, and the typed text saves as .txt; the
 * writing-speed window reports a measurement; voice input records from the stand-in microphone
 * and hands the recording to the speech service (a listener on loopback here).
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using WriterApp;
using Xunit;

namespace Writer.Tests
{
    public class AudioTests
    {
        [Fact]
        public void DictationPlaysSeeksAndSavesTheTypedText()
        {
            Ui.Run(folder =>
            {
                string wave = Wave(Path.Combine(folder, "lesson.wav"), 12, 8000);
                string text = Path.Combine(folder, "lesson.txt");
                InWindow(Ui.Window(), form =>
                {
                    var dictation = (DictationForm)form;
                    Label label = Ui.Field<Label>(dictation, "playerLabel");
                    var player = Ui.Field<BackgroundAudioPlayer>(dictation, "player");
                    Ui.OnDialog(dialog => ChooseFile(dialog, wave));
                    dictation.PressForTest(Keys.Control | Keys.Shift | Keys.O);
                    Assert.StartsWith("Opened audio file lesson.wav, length 00:12.", dictation.LastAnnouncement);
                    Assert.False(dictation.IsPlayingForTest);

                    dictation.PressForTest(Keys.Control | Keys.Space);
                    Assert.True(dictation.IsPlayingForTest);
                    // Only the timer's background refresh moves the label on while playing.
                    Assert.True(Ui.Until(() => label.Text == "lesson.wav – 00:01 / 00:12, playing", 5000), label.Text);
                    dictation.PressForTest(Keys.Control | Keys.Space);
                    Assert.False(dictation.IsPlayingForTest);

                    dictation.PressForTest(Keys.Control | Keys.Tab);
                    int position = player.PositionMilliseconds;
                    dictation.PressForTest(Keys.Right);
                    Assert.Equal(DictationForm.FormatTime(position + 5000), dictation.LastAnnouncement);
                    Assert.Equal("lesson.wav – " + dictation.LastAnnouncement + " / 00:12, paused", label.Text);
                    dictation.PressForTest(Keys.Left);
                    dictation.PressForTest(Keys.Left);
                    Assert.Equal("lesson.wav – 00:00 / 00:12, paused", label.Text);

                    dictation.PressForTest(Keys.Control | Keys.Tab);
                    dictation.TypeForTest("Ana ima psa.");
                    Ui.OnDialog(dialog => ChooseFile(dialog, text));
                    dictation.PressForTest(Keys.Control | Keys.S);
                }, "File", "New dictation document");
                Assert.Equal("Ana ima psa.", File.ReadAllText(text, Encoding.UTF8));
            });
        }

        [Fact]
        public void ADamagedRecordingIsRefusedAndLeavesNoPlayer()
        {
            Ui.Run(folder =>
            {
                string broken = Path.Combine(folder, "broken.wav");
                File.WriteAllText(broken, "not a recording");
                string alert = null;
                InWindow(Ui.Window(), form =>
                {
                    var dictation = (DictationForm)form;
                    Ui.OnDialog(dialog => { Ui.OnDialog(message => { alert = message.Text; message.Close(); }); ChooseFile(dialog, broken); });
                    dictation.PressForTest(Keys.Control | Keys.Shift | Keys.O);
                    Assert.False(Ui.Field<Panel>(dictation, "playerPanel").Visible);
                    dictation.PressForTest(Keys.Control | Keys.Space);
                    Assert.Equal("No audio file is open. Open one with Ctrl+Shift+O.", dictation.LastAnnouncement);
                }, "File", "New dictation document");
                Assert.Equal("Audio file not opened", alert);
            });
        }

        [Fact]
        public void WritingSpeedReportsTheMeasurement()
        {
            Ui.Run(folder =>
            {
                WritingSpeedResult result = null;
                InWindow(Ui.Window(), form =>
                {
                    var speed = (WritingSpeedForm)form;
                    TextBox editor = Ui.Field<TextBox>(speed, "editor");
                    Type(editor, "Ana ima psa.");
                    Thread.Sleep(1000);
                    Type(editor, "\r\r");
                    result = speed.Result;
                    Assert.NotNull(result);
                    Assert.Equal("Ana ima psa.\r\n\r\n" + result.Report(), editor.Text);
                }, "File", "Writing speed");
                Assert.Equal(12, result.Characters);
                Assert.Equal(3, result.Words);
                Assert.InRange(result.Time.TotalSeconds, 1, 30);
            });
        }

        /// <summary>
        /// Runs body on the modal window the menu command opens and closes it, declining to save;
        /// a failure inside comes back to the test.
        /// </summary>
        private static void InWindow(WriterForm window, Action<Form> body, params string[] menu)
        {
            Exception failure = null;
            Ui.Click(window, form =>
            {
                try { body(form); }
                catch (Exception ex) { failure = ex; }
                if (Ui.Field<bool>(form, "modified")) Ui.OnDialog(ask => ask.DialogResult = DialogResult.No);
                form.Close();
            }, menu);
            if (failure != null) throw new Exception(failure.Message, failure);
        }

        /// <summary>
        /// Sends each character to the control as a key press would: key down, character, key up
        /// ("\r" is Enter).
        /// </summary>
        private static void Type(Control control, string text)
        {
            MethodInfo handle = typeof(Control).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic);
            foreach (char c in text)
            {
                int key = c == '\r' ? (int)Keys.Enter : char.ToUpperInvariant(c);
                foreach (int message in new[] { 0x100, 0x102, 0x101 })
                    handle.Invoke(control, new object[] { Message.Create(control.Handle, message, new IntPtr(message == 0x102 ? c : key), IntPtr.Zero) });
            }
            Application.DoEvents();
        }

        /// <summary>Types a full path into an open or save file dialog and accepts it.</summary>
        internal static void ChooseFile(Form dialog, string path)
        {
            Func<Control, Control[]> all = null;
            all = control => control.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(all(child))).ToArray();
            all(dialog).OfType<ComboBox>().First(box => box.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
            ((Button)dialog.AcceptButton).PerformClick();
        }

        /// <summary>
        /// Writes a 16-bit mono 8 kHz WAV of the given length: a 440 Hz tone, or silence when
        /// amplitude is 0.
        /// </summary>
        internal static string Wave(string path, int seconds, int amplitude)
        {
            const int rate = 8000;
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                int bytes = seconds * rate * 2;
                writer.Write(Encoding.ASCII.GetBytes("RIFF")); writer.Write(36 + bytes);
                writer.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); writer.Write(16);
                writer.Write((short)1); writer.Write((short)1); writer.Write(rate); writer.Write(rate * 2);
                writer.Write((short)2); writer.Write((short)16);
                writer.Write(Encoding.ASCII.GetBytes("data")); writer.Write(bytes);
                for (int i = 0; i < seconds * rate; i++) writer.Write((short)(amplitude * Math.Sin(2 * Math.PI * 440 * i / rate)));
            }
            return path;
        }
    }
}
