/*
 * Holds the live state of one placed block: its definition, grid cell, current block state,
 * collider shape and breaking progress. SetState swaps the shared mesh and refits the box collider
 * to the state's quad bounds, which also decides FullCube, the flag that neighbouring blocks read
 * when they connect. Damage raises progress and shows a crack overlay cube whose material follows
 * the progress stage; Update runs only while the block is cracked. Refresh recomputes side
 * connections from neighbouring cells and then rebuilds the edge objects.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Random = UnityEngine.Random;

namespace HerobrineNotRemoved
{
    /// One minecraft block in the world: a static unit cube at its cell.
    public class MCBlock : MonoBehaviour
    {
        internal MCBlockDef def;
        internal string blockId;   // definition id
        internal string itemId;    // the item this becomes
        internal string stateKey;  // "" for plain single-state blocks
        internal string level;     // level key ("" when not from a level)
        internal Vector3Int cell;
        internal bool fromCrate;
        /// <summary>
        /// Set by SetState and read by neighbours' Refresh and by MCWorld.Solid, so a slab or a
        /// torch never counts as something to connect to.
        /// </summary>
        internal bool FullCube { get; private set; } // exactly fills its cell
        internal bool removed;
        internal float progress;   // 0..1 of breaking done
        /// <summary>
        /// Time.time of the latest Damage call; Update measures the four-second expiry from it.
        /// </summary>
        private float lastHit;
        private GameObject crack;
        private static Mesh crackMesh;
        private readonly List<GameObject> edges = new List<GameObject>();

        internal Dictionary<string, string> Props => MCData.Props(stateKey);

        internal void SetState(string key)
        {
            stateKey = key;
            GetComponent<MeshFilter>().sharedMesh = MCWorld.MeshFor(def, key);
            var s = MCData.StateByKey(def, key);
            // With no matching state the collider falls back to the unit cube centred at (0.5,
            // 0.5, 0.5) in block space.
            var b = s != null ? MCData.QuadBounds(s.quads) : new Bounds(Vector3.one * 0.5f, Vector3.one);
            var col = GetComponent<BoxCollider>();
            if (col == null) col = gameObject.AddComponent<BoxCollider>();
            col.center = b.center;
            // Each axis is kept at least 0.05, so a flat state with zero height still gets a
            // collider that can be hit.
            col.size = new Vector3(
                Mathf.Max(b.size.x, 0.05f), Mathf.Max(b.size.y, 0.05f), Mathf.Max(b.size.z, 0.05f));
            // Thin and flat blocks are triggers, so they don't get in the way of walking.
            col.isTrigger = blockId == "torch" || blockId == "wall_torch" || blockId == "rail"
                || blockId == "lever" || blockId.EndsWith("_button") || blockId.EndsWith("pressure_plate")
                || blockId.EndsWith("_sign") || blockId == "tripwire_hook";
            // A bottom slab with bounds height 0.5 fails the y test and is not a full cube;
            // trigger blocks never count either.
            FullCube = !col.isTrigger && b.size.x > 0.99f && b.size.y > 0.99f && b.size.z > 0.99f;
        }

        internal void Damage(float amount)
        {
            progress = Mathf.Clamp01(progress + amount);
            lastHit = Time.time;
            UpdateCrack();
        }

        private void UpdateCrack()
        {
            // Ten stages: progress 0.35 gives stage 3, and a full 1.0 gives 10, which is clamped
            // to 9.
            int stage = Mathf.Clamp(Mathf.FloorToInt(progress * 10f), 0, 9);
            // The component is enabled only while there is progress, so untouched blocks never run
            // Update.
            enabled = progress > 0f;
            if (progress <= 0f)
            {
                if (crack != null) crack.SetActive(false);
                return;
            }
            if (crack == null)
            {
                crack = new GameObject("MCCrack");
                crack.transform.SetParent(transform, false);
                crack.AddComponent<MeshFilter>().sharedMesh = CrackMesh();
                crack.AddComponent<MeshRenderer>();
            }
            crack.SetActive(true);
            crack.GetComponent<MeshRenderer>().sharedMaterial = MCEdges.CrackMat(stage);
        }

        private static Mesh CrackMesh()
        {
            if (crackMesh != null) return crackMesh;
            // The cube reaches 0.002 beyond each face of the 0..1 block space, so the overlay does
            // not lie in the same plane as the block's own faces.
            const float lo = -0.002f, hi = 1.002f;
            var v = new List<Vector3>();
            var uv = new List<Vector2>();
            var t = new List<int>();
            void Q(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3)
            {
                // Each quad adds four vertices and the triangles (b, b+1, b+2) and (b, b+2, b+3),
                // with UVs going round the square's corners in the same order.
                int b = v.Count;
                v.Add(p0); v.Add(p1); v.Add(p2); v.Add(p3);
                uv.Add(new Vector2(0, 0)); uv.Add(new Vector2(0, 1));
                uv.Add(new Vector2(1, 1)); uv.Add(new Vector2(1, 0));
                t.Add(b); t.Add(b + 1); t.Add(b + 2); t.Add(b); t.Add(b + 2); t.Add(b + 3);
            }
            Q(new Vector3(lo, lo, lo), new Vector3(lo, hi, lo), new Vector3(hi, hi, lo), new Vector3(hi, lo, lo));
            Q(new Vector3(hi, lo, hi), new Vector3(hi, hi, hi), new Vector3(lo, hi, hi), new Vector3(lo, lo, hi));
            Q(new Vector3(lo, lo, hi), new Vector3(lo, hi, hi), new Vector3(lo, hi, lo), new Vector3(lo, lo, lo));
            Q(new Vector3(hi, lo, lo), new Vector3(hi, hi, lo), new Vector3(hi, hi, hi), new Vector3(hi, lo, hi));
            Q(new Vector3(lo, hi, lo), new Vector3(lo, hi, hi), new Vector3(hi, hi, hi), new Vector3(hi, hi, lo));
            Q(new Vector3(lo, lo, hi), new Vector3(lo, lo, lo), new Vector3(hi, lo, lo), new Vector3(hi, lo, hi));
            crackMesh = new Mesh { name = "mc_crack" };
            crackMesh.SetVertices(v);
            crackMesh.SetUVs(0, uv);
            crackMesh.SetTriangles(t, 0);
            crackMesh.RecalculateNormals();
            return crackMesh;
        }

        /// Re-derives this block's connection state from its neighbours and
        /// rebuilds its edges.
        internal void Refresh()
        {
            var p = Props;
            if (p.ContainsKey("north") && p.ContainsKey("east") && p.ContainsKey("south") && p.ContainsKey("west"))
            {
                bool wall = blockId.EndsWith("_wall"); // walls use "low"/"none" instead of "true"/"false"
                foreach (var d in new[] { "north", "east", "south", "west" })
                {
                    var nbr = MCWorld.At(cell + MCWorld.DirVec(d));
                    // For example, a wall with only a full cube to its north gets north "low" and
                    // the other three sides "none".
                    bool conn = nbr != null && (nbr.FullCube || nbr.blockId == blockId
                        || blockId.EndsWith("fence") && nbr.blockId.EndsWith("fence_gate"));
                    p[d] = wall ? (conn ? "low" : "none") : (conn ? "true" : "false");
                }
                if (wall) p["up"] = "true";
                var ns = MCData.State(def, p);
                // The state is swapped only when the looked-up state differs, so refreshing an
                // unchanged block keeps its mesh and collider.
                if (ns != null && ns.key != stateKey) SetState(ns.key);
            }
            MCEdges.RebuildEdges(this, edges);
        }

        private void Update()
        {
            if (progress > 0f && Time.time - lastHit > 4f)
            {
                // After four seconds without a hit, partial breaking is forgotten, and UpdateCrack
                // hides the overlay and disables the component.
                progress = 0f;
                UpdateCrack();
            }
        }

        private void OnDestroy()
        {
            // The entry is dropped only if it still points at this block: MCWorld.Remove has
            // already taken it out, and a new block may since occupy the cell.
            if (MCWorld.Blocks.TryGetValue(cell, out var b) && b == this) MCWorld.Blocks.Remove(cell);
        }
    }
}
