using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

namespace HerobrineNotRemoved
{
    /// <summary>
    /// Unit's head, and what wakes it. His body is the Unit character's model
    /// (hnr/characters/unit/model.json on its skin.png), cut into its parts for the room he sits
    /// in; his head is also an item, taken off him there. It sleeps until it is fed bone meal (an
    /// item of its own, crafted from bone): fed enough, it wakes (UnitWake). The bone meal is used
    /// on growing things in the dungeon too.
    /// </summary>
    internal static class UnitHead
    {
        internal const string Prefab = "Item_HNR_UnitHead";
        internal const string BonePrefab = "Item_HNR_BoneMeal";
        internal const string HeldId = "hnr:unit_head";
        internal const string BoneHeldId = "hnr:bone_meal";
        /// <summary>How many times the head is fed before it wakes.</summary>
        internal const int Feeds = 3;
        /// <summary>One model texel in the world, for the head as an item.</summary>
        const float Px = 0.0732421875f;
        /// <summary>How far bone meal reaches from the eye.</summary>
        const float Reach = 4f;

        internal static Item_Object Obj, BoneObj;
        internal static Texture2D Icon, BoneIcon, GlintTex;
        internal static AudioClip[] BoneClips = new AudioClip[0];

        static string Dir => Path.Combine(Plugin.AssetDir, "miner", "unit", "head");
        static string CharDir => Path.Combine(HNRMenu.Dir, "characters", Unit.Id);

        internal static bool Is(Item it) => it != null && it.prefabName == Prefab;

        /// <summary>The mod's bone meal, or the Minecraft one where the dungeon's items carry it.</summary>
        internal static bool IsBone(Item it) => it != null && (it.prefabName == BonePrefab || MCItems.IdOf(it) == "bone_meal");

        // ---- his body ---------------------------------------------------------------------------

        [Serializable] private class ModelFile { public int texture = 64; public List<ModelPart> parts; }
        [Serializable] private class ModelPart { public string name; public float[] pivot; public List<ModelTri> tris; }
        [Serializable] private class ModelTri { public float[][] p; public float[][] uv; public float[] n; }

        static Texture2D skin;
        static bool skinTried, partsTried;
        static Vector3 looks = Vector3.back;

        /// <summary>His skin, the Unit character's.</summary>
        internal static Texture2D Skin
        {
            get
            {
                if (!skinTried)
                {
                    skinTried = true;
                    skin = MinerPickaxe.Load(Path.Combine(CharDir, "skin.png"));
                    if (skin != null) { skin.filterMode = FilterMode.Point; skin.wrapMode = TextureWrapMode.Clamp; }
                }
                return skin;
            }
        }

        /// <summary>
        /// His parts, each a name ("head", "body", "right_arm", "left_leg"...), where it hangs
        /// from in his model's space (y up, in texels), and its mesh about that point; quads are
        /// two triangles each, six indices apart. Overlays (hat, jacket, sleeves, pants) are part
        /// of what they cover.
        /// </summary>
        internal static readonly List<(string, Vector3, Mesh)> Parts = new List<(string, Vector3, Mesh)>();

        /// <summary>The way he faces in his model's space, worked out from where his parts hang.</summary>
        internal static Vector3 Looks { get { BuildParts(); return looks; } }

        /// <summary>Reads his model once; false when it or his skin is missing.</summary>
        internal static bool BuildParts()
        {
            if (partsTried) return Parts.Count > 0 && Skin != null;
            partsTried = true;
            string path = Path.Combine(CharDir, "model.json");
            if (Skin == null || !File.Exists(path))
            {
                Plugin.Log.LogWarning("[unithead] his model or skin is missing in " + CharDir);
                return false;
            }
            ModelFile m;
            try { m = JsonConvert.DeserializeObject<ModelFile>(File.ReadAllText(path)); }
            catch (Exception e) { Plugin.Log.LogWarning("[unithead] model.json: " + e.Message); return false; }
            if (m?.parts == null) return false;

            // The model's space has y down; his is y up.
            Vector3 F(float[] a) => a != null && a.Length >= 3 ? new Vector3(a[0], -a[1], a[2]) : Vector3.zero;
            float texture = Mathf.Max(1, m.texture);
            float texel = Skin.width / texture;

            // Overlays join the part they cover, which keeps its own pivot.
            var order = new List<string>();
            var pivots = new Dictionary<string, Vector3>();
            var verts = new Dictionary<string, List<Vector3>>();
            var uvs = new Dictionary<string, List<Vector2>>();
            foreach (ModelPart mp in m.parts)
                if (mp?.name != null && Base(mp.name) == mp.name && !pivots.ContainsKey(mp.name)) pivots[mp.name] = F(mp.pivot);
            foreach (ModelPart mp in m.parts)
            {
                if (mp?.name == null || mp.tris == null) continue;
                string name = Base(mp.name);
                Vector3 own = F(mp.pivot);
                if (!pivots.TryGetValue(name, out Vector3 at)) pivots[name] = at = own;
                if (!verts.ContainsKey(name)) { order.Add(name); verts[name] = new List<Vector3>(); uvs[name] = new List<Vector2>(); }
                foreach (ModelTri t in mp.tris)
                {
                    if (t?.p == null || t.uv == null || t.p.Length < 3 || t.uv.Length < 3) continue;
                    var p = new Vector3[3];
                    var uv = new Vector2[3];
                    for (int k = 0; k < 3; k++)
                    {
                        p[k] = F(t.p[k]) + own - at;
                        uv[k] = new Vector2(t.uv[k][0] * texel / Skin.width, 1f - t.uv[k][1] * texel / Skin.height);
                    }
                    // Each triangle is turned to face the way its normal says.
                    Vector3 n = F(t.n);
                    if (n.sqrMagnitude > 0f && Vector3.Dot(Vector3.Cross(p[1] - p[0], p[2] - p[0]), n) < 0f)
                    { (p[1], p[2]) = (p[2], p[1]); (uv[1], uv[2]) = (uv[2], uv[1]); }
                    verts[name].AddRange(p);
                    uvs[name].AddRange(uv);
                }
            }
            Parts.Clear();
            foreach (string name in order)
            {
                if (verts[name].Count == 0) continue;
                var tris = new List<int>(verts[name].Count);
                for (int i = 0; i < verts[name].Count; i++) tris.Add(i);
                var mesh = new Mesh { name = "unit_" + name };
                mesh.SetVertices(verts[name]);
                mesh.SetUVs(0, uvs[name]);
                mesh.SetTriangles(tris, 0);
                mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                Parts.Add((name, pivots[name], mesh));
            }

            // He faces where his right side crossed with his up points.
            Vector3 legs = Vector3.zero; int nLegs = 0;
            Vector3? head = null, right = null, left = null;
            foreach (var (name, at, _) in Parts)
            {
                if (name.EndsWith("_leg")) { legs += at; nLegs++; }
                else if (name == "head") head = at;
                else if (name == "right_arm") right = at;
                else if (name == "left_arm") left = at;
            }
            if (head.HasValue && right.HasValue && left.HasValue && nLegs > 0)
            {
                Vector3 f = Vector3.Cross(right.Value - left.Value, head.Value - legs / nLegs);
                if (f.sqrMagnitude > 1e-6f) looks = f.normalized;
            }
            Plugin.Log.LogInfo($"[unithead] his model: {Parts.Count} part(s), facing {looks}");
            return Parts.Count > 0;
        }

        /// <summary>The part an overlay belongs to: hat to head, jacket to body, a sleeve to its
        /// arm, pants to their leg.</summary>
        static string Base(string name)
        {
            if (name == "hat") return "head";
            if (name == "jacket") return "body";
            if (name.EndsWith("_sleeve")) return name.Substring(0, name.Length - "_sleeve".Length) + "_arm";
            if (name.EndsWith("_pants")) return name.Substring(0, name.Length - "_pants".Length) + "_leg";
            return name;
        }

        static Mesh HeadMesh()
        {
            if (!BuildParts()) return null;
            foreach (var (name, _, mesh) in Parts) if (name == "head") return mesh;
            return null;
        }

        /// <summary>Where a head lying in the world can be seen: the bounds of what draws it.</summary>
        internal static Bounds Seen(Item_Object head)
        {
            if (head == null) return new Bounds(Vector3.zero, Vector3.zero);
            Transform body = head.transform.Find("UnitHeadBody");
            bool any = false;
            var b = new Bounds(head.transform.position, Vector3.zero);
            foreach (Renderer r in (body != null ? body : head.transform).GetComponentsInChildren<Renderer>(true))
            {
                if (!any) { b = r.bounds; any = true; }
                else b.Encapsulate(r.bounds);
            }
            // Without anything drawn, the item's own size around where it lies.
            if (!any) b = new Bounds(head.transform.position, Vector3.one * 8f * Px);
            return b;
        }

        // ---- the items --------------------------------------------------------------------------

        internal static void Register(List<CL_AssetManager.WKDatabaseHolder> holders, CL_AssetManager.WKDatabaseHolder target, Transform container)
        {
            Icon = Point(MinerPickaxe.Load(Path.Combine(Dir, "icon.png")));
            BoneIcon = Point(MinerPickaxe.Load(Path.Combine(Dir, "bone_meal.png")));
            GlintTex = Point(MinerPickaxe.Load(Path.Combine(Dir, "glint.png")));
            if (Plugin.Instance != null) Plugin.Instance.StartCoroutine(Drowned.Clips(Dir, "bone_meal", 6, c => BoneClips = c));
            GameObject donor = MinerPickaxe.FindItem(holders, "Item_Hammer");
            if (donor == null) { Plugin.Log.LogWarning("[unithead] no hammer to make the items from"); return; }
            RegisterBone(donor, target, container);
            RegisterHead(donor, target, container);
            target.RefreshDictionary();
        }

        static Texture2D Point(Texture2D t)
        {
            if (t != null) { t.filterMode = FilterMode.Point; t.wrapMode = TextureWrapMode.Clamp; }
            return t;
        }

        /// <summary>A copy of the hammer with its own look and colliders gone.</summary>
        static Item_Object Donor(GameObject donor, Transform container, string prefab, string title, string tag, Texture2D icon)
        {
            GameObject go = UnityEngine.Object.Instantiate(donor, container);
            go.name = prefab;
            Item_Object obj = go.GetComponent<Item_Object>();
            Item data = obj.itemData;
            data.prefabName = prefab;
            data.itemAsset = obj;
            data.allowCosmetics = false;
            data.itemName = title;
            data.itemTags = new List<string> { tag };
            data.data = new List<string>();
            data.upDirection = Vector3.up;
            if (icon != null)
                data.normalSprite = Sprite.Create(icon, new Rect(0f, 0f, icon.width, icon.height), new Vector2(0.5f, 0.5f), icon.width * 4f);
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            // At once, before the items' own colliders are added.
            foreach (Collider c in go.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
            return obj;
        }

        static void RegisterBone(GameObject donor, CL_AssetManager.WKDatabaseHolder target, Transform container)
        {
            if (BoneIcon == null) { Plugin.Log.LogWarning("[unithead] bone_meal.png missing: no bone meal"); return; }
            Item_Object obj = Donor(donor, container, BonePrefab, "Bone Meal", "bonemeal", BoneIcon);
            Mesh mesh = MinerPickaxe.BuildVoxelMesh(BoneIcon, 0);
            GameObject Body()
            {
                var b = new GameObject("BoneMealBody");
                b.AddComponent<MeshFilter>().sharedMesh = mesh;
                b.AddComponent<MeshRenderer>().sharedMaterial = MCItems.TexturedMat(BoneIcon, false);
                b.transform.localScale = Vector3.one * 0.5f;
                return b;
            }
            GameObject body = Body();
            body.transform.SetParent(obj.transform, false);
            body.layer = obj.gameObject.layer;
            obj.gameObject.AddComponent<BoxCollider>().size = new Vector3(0.45f, 0.45f, 0.075f);
            MCItems.CustomBodies[BoneHeldId] = Body;
            HandItem hand = MCItems.BuddyHandFor(BoneHeldId, BonePrefab, container);
            if (hand != null) obj.itemData.handItemAsset = hand;
            target.database.itemPrefabs.Add(obj.gameObject);
            // The crafting recipe gives "wk:" + the prefab.
            MCItems.AddOwn("wk:" + BonePrefab, obj);
            BoneObj = obj;
            Plugin.Log.LogInfo("[unithead] bone meal registered");
        }

        static void RegisterHead(GameObject donor, CL_AssetManager.WKDatabaseHolder target, Transform container)
        {
            Mesh mesh = HeadMesh();
            if (mesh == null) { Plugin.Log.LogWarning("[unithead] no head in his model: no head to take"); return; }
            Texture2D eyesTex = Point(MinerPickaxe.Load(Path.Combine(Dir, "eyes.png")));
            Item_Object obj = Donor(donor, container, Prefab, "Unit's Head", "unithead", Icon);
            GameObject go = obj.gameObject;

            // The head, centred on the item, drawn by UnitHeadBody itself (the wake hides it there).
            GameObject Body(bool withEyes)
            {
                var b = new GameObject("UnitHeadBody");
                b.transform.localScale = Vector3.one * Px;
                b.transform.localPosition = -mesh.bounds.center * Px;
                b.AddComponent<MeshFilter>().sharedMesh = mesh;
                b.AddComponent<MeshRenderer>().sharedMaterial = MCItems.TexturedMat(Skin, false);
                if (withEyes && eyesTex != null)
                {
                    // The eyes: the head again a hair larger about its middle, in its glowing
                    // layer, dark until it wakes.
                    var eyes = new GameObject("Eyes");
                    eyes.transform.SetParent(b.transform, false);
                    eyes.transform.localScale = Vector3.one * 1.02f;
                    eyes.transform.localPosition = -mesh.bounds.center * 0.02f;
                    eyes.AddComponent<MeshFilter>().sharedMesh = mesh;
                    var er = eyes.AddComponent<MeshRenderer>();
                    er.sharedMaterial = MCItems.TexturedMat(eyesTex, true);
                    er.sharedMaterial.color = new Color(1f, 1f, 1f, 0f);
                    er.enabled = false;
                }
                return b;
            }
            GameObject body = Body(true);
            body.transform.SetParent(go.transform, false);
            foreach (Transform t in body.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = go.layer;
            go.AddComponent<BoxCollider>().size = mesh.bounds.size * Px;
            go.AddComponent<UnitHeadUpright>();

            MCItems.CustomBodies[HeldId] = () => Body(false);
            MCHeldFX.Poses[HeldId] = new MCHeldFX.Pose { turn = new Vector3(8f, 28f, 0f), size = 1.3f, lift = 0.35f };
            HandItem hand = MCItems.BuddyHandFor(HeldId, Prefab, container);
            if (hand != null) obj.itemData.handItemAsset = hand;
            target.database.itemPrefabs.Add(go);
            Obj = obj;
            Plugin.Log.LogInfo("[unithead] his head registered" + (eyesTex == null ? " (no eyes.png: it wakes unlit)" : ""));
        }

        // ---- feeding it ---------------------------------------------------------------------------

        /// <summary>
        /// Bone meal used from a hand outside the dungeon: aimed at his head lying in the world,
        /// one is spent on it, with its sound and sparkle; fed enough, the head wakes. Aimed at
        /// anything else it does nothing.
        /// </summary>
        internal static void UseBone(Item it, int hand)
        {
            ENT_Player pl = ENT_Player.playerObject;
            Transform cam = pl != null && pl.cam != null ? pl.cam.transform : null;
            if (it == null || cam == null) return;
            Item_Object head = null;
            foreach (RaycastHit h in Physics.RaycastAll(cam.position, cam.forward, Reach, ~0, QueryTriggerInteraction.Ignore))
            {
                Item_Object io = h.collider != null ? h.collider.GetComponentInParent<Item_Object>() : null;
                if (io != null && Is(io.itemData) && (head == null || h.distance < (head.transform.position - cam.position).magnitude))
                    head = io;
            }
            if (head == null) return;

            // One is spent; the last of a stack leaves its slot.
            int n = MCItems.Count(it);
            if (n > 1) MCItems.SetCount(it, n - 1);
            else
            {
                int slot = MinerInv.SlotOfHand(hand);
                if (slot >= 0) MinerInv.Slots[slot].Remove(it);
                MinerInv.Discard(it);
            }
            MinerInv.Sync();

            Vector3 at = Seen(head).center;
            if (BoneClips.Length > 0)
                AudioManager.PlaySound(BoneClips[UnityEngine.Random.Range(0, BoneClips.Length)], at, 1f, 1f);
            Sparkle(at);
            // Listening starts now, so the wake has the moment before it to hold.
            UnitStutter.Ensure();
            UnitHeadFed fed = head.GetComponent<UnitHeadFed>() ?? head.gameObject.AddComponent<UnitHeadFed>();
            fed.count++;
            Plugin.Log.LogInfo($"[unithead] fed bone meal ({fed.count}/{Feeds})");
            if (fed.count >= Feeds && !UnitWake.Running) UnitWake.Begin(head);
        }

        static Sprite glint;

        /// <summary>Green sparks rising around a point, as bone meal gives off.</summary>
        static void Sparkle(Vector3 at)
        {
            if (GlintTex == null) return;
            if (glint == null) glint = MinerPickaxe.MakeSprite(GlintTex, new Vector2(0.5f, 0.5f), GlintTex.width, "unit_bone_glint");
            for (int i = 0; i < 15; i++)
                MCParticles.Sprite(MCParticles.One(glint), at + UnityEngine.Random.insideUnitSphere * 0.4f,
                    (UnityEngine.Random.insideUnitSphere * 0.02f + Vector3.up * 0.02f) * 1.25f, 0f, 0.98f,
                    UnityEngine.Random.Range(10, 40), 0.05f * UnityEngine.Random.Range(0.4f, 1f), Color.white);
        }
    }
}
