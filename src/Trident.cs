using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace HerobrineNotRemoved
{
    /// <summary>
    /// The Drowned's trident: the loyal spear tier "spear_trident" and its plain twin
    /// "spear_trident_plain". Both are registered as spear tiers by MinerSpear, which calls Load
    /// with the tier's art folder (miner/spears/trident); the trident's own model, sounds,
    /// bubbles and enchanting glyphs come from there too. The Drowned is handed one by his
    /// trinket (MinerBuilder), and one is handed back whenever his goes missing.
    /// </summary>
    internal static class Trident
    {
        internal const string Key = "spear_trident";
        internal const string PlainKey = "spear_trident_plain";
        /// <summary>The session flag that keeps the enchants the Drowned's trident carries.</summary>
        private const string EnchantFlag = "hnr-trident-enchants";

        // ---- art -------------------------------------------------------------------------------

        /// <summary>The trident model's texture, and the model built from model.txt: centred on
        /// its origin, its prongs towards +z, in texels (31 long for the usual model).</summary>
        internal static Texture2D Model;
        internal static Mesh ModelMesh;
        /// <summary>The spear tiers' materials on the model: the loyal one and the plain one.</summary>
        internal static Material BodyMat, PlainMat;
        /// <summary>The enchanting glyphs (glyph_0.png, glyph_1.png... in the folder).</summary>
        internal static Sprite[] Glyphs { get { Particles(); return glyphs; } }
        static Sprite[] glyphs = new Sprite[0];
        internal static Sprite Interact;
        internal static Sprite FlashPrimed;
        static Sprite[] bubble = new Sprite[0];
        static Sprite held, primed;
        static Material fallbackMat;

        /// <summary>The model's length along its axis, in its own units.</summary>
        static float modelLength = 31f;

        // ---- sounds ----------------------------------------------------------------------------

        internal static AudioClip[] Enchant = new AudioClip[0], Return = new AudioClip[0], Impact = new AudioClip[0],
            Pop = new AudioClip[0], Throw = new AudioClip[0], Bubble = new AudioClip[0], Pierce = new AudioClip[0],
            Charged = new AudioClip[0];
        /// <summary>The loop a returning spear flies with: its clip and how it is heard.</summary>
        internal static AudioSource LoopTemplate;

        static string dir;
        static bool soundsStarted;

        // ---- which items -----------------------------------------------------------------------

        /// <summary>The loyal trident (the Drowned's).</summary>
        internal static bool Is(Item it) => MinerPickaxe.TierOf(it)?.key == Key;

        /// <summary>Either trident: the loyal one or the plain one.</summary>
        internal static bool IsAny(Item it) => IsKey(MinerPickaxe.TierOf(it)?.key);

        /// <summary>A tier key of either trident.</summary>
        internal static bool IsKey(string key) => key == Key || key == PlainKey;

        // ---- loading ---------------------------------------------------------------------------

        /// <summary>
        /// Reads the trident's art from its folder: the model (model.txt on model.png), the held
        /// and primed hand art (shared with the spear tier), the glyphs, the bubble, the interact
        /// sign, and the sounds; and takes the returning loop from the game's returning rebar.
        /// Anything missing is left empty and its users skip it.
        /// </summary>
        internal static void Load(string folder, List<CL_AssetManager.WKDatabaseHolder> holders)
        {
            dir = folder;
            Model = MinerPickaxe.Load(Path.Combine(folder, "model.png"));
            if (Model != null) { Model.filterMode = FilterMode.Point; Model.wrapMode = TextureWrapMode.Clamp; }
            try { ModelMesh = ReadModel(Path.Combine(folder, "model.txt")); }
            catch (Exception e) { ModelMesh = null; Plugin.Log.LogWarning("[trident] model.txt: " + e.Message); }
            if (ModelMesh != null) modelLength = Mathf.Max(0.01f, ModelMesh.bounds.size.z);

            float s = MinerSpear.ScaleOf(Key);
            held = MinerPickaxe.MakeSprite(MinerPickaxe.Load(Path.Combine(folder, "rebar_held_down.png")),
                new Vector2(0.5f, 0.5f), 100f / s, "spear_held_trident");
            primed = MinerPickaxe.MakeSprite(MinerPickaxe.Load(Path.Combine(folder, "rebar_primed.png")),
                new Vector2(0.5f, 0.5f), 100f / s, "spear_primed_trident");
            FlashPrimed = Whitened(primed, "spear_primed_trident_flash");

            particlesTried = false;
            Particles();

            Texture2D sign = MinerPickaxe.Load(Path.Combine(folder, "interact.png"));
            if (sign != null)
            {
                sign.filterMode = FilterMode.Point;
                Interact = MinerPickaxe.MakeSprite(sign, new Vector2(0.5f, 0.5f), 100f, "trident_interact");
            }

            // Registering again (the databases are read anew) replaces the template.
            if (LoopTemplate != null) UnityEngine.Object.Destroy(LoopTemplate.gameObject);
            LoopTemplate = MakeLoopTemplate(holders);
            StartSounds();
            Plugin.Log.LogInfo($"[trident] loaded: model {(ModelMesh != null ? ModelMesh.vertexCount + " vertices" : "missing")}, "
                + $"{Glyphs.Length} glyph(s), bubble {(bubble.Length > 0)}, loop {(LoopTemplate != null)}");
        }

        static bool particlesTried;

        /// <summary>The glyphs and the bubble, read once from the trident's folder (its usual
        /// place when the spears haven't been registered), for whoever asks first.</summary>
        static void Particles()
        {
            if (particlesTried) return;
            particlesTried = true;
            string folder = dir ?? Path.Combine(Plugin.AssetDir, "miner", "spears", "trident");
            var list = new List<Sprite>();
            for (int i = 0; ; i++)
            {
                Sprite g = Particle(Path.Combine(folder, "glyph_" + i + ".png"));
                if (g == null) break;
                list.Add(g);
            }
            glyphs = list.ToArray();
            Sprite b = Particle(Path.Combine(folder, "bubble.png"));
            bubble = b != null ? new[] { b } : new Sprite[0];
        }

        /// <summary>The sounds, each a numbered set (name1.ogg, name2.ogg...) in the folder.</summary>
        static void StartSounds()
        {
            if (soundsStarted || dir == null || Plugin.Instance == null) return;
            soundsStarted = true;
            var sets = new (string name, Action<AudioClip[]> set)[]
            {
                ("enchant", c => Enchant = c), ("return", c => Return = c), ("impact", c => Impact = c),
                ("pop", c => Pop = c), ("throw", c => Throw = c), ("bubble", c => Bubble = c),
                ("pierce", c => Pierce = c), ("charged", c => Charged = c),
            };
            foreach (var (name, set) in sets)
                Plugin.Instance.StartCoroutine(Drowned.Clips(dir, name, 6, set));
        }

        /// <summary>A one-unit-wide particle sprite from a file, or null.</summary>
        static Sprite Particle(string path)
        {
            Texture2D t = MinerPickaxe.Load(path);
            if (t == null) return null;
            t.filterMode = FilterMode.Point;
            return MinerPickaxe.MakeSprite(t, new Vector2(0.5f, 0.5f), t.width, Path.GetFileNameWithoutExtension(path));
        }

        /// <summary>A copy of a sprite with its solid pixels pushed most of the way to white: the
        /// flash a fully charged throw shows for a moment.</summary>
        static Sprite Whitened(Sprite src, string name)
        {
            Texture2D t = src != null ? src.texture : null;
            if (t == null || !t.isReadable) return null;
            Color32[] px = t.GetPixels32();
            for (int i = 0; i < px.Length; i++)
                if (px[i].a > 0)
                {
                    Color c = Color.Lerp(px[i], Color.white, 0.6f);
                    px[i] = new Color32((byte)(c.r * 255f), (byte)(c.g * 255f), (byte)(c.b * 255f), px[i].a);
                }
            var w = new Texture2D(t.width, t.height, TextureFormat.RGBA32, false)
            { filterMode = t.filterMode, wrapMode = TextureWrapMode.Clamp, name = name };
            w.SetPixels32(px);
            w.Apply(false);
            Sprite flash = Sprite.Create(w, src.rect, new Vector2(src.pivot.x / src.rect.width, src.pivot.y / src.rect.height),
                src.pixelsPerUnit);
            flash.name = name;
            return flash;
        }

        /// <summary>
        /// model.txt: "tex W H" (the texture's size in texels; model.png's size when absent) and
        /// one "cube x y z w h d u v [mirror]" line per box, in the model's own texels with its
        /// prongs towards -y, as the trident's box model is usually written. Boxes take the usual
        /// box layout on the texture. The mesh is turned so the prongs point along +z and
        /// centred on the origin along its length.
        /// </summary>
        static Mesh ReadModel(string path)
        {
            if (!File.Exists(path)) return null;
            CultureInfo ci = CultureInfo.InvariantCulture;
            float tw = Model != null ? Model.width : 32f, th = Model != null ? Model.height : 32f;
            var cubes = new List<(Vector3 from, Vector3 size, float u, float v, bool mirror)>();
            foreach (string raw in File.ReadAllLines(path))
            {
                string[] w = raw.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 0 || w[0].StartsWith("#")) continue;
                float F(int i) => float.Parse(w[i], ci);
                if (w[0] == "tex" && w.Length >= 3) { tw = F(1); th = F(2); }
                else if (w[0] == "cube" && w.Length >= 9)
                    cubes.Add((new Vector3(F(1), F(2), F(3)), new Vector3(F(4), F(5), F(6)), F(7), F(8),
                        w.Length >= 10 && (w[9] == "1" || w[9] == "mirror" || w[9] == "true")));
            }
            if (cubes.Count == 0) throw new Exception("no cubes");

            float lo = float.MaxValue, hi = float.MinValue;
            foreach (var c in cubes) { lo = Mathf.Min(lo, c.from.y); hi = Mathf.Max(hi, c.from.y + c.size.y); }
            float mid = (lo + hi) / 2f;
            // Model (x, y, z) to mesh (x, z, mid - y): a turn, so the prongs (low y) lead along +z.
            Vector3 M(Vector3 p) => new Vector3(p.x, p.z, mid - p.y);

            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float u1, float v1, float u2, float v2, Vector3 outward, bool mirror)
            {
                if (mirror) (u1, u2) = (u2, u1);
                Vector3[] p = { M(a), M(b), M(c), M(d) };
                // Texels count down from the top; the first corner takes (u2, v1), the next (u1, v1),
                // then (u1, v2) and (u2, v2).
                Vector2[] t =
                {
                    new Vector2(u2 / tw, 1f - v1 / th), new Vector2(u1 / tw, 1f - v1 / th),
                    new Vector2(u1 / tw, 1f - v2 / th), new Vector2(u2 / tw, 1f - v2 / th),
                };
                Vector3 n = M(outward) - M(Vector3.zero);
                // The corners are turned round where their winding faces inward.
                if (Vector3.Dot(Vector3.Cross(p[1] - p[0], p[2] - p[0]), n) < 0f)
                { (p[1], p[3]) = (p[3], p[1]); (t[1], t[3]) = (t[3], t[1]); }
                int i0 = verts.Count;
                verts.AddRange(p); uvs.AddRange(t);
                tris.AddRange(new[] { i0, i0 + 1, i0 + 2, i0, i0 + 2, i0 + 3 });
            }
            foreach (var (from, size, u, v, mirror) in cubes)
            {
                float x = from.x, y = from.y, z = from.z, x2 = x + size.x, y2 = y + size.y, z2 = z + size.z;
                float w = size.x, h = size.y, d = size.z;
                var v0 = new Vector3(x2, y, z); var v1 = new Vector3(x2, y2, z); var v2 = new Vector3(x, y2, z);
                var v3 = new Vector3(x, y, z2); var v4 = new Vector3(x2, y, z2); var v5 = new Vector3(x2, y2, z2);
                var v6 = new Vector3(x, y2, z2); var v7 = new Vector3(x, y, z);
                Quad(v4, v0, v1, v5, u + d + w, v + d, u + d + w + d, v + d + h, Vector3.right, mirror);
                Quad(v7, v3, v6, v2, u, v + d, u + d, v + d + h, Vector3.left, mirror);
                Quad(v4, v3, v7, v0, u + d, v, u + d + w, v + d, Vector3.down, mirror);
                Quad(v1, v2, v6, v5, u + d + w, v + d, u + d + w + w, v, Vector3.up, mirror);
                Quad(v0, v7, v2, v1, u + d, v + d, u + d + w, v + d + h, Vector3.back, mirror);
                Quad(v3, v4, v5, v6, u + d + w + d, v + d, u + d + w + d + w, v + d + h, Vector3.forward, mirror);
            }
            var mesh = new Mesh { name = "trident_model" };
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// The loop a returning spear flies with: the game's returning rebar's own looping source
        /// (its mixer group, spread, rolloff and range) carrying loop1.ogg from the folder when
        /// there is one, or else the rebar's own clip.
        /// </summary>
        static AudioSource MakeLoopTemplate(List<CL_AssetManager.WKDatabaseHolder> holders)
        {
            AudioSource rebar = null;
            try
            {
                if (holders != null)
                    foreach (var holder in holders)
                    {
                        if (rebar != null || holder?.database?.itemPrefabs == null) continue;
                        foreach (GameObject prefab in holder.database.itemPrefabs)
                        {
                            var shoot = prefab != null ? prefab.GetComponent<Item_Object>()?.itemData?.handItemAsset as HandItem_Shoot : null;
                            var proj = shoot != null && shoot.projectile != null ? shoot.projectile.GetComponent<Projectile_ReturnRebar>() : null;
                            if (proj == null) continue;
                            foreach (AudioSource a in proj.GetComponentsInChildren<AudioSource>(true))
                                if (a.loop && a.clip != null) { rebar = a; break; }
                            if (rebar != null) break;
                        }
                    }
                if (rebar == null)
                    foreach (Projectile_ReturnRebar r in Resources.FindObjectsOfTypeAll<Projectile_ReturnRebar>())
                    {
                        foreach (AudioSource a in r.GetComponentsInChildren<AudioSource>(true))
                            if (a.loop && a.clip != null) { rebar = a; break; }
                        if (rebar != null) break;
                    }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[trident] the returning rebar's loop: " + e.Message); }

            var go = new GameObject("Trident_LoopTemplate");
            go.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(go);
            var src = go.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.loop = true;
            if (rebar != null)
            {
                src.clip = rebar.clip;
                src.outputAudioMixerGroup = rebar.outputAudioMixerGroup;
                src.spatialBlend = rebar.spatialBlend;
                src.minDistance = rebar.minDistance;
                src.maxDistance = rebar.maxDistance;
                src.rolloffMode = rebar.rolloffMode;
                if (rebar.rolloffMode == AudioRolloffMode.Custom)
                    src.SetCustomCurve(AudioSourceCurveType.CustomRolloff, rebar.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
                src.dopplerLevel = rebar.dopplerLevel;
                src.volume = rebar.volume;
            }
            else
            {
                src.spatialBlend = 1f;
                src.minDistance = 2f;
                src.maxDistance = 40f;
                src.rolloffMode = AudioRolloffMode.Logarithmic;
                if (AudioManager.instance != null) src.outputAudioMixerGroup = AudioManager.instance.gameMixer;
            }
            // The trident's own loop (loop1.ogg) replaces the rebar's clip once it has loaded.
            if (dir != null && Plugin.Instance != null)
                Plugin.Instance.StartCoroutine(Drowned.Clips(dir, "loop", 1, c => { if (c.Length > 0 && src != null) src.clip = c[0]; }));
            return src;
        }

        // ---- per frame -------------------------------------------------------------------------

        static bool quietStuck;
        static float quietSince;

        /// <summary>
        /// Set just before a trident is stuck in a wall by hand (a Riptide left lodged), so that
        /// stuck spear lands without its impact sound; the stuck spear uses it up.
        /// </summary>
        internal static bool QuietStuck
        {
            get { return quietStuck; }
            set { quietStuck = value; quietSince = Time.time; }
        }

        /// <summary>Once a frame: the sounds are started once the plugin can run them, and a quiet
        /// landing nobody used within a second is dropped.</summary>
        internal static void Tick()
        {
            StartSounds();
            if (quietStuck && Time.time - quietSince > 1f) quietStuck = false;
        }

        // ---- bodies ----------------------------------------------------------------------------

        /// <summary>
        /// The trident model, length units long along its parent's z with the prongs forward,
        /// centred on the parent, named as the spears' bodies are ("SpearVoxels"). Without a model
        /// the loyal tier's voxel body stands in. The layer defaults to the parent's and the
        /// material to the loyal trident's.
        /// </summary>
        internal static GameObject Body(float length, Transform parent, int layer = -1, Material mat = null)
        {
            if (layer < 0) layer = parent != null ? parent.gameObject.layer : 0;
            if (ModelMesh == null) return MinerSpear.BodyFor(Key, length, parent, layer);
            var go = new GameObject("SpearVoxels") { layer = layer };
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = ModelMesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat != null ? mat : BodyMat != null ? BodyMat : FallbackMat();
            go.transform.localScale = Vector3.one * (length / modelLength);
            return go;
        }

        static Material FallbackMat()
        {
            if (fallbackMat == null)
            {
                fallbackMat = MCItems.WorldMat != null ? new Material(MCItems.WorldMat) : new Material(Shader.Find("Standard"));
                fallbackMat.name = "trident_model";
                fallbackMat.mainTexture = Model;
                fallbackMat.mainTextureScale = Vector2.one;
                fallbackMat.mainTextureOffset = Vector2.zero;
            }
            return fallbackMat;
        }

        // ---- pictures --------------------------------------------------------------------------

        /// <summary>The loyal trident's icon with the enchantment glint running over it.</summary>
        internal static Texture2D IconNow()
        {
            Texture2D icon = MinerSpear.TierByKey(Key)?.icon?.texture;
            return icon != null ? Glint.On(icon) : null;
        }

        /// <summary>The held (or primed) art with the glint running over it, or null without a
        /// glint or art.</summary>
        internal static Sprite HeldNow(bool isPrimed) => Glint.Glinted(isPrimed ? primed : held);

        // ---- particles -------------------------------------------------------------------------

        /// <summary>One of the enchanting glyphs at random, or null with none loaded.</summary>
        internal static Sprite Glyph() => Glyphs.Length > 0 ? glyphs[UnityEngine.Random.Range(0, glyphs.Length)] : null;

        /// <summary>A glyph drifting up from a point and fading.</summary>
        internal static void GlyphAt(Vector3 at)
        {
            Sprite g = Glyph();
            if (g == null) return;
            MCParticles.Sprite(MCParticles.One(g), at, (UnityEngine.Random.insideUnitSphere * 0.01f + Vector3.up * 0.01f) * 1.25f,
                0f, 0.9f, UnityEngine.Random.Range(10, 16), 0.06f,
                Color.Lerp(new Color(0.75f, 0.75f, 1f), Color.white, UnityEngine.Random.value));
        }

        /// <summary>A bubble rising from a point: it floats up a little each tick, slows, and pops
        /// after a short life.</summary>
        internal static void BubbleAt(Vector3 at, Vector3 velocity)
        {
            Particles();
            if (bubble.Length == 0) return;
            int life = Mathf.Max(1, (int)(8f / (UnityEngine.Random.value * 0.8f + 0.2f)));
            MCParticles.Sprite(bubble, at, velocity, -0.05f, 0.85f, life,
                0.05f * (UnityEngine.Random.value * 0.6f + 0.2f) * 2f, Color.white);
        }

        /// <summary>A burst of bubbles, and their sound: the trident called home from a point.</summary>
        internal static void Burst(Vector3 at)
        {
            for (int i = 0; i < 24; i++)
                BubbleAt(at + UnityEngine.Random.insideUnitSphere * 0.2f, UnityEngine.Random.onUnitSphere * 0.12f);
            Play(Bubble, at, 0.6f, 1f);
        }

        // ---- sounds ----------------------------------------------------------------------------

        /// <summary>One clip of a set, at a point, through the game's own sound player.</summary>
        internal static void Play(AudioClip[] set, Vector3 at, float volume, float pitch)
        {
            if (set == null || set.Length == 0) return;
            AudioClip clip = set[UnityEngine.Random.Range(0, set.Length)];
            if (clip != null) AudioManager.PlaySound(clip, at, volume, pitch);
        }

        static int piercedBy;
        static float piercedAt = -10f;
        static Vector3 piercedPoint;

        /// <summary>
        /// A thrown trident went into a body: its hit sound, and bubbles for the loyal one. A hit
        /// reported twice for the same spear at the same place (by the shot handler and by the hit
        /// effect) sounds once. Any other projectile is left alone.
        /// </summary>
        internal static void Pierced(Projectile p, Vector3 at)
        {
            if (p == null) return;
            SpearFlight flight = p.GetComponent<SpearFlight>();
            if (flight == null || !IsKey(flight.tierKey)) return;
            int id = p.GetInstanceID();
            if (id == piercedBy && Time.time - piercedAt < 0.1f && (at - piercedPoint).sqrMagnitude < 0.25f) return;
            piercedBy = id; piercedAt = Time.time; piercedPoint = at;
            Play(Pierce, at, 1f, 1f);
            if (flight.tierKey == Key)
                for (int i = 0; i < 6; i++)
                    BubbleAt(at + UnityEngine.Random.insideUnitSphere * 0.3f, UnityEngine.Random.insideUnitSphere * 0.05f);
        }

        // ---- the Drowned's own -----------------------------------------------------------------

        /// <summary>
        /// Whether the player's loyal trident is anywhere: in a hand or the bag, in the Miner's
        /// slots, with the respawn anchor, or out in the world (lying, flying, stuck, on its way
        /// back, or out in the dungeon).
        /// </summary>
        internal static bool Exists(ENT_Player pl)
        {
            bool Mine(Item it) => it != null && !it.hasBeenDestroyed && Is(it);
            if (pl?.hands != null)
                foreach (ENT_Player.Hand h in pl.hands)
                    if (Mine(h?.inventoryHand?.currentItem)) return true;
            Inventory inv = Inventory.instance;
            if (inv != null && inv.bagItems != null && inv.bagItems.Exists(Mine)) return true;
            if (MinerInv.Active)
            {
                MinerInv.Rebuild();
                foreach (List<Item> slot in MinerInv.Slots)
                    if (slot != null && slot.Exists(Mine)) return true;
                if (MinerInv.Carried.Exists(Mine)) return true;
            }
            for (int i = 0; i < MinerInv.HandCount(); i++)
                if (Mine(MinerInv.HandItem(i))) return true;
            if (RespawnAnchor.Carrying(Mine)) return true;
            foreach (TridentLoyalty l in TridentLoyalty.Live)
                if (l != null && Mine(l.Carrying())) return true;
            foreach (TridentReturn r in TridentReturn.Live)
                if (r != null && Mine(r.Carrying)) return true;
            return Dungeon.HasOut(Mine);
        }

        /// <summary>A fresh loyal trident, with the enchants the lost one carried, into a free
        /// hand or else the bag.</summary>
        internal static void GiveBack(string why)
        {
            MinerPickaxe.Tier tier = MinerSpear.TierByKey(Key);
            ENT_Player pl = ENT_Player.playerObject;
            Inventory inv = Inventory.instance;
            if (tier?.obj == null || pl == null || inv == null)
            {
                Plugin.Log.LogWarning("[trident] can't give it back: " + (tier?.obj == null ? "no trident registered" : "no player"));
                return;
            }
            Item item = tier.obj.itemData.GetClone(null, false);
            MinerPickaxe.SetUses(item, tier.maxUses, tier);
            RestoreEnchants(item);
            EnderChest.Bind(item);
            bool inHand = false;
            try
            {
                if (pl.hands != null)
                    foreach (ENT_Player.Hand h in pl.hands)
                        if (h != null && h.GetHandItem() == null && h.interactState == ENT_Player.InteractType.None)
                        {
                            inHand = MinerInv.TakeIntoHand(item, h);
                            if (inHand) break;
                        }
                if (!inHand)
                {
                    item.bagPosition = new Vector3(0, 0, 1) + UnityEngine.Random.insideUnitSphere * 0.01f;
                    item.bagRotation = Quaternion.LookRotation(item.upDirection);
                    inv.AddItemToInventoryCenter(item);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[trident] give back: " + e.Message); return; }
            Vector3 at = pl.transform.position + Vector3.up;
            Burst(at);
            Play(Pop, at, 0.4f, ((UnityEngine.Random.value - UnityEngine.Random.value) * 0.7f + 1f) * 2f);
            Plugin.Log.LogInfo("[trident] given back (" + why + ")" + (inHand ? " into a hand" : " into the bag"));
        }

        static string remembered;

        /// <summary>Keeps the enchants the loyal trident carries now, for the session, so a
        /// trident handed back carries them too.</summary>
        internal static void RememberEnchants(Item it)
        {
            if (!Is(it)) return;
            remembered = MCItems.Data(it, Enchants.Key) ?? "";
            try { CL_GameManager.SetGameFlag(EnchantFlag, true, remembered); }
            catch (Exception e) { Plugin.Log.LogWarning("[trident] remember enchants: " + e.Message); }
        }

        /// <summary>Writes the remembered enchants onto a trident; nothing to write leaves it as it
        /// is.</summary>
        internal static void RestoreEnchants(Item it)
        {
            if (it == null) return;
            string kept = null;
            try { kept = CL_GameManager.GetGameFlag(EnchantFlag)?.data; } catch { }
            if (string.IsNullOrEmpty(kept)) kept = remembered;
            if (!string.IsNullOrEmpty(kept)) it.SetFirstDataStringsofType(Enchants.Key, kept);
        }
    }
}
