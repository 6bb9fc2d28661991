/*
 * Builds a wither skeleton skull item out of the hammer prefab and lays copies of it at fixed
 * places in levels. Register loads the texture, builds a world mesh and a half-turned held mesh
 * through McBoxes, and clones the hammer, swapping its renderers and colliders for the skull body.
 * It then adds the clone to the item database and reads the spot list. LookOver walks the spots
 * for a level and skips any whose game flag is set or whose copy is carried or already present.
 * For the rest, Spawn lays a clone tagged with the spot index under SpotKey, and MarkUsed later
 * reads that tag to set the spot's flag.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace HerobrineNotRemoved
{
    // Wither skeleton skull item, built from the hammer prefab with its own box mesh and the
    // wither skeleton texture; hnr-witherskull hands out a copy. Copies are laid at the places
    // listed in skull_spots.json and turn upright on their own once enabled.
    internal static class WitherSkull
    {
        internal const string Prefab = "Item_HNR_WitherSkull";
        internal const string HeldId = "hnr:wither_skull";
        internal const string SpotKey = "hnrspot";
        /// <summary>
        /// World size of one texel: the eight-texel box comes out 8 × 0.078125 = 0.625 units on a
        /// side, the same size the BoxCollider gets.
        /// </summary>
        internal const float Px = 0.078125f;

        /// <summary>
        /// Set only at the end of a successful Register; while it is null the give command, Spawn
        /// and LookOver do nothing.
        /// </summary>
        internal static Item_Object Obj;
        internal static Texture2D Icon;
        private static Texture2D tex;
        /// <summary>
        /// mesh is the world body; heldMesh is the same box turned a half turn, used only for the
        /// hand body.
        /// </summary>
        private static Mesh mesh, heldMesh;
        /// <summary>
        /// Created on the first FixedBody call that has a mesh, then shared by every later fixed
        /// body.
        /// </summary>
        private static Material fixedMat;

        [HarmonyPatch(typeof(CL_GameManager), "InitializeCommands")]
        private static class Commands
        {
            private static void Postfix()
            {
                try
                {
                    // Adds the skulls to the inventory screen; returns silently if the skull was
                    // never registered or there is no inventory.
                    CommandConsole.AddCommand("hnr-witherskull", args =>
                    {
                        if (Obj == null || Inventory.instance == null) return;
                        // Count comes from the first argument, clamped to 1..3: no argument or "x"
                        // gives 1, "0" gives 1, "5" gives 3.
                        int n = args != null && args.Length > 0 && int.TryParse(args[0], out int i)
                            ? Mathf.Clamp(i, 1, 3) : 1;
                        // Each copy is a fresh clone of the registered item data, placed 0.2
                        // further along x on the inventory screen.
                        for (int k = 0; k < n; k++)
                            Inventory.instance.AddItemToInventoryScreen(new Vector3(0.2f * k, 0f, 1f),
                                Obj.itemData.GetClone(), true, false, true);
                        CommandConsole.Log($"{n} wither skeleton skull(s) given");
                    }, true);

                    // Debug: set the player next to the husk, facing it. Needs hnr-end first.
                    CommandConsole.AddCommand("hnr-husk", args =>
                    {
                        ENT_Player p = ENT_Player.playerObject;
                        if (p == null || WitherHusk.Current == null || !EndDimension.Inside)
                        { CommandConsole.Log("not in the Void (hnr-end first)"); return; }
                        Transform t = WitherHusk.Current.transform;
                        // The target is five units in front of the husk, and the player is turned
                        // to look back along -forward, toward it.
                        Vector3 spot = t.position + t.forward * 5f;
                        CharacterController cc = p.cCon;
                        // Raises the spot by the distance from the controller's centre to its
                        // bottom, in world scale. For example, height 2, centre.y 0, scale 1 and
                        // skin 0.08 give 1.08; with no controller it is 1.
                        float hg = cc != null
                            ? (cc.height * 0.5f - cc.center.y) * p.transform.lossyScale.y + cc.skinWidth : 1f;
                        p.Teleport(spot + Vector3.up * hg, Quaternion.LookRotation(-t.forward, Vector3.up),
                            false);
                        p.ResetCameraInterpolation();
                    }, true);
                }
                catch (Exception e)
                { Plugin.Log.LogWarning("[witherskull] commands: " + e.Message); }
            }
        }

        /// <summary>
        /// Recognises the skull by prefab name alone, so every clone of its item data matches; null
        /// gives false.
        /// </summary>
        internal static bool Is(Item it) { return it != null && it.prefabName == Prefab; }

        [Serializable] private class SpotFile { public List<Spot> spots; }
        /// <summary>
        /// level must equal the level name with "(Clone)" removed; point is a position in the
        /// level's local space and needs at least three numbers; yaw is in degrees about the
        /// level's up; label appears only in log lines.
        /// </summary>
        [Serializable] private class Spot { public string label; public string level; public float[] point; public float yaw; }

        internal static string Dir { get { return Path.Combine(Plugin.AssetDir, "miner", "wither_husk"); } }


        /// <summary>
        /// Returns an empty object with no renderer when the mesh was never built. held picks the
        /// half-turned mesh, and the material comes from MCItems.TexturedMat on every call.
        /// </summary>
        private static GameObject Body(bool held = false)
        {
            GameObject root = new GameObject("WitherSkullBody");
            if (mesh != null)
            {
                root.AddComponent<MeshFilter>().sharedMesh = held ? heldMesh : mesh;
                root.AddComponent<MeshRenderer>().sharedMaterial = MCItems.TexturedMat(tex);
            }
            return root;
        }

        // The skull mesh with one shared material of its own.
        internal static GameObject FixedBody(string name)
        {
            GameObject root = new GameObject(name);
            if (mesh != null)
            {
                if (fixedMat == null)
                {
                    fixedMat = MCItems.TexturedMat(tex);
                    fixedMat.name = "hnr_wither_skull_fixed";
                }
                root.AddComponent<MeshFilter>().sharedMesh = mesh;
                root.AddComponent<MeshRenderer>().sharedMaterial = fixedMat;
            }
            return root;
        }

        // Builds the skull's eight by eight box mesh and registers the item in the database.
        internal static void Register(List<CL_AssetManager.WKDatabaseHolder> holders,
            CL_AssetManager.WKDatabaseHolder target, Transform container)
        {
            // If the hammer or the skull texture is missing, Register returns early and Obj stays
            // null, which switches off the skull everywhere else.
            GameObject hammer = MinerPickaxe.FindItem(holders, "Item_Hammer");
            tex = MinerPickaxe.Load(Path.Combine(Dir, "wither_skeleton.png"));
            Icon = MinerPickaxe.Load(Path.Combine(Dir, "icon.png"));
            if (hammer == null || tex == null)
            {
                Plugin.Log.LogWarning("[witherskull] none: hammer " + (hammer != null)
                    + ", texture " + (tex != null));
                return;
            }
            // Held copy: the same box turned a half turn about its own middle.
            Color32[] skullPx = tex.GetPixels32();
            // The texture is laid out as 64 by 32 texels and the pixels are passed in so clear
            // texels can be cut out. The box starts at -4 with size 8, which spans -4..4 and
            // centres it on the origin, with its UVs starting at texel (0,0).
            McBoxes skull = new McBoxes(64, 32, skullPx, tex.width, tex.height, true);
            skull.Box(-4, -4f, -4f, 8f, 8f, 8f, 0, 0);
            mesh = skull.Mesh("wither_skull");
            // A second builder is needed because McBoxes keeps adding to its vertex lists, so
            // another Box call on skull would put two boxes in the held mesh.
            McBoxes heldSkull = new McBoxes(64, 32, skullPx, tex.width, tex.height, true);
            heldSkull.Box(-4, -4f, -4f, 8f, 8f, 8f, 0, 0);
            heldMesh = heldSkull.Mesh("wither_skull_held");
            Vector3[] hv = heldMesh.vertices;
            // Negating x and z is a half turn about y; because the box is centred it stays in
            // place.
            for (int i = 0; i < hv.Length; i++) hv[i] = new Vector3(-hv[i].x, hv[i].y, -hv[i].z);
            heldMesh.vertices = hv;
            // Normals and bounds are rebuilt because the vertices moved.
            heldMesh.RecalculateNormals(); heldMesh.RecalculateBounds();
            // Factory for the held body, scaled by Px like the world body.
            MCItems.CustomBodies[HeldId] = () => { GameObject g = Body(true); g.transform.localScale = Vector3.one * Px; return g; };
            MCHeldFX.Poses[HeldId] = new MCHeldFX.Pose
            {
                turn = new Vector3(8f, 28f, 0f), size = 1.3f, lift = 0.35f
            };

            // The clone lives under container. Its name and prefabName both become Prefab so that
            // Is recognises it and its clones.
            GameObject copy = Object.Instantiate(hammer, container);
            copy.name = Prefab;
            Item_Object node = copy.GetComponent<Item_Object>();
            Item data = node.itemData;
            data.prefabName = Prefab;
            // itemAsset points back to this new component rather than to the hammer's.
            data.itemAsset = node;
            data.allowCosmetics = false;
            data.itemName = "Wither Skeleton Skull";
            data.itemTags = new List<string> { "witherskull" };
            data.data = new List<string>();
            data.upDirection = Vector3.up;
            // Pixels per unit are four times the icon width, so the sprite is always a quarter
            // unit across; a 32-pixel icon gets 128.
            if (Icon != null) data.normalSprite = Sprite.Create(Icon,
                new Rect(0f, 0f, Icon.width, Icon.height), new Vector2(0.5f, 0.5f),
                Icon.width * 4f);

            // The hammer's renderers are hidden but kept. Its colliders are destroyed at once, so
            // the BoxCollider added below is the only one.
            foreach (Renderer rr in copy.GetComponentsInChildren<Renderer>(true)) rr.enabled = false;
            foreach (Collider rc in copy.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(rc);
            GameObject skullBody = Body();
            skullBody.transform.SetParent(copy.transform, false);
            skullBody.transform.localScale = Vector3.one * Px;
            // Every part of the body takes the item's layer.
            foreach (Transform st in skullBody.GetComponentsInChildren<Transform>(true))
                st.gameObject.layer = copy.layer;
            BoxCollider bc = copy.AddComponent<BoxCollider>();
            bc.size = new Vector3(8f, 8f, 8f) * Px;
            // Every clone of the item carries this component, so it squares itself up whenever it
            // is enabled.
            copy.AddComponent<WitherSkullUpright>();

            // If no hand item comes back, the value copied along with the hammer's data stays.
            HandItem handItem = MCItems.BuddyHandFor(HeldId, Prefab, container);
            if (handItem != null) data.handItemAsset = handItem;

            Obj = node;
            // RefreshDictionary runs after the add so lookups can find the new prefab.
            target.database.itemPrefabs.Add(copy);
            target.RefreshDictionary();
            // Spots are read last, so the log line below reports the count just loaded.
            LoadSpots();
            Plugin.Log.LogInfo("[witherskull] registered; " + spots.Count + " place(s) for it");
        }

        internal static Item_Object Spawn(Vector3 at, Quaternion rot, Transform parent, int spot)
        {
            if (Obj == null) return null;
            Item_Object clone = Object.Instantiate(Obj, at, rot, parent);
            WitherSkullUpright up = clone.GetComponent<WitherSkullUpright>();
            // keepTurn is set before activation; the coroutine reads it a frame later, so a laid
            // skull keeps rot instead of turning to the player.
            if (up != null) up.keepTurn = true;
            clone.gameObject.SetActive(true);
            // itemAsset is pointed at the registered Obj rather than at the clone itself.
            clone.itemData.itemAsset = Obj;
            // The spot index is stored as text under SpotKey. A negative spot leaves the skull
            // untagged, and MarkUsed ignores untagged skulls.
            if (spot >= 0) clone.itemData.SetFirstDataStringsofType(SpotKey, spot.ToString());
            return clone;
        }

        /// <summary>
        /// Empty until LoadSpots runs, and replaced as a whole on each load.
        /// </summary>
        private static List<Spot> spots = new List<Spot>();

        // Reads the places to lay skulls at from skull_spots.json beside the textures.
        private static void LoadSpots()
        {
            try
            {
                string path = Path.Combine(Dir, "skull_spots.json");
                // A missing file or a file with no spots gives an empty list. A parse error is
                // caught and logged, leaving the previous list in place.
                spots = File.Exists(path)
                    ? JsonConvert.DeserializeObject<SpotFile>(File.ReadAllText(path))?.spots
                      ?? new List<Spot>()
                    : new List<Spot>();
            }
            catch (Exception e) { Plugin.Log.LogWarning("[witherskull] spots: " + e.Message); }
        }

        /// <summary>
        /// One game flag per spot index; spot 2 gives "hnr_witherskull_2".
        /// </summary>
        private static string FlagOf(int spot) { return "hnr_witherskull_" + spot; }

        internal static bool Used(int spot)
        {
            // A missing flag or any exception counts as not used.
            try { return CL_GameManager.GetGameFlag(FlagOf(spot))?.state ?? false; }
            catch { return false; }
        }

        // Called when a skull with its place on it is used: that place will not be laid again.
        internal static void MarkUsed(Item it)
        {
            // A missing, unparsable or negative tag does nothing, and a failure to set the flag is
            // swallowed.
            if (int.TryParse(MCItems.Data(it, SpotKey), out int i) && i >= 0)
                try { CL_GameManager.SetGameFlag(FlagOf(i), true, "", false, false); } catch { }
        }

        private static string NameOf(Transform level)
        {
            // "Cave(Clone) " becomes "Cave", so spawned levels match the names in the spot file.
            return (level.name ?? "").Replace("(Clone)", "").Trim();
        }

        internal static void LookOver(Transform level)
        {
            try
            {
                // Does nothing when no skull is registered, there are no spots, or HnrMachines.Run
                // is false.
                if (Obj == null || spots.Count == 0 || !HnrMachines.Run) return;
                string now = NameOf(level);
                for (int i = 0; i < spots.Count; i++)
                {
                    Spot s = spots[i];
                    // Malformed entries are skipped without a log line.
                    if (s == null || s.point == null || s.point.Length < 3) continue;
                    // The level name must match exactly, case included.
                    if (s.level != now) continue;
                    // A place is skipped when its flag is set, a copy from it is still held or one
                    // kept by the save lies in the level again, so one place never yields two
                    // skulls at once.
                    bool kept = Array.Exists(level.GetComponentsInChildren<Item_Object>(true),
                        o => Is(o.itemData) && MCItems.Data(o.itemData, SpotKey) == i.ToString());
                    if (Used(i) || Carried(i) || kept)
                    {
                        Plugin.Log.LogInfo("[witherskull] " + s.label + ": "
                            + (Used(i) ? "already fitted" : kept ? "kept in the level" : "carried") + ", none laid");
                        continue;
                    }
                    // The point is taken from the level's local space into world space, then
                    // raised 0.3225 units along the level's up.
                    Vector3 at = level.TransformPoint(
                        new Vector3(s.point[0], s.point[1], s.point[2])) + level.up * 0.3225f;
                    // yaw turns about the level's own up, since it is applied after the level's
                    // rotation.
                    Quaternion rot = level.rotation * Quaternion.Euler(0f, s.yaw, 0f);
                    // The level is the parent, so the skull moves with the level.
                    Spawn(at, rot, level, i);
                    Plugin.Log.LogInfo("[witherskull] " + s.label + ": laid at " + at);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[witherskull] look over: " + e.Message); }
        }

        // Still with the player: carried by the anchor, in the miner slots, in the bag or in
        // either hand. Laying another copy then would make two of the same skull.
        private static bool Carried(int spot)
        {
            try
            {
                bool Matches(Item it)
                { return Is(it) && MCItems.Data(it, SpotKey) == spot.ToString(); }
                // Checks run in order and return true at the first match.
                if (RespawnAnchor.Carrying(Matches)) return true;
                MinerInv.Rebuild();
                foreach (List<Item> bag in MinerInv.Slots)
                {
                    if (bag != null && bag.Exists(Matches)) return true;
                }
                if (MinerInv.Carried.Exists(Matches)) return true;
                Inventory inv = Inventory.instance;
                // Matches goes through Is, so an empty hand (null) does not match. Any exception
                // makes the whole check false, so the place counts as not carried.
                return (inv != null && inv.bagItems != null && inv.bagItems.Exists(Matches))
                    || Matches(MinerInv.HandItem(0)) || Matches(MinerInv.HandItem(1));
            }
            catch { return false; }
        }
    }

    // Box meshes in texels, laid out on the texture the usual way for such boxes. Where a face
    // holds clear texels it is built texel by texel, leaving the clear ones out.
    internal sealed class McBoxes
    {
        /// <summary>
        /// tw and th are the layout size in texels and are used only to turn texels into UVs. px,
        /// pw and ph are the real pixels and their size, used only for the clear test.
        /// </summary>
        private readonly float tw, th;
        private readonly Color32[] px;
        private readonly int pw, ph;
        private readonly bool twoSided;

        internal McBoxes(float texW, float texH, Color32[] pixels = null, int pixW = 0,
            int pixH = 0, bool twoSided = false)
        { tw = texW; th = texH; px = pixels; pw = pixW; ph = pixH; this.twoSided = twoSided; }
        /// <summary>
        /// A texel is clear when its alpha is under 128. Rows are counted from the top here but
        /// stored from the bottom, hence ph - 1 - y. With no pixels or out of range, a texel is
        /// never clear.
        /// </summary>
        private bool Clear(int x, int y)
        {
            return px != null && x >= 0 && y >= 0 && x < pw && y < ph
                && px[(ph - 1 - y) * pw + x].a < 128;
        }
        /// <summary>
        /// These lists grow with every Box or Faces call and are never emptied; Mesh builds from
        /// all of them.
        /// </summary>
        private readonly List<Vector3> v = new List<Vector3>();
        private readonly List<Vector2> uv = new List<Vector2>();
        private readonly List<int> tris = new List<int>();

        /// <summary>
        /// For u = 0, t = 0 and w = h = d = 8, the texel rects are: front (8,8), back (24,8), right
        /// (0,8), left (16,8), top (8,0) and bottom (16,0), each 8 by 8.
        /// </summary>
        internal void Box(float ox, float oy, float oz, float w, float h, float d, float u, float t,
            Vector3 shift = default(Vector3))
        {
            Rect R(float x, float y, float rw, float rh) { return new Rect(x, y, rw, rh); }
            Faces(ox, oy, oz, w, h, d, shift,
                R(u + d, t + d, w, h), R(u + 2 * d + w, t + d, w, h), R(u, t + d, d, h),
                R(u + d + w, t + d, d, h), R(u + d, t, w, d), R(u + d + w, t, w, d));
        }

        internal void Faces(float ox, float oy, float oz, float w, float h, float d, Vector3 shift,
            Rect front, Rect back, Rect right, Rect left, Rect top, Rect bottom)
        {
            // Each axis is negated, so a box from ox to ox + w spans -(ox + w) to -ox, with shift
            // subtracted; -4 with size 8 stays at -4..4.
            float x0 = -(ox + w) - shift.x, x1 = -ox - shift.x;
            float y0 = -(oy + h) - shift.y, y1 = -oy - shift.y;
            float z0 = -(oz + d) - shift.z, z1 = -oz - shift.z;
            // outward normals so the two sides face opposite ways
            Face(new Vector3(x1, y0, z1), new Vector3(x0, y0, z1), new Vector3(x0, y1, z1),
                new Vector3(x1, y1, z1), Vector3.forward, front);
            Face(new Vector3(x0, y0, z0), new Vector3(x1, y0, z0), new Vector3(x1, y1, z0),
                new Vector3(x0, y1, z0), Vector3.back, back);
            Face(new Vector3(x1, y0, z0), new Vector3(x1, y0, z1), new Vector3(x1, y1, z1),
                new Vector3(x1, y1, z0), Vector3.right, right);
            Face(new Vector3(x0, y0, z1), new Vector3(x0, y0, z0), new Vector3(x0, y1, z0),
                new Vector3(x0, y1, z1), Vector3.left, left);
            Face(new Vector3(x1, y1, z1), new Vector3(x0, y1, z1), new Vector3(x0, y1, z0),
                new Vector3(x1, y1, z0), Vector3.up, top);
            Face(new Vector3(x1, y0, z0), new Vector3(x0, y0, z0), new Vector3(x0, y0, z1),
                new Vector3(x1, y0, z1), Vector3.down, bottom);
        }

        private void Face(Vector3 bl, Vector3 br, Vector3 tr, Vector3 tl, Vector3 outward, Rect r)
        {
            // Texel to UV with v flipped because texel rows count from the top: (8,8) on 64×32
            // gives (0.125, 0.75).
            Vector2 T(float x, float y) { return new Vector2(x / tw, 1f - y / th); }
            // Point on the face a fraction a across from tl toward tr and o down from tl toward
            // bl.
            Vector3 P(float a, float o)
            { return tl + (tr - tl) * a + (bl - tl) * o; }
            int rx = Mathf.RoundToInt(r.xMin), ry = Mathf.RoundToInt(r.yMin);
            int rw = Mathf.RoundToInt(r.width), rh = Mathf.RoundToInt(r.height);
            bool holed = false;
            // The face is scanned until the first clear texel; one clear texel is enough to switch
            // the whole face to per-texel quads.
            if (px != null)
                for (int j = 0; j < rh && !holed; j++)
                    for (int i = 0; i < rw && !holed; i++) holed = Clear(rx + i, ry + j);
            if (!holed)
            {
                // The bottom corners take yMax because texel y grows downward.
                Quad(bl, br, tr, tl, T(r.xMin, r.yMax), T(r.xMax, r.yMax), T(r.xMax, r.yMin),
                    T(r.xMin, r.yMin), outward);
                return;
            }
            // cut around the clear texels
            for (int j = 0; j < rh; j++)
                for (int i = 0; i < rw; i++)
                {
                    if (Clear(rx + i, ry + j)) continue;
                    // Since o grows downward from tl, "top" at (j+1)/rh is the texel's lower edge,
                    // matched with texel row ry + j + 1.
                    float l = (float)i / rw, r2 = (float)(i + 1) / rw;
                    float bot = (float)j / rh, top = (float)(j + 1) / rh;
                    Quad(P(l, top), P(r2, top), P(r2, bot), P(l, bot),
                        T(rx + i, ry + j + 1), T(rx + i + 1, ry + j + 1), T(rx + i + 1, ry + j),
                        T(rx + i, ry + j), outward);
                }
        }

        private void Quad(Vector3 bl, Vector3 br, Vector3 tr, Vector3 tl,
            Vector2 ubl, Vector2 ubr, Vector2 utr, Vector2 utl, Vector3 outward)
        {
            void One(Vector3 o)
            {
                Vector3[] pv = { bl, br, tr, tl };
                Vector2[] pu = { ubl, ubr, utr, utl };
                // If the corners wind against the wanted normal o, corners 1 and 3 swap and their
                // UVs follow, which reverses the winding.
                if (Vector3.Dot(Vector3.Cross(pv[1] - pv[0], pv[2] - pv[0]), o) < 0f)
                { (pv[1], pv[3]) = (pv[3], pv[1]); (pu[1], pu[3]) = (pu[3], pu[1]); }
                int ix = v.Count;
                v.AddRange(pv); uv.AddRange(pu);
                // Two triangles, 0-1-2 and 0-2-3, over four new vertices.
                tris.AddRange(new[] { ix, ix + 1, ix + 2, ix, ix + 2, ix + 3 });
            }
            One(outward);
            // Two-sided faces add a second set of four vertices wound the other way, so the quad
            // is seen from both sides.
            if (twoSided) One(-outward);
        }

        /// <summary>
        /// Takes everything added so far; normals come from the triangles.
        /// </summary>
        internal Mesh Mesh(string name)
        {
            Mesh m = new Mesh { name = name };
            m.SetVertices(v); m.SetUVs(0, uv); m.SetTriangles(tris, 0);
            m.RecalculateNormals(); m.RecalculateBounds();
            return m;
        }
    }

    // One frame after it is enabled the skull stands upright, turned toward the player; a skull
    // laid at a place keeps its own heading instead.
    public class WitherSkullUpright : MonoBehaviour
    {
        /// <summary>
        /// Set by Spawn and cleared after one use, so later enables, such as after a drop, turn the
        /// skull toward the player.
        /// </summary>
        internal bool keepTurn;

        private void OnEnable() { StartCoroutine(StandSoon()); }

        private IEnumerator StandSoon()
        {
            // Waits one frame before turning.
            yield return null;
            Vector3 toward = Vector3.zero;
            ENT_Player player = ENT_Player.playerObject;
            if (!keepTurn && player != null)
            toward = Vector3.ProjectOnPlane(player.transform.position - transform.position,
                Vector3.up);
            // If the player is straight above or below, or there is no player, the skull's own
            // flattened heading is used; if that is vertical too, world forward.
            if (toward.sqrMagnitude < 0.0001f)
                toward = Vector3.ProjectOnPlane(transform.forward, Vector3.up);
            if (toward.sqrMagnitude < 0.0001f) toward = Vector3.forward;
            // The whole rotation is replaced, so any tilt is dropped and the skull stands upright.
            transform.rotation = Quaternion.LookRotation(toward.normalized, Vector3.up);
            Rigidbody rb = GetComponent<Rigidbody>();
            // Spin is cleared so the rigidbody does not keep turning it after it is set.
            if (rb != null) rb.angularVelocity = Vector3.zero;
            keepTurn = false;
		}
	}
}
