using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace HerobrineNotRemoved
{
    // A red ender chest for the campaign run: three slots whose contents are saved between sessions.
    // Items bound to the run, guarded artifacts, heads, skulls and the best pickaxes are refused.
    public class EnderChest : MonoBehaviour, Clickable
    {
        internal const int Size = 3;
        internal const string BoundTag = "hnr_bound";

        /// <summary>
        /// These slots are static and shared by every placed chest, which makes all chests views
        /// onto one store.
        /// </summary>
        internal static readonly List<Item>[] Slots =
        {
            new List<Item>(), new List<Item>(), new List<Item>(),
        };
        /// <summary>
        /// For each slot, this holds the raw saved JSON when loading failed, or null.
        /// </summary>
        static readonly string[] kept = new string[Size];
        static readonly List<EnderChest> all = new List<EnderChest>();

        // The cave's red, as MCEnchant renders a curse.
        static readonly Color CurseRed = MCAssets.Argb(0xFFFF5555u);
        static readonly Color Red = new Color(1f, 0.15f, 0.15f);

        static bool loaded;
        internal static EnderChest Current;

        static Texture2D tex;
        static AudioClip open, close;

        Transform lid;
        float openness, tickClock;
        bool isOpen;

        static Material mat;

        /// <summary>
        /// This is world units per model pixel: a 16 px block is 1.25 units.
        /// </summary>
        const float Px = 5f / 64;

        internal static string Dir { get { return System.IO.Path.Combine(Plugin.AssetDir, "miner", "ender_chest"); } }

        // What the chest accepts: nothing bound to the run, unpurchased, a trinket, contraband or required;
        // no printed copy, head or wither skull; no artifact other than a lesser one; and no pickaxe of
        // the "rho" material or a perfect diamond pickaxe.
        internal static bool Takes(Item it)
        {
            if (it == null || it.HasTag(BoundTag) || it.HasTag("unpurchased") || it.HasTag("trinket")
                || it.HasTag("contraband") || it.HasTag("required")) return false;
            // A printed copy is as bound as the run itself by its name tag.
            if ((it.prefabName ?? "").IndexOf("Amalgamat", System.StringComparison.OrdinalIgnoreCase) >= 0) return false;
            if (UnitHead.Is(it)) return false;
            if (WitherSkull.Is(it)) return false;
            // An artifact_lesser tag exempts the item from every artifact-prefixed tag it carries,
            // not just that one.
            if (it.itemTags != null && !it.HasTag("artifact_lesser"))
                foreach (string t in it.itemTags)
                    if (t != null && t.StartsWith("artifact", System.StringComparison.OrdinalIgnoreCase)) return false;
            var tier = MinerPickaxe.TierOf(it);
            // Read as tier == null || (material != "rho" && !IsPciaxe), so anything that is not a
            // pickaxe tier passes this last check.
            return tier == null || tier.material != "rho" && !IsPciaxe(tier);
        }

        // A perfect diamond pickaxe, told by its tier's material and kind.
        internal static bool IsPciaxe(MinerPickaxe.Tier t)
        {
            return t != null && t.material == "diamodn" && t.kind == MinerPickaxe.Kind.Pickaxe;
        }

        // Bound to this run by a tag, added once.
        internal static Item Bind(Item it)
        {
            // Adding the tag is idempotent, and a null tag list is created on first use.
            if (it != null && !it.HasTag(BoundTag)) (it.itemTags ?? (it.itemTags = new List<string>())).Add(BoundTag);
            return it;
        }

        // The lore shown for an item, with notes added for a crafting table, a dying endermite, a bound
        // item or a perfect diamond pickaxe. The original list is returned untouched when nothing is added.
        internal static List<(string, Color)> WithBound(Item it, List<(string, Color)> lore)
        {
            string noted = it == null ? null
                : it.HasTag(BoundTag) ? "Bound to this run"
                : IsPciaxe(MinerPickaxe.TierOf(it)) ? "Shining with his cursed magic"
                : null;
            bool dying = EndermiteLife.Dying(it);
            bool anywhere = MCItems.IdOf(it) == "crafting_table";
            if (noted == null && !dying && !anywhere) return lore;
            // The caller's list is copied rather than appended to, so notes never accumulate on a
            // shared lore list.
            var shown = lore != null ? new List<(string, Color)>(lore) : new List<(string, Color)>();
            if (anywhere) shown.Add(("Can be used anywhere", MCAssets.Argb(0xFFAAAAAAu)));
            if (dying) shown.Add(("Dying", MCAssets.Argb(0xFFAAAAAAu)));
            if (noted != null) shown.Add((noted, CurseRed));
            return shown;
        }

        internal static void EnsureLoaded()
        {
            // The flag is set before loading, so a failure below is not retried on the next call
            // and the slots stay as cleared.
            if (loaded) return;
            loaded = true;
            // The saved list is a per-slot list of saved items.
            var data = HNRCharacters.EnderChestSaved;
            for (int i = 0; i < Size; i++)
            {
                Slots[i].Clear();
                kept[i] = null;
                // A save from a smaller chest leaves the later slots empty rather than failing,
                // and an empty string marks a slot that was saved with nothing in it.
                string json = i < data.Count ? data[i] : null;
                if (string.IsNullOrEmpty(json)) continue;
                Item it = null;
                try { it = Item.CreateFromSaveInfo(JsonUtility.FromJson<SaveableInfo>(json)); }
                catch (System.Exception e) { Plugin.Log.LogWarning("[ender] slot " + i + ": " + e.Message); }
                // What will not load is kept as it was saved rather than dropped.
                if (it != null) Slots[i].Add(it); else kept[i] = json;
            }
            Plugin.Log.LogInfo("[ender] loaded: " + string.Join(", ",
                System.Array.ConvertAll(Slots, l => l.Count > 0 ? l[0].prefabName + " x" + MCItems.Count(l[0]) : "-")));
        }

        // The save was wiped: the slots are emptied, and read again from the new save when next needed.
        internal static void Forget()
        {
            for (int i = 0; i < Size; i++) { Slots[i].Clear(); kept[i] = null; }
            loaded = false;
        }

        // A slot can hold what it came out holding (see EnsureLoaded), which must not be written back
        // over.
        internal static bool Locked(int i) { return kept[i] != null; }

        // A stored item that is still held - in the bag, in hand or dropped in the world - is replaced in
        // its slot by a clean copy without slot data, and the held one is discarded. Then the chest is saved.
        internal static void Settle()
        {
            var inv = Inventory.instance;
            for (int i = 0; i < Size; i++)
            {
                if (Slots[i].Count == 0) continue;
                Item it = Slots[i][0];
                // Read as (inventory present and the item is in the bag or a hand) or a world drop
                // exists, so a dropped copy counts even without an inventory.
                bool held = inv != null && (inv.bagItems.Contains(it) || MinerInv.HandHolding(it) >= 0)
                    || it.GetDropObject(false) != null;
                if (!held) continue;
                var gift = it.GetClone(null);
                // The clone loses its mcslot: data, so the copy in the chest carries no record of
                // where the discarded one was held.
                gift.data.RemoveAll(d => d != null && d.StartsWith("mcslot:"));
                Slots[i][0] = gift;
                // The held item is discarded only after the clean copy has taken its place, so the
                // slot never goes empty here.
                MinerInv.Discard(it);
            }
            Save();
        }

        static void Save()
        {
            var out_ = new List<string>();
            for (int i = 0; i < Size; i++)
            {
                // A slot whose JSON could not be loaded writes that JSON back unchanged. If
                // serializing a held item throws, the previous kept text, or an empty string, is
                // written instead.
                string json = kept[i] ?? "";
                if (Slots[i].Count > 0)
                    try { json = JsonUtility.ToJson(Slots[i][0].GetSaveInfo()); }
                    catch (System.Exception e) { Plugin.Log.LogWarning("[ender] save slot " + i + ": " + e.Message); }
                out_.Add(json);
            }
            HNRCharacters.SaveEnderChest(out_);
        }

        internal static EnderChest Place(Transform parent, Vector3 at, Vector3 facing)
        {
            if (!HNRStart.CampaignRun) return null;
            try
            {
                if (!LoadAssets()) return null;
                // Only the horizontal part of the facing is used, so the chest stays upright. A
                // straight-up or straight-down facing leaves nothing to project and falls back to
                // world forward.
                facing = Vector3.ProjectOnPlane(facing, Vector3.up);
                if (facing.sqrMagnitude < 0.0001f) facing = Vector3.forward;
                var go = new GameObject("HNR_EnderChest");
                go.transform.SetParent(parent, true);
                go.transform.SetPositionAndRotation(at, Quaternion.LookRotation(facing.normalized, Vector3.up));
                go.layer = LayerMask.NameToLayer("Default");
                var chest = go.AddComponent<EnderChest>();
                Plugin.Log.LogInfo("[ender] a chest set down at " + at);
                return chest;
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("[ender] place: " + e); return null; }
        }

        static bool LoadAssets()
        {
            // The material doubles as the loaded flag, and Awake reads it, so the assets must be
            // in place before AddComponent runs in Place.
            if (mat != null) return true;
            tex = MinerPickaxe.Load(System.IO.Path.Combine(Dir, "ender_red.png"));
            if (tex == null) { Plugin.Log.LogWarning("[ender] ender_red.png is missing"); return false; }
            mat = MCItems.TexturedMat(tex);
            // The sounds arrive over later frames, so a chest opened straight away may play
            // nothing. Sound skips a null clip.
            Plugin.Instance.StartCoroutine(LoadSounds());
            return true;
        }

        static System.Collections.IEnumerator LoadSounds()
        {
            var which = new (string name, System.Action<AudioClip> set)[]
            {
                ("open", c => open = c), ("close", c => close = c),
            };
            foreach (var (name, set) in which)
            {
                string path = System.IO.Path.Combine(Dir, name + ".ogg");
                if (!System.IO.File.Exists(path)) continue;
                using var req = UnityWebRequestMultimedia.GetAudioClip("file://" + path, AudioType.OGGVORBIS);
                yield return req.SendWebRequest();
                if (req.result == UnityWebRequest.Result.Success) set(HnrClip.Named(req));
            }
        }

        void Awake()
        {
            all.Add(this);
            var body = new GameObject("Body"); body.layer = gameObject.layer;
            body.transform.SetParent(transform, false);
            var b = new MeshBuilder();
            b.Box(-7, 0, -7, 14, 10, 14, 0, 19); // the lower body
            b.Attach(body, mat);

            var lidGo = new GameObject("Lid"); lidGo.layer = gameObject.layer;
            lidGo.transform.SetParent(transform, false);
            // The lid's origin sits on the back edge, 9 px up, so rotating about x hinges it at
            // the back. It overlaps the 10 px body by one pixel.
            lidGo.transform.localPosition = new Vector3(0, 9f * Px, -7f * Px);
            var l = new MeshBuilder();
            l.Box(-7, 0, 0, 14, 5, 14, 0, 0); // the lid
            // The catch hangs from the front face, at z = 14 px, 2 px below the lid's bottom.
            l.Box(-1, -2, 14, 2, 4, 1, 0, 0); // the catch
            l.Attach(lidGo, mat);
            lid = lidGo.transform;

            var col = gameObject.AddComponent<BoxCollider>();
            col.center = new Vector3(0, 7f * Px, 0);
            // At 5/64 units per pixel the collider is 14 px, about 1.09 units, on each side and
            // centred at half that height.
            col.size = new Vector3(14, 14, 14) * Px;
            gameObject.AddComponent<ObjectTagger>().tags = new List<string> { "Button" };
        }

        void OnDestroy()
        {
            all.Remove(this);
            // Every chest builds its own meshes, so they are destroyed with it. The shared
            // material is left in place.
            foreach (var mf in GetComponentsInChildren<MeshFilter>(true))
                if (mf.sharedMesh != null) Object.Destroy(mf.sharedMesh);
            if (Current == this) Current = null;
        }

        public bool CanInteract(Interaction info)
        {
            // Interaction is refused while any miner inventory window is open, and Interact checks
            // this again.
            return MinerInv.Active && !MinerInvUI.AnyOpen;
        }

        public void Interact(Clickable.InteractionInfo info)
        {
            if (!MinerInv.Active || MinerInvUI.AnyOpen) return;
            MinerInvUI.OpenEnderChest(this);
        }

        public GameObject GetGameObject() { return gameObject; }
        public ObjectTagger GetTagger() { return GetComponent<ObjectTagger>(); }

        internal void Opened()
        {
            Current = this;
            isOpen = true;
            Sound(open);
        }

        // Only this chest's claim on Current is released.
        internal void Closed()
        {
            if (Current == this) Current = null;
            isOpen = false;
            Sound(close);
        }

        void Sound(AudioClip c)
        {
            if (c != null) AudioManager.PlaySound(c, transform.position + Vector3.up * 0.5f * 1.25f,
                                                  0.6f, Random.value * 0.1f + 0.9f, 1f, false, 1, null, "");
        }

        // A few motes at a time, and only where the player has come close.
        void Update()
        {
            float o0 = openness;
            openness = Mathf.MoveTowards(openness, isOpen ? 1f : 0f, Time.deltaTime * 2f);
            if (openness != o0)
            {
                float z = 1 - openness;
                // This is an ease-out. At openness 0.5, z = 1 - 0.125 = 0.875 and the lid stands
                // at about -79°, so most of the swing happens early. At 2 per second a full open
                // or close takes half a second.
                z = 1 - z * z * z;
                lid.localRotation = Quaternion.Euler(-90 * z, 0, 0);
            }

            // The smoke's chance at this tick depends on how near the player stands; being nowhere near
            // the chest skips the figure below.
            tickClock += Time.deltaTime;
            // Particles tick at a fixed 20 per second, independent of frame rate.
            if (tickClock < 0.05f) return;
            tickClock -= 0.05f;
            // After a long hitch the missed ticks are dropped rather than spent at once.
            if (tickClock > 0.05f) tickClock = 0f;

            var p = ENT_Player.playerObject;
            if (p == null) return;
            // The offset is divided by 1.25 before Near rounds it, so world units become the
            // chest's own block scale, the same 1.25 that sizes the particles and the sound
            // height.
            var d = (p.transform.position - transform.position) / 1.25f;
            // Standing on the chest, each Near term is (r/r²)³: 1/4096 for r = 16 and 1/32768 for
            // r = 32. Their sum times 667 gives about 0.18, so smoke appears on roughly one tick
            // in five and fades to nothing past 32 blocks on any axis.
            float chance = 667f * (Near(d, 16) + Near(d, 32));
            if (Random.value >= chance) return;

            // A portal's own particle, tinted red.
            for (int i = 0; i < 3; i++)
            {
                int x = Random.Range(0, 2) * 2 - 1, z = Random.Range(0, 2) * 2 - 1;
                var pos = transform.TransformPoint(new Vector3(0.25f * x, Random.value, 0.25f * z) * 1.25f);
                var vel = transform.TransformVector(new Vector3(Random.value * x, (Random.value - 0.5f) * 0.125f,
                                                                Random.value * z) * 1.25f);
                MCParticles.Portal(HerobrineFX.Generic(Random.Range(0, 8)), pos, vel, Red);
            }
        }

        // A chance falling off linearly with the rounded distance along each axis, zero at r blocks.
        static float Near(Vector3 d, int r)
        {
            float c = 1;
            for (int i = 0; i < 3; i++)
            {
                // Any axis at or beyond r zeroes the whole product, so the falloff region is a
                // cube around the chest, not a sphere.
                float a = Mathf.Abs(Mathf.Round(d[i]));
                if (a >= r) return 0;
                // Each axis contributes (r - a)/r², so the product is at most r⁻³ and stays far
                // below 1 until it is scaled by the caller.
                c *= (r - a) / (r * r);
            }
            return c;
        }

        sealed class MeshBuilder
        {
            readonly List<Vector3> v = new List<Vector3>();
            readonly List<Vector2> uv = new List<Vector2>();
            readonly List<int> tris = new List<int>();

            // Outward-facing quads in the box UV layout the chest's model is drawn by.
            internal void Box(float x, float y, float z, float w, float h, float d, float u, float t)
            {
                float x0 = x * Px, y0 = y * Px, z0 = z * Px, x1 = (x + w) * Px, y1 = (y + h) * Px, z1 = (z + d) * Px;
                Face(new Vector3(x0, y1, z1), new Vector3(x1, y1, z1), new Vector3(x1, y1, z0), new Vector3(x0, y1, z0),
                     Vector3.up, u + d + w, t, w, d, false);
                Face(new Vector3(x0, y0, z0), new Vector3(x1, y0, z0), new Vector3(x1, y0, z1), new Vector3(x0, y0, z1),
                     Vector3.down, u + d, t, w, d, false);
                Face(new Vector3(x0, y0, z1), new Vector3(x0, y0, z0), new Vector3(x0, y1, z0), new Vector3(x0, y1, z1),
                     Vector3.left, u, t + d, d, h, true);
                Face(new Vector3(x0, y0, z0), new Vector3(x1, y0, z0), new Vector3(x1, y1, z0), new Vector3(x0, y1, z0),
                     Vector3.back, u + d, t + d, w, h, true);
                Face(new Vector3(x1, y0, z0), new Vector3(x1, y0, z1), new Vector3(x1, y1, z1), new Vector3(x1, y1, z0),
                     Vector3.right, u + d + w, t + d, d, h, true);
                Face(new Vector3(x1, y0, z1), new Vector3(x0, y0, z1), new Vector3(x0, y1, z1), new Vector3(x1, y1, z1),
                     Vector3.forward, u + 2 * d + w, t + d, w, h, true);
            }

            void Face(Vector3 bl, Vector3 br, Vector3 tr, Vector3 tl, Vector3 outward,
                      float rx, float ry, float rw, float rh, bool flip)
            {
                // These are pixel coordinates on a 64×64 texture, with v flipped so pixel row 0 is
                // the top of the image.
                Vector2 T(float px, float py) { return new Vector2(px / 64, 1 - py / 64); }
                var a = T(rx, ry); var b = T(rx + rw, ry); var c = T(rx + rw, ry + rh); var d = T(rx, ry + rh);
                // Flipped faces reverse the rectangle's corner order so the side faces read
                // upright rather than mirrored.
                if (flip) { var n = d; d = a; a = n; n = c; c = b; b = n; }
                var pos = new[] { bl, br, tr, tl };
                var uvs = new[] { d, c, b, a };
                // Whatever handedness the vertices are given in, the outward normal wins.
                if (Vector3.Dot(Vector3.Cross(pos[1] - pos[0], pos[2] - pos[0]), outward) < 0)
                {
                    (pos[1], pos[3]) = (pos[3], pos[1]);
                    (uvs[1], uvs[3]) = (uvs[3], uvs[1]);
                }
                int at = v.Count;
                v.AddRange(pos); uv.AddRange(uvs);
                // Two triangles per quad, sharing the 0-2 diagonal.
                tris.AddRange(new[] { at, at + 1, at + 2, at, at + 2, at + 3 });
            }

            internal void Attach(GameObject go, Material m)
            {
                var mesh = new Mesh { name = go.name };
                mesh.SetVertices(v); mesh.SetUVs(0, uv); mesh.SetTriangles(tris, 0);
                mesh.RecalculateNormals(); mesh.RecalculateBounds();
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                go.AddComponent<MeshRenderer>().sharedMaterial = m;
            }
        }
    }
}
