/*
 * The dictation window's player: an AudioPlayer under its own MCI alias, so it never clashes with
 * the attached-audio pane, with the playing state and position kept as cached values. Commands
 * run synchronously and refresh the cache at once; RefreshInBackground lets the window's timer
 * update the cache on a pool thread, so a slow MCI status query never blocks the UI thread.
 */
using System;
using System.Threading;

namespace WriterApp
{
    internal sealed class BackgroundAudioPlayer : IDisposable
    {
        private readonly AudioPlayer player = new AudioPlayer("WriterDictationAudio");
        /// <summary>
        /// Serializes every MCI command, so a background refresh and a user command never talk to
        /// the alias at the same time.
        /// </summary>
        private readonly object gate = new object();
        private volatile bool playing;
        private volatile int position;
        private volatile int length;
        /// <summary>
        /// 1 while a background refresh is queued or running, so timer ticks never pile up.
        /// </summary>
        private int refreshing;

        public bool IsOpen { get { return player.IsOpen; } }
        /// <summary>
        /// The playing state and position as of the last command or refresh.
        /// </summary>
        public bool IsPlaying { get { return playing; } }
        public int PositionMilliseconds { get { return position; } }
        public int LengthMilliseconds { get { return length; } }

        public void Open(string path)
        {
            lock (gate)
            {
                try { player.Open(path); }
                finally { length = player.LengthMilliseconds; Refresh(); }
            }
        }

        public void Play() { Run(player.Play); }
        public void Pause() { Run(player.Pause); }
        public void Restart() { Run(player.Restart); }

        public int SeekBy(int seconds)
        {
            lock (gate)
            {
                try { return player.SeekBy(seconds); }
                finally { Refresh(); }
            }
        }

        /// <summary>
        /// Queues one status query on the thread pool and returns at once; the cached values change
        /// when it finishes.
        /// </summary>
        public void RefreshInBackground()
        {
            if (Interlocked.Exchange(ref refreshing, 1) == 1) return;
            ThreadPool.QueueUserWorkItem(delegate
            {
                try { lock (gate) Refresh(); }
                finally { refreshing = 0; }
            });
        }

        /// <summary>
        /// Asks MCI now, waiting for any refresh in progress, and updates the cache with the answer.
        /// </summary>
        public bool QueryPlaying()
        {
            lock (gate)
            {
                Refresh();
                return playing;
            }
        }

        private void Run(Action command)
        {
            lock (gate)
            {
                try { command(); }
                finally { Refresh(); }
            }
        }

        /// <summary>
        /// A closed player reads as stopped at 0, because AudioPlayer reports nothing while closed.
        /// </summary>
        private void Refresh()
        {
            playing = player.IsPlaying;
            position = player.PositionMilliseconds;
        }

        public void Dispose()
        {
            lock (gate) { player.Dispose(); Refresh(); }
        }
    }
}
