/*
 * Plays short beep sequences for network events on thread-pool tasks, so callers such as the
 * network poll don't wait for them. A shared lock plays one sequence at a time, so overlapping
 * requests queue rather than interleave. SoundEnabled is checked when a sound is requested, not
 * when it plays, so disabling it doesn't cancel sounds already queued.
 */
using System;
using System.Threading.Tasks;

namespace NetDetect.Services
{
    public static class SoundService
    {
        /// <summary>
        /// Queued tasks take this lock in no fixed order, so two sounds requested together may play
        /// in either order.
        /// </summary>
        private static readonly object _lock = new object();
        public static bool SoundEnabled { get; set; } = true;

        public static void PlayCarrierUp()
        {
            if (!SoundEnabled) return;
            Task.Run(() =>
            {
                lock (_lock)
                {
                    try
                    {
                        // Console.Beep with a frequency and duration can throw on platforms
                        // without beep support; the error is dropped and the sound is skipped.
                        Console.Beep(1100, 70);
                        Console.Beep(1600, 120);
                    }
                    catch { }
                }
            });
        }

        public static void PlayIpAcquired()
        {
            if (!SoundEnabled) return;
            Task.Run(() =>
            {
                lock (_lock)
                {
                    try
                    {
                        Console.Beep(900, 60);
                        Console.Beep(1300, 60);
                        Console.Beep(1900, 140);
                    }
                    catch { }
                }
            });
        }

        public static void PlayCarrierDown()
        {
            if (!SoundEnabled) return;
            Task.Run(() =>
            {
                lock (_lock)
                {
                    try
                    {
                        Console.Beep(650, 90);
                        Console.Beep(420, 140);
                    }
                    catch { }
                }
            });
        }

        public static void PlayShutter()
        {
            if (!SoundEnabled) return;
            Task.Run(() =>
            {
                lock (_lock)
                {
                    try
                    {
                        Console.Beep(2200, 40);
                        Console.Beep(2600, 60);
                    }
                    catch { }
                }
            });
        }
    }
}
