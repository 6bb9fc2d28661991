using System.IO;
using UnityEngine;

namespace HerobrineNotRemoved
{
    /// <summary>
    /// The Yellow Sign: a curse for a run, offered once the King in Yellow has been met (the
    /// "audience" achievement), and always carried by Derek's runs. The run shows it as a worn
    /// effect.
    /// </summary>
    internal static class GoldenSign
    {
        internal const string Id = "golden_sign";

        internal static readonly MCEffect Effect = new MCEffect
        {
            id = Id,
            name = "Yellow Sign",
            about = new[] { "The King in Yellow has noticed you." },
            iconFile = Path.Combine("..", "hnr", Id, "effect.png"),
            harmful = true
        };

        private static Texture2D icon;
        private static int onFrame = -1;
        private static bool on;

        /// <summary>The curse's picture in the picker, loaded once it is found.</summary>
        internal static Texture2D Icon()
        {
            if (icon == null) icon = MinerPickaxe.Load(Path.Combine(HNRMenu.Dir, Id, "icon.png"));
            return icon;
        }

        /// <summary>Offered in the picker only after an audience with the King.</summary>
        internal static bool Shown() => Achievements.Has("audience");

        /// <summary>
        /// The run carries the sign: read from the run's curses at most once a frame, and never
        /// outside a run.
        /// </summary>
        internal static bool On
        {
            get
            {
                if (onFrame != Time.frameCount)
                {
                    onFrame = Time.frameCount;
                    on = HnrMachines.Run && Curses.Has(Id);
                }
                return on;
            }
        }
    }
}
