/*
 * Produces the program's sound: it synthesizes and plays short typing cues, drives playback of an
 * imported file through MCI string commands, and captures the microphone through the waveIn API
 * into a 16-bit mono WAV. TypingSoundPlayer builds all its players once in its constructor and
 * afterwards only plays them. AudioPlayer needs Open before its playback and seek calls; Close,
 * ChangeSystemVolume and the properties work without it. MicrophoneRecorder runs capture on its
 * own thread between Start and Stop. That thread fills a shared memory buffer of raw samples,
 * which Stop turns into a file that PeakLevel can later measure for any sound.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace WriterApp
{
    /// <summary>
    /// Holds one preloaded SoundPlayer per cue together with the stream it plays from; each stream
    /// must stay open as long as its player, and Dispose releases both.
    /// </summary>
    internal sealed class TypingSoundPlayer : IDisposable
    {
        private Stream typewriterStream;
        private Stream brailleStream;
        private Stream combinedStream;
        private System.Media.SoundPlayer typewriterPlayer;
        private System.Media.SoundPlayer braillePlayer;
        private System.Media.SoundPlayer combinedPlayer;
        private Stream shiftDownStream;
        private Stream shiftUpStream;
        private System.Media.SoundPlayer shiftDownPlayer;
        private System.Media.SoundPlayer shiftUpPlayer;
        /// <summary>
        /// Counts calls to PlayLineBell; it is raised before playback is tried, so it grows even
        /// when no sound could be produced.
        /// </summary>
        internal int LineBellSequence { get; private set; }
        private Stream lineBellStream;
        private System.Media.SoundPlayer lineBellPlayer;
        /// <summary>
        /// Like LineBellSequence, the start and end cues are counted separately on every
        /// PlayDocumentBoundary call, whether or not a sound plays.
        /// </summary>
        internal int DocumentStartSequence { get; private set; }
        internal int DocumentEndSequence { get; private set; }
        private Stream documentStartStream;
        private Stream documentEndStream;
        private System.Media.SoundPlayer documentStartPlayer;
        private System.Media.SoundPlayer documentEndPlayer;

        /// <summary>
        /// Three key sounds come from embedded resources and five cues are synthesized in memory; a
        /// missing resource or any exception disposes everything built so far, leaving Ready false
        /// instead of throwing.
        /// </summary>
        public TypingSoundPlayer()
        {
            try
            {
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                typewriterStream = assembly.GetManifestResourceStream("Writer.TypewriterKey.wav");
                brailleStream = assembly.GetManifestResourceStream("Writer.PerkinsBraillerKey.wav");
                combinedStream = assembly.GetManifestResourceStream("Writer.CombinedTypingKeys.wav");
                // GetManifestResourceStream returns null for a missing resource; returning here
                // also skips the synthesized cues, so every player stays null.
                if (typewriterStream == null || brailleStream == null || combinedStream == null) { Dispose(); return; }
                shiftDownStream = CreateShiftWave(true);
                shiftUpStream = CreateShiftWave(false);
                lineBellStream = CreateLineBellWave();
                documentStartStream = CreateBoundaryWave(true);
                documentEndStream = CreateBoundaryWave(false);
                typewriterPlayer = new System.Media.SoundPlayer(typewriterStream);
                braillePlayer = new System.Media.SoundPlayer(brailleStream);
                combinedPlayer = new System.Media.SoundPlayer(combinedStream);
                shiftDownPlayer = new System.Media.SoundPlayer(shiftDownStream);
                shiftUpPlayer = new System.Media.SoundPlayer(shiftUpStream);
                lineBellPlayer = new System.Media.SoundPlayer(lineBellStream);
                documentStartPlayer = new System.Media.SoundPlayer(documentStartStream);
                documentEndPlayer = new System.Media.SoundPlayer(documentEndStream);
                // Load reads each stream fully now, so the first keystroke does not wait on
                // parsing the WAV.
                typewriterPlayer.Load(); braillePlayer.Load(); combinedPlayer.Load();
                shiftDownPlayer.Load(); shiftUpPlayer.Load(); lineBellPlayer.Load();
                documentStartPlayer.Load(); documentEndPlayer.Load();
            }
            catch { Dispose(); }
        }

        /// <summary>
        /// True only when every player was created, which means the constructor ran to its end
        /// without a failure.
        /// </summary>
        public bool Ready { get { return typewriterPlayer != null && braillePlayer != null && combinedPlayer != null && shiftDownPlayer != null && shiftUpPlayer != null && lineBellPlayer != null && documentStartPlayer != null && documentEndPlayer != null; } }

        public void Play(bool typewriter, bool braille)
        {
            try
            {
                // Both flags select the combined sound, one flag selects its own sound, and
                // neither flag plays nothing.
                System.Media.SoundPlayer player = typewriter && braille ? combinedPlayer : braille ? braillePlayer : typewriter ? typewriterPlayer : null;
                if (player != null) player.Play();
            }
            catch { /* Sound is convenient feedback, but typing must remain available if playback fails. */ }
        }

        public void PlayShift(bool down)
        {
            try
            {
                System.Media.SoundPlayer player = down ? shiftDownPlayer : shiftUpPlayer;
                if (player != null) player.Play();
            }
            catch { /* The shift cue must never interfere with ordinary text entry. */ }
        }

        public void PlayLineBell()
        {
            // Counted before the try, so the count does not depend on playback succeeding.
            LineBellSequence++;
            try
            {
                // Without the synthesized bell, for example after a failed construction, the
                // system asterisk sound stands in.
                if (lineBellPlayer != null) lineBellPlayer.Play();
                else System.Media.SystemSounds.Asterisk.Play();
            }
            catch { }
        }

        public void PlayDocumentBoundary(bool start)
        {
            if (start) DocumentStartSequence++;
            else DocumentEndSequence++;
            try
            {
                System.Media.SoundPlayer player = start ? documentStartPlayer : documentEndPlayer;
                // Without a player the start cue falls back to the asterisk sound and the end cue
                // to the hand sound, so the two stay distinguishable.
                if (player != null) player.Play();
                else if (start) System.Media.SystemSounds.Asterisk.Play();
                else System.Media.SystemSounds.Hand.Play();
            }
            catch { }
        }


        /// <summary>
        /// Writes a mono 16-bit PCM WAV at 22050 Hz into memory: a 44-byte header and then count
        /// samples, with the RIFF size field equal to 36 plus the data bytes. The down cue lasts
        /// 125 ms, 2756 samples, and falls in pitch from 115 to 70 Hz. The up cue lasts 90 ms, 1984
        /// samples, and rises from 72 to 130 Hz.
        /// </summary>
        private static MemoryStream CreateShiftWave(bool down)
        {
            const int rate = 22050;
            int milliseconds = down ? 125 : 90;
            int count = rate * milliseconds / 1000;
            var stream = new MemoryStream();
            // A fixed seed makes the noise burst identical on every run, so each cue always sounds
            // the same.
            var random = new Random(down ? 1976 : 1977);
            // leaveOpen true keeps the MemoryStream usable after the writer is disposed, which the
            // returned stream needs.
            using (var writer = new BinaryWriter(stream, Encoding.ASCII, true)) {
                writer.Write(Encoding.ASCII.GetBytes("RIFF")); writer.Write(36 + count * 2);
                writer.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); writer.Write(16);
                // Format tag 1 (PCM), one channel, the sample rate, a byte rate of two bytes per
                // sample, a block align of 2 and 16 bits per sample.
                writer.Write((short)1); writer.Write((short)1); writer.Write(rate); writer.Write(rate * 2); writer.Write((short)2); writer.Write((short)16);
                writer.Write(Encoding.ASCII.GetBytes("data")); writer.Write(count * 2);
                for (int index = 0; index < count; index++) {
                    // progress runs from 0 at the first sample to 1 at the last; Max guards
                    // against a division by zero for a one-sample wave.
                    double progress = (double)index / Math.Max(1, count - 1);
                    double envelope = Math.Exp(-3.2 * progress);
                    double pitch = down ? 115 - 45 * progress : 72 + 58 * progress;
                    double tonal = Math.Sin(2 * Math.PI * pitch * index / rate) * 0.55 + Math.Sin(2 * Math.PI * pitch * 2.1 * index / rate) * 0.18;
                    // The first 183 samples, about 8 ms, get a noise burst that gives the cue a
                    // click at its onset.
                    double mechanical = index < 183 ? (random.NextDouble() * 2 - 1) * 0.65 : 0;
                    // Only the up cue gets this quiet 420 Hz tone, starting once progress passes
                    // 0.58 and fading linearly to zero.
                    double acknowledgement = !down && progress > 0.58 ? Math.Sin(2 * Math.PI * 420.0 * index / rate) * 0.13 * (1 - progress) : 0;
                    // The summed parts can exceed 1, so the value is clamped before it is scaled
                    // to 16 bits; 24500 leaves headroom below 32767.
                    double value = Math.Max(-1, Math.Min(1, (tonal + mechanical + acknowledgement) * envelope));
                    writer.Write((short)(value * 24500));
                }
            }
            // Rewound so SoundPlayer starts reading at the header.
            stream.Position = 0; return stream;
        }


        /// <summary>
        /// Builds a 6174-sample bell, about 280 ms at 22050 Hz, from 880, 1320 and 1760 Hz
        /// partials, in the same WAV layout as CreateShiftWave.
        /// </summary>
        private static MemoryStream CreateLineBellWave()
        {
            const int rate = 22050, count = 6174;
            var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream, Encoding.ASCII, true)) {
                writer.Write(Encoding.ASCII.GetBytes("RIFF")); writer.Write(36 + count * 2);
                writer.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); writer.Write(16); writer.Write((short)1); writer.Write((short)1); writer.Write(rate); writer.Write(rate * 2); writer.Write((short)2); writer.Write((short)16);
                writer.Write(Encoding.ASCII.GetBytes("data")); writer.Write(count * 2);
                for (int index = 0; index < count; index++) {
                    double progress = (double)index / Math.Max(1, count - 1);
                    // Ramps from silence to full level over the first 176.4 samples, about 8 ms,
                    // so the tone does not start with a click.
                    double attack = Math.Min(1, index / 176.4);
                    // Exp(-4.2 * progress) brings the bell down to about 1.5 percent of its level
                    // by the last sample.
                    double envelope = attack * Math.Exp(-4.2 * progress);
                    double value = (Math.Sin(2 * Math.PI * 880d * index / rate) * 0.68 +
                                    Math.Sin(2 * Math.PI * 1320d * index / rate) * 0.25 +
                                    Math.Sin(2 * Math.PI * 1760d * index / rate) * 0.09) * envelope;
                    writer.Write((short)(Math.Max(-1, Math.Min(1, value)) * 24500));
                }
            }
            stream.Position = 0; return stream;
        }

        /// <summary>
        /// Builds a 2976-sample cue, about 135 ms, at 1175 Hz for the document start and 220 Hz for
        /// the end, each with its octave above at a lower weight.
        /// </summary>
        private static MemoryStream CreateBoundaryWave(bool start)
        {
            const int rate = 22050, count = 2976;
            var stream = new MemoryStream();
            double target = start ? 1175.0 : 220.0;
            using (var writer = new BinaryWriter(stream, Encoding.ASCII, true)) {
                writer.Write(Encoding.ASCII.GetBytes("RIFF")); writer.Write(36 + count * 2);
                writer.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); writer.Write(16); writer.Write((short)1); writer.Write((short)1); writer.Write(rate); writer.Write(rate * 2); writer.Write((short)2); writer.Write((short)16);
                writer.Write(Encoding.ASCII.GetBytes("data")); writer.Write(count * 2);
                for (int index = 0; index < count; index++) {
                    double progress = (double)index / Math.Max(1, count - 1);
                    double attack = Math.Min(1, index / 132.3); // 6 ms pop suppression
                    double envelope = attack * Math.Exp(-3.0 * progress);
                    double value = (Math.Sin(2 * Math.PI * target * index / rate) * 0.78 + Math.Sin(2 * Math.PI * target * 2.0 * index / rate) * 0.14) * envelope;
                    // The peak amplitude is 0.78 + 0.14 = 0.92 before clamping, and it is scaled
                    // by 23500.
                    writer.Write((short)(Math.Max(-1, Math.Min(1, value)) * 23500));
                }
            }
            stream.Position = 0; return stream;
        }

        /// <summary>
        /// Players are released before the streams they read from; every field is set to null, so a
        /// second call, which follows the constructor's failure paths, does nothing more.
        /// </summary>
        public void Dispose()
        {
            if (typewriterPlayer != null) { typewriterPlayer.Dispose(); typewriterPlayer = null; }
            if (braillePlayer != null) { braillePlayer.Dispose(); braillePlayer = null; }
            if (combinedPlayer != null) { combinedPlayer.Dispose(); combinedPlayer = null; }
            if (shiftDownPlayer != null) { shiftDownPlayer.Dispose(); shiftDownPlayer = null; }
            if (shiftUpPlayer != null) { shiftUpPlayer.Dispose(); shiftUpPlayer = null; }
            if (lineBellPlayer != null) { lineBellPlayer.Dispose(); lineBellPlayer = null; }
            if (documentStartPlayer != null) { documentStartPlayer.Dispose(); documentStartPlayer = null; }
            if (documentEndPlayer != null) { documentEndPlayer.Dispose(); documentEndPlayer = null; }
            if (typewriterStream != null) { typewriterStream.Dispose(); typewriterStream = null; }
            if (brailleStream != null) { brailleStream.Dispose(); brailleStream = null; }
            if (combinedStream != null) { combinedStream.Dispose(); combinedStream = null; }
            if (shiftDownStream != null) { shiftDownStream.Dispose(); shiftDownStream = null; }
            if (shiftUpStream != null) { shiftUpStream.Dispose(); shiftUpStream = null; }
            if (lineBellStream != null) { lineBellStream.Dispose(); lineBellStream = null; }
            if (documentStartStream != null) { documentStartStream.Dispose(); documentStartStream = null; }
            if (documentEndStream != null) { documentEndStream.Dispose(); documentEndStream = null; }
        }
    }

    /// <summary>
    /// Drives one file through MCI string commands under one alias; every command names that alias,
    /// so two instances open at the same time need different aliases.
    /// </summary>
    internal sealed class AudioPlayer : IDisposable
    {
        private readonly string Alias;
        /// <summary>
        /// Set only after the MCI open command succeeds and cleared by Close; the position and
        /// length properties read 0 while it is false.
        /// </summary>
        private bool opened;

        [DllImport("winmm.dll", CharSet = CharSet.Auto)]
        private static extern int mciSendString(string command, StringBuilder buffer, int bufferSize, IntPtr callback);
        [DllImport("winmm.dll")] private static extern int waveOutGetVolume(IntPtr device, out uint volume);
        [DllImport("winmm.dll")] private static extern int waveOutSetVolume(IntPtr device, uint volume);

        public AudioPlayer() : this("WriterImportedAudio")
        {
        }

        public AudioPlayer(string alias)
        {
            Alias = alias;
        }

        public bool IsOpen { get { return opened; } }
        /// <summary>
        /// Status returns an empty string on any MCI error, so a failed query reads as not playing
        /// instead of throwing.
        /// </summary>
        public bool IsPlaying { get { return opened && String.Equals(Status("mode"), "playing", StringComparison.OrdinalIgnoreCase); } }
        public int PositionMilliseconds { get { return opened ? NumberStatus("position") : 0; } }
        public int LengthMilliseconds { get { return opened ? NumberStatus("length") : 0; } }

        /// <summary>
        /// Any file already open is closed first, so the alias can be used again.
        /// </summary>
        public void Open(string path)
        {
            Close();
            if (String.IsNullOrWhiteSpace(path) || !File.Exists(path)) throw new FileNotFoundException(L.T("Zvučna datoteka nije pronađena.", "Zvučna datoteka nije pronađena.", "The audio file was not found."), path);
            // The path is wrapped in quotes so spaces survive; quote characters inside it are
            // removed because they would end the quoted path early.
            Send("open \"" + path.Replace("\"", "") + "\" alias " + Alias);
            opened = true;
            // Positions and lengths elsewhere are read and sent as milliseconds, so if this
            // setting fails the file is closed again and the error passes on.
            try { Send("set " + Alias + " time format milliseconds"); } catch { Close(); throw; }
        }

        /// <summary>
        /// A paused file resumes where it stopped; otherwise playback starts from the current
        /// position.
        /// </summary>
        public void Play()
        {
            EnsureOpen();
            var mode = Status("mode");
            if (String.Equals(mode, "paused", StringComparison.OrdinalIgnoreCase)) { Send("resume " + Alias); return; }
            int position = NumberStatus("position"), length = NumberStatus("length");
            // Being within 25 ms of the end counts as finished: with a length of 60000 and a
            // position of 59990, playback restarts from 0 instead of playing nothing.
            if (length > 0 && position >= length - 25) Send("seek " + Alias + " to start");
            Send("play " + Alias);
        }

        public void Pause()
        {
            EnsureOpen();
            // Does nothing unless the device reports playing, so pausing a stopped file is not an
            // error.
            if (String.Equals(Status("mode"), "playing", StringComparison.OrdinalIgnoreCase)) Send("pause " + Alias);
        }

        public void Toggle()
        {
            EnsureOpen();
            if (String.Equals(Status("mode"), "playing", StringComparison.OrdinalIgnoreCase)) Pause(); else Play();
        }

        /// <summary>
        /// Returns false and leaves the position alone unless the file is playing. For a position
        /// of 5000 ms and seconds of -10, the target is max(0, -5000) = 0; a jump past the end
        /// stops at the length. newPositionSeconds is the target truncated to whole seconds.
        /// </summary>
        public bool SeekSeconds(int seconds, out int newPositionSeconds)
        {
            EnsureOpen();
            newPositionSeconds = 0;
            if (!String.Equals(Status("mode"), "playing", StringComparison.OrdinalIgnoreCase)) return false;
            int position = NumberStatus("position"), length = NumberStatus("length"), target = Math.Max(0, position + seconds * 1000);
            if (length > 0) target = Math.Min(length, target);
            Send("seek " + Alias + " to " + target);
            // MCI seek leaves the device stopped, so playback is started again explicitly.
            Send("play " + Alias);
            newPositionSeconds = target / 1000;
            return true;
        }

        /// <summary>
        /// Unlike SeekSeconds, this moves the position in any state and resumes playback only if
        /// the file was playing; it returns the target in milliseconds, clamped the same way.
        /// </summary>
        public int SeekBy(int seconds)
        {
            EnsureOpen();
            bool wasPlaying = IsPlaying;
            int length = LengthMilliseconds, target = Math.Max(0, PositionMilliseconds + seconds * 1000);
            if (length > 0) target = Math.Min(length, target);
            SeekTo(target, wasPlaying);
            return target;
        }

        public void Restart()
        {
            EnsureOpen();
            SeekTo(0, IsPlaying);
        }

        private void SeekTo(int milliseconds, bool play)
        {
            Send("seek " + Alias + " to " + milliseconds);
            if (play) Send("play " + Alias);
        }

        /// <summary>
        /// Changes the waveOut volume of the default device (handle zero), whose value packs the
        /// left channel in the low 16 bits and the right channel in the high 16 bits. Both channels
        /// move by the same amount and are clamped to 0..65535, and the result is their average as
        /// a percentage. With both channels at 32768 and deltaPercent 10, delta is 6554, each
        /// channel becomes 39322, and 60 is returned.
        /// </summary>
        public int ChangeSystemVolume(int deltaPercent)
        {
            uint original;
            if (waveOutGetVolume(IntPtr.Zero, out original) != 0) throw new InvalidOperationException(L.T("Nije moguće očitati glasnoću zvučne kartice.", "Nije moguće očitati glasnoću zvučne kartice.", "The sound-card volume could not be read."));
            int left = (int)(original & 0xffff), right = (int)((original >> 16) & 0xffff);
            int delta = (int)Math.Round(65535.0 * deltaPercent / 100.0);
            left = Math.Max(0, Math.Min(65535, left + delta));
            right = Math.Max(0, Math.Min(65535, right + delta));
            uint next = (uint)(left | (right << 16));
            if (waveOutSetVolume(IntPtr.Zero, next) != 0) throw new InvalidOperationException(L.T("Nije moguće promijeniti glasnoću zvučne kartice.", "Nije moguće promeniti glasnoću zvučne kartice.", "The sound-card volume could not be changed."));
            return (int)Math.Round((left + right) / 2.0 * 100.0 / 65535.0);
        }

        /// <summary>
        /// Errors from stop and close are ignored, so the instance is always marked closed.
        /// </summary>
        public void Close()
        {
            if (!opened) return;
            mciSendString("stop " + Alias, null, 0, IntPtr.Zero);
            mciSendString("close " + Alias, null, 0, IntPtr.Zero);
            opened = false;
        }

        /// <summary>
        /// Every non-zero MCI return code becomes an exception whose message carries the code.
        /// </summary>
        private static void Send(string command)
        {
            int code = mciSendString(command, null, 0, IntPtr.Zero);
            if (code != 0) throw new InvalidOperationException(L.T("Windows nije mogao izvršiti naredbu za zvuk.", "Windows nije mogao da izvrši komandu za zvuk.", "Windows could not complete the audio command.") + " (" + code + ")");
        }

        private string Status(string name)
        {
            // 128 characters is the reply capacity passed to MCI for the mode and number queries.
            var result = new StringBuilder(128);
            int code = mciSendString("status " + Alias + " " + name, result, result.Capacity, IntPtr.Zero);
            if (code != 0) return "";
            return result.ToString().Trim();
        }
        private int NumberStatus(string name)
        {
            int value;
            // A failed or non-numeric status reads as 0.
            return Int32.TryParse(Status(name), out value) ? value : 0;
        }
        private void EnsureOpen()
        {
            if (!opened) throw new InvalidOperationException(L.T("Zvučna datoteka nije uvezena.", "Zvučna datoteka nije uvezena.", "No audio file has been imported."));
        }
        public void Dispose()
        {
            Close();
        }

    }


    // Raw PCM is collected from Windows waveIn buffers and written as WAV
    // only after the operator stops.
    internal sealed class MicrophoneRecorder : IDisposable
    {
        /// <summary>
        /// At 16 kHz, mono and 16 bits, one second of audio is 32000 bytes.
        /// </summary>
        private const int SampleRate = 16000;
        private const int BytesPerSecond = SampleRate * 2;
        private const int BufferCount = 8;
        /// <summary>
        /// Each buffer holds 100 ms, which is 3200 bytes; eight are queued, giving 800 ms of slack
        /// between the capture thread's waits of up to 200 ms.
        /// </summary>
        private const int BufferBytes = 100 * BytesPerSecond / 1000;
        /// <summary>
        /// A device id that lets Windows choose the default input device.
        /// </summary>
        private const uint WaveMapper = 0xFFFFFFFF;
        /// <summary>
        /// Tells waveInOpen that its callback argument is an event handle, which the driver signals
        /// when a buffer is finished.
        /// </summary>
        private const uint CallbackEvent = 0x00050000;
        /// <summary>
        /// The flag the driver sets in dwFlags once it has finished with a buffer.
        /// </summary>
        private const uint HeaderDone = 0x00000001;
        private static readonly int HeaderSize = Marshal.SizeOf(typeof(WaveHeader));
        /// <summary>
        /// Offsets into the unmanaged header, so the flags and byte counts are read in place while
        /// the driver owns that memory, not through a copied struct.
        /// </summary>
        private static readonly int FlagsOffset = (int)Marshal.OffsetOf(typeof(WaveHeader), "dwFlags");
        private static readonly int RecordedOffset = (int)Marshal.OffsetOf(typeof(WaveHeader), "dwBytesRecorded");
        private readonly string name;
        private Thread thread;
        private System.Threading.AutoResetEvent signal;
        private MemoryStream samples;
        /// <summary>
        /// Volatile because the capture thread reads stopping while Start, Stop and Discard change
        /// these flags on the caller's thread.
        /// </summary>
        private volatile bool recording;
        private volatile bool stopping;
        /// <summary>
        /// The slot of the oldest buffer not yet collected; used only on the capture thread.
        /// </summary>
        private int nextHeader;

        /// <summary>
        /// Sequential layout matches the native WAVEFORMATEX structure field for field, which
        /// waveInOpen reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WaveFormat
        {
            public ushort wFormatTag, nChannels;
            public uint nSamplesPerSec, nAvgBytesPerSec;
            public ushort nBlockAlign, wBitsPerSample, cbSize;
        }

        /// <summary>
        /// Sequential layout matches the native WAVEHDR structure; only its size and field offsets
        /// are used, because the header itself lives in unmanaged memory.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WaveHeader
        {
            public IntPtr lpData;
            public uint dwBufferLength, dwBytesRecorded;
            public IntPtr dwUser;
            public uint dwFlags, dwLoops;
            public IntPtr lpNext, reserved;
        }

        [DllImport("winmm.dll")] private static extern int waveInOpen(out IntPtr handle, uint deviceId, ref WaveFormat format, IntPtr callback, IntPtr instance, uint flags);
        [DllImport("winmm.dll")] private static extern int waveInPrepareHeader(IntPtr handle, IntPtr header, int size);
        [DllImport("winmm.dll")] private static extern int waveInUnprepareHeader(IntPtr handle, IntPtr header, int size);
        [DllImport("winmm.dll")] private static extern int waveInAddBuffer(IntPtr handle, IntPtr header, int size);
        [DllImport("winmm.dll")] private static extern int waveInStart(IntPtr handle);
        [DllImport("winmm.dll")] private static extern int waveInReset(IntPtr handle);
        [DllImport("winmm.dll")] private static extern int waveInClose(IntPtr handle);

        public MicrophoneRecorder(string alias) { name = alias; }
        public bool IsRecording { get { return recording; } }

        /// <summary>
        /// Any earlier capture is discarded first. The capture thread then opens the device and
        /// reports its result through the callback, and Start waits up to 5 seconds for that
        /// result. A non-zero result, or none within the wait, tears everything down and throws
        /// with the code.
        /// </summary>
        public void Start()
        {
            Discard();
            samples = new MemoryStream();
            stopping = false;
            // Created before the thread starts, because Record passes its handle to waveInOpen.
            signal = new System.Threading.AutoResetEvent(false);
            int opened = -1;
            using (var ready = new ManualResetEvent(false))
            {
                thread = new Thread(delegate() { Record(delegate(int code) { opened = code; ready.Set(); }); });
                thread.IsBackground = true;
                thread.Name = name;
                thread.Start();
                // A missing report is treated as failure code -1.
                if (!ready.WaitOne(5000)) opened = -1;
            }
            if (opened != 0)
            {
                Discard();
                throw new InvalidOperationException(L.T("Mikrofon nije dostupan. Provjerite je li priključen i smije li Writepad koristiti mikrofon (Postavke sustava Windows > Privatnost i sigurnost > Mikrofon).", "Mikrofon nije dostupan. Proverite da li je priključen i sme li Writepad da koristi mikrofon (Podešavanja sistema Windows > Privatnost i bezbednost > Mikrofon).", "The microphone is not available. Check that it is connected and that Writepad may use it (Windows Settings > Privacy & security > Microphone).") + " (" + opened + ")");
            }
            recording = true;
        }

        /// <summary>
        /// Stops capture, writes everything collected to path as a 16 kHz mono 16-bit WAV, and
        /// returns its length in milliseconds: 48000 bytes give 48000 * 1000 / 32000 = 1500. It
        /// returns 0 without writing when nothing is recording, and Discard runs whether or not the
        /// file write succeeds.
        /// </summary>
        public int Stop(string path)
        {
            if (!recording) return 0;
            try
            {
                FinishThread();
                byte[] pcm = samples.ToArray();
                using (var file = File.Create(path))
                using (var writer = new BinaryWriter(file))
                {
                    writer.Write(Encoding.ASCII.GetBytes("RIFF")); writer.Write(36 + pcm.Length);
                    writer.Write(Encoding.ASCII.GetBytes("WAVE")); writer.Write(Encoding.ASCII.GetBytes("fmt ")); writer.Write(16);
                    writer.Write((ushort)1); writer.Write((ushort)1); writer.Write(SampleRate); writer.Write(BytesPerSecond);
                    writer.Write((ushort)2); writer.Write((ushort)16);
                    writer.Write(Encoding.ASCII.GetBytes("data")); writer.Write(pcm.Length); writer.Write(pcm);
                }
                // The long multiplication keeps data above about 2 MB from overflowing int.
                return (int)(pcm.Length * 1000L / BytesPerSecond);
            }
            finally { Discard(); }
        }

        /// <summary>
        /// Runs on the capture thread and reports exactly once through opened: either the
        /// waveInOpen error, or the result of queueing the buffers and starting. After a successful
        /// start it waits on the signal, then collects and requeues filled buffers until stopping
        /// is set.
        /// </summary>
        private void Record(Action<int> opened)
        {
            var format = new WaveFormat { wFormatTag = 1, nChannels = 1, nSamplesPerSec = SampleRate,
                nAvgBytesPerSec = BytesPerSecond, nBlockAlign = 2, wBitsPerSample = 16 };
            IntPtr handle;
            int code = waveInOpen(out handle, WaveMapper, ref format, signal.SafeWaitHandle.DangerousGetHandle(),
                IntPtr.Zero, CallbackEvent);
            // No buffers exist yet, so there is nothing to release.
            if (code != 0) { opened(code); return; }
            // Slots left at zero after an early break are skipped by Collect and by the cleanup.
            var headers = new IntPtr[BufferCount];
            nextHeader = 0;
            try
            {
                for (int index = 0; index < BufferCount; index++)
                {
                    headers[index] = Marshal.AllocHGlobal(HeaderSize);
                    // The data pointer is the header's first field, which the cleanup reads back
                    // with ReadIntPtr to free it.
                    var header = new WaveHeader { lpData = Marshal.AllocHGlobal(BufferBytes), dwBufferLength = BufferBytes };
                    Marshal.StructureToPtr(header, headers[index], false);
                    if ((code = waveInPrepareHeader(handle, headers[index], HeaderSize)) != 0) break;
                    if ((code = waveInAddBuffer(handle, headers[index], HeaderSize)) != 0) break;
                }
                if (code == 0) code = waveInStart(handle);
                opened(code);
                if (code != 0) return;
                while (!stopping)
                {
                    // The 200 ms timeout keeps the loop checking stopping even when no signal
                    // arrives.
                    signal.WaitOne(200);
                    Collect(handle, headers, true);
                }
                // Reset hands back every queued buffer marked done, so the final Collect picks up
                // the last partial buffer; requeue is false because capture is ending.
                waveInReset(handle);
                Collect(handle, headers, false);
            }
            finally
            {
                // Repeated here for the paths that leave the try early, so that no buffer is still
                // queued with the driver when it is unprepared and freed.
                waveInReset(handle);
                foreach (IntPtr header in headers)
                {
                    if (header == IntPtr.Zero) continue;
                    waveInUnprepareHeader(handle, header, HeaderSize);
                    Marshal.FreeHGlobal(Marshal.ReadIntPtr(header));
                    Marshal.FreeHGlobal(header);
                }
                waveInClose(handle);
            }
        }

        /// <summary>
        /// For each finished buffer, in capture order, copies its recorded bytes into samples and
        /// clears its byte count; with requeue it also clears the done flag and hands the buffer
        /// back to the driver.
        /// </summary>
        private void Collect(IntPtr device, IntPtr[] headers, bool requeue)
        {
            for (int step = 0; step < headers.Length; step++)
            {
                int slot = (nextHeader + step) % headers.Length;
                IntPtr header = headers[slot];
                if (header == IntPtr.Zero) continue;
                // Buffers that are still filling are left for the next pass.
                if ((Marshal.ReadInt32(header, FlagsOffset) & (int)HeaderDone) == 0) break;
                nextHeader = (slot + 1) % headers.Length;
                int length = Marshal.ReadInt32(header, RecordedOffset);
                if (length > 0)
                {
                    var pcm = new byte[length];
                    Marshal.Copy(Marshal.ReadIntPtr(header), pcm, 0, length);
                    samples.Write(pcm, 0, length);
                }
                Marshal.WriteInt32(header, RecordedOffset, 0);
                if (requeue)
                {
                    Marshal.WriteInt32(header, FlagsOffset, Marshal.ReadInt32(header, FlagsOffset) & ~(int)HeaderDone);
                    waveInAddBuffer(device, header, HeaderSize);
                }
            }
        }

        /// <summary>
        /// Sets stopping and wakes the capture thread so it leaves its wait at once, then gives it
        /// 5 seconds to exit.
        /// </summary>
        private void FinishThread()
        {
            stopping = true;
            if (signal != null) signal.Set();
            if (thread != null && !thread.Join(5000))
            {
                // The capture thread is still running: leave the signal object to it
                // and keep a copy of the bytes collected so far.
                signal = null;
                samples = new MemoryStream(samples.ToArray());
            }
            thread = null;
        }

        // Returns the peak absolute sample of a 16-bit WAV file, or -1 when the
        // file cannot be read as such.
        internal static int PeakLevel(string path)
        {
            // Walks the RIFF chunks in file order, notes the bit depth from the fmt chunk, and
            // scans the first data chunk it meets.
            try {
                using (var stream = File.OpenRead(path)) using (var reader = new BinaryReader(stream)) {
                    // Fewer than 12 bytes cannot hold the RIFF id, the size and the WAVE id.
                    if (stream.Length < 12 || Encoding.ASCII.GetString(reader.ReadBytes(4)) != "RIFF") return -1;
                    // The RIFF size field is skipped; chunks are walked until the actual end of
                    // the stream.
                    reader.ReadInt32();
                    if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "WAVE") return -1;
                    int bits = 0;
                    while (stream.Position + 8 <= stream.Length) {
                        var id = Encoding.ASCII.GetString(reader.ReadBytes(4));
                        long size = reader.ReadUInt32();
                        if (id == "fmt ") {
                            var format = reader.ReadBytes((int)size);
                            // Bits per sample sit at byte offset 14 inside the fmt chunk.
                            if (format.Length >= 16) bits = BitConverter.ToInt16(format, 14);
                            // RIFF chunks are padded to an even length, so an odd-sized chunk is
                            // followed by one extra byte, which is skipped here and on the other
                            // branch.
                            if ((size & 1) == 1 && stream.Position < stream.Length) stream.Position++;
                        } else if (id != "data") stream.Position += size + (size & 1);
                        else {
                            // Only 16-bit data is measured; a data chunk that comes before any fmt
                            // chunk leaves bits at 0 and also gives -1.
                            if (bits != 16) return -1;
                            // A size field larger than the file is cut at the file's end.
                            long end = Math.Min(stream.Length, stream.Position + size);
                            int peak = 0;
                            var buffer = new byte[65536];
                            while (stream.Position + 1 < end) {
                                // Reads are kept to an even byte count so that no sample is split
                                // across two reads.
                                int count = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, end - stream.Position) & ~1);
                                if (count <= 0) break;
                                for (int index = 0; index + 1 < count; index += 2) {
                                    int value = Math.Abs((int)BitConverter.ToInt16(buffer, index));
                                    if (value > peak) peak = value;
                                }
                            }
                            // Math.Abs of -32768 is 32768, which this caps at 32767.
                            return Math.Min(peak, 32767);
                        }
                    }
                }
            } catch (IOException) { return -1; } catch (UnauthorizedAccessException) { return -1; }
            // Reached when the chunks run out without a data chunk.
            return -1;
        }

        /// <summary>
        /// Can be called in any state: it stops a running capture thread, marks the recorder as not
        /// recording, and releases the signal and the collected samples.
        /// </summary>
        public void Discard()
        {
            if (thread != null) FinishThread();
            recording = false;
            if (signal != null) { signal.Dispose(); signal = null; }
            if (samples != null) { samples.Dispose(); samples = null; }
        }

        public void Dispose() { Discard(); }
    }
}
