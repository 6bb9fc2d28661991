/*
 * Loads the bow in its resting pose and three drawing stages, plus the arrow and golden apple art,
 * from Plugin.AssetDir. Each image becomes a voxel mesh with its own material cloned from a base
 * material. All four bow stages are required, and a missing one makes Load fail. The arrow and
 * apple are optional and leave their fields null when absent, which HerobrineArrow.Shoot checks
 * before spawning. The first result is cached and returned on every later call.
 */
using UnityEngine;

namespace HerobrineNotRemoved
{
    /// Loads the Herobrine's bow, arrow and golden apple art as voxel meshes,
    /// each with its own material built on a shared base material.
    internal static class HerobrineBow
    {
        internal static Mesh ArrowMesh, AppleMesh;
        internal static Material ArrowMat, AppleMat;
        internal static Texture2D AppleTex;
        internal static readonly Mesh[] Meshes = new Mesh[4]; // bow, pull 0, pull 1, pull 2
        internal static readonly Material[] Mats = new Material[4];
        /// <summary>
        /// tried is set before any loading, so a failed attempt is never retried. ok stays false,
        /// and later calls return false at once.
        /// </summary>
        static bool tried, ok;
        internal static bool Load()
        {
            if (tried) return ok;
            tried = true;
            string dir = System.IO.Path.Combine(Plugin.AssetDir, "miner", "herobrine");
            string[] png = { "bow", "bow_pulling_0", "bow_pulling_1", "bow_pulling_2" };
            // The base material is that of the first breakable pickaxe tier that has one, falling
            // back to MCItems.WorldMat. If neither exists, every bow stage fails below.
            Material basis = MinerPickaxe.Tiers.Find(t => !t.unbreakable && t.mat != null)?.mat ?? MCItems.WorldMat;
            for (int i = 0; i < 4; i++)
            {
                Texture2D tex = MinerPickaxe.Load(System.IO.Path.Combine(dir, png[i] + ".png"));
                // Returns from inside the loop, so bow entries built before the failure stay
                // assigned while ok remains false.
                if (tex == null || basis == null) { Plugin.Log.LogWarning("[herobrine] bow art missing: " + png[i]); return false; }
                Meshes[i] = MinerPickaxe.BuildVoxelMesh(tex, 0);
                Mats[i] = new Material(basis) { name = "Herobrine_" + png[i], mainTexture = tex };
                // Resets any tiling and offset copied from the base so the texture maps exactly
                // once onto the voxel mesh. The colour is set to white so the base colour does not
                // tint the art.
                Mats[i].mainTextureScale = Vector2.one; Mats[i].mainTextureOffset = Vector2.zero;
                if (Mats[i].HasProperty("_Color")) Mats[i].color = Color.white;
            }
            Texture2D a = MinerPickaxe.Load(System.IO.Path.Combine(dir, "arrow.png"));
            if (a != null && a.width >= 16 && a.height >= 5)
            {
                // the arrow texture's top 16x5 strip: its side view
                Texture2D side = new Texture2D(16, 5, TextureFormat.RGBA32, false) { name = "herobrine_arrow_side", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
                // GetPixels counts rows from the bottom, so starting at height - 5 reads the top
                // five rows.
                side.SetPixels(a.GetPixels(0, a.height - 5, 16, 5)); side.Apply(false);
                ArrowMat = new Material(basis) { name = "Herobrine_Arrow", mainTexture = side };
                ArrowMat.mainTextureScale = Vector2.one; ArrowMat.mainTextureOffset = Vector2.zero;
                if (ArrowMat.HasProperty("_Color")) ArrowMat.color = Color.white;
                ArrowMesh = MinerPickaxe.BuildVoxelMesh(side, 0);
            }
            AppleTex = MinerPickaxe.Load(System.IO.Path.Combine(dir, "golden_apple.png"));
            if (AppleTex != null)
            {
                AppleMesh = MinerPickaxe.BuildVoxelMesh(AppleTex, 0);
                AppleMat = new Material(basis) { name = "Herobrine_GoldenApple", mainTexture = AppleTex };
                AppleMat.mainTextureScale = Vector2.one; AppleMat.mainTextureOffset = Vector2.zero;
                if (AppleMat.HasProperty("_Color")) AppleMat.color = Color.white;
            }
            return ok = true;
        }
    }
}
