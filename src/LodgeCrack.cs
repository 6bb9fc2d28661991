using UnityEngine;

namespace HerobrineNotRemoved;

// A crack mark in world space, wrapped onto the struck surface.
public class LodgeCrack : MonoBehaviour
{
    internal const int Stage = 3;
    internal const float Size = 1f;

    private const int Grid = 10;
    private static readonly RaycastHit[] wrapHits = new RaycastHit[16];  // scratch buffer for the wrap's raycasts
    private const float Lift = 0.012f;  // offset off the surface the mark wears
    private const float Reach = 0.35f;  // how far the wrap casts outward to find the curve

    internal static GameObject Create(RaycastHit hit, ENT_Player.Hand hand, int stage = Stage)
    {
        var go = new GameObject("MinerPickaxe_Crack");
        // Set to Ignore Raycast so the mark's own mesh is skipped by the wrap casts, which mask
        // that layer.
        go.layer = LayerMask.NameToLayer("Ignore Raycast");
        var normal = hit.normal.normalized;
        go.transform.position = hit.point;

        // Each crack takes its own roll, so marks on neighbouring surfaces don't read as one tiled pattern.
        go.transform.rotation = Quaternion.LookRotation(-normal,
            Mathf.Abs(Vector3.Dot(normal, Vector3.up)) > 0.9f ? Vector3.forward : Vector3.up) * Quaternion.Euler(0, 0, 90f * Random.Range(0, 4));

        go.AddComponent<MeshFilter>().sharedMesh = Wrap(go.transform, normal, hit.collider);

        var mr = go.AddComponent<MeshRenderer>();
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.receiveShadows = false;
        mr.sharedMaterial = MCEdges.CrackMat(stage);

        go.AddComponent<LodgeCrack>();
        // The surface can move while the mark is alive - follow it.
        var soft = go.AddComponent<UT_SoftParent>();
        try { soft.Initialize(hit.collider.transform); } catch { }
        return go;
    }

    // Builds a grid over the mark and casts each crossing back onto the surface; the mark's own layer is excluded.
    private static Mesh Wrap(Transform t, Vector3 normal, Collider surface)
    {
        int mask = ~(1 << LayerMask.NameToLayer("Ignore Raycast"));
        var verts = new System.Collections.Generic.List<Vector3>();
        var uvs = new System.Collections.Generic.List<Vector2>();
        // One flag per grid crossing: (Grid+1)^2 = 121 for Grid 10.
        var onSolid = new bool[121];

        for (int v = 0; v <= Grid; v++)
        for (int u = 0; u <= Grid; u++)
        {
            float su = u / (float)Grid, sv = v / (float)Grid;
            var world = t.TransformPoint(new Vector3((su - 0.5f) * Size, (sv - 0.5f) * Size, 0));
            var wrapped = world;
            bool hitSurface = false;
            // Casts from Reach above the plane down to 0.35 below it, so surfaces up to that far
            // behind the hit plane are caught.
            int n = Physics.RaycastNonAlloc(world + normal * Reach, -normal, wrapHits, Reach + 0.35f, mask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                var h = wrapHits[i];
                if (h.collider == null) continue;
                // Players, items and handholds are not the surface.
                if (h.collider.GetComponentInParent<ENT_Player>() != null || h.collider.GetComponentInParent<Item_Object>() != null || h.collider.GetComponent<CL_Handhold>() != null) continue;
                // Hits come in no set order, so only a hit nearer than the current best replaces
                // it.
                if (hitSurface && h.distance >= Vector3.Distance(world + normal * Reach, wrapped)) continue;
                wrapped = h.point + h.normal * Lift;
                hitSurface = true;
            }
            // Crossings that hit nothing stay on the flat plane, with no triangles using them.
            onSolid[v * (Grid + 1) + u] = hitSurface;
            verts.Add(t.InverseTransformPoint(wrapped));
            uvs.Add(new Vector2(su, sv));
        }

        // Quads only where all four corners reach the surface.
        var tris = new System.Collections.Generic.List<int>();
        for (int v = 0; v < Grid; v++)
        for (int u = 0; u < Grid; u++)
        {
            int a = v * (Grid + 1) + u, b = a + 1, c = a + Grid + 1, d = c + 1;
            if (!onSolid[a] || !onSolid[b] || !onSolid[c] || !onSolid[d]) continue;
            // Two triangles per cell, wound to face back against the normal toward the viewer.
            tris.AddRange(new[] { a, c, d, a, d, b });
        }

        var mesh = new Mesh { name = "mc_lodge_crack" };
        mesh.SetVertices(verts);
        mesh.SetUVs(0, uvs);
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    private void OnDestroy()
    {
        var mf = GetComponent<MeshFilter>();
        // The mesh is built per crack, so it is destroyed along with the mark.
        if (mf != null && mf.sharedMesh != null) Destroy(mf.sharedMesh);
    }
}
