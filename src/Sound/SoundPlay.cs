using System;
using System.Threading;

namespace Plong.Sound
{
    /// <summary>
    /// Kurze Tonfolgen über Console.Beep, ohne Sounddateien. Gespielt wird auf einem Thread aus
    /// dem Pool, damit der Aufrufer nicht wartet.
    /// </summary>
    static class SoundPlay
    {
        public enum Snd
        {
            Plong,
            Good,
            Bad
        }

        /// <summary>
        /// Plong ist ein kurzer Ton, Good zwei steigende, Bad zwei fallende Töne.
        /// </summary>
        public static void Play(Snd snd)
        {
            ThreadPool.QueueUserWorkItem(state =>
            {
                switch (snd)
                {
                    case Snd.Plong:
                        Console.Beep(880, 150);
                        break;
                    case Snd.Good:
                        Console.Beep(660, 150);
                        Console.Beep(990, 150);
                        break;
                    case Snd.Bad:
                        Console.Beep(990, 150);
                        Console.Beep(660, 150);
                        break;
                }
            });
        }
    }
}
