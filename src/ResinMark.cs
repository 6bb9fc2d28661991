/*
 * Places residue decals where shots land, reusing a mark already within 0.3 units of the hit on
 * the same collider, and fades each mark out once it stops being hit. Leave is the entry point: it
 * searches and trims a static list of live marks shared by every instance, and lazily builds one
 * cached material per variant. Each mark's Update measures time since its last hit to drive its
 * opacity through a per-renderer property block.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace HerobrineNotRemoved
{
    // The Unit leaves residue: one of three decals (resin_mark1/2/3) placed on the wall it hit.
    // A mark lingers for a while after the last hit on it, then fades out.
    public class ResinMark : MonoBehaviour
    {
        private const float Same = 0.3f;        // radius: a second shot reuses the mark it's on
        private const float Linger = 25f;       // stay this long after the last hit
        private const float Fade = 2f;
        private const int MaxLive = 16;
        private const int Variants = 3;
        private static readonly List<ResinMark> live = new List<ResinMark>();
        private static readonly Material[] mats = new Material[Variants];
        private static readonly int ColorId = Shader.PropertyToID("_Color");

        private float born;
        private Collider on;
        private MeshRenderer mr;
        private MaterialPropertyBlock block;

        internal static void Leave(RaycastHit hit)
        {
            try
            {
                // Destroyed marks compare equal to null in Unity, so marks that faded out on their
                // own are purged before searching or counting.
                live.RemoveAll(r => r == null);
                ResinMark old = live.Find(r => r.on == hit.collider
                    && (r.transform.position - hit.point).sqrMagnitude < Same * Same);
                if (old != null)
                {
                    old.born = Time.time;       // use it again, keep it awhile
                    // Restores full opacity in case the mark was already partway through its fade.
                    old.Show(1f);
                    return;
                }
                Material m = Mat(Random.Range(0, Variants));
                if (m == null) return;
                // The list is in creation order, so index 0 is the earliest-created mark, even if
                // it was hit again recently.
                if (live.Count >= MaxLive)
                {
                    Destroy(live[0].gameObject);
                    live.RemoveAt(0);
                }
                GameObject go = LodgeCrack.Create(hit, null, 0);
                go.name = "Unit_Resin";
                var r = go.AddComponent<ResinMark>();
                r.born = Time.time;
                r.on = hit.collider;
                r.mr = go.GetComponent<MeshRenderer>();
                r.mr.sharedMaterial = m;
                // The block gives each mark its own alpha while all marks of a variant share one
                // material.
                r.block = new MaterialPropertyBlock();
                live.Add(r);
            }
            catch (System.Exception ex) { Plugin.Log.LogWarning("[unit] resin mark: " + ex.Message); }
        }

        private static Material Mat(int i)
        {
            if (mats[i] == null)
            {
                // A failed load leaves the slot null, so the next call for that variant tries
                // again.
                Texture2D t = MinerPickaxe.Load(Path.Combine(Plugin.AssetDir, "miner", "unit", "resin_mark" + (i + 1) + ".png"));
                if (t == null) return null;
                mats[i] = new Material(Shader.Find("Sprites/Default"))
                {
                    mainTexture = t, name = "unit_resin_" + i
                };
            }
            return mats[i];
        }

        private void Update()
        {
            // Example: last hit at 10s; at 36s rem is 1, giving alpha 0.5; at 37s or later the
            // mark is destroyed.
            float rem = Time.time - born - Linger;
            if (rem < 0f) return;
            if (rem >= Fade) { Destroy(gameObject); return; }
            Show(1f - rem / Fade);
        }

        // Sets the mark's opacity.
        private void Show(float a)
        {
            if (mr == null) return;
            mr.GetPropertyBlock(block);
            block.SetColor(ColorId, new Color(1f, 1f, 1f, a));
            mr.SetPropertyBlock(block);
        }
    }
}
