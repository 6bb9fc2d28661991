/*
 * Lodges objects that sit near a point on a body by reparenting them to the closest body part,
 * then detaches and disposes of them later. Collect is a coroutine that gathers candidates from a
 * small overlap sphere and from the root's own children, strips their UT_SoftParent components and
 * appends them to a caller-owned list. LetGo walks that same list, handling spears, loose items
 * and rebar differently, and then empties it. IdleClock is a separate accumulator of positive
 * frame time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;

namespace HerobrineNotRemoved
{
    internal static class IdleClock
    {
        /// <summary>
        /// Holds the sum of every positive dt given to Pass, so it never decreases.
        /// </summary>
        internal static float Now { get; private set; }

        // Only forward time counts.
        internal static void Pass(float dt)
        {
            if (dt > 0f)
            {
                Now += dt;
            }
        }
    }

    internal static class Impaled
    {
        internal static IEnumerator Collect(Transform root, Vector3 at,
                                            Func<Vector3, Transform> partNear,
                                            Func<Transform, bool> ours,
                                            List<Transform> into, string who)
        {
            // The search runs two frames after the coroutine starts, and stops if root has been
            // destroyed by then.
            yield return null;
            yield return null;
            if (root == null) yield break;
            var cands = new List<Transform>();
            // The sphere uses all layers and includes triggers; colliders belonging to root itself
            // are skipped.
            foreach (var hit in Physics.OverlapSphere(at, 0.5625f,
                                                      ~0, QueryTriggerInteraction.Collide))
            {
                if (hit == null || hit.transform.IsChildOf(root)) continue;
                // A hit resolves to its nearest SpearStuck parent first, then a handhold, then an
                // item, and is kept only if it is a spear or has a UT_SoftParent below it,
                // inactive ones included.
                var t = hit.GetComponentInParent<SpearStuck>()?.transform
                        ?? hit.GetComponentInParent<CL_Handhold>()?.transform
                        ?? hit.GetComponentInParent<Item_Object>()?.transform;
                if (t != null
                    && (t.GetComponent<SpearStuck>() != null
                        || t.GetComponentInChildren<UT_SoftParent>(true) != null))
                {
                    cands.Add(t);
                }
            }
            // Children that the ours callback accepts belong to the body itself and are left
            // alone.
            foreach (Transform c in root)
            {
                if (ours(c)) continue;
                cands.Add(c);
            }
            var seen = new HashSet<Transform>();
            foreach (Transform s in cands)
            {
                // A candidate can be found both by the sphere and among the root's children.
                if (s == null || !seen.Add(s)) continue;
                // Entries already in the list from an earlier call are not reparented or added
                // twice.
                if (into.Contains(s)) continue;
                foreach (var soft in s.GetComponentsInChildren<UT_SoftParent>(true))
                {
                    UnityEngine.Object.Destroy(soft);
                }
                // Falls back to root when partNear finds no part; worldPositionStays keeps the
                // object where it was.
                var on = partNear(s.position) ?? root;
                s.SetParent(on, true);
                into.Add(s);
                Plugin.Log.LogInfo($"[{who}] {s.name} stuck in its {on.name}");
            }
        }

        internal static void LetGo(List<Transform> stuck, string who)
        {
            foreach (Transform s in stuck)
            {
                if (s == null) continue;
                try
                {
                    s.SetParent(null, true);
                    var st = s.GetComponent<SpearStuck>();
                    if (st != null)
                    {
                        Item tool = st.Release();
                        MinerPickaxe.Tier t = MinerSpear.TierByKey(st.tierKey);
                        if (tool != null && t != null)
                        {
                            float u = MinerPickaxe.Uses(tool);
                            // A spear with 0.001 uses or fewer breaks with sound and shards and is
                            // not dropped; otherwise it loses 0.5 times its wear scale, floored at
                            // 0, so 2 uses at scale 1 leaves 1.5.
                            if (u <= 0.001f)
                            {
                                MinerPickaxe.PlayBreak(s.position);
                                MinerSpear.Shatter(st.tierKey, s.position, s.forward);
                            }
                            else
                            {
                                MinerPickaxe.SetUses(tool,
                                    Mathf.Max(0f, u - 0.5f * MCEffects.WearScale(tool)), t);
                                Drop(tool, s);
                            }
                        }
                        // The stuck spear object is destroyed even when Release returned no tool.
                        UnityEngine.Object.Destroy(s.gameObject);
                        continue;
                    }
                    var item = s.GetComponent<Item_Object>();
                    if (item != null)
                    {
                        // Plain items stay in the world and only get their physics back.
                        var rb = item.GetComponent<Rigidbody>();
                        if (rb != null) rb.isKinematic = false;
                        continue;
                    }
                    string n = s.name;
                    // RebarRope is tested first because those names also contain Rebar.
                    string asset = n.Contains("RebarRope") ? "Item_RebarRope"
                                   : n.Contains("Rebar") ? "Item_Rebar" : null;
                    Item loose = asset == null ? null
                                 : CL_AssetManager.GetAssetGameObject(asset, "")
                                     ?.GetComponent<Item_Object>()?.itemData
                                     ?.GetClone(null, false);
                    if (loose != null) Drop(loose, s);
                    UnityEngine.Object.Destroy(s.gameObject);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"[{who}] let go: {e.Message}");
                }
            }
            stuck.Clear();
        }

        /// <summary>
        /// Spawns the item at the given transform's position and rotation, with an upward velocity
        /// of 1.2 plus a random offset of up to 0.6.
        /// </summary>
        private static void Drop(Item it, Transform where)
        {
            it.PlaceInWorld(where.position, true);
            Item_Object o = it.GetDropObject(true);
            if (o == null) return;
            o.transform.SetPositionAndRotation(where.position, where.rotation);
            var rb = o.GetComponent<Rigidbody>();
            if (rb != null) rb.velocity = Vector3.up * 1.2f + UnityEngine.Random.insideUnitSphere * 0.6f;
        }
    }
}
