/*
 * Runs an end-to-end self-test of writing speed and dictation in a given folder, checking each
 * result with WritingTests.Require and a failure message. It first redirects settings into a
 * subfolder and switches to Croatian, which the expected report labels and announcements depend
 * on. It then checks the syllable and speed arithmetic, drives a WritingSpeedForm with a real
 * delay, checks TranscriptionEngine parsing and formatting, and exercises DictationForm keys,
 * seeking and saving against a generated silent WAV file. Each passing stage appends a line to a
 * report that is written to dictation-self-test-ok.txt at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace WriterApp
{
	static class DictationTests
	{
		public static void Run(string folder)
		{
			folder = Path.GetFullPath(folder);
			Directory.CreateDirectory(folder);
			// Must come before AppSettings.Load below so the run reads and writes settings inside
			// the test folder.
			AppSettings.TestFolder = Path.Combine(folder, "settings");
			L.Set(UiLanguage.Croatian);
			StringBuilder report = new StringBuilder();

			// The r in Hrvatska and prst sits between consonants and counts, "ije" in rijeka
			// counts once, and "s" has no vowel at all.
			WritingTests.Require(WritingSpeed.CountSyllables("Hrvatska") == 3 && WritingSpeed.CountSyllables("prst") == 1
				&& WritingSpeed.CountSyllables("rijeka") == 2 && WritingSpeed.CountSyllables("s") == 0
				&& WritingSpeed.CountSyllables("brdo") == 2, "Syllable count is incorrect.");
			WritingSpeedResult measured = WritingSpeed.Measure("Ana ima psa.\r\nDa", TimeSpan.FromSeconds(30));
			// 14 characters without the line break, 4 words of 2 + 2 + 1 + 1 syllables, and 14 *
			// 60 / 30 = 28 per minute.
			WritingTests.Require(measured.Characters == 14 && measured.Words == 4 && measured.Syllables == 6
				&& Math.Round(measured.CharactersPerMinute) == 28, "Writing speed calculation is incorrect.");
			report.AppendLine("PASS: Syllables, characters with spaces, words and per-minute speeds.");

			AppSettings settings = AppSettings.Load();
			using (WritingSpeedForm speedForm = new WritingSpeedForm(settings))
			{
				speedForm.Show();
				Application.DoEvents();
				TextBox editor = (TextBox)speedForm.Controls.OfTypeTextBox();
				// "Brzo pisanje" has 12 characters; the trailing line breaks are not counted,
				// which the check below relies on.
				editor.Text = "Brzo pisanje\r\n\r\n";
				speedForm.StartForTest();
				// Waiting over a second keeps the time out of the under-one-second case and
				// satisfies the check for at least one second.
				Thread.Sleep(1100);
				speedForm.Finish();
				WritingTests.Require(speedForm.Result != null && speedForm.Result.Characters == 12 && speedForm.Result.Time.TotalSeconds >= 1,
					"Writing speed result is missing.");
				// The report must follow the typed text directly, with the Croatian labels chosen
				// at the start.
				WritingTests.Require(editor.Text.StartsWith("Brzo pisanje\r\n\r\nRezultat mjerenja\r\nUkupno vrijeme: ", StringComparison.Ordinal)
					&& editor.Text.Contains("Broj znakova (s prazninama): 12")
					&& editor.Text.Contains("Prosječna brzina (znakova u minuti): "), "Result was not written below the text.");
				string speedPath = Path.Combine(folder, "mjerenje.txt");
				speedForm.SavedPath = speedPath;
				WritingTests.Require(speedForm.Save() && File.ReadAllText(speedPath, Encoding.UTF8) == editor.Text,
					"Writing speed text was not saved as TXT.");
				WritingTests.Require(speedForm.MainMenuStrip.Items.Count == 1, "Writing speed must have only the File menu.");
				speedForm.Close();
			}
			report.AppendLine("PASS: Writing speed window timing, result below the text, TXT save and single File menu.");

			TranscriptSegment first = TranscriptionEngine.ParseSegment("[00:00:00.000 --> 00:00:04.500]   Dobar dan.");
			TranscriptSegment later = TranscriptionEngine.ParseSegment("[01:02:03.040 --> 01:02:09.000]  Čitač zaslona najavljuje napredak.");
			// 01:02:03.040 is 3600000 + 120000 + 3000 + 40 = 3723040, so times are parsed to
			// milliseconds.
			WritingTests.Require(first != null && first.Start == 0 && first.End == 4500 && first.Text == "Dobar dan."
				&& later != null && later.Start == 3723040 && later.End == 3729000, "Whisper segment lines were not parsed.");
			WritingTests.Require(TranscriptionEngine.ParseSegment("whisper_print_timings: total time = 1 ms") == null
				&& TranscriptionEngine.ParseSegment(null) == null, "Non-segment lines must be ignored.");
			List<TranscriptSegment> segments = new List<TranscriptSegment>
			{
				first,
				new TranscriptSegment { Start = 4500, End = 7000, Text = "Ovo je proba." },
				new TranscriptSegment { Start = 10000, End = 12000, Text = "Novi odlomak." }
			};
			// The first two segments touch at 4500 and join with a space, while the 3000 ms gap
			// before 10000 starts a new paragraph.
			WritingTests.Require(TranscriptionEngine.Format(segments, false) == "Dobar dan. Ovo je proba.\r\n\r\nNovi odlomak.",
				"A pause of two seconds must start a new paragraph.");
			// Timestamps show whole minutes and seconds, so the start at 4500 ms prints as 00:04.
			WritingTests.Require(TranscriptionEngine.Format(segments, true) == "[00:00] Dobar dan.\r\n[00:04] Ovo je proba.\r\n[00:10] Novi odlomak.",
				"Timestamps must start each passage.");
			// Eight words: the digit 2 counts as one.
			WritingTests.Require(TranscriptionEngine.CountWords("Jučer smo vidjeli ježa, a danas 2 đaka.") == 8, "Transcribed words were not counted.");

			using (DictationForm dictation = new DictationForm(settings))
			{
				dictation.Show();
				Application.DoEvents();
				// Index 1 is the Sound menu, the second of the two menus checked later.
				ToolStripMenuItem soundMenu = (ToolStripMenuItem)dictation.MainMenuStrip.Items[1];
				WritingTests.Require(!soundMenu.DropDownItems.Cast<ToolStripItem>().Any(x => x.Text.Contains("prijepis")),
					"Dictation writing must not offer automatic transcription.");
				dictation.Close();
			}
			report.AppendLine("PASS: Whisper segment parsing, paragraphs at pauses, timestamps, word count; dictation writing has no automatic transcription.");

			string wavePath = Path.Combine(folder, "diktat.wav");
			// Twelve seconds of silence give the seek checks room to move five seconds forward and
			// back.
			WriteTestWave(wavePath, 12);
			CloudTests.Run(folder, wavePath, settings, report);
			report.AppendLine(WriterForm.TestTranscriptWindow(wavePath));

			using (DictationForm dictation = new DictationForm(settings))
			{
				dictation.Show();
				Application.DoEvents();
				WritingTests.Require(dictation.MainMenuStrip.Items.Count == 2, "Dictation must have File and Sound menus.");
				WritingTests.Require(dictation.OpenAudio(wavePath), "Audio file did not open.");
				WritingTests.Require(!dictation.IsPlayingForTest, "Opening the audio file must not start playback.");
				dictation.PressForTest(Keys.Control | Keys.Space);
				WritingTests.Require(dictation.IsPlayingForTest, "Ctrl+Space in the text did not play.");
				dictation.TypeForTest("Ana ima psa.");
				WritingTests.Require(dictation.IsPlayingForTest, "Typing must not pause playback.");
				dictation.PressForTest(Keys.Control | Keys.Space);
				WritingTests.Require(!dictation.IsPlayingForTest, "Ctrl+Space in the text did not pause.");
				dictation.TypeForTest(" Pas laje.");
				WritingTests.Require(!dictation.IsPlayingForTest, "Typing must not start playback.");
				// Seek moves the position even while paused and while the text has focus; only the
				// arrow keys are limited to the player.
				dictation.Seek(5);
				WritingTests.Require(dictation.LastAnnouncement == "00:05" && !dictation.IsPlayingForTest, "Forward 5 seconds failed while paused.");
				dictation.Seek(-5);
				WritingTests.Require(dictation.LastAnnouncement == "00:00", "Back 5 seconds failed.");
				dictation.PressForTest(Keys.Right);
				WritingTests.Require(dictation.LastAnnouncement == "00:00", "The arrows must not seek while writing.");
				dictation.SwitchFocus();
				Application.DoEvents();
				WritingTests.Require(dictation.PlayerHasFocusForTest && dictation.LastAnnouncement.StartsWith("Svirač", StringComparison.Ordinal),
					"Ctrl+Tab did not reach the player.");
				dictation.PressForTest(Keys.Control | Keys.Space);
				WritingTests.Require(dictation.IsPlayingForTest, "Ctrl+Space in the player did not play.");
				dictation.PressForTest(Keys.Control | Keys.Space);
				WritingTests.Require(!dictation.IsPlayingForTest, "Ctrl+Space in the player did not pause.");
				dictation.PressForTest(Keys.Right);
				// The expected 00:05 shows the arrow moved five seconds on from the start.
				WritingTests.Require(dictation.LastAnnouncement == "00:05", "Right arrow in the player did not seek.");
				// Playback is paused here, so the toggle starts it and Restart must leave it
				// playing.
				dictation.TogglePlayback();
				dictation.Restart();
				WritingTests.Require(dictation.IsPlayingForTest, "Return to start stopped playback.");
				dictation.SwitchFocus();
				Application.DoEvents();
				WritingTests.Require(dictation.LastAnnouncement == "Tekst", "Ctrl+Tab did not return to the text.");
				// A leading asterisk in the window title marks unsaved changes.
				WritingTests.Require(dictation.Text.StartsWith("*", StringComparison.Ordinal), "Typed text did not mark the dictation as modified.");
				string textPath = Path.Combine(folder, "diktat.txt");
				dictation.SavedPath = textPath;
				// The saved file must hold exactly the two typed fragments and nothing else.
				WritingTests.Require(dictation.Save() && File.ReadAllText(textPath, Encoding.UTF8) == "Ana ima psa. Pas laje.",
					"Dictation text was not saved as TXT.");
				dictation.Close();
			}
			report.AppendLine("PASS: Dictation audio open, Ctrl+Space play/pause in the text and the player, typing leaves playback alone, 5-second seek only in the player, return to start and Ctrl+Tab.");
			File.WriteAllText(Path.Combine(folder, "dictation-self-test-ok.txt"), report.ToString());
		}

		/// <summary>
		/// Writes a mono 16-bit PCM WAV at 8000 Hz holding only zero samples; dataLength counts
		/// samples, so the byte sizes are doubled and 12 s give 96000 samples or 192000 data bytes.
		/// </summary>
		internal static void WriteTestWave(string path, int seconds)
		{
			int dataLength = 8000 * seconds;
			using (BinaryWriter output = new BinaryWriter(File.Create(path)))
			{
				output.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
				output.Write(36 + dataLength * 2);
				output.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt "));
				output.Write(16);
				output.Write((short)1);
				output.Write((short)1);
				output.Write(8000);
				// Byte rate 16000 and block align 2 follow from 8000 samples per second of one
				// 2-byte channel.
				output.Write(16000);
				output.Write((short)2);
				output.Write((short)16);
				output.Write(System.Text.Encoding.ASCII.GetBytes("data"));
				output.Write(dataLength * 2);
				for (int i = 0; i < dataLength; i++) output.Write((short)0);
			}
		}

		/// <summary>
		/// Looks only at direct children, returning the first TextBox or null when there is none.
		/// </summary>
		static Control OfTypeTextBox(this Control.ControlCollection controls)
		{
			foreach (Control control in controls) if (control is TextBox) return control;
			return null;
		}
	}
}
