/*
 * Loads a sound once at construction and plays it to the end on a new thread for each Play call,
 * so the caller is not blocked.
 */
using System;
using System.IO;
using System.Threading;
using System.Media;

namespace EvviBex
{
    class ThreadedSoundPlayer : IDisposable
    {
        protected SoundPlayer mysound;
        /// <summary>
        /// Written by the play thread and read by callers, hence volatile.
        /// </summary>
        protected volatile bool playing;
        protected Thread playthread;

        public ThreadedSoundPlayer(string loc)
        {
            mysound = new SoundPlayer(loc);
            mysound.Load();
        }
        public ThreadedSoundPlayer(Stream strm)
        {
            mysound = new SoundPlayer(strm);
            mysound.Load();
        }

        /// <summary>
        /// Returns false without starting a thread while a sound is still playing.
        /// </summary>
        public bool Play()
        {
            if (playing)
                return false;

            playing = true;
            playthread = new Thread(PlayThreadProc);
            playthread.Start();

            return true;
        }

        public bool IsPlaying
        {
            get {
                return playing;
            }
        }

        public void Dispose()
        {
            mysound.Stop();
            mysound.Dispose();
        }

        private void PlayThreadProc()
        {
            mysound.PlaySync();
            playing = false;
        }
    }
}
