/*
 * Builds and runs two fire-throwing hand items, an enchanted one and a plain one, plus skull
 * variants of the plain fireball and blast. Register clones a donor item into the item database,
 * replaces its look and its hand component, and copies the explosive rebar's projectile and hit
 * effect into fireball and blast prefabs. RegisterPlain runs after that, because its prefabs are
 * instantiated from those. All art, sounds and prefabs live in static fields that Launch, BlastOf,
 * HitHerobrine and the glint component read later. Sounds load in a coroutine, so the clip arrays
 * stay empty until it finishes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;

namespace HerobrineNotRemoved
{
    internal static class FlintSteel
    {
        internal const string Id = "enchanted_flint_and_steel";
        internal const string Prefab = "Item_EnchantedFlintAndSteel";
        internal const string Title = "Enchanted Flint and Steel";
        internal const float Cooldown = 80f;
        /// <summary>
        /// Launch passes aim * Speed to Projectile.Initialize, so this is the length of the launch
        /// velocity vector.
        /// </summary>
        internal const float Speed = 30f;
        internal const float Tick = 0.05f;
        internal const float HerobrineDamage = 5f;
        internal const float BlastRadius = 2.5f;

        // Items
        internal static Item_Object Obj;       // the enchanted one
        internal static Texture2D Tex, SteelTex, FlintTex, FireTex;
        /// <summary>
        /// Starts empty so IconNow falls back to Tex until LoadGlint fills it. It stays empty if
        /// the sheet is missing or under 16 pixels tall.
        /// </summary>
        internal static UnityEngine.Texture2D[] Glint = new UnityEngine.Texture2D[0];
        /// <summary>
        /// Time for one full pass through all glint frames. LoadGlint may replace it with the value
        /// in glint.json.
        /// </summary>
        private static float glintSeconds = 3.75f;
        internal static Sprite Fire;

        /// <summary>
        /// Each array comes from Frames and may be shorter than requested, or empty, when particle
        /// files are missing.
        /// </summary>
        internal static Sprite[] SoulFlame, Flame, Sparks, Explosion, Smoke;

        // Sounds
        internal static AudioClip[] Ignite = new AudioClip[0], Shoot = new AudioClip[0];
        /// <summary>
        /// These start empty so their Length can be read before LoadSounds finishes. LoadSounds
        /// then replaces each one with whatever clips loaded.
        /// </summary>
        internal static AudioClip[] Explode = new AudioClip[0], Fizz = new AudioClip[0], Crackle = new AudioClip[0];

        // Shared prefabs
        internal static GameObject Fireball, Blast;

        // The plain item's own art and prefabs.
        internal const string PlainId = "flint_and_steel";
        /// <summary>
        /// Both items' assets sit here, and the plain item's art is under a "plain" subfolder.
        /// </summary>
        internal static string Dir => Path.Combine(Plugin.AssetDir, "miner", PlainId);
        internal static Texture2D PlainTex, PlainSteel, PlainFlint;
        internal static Sprite PlainFire;
        internal static GameObject PlainFireball, PlainBlast, SkullFireball, SkullBlast;
        /// <summary>
        /// Matches all layers until Register copies the explosive rebar's aim mask. Launch's
        /// crosshair raycast uses this mask.
        /// </summary>
        internal static LayerMask AimMask = ~0;

        // The last direct hit on the Herobrine, and the frame it came on.
        internal static Herobrine directHit; internal static int directFrame = -10;
        internal static WitherStorm directStorm;

        /// <summary>
        /// This is the sound component on the enchanted Blast prefab. LoadSounds swaps its clips
        /// once the explode sounds have loaded.
        /// </summary>
        private static UT_PlaySoundOnStart blastSound;

        internal static bool Is(Item it) => it != null && it.prefabName == Prefab;
        internal static bool IsPlain(Item it) => it != null && it.prefabName == "Item_MC_flint_and_steel";

        /// <summary>
        /// The frame index is the elapsed fraction of a cycle scaled by the frame count. For
        /// example, with 16 frames at 3.75 s, time 1.875 gives 0.5 * 16 = 8, so frame 8 shows, and
        /// time 7.5 wraps to frame 0.
        /// </summary>
        internal static Texture2D IconNow() => Glint.Length > 0
            ? Glint[(int)(Time.unscaledTime / glintSeconds * Glint.Length) % Glint.Length] : Tex;

        private static Sprite[] Frames(string name, int n)
        {
            var list = new List<Sprite>();
            for (int i = 0; i < n; i++)
            {
                // With one frame the file is name.png; otherwise it is name_0.png through
                // name_{n-1}.png. A null load is skipped, so gaps shorten the array instead of
                // leaving nulls in it.
                var t = MinerPickaxe.Load(Path.Combine(Dir, "particles",
                    n == 1 ? name + ".png" : $"{name}_{i}.png"));
                // Pixels per unit equals the texture width, so each sprite is one world unit wide.
                if (t != null) list.Add(Sprite.Create(t, new Rect(0, 0, t.width, t.height),
                    new Vector2(0.5f, 0.5f), t.width));
            }
            return list.ToArray();
        }

        internal static void Register(List<CL_AssetManager.WKDatabaseHolder> holders,
            CL_AssetManager.WKDatabaseHolder target, Transform container)
        {
            // The hammer is cloned as the item's base, and the explosive rebar supplies the
            // projectile and blast.
            var donor = MinerPickaxe.FindItem(holders, "Item_Hammer");
            var explosive = MinerPickaxe.FindItem(holders, "Item_Rebar_Explosive");
            Tex = MinerPickaxe.Load(Path.Combine(Dir, "texture.png"));
            SteelTex = MinerPickaxe.Load(Path.Combine(Dir, "steel.png"));
            FlintTex = MinerPickaxe.Load(Path.Combine(Dir, "flint.png"));
            FireTex = MinerPickaxe.Load(Path.Combine(Dir, "fireball.png"));
            // Registration is all-or-nothing here. Returning leaves Obj null, so Grant does
            // nothing, and RegisterPlain never runs.
            if (donor == null || explosive == null || Tex == null || SteelTex == null || FlintTex == null || FireTex == null)
            { Plugin.Log.LogWarning("[flint] donors or art missing; skipped"); return; }
            LoadGlint();

            Fire = Sprite.Create(FireTex, new Rect(0, 0, FireTex.width, FireTex.height), new Vector2(0.5f, 0.5f), FireTex.width);
            SoulFlame = Frames("soul_fire_flame", 1);
            Flame = Frames("flame", 1);
            Sparks = Frames("spark", 8);
            Explosion = Frames("explosion", 16);
            Smoke = Frames("generic", 8);
            // The spark and smoke frame orders are reversed after loading.
            if (Sparks.Length > 0) Array.Reverse(Sparks);
            if (Smoke.Length > 0) Array.Reverse(Smoke);

            var go = UnityEngine.Object.Instantiate(donor, container);
            go.name = Prefab;
            var io = go.GetComponent<Item_Object>();
            // Changes made through data affect the clone's item data, which becomes the database
            // entry below.
            var data = io.itemData;
            data.prefabName = Prefab;
            data.itemAsset = io;
            data.allowCosmetics = false;
            data.itemName = Title;
            data.itemTags = new List<string> { "flintandsteel" };
            data.data = new List<string>();
            data.upDirection = Vector3.back;
            // The sprite uses only the bottom-left 16 by 16 pixels of Tex. At 64 pixels per unit,
            // that makes it a quarter-unit sprite.
            data.normalSprite = Sprite.Create(Tex, new Rect(0, 0, 16, 16), new Vector2(0.5f, 0.5f), 64f);

            // The donor's own art and colliders off.
            foreach (var r in go.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            // Colliders are destroyed immediately instead of being disabled, which leaves the
            // BoxCollider added below as the only one.
            foreach (var c in go.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);

            var body = new GameObject("FlintSteelBody");
            body.AddComponent<MeshFilter>().sharedMesh = MinerPickaxe.BuildVoxelMesh(Tex, 0);
            body.AddComponent<MeshRenderer>().sharedMaterial = MCItems.TexturedMat(Tex, false);
            body.AddComponent<FlintSteelGlint>();   // the atlas glint
            body.transform.SetParent(go.transform, false);
            body.transform.localScale = Vector3.one * 0.5f;
            body.layer = go.layer;

            var bc = go.AddComponent<BoxCollider>();
            // A thin flat box that roughly matches the half-scale voxel body.
            bc.size = new Vector3(0.45f, 0.45f, 0.075f);

            var hand = MCItems.BuddyHandFor(Id, "FlintAndSteel", container);
            if (hand != null)
            {
                var hgo = hand.gameObject;
                var fx = hgo.GetComponent<MCHeldFX>();
                // itemPath is read before the MCHeldFX is destroyed and is carried over to the new
                // hand. With no MCHeldFX it becomes an empty string.
                string path = fx != null ? fx.itemPath : "";
                if (fx != null) UnityEngine.Object.DestroyImmediate(fx);
                UnityEngine.Object.DestroyImmediate(hand);
                var fsh = hgo.AddComponent<FlintSteelHand>();
                fsh.itemPath = path;
                fsh.canUseWhileHanging = true;
                fsh.useSprintViewSway = true;
                // Every list and event gets a fresh empty value, so the new component starts with
                // nothing null.
                fsh.useStats = new List<string>();
                fsh.interactionModules = new List<Item_InteractionModule>();
                fsh.itemCosmetics = new List<Cosmetic_Item>();
                fsh.simpleUseModules = new List<SimpleModule>();
                fsh.firstGrabFlag = "";
                fsh.firstGrabEvent = new UnityEngine.Events.UnityEvent();
                fsh.itemUseEvent = new UnityEngine.Events.UnityEvent();
                // Without a buddy hand, the item keeps the hammer's hand asset.
                data.handItemAsset = fsh;
            }

            // The shared prefabs, borrowed from the explosive rebar's projectile and its blast.
            var shoot = explosive.GetComponent<Item_Object>()?.itemData?.handItemAsset as HandItem_Shoot;
            var donorProj = shoot?.projectile?.GetComponent<Projectile>();
            if (donorProj != null && donorProj.hitEffect != null)
            {
                AimMask = shoot.aimMask;
                Blast = UnityEngine.Object.Instantiate(donorProj.hitEffect, container);
                Blast.name = "FlintSteel_Blast";
                // Hides the borrowed renderers and particles, so the added FX components take over
                // the look.
                Quiet(Blast);
                // Blue lights for the enchanted blast. The plain copy re-tints its own lights
                // orange.
                foreach (var l in Blast.GetComponentsInChildren<Light>(true)) l.color = new Color(0.45f, 0.6f, 1f);
                blastSound = Blast.GetComponent<UT_PlaySoundOnStart>();
                Blast.AddComponent<FlintSteelBlastFX>();

                Fireball = UnityEngine.Object.Instantiate(shoot.projectile, container);
                Fireball.name = "FlintSteel_Fireball";
                Quiet(Fireball);
                var proj = Fireball.GetComponent<Projectile>();
                proj.hitEffect = Blast;
                // With no gravity, drag, ricochet or bounce, it flies straight until it hits
                // something or its 8-second lifetime ends.
                proj.gravity = 0;
                proj.airResistance = 0;
                proj.canRicochet = false;
                proj.maxBounces = 0;
                proj.lifetime = 8f;
                proj.lifetimeBreakEffectPrefab = Blast;   // a clean miss still detonates

                // The look on its own child object.
                var look = new GameObject("FireballLook");
                look.transform.SetParent(Fireball.transform, false);
                look.AddComponent<FlintSteelFireball>();
            }
            else Plugin.Log.LogWarning("[flint] the explosive rebar's projectile was not found: no fireball");

            // This has to come after Blast and Fireball exist, because the plain and skull prefabs
            // are copies of them.
            RegisterPlain(container);
            target.database.itemPrefabs.Add(go);
            target.RefreshDictionary();
            Obj = io;
            // Sounds load only when a plugin instance exists to host the coroutine. Otherwise
            // every clip array stays empty.
            if (Plugin.Instance != null) Plugin.Instance.StartCoroutine(LoadSounds());
            Plugin.Log.LogInfo($"[flint] registered (glint {Glint.Length} frames, fireball {Fireball != null})");
        }

        private static void RegisterPlain(Transform container)
        {
            var io = MCItems.PrefabOf(PlainId);
            string pd = Path.Combine(Dir, "plain");
            PlainTex = MinerPickaxe.Load(Path.Combine(pd, "texture.png"));
            PlainSteel = MinerPickaxe.Load(Path.Combine(pd, "steel.png"));
            PlainFlint = MinerPickaxe.Load(Path.Combine(pd, "flint.png"));
            var plainFire = MinerPickaxe.Load(Path.Combine(pd, "fireball.png"));
            // Skipping here leaves the plain and skull prefabs null, and the plain item keeps its
            // existing hand.
            if (io == null || PlainTex == null || PlainSteel == null || PlainFlint == null || plainFire == null)
            { Plugin.Log.LogWarning("[flint] the plain flint and steel or its art is missing; skipped"); return; }
            PlainFire = Sprite.Create(plainFire, new Rect(0, 0, plainFire.width, plainFire.height),
                new Vector2(0.5f, 0.5f), plainFire.width);

            var hand = MCItems.BuddyHandFor(PlainId, "FlintAndSteelPlain", container);
            if (hand != null)
            {
                var hgo = hand.gameObject;
                var fx = hgo.GetComponent<MCHeldFX>();
                string path = fx != null ? fx.itemPath : "";
                if (fx != null) UnityEngine.Object.DestroyImmediate(fx);
                UnityEngine.Object.DestroyImmediate(hand);
                var fsh = hgo.AddComponent<FlintSteelHand>();
                fsh.itemPath = path;
                fsh.plain = true;
                fsh.canUseWhileHanging = true;
                fsh.useSprintViewSway = true;
                fsh.useStats = new List<string>();
                fsh.interactionModules = new List<Item_InteractionModule>();
                fsh.itemCosmetics = new List<Cosmetic_Item>();
                fsh.simpleUseModules = new List<SimpleModule>();
                fsh.firstGrabFlag = "";
                fsh.firstGrabEvent = new UnityEngine.Events.UnityEvent();
                fsh.itemUseEvent = new UnityEngine.Events.UnityEvent();
                // The new hand is set on the plain item's own prefab, not on a clone.
                io.itemData.handItemAsset = fsh;
            }

            // Its own copies of the shared prefabs.
            if (Blast != null && Fireball != null)
            {
                PlainBlast = UnityEngine.Object.Instantiate(Blast, container);
                PlainBlast.name = "FlintSteel_PlainBlast";
                foreach (var l in PlainBlast.GetComponentsInChildren<Light>(true))
                    l.color = new Color(1f, 0.6f, 0.25f);
                // The FlintSteelBlastFX added to Blast is carried into this copy by Instantiate.
                PlainBlast.GetComponent<FlintSteelBlastFX>().plain = true;
                PlainFireball = UnityEngine.Object.Instantiate(Fireball, container);
                PlainFireball.name = "FlintSteel_PlainFireball";
                var proj = PlainFireball.GetComponent<Projectile>();
                proj.hitEffect = PlainBlast;
                proj.lifetimeBreakEffectPrefab = PlainBlast;
                PlainFireball.GetComponentInChildren<FlintSteelFireball>(true).plain = true;
                // The skull's copies, made from the plain ones, its blast with one extra damage tag.
                SkullBlast = UnityEngine.Object.Instantiate(PlainBlast, container);
                SkullBlast.name = "Witheromeo_SkullBlast";
                SkullBlast.GetComponent<FlintSteelBlastFX>().skull = true;
                foreach (var ex in SkullBlast.GetComponentsInChildren<UT_Explosion>(true))
                    ex.damageTags = new List<string>(ex.damageTags ?? new List<string>()) { "witheromeo_self" };
                SkullFireball = UnityEngine.Object.Instantiate(PlainFireball, container);
                SkullFireball.name = "Witheromeo_SkullFireball";
                var sproj = SkullFireball.GetComponent<Projectile>();
                sproj.hitEffect = SkullBlast;
                sproj.lifetimeBreakEffectPrefab = SkullBlast;
                SkullFireball.GetComponentInChildren<FlintSteelFireball>(true).skull = true;
            }
            Plugin.Log.LogInfo($"[flint] the plain flint and steel registered (fireball {PlainFireball != null})");
        }

        /// <summary>
        /// skull wins only when SkullBlast exists, then plain, then the enchanted Blast. A null
        /// look also gives Blast. A plain look returns PlainBlast even when it is null.
        /// </summary>
        internal static GameObject BlastOf(FlintSteelFireball look)
            => look != null && look.skull && SkullBlast != null ? SkullBlast
             : look != null && look.plain ? PlainBlast
             : Blast;

        private static void Quiet(GameObject g)
        {
            // Renderers are disabled and every particle system stops emitting and clears its live
            // particles.
            foreach (var r in g.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            foreach (var ps in g.GetComponentsInChildren<ParticleSystem>(true))
            { var em = ps.emission; em.enabled = false; ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); }
        }

        private static void LoadGlint()
        {
            var sheet = MinerPickaxe.Load(Path.Combine(Dir, "glint.png"));
            if (sheet == null) return;
            try
            {
                string json = File.ReadAllText(Path.Combine(Dir, "glint.json"));
                // The 10 added to the index is the length of the "seconds": key. Everything after
                // it, trimmed and stripped of trailing braces, has to parse as a float. If it does
                // not, the exception is swallowed and the current rate is kept.
                int i = json.IndexOf("\"seconds\":", StringComparison.Ordinal);
                if (i >= 0) glintSeconds = float.Parse(json.Substring(i + 10).Trim().TrimEnd('}').Trim(),
                    CultureInfo.InvariantCulture);
            }
            catch { /* the default rate holds */ }
            // One frame per 16-pixel strip of the sheet's height, so a leftover partial strip is
            // dropped. Only the first 16 columns are read.
            int n = sheet.height / 16;
            Glint = new UnityEngine.Texture2D[n];
            for (int f = 0; f < n; f++)
            {
                var t = new UnityEngine.Texture2D(16, 16, TextureFormat.RGBA32, false);
                t.filterMode = FilterMode.Point; t.wrapMode = TextureWrapMode.Clamp;
                t.name = "fs_glint_" + f;
                // GetPixels counts from the bottom. For f = 0 on a 64-pixel sheet, the y offset is
                // 64 - 16 = 48, so frame 0 is the top strip.
                t.SetPixels(sheet.GetPixels(0, sheet.height - (f + 1) * 16, 16, 16));
                t.Apply();
                Glint[f] = t;
            }
        }

        private static IEnumerator LoadSounds()
        {
            string dir = Path.Combine(Dir, "sounds");
            // Each entry names a file prefix, how many numbered files to try, and which static
            // array to fill.
            var ids = new (string name, int n, Action<AudioClip[]> set)[]
            {
                ("ignite", 1, c => Ignite = c), ("shoot", 1, c => Shoot = c),
                ("explode", 4, c => Explode = c), ("fizz", 1, c => Fizz = c), ("crackle", 1, c => Crackle = c),
            };
            foreach (var (name, n, set) in ids)
            {
                var list = new List<AudioClip>();
                for (int i = 1; i <= n; i++)
                {
                    // Files are numbered from 1, as in explode1.ogg through explode4.ogg. Missing
                    // files and failed requests are skipped.
                    string path = Path.Combine(dir, name + i + ".ogg");
                    if (!File.Exists(path)) continue;
                    // The request is disposed when this iteration ends. The yield waits until the
                    // request finishes.
                    using var req = UnityEngine.Networking.UnityWebRequestMultimedia.GetAudioClip("file://" + path, AudioType.OGGVORBIS);
                    yield return req.SendWebRequest();
                    if (req.result == UnityEngine.Networking.UnityWebRequest.Result.Success) list.Add(HnrClip.Named(req));
                }
                set(list.ToArray());
            }
            if (blastSound != null && Explode.Length > 0)
            {
                blastSound.clips = new List<AudioClip>(Explode);
                // Explode clips are played at a lowered pitch with a small random spread.
                blastSound.pitch = 0.75f;
                blastSound.pitchVariance = 0.1f;
            }
            Plugin.Log.LogInfo($"[flint] sounds: ignite {Ignite.Length}, shoot {Shoot.Length}, explode {Explode.Length}, fizz {Fizz.Length}, crackle {Crackle.Length}");
        }

        // A direct hit: the Herobrine takes the damage, the blast goes off where the fireball
        // struck, and the fireball is removed.
        internal static void HitHerobrine(Projectile p, Herobrine h, RaycastHit hit)
        {
            // Records the struck Herobrine along with the frame number of the hit.
            directHit = h; directFrame = Time.frameCount;
            // The hurt position passed in is 2 units back along the fireball's flight direction
            // from the impact point.
            h.Hurt(FlintSteel.HerobrineDamage, hit.point - p.transform.forward * 2f, true);
            // The blast variant follows the fireball's look flags, and the spawned instance is
            // activated explicitly.
            var blast = BlastOf(p.GetComponentInChildren<FlintSteelFireball>(true));
            if (blast != null)
                UnityEngine.Object.Instantiate(blast, hit.point, Quaternion.identity).SetActive(true);
            UnityEngine.Object.Destroy(p.gameObject);
            Plugin.Log.LogInfo($"[flint] the fireball struck the Herobrine for {FlintSteel.HerobrineDamage:0.##}");
        }

        // Grants a clone of the enchanted item.
        internal static void Grant()
        {
            if (Obj == null) return;
            // Grants a clone of the registered item's data instead of the prefab's own.
            MinerPickaxe.GrantInstead(Obj.itemData.GetClone(null, false), "flint and steel");
        }

        // Fires a fireball from beside the camera toward what the crosshair points at.
        internal static bool Launch(ENT_Player.Hand hand, Item item, bool plain = false)
        {
            var p = ENT_Player.playerObject;
            var cam = Camera.main;
            // Returns false without firing when the prefab, the player or the main camera is
            // missing.
            GameObject prefab = plain ? PlainFireball : Fireball;
            if (prefab == null || p == null || cam == null) return false;
            var t = cam.transform;
            // Hand id 0 puts the muzzle to the camera's left, and any other hand or a null hand
            // puts it to the right.
            float side = hand != null && hand.id == 0 ? -1f : 1f;
            // 0.7 units ahead, 0.22 to the side and 0.18 down from the camera.
            Vector3 muzzle = t.position + t.forward * 0.7f + t.right * (0.22f * side) - t.up * 0.18f;
            Vector3 aim = t.forward;
            // The aim is redirected only when the crosshair hit is more than 1.2 units away. For
            // example, a wall 10 units ahead bends the shot from the side muzzle to the point
            // under the crosshair, while a closer hit keeps the plain camera forward.
            if (Physics.Raycast(t.position, t.forward, out var crosshair, 500f, AimMask,
                    QueryTriggerInteraction.Ignore) && crosshair.distance > 1.2f)
                aim = (crosshair.point - muzzle).normalized;

            var go = UnityEngine.Object.Instantiate(prefab, muzzle, Quaternion.LookRotation(aim));
            go.SetActive(true);
            var rb = go.GetComponent<Projectile>();
            // The player damage tag is added and the player's object is ignored before Initialize
            // runs.
            rb.damageTags.Add("player");
            rb.AddIgnore(p.gameObject);
            rb.Initialize(aim * Speed, p, item);

            // Ten flame sprites and six smoke sprites spread around the muzzle. The plain item
            // uses Flame and warmer smoke, and the enchanted one uses SoulFlame and bluer smoke.
            for (int i = 0; i < 10; i++)
                MCParticles.Sprite(plain ? Flame : SoulFlame, muzzle + UnityEngine.Random.insideUnitSphere * 0.15f,
                    (aim * UnityEngine.Random.Range(1f, 3f) + UnityEngine.Random.insideUnitSphere * 0.8f) * Tick,
                    0f, 0.9f, UnityEngine.Random.Range(6, 12), 0.08f, Color.white);
            for (int i = 0; i < 6; i++)
                MCParticles.Sprite(Smoke, muzzle + UnityEngine.Random.insideUnitSphere * 0.2f,
                    (Vector3.up * 0.4f + UnityEngine.Random.insideUnitSphere * 0.4f) * Tick,
                    -0.1f, 0.92f, UnityEngine.Random.Range(10, 18), 0.12f,
                    plain ? new Color(0.36f, 0.34f, 0.32f, 0.9f) : new Color(0.3f, 0.32f, 0.4f, 0.9f));
            // A true result means a fireball was spawned.
            return true;
        }
    }

    // The glint loop on the body's material.
    public class FlintSteelGlint : MonoBehaviour
    {
        private Material mat;
        /// <summary>
        /// Reading Renderer.material gives this object its own material instance, so the texture
        /// swap in Update affects no other renderer.
        /// </summary>
        void Start() { var r = GetComponent<Renderer>(); if (r != null) mat = r.material; }
        void Update() { if (mat != null) mat.mainTexture = FlintSteel.IconNow(); }
        /// <summary>
        /// That instance belongs to this component, so it is destroyed along with it.
        /// </summary>
        void OnDestroy() { if (mat != null) Destroy(mat); }
    }
}
