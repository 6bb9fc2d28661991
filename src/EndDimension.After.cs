using UnityEngine;

namespace HerobrineNotRemoved
{
    /// <summary>
    /// After Herobrine's fall: the pillar and the arena are put away and the climber stands on a
    /// small island of end stone with an ender chest in its middle, where Rho says goodbye.
    /// </summary>
    internal static partial class EndDimension
    {
        const int AfterRadius = 7;
        const int AfterDepth = 4;
        /// <summary>Where the island floats, in blocks from the root.</summary>
        static readonly Vector3 AfterAt = new Vector3(0f, 20f, 40f);

        static Transform after;
        static bool[,] afterCells;

        /// <summary>The island after the fight; the farewell's things hang under it.</summary>
        internal static Transform AftermathRoot => after;

        /// <summary>The middle of the island's top, where the chest stands.</summary>
        internal static Vector3 AfterCentre => after != null ? after.position : At(AfterAt.x, AfterAt.y, AfterAt.z);

        /// <summary>
        /// Whether there is island under a point (its height is not asked). With
        /// <paramref name="margin"/>, the eight columns round it must be island too, so the spot
        /// is not on the very rim.
        /// </summary>
        internal static bool AfterGround(Vector3 at, bool margin = true)
        {
            if (after == null || afterCells == null) return false;
            Vector3 l = after.InverseTransformPoint(at) / B;
            int x = Mathf.RoundToInt(l.x), z = Mathf.RoundToInt(l.z);
            if (!Column(x, z)) return false;
            if (!margin) return true;
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                    if (!Column(x + dx, z + dz)) return false;
            return true;
        }

        static bool Column(int x, int z)
        {
            int R = AfterRadius;
            return x >= -R && x <= R && z >= -R && z <= R && afterCells[x + R, z + R];
        }

        /// <summary>
        /// Sets the climber on the island after the fight (building the End first if the climber
        /// is not in it) and returns where their feet were put.
        /// </summary>
        internal static Vector3 Aftermath(ENT_Player pl)
        {
            if (!Inside) Build();
            if (root == null) return pl != null ? pl.transform.position : Vector3.zero;
            if (after == null) BuildAftermath();

            // The climb and the fight are over: their places go, and so do their lamps.
            if (climbPart != null) climbPart.gameObject.SetActive(false);
            if (arena != null) arena.gameObject.SetActive(false);
            if (lava != null) lava.gameObject.SetActive(false);
            Lamps.RemoveAll(l => l == null || !l.gameObject.activeInHierarchy);
            if (GiftLamp != null && !Lamps.Contains(GiftLamp)) GiftLamp = null;
            arenaUp = false;
            After = true;
            Rage = null;

            Vector3 feet = after.TransformPoint(new Vector3(0f, 0f, -4f) * B);
            if (pl != null && !pl.dead) Stand(pl, feet, AfterCentre - feet);
            Plugin.Log.LogInfo($"[end] the island after him, at {AfterCentre}");
            return feet;
        }

        static void BuildAftermath()
        {
            var go = new GameObject("After Him");
            after = go.transform;
            after.SetParent(root, false);
            after.localPosition = AfterAt * B;
            int R = AfterRadius;
            afterCells = new bool[2 * R + 1, 2 * R + 1];
            var depth = new int[2 * R + 1, 2 * R + 1];
            var rnd = new System.Random(3003);
            int salt = rnd.Next(1, 997);
            for (int x = -R; x <= R; x++)
                for (int z = -R; z <= R; z++)
                {
                    float d = Mathf.Sqrt(x * x + z * z);
                    float wob = Mathf.PerlinNoise((x + salt) * 0.35f, (z + salt) * 0.35f) * 1.6f - 0.8f;
                    if (d > R - 0.8f + wob) continue;
                    afterCells[x + R, z + R] = true;
                    depth[x + R, z + R] = Mathf.Max(1, Mathf.RoundToInt(AfterDepth * Mathf.Sqrt(Mathf.Clamp01(1f - d / R)) + 0.5f));
                }
            var blocks = Blocks(after, "Island");
            BuildBlocks(blocks, (x, y, z) =>
            {
                if (x < -R || x > R || z < -R || z > R || y >= 0) return (byte)0;
                return afterCells[x + R, z + R] && -y <= depth[x + R, z + R] ? EndStone : (byte)0;
            }, -R, R, -AfterDepth, -1, -R, R, Mat, Shade, null);

            var soft = new Color(0.85f, 0.8f, 1f);
            AddLamp(after, new Vector3(0f, 3.5f, 0f), soft, "After Lamp", 1f, 12f);
            AddLamp(after, new Vector3(-4f, 2f, -4f), soft, "After Lamp", 0.7f, 8f);
            AddLamp(after, new Vector3(4f, 2f, 3f), soft, "After Lamp", 0.7f, 8f);

            // The ender chest in the middle, turned toward where the climber comes.
            EnderChest.Place(after, after.position, after.TransformDirection(Vector3.back));
        }
    }
}
