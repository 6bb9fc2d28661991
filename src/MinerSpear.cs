/*
 * Builds the throwable spear tiers from the game's rebar item and keeps the per-tier art they
 * share while the game runs. Register takes the rebar as a donor. For each spear tier,
 * RegisterTier clones the rebar's ground item, flight projectile, hit-effect stuck model and hand,
 * gives each a voxel body made from the tier's in-hand texture, and links projectile to stuck
 * model and hand to projectile. Two Harmony patches carry the spear's item across a throw:
 * ThrowPatch attaches a SpearFlight copy to the projectile, and HitPatch publishes that copy in
 * Claiming while the hit effect spawns. Update ticks the trident helpers and discards spent thrown
 * items from the hand.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace HerobrineNotRemoved;

internal static class MinerSpear
{
    /// <summary>
    /// Body length of the ground item and the flight projectile, multiplied by the tier's art
    /// scale.
    /// </summary>
    internal const float Length = 2.16f;
    /// <summary>
    /// Body length of the stuck model; Shatter also derives its shard voxel size from it.
    /// </summary>
    internal const float StuckLength = 2.8f;
    internal const float Embed = 0.35f;
    internal const float SlideOut = 0.35f;
    /// <summary>
    /// Distance, before tier scaling, that RegisterTier slides the stuck body and collider back
    /// along local -Z.
    /// </summary>
    internal static float Outward => 1.05f * 1f;
    internal const float ThrowCost = 0.5f;
    internal const float MaxHold = 3f;

    /// <summary>
    /// Per-tier assets built once in RegisterTier and read by Body, Shatter, InHand and StuckOf;
    /// loyal is set only for the "spear_trident" key.
    /// </summary>
    private sealed class SpearArt
    {
        internal Texture2D inHand;
        internal Sprite held, primed;
        internal Mesh mesh;
        internal Material mat;
        internal GameObject projectile, stuck;
        internal bool trident, loyal;
    }

    /// <summary>
    /// Keyed by tier object. A tier whose art failed to load gets no entry, so lookups for it
    /// return null.
    /// </summary>
    private static readonly Dictionary<MinerPickaxe.Tier, SpearArt> art = new();

    // the spear being planted or hitting right now, for the stuck model to pick up
    internal static SpearFlight Claiming;
    // thrown spear items with their throw time; once ThrownGone has passed the
    // item left behind in the hand is discarded
    private static readonly List<(Item item, float t)> thrown = new();
    private const float ThrownGone = 0.4f;

    /// <summary>
    /// A null tier or a non-positive artScale falls back to 1, so artScale 0 gives 1 and 1.5 gives
    /// 1.5.
    /// </summary>
    internal static float ScaleOf(MinerPickaxe.Tier t) =>
        t != null && t.artScale > 0f ? t.artScale : 1f;
    internal static float ScaleOf(string tierKey) => ScaleOf(TierByKey(tierKey));

    internal static bool IsSpear(Item item)
    {
        var t = MinerPickaxe.TierOf(item);
        return t != null && t.kind == MinerPickaxe.Kind.Spear;
    }

    /// <summary>
    /// Needs the rebar item, its HandItem_Shoot hand, that hand's Projectile and the projectile's
    /// hit effect; if any of them is missing, no spear is registered. A tier that throws is logged
    /// while the others still register, and the dictionary is refreshed once after all tiers.
    /// </summary>
    internal static void Register(List<CL_AssetManager.WKDatabaseHolder> holders,
        CL_AssetManager.WKDatabaseHolder target, Transform container)
    {
        // donor: the rebar. its projectile + hand carry the throw/stuck plumbing.
        var rebar = MinerPickaxe.FindItem(holders, "Item_Rebar");
        var rebarHand = rebar?.GetComponent<Item_Object>()?.itemData?.handItemAsset
            as HandItem_Shoot;
        var rebarProj = rebarHand != null && rebarHand.projectile != null
            ? rebarHand.projectile.GetComponent<Projectile>() : null;
        if (rebar == null || rebarHand == null || rebarProj == null || rebarProj.hitEffect == null)
        { Plugin.Log.LogWarning("[spear] rebar donor incomplete; spears skipped"); return; }

        foreach (var t in MinerPickaxe.Tiers)
            if (t.kind == MinerPickaxe.Kind.Spear)
                try { RegisterTier(t, rebar, rebarHand, rebarProj, target, container, holders); }
                catch (Exception ex) { Plugin.Log.LogError("[spear] " + t.key + ": " + ex); }
        target.RefreshDictionary();

    }

    // A thrown item left behind in the hand (a spear, or a disc), discarded by Update once
    // ThrownGone has passed.
    internal static void MarkThrown(Item item) => thrown.Add((item, Time.time));

    internal static void Update()
    {
        Trident.Tick();
        SpearHandFX.HideLunge();
        Drowned.Tick();
        // Walks backwards so RemoveAt skips no entry. An item thrown at t = 10.0 stays until
        // Time.time reaches 10.4, then is discarded unless it was already destroyed.
        for (int i = thrown.Count - 1; i >= 0; i--)
        {
            var (item, t) = thrown[i];
            if (Time.time - t < ThrownGone) continue;
            thrown.RemoveAt(i);
            if (item != null && !item.hasBeenDestroyed) MinerInv.Discard(item);
        }
    }

    // ---------------- body (mesh + the shader's exact material) ----------------

    // the spear model along an axis, centered at its origin.
    internal static GameObject BodyFor(string tierKey, float length,
        Transform parent, int layer)
    {
        // Returns null for an unknown key or a tier without art; the requested length is
        // multiplied by the tier's scale before fitting.
        var t = TierByKey(tierKey);
        return t != null && art.TryGetValue(t, out var a)
            ? Body(a, length * ScaleOf(t), parent, layer) : null;
    }

    /// <summary>
    /// A trident tier delegates to Trident.Body. Any other tier gets the voxel mesh rotated so its
    /// diagonal (-1,1,0) lies on local +Z, scaled so its extent along that diagonal equals length,
    /// and centered on the parent's origin.
    /// </summary>
    private static GameObject Body(SpearArt a, float length, Transform parent, int layer)
    {
        if (a.trident) return Trident.Body(length, parent, layer, a.mat);
        var go = new GameObject("SpearVoxels") { layer = layer };
        go.transform.SetParent(parent, false);
        go.AddComponent<MeshFilter>().sharedMesh = a.mesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = a.mat;
        // tip points up the model (image up/left); spin keeps the flat's normal
        var axis = new Vector3(-1, 1, 0).normalized;
        var spin = Quaternion.FromToRotation(axis, Vector3.forward);
        // fit: rotated extent along the axis, centered
        float lo = float.MaxValue, hi = float.MinValue;
        var sum = Vector3.zero;
        foreach (var v in a.mesh.vertices)
        {
            float d = Vector3.Dot(v, axis);
            lo = Mathf.Min(lo, d); hi = Mathf.Max(hi, d);
            sum += v;
        }
        // Maps the mesh's extent onto the requested length; the 0.01 floor avoids a division by
        // zero for a degenerate mesh. For example, an extent of 20 and a length of 2.16 give s =
        // 0.108.
        float s = length / Mathf.Max(hi - lo, 0.01f);
        var center = axis * ((lo + hi) / 2f);
        go.transform.localRotation = spin;
        go.transform.localScale = Vector3.one * s;
        // Moves the rotated, scaled center back onto the origin, then nudges the body slightly
        // along -Z.
        go.transform.localPosition = -(spin * center) * s + new Vector3(0f, 0f, -0.05f);
        return go;
    }

    // clears every texture but _MainTex and turns off the emission, detail,
    // normal and metallic keywords, leaving the plain art.
    private static void Bare(Material m)
    {
        var cleared = new List<string>();
        foreach (var prop in m.GetTexturePropertyNames())
        {
            // Only non-null textures other than _MainTex are cleared, and their names are
            // collected for the log line.
            if (prop == "_MainTex" || m.GetTexture(prop) == null) continue;
            cleared.Add(prop);
            m.SetTexture(prop, null);
        }
        m.DisableKeyword("_EMISSION");
        m.DisableKeyword("_DETAIL_MULX2");
        m.DisableKeyword("_NORMALMAP");
        m.DisableKeyword("_METALLICGLOSSMAP");
        // Emission colour is also set to black on shaders that have the property.
        if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
        Plugin.Log.LogInfo("[spear] umbrella material " + m.shader.name +
            ", maps off: " + (cleared.Count == 0 ? "none" : string.Join(", ", cleared)));
    }

    internal static void Shatter(string tierKey, Vector3 at, Vector3 axis)
    {
        var t = TierByKey(tierKey);
        if (t == null || !art.TryGetValue(t, out var a)) return;
        float s = ScaleOf(t);
        // At scale 1 the voxel is 2.8 / 45 ≈ 0.062, passed enlarged by 1.4; the shard axis spans
        // 0.9 of the scaled body length.
        float voxel = StuckLength * s / 45f;
        MinerPickaxe.Shatter(at, axis.normalized * Length * s * 0.9f, a.inHand, a.mat,
            voxel * 1.4f, 22);
    }

    // spawns a stuck spear of this tier at a point, carrying a fresh full-use item
    internal static GameObject Plant(MinerPickaxe.Tier t, Vector3 at, Vector3 into,
        Transform parent)
    {
        // Claiming holds the temporary SpearFlight only for the Instantiate call, so the stuck
        // model can take its item during setup. The finally clause clears Claiming even if
        // instantiation throws, and the claim object is destroyed afterwards.
        var stuck = StuckOf(t);
        if (stuck == null || t.obj == null) return null;
        var claim = new GameObject("plant_claim").AddComponent<SpearFlight>();
        // A fresh clone of the tier's item, then set to the tier's full uses.
        claim.item = t.obj.itemData.GetClone(null, false);
        MinerPickaxe.SetUses(claim.item, t.maxUses, t);
        claim.tierKey = t.key;
        Claiming = claim;
        GameObject go;
        try { go = UnityEngine.Object.Instantiate(stuck, at, Quaternion.LookRotation(into)); }
        finally { Claiming = null; }
        UnityEngine.Object.Destroy(claim.gameObject);
        // Activates the copy whatever the active state of the stuck template.
        go.SetActive(true);
        if (parent != null) go.transform.SetParent(parent, true);
        return go;
    }

    internal static Texture2D InHand(MinerPickaxe.Tier t) =>
        t != null && art.TryGetValue(t, out var a) ? a.inHand : null;

    internal static GameObject StuckOf(MinerPickaxe.Tier t) =>
        t != null && art.TryGetValue(t, out var a) ? a.stuck : null;

    /// <summary>
    /// First tier with a matching key, or null.
    /// </summary>
    internal static MinerPickaxe.Tier TierByKey(string key) =>
        MinerPickaxe.Tiers.Find(t => t.key == key);

    // ---------------- one tier: item + flight + stuck ----------------

    private static void RegisterTier(MinerPickaxe.Tier tier, GameObject rebar,
        HandItem_Shoot rebarHand, Projectile rebarProj, CL_AssetManager.WKDatabaseHolder target,
        Transform container, List<CL_AssetManager.WKDatabaseHolder> holders)
    {
        bool trident = tier.key == "spear_trident";
        bool tridentPlain = tier.key == "spear_trident_plain";
        // The plain trident reads its art from the "trident" folder; every other tier reads from
        // its material folder.
        var dir = Path.Combine(Plugin.AssetDir, "miner", tier.Folder,
            tridentPlain ? "trident" : tier.material);
        if (trident) Trident.Load(dir, holders);
        var a = new SpearArt { inHand = MinerPickaxe.Load(Path.Combine(dir, "in_hand.png")) };
        var held = MinerPickaxe.Load(Path.Combine(dir, "rebar_held_down.png"));
        var primed = MinerPickaxe.Load(Path.Combine(dir, "rebar_primed.png"));
        // All three images must load; otherwise the tier gets no art entry, no item and no obj.
        if (a.inHand == null || held == null || primed == null)
        { Plugin.Log.LogWarning("[spear] " + tier.key + ": art missing, skipped"); return; }

        // voxel mesh from the in-hand art, hand sprites at the tier's scale
        a.mesh = MinerPickaxe.BuildVoxelMesh(a.inHand, 0);
        float s = ScaleOf(tier);
        // Pixels per unit is 100 / s, so a larger art scale draws a bigger sprite; a scale of 2
        // gives 50.
        a.held = Sprite.Create(held, new Rect(0, 0, held.width, held.height),
            new Vector2(0.5f, 0.5f), 100f / s);
        a.held.name = "spear_held_" + tier.material;
        a.primed = Sprite.Create(primed, new Rect(0, 0, primed.width, primed.height),
            new Vector2(0.5f, 0.5f), 100f / s);
        a.primed.name = "spear_primed_" + tier.material;

        // A new material copied from the rebar's, so per-tier texture changes stay off the rebar;
        // a Standard-shader material is used when the rebar has none.
        var rMat = rebar.GetComponent<Renderer>()?.sharedMaterial;
        a.mat = rMat != null ? new Material(rMat) : new Material(Shader.Find("Standard"));
        a.mat.name = "MinerSpear_" + tier.material;
        a.mat.mainTexture = a.inHand;                // per-tier is just _MainTex
        a.mat.mainTextureScale = Vector2.one;
        a.mat.mainTextureOffset = Vector2.zero;      // the rebar's _MainTex_ST tiles the art
        if (a.mat.HasProperty("_Color")) a.mat.color = Color.white;
        if (tier.plain) Bare(a.mat);
        // Both trident keys swap in the model texture and publish the material to Trident, the
        // loyal one as BodyMat and the plain one as PlainMat. Without a loaded model mesh, they
        // render as ordinary voxel spears.
        if ((trident || tridentPlain) && Trident.ModelMesh != null)
        {
            a.trident = true;                       // trident model on the rebar's shader
            a.loyal = trident;
            a.mat.mainTexture = Trident.Model;
            if (trident) Trident.BodyMat = a.mat; else Trident.PlainMat = a.mat;
        }
        art[tier] = a;

        // ---- ground item: rebar donor, duplicated data ----
        var go = UnityEngine.Object.Instantiate(rebar, container);
        go.name = tier.prefab;
        var obj = go.GetComponent<Item_Object>();
        var item = obj.itemData;
        item.prefabName = tier.prefab;
        item.itemName = tier.title;
        item.itemAsset = obj;                       // donor's private field points at rebar
        item.allowCosmetics = false;
        item.itemTags = new List<string> { "tool", "throwable", "minerpickaxe" };
        item.data = new List<string>();
        MinerPickaxe.SetUses(item, tier.maxUses, tier);
        if (tier.icon != null) item.normalSprite = tier.icon;
        var prop = go.GetComponent<CL_Prop>();
        if (prop != null) prop.entityPrefabID = tier.prefab;
        var mr = go.GetComponent<MeshRenderer>();
        if (mr != null) mr.enabled = false;
        Body(a, Length * s, go.transform, go.layer);

        // Plant clones this item; a tier that returned early keeps obj null, and Plant then
        // returns null.
        tier.obj = obj;

        // ---- flight projectile: the donor's, dressed as a spear ----
        var projGo = UnityEngine.Object.Instantiate(((Component)rebarProj).gameObject, container);
        projGo.name = "Projectile_MinerSpear_" + tier.material;
        var projMr = projGo.GetComponent<MeshRenderer>();
        if (projMr != null) projMr.enabled = false;
        Body(a, Length * s, projGo.transform, projGo.layer);
        a.projectile = projGo;

        // ---- the stuck model: the rebar's hit effect dressed as a spear ----
        var stuck = UnityEngine.Object.Instantiate(rebarProj.hitEffect, container);
        stuck.name = "MinerSpear_Stuck_" + tier.material;
        foreach (var t in stuck.GetComponentsInChildren<UT_TrackObject>(true))
            UnityEngine.Object.DestroyImmediate(t);
        var oldHand = stuck.transform.Find("Item_Rebar_Handhold");
        if (oldHand != null)
            foreach (var r in oldHand.GetComponentsInChildren<Renderer>(true)) r.enabled = false;

        // body and collider slid back by Outward
        float outward = Outward * s;
        var stuckBody = Body(a, StuckLength * ScaleOf(tier), stuck.transform, stuck.layer);
        // Body and collider shift back by Outward times scale, for example 1.05 at scale 1, and
        // the collider's depth grows with the tier's scale.
        stuckBody.transform.localPosition += new Vector3(0f, 0f, -outward);
        var stuckCol = stuck.GetComponent<BoxCollider>();
        if (stuckCol != null)
        {
            stuckCol.center += new Vector3(0f, 0f, -outward);
            stuckCol.size = new Vector3(stuckCol.size.x, stuckCol.size.y,
                stuckCol.size.z * ScaleOf(tier));
        }
        var lodge = stuck.AddComponent<SpearStuck>();
        lodge.tierKey = tier.key;
        a.stuck = stuck;

        // ---- wire: the projectile's hit effect is the stuck spear ----
        var proj = projGo.GetComponent<Projectile>();
        // A projectile hit now spawns this stuck model, and HitPatch sets Claiming around that
        // spawn.
        proj.hitEffect = stuck;
        // TridentLoyalty is added to all three objects for every tier, not just the trident.
        foreach (var k in new[] { go, projGo, stuck })
            k.AddComponent<TridentLoyalty>();

        // ---- the hand: the rebar's hand, its sprite swapped for the spear's ----
        var handGo = UnityEngine.Object.Instantiate(((Component)rebarHand).gameObject, container);
        handGo.name = "Item_Hands_MinerSpear_" + tier.material;
        var fx = handGo.AddComponent<SpearHandFX>();
        fx.idle = a.held;
        fx.primed = a.primed;
        fx.trident = a.trident;
        fx.glint = a.loyal;          // only the loyal trident glints
        foreach (var sr in handGo.GetComponentsInChildren<SpriteRenderer>(true))
        {
            // Only a renderer showing the rebar's hand sprite is retargeted; if several match,
            // fx.target ends up as the last one.
            if (sr.sprite == null || sr.sprite.name != "Item_Hands_Rebar") continue;
            fx.target = sr;
            sr.sprite = a.held;
            // an own copy of the material, so zeroing the stamina amount stays on this hand
            if (sr.sharedMaterial != null)
            {
                var own = new Material(sr.sharedMaterial) { name = "MinerSpear_Held" };
                if (own.HasProperty("_StaminaAmount")) own.SetFloat("_StaminaAmount", 0f);
                sr.sharedMaterial = own;
            }
        }
        var hand = handGo.GetComponent<HandItem_Shoot>();
        // The item's hand now fires this tier's projectile instead of the rebar's.
        hand.projectile = projGo;
        item.handItemAsset = hand;

        // Register refreshes the database dictionary after every tier has been added.
        target.database.itemPrefabs.Add(go);        // addressable ground item
        Plugin.Log.LogInfo("[spear] registered " + tier.title + " (" +
            MinerPickaxe.Fmt(tier.maxUses) + "): spawnitem " + tier.prefab);
    }

    // tags each thrown spear projectile with a copy of its item
    [HarmonyPatch(typeof(HandItem_Shoot), "CreateProjectile")]
    private static class ThrowPatch
    {
        /// <summary>
        /// Runs after every HandItem_Shoot projectile is created; non-spear items return early. Any
        /// exception is caught and logged as a warning rather than propagating into the throw.
        /// </summary>
        private static void Postfix(HandItem_Shoot __instance, Projectile __result)
        {
            try
            {
                if (__result == null || __instance.item == null || !IsSpear(__instance.item)) return;
                var flight = __result.gameObject.AddComponent<SpearFlight>();
                // The projectile carries a clone of the item, so Update can discard the one left
                // in the hand once ThrownGone has passed.
                flight.item = __instance.item.GetClone(null, false);
                flight.tierKey = MinerPickaxe.TierOf(__instance.item).key;
                if (Enchants.Any(flight.item)) EnchantedBody.On(__result.gameObject);
                if (Trident.IsKey(flight.tierKey))
                    Trident.Play(Trident.Throw, __result.transform.position, 1f, 1f);
                MarkThrown(__instance.item);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[spear] throw: " + ex.Message); }
        }
    }

    // the hit effect spawned by a spear projectile claims that projectile's flight
    [HarmonyPatch(typeof(Projectile), "CreateHitEffect")]
    private static class HitPatch
    {
        /// <summary>
        /// While CreateHitEffect runs, Claiming holds the projectile's SpearFlight, or null for a
        /// projectile that has none.
        /// </summary>
        private static void Prefix(Projectile __instance) =>
            Claiming = __instance.GetComponent<SpearFlight>();

        /// <summary>
        /// A Harmony finalizer runs even when the original throws, so Claiming does not stay set
        /// after the hit.
        /// </summary>
        private static void Finalizer() => Claiming = null;
    }
}
