/*
 * Loads the fireball's textures once and turns them into a voxel flint mesh, its material, a fire
 * charge sprite, and single-frame flame and spark sprites. After that it starts a coroutine for
 * the sound sets. Load reports whether the two required textures were found, and the first outcome
 * is final. The sound sets are read one after another, each assigned when done, and stay empty
 * until then.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace HerobrineNotRemoved
{
    /// The fireball's art and sounds: a voxel flint-and-steel mesh, the fire charge sprite,
    /// flame and spark sprites, and the ghast, ignite, fire, fizz and explosion sound sets.
    static class HerobrineFireballArt
    {
        internal static Mesh FlintMesh;
        internal static Sprite Ball;
        internal static Material FlintMat, BallMat;
        internal static Sprite[] Flame, Spark;

        static string Dir => Path.Combine(Plugin.AssetDir, "miner", "herobrine");

        static Sprite[] One(string name)
        {
            var t = MinerPickaxe.Load(Path.Combine(Dir, $"{name}.png"));
            // Returns a one-element array, or null when the texture is missing, so Flame and Spark
            // can be null even when Load succeeds.
            return t == null ? null : new[] { Sprite.Create(t,
                new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), t.width) };
        }
        static bool tried, ok;

        internal static bool Load()
        {
            // tried is set before any work, so a first failure keeps every later call returning
            // false.
            if (tried) return ok;
            tried = true;
            var flint = MinerPickaxe.Load(Path.Combine(Dir, "flint_and_steel.png"));
            var ball = MinerPickaxe.Load(Path.Combine(Dir, "fire_charge.png"));
            if (flint == null || ball == null)
            {
                Plugin.Log.LogWarning("[herobrine] fireball art missing");
                return false;
            }
            // Borrows the material of the first breakable tier that has one. If Find returns null
            // or no tier matches, it falls back to MCItems.WorldMat.
            var lit = MinerPickaxe.Tiers.Find(t => !t.unbreakable && t.mat != null)?.mat ?? MCItems.WorldMat;
            FlintMesh = MinerPickaxe.BuildVoxelMesh(flint, 0);
            FlintMat = new Material(lit) { name = "Herobrine_FlintAndSteel", mainTexture = flint };
            // Tiling is reset so the texture maps once across the mesh, whatever the borrowed
            // material carried.
            FlintMat.mainTextureScale = Vector2.one;
            FlintMat.mainTextureOffset = Vector2.zero;
            // Only shaders with a _Color property get the tint reset.
            if (FlintMat.HasProperty("_Color")) FlintMat.color = Color.white;
            Ball = Sprite.Create(ball, new Rect(0, 0, ball.width, ball.height), new Vector2(0.5f, 0.5f), ball.width);
            BallMat = new Material(Shader.Find("Sprites/Default")) { name = "herobrine_fireball" };
            Flame = One("flame"); Spark = One("fire_spark");
            // Without a plugin instance no sounds load, but Load still reports success and the
            // sound arrays stay empty.
            if (Plugin.Instance != null) Plugin.Instance.StartCoroutine(Sounds());
            ok = true;
            return true;
        }

        static IEnumerator Sounds()
        {
            // Each entry gives the file stem, the highest numbered suffix to try, and the setter
            // that stores the result.
            var sets = new (string, int, Action<AudioClip[]>)[] {
                ("ghast_charge", 1, (AudioClip[] c) => GhastCharge = c),
                ("ghast_fireball", 1, (AudioClip[] c) => GhastFireball = c),
                ("ignite", 1, (AudioClip[] c) => Ignite = c),
                ("fire", 1, (AudioClip[] c) => Fire = c),
                ("fizz", 1, (AudioClip[] c) => Fizz = c),
                ("explode", 4, (AudioClip[] c) => Explode = c),
            };
            foreach (var (name, n, set) in sets)
            {
                var l = new System.Collections.Generic.List<AudioClip>();
                for (int i = 1; i <= n; i++)
                {
                    string p = Path.Combine(Dir, $"{name}{i}.ogg");
                    if (!File.Exists(p)) continue;
                    using (var r = UnityWebRequestMultimedia.GetAudioClip("file://" + p, AudioType.OGGVORBIS))
                    {
                        yield return r.SendWebRequest();
                        if (r.result == UnityWebRequest.Result.Success) l.Add(HnrClip.Named(r));
                    }
                }
                set(l.ToArray());
            }
            // Logged after every set is assigned; a zero count means none of that set's files
            // loaded.
            Plugin.Log.LogInfo($"[herobrine] fireball sounds: charge {GhastCharge.Length}, shot {GhastFireball.Length}, "
                + $"ignite {Ignite.Length}, fire {Fire.Length}, fizz {Fizz.Length}, explode {Explode.Length}");
        }

        /// <summary>
        /// Empty until Sounds assigns them, so callers can check Length without a null test.
        /// </summary>
        internal static AudioClip[] GhastCharge = new AudioClip[0], GhastFireball = new AudioClip[0];
        internal static AudioClip[] Ignite = new AudioClip[0], Fire = new AudioClip[0], Fizz = new AudioClip[0], Explode = new AudioClip[0];
    }
}
