/*
 * Each LateUpdate, draws a twelve-line box around the block that MCWorld.Target reports, sized to
 * that block's box collider. The outline is hidden when there is no target, the inventory mode is
 * off, a menu is open or the player is dead. Line writes into static scratch lists, Flush copies
 * them into one dynamic line mesh, and the object holding that mesh is created on the first frame.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace HerobrineNotRemoved
{
    /// Draws a thin line outline around the minecraft block the player is
    /// aiming at, in the shape of the block's collider.
    public class MCView : MonoBehaviour
    {
        /// <summary>
        /// Reused for the eight box corners in world space.
        /// </summary>
        private readonly Vector3[] corners = new Vector3[8];
        private GameObject outline;
        private Mesh outlineMesh;
        private static Material lineMat;
        /// <summary>
        /// Scratch vertex, colour and index lists shared by every instance; Flush empties them
        /// after each box.
        /// </summary>
        private static readonly List<Vector3> v = new List<Vector3>();
        private static readonly List<Color> c = new List<Color>();
        private static readonly List<int> idx = new List<int>();
        /// <summary>
        /// Corner pairs that differ in one index bit: the first four run along x, the next four
        /// along y and the last four along z.
        /// </summary>
        private static readonly int[,] BoxEdges = {
            {0,1},{2,3},{4,5},{6,7},{0,2},{1,3},{4,6},{5,7},{0,4},{1,5},{2,6},{3,7} };

        internal static void Ensure(GameObject host)
        {
            if (host.GetComponent<MCView>() == null) host.AddComponent<MCView>();
        }

        private static Material LineMat()
        {
            if (lineMat == null)
                lineMat = new Material(Shader.Find("Sprites/Default")) { name = "mc_lines" };
            return lineMat;
        }

        // A persistent, hidden object holding a dynamic line mesh.
        private GameObject MakeLines(string name, out Mesh mesh)
        {
            var go = new GameObject(name);
            // Kept across scene loads, and inactive until LateUpdate finds something to outline.
            DontDestroyOnLoad(go);
            mesh = new Mesh { name = name };
            mesh.MarkDynamic();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            Renderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = LineMat();
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            go.SetActive(false);
            return go;
        }

        private void LateUpdate()
        {
            if (outline == null)
                outline = MakeLines("MCOutline", out outlineMesh);

            bool drew = false;
            try
            {
                var pl = ENT_Player.playerObject;
                if (MinerInv.Active && !MinerInvUI.AnyOpen
                    && pl != null && !pl.dead
                    && MCWorld.Target(out var hit, out var blk)
                    && blk != null && !blk.removed)
                {
                    var col = blk.GetComponent<BoxCollider>();
                    if (col != null)
                    {
                        // The size grows by 0.004 in block space, 0.002 beyond each face, so the
                        // lines sit just outside the block surface.
                        Box(outlineMesh, blk.transform, col.center,
                            col.size + Vector3.one * 0.004f, new Color(0f, 0f, 0f, 0.4f));
                        drew = true;
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[mcview] " + e.Message); }

            // An exception above leaves drew false, so a failed frame hides the outline.
            outline.SetActive(drew);
        }

        private static void Line(Vector3 a, Vector3 b, Color ca, Color cb)
        {
            idx.Add(v.Count); v.Add(a); c.Add(ca);
            idx.Add(v.Count); v.Add(b); c.Add(cb);
        }

        private static void Flush(Mesh m)
        {
            m.Clear();
            m.SetVertices(v);
            m.SetColors(c);
            m.SetIndices(idx, MeshTopology.Lines, 0, calculateBounds: true);
            m.RecalculateBounds();
            v.Clear(); c.Clear(); idx.Clear();
        }

        private void Box(Mesh m, Transform t, Vector3 center, Vector3 size, Color col)
        {
            Vector3 e = size / 2f;
            var k = corners;
            // Bit 0 of i picks the x sign, bit 1 the y sign and bit 2 the z sign: corner 5 (binary
            // 101) is +x, -y, +z.
            for (int i = 0; i < 8; i++)
                k[i] = t.TransformPoint(center + new Vector3(
                    (i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z));
            for (int i = 0; i < 12; i++) Line(k[BoxEdges[i, 0]], k[BoxEdges[i, 1]], col, col);
            Flush(m);
            // The points are in world space, so the outline object stays at the origin.
            outline.transform.position = Vector3.zero;
        }
    }
}
