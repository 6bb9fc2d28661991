/*
 * Builds grab ledges on the exposed top rims of full-cube blocks by copying the game's handhold
 * setup onto new collider objects, and makes the crack overlay materials for the block-breaking
 * stages. Proto finds a handhold prefab and caches it. MakeHandhold copies that prefab's layer,
 * tags and public fields onto a new CL_Handhold, then swaps shared members for fresh ones.
 * RebuildEdges empties the caller's ledge list and fills it again. The field lists, the prefab and
 * the crack materials are static and built on first use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using Rewired;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Application = UnityEngine.Application;
using Coroutine = UnityEngine.Coroutine;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;
using StringReader = System.IO.StringReader;
using StringWriter = System.IO.StringWriter;

namespace HerobrineNotRemoved
{
    // Edge handholds for full-cube blocks: thin ledges at the top rim of the exposed sides.
    internal static class MCEdges
    {
        /// <summary>
        /// Per component type, the public instance fields that are neither NonSerialized nor
        /// readonly, so reflection runs once per type.
        /// </summary>
        static readonly Dictionary<Type, FieldInfo[]> copied = new();
        static readonly Material[] cracks = new Material[10];
        static GameObject proto;
        const float Thick = 0.14f;

        internal static GameObject Proto()
        {
            // If no prefab qualifies, proto stays null and the search runs again on the next call.
            if (proto != null) return proto;
            HandholdManager hm = HandholdManager.instance;
            if (hm != null && hm.handholdTypes != null)
                foreach (HandholdManager.HandholdType ht in hm.handholdTypes)
                    if (ht?.prefab != null && ht.prefab.GetComponent<CL_Handhold>() != null) { proto = ht.prefab; break; }
            return proto;
        }

        internal static void CopyFields(Component src, Component dst)
        {
            Type ty = src.GetType();
            if (!copied.TryGetValue(ty, out FieldInfo[] fs))
            {
                List<FieldInfo> list = new();
                foreach (FieldInfo f in ty.GetFields(BindingFlags.Public | BindingFlags.Instance))
                    if (!f.IsNotSerialized && !f.IsInitOnly) list.Add(f);
                copied[ty] = fs = list.ToArray();
            }
            // A field that fails to set is skipped so the rest still copy.
            foreach (FieldInfo f in fs) try { f.SetValue(dst, f.GetValue(src)); } catch { }
        }

        // Turns the object into a handhold modelled on the game's first handhold prefab.
        internal static void MakeHandhold(GameObject go, Collider col)
        {
            GameObject p = Proto();
            // With no prefab found, the object is left untouched.
            if (p == null) return;
            go.layer = p.layer;
            ObjectTagger pt = p.GetComponent<ObjectTagger>();
            ObjectTagger tag = go.GetComponent<ObjectTagger>() ?? go.AddComponent<ObjectTagger>();
            if (pt != null) foreach (string t in pt.tags) tag.AddTag(t);
            tag.AddTag("Handhold");

            CL_Handhold src = p.GetComponent<CL_Handhold>();
            CL_Handhold dst = go.AddComponent<CL_Handhold>();
            CopyFields(src, dst);
            // The field copy leaves reference fields pointing at the prefab's renderer, module
            // list and events, so the ledge gets its own instances instead.
            dst.handholdRenderer = null;
            dst.useSharedHandholdMaterial = false;
            dst.modules = new List<HandholdModule>();
            dst.activeEvent = new UnityEvent();
            dst.stopEvent = new UnityEvent();
            dst.hammerEvent = new UnityEvent();
            dst.active = true;
            dst.enabled = true;
        }

        // Rebuilds the generated ledges of one cube
        internal static void RebuildEdges(MCBlock b, List<GameObject> edges)
        {
            // The caller owns the list. Old ledges are cleared even when the block no longer
            // qualifies, so a removed or covered block loses its ledges.
            foreach (GameObject e in edges) if (e != null) Object.Destroy(e);
            edges.Clear();
            if (b == null || b.removed || !b.FullCube || Proto() == null) return;
            Vector3Int c = b.cell;
            if (MCWorld.At(c + Vector3Int.up) != null) return; // covered from above, no ledges
            foreach (string d in new[] { "north", "east", "south", "west" })
            {
                Vector3Int o = MCWorld.DirVec(d);
                if (MCWorld.At(c + o) != null || MCWorld.At(c + o + Vector3Int.up) != null) continue; // nothing to grab
                GameObject h = new("MCEdge_" + d);
                h.transform.SetParent(b.transform, false);
                BoxCollider col = h.AddComponent<BoxCollider>();
                // The band is centred at 0.93 and half its thickness is 0.07, so its top sits at
                // 1.0.
                Vector3 p = new(0.5f, 0.93f, 0.5f);
                // thin band along the inside of the exposed outer face
                Vector3 s = o.x != 0 ? new Vector3(Thick, Thick, 1f) : new Vector3(1f, Thick, Thick);
                // For example, east gives o=(1,0,0), so p becomes (0.94, 0.93, 0.5) and the size
                // is (0.14, 0.14, 1). The band then spans x from 0.87 to 1.01 along the full z
                // length.
                p += new Vector3(o.x, 0, o.z) * 0.44f;
                h.transform.localPosition = p;
                col.size = s;
                MakeHandhold(h, col);
                edges.Add(h);
            }
        }

        internal static Material CrackMat(int stage)
        {
            // There are ten cached slots, so out-of-range stages reuse stage 0 or 9.
            stage = Mathf.Clamp(stage, 0, 9);
            if (cracks[stage] == null)
            {
                // If Crack gets no texture it returns null, and the material is still built and
                // cached without one.
                Texture2D crack = Crack(MCData.Gui($"block_destroy_stage_{stage}.png"));
                Shader sh = Shader.Find("Sprites/Default");
                cracks[stage] = new Material(sh) { mainTexture = crack, name = "mc_crack_" + stage };
            }
            return cracks[stage];
        }

        // Splits the soft grey crack marks: dark parts become a black crack, light parts a faint
        // white highlight, and transparent pixels stay clear.
        static Texture2D Crack(Texture2D src)
        {
            if (src == null) return null;
            Color32[] px = src.GetPixels32();
            Color32[] o = new Color32[px.Length];
            for (int i = 0; i < px.Length; i++)
            {
                Color32 c = px[i];
                // The output array starts all zero, so skipped pixels stay fully clear.
                if (c.a < 128) continue; // transparent
                // Only the red channel is read as brightness. For example, r=64 gives lum≈0.25 and
                // a black pixel with alpha≈127, while r=255 gives white with alpha 120.
                float lum = c.r / 255f;
                if (lum < 0.5f) o[i] = new Color32(0, 0, 0, (byte)((1f - lum * 2f) * 255f));
                else o[i] = new Color32(255, 255, 255, (byte)(((lum - 0.5f) * 2f) * 120f));
            }
            Texture2D t = new(src.width, src.height, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point, // pixel art, keep the crisp cracks
                wrapMode = TextureWrapMode.Clamp
            };
            t.SetPixels32(o);
            // This uploads the pixels without generating mipmaps.
            t.Apply(false);
            return t;
        }
    }
}
