using System.Collections.Generic;
using UnityEngine;

namespace HerobrineNotRemoved
{
    // three recoloured copies of the rebar gun, each with its own projectile, stuck arrow and held pose. they are
    // never offered, only reachable by name.
    internal static class BrianKiller
    {
        internal const string Prefab = "brian_killer";        // the black one
        internal const string PhaseEnder = "phase_ender";     // the purple one
        internal const string StormKiller = "storm_killer";   // the storm-grey one
        private static readonly Color PhaseColour = new Color(0.42f, 0.08f, 0.70f);
        private static readonly Color StormColour = new Color(0.30f, 0.29f, 0.33f);

        private static Material Tint(Material from, string prefab, Color colour)
        {
            // A 2x2 texture of one colour replaces the main texture so the original art does not
            // show through the tint.
            Texture2D flat = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            Color32 c = colour;
            flat.SetPixels32(new[] { c, c, c, c }); flat.Apply(false);
            // a copy of the original material, or a plain Standard one when there is none
            Material m = from != null ? new Material(from) : new Material(Shader.Find("Standard"));
            m.name = prefab + "_tint"; m.mainTexture = flat;
            // Not every shader has these properties; setting only the ones present avoids errors.
            if (m.HasProperty("_Color")) m.color = colour;
            // a black tint glows not at all, any other colour dimly
            if (m.HasProperty("_EmissionColor"))
                m.SetColor("_EmissionColor", colour == Color.black ? Color.black : colour * 0.4f);
            return m;
        }

        // every mesh renderer under the object, its children included, gets tinted copies of its materials
        private static void Blacken(GameObject go, string prefab, Color colour)
        {
            foreach (MeshRenderer r in go.GetComponentsInChildren<MeshRenderer>(true))
            {
                Material[] m = r.sharedMaterials;
                // Every material is a new instance, so the donor rebar's shared materials are
                // never changed.
                for (int i = 0; i < m.Length; i++) m[i] = Tint(m[i], prefab, colour);
                r.sharedMaterials = m;
            }
        }

        internal static void Register(List<CL_AssetManager.WKDatabaseHolder> holders, CL_AssetManager.WKDatabaseHolder target, Transform container)
        {
            Make(holders, target, container, Prefab, Color.black);
            Make(holders, target, container, PhaseEnder, PhaseColour);
            Make(holders, target, container, StormKiller, StormColour);
        }
       
        /// <summary>
        /// The Prefab parameter hides the class constant of the same name; each call builds its
        /// item under the name passed in.
        /// </summary>
        private static void Make(List<CL_AssetManager.WKDatabaseHolder> holders, CL_AssetManager.WKDatabaseHolder target, Transform container, string Prefab, Color colour)
        {
            GameObject donorGo = MinerPickaxe.FindItem(holders, "Item_Rebar");
            // The hand asset has to be a shooting hand; anything else registers nothing.
            HandItem_Shoot donor = donorGo != null ? donorGo.GetComponent<Item_Object>()?.itemData?.handItemAsset as HandItem_Shoot : null;
            if (donor == null) { Plugin.Log.LogWarning("[brian_killer] no rebar donor"); return; }

            // the item: a copy of the rebar under its own name
            GameObject go = Object.Instantiate(donorGo, container);
            go.name = Prefab;
            Item_Object io = go.GetComponent<Item_Object>();
            Item it = io.itemData;
            it.prefabName = Prefab; it.itemName = Prefab; it.itemAsset = io;
            it.allowCosmetics = false;
            // The tag list is copied before adding so the donor's list stays as it was.
            it.itemTags = new List<string>(it.itemTags ?? new List<string>()) { "debug" };   // never offered, reachable by name
            CL_Prop prop = go.GetComponent<CL_Prop>();
            if (prop != null) prop.entityPrefabID = Prefab;

            Blacken(go, Prefab, colour);

            // the shot and the stuck arrow, cloned with the item rather than shared
            GameObject projectile = null;
            if (donor.projectile != null)
            {
                projectile = Object.Instantiate(donor.projectile, container);
                projectile.name = "Projectile_" + Prefab;
                Blacken(projectile, Prefab, colour);
                Projectile p = projectile.GetComponent<Projectile>();
                if (p != null && p.hitEffect != null)
                {
                    GameObject stuck = Object.Instantiate(p.hitEffect, container);
                    stuck.name = Prefab + "_stuck";
                    Blacken(stuck, Prefab, colour);
                    p.hitEffect = stuck;
                }
            }

            // the held pose: the rebar's hand, its sprites recoloured
            GameObject hand = Object.Instantiate(donor.gameObject, container);
            hand.name = "Item_Hands_" + Prefab;
            foreach (SpriteRenderer sr in hand.GetComponentsInChildren<SpriteRenderer>(true))
                if (sr.sprite != null && sr.sprite.name.StartsWith("Item_Hands_Rebar")) sr.color = colour;
            HandItem_Shoot h = hand.GetComponent<HandItem_Shoot>();
            // Without a cloned projectile the hand keeps the donor's.
            if (projectile != null) h.projectile = projectile;
            it.handItemAsset = h;

            target.database.itemPrefabs.Add(go);
            // The lookup is rebuilt so the new item can be found by name at once.
            target.RefreshDictionary();
            Plugin.Log.LogInfo("[" + Prefab + "] registered: spawnitem " + Prefab);
        }
    }
}
