/*
 * Keeps short-lived crack decals where a tool lodges in a surface. A repeat strike near an
 * existing crack deepens that crack instead of adding one, and once twelve cracks exist a new one
 * replaces the oldest. Each crack fades stage by stage after a pause. Strike finds or creates the
 * decal, Deepen sets its stage and restarts the pause, Update wears it down, and Show maps the
 * stage to a material and an alpha.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace HerobrineNotRemoved {
    public class MCHitCrack : MonoBehaviour {
        private const float Same = 0.45f;
        private const float Linger = 2.5f, MendStep = 0.6f;
        private const int MaxLive = 12;
        private static readonly List<MCHitCrack> live = new List<MCHitCrack>();
        private static readonly int ColorId = Shader.PropertyToID("_Color");


        internal static void Strike(RaycastHit hit, bool charged) {
            try {
                // Destroyed cracks stay in the list as Unity-null entries until this sweep, so the
                // search and the cap count only live ones.
                live.RemoveAll(x => x == null);
                int uses = charged ? 3 : 2;
                MCHitCrack c = live.Find(x => x.on == hit.collider && (x.transform.position - hit.point).sqrMagnitude < Same * Same);
                // Deepening adds to the whole stage: an uncharged repeat on a stage 1 crack (depth
                // 1.999) sets 1 + 2 = 3.
                if (c != null) { c.Deepen(Mathf.Floor(c.depth) + uses); return; }
                if (live.Count >= MaxLive) { Destroy(live[0].gameObject); live.RemoveAt(0); }
                GameObject o = LodgeCrack.Create(hit, null, uses - 1);
                o.name = "MinerTool_Crack";
                var cc = o.AddComponent<MCHitCrack>();
                cc.on = hit.collider;
                cc.mr = o.GetComponent<MeshRenderer>();
                cc.block = new MaterialPropertyBlock();
                cc.Deepen(uses - 1);
                live.Add(cc);
            } catch (Exception e) { Plugin.Log.LogWarning("[tool] crack: " + e.Message); }
        }

        private float depth, mendAt;
        private Collider on;
        private int shown = -1;
        private MeshRenderer mr;
        private MaterialPropertyBlock block;

        private void Deepen(float d) {
            // The 0.999 keeps the stage at the floor of d while giving Update almost a full stage
            // of time to wear off.
            depth = Mathf.Clamp(d, 0f, 9f) + 0.999f;
            mendAt = Time.time + Linger;
            Show();
        }
        private void Update() {
            if (Time.time < mendAt) return;
            // One stage wears off every 0.6 seconds, so a stage 3 crack (3.999) is gone about 2.4
            // s after the 2.5 s pause; alpha only drops below 1 in the last stage.
            depth -= Time.deltaTime / MendStep;
            if (depth <= 0f) { Destroy(gameObject); return; }
            Show();
        }
        private void Show() {
            if (mr == null) return;
            int m = Mathf.Clamp(Mathf.FloorToInt(depth), 0, 9);
            if (m != shown) { mr.sharedMaterial = MCEdges.CrackMat(m); shown = m; }
            mr.GetPropertyBlock(block);
            block.SetColor(ColorId, new Color(1f, 1f, 1f, Mathf.Clamp01(depth)));
            mr.SetPropertyBlock(block);
        }
    }
}
