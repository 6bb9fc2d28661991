/*
 * Loads Herobrine's sound sets and particle sprites from the asset folder, then plays those sounds
 * and spawns particles from them on request. Load starts one coroutine per sound set, and each
 * coroutine replaces its field only when all its files are read. Until then the fields hold empty
 * arrays, so the play helpers return without sound. Sprites load at once inside Load. Each
 * particle helper checks its sprite array, mostly only the first slot, and draws nothing when that
 * is missing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace HerobrineNotRemoved
{
    // Herobrine's effect sounds and particle sprites, each sound set loaded by name
    // from the asset folder.
    static class HerobrineFX
    {
        /// <summary>
        /// Each set starts empty rather than null, and LoadClips later swaps in the whole array at
        /// once.
        /// </summary>
        internal static AudioClip[] WitherHurt = new AudioClip[0], EndermanPortal = new AudioClip[0];
        internal static AudioClip[] CaveNoise = new AudioClip[0];
        internal static AudioClip[] CaveAmbient = new AudioClip[0];
        internal static AudioClip[] Swing = new AudioClip[0], Step = new AudioClip[0];
        internal static AudioClip[] BowShoot = new AudioClip[0], BowHit = new AudioClip[0], Hurt = new AudioClip[0];
        internal static AudioClip[] Eat = new AudioClip[0], Burp = new AudioClip[0];
        internal static AudioClip[] Crit = new AudioClip[0], Knockback = new AudioClip[0], Strong = new AudioClip[0];
        /// <summary>
        /// Swirl frames, stored in reverse file order: index 0 holds effect_7.png and index 7 holds
        /// effect_0.png.
        /// </summary>
        static Sprite[] effect;
        static Sprite critSprite;
        /// <summary>
        /// smoke is never loaded from disk; GenericFrames builds it lazily from generic.
        /// </summary>
        static Sprite[] generic, smoke, soul;

        internal static Sprite Generic(int i)
        {
            // Returns null before Load, for an index outside the array, or for a slot whose
            // texture was missing.
            if (generic == null || i < 0 || i >= generic.Length) return null;
            return generic[i];
        }
        // The generic particle frames in reverse order.
        internal static Sprite[] GenericFrames
        {
            get
            {
                // Builds the reversed copy only once generic has a first frame, and rebuilds only
                // while smoke or its first slot is null; otherwise it returns smoke as it stands,
                // possibly null. With generic[0..7], smoke[0] is generic[7] and smoke[7] is
                // generic[0], and null slots are copied through.
                if (smoke == null || smoke[0] == null)
                    if (generic != null && generic[0] != null)
                    {
                        smoke = new Sprite[generic.Length];
                        for (int i = 0; i < generic.Length; i++) smoke[i] = generic[generic.Length - 1 - i];
                    }
                return smoke;
            }
        }


        static string Dir => Path.Combine(Plugin.AssetDir, "miner", "herobrine");

        internal static void Load()
        {
            // loading is set only after the instance check passes, so a call made before the
            // plugin exists can be retried. Once set it is never cleared, so every later call
            // returns here.
            if (loading || Plugin.Instance == null) return;
            loading = true;
            // The number is the highest suffix tried, so this reads wither_hurt1.ogg to
            // wither_hurt4.ogg and skips any that are absent.
            Plugin.Instance.StartCoroutine(LoadClips("wither_hurt", 4,
                (AudioClip[] c) => WitherHurt = c));
            Plugin.Instance.StartCoroutine(LoadClips("enderman_portal", 2,
                (AudioClip[] c) => EndermanPortal = c));
            Plugin.Instance.StartCoroutine(LoadClips("cave_noise", 1,
                (AudioClip[] c) => CaveNoise = c));
            Plugin.Instance.StartCoroutine(LoadClips("cave_ambient", 5,
                (AudioClip[] c) => CaveAmbient = c));
            Plugin.Instance.StartCoroutine(LoadClips("swing", 4,
                (AudioClip[] c) => Swing = c));
            Plugin.Instance.StartCoroutine(LoadClips("step_stone", 6,
                (AudioClip[] c) => Step = c));
            Plugin.Instance.StartCoroutine(LoadClips("bow_shoot", 1,
                (AudioClip[] c) => BowShoot = c));
            Plugin.Instance.StartCoroutine(LoadClips("bow_hit", 4,
                (AudioClip[] c) => BowHit = c));
            Plugin.Instance.StartCoroutine(LoadClips("player_hurt", 3,
                (AudioClip[] c) => Hurt = c));
            Plugin.Instance.StartCoroutine(LoadClips("eat", 3,
                (AudioClip[] c) => Eat = c));
            Plugin.Instance.StartCoroutine(LoadClips("burp", 1,
                (AudioClip[] c) => Burp = c));
            Plugin.Instance.StartCoroutine(LoadClips("crit", 3,
                (AudioClip[] c) => Crit = c));
            Plugin.Instance.StartCoroutine(LoadClips("knockback", 4,
                (AudioClip[] c) => Knockback = c));
            Plugin.Instance.StartCoroutine(LoadClips("strong", 6,
                (AudioClip[] c) => Strong = c));

            effect = new Sprite[8];
            for (int i = 0; i < 8; i++)
                effect[i] = SpriteOf(Path.Combine(Dir, $"effect_{7 - i}.png"));

            critSprite = SpriteOf(Path.Combine(Dir, "critical_hit.png"));
            generic = new Sprite[8];
            for (int i = 0; i < 8; i++)
            {
                // A missing texture leaves a null slot here; Portal and GenericFrames test only
                // slot 0.
                var tex = MinerPickaxe.Load(Path.Combine(Dir, $"generic_{i}.png"));
                if (tex != null) generic[i] = Sprite.Create(tex,
                    new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f), tex.width);
            }
            soul = new Sprite[11];
            for (int i = 0; i < 11; i++)
            {
                var tex = MinerPickaxe.Load(Path.Combine(Dir, $"soul_{i}.png"));
                if (tex == null) continue;
                tex.filterMode = FilterMode.Point; // pixel art
                soul[i] = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
                    new Vector2(0.5f, 0.5f), tex.width);
            }
        }

        /// <summary>
        /// Reads name1.ogg to nameN.ogg one request at a time, in order. Absent files and failed
        /// requests are skipped, so the result can be shorter than n or empty. done runs once at
        /// the end, so readers never see a half-filled set.
        /// </summary>
        static IEnumerator LoadClips(string name, int n, Action<AudioClip[]> done)
        {
            var l = new List<AudioClip>();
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
            // An empty array still replaces the field, so the play helpers stay silent for that
            // set.
            done(l.ToArray());
        }

        /// <summary>
        /// Guards Load against starting its coroutines and sprite loads a second time.
        /// </summary>
        static bool loading;

        // A sound played without position, at full strength wherever the player stands.
        internal static void Play2D(AudioClip[] set, float vol)
        {
            if (set == null || set.Length == 0 || Plugin.Instance == null) return;
            // One flat source is created on first use, lives on the plugin's GameObject, and is
            // shared by every later call.
            if (flat == null)
            {
                flat = Plugin.Instance.gameObject.AddComponent<AudioSource>();
                flat.playOnAwake = false;
                flat.spatialBlend = 0f; // flat and at full strength wherever the player stands
            }
            // Set on each call, so while Dungeon.Active is true these sounds keep playing when the
            // listener is paused.
            flat.ignoreListenerPause = Dungeon.Active;
            // The mixer group is assigned once it is unset and AudioManager exists, so a call made
            // before the manager exists will try again next time.
            if (flat.outputAudioMixerGroup == null && AudioManager.instance != null)
                flat.outputAudioMixerGroup = AudioManager.instance.gameMixer;
            SafeAudio.OneShot(flat, set[UnityEngine.Random.Range(0, set.Length)], vol);
        }

        static AudioSource flat;

        internal static void Play(AudioClip[] set, Vector3 at, float vol)
        {
            if (set == null || set.Length == 0) return;
            // PlayClipAtPoint makes its own temporary source, so this sound does not go through
            // the game's mixer group.
            AudioSource.PlayClipAtPoint(set[UnityEngine.Random.Range(0, set.Length)], at, vol);
        }

        // A positional sound on its own short-lived source, routed through the game's mixer,
        // full volume within `near` and fading out towards 60 units.
        internal static void PlayNear(AudioClip[] set, Vector3 at, float vol, float near, float pitch = 1f)
        {
            if (set == null || set.Length == 0) return;
            var clip = set[UnityEngine.Random.Range(0, set.Length)];
            var go = new GameObject("HerobrineSound");
            go.transform.position = at;
            var s = go.AddComponent<AudioSource>();
            s.clip = clip;
            s.volume = vol;
            s.spatialBlend = 1f;
            s.minDistance = near;
            s.maxDistance = 60f;
            s.rolloffMode = AudioRolloffMode.Logarithmic;
            s.pitch = pitch;
            if (AudioManager.instance != null) s.outputAudioMixerGroup = AudioManager.instance.gameMixer;
            s.Play();
            // Playback time scales inversely with pitch, so the object is kept for the clip's
            // length divided by pitch, plus 0.1 s. A 2 s clip at pitch 0.5 lives 4.1 s. The 0.1
            // floor keeps zero or negative pitch from dividing by zero or giving a negative delay.
            UnityEngine.Object.Destroy(go, clip.length / Mathf.Max(0.1f, pitch) + 0.1f);
        }

        static Sprite SpriteOf(string path)
        {
            var t = MinerPickaxe.Load(path);
            // Pixels per unit equals the texture width, so every sprite is one world unit wide
            // whatever its resolution.
            return t == null ? null : Sprite.Create(t,
                new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), t.width);
        }

        /// Critical-hit sparks thrown out around a struck creature.
        internal static void Crits(Vector3 centre, float width, float height)
        {
            if (critSprite == null) return;
            var white = new Color(1, 1, 1);
            // Spawns 48 sparks per hit.
            for (int i = 0; i < 48; i++)
            {
                Vector3 dir;
                do
                {
                    dir = new Vector3(UnityEngine.Random.value * 2f - 1f,
                                      UnityEngine.Random.value * 2f - 1f,
                                      UnityEngine.Random.value * 2f - 1f);
                } // a point inside the unit ball, rejected from outside it
                while (dir.sqrMagnitude > 1f);
                // Scaling the unit-ball point by a quarter of the size keeps start points inside
                // an ellipsoid about half as wide and half as tall as the body.
                var at = centre + new Vector3(dir.x * width / 4f, dir.y * height / 4f, dir.z * width / 4f);
                // The outward direction plus 0.2 upward is scaled by 0.4, then small jitter is
                // added and the sum is scaled by 1.25. dir (1,0,0) gives about (0.5, 0.1, 0).
                var v = (UnityEngine.Random.insideUnitSphere * 0.04f
                         + new Vector3(dir.x, dir.y + 0.2f, dir.z) * 0.4f) * 1.25f;
                // The grey level ranges over 0.6 to 0.9.
                float brightness = UnityEngine.Random.value * 0.3f + 0.6f;
                // Life is 6 divided by 0.6 to 1.4, truncated, so 4 to 10 ticks; the Max keeps it
                // at least 1. Size spans 0.075 to 0.15 blocks.
                MCSpriteParticle.Spawn(MCParticles.One(critSprite), at, v,
                    0.5f, 0.7f, Mathf.Max(1, (int)(6f / (UnityEngine.Random.value * 0.8f + 0.6f))),
                    0.1f * (UnityEngine.Random.value * 0.5f + 0.5f) * 2f * 0.75f,
                    new Color(brightness, brightness, brightness));
            }
        }

        /// A crumb of the bitten apple, thrown off with the given velocity.
        internal static void Crumb(Vector3 at, Vector3 v)
        {
            var tex = HerobrineBow.AppleTex;
            if (tex == null) return;
            // Life is 4 divided by 0.1 to 1.0, so 4 to 40 ticks. Size is 0.05 to 0.1 blocks.
            MCSpriteParticle.Spawn(MCParticles.One(MCParticles.Piece(tex)), at, v,
                1f, 0.98f, (int)(4f / (UnityEngine.Random.value * 0.9f + 0.1f)),
                0.1f * (UnityEngine.Random.value * 0.5f + 0.5f), Color.white);
        }

        /// Starts a short trail of bursts behind Herobrine along the direction of a strike.
        internal static void RhoStrike(Herobrine h, Vector3 at, Vector3 from)
        {
            if (h != null && Plugin.Instance != null)
                Plugin.Instance.StartCoroutine(RhoTrail(h, at - from));
        }

        static IEnumerator RhoTrail(Herobrine h, Vector3 dir)
        {
            dir.y = 0;
            // Only the horizontal direction is kept. If at and from coincide horizontally, forward
            // is used so normalizing never divides by zero.
            dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.forward;
            // Delays add up, so bursts fall at 0.08, 0.28 and 0.50 s after the strike.
            float[] wait = { 0.08f, 0.2f, 0.22f };
            foreach (var w in wait)
            {
                yield return new WaitForSeconds(w);
                // Stops the trail if Herobrine's object has been destroyed between bursts.
                if (h == null) yield break;
                // Position is read fresh for each burst, so the trail follows him: 1.125 up and
                // 0.6 behind, against the strike direction.
                RhoScene.Burst(h.transform.position + Vector3.up * 1.125f - dir * 0.6f, 0.55f);
            }
        }

        /// A single swirl particle, standing still and drifting upward, in the given colour.
        internal static void Swirl(Vector3 at, Color colour)
        {
            if (effect == null || effect[0] == null) return;
            // Negative gravity makes the particle rise. Life is 8 divided by 0.2 to 1.0, so 8 to
            // 40 ticks; size spans 0.075 to 0.15 blocks.
            MCSpriteParticle.Spawn(effect, at, Vector3.zero,
                -0.1f, 0.96f, (int)(8f / (UnityEngine.Random.value * 0.8f + 0.2f)),
                0.1f * (UnityEngine.Random.value * 0.5f + 0.5f) * 2 * 0.75f, colour);
        }

        /// Portal particles strewn along the line between two positions, at random heights
        /// within the body's size.
        internal static void Portal(Vector3 fromFeet, Vector3 toFeet, float width, float height)
        {
            if (generic == null || generic[0] == null) return;
            for (int t = 0; t < 128; t++)
            {
                // u goes from 0 to 1 inclusive, so the first particle sits at fromFeet and the
                // last at toFeet.
                float u = t / 127f;
                // Each velocity component falls within ±0.125.
                var v = new Vector3(UnityEngine.Random.value - 0.5f,
                                    UnityEngine.Random.value - 0.5f,
                                    UnityEngine.Random.value - 0.5f) * 0.2f * 1.25f;
                // Horizontal scatter spans ±width around the line; height runs from the feet up to
                // the body's height.
                var at = Vector3.Lerp(fromFeet, toFeet, u)
                       + new Vector3((UnityEngine.Random.value - 0.5f) * width * 2,
                                     UnityEngine.Random.value * height,
                                     (UnityEngine.Random.value - 0.5f) * width * 2);
                // Range with int bounds excludes 8, giving slots 0 to 7, which matches the eight
                // slots Load fills. Slots past 0 may be null.
                MCParticles.Portal(generic[UnityEngine.Random.Range(0, 8)], at, v);
            }
        }

        /// Souls rising out of him, scattered around the body's centre.
        internal static void Souls(Vector3 centre, float height, int count = 28)
        {
            if (soul == null || soul[0] == null) return;
            // A count of zero or less spawns nothing. Souls spread ±0.4 horizontally and ±45% of
            // height vertically.
            for (int i = 0; i < count; i++)
                MCParticles.Soul(soul, centre + new Vector3(
                    UnityEngine.Random.Range(-0.4f, 0.4f),
                    UnityEngine.Random.Range(-height * 0.45f, height * 0.45f),
                    UnityEngine.Random.Range(-0.4f, 0.4f)));
        }
    }
}
