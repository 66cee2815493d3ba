/*
 * Stand-in for winmm.dll under Mono: MCI string commands for playing WAV and MP3 files, the
 * waveOut volume, and waveIn recording. There is no sound output: a file's length comes from its
 * WAV header or MP3 frame headers, and its position from a clock while it "plays". The microphone
 * is the WAV file named by the environment variable WRITEPAD_STANDIN_MICROPHONE, converted to the
 * format asked for and delivered in real time into the caller's WAVEHDR buffers, which are marked
 * done as a driver would (silence follows the end of the file). Without that variable there is no
 * input device.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace StandIn
{
    internal static class Sound
    {
        const int UnrecognizedCommand = 261, InvalidDeviceName = 263, FileNotFound = 275, InvalidFile = 296;
        sealed class Media { public int Length, Base; public Stopwatch Clock; public bool Paused; }
        static readonly Dictionary<string, Media> media = new Dictionary<string, Media>(StringComparer.OrdinalIgnoreCase);
        static uint volume = 0xFFFFFFFF;

        static int Position(Media m)
        {
            if (m.Clock == null) return m.Base;
            int at = m.Base + (int)m.Clock.ElapsedMilliseconds;
            if (at < m.Length) return at;
            m.Base = m.Length;
            m.Clock = null;
            return m.Length;
        }

        static void Halt(Media m, int at)
        {
            m.Base = Math.Max(0, Math.Min(m.Length, at));
            m.Clock = null;
            m.Paused = false;
        }

        /// <summary>mciSendString: returns 0 or an MCI error code; the reply is written as UTF-8.</summary>
        internal static int Mci(string command, IntPtr reply, int size)
        {
            var words = new List<string>();
            foreach (Match word in Regex.Matches(command ?? "", "\"[^\"]*\"|\\S+")) words.Add(word.Value.Trim('"'));
            if (words.Count < 2) return UnrecognizedCommand;
            string verb = words[0].ToLowerInvariant(), name = words[1], answer = "";
            lock (media)
            {
                if (verb == "open")
                {
                    int alias = words.FindIndex(w => w.Equals("alias", StringComparison.OrdinalIgnoreCase));
                    if (!File.Exists(name)) return FileNotFound;
                    int length = LengthOf(name);
                    if (length < 0) return InvalidFile;
                    media[alias > 0 && alias + 1 < words.Count ? words[alias + 1] : name] = new Media { Length = length };
                    return 0;
                }
                if (verb == "close" && name.Equals("all", StringComparison.OrdinalIgnoreCase)) { media.Clear(); return 0; }
                Media m;
                if (!media.TryGetValue(name, out m)) return InvalidDeviceName;
                string what = words.Count > 2 ? words[2].ToLowerInvariant() : "";
                switch (verb)
                {
                    case "close": media.Remove(name); break;
                    // Every set command succeeds and changes nothing here, so positions stay in
                    // milliseconds whatever time format is set. MCI applies the setting.
                    case "set": break;
                    // The words wait, to and notify are ignored here, so play returns at once,
                    // runs to the end and posts no MM_MCINOTIFY. MCI would block on wait, stop at
                    // the to position and notify the window.
                    case "play":
                    {
                        int from = words.FindIndex(w => w.Equals("from", StringComparison.OrdinalIgnoreCase));
                        int start = from > 0 && from + 1 < words.Count ? int.Parse(words[from + 1]) : Position(m);
                        Halt(m, start);
                        m.Clock = Stopwatch.StartNew();
                        break;
                    }
                    case "pause": Halt(m, Position(m)); m.Paused = true; break;
                    case "resume": if (m.Paused) { Halt(m, m.Base); m.Clock = Stopwatch.StartNew(); } break;
                    case "stop": Halt(m, Position(m)); break;
                    case "seek":
                    {
                        string to = words.Count > 3 ? words[3].ToLowerInvariant() : "";
                        int target;
                        if (to == "start") target = 0;
                        else if (to == "end") target = m.Length;
                        else if (!int.TryParse(to, out target)) return UnrecognizedCommand;
                        Halt(m, target);
                        break;
                    }
                    case "status":
                        int position = Position(m);
                        // Only length, position and mode are answered here, and any other status
                        // item gives UnrecognizedCommand. MCI answers many more items, such as
                        // ready or time format.
                        if (what == "length") answer = m.Length.ToString();
                        else if (what == "position") answer = position.ToString();
                        else if (what == "mode") answer = m.Clock != null ? "playing" : m.Paused ? "paused" : "stopped";
                        else return UnrecognizedCommand;
                        break;
                    default: return UnrecognizedCommand;
                }
            }
            if (reply != IntPtr.Zero && size > 0)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(answer);
                int count = Math.Min(bytes.Length, size - 1);
                Marshal.Copy(bytes, 0, reply, count);
                Marshal.WriteByte(reply, count, 0);
            }
            return 0;
        }

        /// <summary>Length in milliseconds from a WAV header or the sum of MP3 frames; -1 when neither.</summary>
        static int LengthOf(string path)
        {
            byte[] data = File.ReadAllBytes(path);
            int rate, channels, bits;
            byte[] pcm = Wave(data, out rate, out channels, out bits);
            if (pcm != null) return (int)(pcm.Length * 1000L / Math.Max(1, rate * channels * bits / 8));
            int at = 0;
            if (data.Length > 10 && data[0] == 'I' && data[1] == 'D' && data[2] == '3')
                at = 10 + (data[6] << 21 | data[7] << 14 | data[8] << 7 | data[9]);
            int[][] bitrates = {
                new[] { 0, 32, 64, 96, 128, 160, 192, 224, 256, 288, 320, 352, 384, 416, 448 },
                new[] { 0, 32, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 384 },
                new[] { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320 },
                new[] { 0, 32, 48, 56, 64, 80, 96, 112, 128, 144, 160, 176, 192, 224, 256 },
                new[] { 0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160 } };
            double seconds = 0;
            int frames = 0;
            while (at + 4 <= data.Length)
            {
                int version = (data[at + 1] >> 3) & 3, layer = 4 - ((data[at + 1] >> 1) & 3);
                int rateIndex = (data[at + 2] >> 2) & 3, bitIndex = data[at + 2] >> 4, padding = (data[at + 2] >> 1) & 1;
                if (data[at] != 0xFF || (data[at + 1] & 0xE0) != 0xE0 || version == 1 || layer == 4 || rateIndex == 3 || bitIndex == 0 || bitIndex == 15)
                {
                    at++;
                    continue;
                }
                bool mpeg1 = version == 3;
                int sampleRate = new[] { 11025, 12000, 8000, 0, 22050, 24000, 16000, 0, 44100, 48000, 32000 }[(version == 0 ? 0 : version == 2 ? 4 : 8) + rateIndex];
                int bitrate = bitrates[mpeg1 ? layer - 1 : layer == 1 ? 3 : 4][bitIndex] * 1000;
                int samples = layer == 1 ? 384 : layer == 3 && !mpeg1 ? 576 : 1152;
                at += layer == 1 ? (12 * bitrate / sampleRate + padding) * 4 : samples / 8 * bitrate / sampleRate + padding;
                seconds += (double)samples / sampleRate;
                frames++;
            }
            return frames > 0 ? (int)Math.Round(seconds * 1000) : -1;
        }

        /// <summary>The PCM data of a RIFF WAVE file (8 or 16 bit), or null.</summary>
        static byte[] Wave(byte[] data, out int rate, out int channels, out int bits)
        {
            rate = channels = bits = 0;
            if (data.Length < 12 || Encoding.ASCII.GetString(data, 0, 4) != "RIFF" || Encoding.ASCII.GetString(data, 8, 4) != "WAVE") return null;
            for (int at = 12; at + 8 <= data.Length;)
            {
                string id = Encoding.ASCII.GetString(data, at, 4);
                int size = BitConverter.ToInt32(data, at + 4);
                if (id == "fmt ")
                {
                    channels = BitConverter.ToInt16(data, at + 10);
                    rate = BitConverter.ToInt32(data, at + 12);
                    bits = BitConverter.ToInt16(data, at + 22);
                }
                if (id == "data" && rate > 0 && (bits == 8 || bits == 16))
                {
                    var pcm = new byte[Math.Max(0, Math.Min(size, data.Length - at - 8))];
                    Array.Copy(data, at + 8, pcm, 0, pcm.Length);
                    return pcm;
                }
                at += 8 + size + (size & 1);
            }
            return null;
        }

        internal static int GetVolume(IntPtr result) { Marshal.WriteInt32(result, (int)volume); return 0; }
        /// <summary>
        /// The value is only stored for GetVolume to return, so it never changes any output level.
        /// waveOutSetVolume changes the device's volume.
        /// </summary>
        internal static int SetVolume(uint value) { volume = value; return 0; }

        // waveIn: one open device at a time per handle, fed from the microphone file by a timer.
        const int Prepared = 2, Done = 1, InQueue = 0x10, BadDevice = 2, BadFormat = 32, StillPlaying = 33;
        sealed class Input
        {
            public byte[] Pcm;
            public int BytesPerSecond, Block;
            public long Delivered;
            public Stopwatch Clock;
            public Timer Timer;
            public EventWaitHandle Signal;
            public readonly List<IntPtr> Queue = new List<IntPtr>();
        }
        static readonly Dictionary<IntPtr, Input> inputs = new Dictionary<IntPtr, Input>();
        static int lastHandle;
        static int Length(IntPtr header) { return Marshal.ReadInt32(header, IntPtr.Size); }
        static int FlagsAt { get { return 2 * IntPtr.Size + 8; } }
        static void Flag(IntPtr header, int set, int clear) { Marshal.WriteInt32(header, FlagsAt, (Marshal.ReadInt32(header, FlagsAt) | set) & ~clear); }

        /// <summary>waveInOpen with a WAVEFORMATEX for 8- or 16-bit PCM; the device is the microphone file.</summary>
        internal static int Open(IntPtr handle, IntPtr format, IntPtr callback, int flags)
        {
            string path = Environment.GetEnvironmentVariable("WRITEPAD_STANDIN_MICROPHONE");
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return BadDevice;
            int tag = Marshal.ReadInt16(format), channels = Marshal.ReadInt16(format, 2), rate = Marshal.ReadInt32(format, 4);
            int bits = Marshal.ReadInt16(format, 14);
            if (tag != 1 || (bits != 8 && bits != 16) || channels < 1 || rate <= 0) return BadFormat;
            if ((flags & 1) != 0) return 0;
            int sourceRate, sourceChannels, sourceBits;
            byte[] source = Wave(File.ReadAllBytes(path), out sourceRate, out sourceChannels, out sourceBits);
            if (source == null) return BadDevice;
            // Each output frame takes the nearest earlier source frame, its channels averaged.
            int sourceBlock = sourceChannels * sourceBits / 8, frames = (int)((long)(source.Length / sourceBlock) * rate / sourceRate);
            var input = new Input { Block = channels * bits / 8, BytesPerSecond = rate * channels * bits / 8 };
            input.Pcm = new byte[frames * input.Block];
            for (int i = 0; i < frames; i++)
            {
                int from = (int)((long)i * sourceRate / rate) * sourceBlock, sum = 0;
                for (int c = 0; c < sourceChannels; c++)
                    sum += sourceBits == 16 ? BitConverter.ToInt16(source, from + 2 * c) : (source[from + c] - 128) << 8;
                int sample = sum / sourceChannels;
                for (int c = 0; c < channels; c++)
                    if (bits == 16) { input.Pcm[i * input.Block + 2 * c] = (byte)sample; input.Pcm[i * input.Block + 2 * c + 1] = (byte)(sample >> 8); }
                    else input.Pcm[i * input.Block + c] = (byte)((sample >> 8) + 128);
            }
            // Only CALLBACK_EVENT is honoured here. With CALLBACK_WINDOW or CALLBACK_FUNCTION
            // nothing is notified, where winmm would post MM_WIM messages or call the function.
            if ((flags & 0x70000) == 0x50000 && callback != IntPtr.Zero)
            {
                input.Signal = new AutoResetEvent(false);
                input.Signal.SafeWaitHandle = new SafeWaitHandle(callback, false);
            }
            IntPtr id;
            lock (inputs) inputs[id = new IntPtr(++lastHandle)] = input;
            Marshal.WriteIntPtr(handle, id);
            return 0;
        }

        internal static int Header(IntPtr handle, IntPtr header, int call)
        {
            Input input;
            lock (inputs) if (!inputs.TryGetValue(handle, out input)) return 5;
            lock (input)
            {
                int flags = Marshal.ReadInt32(header, FlagsAt);
                switch (call)
                {
                    case 20: Flag(header, Prepared, 0); break;
                    case 21: if ((flags & InQueue) != 0) return StillPlaying; Flag(header, 0, Prepared); break;
                    case 22:
                        if ((flags & Prepared) == 0) return 34;
                        Marshal.WriteInt32(header, IntPtr.Size + 4, 0);
                        Flag(header, InQueue, Done);
                        input.Queue.Add(header);
                        break;
                }
            }
            return 0;
        }

        /// <summary>waveInStart (23), waveInReset (24) and waveInClose (25).</summary>
        internal static int Control(IntPtr handle, int call)
        {
            Input input;
            lock (inputs) if (!inputs.TryGetValue(handle, out input)) return 5;
            if (call == 23)
            {
                lock (input) if (input.Clock == null) input.Clock = Stopwatch.StartNew();
                if (input.Timer == null) input.Timer = new Timer(delegate { Pump(input, false); }, null, 20, 20);
                return 0;
            }
            if (call == 24) { Pump(input, true); return 0; }
            lock (input) if (input.Queue.Count > 0) return StillPlaying;
            if (input.Timer != null) input.Timer.Dispose();
            lock (inputs) inputs.Remove(handle);
            return 0;
        }

        /// <summary>
        /// Fills queued buffers with the audio due by now and marks each full one done; on reset
        /// the buffers are handed back with what they hold and the clock stops.
        /// </summary>
        static void Pump(Input input, bool reset)
        {
            bool done = reset;
            lock (input)
            {
                if (input.Clock != null)
                {
                    long due = input.Clock.ElapsedMilliseconds * input.BytesPerSecond / 1000 / input.Block * input.Block;
                    while (input.Queue.Count > 0 && input.Delivered < due)
                    {
                        IntPtr header = input.Queue[0];
                        int recorded = Marshal.ReadInt32(header, IntPtr.Size + 4);
                        int count = (int)Math.Min(Length(header) - recorded, due - input.Delivered);
                        var chunk = new byte[count];
                        if (input.Delivered < input.Pcm.Length)
                            Array.Copy(input.Pcm, input.Delivered, chunk, 0, Math.Min(count, input.Pcm.Length - input.Delivered));
                        Marshal.Copy(chunk, 0, Marshal.ReadIntPtr(header) + recorded, count);
                        Marshal.WriteInt32(header, IntPtr.Size + 4, recorded + count);
                        input.Delivered += count;
                        if (recorded + count < Length(header)) break;
                        Flag(header, Done, InQueue);
                        input.Queue.RemoveAt(0);
                        done = true;
                    }
                }
                if (reset)
                {
                    foreach (IntPtr header in input.Queue) Flag(header, Done, InQueue);
                    input.Queue.Clear();
                    input.Clock = null;
                    if (input.Timer != null) input.Timer.Dispose();
                    input.Timer = null;
                }
            }
            if (done && input.Signal != null) try { input.Signal.Set(); } catch { }
        }
    }
}
