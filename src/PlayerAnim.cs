using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace HerobrineNotRemoved;

/// <summary>
/// Collects axis-aligned boxes as textured, shaded quads and later turns them into one mesh with
/// one collider per box. Call Box as often as needed before Attach; Attach reads the lists as they
/// stand and does not clear them.
/// </summary>
internal sealed class BlockMesh
{
    /// <summary>
    /// These four lists run in parallel: entry i in each describes the same vertex, and AddFace
    /// appends four entries to every one of them together.
    /// </summary>
    private readonly List<Vector3> v = new List<Vector3>();
    private readonly List<Vector2> uv = new List<Vector2>();
    private readonly List<Color> shades = new List<Color>();
    private readonly List<Vector3> normals = new List<Vector3>();
    private readonly List<int> tris = new List<int>();

    /// <summary>
    /// Boxes are kept unscaled, in blocks, so Attach can size the colliders from them.
    /// </summary>
    private readonly List<(Vector3 a, Vector3 b)> boxes = new List<(Vector3 a, Vector3 b)>();

    /// <summary>
    /// Coordinates are in blocks; AddFace scales every vertex by 1.25 and Attach scales the colliders
    /// the same way, so boxes line up with their faces.
    /// </summary>
    internal void Box(Vector3 a, Vector3 b, BlockMesh front = null)
    {
        this.boxes.Add((a, b));
        float z0 = 0f;
        float z1 = Mathf.Min(1f, b.x - a.x);
        float t0 = 0f;
        float t1 = Mathf.Min(1f, b.z - a.z);
        // Side faces start v at the fractional height of a.y. For a.y = 1.5 and b.y = 2.25, v0 =
        // 1.5 - floor(1.5001) = 0.5 and v1 = min(1, 0.5 + 0.75) = 1. The 1E-4 bias makes a height
        // just under a whole block floor to that block.
        float v0 = a.y - Mathf.Floor(a.y + 1E-4f);
        float v1 = Mathf.Min(1f, v0 + (b.y - a.y));
        Vector3 du = new Vector3(b.x - a.x, 0f, 0f);
        Vector3 du2 = new Vector3(0f, b.y - a.y, 0f);
        Vector3 dv = new Vector3(0f, 0f, b.z - a.z);
        this.AddFace(new Vector3(a.x, b.y, a.z), du, dv, Vector3.up, z0, t0, z1, t1);
        this.AddFace(new Vector3(a.x, a.y, a.z), du, dv, Vector3.down, z0, t0, z1, t1);
        // With a front mesh given, the -z face goes into that mesh instead. Its u starts at the
        // fractional part of a.x, so adjacent boxes continue one texture across.
        if (front != null)
        {
            float u02 = a.x - Mathf.Floor(a.x + 1E-4f);
            this.AddFace(new Vector3(a.x, a.y, a.z), du, du2, Vector3.back, u02, v0, Mathf.Min(1f, u02 + (b.x - a.x)), v1, front);
        }
        else
        {
            this.AddFace(new Vector3(a.x, a.y, a.z), du, du2, Vector3.back, z0, v0, z1, v1);
        }

        this.AddFace(new Vector3(a.x, a.y, b.z), du, du2, Vector3.forward, z0, v0, z1, v1);
        this.AddFace(new Vector3(a.x, a.y, a.z), dv, du2, Vector3.left, t0, v0, t1, v1);
        this.AddFace(new Vector3(b.x, a.y, a.z), dv, du2, Vector3.right, t0, v0, t1, v1);
    }

    internal void Attach(GameObject parent, string name, Material m)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, worldPositionStays: false);
        var mesh = new Mesh { name = "hnr_" + name };
        mesh.SetVertices(this.v);
        mesh.SetUVs(0, this.uv);
        var cs = new List<Color>(this.shades.Count);
        for (int i = 0; i < this.shades.Count; i++)
        {
            // Vertices are already scaled by 1.25, so an offset of 0.625 along the normal samples
            // the light half a block outside the face. Only rgb is scaled by it; alpha is kept.
            float sh = BazaarLight.At(go.transform.TransformPoint(this.v[i] + (this.normals[i] * 0.625f)));

            cs.Add(new Color(this.shades[i].r * sh, this.shades[i].g * sh, this.shades[i].b * sh, this.shades[i].a));
        }

        mesh.SetColors(cs);
        mesh.SetNormals(this.normals);
        mesh.SetTriangles(this.tris, 0);
        mesh.RecalculateBounds();
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = m;
        // Each box adds its own BoxCollider to this one object. The centre and size use the same
        // 1.25 scale as AddFace, in the object's local space.
        foreach ((Vector3 a, Vector3 b) in this.boxes)
        {
            var colx = go.AddComponent<BoxCollider>();
            colx.center = ((a + b) * 0.5f) * 1.25f;
            colx.size = (b - a) * 1.25f;
        }
    }

    /// <summary>
    /// Builds one quad from corner o, spanned by du and dv, with the uv rectangle (u0,v0)-(u1,v1).
    /// When into is set, the quad is appended to that mesh's lists rather than to this one's.
    /// </summary>
    private void AddFace(
        Vector3 o,
        Vector3 du,
        Vector3 dv,
        Vector3 outward,
        float u0,
        float v0,
        float u1,
        float v1,
        BlockMesh into = null)
    {
        BlockMesh parts = into ?? this;
        List<Vector3> v = parts.v;
        List<Vector3> normals = parts.normals;
        List<Vector2> uv = parts.uv;
        List<Color> shades = parts.shades;
        List<int> tris = parts.tris;
        var p = new[] { o, o + du, o + du + dv, o + dv };
        var q = new[] { new Vector2(u0, v0), new Vector2(u1, v0), new Vector2(u1, v1), new Vector2(u0, v1) };
        for (int k = 0; k < 4; k++)
        {
            p[k] *= 1.25f;
        }

        // Corners 1 and 3 are swapped when the edge cross product points against outward, so both
        // triangles face outward. For example, the top face uses du along x and dv along z.
        // Cross(x, z) is -y, the dot with up is negative, and the swap happens.
        if (Vector3.Dot(Vector3.Cross(p[1] - p[0], p[2] - p[0]), outward) < 0f)
        {
            (p[1], p[3]) = (p[3], p[1]);
            (q[1], q[3]) = (q[3], q[1]);
        }

        // The index is taken before AddRange so that the triangle indices point at the four
        // vertices just added.
        int baseIndex = v.Count;
        v.AddRange(p);
        uv.AddRange(q);
        // Baked face shading is 1 for up, 0.5 for down, 0.8 for ±z and 0.6 for ±x.
        float brightness = outward.y > 0f ? 1f : outward.y < 0f ? 0.5f : outward.z != 0f ? 0.8f : 0.6f;
        for (int k = 0; k < 4; k++)
        {
            shades.Add(new Color(brightness, brightness, brightness, 1f));
            normals.Add(outward);
        }

        // The quad is split into triangles 0-1-2 and 0-2-3 along its 0-2 diagonal.
        tris.AddRange(new[] { baseIndex, baseIndex + 1, baseIndex + 2, baseIndex, baseIndex + 2, baseIndex + 3 });
    }
}

/// <summary>
/// The prefix runs before HandItem_Melee.Hit and returns void, so the game's Hit always runs
/// afterwards. An exception is logged as a warning and skips any handler after the one that threw.
/// </summary>
[HarmonyPatch(typeof(HandItem_Melee), "Hit")]
internal static class TestificateStruck
{
    private static void Prefix(HandItem_Melee __instance)
    {
        try
        {
            Testificate.Struck(__instance);
            CuprumGolem.Struck(__instance);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning((object)("[testificate] struck: " + e.Message));
        }
    }
}

internal static class MeleeStruck
{
    /// <summary>
    /// A single try covers all three handlers, so a throw in an earlier call stops the later ones
    /// for this hit.
    /// </summary>
    internal static void Fire(ENT_Player.Hand hand, float range)
    {
        try
        {
            Testificate.Struck(hand, range);
            CuprumGolem.Struck(range);
            HerobrineFireball.Struck(hand);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning((object)("[melee] struck: " + e.Message));
        }
    }
}

/// <summary>
/// This does the same as the HandItem_Melee patch, but for MCToolMelee.Hit.
/// </summary>
[HarmonyPatch(typeof(MCToolMelee), "Hit")]
internal static class TestificateStruckTool
{
    private static void Prefix(MCToolMelee __instance)
    {
        try
        {
            Testificate.Struck(__instance);
            CuprumGolem.Struck(__instance);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning((object)("[testificate] struck: " + e.Message));
        }
    }
}

internal static class ThingChar
{
    internal const string Id = "thing";

    internal const float FigHead = 33.6f;
    internal const float Tall = 3.375f;
    internal const float Wide = 0.9f;
    internal const float Crouch = 2.9f;

    internal const float Drain = 1.6f;
    internal static bool Is(ENT_Player pl) => pl != null && HNRCharacters.IdOf(pl) == Id;

    /// <summary>
    /// Set by the perk patch and cleared once the arms exist or after one real build attempt. While
    /// it is set, Tick keeps retrying.
    /// </summary>
    private static bool pending;

    /// <summary>
    /// This accessor reads CL_CosmeticManager's static cosmeticHandDict field at each call, so it
    /// always sees the dictionary currently assigned.
    /// </summary>
    private static readonly AccessTools.FieldRef<Dictionary<string, Cosmetic_HandItem>> Dict =
        AccessTools.StaticFieldRefAccess<Dictionary<string, Cosmetic_HandItem>>(
            AccessTools.Field(typeof(CL_CosmeticManager), "cosmeticHandDict"));

    /// <summary>
    /// A side of 0 picks the left-hands id and any other value picks OuterHandsId. It returns null
    /// when the player is not this character, when the dictionary is null, or when the key is
    /// absent.
    /// </summary>
    internal static Cosmetic_HandItem OuterCosmetic(ENT_Player pl, int side)
    {
        if (!Is(pl))
        {
            return null;
        }

        var dict = Dict();
        return dict != null && dict.TryGetValue(side == 0 ? "thing_upper_hands_left" : OuterHandsId, out var c) ? c : null;
    }

    internal const string OuterHandsId = "thing_upper_hands";

    internal static readonly MCEffect Strained = new MCEffect
    {
        id = "thing_strained",
        name = "Strained",
        about = new[] { "Four arms wear him out faster." },
        iconFile = Path.Combine("..", "hnr", "characters", "thing", "effect_strained.png"),
        harmful = true,
        hidden = true,
    };

    /// <summary>
    /// Does nothing unless a build is pending, and then tries it for the current player object.
    /// </summary>
    internal static void Tick()
    {
        if (pending)
        {
            TryBuild(ENT_Player.playerObject);
        }
    }

    /// <summary>
    /// A null or dead player, or a missing inventory, hands array (other than two entries) or
    /// camera, returns with pending still set, so Tick tries again later. Arms that are already
    /// built, or one call to Build, clear it whatever the result.
    /// </summary>
    private static void TryBuild(ENT_Player pl)
    {
        if (pl == null || ((GameEntity)pl).dead)
        {
            return;
        }

        if (ThingArms.Built)
        {
            pending = false;
            return;
        }

        if (Inventory.instance == null || pl.hands == null || pl.hands.Length != 2 || pl.cam == null)
        {
            return;
        }

        if (ThingArms.Build(pl, out string reason))
        {
            pending = false;
            return;
        }

        // A build that failed is done: stop retrying it every tick.
        Plugin.Log.LogWarning((object)("[thing] its arms: " + reason));
        pending = false;
    }

    [HarmonyPatch(typeof(Perk), "Initialize")]
    private static class PerkPatch
    {
        /// <summary>
        /// Acts only for the Perk_Character_Thing perk while the mod is on. It marks the build
        /// pending and tries it at once; if the player is not ready yet, Tick finishes the build.
        /// </summary>
        private static void Postfix(Perk __instance, ENT_Player p)
        {
            if (__instance == null || __instance.id != "Perk_Character_Thing" || !ModToggle.On)
            {
                return;
            }

            pending = true;
            TryBuild(p);
        }
    }
}
