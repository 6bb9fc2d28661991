/*
 * Builds the Command Block item by cloning the hammer prefab, hiding its renderers, replacing its
 * colliders with one box and attaching a textured cube body. Cube builds a six-face mesh whose
 * faces map to equal columns of an atlas. The mesh and textures are cached lazily in static fields
 * shared by Body, UnitCube, Atlas and Stone. Register also starts coroutines that fill Dig, Click
 * and Orb; until those finish the arrays stay empty and Play2D plays nothing. Hearts spawns heart
 * particles, and Grant hands out the item together with a bound iron pickaxe.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace HerobrineNotRemoved
{
    // The Command Block item: a textured cube body on a hammer-based item.
    internal static class CommandBlock
    {
        /// <summary>
        /// IsBroken matches only this name, while Is also accepts the _Wither variant.
        /// </summary>
        internal const string Prefab = "Item_CommandBlock";
        internal const string HeldId = "cmd:command_block";

        internal static string Dir => Path.Combine(Plugin.AssetDir, "miner", "command_block");
        /// <summary>
        /// Assigned at the end of Register. Grant does nothing while it is null.
        /// </summary>
        internal static Item_Object Obj;

        static Texture2D atlas, stone;
        static Mesh cube;
        static Sprite[] heart;
        /// <summary>
        /// A failed load leaves the field null, so the load is tried again on the next access.
        /// </summary>
        internal static Texture2D Stone => stone != null ? stone : stone = MinerPickaxe.Load(Path.Combine(Dir, "stone.png"));
        /// <summary>
        /// Unit cube centred on the origin. The atlas is split into tiles equal columns and each
        /// face uses the full height of one column. By default the front uses tile 0, the back tile
        /// 1 and the other four tile 2, out of 3.
        /// </summary>
        internal static Mesh Cube(int frontTile = 0, int backTile = 1, int sideTile = 2,
                                  int tiles = 3)
        {
            List<Vector3> v = new(); List<Vector2> uv = new(); List<int> t = new();
            void Face(Vector3 n, Vector3 up, int tile)
            {
                // c is the face centre, half a unit out along n. The corners go bottom-left,
                // bottom-right, top-right, top-left in the right/up frame, and the UVs follow the
                // same order.
                Vector3 right = Vector3.Cross(n, up), c = n * 0.5f;
                int b = v.Count;
                v.Add(c - right * 0.5f - up * 0.5f); v.Add(c + right * 0.5f - up * 0.5f);
                v.Add(c + right * 0.5f + up * 0.5f); v.Add(c - right * 0.5f + up * 0.5f);
                // Tile 1 of 3 gives u from 0.333 to 0.667.
                float u0 = tile / (float)tiles, u1 = (tile + 1) / (float)tiles;
                uv.Add(new(u0, 0)); uv.Add(new(u1, 0)); uv.Add(new(u1, 1)); uv.Add(new(u0, 1));
                // Two triangles share the diagonal from b to b+2, and their winding sets which
                // side faces out.
                t.AddRange(new[] { b, b + 2, b + 1, b, b + 3, b + 2 });
            }
            Face(Vector3.forward, Vector3.up, frontTile);
            Face(Vector3.back, Vector3.up, backTile);
            Face(Vector3.right, Vector3.up, sideTile);
            Face(Vector3.left, Vector3.up, sideTile);
            // Top and bottom need a different up vector, because up must not be parallel to the
            // face normal.
            Face(Vector3.up, Vector3.forward, sideTile);
            Face(Vector3.down, Vector3.back, sideTile);
            Mesh m = new() { name = "mc_cube" };
            m.SetVertices(v); m.SetUVs(0, uv); m.SetTriangles(t, 0);
            // Each face has its own four vertices, so the recalculated normals stay flat per face.
            m.RecalculateNormals(); m.RecalculateBounds();
            return m;
        }
        /// <summary>
        /// The atlas and mesh are created once and shared by every body. Each call returns a new
        /// GameObject scaled to size.
        /// </summary>
        internal static GameObject Body(float size)
        {
            if (atlas == null) atlas = MinerPickaxe.Load(Path.Combine(Dir, "atlas.png"));
            if (cube == null) cube = Cube();
            GameObject g = new("CommandBlockBody");
            g.AddComponent<MeshFilter>().sharedMesh = cube;
            g.AddComponent<MeshRenderer>().sharedMaterial = MCItems.TexturedMat(atlas, false);
            g.transform.localScale = Vector3.one * size;
            return g;
        }

        internal static void Register(List<CL_AssetManager.WKDatabaseHolder> holders,
                                      CL_AssetManager.WKDatabaseHolder target, Transform container)
        {
            // Without a hammer prefab the item is never registered and Obj stays null.
            GameObject src = MinerPickaxe.FindItem(holders, "Item_Hammer");
            if (src == null) return;
            // Factory keyed by HeldId that builds the held-item body at the same 0.32 scale.
            MCItems.CustomBodies[HeldId] = () => Body(0.32f);

            GameObject go = Object.Instantiate(src, container);
            go.name = Prefab;
            Item_Object io = go.GetComponent<Item_Object>();
            Item ib = io.itemData;
            ib.prefabName = Prefab; ib.itemAsset = io;
            ib.allowCosmetics = false;
            ib.itemName = "Command Block";
            ib.itemTags = new() { "commandblock" };
            ib.data = new();
            ib.upDirection = Vector3.forward;
            Texture2D icon = MinerPickaxe.Load(Path.Combine(Dir, "icon.png"));
            // Pixels per unit is four times the width, so the sprite is 0.25 units wide whatever
            // the icon's resolution.
            if (icon != null)
                ib.normalSprite = Sprite.Create(icon, new Rect(0, 0, icon.width, icon.height),
                                                new Vector2(0.5f, 0.5f), icon.width * 4);

            // The hammer's renderers are only disabled, but its colliders are destroyed at once,
            // so only the new box collider remains.
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            foreach (Collider c in go.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.DestroyImmediate(c);
            GameObject vis = Body(0.32f);
            vis.transform.SetParent(go.transform, false);
            vis.layer = go.layer;
            // Box size matches the 0.32 body scale.
            go.AddComponent<BoxCollider>().size = Vector3.one * 0.32f;

            HandItem hs = MCItems.BuddyHandFor(HeldId, "CommandBlock", container);
            // The hand item is replaced only when a matching one is found.
            if (hs != null) ib.handItemAsset = hs;

            target.database.itemPrefabs.Add(go);
            // Refreshed after the add so lookups by prefab name find the new item.
            target.RefreshDictionary();
            Obj = io;

            // The coroutines need the plugin instance; without it the sound sets stay empty.
            if (Plugin.Instance != null)
            {
                string hdir = Path.Combine(Plugin.AssetDir, "miner", "herobrine");
                // Loads four variants, dig_stone1 to dig_stone4, from another asset folder.
                Plugin.Instance.StartCoroutine(LoadSet(hdir, "dig_stone", 4, c => Dig = c));
                Plugin.Instance.StartCoroutine(LoadSet(Dir, "click", 1, c => Click = c));
                Plugin.Instance.StartCoroutine(LoadSet(Dir, "orb", 1, c => Orb = c));
            }
            Plugin.Log.LogInfo("[cmd] command block registered");
        }

        /// <summary>
        /// These start as empty arrays rather than null, so Play2D can check their length straight
        /// away.
        /// </summary>
        internal static AudioClip[] Dig = System.Array.Empty<AudioClip>();
        internal static AudioClip[] Click = System.Array.Empty<AudioClip>();
        internal static AudioClip[] Orb = System.Array.Empty<AudioClip>();
        static AudioSource flat;   // non-spatial

        /// <summary>
        /// Reads name1.ogg to nameN.ogg. Missing files and failed requests are skipped, so the
        /// result may be shorter than n or empty, and done is called once at the end.
        /// </summary>
        static IEnumerator LoadSet(string dir, string name, int n, System.Action<AudioClip[]> done)
        {
            List<AudioClip> got = new();
            for (int i = 1; i <= n; i++)
            {
                string p = Path.Combine(dir, $"{name}{i}.ogg");
                if (!File.Exists(p)) continue;
                using UnityWebRequest www = UnityWebRequestMultimedia.GetAudioClip("file://" + p, AudioType.OGGVORBIS);
                yield return www.SendWebRequest();
                if (www.result == UnityWebRequest.Result.Success) got.Add(HnrClip.Named(www));
            }
            done(got.ToArray());
        }

        internal static void Play2D(AudioClip[] set, float vol, float pitch = 1f)
        {
            if (set == null || set.Length == 0 || Plugin.Instance == null) return;
            // Made once, kept across scene loads, fully 2D and still audible while the listener is
            // paused.
            if (flat == null)
            {
                GameObject go = new("CommandBlockSound");
                UnityEngine.Object.DontDestroyOnLoad(go);
                flat = go.AddComponent<AudioSource>();
                flat.playOnAwake = false; flat.spatialBlend = 0;
                flat.ignoreListenerPause = true;
            }
            // The mixer group is tried on every call until the audio manager exists.
            if (flat.outputAudioMixerGroup == null && AudioManager.instance != null)
                flat.outputAudioMixerGroup = AudioManager.instance.gameMixer;
            // Pitch is set on the shared source, so it applies to this one-shot and lasts until
            // the next call.
            flat.pitch = pitch;
            SafeAudio.OneShot(flat, set[Random.Range(0, set.Length)], vol);
        }

        internal static void Fail() => Play2D(Click, 0.6f, 1.2f);

        // A burst of hearts around the player's body and in front of the camera.
        internal static void Hearts(ENT_Player pl)
        {
            if (pl.cCon == null) return;
            if (heart == null)
            {
                Texture2D t = MinerPickaxe.Load(Path.Combine(MCEffects.Dir, "heart.png"));
                // A failed load caches an empty array, so the load is never retried.
                heart = t != null
                    ? new[] { Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), t.width) }
                    : new Sprite[0];
            }
            if (heart.Length == 0) return;
            Bounds b = pl.cCon.bounds;
            float cell = 1.25f;
            void One(Vector3 at)
            {
                // Mostly upward at 0.1 × 1.25 = 0.125, with a tiny random spread.
                Vector3 vel = (Random.insideUnitSphere * 0.0002f + Vector3.up * 0.1f) * cell;
                // The size factor works out to 0.15 to 0.3.
                MCSpriteParticle.Spawn(heart, at, vel, 0f, 0.86f, 16, 0.1f * (Random.value * 0.5f + 0.5f)
                    * 2 * 1.5f, Color.white);
            }
            float r = b.extents.x;
            for (int i = 0; i < 9; i++)   // shell around the body
            {
                // x and z fall within 1.6 body half-widths of the centre. Heights start 0.375
                // above the feet and reach up to one body height higher.
                Vector3 at = new(b.center.x + (Random.value * 2 - 1) * r * 1.6f,
                                 b.min.y + 0.5f * cell * 0.6f + Random.value * b.size.y,
                                 b.center.z + (Random.value * 2 - 1) * r * 1.6f);
                One(at);
            }
            Transform cam = pl.cam ? pl.cam.transform : null;
            // Four more appear 0.9 to 1.3 units ahead, up to 0.55 to either side, and 0.2 to 0.6
            // below eye level.
            if (cam != null)          // and a few in front of the camera
                for (int i = 0; i < 4; i++)
                    One(cam.position + cam.forward * (0.9f + Random.value * 0.4f)
                        + cam.right * (Random.value - 0.5f) * 1.1f
                        + Vector3.up * (Random.value * 0.4f - 0.6f));
        }

        internal static void Grant(ENT_Player pl)
        {
            if (Obj == null) return;
            // GrantInstead receives a clone, so Obj's own item data is never handed out.
            MinerPickaxe.GrantInstead(Obj.itemData.GetClone(), "command block");
            MinerPickaxe.Tier t = MinerPickaxe.TierByMcId("iron_pickaxe");
            if (t?.obj != null && Inventory.instance != null)
            {
                // The pickaxe is bound through EnderChest.Bind and starts at the tier's maximum
                // uses. It is added only when that tier and the inventory exist.
                Item r = EnderChest.Bind(t.obj.itemData.GetClone());
                MinerPickaxe.SetUses(r, t.maxUses, t);
                Inventory.instance.AddItemToInventoryScreen(new(0, 0, 1), r);
            }
        }

        internal static bool Is(Item it) => it != null
                    && (it.prefabName == Prefab || it.prefabName == "Item_CommandBlock_Wither");
        internal static bool IsBroken(Item it) => it != null && it.prefabName == Prefab;

        /// <summary>
        /// Shares the same cached mesh that Body uses.
        /// </summary>
        internal static Mesh UnitCube => cube != null ? cube : cube = Cube();
        internal static Texture2D Atlas => atlas != null ? atlas : atlas = MinerPickaxe.Load(Path.Combine(Dir, "atlas.png"));
    }
}
