/*
 * Builds a holdable skull item by cloning the Hammer prefab, hiding its renderers, removing its
 * colliders and adding a box mesh made from wither_skeleton.png, plus a turned copy of that mesh
 * for the held view. Register has to run first: it sets Obj, the meshes and the spot list, and
 * Spawn, LookOver and the give command do nothing while Obj is null. LookOver lays one skull at
 * each listed place of a level and tags it with the place's index; MarkUsed turns that index into
 * a game flag so the place stays empty afterward, and Carried stops a second copy from appearing
 * while one is held. Console commands give skulls or move the player in front of the husk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;

namespace HerobrineNotRemoved;

/// <summary>
/// The wither skeleton skull, holdable: a Hammer reskin with a head model
/// from wither_skeleton.png, and a held mesh of its own. Laid at the places
/// listed in skull_spots.json.
/// </summary>
internal static class WitherSkull
{
    /// <summary>
    /// Is recognises the item by this prefab name alone, so every copy counts, whether it was laid,
    /// given or cloned.
    /// </summary>
    internal const string Prefab = "Item_HNR_WitherSkull";
    internal const string HeldId = "hnr:wither_skull";
    /// <summary>
    /// Data-string key holding the index of the place a skull was laid at; only skulls from Spawn
    /// with an index of zero or more carry it.
    /// </summary>
    internal const string SpotKey = "hnrspot";
    /// <summary>
    /// Set only at the end of a successful Register; while it is null, Spawn returns null and
    /// LookOver and the give command do nothing.
    /// </summary>
    internal static Item_Object Obj;

    internal static string Dir
    {
        get
        {
            return Path.Combine(Plugin.AssetDir, "miner", "wither_husk");
        }
    }

    internal static bool Is(Item it)
    {
        return it != null && it.prefabName == Prefab;
    }

    internal static Texture2D Icon;
    private static Texture2D tex;
    private static Mesh mesh;
    private static Mesh heldMesh;
    /// <summary>
    /// Scale from mesh units to world units; an 8-unit side comes out as 8 × 0.078125 = 0.625, the
    /// size of the box collider added in Register.
    /// </summary>
    internal const float Px = 0.078125f;

    /// <summary>
    /// Returns a bare GameObject when Register never built the mesh, so callers get an empty object
    /// rather than null.
    /// </summary>
    private static GameObject Body(bool held = false)
    {
        GameObject o = new GameObject("WitherSkullBody");
        if (mesh != null)
        {
            o.AddComponent<MeshFilter>().sharedMesh = held ? heldMesh : mesh;
            o.AddComponent<MeshRenderer>().sharedMaterial = MCItems.TexturedMat(tex, false);
        }

        return o;
    }

    /// <summary>
    /// Built on first use and shared by every FixedBody, kept apart from the per-call materials
    /// Body makes.
    /// </summary>
    private static Material fixedMat;
    /// <summary>A plain skull body with one shared material of its own.</summary>
    internal static GameObject FixedBody(string name)
    {
        GameObject o = new GameObject(name);
        if (mesh != null)
        {
            if (fixedMat == null)
            {
                fixedMat = MCItems.TexturedMat(tex, false);
                fixedMat.name = "hnr_wither_skull_fixed";
            }

            o.AddComponent<MeshFilter>().sharedMesh = mesh;
            o.AddComponent<MeshRenderer>().sharedMaterial = fixedMat;
        }

        return o;
    }

    internal static void Register(List<CL_AssetManager.WKDatabaseHolder> holders, CL_AssetManager.WKDatabaseHolder target, Transform container)
    {
        GameObject source = MinerPickaxe.FindItem(holders, "Item_Hammer");
        tex = MinerPickaxe.Load(Path.Combine(Dir, "wither_skeleton.png"));
        Icon = MinerPickaxe.Load(Path.Combine(Dir, "icon.png"));
        // Without both the Hammer and the texture nothing is registered, so Obj stays null and the
        // skull never appears.
        if (source == null || tex == null)
        {
            Plugin.Log.LogWarning("[witherskull] none: hammer " + (source != null) + ", texture " + (tex != null));
            return;
        }

        // A 64x32 head layout; the held mesh is turned about.
        Color32[] px = tex.GetPixels32();
        int tw = tex.width;
        int th = tex.height;
        McBoxes b = new McBoxes(64f, 32f, px, tw, th, true);
        b.Box(-4, -4, -4, 8, 8, 8, 0f, 0f);
        mesh = b.Mesh("wither_skull");
        McBoxes h = new McBoxes(64f, 32f, px, tw, th, true);
        h.Box(-4, -4, -4, 8, 8, 8, 0f, 0f);
        heldMesh = h.Mesh("wither_skull_held");
        // Negating x and z turns the held copy 180° about the vertical axis, a rotation that keeps
        // face winding intact; normals and bounds are then recomputed from the moved vertices.
        Vector3[] hv = heldMesh.vertices;
        for (int i = 0; i < hv.Length; i++)
        {
            hv[i] = new Vector3(-hv[i].x, hv[i].y, -hv[i].z);
        }

        heldMesh.vertices = hv;
        heldMesh.RecalculateNormals();
        heldMesh.RecalculateBounds();
        // The held view builds a fresh body with the turned mesh on each call, scaled the same as
        // the ground item.
        MCItems.CustomBodies[HeldId] = delegate
        {
            GameObject live = Body(true);
            live.transform.localScale = Vector3.one * Px;
            return live;
        };
        MCHeldFX.Poses[HeldId] = new MCHeldFX.Pose
        {
            turn = new Vector3(8f, 28f, 0f),
            size = 1.3f,
            lift = 0.35f
        };
        // The clone is placed under container, and the data fields below are overwritten so the
        // item no longer identifies as a Hammer.
        GameObject go = UnityEngine.Object.Instantiate(source, container);
        go.name = Prefab;
        Item_Object obj = go.GetComponent<Item_Object>();
        Item data = obj.itemData;
        data.prefabName = Prefab;
        data.itemAsset = obj;
        data.allowCosmetics = false;
        data.itemName = "Wither Skeleton Skull";
        data.itemTags = new List<string> { "witherskull" };
        data.data = new List<string>();
        data.upDirection = Vector3.up;
        if (Icon != null)
        {
            data.normalSprite = Sprite.Create(Icon, new Rect(0f, 0f, Icon.width, Icon.height), new Vector2(0.5f, 0.5f), Icon.width * 4f);
        }

        // The Hammer's own visuals are only disabled, while its colliders are destroyed outright,
        // so the one box collider added below is all that remains.
        foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
        {
            r.enabled = false;
        }

        foreach (Collider c in go.GetComponentsInChildren<Collider>(true))
        {
            UnityEngine.Object.DestroyImmediate(c);
        }

        GameObject body = Body();
        body.transform.SetParent(go.transform, false);
        // Child layers are matched to the item's layer, so the new mesh is treated like the rest
        // of the item.
        body.transform.localScale = Vector3.one * Px;
        foreach (Transform t in body.GetComponentsInChildren<Transform>(true))
        {
            t.gameObject.layer = go.layer;
        }

        go.AddComponent<BoxCollider>().size = Vector3.one * 0.625f;
        go.AddComponent<WitherSkullUpright>();
        HandItem hand = MCItems.BuddyHandFor(HeldId, Prefab, container);
        if (hand != null)
        {
            data.handItemAsset = hand;
        }

        // Obj is set before the spot file is read, so a failure in LoadSpots still leaves the item
        // usable.
        Obj = obj;
        target.database.itemPrefabs.Add(go);
        target.RefreshDictionary();
        LoadSpots();
        Plugin.Log.LogInfo("[witherskull] registered; " + spots.Count + " place(s) for it");
    }

    internal static Item_Object Spawn(Vector3 at, Quaternion rot, Transform parent, int spot)
    {
        if (Obj == null)
        {
            return null;
        }

        Item_Object o = UnityEngine.Object.Instantiate(Obj, at, rot, parent);
        WitherSkullUpright cfx = o.GetComponent<WitherSkullUpright>();
        if (cfx != null)
        {
            // Skulls laid at a place keep the yaw they were given.
            cfx.keepTurn = true;
        }

        o.gameObject.SetActive(true);
        // Points the copy's data at the registered prefab rather than at this clone.
        o.itemData.itemAsset = Obj;
        if (spot >= 0)
        {
            o.itemData.SetFirstDataStringsofType(SpotKey, spot.ToString());
        }

        return o;
    }

    [Serializable]
    private class SpotFile
    {
        public List<Spot> spots;
    }

    [Serializable]
    private class Spot
    {
        public string label;
        public string level;
        public float[] point;
        public float yaw;
    }

    /// <summary>
    /// A place's index in this list is the identity behind its flag and its data tag, so reordering
    /// or removing entries in skull_spots.json changes which places read as used.
    /// </summary>
    private static List<Spot> spots = new List<Spot>();

    private static void LoadSpots()
    {
        try
        {
            string p = Path.Combine(Dir, "skull_spots.json");
            // A missing file, unparsable JSON or an empty spots field all give an empty list.
            spots = !File.Exists(p) ? (new List<Spot>()) : (JsonConvert.DeserializeObject<SpotFile>(File.ReadAllText(p))?.spots ?? new List<Spot>());
        }
        catch (Exception e)
        {
            // Any other failure, such as a read error, leaves the previous list in place.
            Plugin.Log.LogWarning("[witherskull] spots: " + e.Message);
        }
    }

    /// <summary>One flag per place, set once the skull from it is used.</summary>
    private static string FlagOf(int spot)
    {
        return "hnr_witherskull_" + spot;
    }

    internal static bool Used(int spot)
    {
        try
        {
            // An unset flag or an error both count as not used.
            return CL_GameManager.GetGameFlag(FlagOf(spot))?.state ?? false;
        }
        catch
        {
            return false;
        }
    }

    internal static void MarkUsed(Item it)
    {
        // Skulls with no place index, or an index that is not a number of zero or more, set no
        // flag.
        if (int.TryParse(MCItems.Data(it, SpotKey), out int spot) && spot >= 0)
        {
            try
            {
                CL_GameManager.SetGameFlag(FlagOf(spot), true, "", false, false);
            }
            catch
            {
            }
        }
    }

    private static string NameOf(Transform level)
    {
        // Drops "(Clone)" so an instantiated level matches the bare level name in the spot file;
        // the match is exact and case-sensitive.
        return (level.name ?? "").Replace("(Clone)", "").Trim();
    }

    /// <summary>Lays each skull of this level, only where its place is
    /// neither used nor carried.</summary>
    internal static void LookOver(Transform level)
    {
        try
        {
            if (Obj == null || spots.Count == 0 || !HnrMachines.Run)
            {
                return;
            }

            string key = NameOf(level);
            for (int i = 0; i < spots.Count; i++)
            {
                Spot sp = spots[i];
                // Entries need at least three point values; any extras are ignored.
                if (sp == null || sp.point == null || sp.point.Length < 3 || sp.level != key)
                {
                    continue;
                }

                if (Used(i) || Carried(i))
                {
                    Plugin.Log.LogInfo("[witherskull] " + sp.label + ": " + (Used(i) ? "already fitted" : "carried") + ", none laid");
                    continue;
                }

                // The point is in the level's local space; the skull is then lifted 0.3225 along
                // the level's up, just over half the 0.625 collider.
                Vector3 at = level.TransformPoint(new Vector3(sp.point[0], sp.point[1], sp.point[2])) + level.up * 0.3225f;
                // The yaw is applied around the level's own up axis, after the level's rotation.
                Quaternion rot = level.rotation * Quaternion.Euler(0f, sp.yaw, 0f);
                Spawn(at, rot, level, i);
                Plugin.Log.LogInfo("[witherskull] " + sp.label + ": laid at " + at);
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("[witherskull] look over: " + e.Message);
        }
    }

    private static bool Carried(int spot)
    {
        try
        {
            // Compared as text, because that is how Spawn stored the index.
            string want = spot.ToString();
            bool dud(Item it)
            {
                return Is(it) && MCItems.Data(it, SpotKey) == want;
            }

            if (RespawnAnchor.Carrying(dud))
            {
                return true;
            }

            // The miner inventory is rebuilt before it is read, so its slot lists reflect the
            // current state.
            MinerInv.Rebuild();
            foreach (List<Item> row in MinerInv.Slots)
            {
                if (row != null && row.Exists(dud))
                {
                    return true;
                }
            }

            if (MinerInv.Carried.Exists(dud))
            {
                return true;
            }

            Inventory inv = Inventory.instance;
            if (inv != null && inv.bagItems != null && inv.bagItems.Exists(dud))
            {
                return true;
            }

            // Checks both hand slots last. Any exception makes the whole check answer not carried,
            // which allows a skull to be laid.
            return dud(MinerInv.HandItem(0)) || dud(MinerInv.HandItem(1));
        }
        catch
        {
            return false;
        }
    }

    [HarmonyPatch(typeof(CL_GameManager), "InitializeCommands")]
    private static class Commands
    {
        private static void Postfix()
        {
            try
            {
                CommandConsole.AddCommand("hnr-witherskull", delegate (string[] args)
                {
                    if (Obj == null || Inventory.instance == null)
                    {
                        return;
                    }

                    int n = 1;
                    if (args != null && args.Length > 0 && int.TryParse(args[0], out int v))
                    {
                        // Gives between 1 and 3 skulls; no number, or one that does not parse,
                        // gives 1.
                        n = Mathf.Clamp(v, 1, 3);
                    }

                    for (int i = 0; i < n; i++)
                    {
                        // Each copy is offset by 0.2 along x. Clones of the prefab's data carry no
                        // place index, so they are tied to no place.
                        Inventory.instance.AddItemToInventoryScreen(new Vector3(0.2f * i, 0f, 1f), Obj.itemData.GetClone(null, false), true, false, true);
                    }

                    CommandConsole.Log(n + " wither skeleton skull(s) given");
                }, true);
                CommandConsole.AddCommand("hnr-husk", delegate (string[] args)
                {
                    ENT_Player pl = ENT_Player.playerObject;
                    // All three are required; otherwise it only logs a hint.
                    if (pl == null || WitherHusk.Current == null || !EndDimension.Inside)
                    {
                        CommandConsole.Log("not in the Void (hnr-end first)");
                        return;
                    }

                    Transform ht = WitherHusk.Current.transform;
                    Vector3 at = ht.position + ht.forward * 5f;
                    CharacterController cc = pl.cCon;
                    // The distance from the controller's bottom to the body's origin plus the skin
                    // width, so the feet land on the target point. With height 2, center y 1,
                    // scale 1 and skin 0.08 this gives 0.08. Without a controller it uses 1.
                    float lift = cc != null ? (cc.height * 0.5f - cc.center.y) * pl.transform.lossyScale.y + cc.skinWidth : 1f;
                    // The player lands 5 units in front of the husk, turned to face it.
                    pl.Teleport(at + Vector3.up * lift, Quaternion.LookRotation(-ht.forward, Vector3.up), false);
                    pl.ResetCameraInterpolation();
                }, true);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[witherskull] commands: " + e.Message);
            }
        }
    }
}
