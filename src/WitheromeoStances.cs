/*
 * Holds the secondary-click stances: the current and previous choice, their display names, and
 * icons loaded lazily from the character folder. Take is the one place the stance changes, and it
 * notifies the beam and the skull in turn.
 */
using System.IO;
using UnityEngine;

namespace HerobrineNotRemoved
{
    // what the secondary click does:
    //
    //   Jaws
    //   Tractor Beam
    //   Flaming Skull a spat ball of fire, with a health cost
    internal enum WStance { Jaws, Beam, Skull }

    internal static class WitheromeoStances
    {
        /// <summary>
        /// Indexed by the WStance value, so the order of Names and Files must follow the enum.
        /// Count is taken from Names.
        /// </summary>
        internal static readonly string[] Names = { "Jaws", "Tractor Beam", "Flaming Skull" };
        private static readonly string[] Files =
        {
            "stance_jaws.png", "stance_beam.png", "stance_skull.png",
        };

        internal static int Count => Names.Length;
        internal static WStance Current = WStance.Jaws;
        internal static WStance Previous = WStance.Beam;

        private static readonly Texture2D[] icons = new Texture2D[3];
        private static readonly bool[] iconTried = new bool[3];

        // the icon shown in the hotbar and the picker - nearest-filtered
        // when it's small pixel art
        internal static Texture2D Icon(WStance s)
        {
            int i = (int)s;
            // Each icon is loaded at most once. iconTried stops a missing or unreadable file from
            // being retried every frame, and the caller then gets null.
            if (icons[i] == null && !iconTried[i])
            {
                iconTried[i] = true;
                icons[i] = Smooth(Path.Combine(HNRMenu.Dir, "characters", "witheromeo", Files[i]));
            }
            return icons[i];
        }

        private static Texture2D Smooth(string path)
        {
            if (!File.Exists(path)) return null;
            // The 2x2 size is only a placeholder, since LoadImage resizes the texture to the
            // file's own size. If decoding fails, the texture is destroyed and null is returned.
            Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            if (!ImageConversion.LoadImage(t, File.ReadAllBytes(path))) { Object.Destroy(t); return null; }
            // Icons 32 or fewer pixels wide are point-filtered so the pixel art stays sharp;
            // larger ones use trilinear filtering with the mipmaps requested above.
            t.filterMode = t.width <= 32 ? FilterMode.Point : FilterMode.Trilinear;
            t.wrapMode = TextureWrapMode.Clamp;
            t.name = Path.GetFileNameWithoutExtension(path);
            return t;
        }

        internal static void Take(WStance s)
        {
            // Picking the current stance does nothing, so Previous always differs from Current
            // after a real change.
            if (s == Current) return;
            Previous = Current;
            Current = s;
            WitheromeoBeam.StanceChanged();
            WitheromeoSkull.Reset();
            Plugin.Log.LogInfo($"[witheromeo] stance: {Names[(int)s]}");
        }
    }
}
