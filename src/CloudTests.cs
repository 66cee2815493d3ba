/*
 * Runs one long self-test of the cloud transcription code and checks each step with
 * WritingTests.Require. It splits the given WAV and a built MP3 into upload parts, feeds
 * hand-written service answers to the parsers, and stores and clears keys in the shared settings.
 * A background TCP listener then plays the cloud service for five requests, and ReadRequest pulls
 * each whole request off its socket. The parts and the MP3 built early are reused at the end for
 * the length checks, followed by the waiting estimate and the progress window's finish, which a
 * timer confirms. Each group of checks appends one PASS line to the report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Linq;

namespace WriterApp
{
    // Tests of transcription with a cloud service: splitting the recording into
    // parts, reading the answers and joining them back. A small local server
    // answers instead of the cloud.
    static class CloudTests
    {
        /// <summary>
        /// Expects wav to fit the WAV checks below (12000 ms long, four parts at a 50000-byte
        /// limit) and folder to be writable. The key tests change settings on disk, and each key
        /// they set is emptied again later in the run.
        /// </summary>
        internal static void Run(string folder, string wav, AppSettings settings, StringBuilder report)
        {
            // Each part must be a standalone WAV with a 44-byte header in front of its slice of
            // samples, which is why 44 is subtracted in the size checks below.
            List<AudioChunk> parts = AudioSplitter.Split(wav, 50000).ToList();
            byte[] sound = File.ReadAllBytes(wav);
            // Bytes 0–3 and 36–39 must hold the RIFF and data tags. The 32-bit value at 4 must be
            // the part size minus 8, and the one at 40 the sample byte count, that is, the part
            // length minus the 44-byte header.
            WritingTests.Require(parts.Count == 4 &&
                parts.All(c => c.Data.Length <= 50000 &&
                    Encoding.ASCII.GetString(c.Data, 0, 4) == "RIFF" &&
                    Encoding.ASCII.GetString(c.Data, 36, 4) == "data" &&
                    BitConverter.ToInt32(c.Data, 40) == c.Data.Length - 44 &&
                    BitConverter.ToInt32(c.Data, 4) == c.Data.Length - 8),
                "WAV parts are not valid recordings.");
            // Parts start 3122 ms apart, and their sample bytes add up to the source's, so nothing
            // is lost or repeated at a cut. Example: the fourth part starts at 3 × 3122 = 9366 ms.
            WritingTests.Require(parts.Select(c => c.StartMilliseconds).SequenceEqual(new int[] { 0, 3122, 6244, 9366 }) &&
                parts.Sum(c => c.Data.Length - 44) == sound.Length - 44,
                "WAV parts do not cover the recording in order.");
            // With a 1 MiB limit the whole file fits, so exactly one part comes back with the
            // file's full length.
            WritingTests.Require(AudioSplitter.Split(wav, 1048576).Single().Data.Length == sound.Length,
                "A small recording must be sent whole.");

            // An MP3 recording has to be cut on frame borders, so that every
            // part plays on its own. A frame is 417 bytes for 44.1 kHz and 262
            // for 22.05 kHz.
            string mp3 = Path.Combine(folder, "frames.mp3");
            using (MemoryStream frames = new MemoryStream())
            {
                // Thirty bytes come before the first frame. The first part must still start with
                // the 0xFF frame byte, so the splitter has to skip them.
                frames.Write(new byte[] { 73, 68, 51, 3, 0, 0, 0, 0, 0, 20 }, 0, 10);
                frames.Write(new byte[20], 0, 20);
                // One hundred frames of 417 bytes. Each carries the header that FrameLength reads
                // below as 417 bytes, 1152 samples and 44100 Hz, and is zeros after it.
                for (int n = 0; n < 100; n++)
                {
                    byte[] frame = new byte[417];
                    frame[0] = 0xFF; frame[1] = 0xFB; frame[2] = 0x90; frame[3] = 0x64;
                    frames.Write(frame, 0, frame.Length);
                    // A single stray byte follows frame 95. It lands in the last part (frames
                    // 90–99), whose size is not checked exactly.
                    if (n == 95)
                    {
                        frames.WriteByte(0);
                    }
                }
                File.WriteAllBytes(mp3, frames.ToArray());
            }
            int samples;
            int freq;
            // FrameLength reads the four header bytes at the given offset and returns the frame
            // size. Samples per frame and the sample rate come back through the out parameters,
            // and the second header covers the half-rate case.
            WritingTests.Require(AudioSplitter.FrameLength(new byte[] { 0xFF, 0xFB, 0x90, 0x64 }, 0, out samples, out freq) == 417 && samples == 1152 && freq == 44100 &&
                AudioSplitter.FrameLength(new byte[] { 0xFF, 0xF3, 0x92, 0x64 }, 0, out samples, out freq) == 262 && samples == 576 && freq == 22050,
                "MP3 frame sizes are wrong.");

            // 12510 is exactly 30 frames of 417 bytes, so each of the first three parts holds 30
            // whole frames. Start times count frames: 30 × 1152 / 44100 s ≈ 783.7 ms rounds to
            // 784, 60 frames to 1567 and 90 frames to 2351.
            List<AudioChunk> pieces = AudioSplitter.Split(mp3, 12510).ToList();
            WritingTests.Require(pieces.Count == 4 &&
                pieces.Take(3).All(c => c.Data.Length == 12510) &&
                pieces.All(c => c.Data[0] == 0xFF && c.ContentType == "audio/mpeg") &&
                pieces.Select(c => c.StartMilliseconds).SequenceEqual(new int[] { 0, 784, 1567, 2351 }),
                "MP3 parts do not start at frames: " + string.Join(", ", pieces.Select(c => c.Data.Length + "@" + c.StartMilliseconds)));

            // The last argument is the part's offset in milliseconds, added to segment times given
            // in seconds: 2.48 s becomes 60000 + 2480 = 62480. The third segment's text is only a
            // space, so it is dropped, and the other texts lose their leading space.
            List<TranscriptSegment> items = CloudTranscription.ParseResponse(
                "{\"duration\":9.5,\"text\":\"Dobar dan. Kako ste?\",\"segments\":[" +
                "{\"id\":0,\"start\":0.0,\"end\":2.48,\"text\":\" Dobar dan.\"}," +
                "{\"id\":1,\"start\":3,\"end\":5.5,\"text\":\" Kako ste?\"}," +
                "{\"start\":6,\"end\":7,\"text\":\" \"}]}", 60000);
            WritingTests.Require(items.Count == 2 && items[0].Start == 60000 && items[0].End == 62480 &&
                items[0].Text == "Dobar dan." && items[1].Start == 63000 && items[1].Text == "Kako ste?",
                "Cloud segments were not read with their offset.");
            // Without segments the whole text is one part as long as the answer.
            List<TranscriptSegment> plain = CloudTranscription.ParseResponse("{\"text\":\" Samo tekst. \",\"duration\":4.25}", 1000);
            // Offset 1000 plus duration 4.25 s gives an end of 5250 ms, and the spaces around the
            // text are trimmed.
            WritingTests.Require(plain.Count == 1 && plain[0].Start == 1000 && plain[0].End == 5250 && plain[0].Text == "Samo tekst.",
                "An answer without segments was not read.");

            // The multipart form with the file and the options.
            string body = Encoding.UTF8.GetString(CloudTranscription.BuildBody("B", "whisper-1", "auto", new AudioChunk { Data = new byte[] { 0x41, 0x42 }, FileName = "audio.wav", ContentType = "audio/wav" }));
            // The boundary is B and each option is its own form field, with no language field when
            // the language is auto. The file bytes AB sit between the file's part headers and the
            // closing --B-- line.
            WritingTests.Require(body.Contains("name=\"model\"\r\n\r\nwhisper-1\r\n") && body.Contains("name=\"response_format\"\r\n\r\nverbose_json") &&
                !body.Contains("name=\"language\"") && body.Contains("filename=\"audio.wav\"\r\nContent-Type: audio/wav\r\n\r\nAB\r\n--B--\r\n"),
                "The upload form is wrong.");

            // The API key is kept encrypted, so that it is not read from the file.
            CloudKeys.Set(settings, "openai", "sk-test-123");
            // The reload through AppSettings.Load shows that Set also writes the settings file,
            // yet the file's text never holds the key in plain form.
            WritingTests.Require(CloudKeys.Get(settings, "openai") == "sk-test-123" && !File.ReadAllText(AppSettings.FilePath).Contains("sk-test-123") &&
                CloudKeys.Get(AppSettings.Load(), "openai") == "sk-test-123", "The API key was not kept encrypted.");
            CloudKeys.Set(settings, "openai", "");
            // Setting an empty string deletes the entry, and Get then returns null rather than an
            // empty string.
            WritingTests.Require(CloudKeys.Get(settings, "openai") == null, "An empty key did not remove the saved key.");

            // The help in the key window: which service to use and where to get
            // the key.
            string help = CloudKeyDialog.Guide(CloudService.Find("groq"));
            // Groq must be listed first and marked free. Its help must mention the free key, the
            // key page, the button to press and the gsk_ prefix that such keys begin with.
            WritingTests.Require(CloudService.All[0].Id == "groq" && CloudService.All[0].Free && help.Contains("besplatan ključ") &&
                help.Contains("console.groq.com/keys") && help.Contains("Create API Key") && help.Contains("gsk_") &&
                CloudKeyDialog.Guide(CloudService.Find("openai")).Contains("Billing"),
                "The key instructions are missing.");
            // Describe must report for a service with no stored key that the key is not saved.
            WritingTests.Require(CloudKeyDialog.Guide(CloudService.Find("deepgram")).Contains("console.deepgram.com") &&
                CloudKeyDialog.Guide(CloudService.Find("gladia")).Contains("Gladia") &&
                TranscriptionServiceDialog.Describe(settings, CloudService.Find("assemblyai")).Contains("Ključ nije spremljen"),
                "The key instructions of the new services are missing.");

            // The answer of each new service is read as its own.
            WritingTests.Require(CloudTranscription.ParseDeepgram("{\"results\":{\"utterances\":[{\"start\":0.5,\"end\":2.25,\"transcript\":\"Dobar dan.\"},{\"start\":3,\"end\":4,\"transcript\":\"Kako ste?\"}]}}")
                    .Select(x => x.Start + ":" + x.Text).SequenceEqual(new string[] { "500:Dobar dan.", "3000:Kako ste?" }) &&
                CloudTranscription.ParseDeepgram("{\"results\":{\"channels\":[{\"alternatives\":[{\"transcript\":\"Samo tekst.\"}]}]}}").Single().Text == "Samo tekst.",
                "Deepgram answers were not read.");
            // In the Deepgram answer above, utterance times are seconds scaled to milliseconds
            // (0.5 → 500), and without utterances the channel transcript becomes one segment.
            // AssemblyAI sentence times are already milliseconds and pass through unchanged.
            WritingTests.Require(CloudTranscription.ParseSentences("{\"sentences\":[{\"text\":\"Prva.\",\"start\":120,\"end\":900},{\"text\":\"Druga.\",\"start\":1000,\"end\":2000}]}")
                    .Select(x => x.Start + "-" + x.End + ":" + x.Text).SequenceEqual(new string[] { "120-900:Prva.", "1000-2000:Druga." }),
                "AssemblyAI sentences were not read.");
            // Words are joined with spaces, and punctuation that attaches to the previous word is
            // appended without one. The word at 3.0 s, after the full stop and a 2.2 s gap, opens
            // a new segment. Each segment keeps its first word's start (0.1 s → 100).
            WritingTests.Require(CloudTranscription.ParseSpeechmatics("{\"results\":[" +
                "{\"type\":\"word\",\"start_time\":0.1,\"end_time\":0.4,\"alternatives\":[{\"content\":\"Dobar\"}]}," +
                "{\"type\":\"word\",\"start_time\":0.5,\"end_time\":0.8,\"alternatives\":[{\"content\":\"dan\"}]}," +
                "{\"type\":\"punctuation\",\"attaches_to\":\"previous\",\"start_time\":0.8,\"end_time\":0.8,\"alternatives\":[{\"content\":\".\"}]}," +
                "{\"type\":\"word\",\"start_time\":3.0,\"end_time\":3.4,\"alternatives\":[{\"content\":\"Novo\"}]}]}")
                    .Select(x => x.Start + ":" + x.Text).SequenceEqual(new string[] { "100:Dobar dan.", "3000:Novo" }),
                "Speechmatics words were not joined into sentences.");
            // A bare space entry between Dobar and dan. is merged into the text. A segment runs
            // from its first word's start to its last word's end, a new one begins after the word
            // ending in a full stop, and Hvala loses its leading space.
            List<TranscriptSegment> timed = CloudTranscription.JoinWords(new TranscriptSegment[] {
                new TranscriptSegment { Start = 0, End = 300, Text = "Dobar" },
                new TranscriptSegment { Start = 300, End = 310, Text = " " },
                new TranscriptSegment { Start = 310, End = 700, Text = "dan." },
                new TranscriptSegment { Start = 900, End = 1200, Text = " Hvala" } });
            WritingTests.Require(timed.Select(x => x.Start + "-" + x.End + ":" + x.Text).SequenceEqual(new string[] { "0-700:Dobar dan.", "900-1200:Hvala" }),
                "Timed words (ElevenLabs) were not joined into sentences.");

            // Azure answers, locales and regions.
            WritingTests.Require(CloudTranscription.ParseAzure("{\"durationMilliseconds\":5000,\"combinedPhrases\":[{\"text\":\"Dobar dan. Kako ste?\"}]," +
                    "\"phrases\":[{\"offsetMilliseconds\":80,\"durationMilliseconds\":1500,\"text\":\"Dobar dan.\"}," +
                    "{\"offsetMilliseconds\":2000,\"durationMilliseconds\":1000,\"text\":\"Kako ste?\"}]}")
                    .Select(x => x.Start + "-" + x.End + ":" + x.Text).SequenceEqual(new string[] { "80-1580:Dobar dan.", "2000-3000:Kako ste?" }) &&
                CloudTranscription.ParseAzure("{\"durationMilliseconds\":900,\"combinedPhrases\":[{\"text\":\"Samo tekst.\"}]}").Single().Text == "Samo tekst." &&
                CloudTranscription.AzureLocales("hr").Single() == "hr-HR" && CloudTranscription.AzureLocales("auto").Contains("hr-HR"),
                "Azure answers were not read.");
            // In the Azure answers above, a phrase ends at offset plus duration (80 + 1500 =
            // 1580). Region text is lowercased with its spaces removed, and only the first host
            // label is kept from an endpoint address. Empty text and a one-letter name give null.
            WritingTests.Require(CloudKeys.NormalizeRegion("West Europe") == "westeurope" &&
                CloudKeys.NormalizeRegion(" https://northeurope.api.cognitive.microsoft.com/ ") == "northeurope" &&
                CloudKeys.NormalizeRegion("") == null && CloudKeys.NormalizeRegion("x") == null,
                "Azure regions are not read.");
            CloudKeys.Set(settings, "azure", "abc123");
            CloudKeys.Set(settings, "azure-region", "");
            // Azure counts as ready only with both the key and a region, so the key alone is not
            // enough.
            WritingTests.Require(!CloudKeys.Ready(settings, CloudService.Find("azure")), "Azure must not be ready without a region.");
            CloudKeys.Set(settings, "azure-region", "westeurope");
            // ForRequest joins the region and the key with a bar, region first.
            WritingTests.Require(CloudKeys.Ready(settings, CloudService.Find("azure")) &&
                CloudKeys.ForRequest(settings, CloudService.Find("azure")) == "westeurope|abc123" &&
                CloudKeyDialog.Guide(CloudService.Find("azure")).Contains("Keys and Endpoint"),
                "The Azure key and region are not kept.");
            // Both Azure entries are emptied so that the saved settings do not keep the test
            // values.
            CloudKeys.Set(settings, "azure", "");
            CloudKeys.Set(settings, "azure-region", "");

            report.AppendLine("PASS: WAV and MP3 recordings split into parts under the cloud size limit, cloud answers with offsets, the upload form and the encrypted API key.");

            // The cloud service itself.
            List<string> requests = new List<string>();
            // Port 0 lets the system pick a free loopback port, which is then read back from
            // LocalEndpoint.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Thread thread = new Thread(() =>
            {
                try
                {
                    // Five connections are served: four for the parts of the first transcription
                    // and one for the refused key.
                    for(int n = 0; n < 5; n++)
                    {
                        using(TcpClient client = listener.AcceptTcpClient())
                        using(NetworkStream stream = client.GetStream())
                        {
                            string request = ReadRequest(stream);
                            lock(requests)
                            {
                                requests.Add(request);
                            }
                            // Only a request carrying the expected bearer key gets a 200 answer,
                            // with one segment at 0.5–2.5 s numbered by connection. Any other
                            // request gets 401 with an error message that the client must pass on.
                            bool right = request.Contains("Authorization: Bearer sk-test-key");
                            string answer = right ? "{\"duration\":3.1,\"segments\":[{\"start\":0.5,\"end\":2.5,\"text\":\" Dio " + (n + 1) + ".\"}]}"
                                : "{\"error\":{\"message\":\"Incorrect API key provided.\"}}";
                            byte[] payload = Encoding.UTF8.GetBytes(answer);
                            // Content-Length and Connection: close tell the client exactly where
                            // the answer ends.
                            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + (right ? "200 OK" : "401 Unauthorized") + "\r\nContent-Type: application/json\r\nContent-Length: " + payload.Length + "\r\nConnection: close\r\n\r\n");
                            stream.Write(head, 0, head.Length);
                            stream.Write(payload, 0, payload.Length);
                        }
                    }
                }
                catch(SocketException) { }
                catch(IOException) { }
            });
            // A background thread does not keep the process alive. Stop in the finally below makes
            // a waiting AcceptTcpClient throw, and the catches absorb that.
            thread.IsBackground = true;
            thread.Start();
            try
            {
                CloudService service = new CloudService { Id = "test", Name = "Test", Host = "127.0.0.1", Address = "http://127.0.0.1:" + port + "/v1/audio/transcriptions", Model = "whisper-test" };
                List<string> finished = new List<string>();
                List<double> done = new List<double>();
                int reported = 0;
                // The last argument splits at 50000 bytes, as in the first WAV check, so four
                // parts are sent. At least eight fractions must arrive, all in 0–1, ending at 1,
                // and one must fall between 0.1 and 0.25, inside the first quarter, which shows
                // movement within a part.
                List<TranscriptSegment> joined = CloudTranscription.Transcribe(service,
                    "sk-test-key", wav, "hr",
                    (part, count, fraction, waiting) => { lock(done) { if(!finished.Contains(part + "/" + count)) finished.Add(part + "/" + count); done.Add(fraction); } },
                    s => { reported++; }, () => false, 50000);
                // The progress value moves within the parts and ends at one.
                WritingTests.Require(done.Count >= 8 && done.All(x => x >= 0 && x <= 1) && Math.Abs(done.Last() - 1) < 0.001 && done.Any(x => x > 0.1 && x < 0.25),
                    "Cloud progress does not follow the parts: " + string.Join(" ", done.Select(x => x.ToString("0.00", CultureInfo.InvariantCulture))));
                // Each start is 0.5 s plus its part's offset: 500, 3122 + 500 = 3622, 6244 + 500 =
                // 6744 and 9366 + 500 = 9866. The second callback runs once per part.
                WritingTests.Require(finished.SequenceEqual(new string[] { "1/4", "2/4", "3/4", "4/4" }) && reported == 4 &&
                    joined.Select(s => s.Start).SequenceEqual(new int[] { 500, 3622, 6744, 9866 }) &&
                    joined[3].Text == "Dio 4.", "The cloud transcript did not join the parts in order: " + string.Join(", ", joined.Select(s => s.Start + " " + s.Text)));
                // RIFF in every body shows that each part was uploaded as a WAV file.
                WritingTests.Require(requests.Count == 4 && requests.All(r => r.StartsWith("POST /v1/audio/transcriptions ", StringComparison.Ordinal) &&
                    r.Contains("name=\"language\"\r\n\r\nhr\r\n") && r.Contains("whisper-test") && r.Contains("RIFF")), "The cloud requests are wrong.");
                try
                {
                    CloudTranscription.Transcribe(service,
                        "wrong", wav, "auto", (a, b, c, d) => { }, s => { }, () => false, 0);
                    // An InvalidOperationException is not caught by the InvalidDataException
                    // handler, so it fails the run if the refused key does not throw.
                    throw new InvalidOperationException("A refused key must fail.");
                }
                catch(InvalidDataException e)
                {
                    // The message must begin with the fixed refusal text and also carry the
                    // service's own error message.
                    WritingTests.Require(e.Message.StartsWith("Ključ API-ja nije prihvaćen.", StringComparison.Ordinal) && e.Message.Contains("Incorrect API key provided."), "A refused key was not explained: " + e.Message);
                }
            }
            finally
            {
                // Stopping the listener ends the server thread even when a step above failed.
                listener.Stop();
            }
            report.AppendLine("PASS: Cloud transcription sends each part with the key and language, joins the answers at their place in the recording and explains a refused key.");

            // The length of the recordings and of their parts.
            WritingTests.Require(AudioSplitter.LengthMilliseconds(wav) == 12000 &&
                AudioSplitter.LengthMilliseconds(mp3) == 2612 &&
                AudioSplitter.LengthMilliseconds(Path.Combine(folder, "missing.mp3")) == 0,
                "The recording length is wrong: " + AudioSplitter.LengthMilliseconds(wav) + " / " + AudioSplitter.LengthMilliseconds(mp3));
            // The MP3 length is 100 × 1152 / 44100 s ≈ 2612.2 ms, and a missing file gives 0. Each
            // part can lose a fraction of a millisecond to rounding, so the sums may fall 2 ms and
            // 1 ms short.
            WritingTests.Require(parts.Sum(c => c.DurationMilliseconds) >= 11998 && pieces.Sum(c => c.DurationMilliseconds) >= 2611,
                "Part lengths do not add up to the recording.");

            // The waiting estimate grows and stops below the end of the part.
            double early = CloudTranscription.WaitingFraction(0, 60000, true);
            double later = CloudTranscription.WaitingFraction(2, 60000, true);
            double too = CloudTranscription.WaitingFraction(600, 60000, false);
            // The estimate starts at 0.5 for a first argument of 0 and must rise with that
            // argument. Far past the expected time, with the last flag false, it must still stay
            // at or below 0.95.
            WritingTests.Require(Math.Abs(early - 0.5) < 0.001 && later > early &&
                too > later && too <= 0.95, "The waiting estimate must grow and stay below the end of the part.");

            // The progress window ends with a full bar and the finished message.
            string finishedText = "Transkripcija je dovršena: 3 riječi.";

            // A test window is closed when the progress window shows the final
            // message; a timer finds it, since a timer runs while the progress
            // window that is waiting for the confirmation is on screen.
            System.Windows.Forms.Timer confirm = new System.Windows.Forms.Timer { Interval = 100 };
            // Set by the timer so that the checks after Run can see what the window showed when it
            // finished.
            LongTaskDialog seen = null;
            int seenPercent = -1;
            string seenText = null;
            // A Windows Forms timer ticks on the UI thread through the open window's message loop.
            // It stops itself first so that only one window is confirmed.
            confirm.Tick += delegate
            {
                foreach(Form form in Application.OpenForms)
                {
                    LongTaskDialog open = form as LongTaskDialog;
                    // Only a LongTaskDialog that reports Finished is confirmed, and other open
                    // forms are passed over.
                    if(open != null && open.Finished)
                    {
                        confirm.Stop();
                        seen = open;
                        // Percent and text are read before confirming, while the final state is
                        // still shown.
                        seenPercent = open.Percent;
                        seenText = open.StatusText;
                        open.ConfirmForTest();
                        break;
                    }
                }
            };
            confirm.Start();
            // The work reports 40 and then 20, so the bar goes back, and the 100 must come from
            // the finish itself along with the text from the last delegate. The 300 ms sleep keeps
            // the work running across several 100 ms ticks.
            LongTaskDialog dialog = LongTaskDialog.Run(null, "Test", "Počinjem", d =>
            {
                d.Report(40, "40 %");
                d.Report(20, "20 %");
                Thread.Sleep(300);
            }, () => finishedText);
            // Stopped again in case no finished window was found.
            confirm.Stop();
            // seen == dialog proves that the confirmed window is the one Run returned.
            WritingTests.Require(seen == dialog && seenPercent == 100 && seenText == finishedText && dialog.DialogResult == DialogResult.OK && dialog.Failure == null,
                "The progress window did not end with a full bar, the message and OK.");
            report.AppendLine("PASS: Recording length from WAV and MP3, a growing cloud wait estimate, and a progress window that ends with the finished message and OK.");
        }

        // Reads a whole HTTP request (headers and file together).
        static string ReadRequest(Stream stream)
        {
            // Bytes are read one at a time until a blank line (CR LF CR LF) ends the headers, so
            // no body byte is taken early. A closed stream also ends the loop.
            List<byte> raw = new List<byte>();
            while(raw.Count < 4 || raw[raw.Count - 4] != 13 || raw[raw.Count - 3] != 10 || raw[raw.Count - 2] != 13 || raw[raw.Count - 1] != 10)
            {
                int b = stream.ReadByte();
                if(b < 0)
                {
                    break;
                }
                raw.Add((byte)b);
            }
            string head = Encoding.ASCII.GetString(raw.ToArray());
            // Content-Length is found without regard to case, and without it the body is treated
            // as empty.
            System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(head, @"Content-Length: (\d+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            byte[] body = new byte[match.Success ? int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) : 0];
            int filled = 0;
            // Read may return fewer bytes than asked for, so the loop runs until the body is full
            // or the stream closes.
            while(filled < body.Length)
            {
                int n = stream.Read(body, filled, body.Length - filled);
                if(n <= 0)
                {
                    break;
                }
                filled += n;
            }
            // The body is decoded as UTF-8, so binary audio bytes do not round-trip. ASCII text
            // such as form fields and the RIFF tag stays readable for the Contains checks.
            return head + Encoding.UTF8.GetString(body);
        }
    }
}
