using UnityEngine;

namespace HerobrineNotRemoved
{
    /// <summary>
    /// The King's gates in the court: a black wall across the way, wide and high, with an opening
    /// GateW by GateH in its middle whose two black leaves stand swung open away from the visitor,
    /// so the King beyond is seen through them. Everything in the court is drawn in Black().
    /// </summary>
    internal static class KingGates
    {
        const float Span = 240f, Tall = 60f, Thick = 3f;
        const float LeafThick = 0.4f, Open = 72f;

        static Material black;
        static Mesh cube;

        /// <summary>The court's unlit black, made once and shared.</summary>
        internal static Material Black()
        {
            if (black == null)
                black = new Material(Shader.Find("Sprites/Default")) { name = "hnr_king_black", color = Color.black };
            return black;
        }

        /// <summary>Builds the wall and its gates under the court, centred at the given local point.</summary>
        internal static void Build(Transform court, Vector3 at)
        {
            var gates = new GameObject("The King's Gates").transform;
            gates.SetParent(court, false);
            gates.localPosition = at;
            float w = KingAudience.GateW, h = KingAudience.GateH;
            float side = Span / 2f - w / 2f;
            // The wall either side of the opening, and over it.
            Slab(gates, "Wall Left", new Vector3(-(w / 2f + side / 2f), Tall / 2f, 0f), new Vector3(side, Tall, Thick));
            Slab(gates, "Wall Right", new Vector3(w / 2f + side / 2f, Tall / 2f, 0f), new Vector3(side, Tall, Thick));
            Slab(gates, "Lintel", new Vector3(0f, h + (Tall - h) / 2f, 0f), new Vector3(w, Tall - h, Thick));
            // Posts standing proud of the wall each side of the way, on the visitor's side.
            Slab(gates, "Post Left", new Vector3(-(w / 2f + 0.75f), (h + 2f) / 2f, -(Thick / 2f + 0.5f)), new Vector3(1.5f, h + 2f, 1f));
            Slab(gates, "Post Right", new Vector3(w / 2f + 0.75f, (h + 2f) / 2f, -(Thick / 2f + 0.5f)), new Vector3(1.5f, h + 2f, 1f));
            // The leaves, each hinged at its post and swung away into the King's side.
            Leaf(gates, -1f, w, h);
            Leaf(gates, 1f, w, h);
            Plugin.Log.LogInfo($"[king] the gates stand {at.z:0.#} ahead, open {w}x{h}");
        }

        // One leaf: side -1 is hinged on the left post and reaches right across its half.
        static void Leaf(Transform gates, float side, float w, float h)
        {
            var hinge = new GameObject(side < 0f ? "Leaf Left" : "Leaf Right").transform;
            hinge.SetParent(gates, false);
            hinge.localPosition = new Vector3(side * w / 2f, 0f, Thick / 2f);
            // A positive turn about up carries +x toward -z: the left leaf (reaching +x) turns
            // the negative way to open onto +z, the right one (reaching -x) the positive way.
            hinge.localRotation = Quaternion.Euler(0f, side * Open, 0f);
            Slab(hinge, "Leaf", new Vector3(-side * w / 4f, h / 2f, 0f), new Vector3(w / 2f, h, LeafThick));
            // Bars across it, standing out a little on both faces.
            for (int i = 1; i <= 4; i++)
                Slab(hinge, "Bar", new Vector3(-side * w / 4f, h * i / 5f, 0f), new Vector3(w / 2f, 0.3f, LeafThick + 0.3f));
        }

        // A black box with a collider, of the given size, centred at a local point.
        static void Slab(Transform parent, string name, Vector3 centre, Vector3 size)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = centre;
            go.transform.localScale = size;
            go.AddComponent<MeshFilter>().sharedMesh = Cube();
            go.AddComponent<MeshRenderer>().sharedMaterial = Black();
            go.AddComponent<BoxCollider>();
        }

        // A unit cube round its centre, its faces outward.
        static Mesh Cube()
        {
            if (cube != null) return cube;
            var v = new System.Collections.Generic.List<Vector3>();
            var t = new System.Collections.Generic.List<int>();
            Vector3[] dirs = { Vector3.up, Vector3.down, Vector3.right, Vector3.left, Vector3.forward, Vector3.back };
            foreach (var d in dirs)
            {
                Vector3 a = Mathf.Abs(d.y) > 0.5f ? Vector3.right : Vector3.up;
                Vector3 b = Vector3.Cross(d, a);
                Vector3 c = d * 0.5f;
                int i = v.Count;
                v.Add(c - a * 0.5f - b * 0.5f);
                v.Add(c + a * 0.5f - b * 0.5f);
                v.Add(c + a * 0.5f + b * 0.5f);
                v.Add(c - a * 0.5f + b * 0.5f);
                if (Vector3.Dot(Vector3.Cross(v[i + 1] - v[i], v[i + 2] - v[i]), d) > 0f)
                    t.AddRange(new[] { i, i + 1, i + 2, i, i + 2, i + 3 });
                else
                    t.AddRange(new[] { i, i + 2, i + 1, i, i + 3, i + 2 });
            }
            cube = new Mesh { name = "hnr_king_cube" };
            cube.SetVertices(v);
            cube.SetTriangles(t, 0);
            cube.RecalculateNormals();
            cube.RecalculateBounds();
            return cube;
        }
    }
}
