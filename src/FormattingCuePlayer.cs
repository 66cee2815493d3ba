/*
 * Builds short PCM WAV tone sequences in memory and plays them through SoundPlayer, caching one
 * loaded player per cue key so each distinct sequence is synthesized only once. Each Play method
 * bumps a counter and records the last cue before playing. PlayStyles can append a comment or
 * revision cue to the style tones so that both sound as one clip. Dispose releases the cached
 * players and their streams.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Media;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace WriterApp
{
	sealed class FormattingCuePlayer : IDisposable
	{
		static readonly int[] CommentTones = new[] { 659, 880 };
		static readonly int[] RevisionTones = new[] { 740, 740 };
		readonly Dictionary<string, SoundPlayer> players = new Dictionary<string, SoundPlayer>();
		readonly List<Stream> streams = new List<Stream>();

		internal int Sequence { get; private set; }
		internal string LastCue { get; private set; }
		internal void PlayComment()
		{
			Sequence++;
			LastCue = "comment";
			Play("comment", () => Tones(CommentTones, 60, 10));
		}

		internal void PlayRevision()
		{
			Sequence++;
			LastCue = "revision";
			Play("revision", () => Tones(RevisionTones, 45, 35));
		}

		internal int StyleSequence { get; private set; }
		internal string LastStyleCues { get; private set; }
		/// <summary>
		/// Each entry is a frequency and a duration in milliseconds; LastStyleCues lists only these
		/// pairs, while the cache key also includes any appended cue, so [440, 50] followed by a
		/// comment plays under "styles 440:50 659:60 880:60" with 25 ms gaps.
		/// </summary>
		internal void PlayStyles(IList<int[]> tones, string followingCue)
		{
			if (tones == null || tones.Count == 0) return;
			StyleSequence++;
			LastStyleCues = string.Join(" ", tones.Select(t => t[0] + ":" + t[1]));
			var all = new List<int[]>(tones);
			if (followingCue == "comment")
				all.AddRange(CommentTones.Select(f => new[] { f, 60 }));
			else if (followingCue == "revision")
				all.AddRange(RevisionTones.Select(f => new[] { f, 45 }));
			Play("styles " + string.Join(" ", all.Select(t => t[0] + ":" + t[1])),
				() => Tones(all.Select(t => t[0]).ToArray(), all.Select(t => t[1]).ToArray(), 25));
		}

		void Play(string key, Func<MemoryStream> create)
		{
			// Any failure to build, load or play is swallowed, so the cue simply stays silent.
			try
			{
				SoundPlayer player;
				if (!players.TryGetValue(key, out player))
				{
					MemoryStream stream = create();
					streams.Add(stream);
					player = new SoundPlayer(stream);
					player.Load();
					players[key] = player;
				}
				player.Play();
			}
			catch { }
		}

		internal static MemoryStream Tones(int[] frequencies, int toneMilliseconds, int gapMilliseconds)
		{
			return Tones(frequencies, frequencies.Select(_ => toneMilliseconds).ToArray(), gapMilliseconds);
		}

		/// <summary>
		/// Each tone takes sampleRate * ms / 1000 samples and each gap between tones is sized the
		/// same way, so the comment cue is 1323 + 220 + 1323 = 2866 samples; toneMilliseconds needs
		/// an entry for every frequency.
		/// </summary>
		internal static MemoryStream Tones(int[] frequencies, int[] toneMilliseconds, int gapMilliseconds)
		{
			const int sampleRate = 22050;
			int gapSamples = sampleRate * gapMilliseconds / 1000;
			// At least one sample is written, so an empty frequency list still yields a one-sample
			// silent clip.
			int dataSamples = Math.Max(1, toneMilliseconds.Sum(ms => sampleRate * ms / 1000) + Math.Max(0, frequencies.Length - 1) * gapSamples);
			MemoryStream stream = new MemoryStream();
			using (BinaryWriter output = new BinaryWriter(stream, System.Text.Encoding.ASCII, true))
			{
				output.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
				output.Write(36 + dataSamples * 2);
				output.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt "));
				output.Write(16);
				output.Write((short)1);
				output.Write((short)1);
				output.Write(sampleRate);
				output.Write(44100);
				output.Write((short)2);
				output.Write((short)16);
				output.Write(System.Text.Encoding.ASCII.GetBytes("data"));
				output.Write(dataSamples * 2);
				int written = 0;
				for (int tone = 0; tone < frequencies.Length; tone++)
				{
					int toneSamples = sampleRate * toneMilliseconds[tone] / 1000;
					for (int i = 0; i < toneSamples; i++)
					{
						// Amplitude ramps up over the first 4 ms and down over the last 12 ms, so
						// each tone starts and ends at zero.
						double envelope = Math.Min(1, i / (sampleRate * 0.004));
						double release = Math.Min(1, (toneSamples - i) / (sampleRate * 0.012));
						double fundamental = Math.Sin(2 * Math.PI * frequencies[tone] * i / sampleRate);
						double harmonic = Math.Sin(2 * Math.PI * frequencies[tone] * 2 * i / sampleRate);
						// A weak second harmonic is mixed under the fundamental, and the sum is
						// clamped to ±1 and scaled to 21000, inside the 16-bit range.
						output.Write((short)(Math.Max(-1, Math.Min(1, (fundamental * 0.7 + harmonic * 0.08) * envelope * release)) * 21000));
						written++;
					}
					if (tone < frequencies.Length - 1)
						for (int i = 0; i < gapSamples; i++) { output.Write((short)0); written++; }
				}
				for (; written < dataSamples; written++) output.Write((short)0);
			}
			// The writer left the stream open, and rewinding lets SoundPlayer read it from the
			// RIFF header.
			stream.Position = 0;
			return stream;
		}

		public void Dispose()
		{
			foreach (SoundPlayer player in players.Values) player.Dispose();
			players.Clear();
			foreach (Stream stream in streams) stream.Dispose();
			streams.Clear();
		}
	}
}
