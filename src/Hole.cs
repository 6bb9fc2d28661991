using UnityEngine;

namespace HerobrineNotRemoved;

/// <summary>
/// A flat mark on a surface: a dark hole, or a ragged scar. It is laid by rays over a grid,
/// each cast from in front of the surface back at it along the normal, so the mesh follows
/// whatever it lands on. Scars fade out after their life; a hole stays until it is closed.
/// </summary>
public class Hole : MonoBehaviour
{
    /// <summary>
    /// One material per kind, made on first use and shared by every mark of that kind.
    /// </summary>
    private static Material holeMat, scarMat;
    /// <summary>
    /// Live scars, oldest first.
    /// </summary>
    private static readonly System.Collections.Generic.List<Hole> scars = new System.Collections.Generic.List<Hole>();
    /// <summary>
    /// One shared buffer for all rays, so a ray reports at most eight hits.
    /// </summary>
    private static readonly RaycastHit[] hits = new RaycastHit[8];

    /// <summary>
    /// The grid has 16 cells a side, so 17x17 = 289 points.
    /// </summary>
    private const int Grid = 16;
    private const float HoleMost = 4f;

    private float size;
    private float closeFor;
    private float life = -1f;
    private float fadeFor = 1.5f;
    private float closing = -1f;
    private Material own;
    private Mesh mesh;
    private Vector2[] flat;
    private Vector2[] uvs;
    private Renderer rend;

    private static Texture2D Make(bool hole)
    {
        var t = new Texture2D(64, 64, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
        var px = new Color32[64 * 64];
        // The seeds are fixed, so every hole texture is the same, and every scar texture is the
        // same.
        var rng = new System.Random(hole ? 7 : 3);
        var torn = new bool[64 * 64];
        // a hole has a raw, ragged edge: a few strong lobes plus jitter on the radius, not one clean circle
        var lobes = hole ? 9 : 7;
        for (int l = 0; l < lobes; l++)
        {
            float ang = (float)(l * System.Math.PI * 2 / lobes + rng.NextDouble() * 0.5);
            float cx = 32, cy = 32;
            // A hole's tears run about 12 to 20 pixels, a scar's about 16 to 27.
            float len = (float)(64 * (hole ? 0.32 : 0.42) * (0.6 + rng.NextDouble() * 0.4));
            for (float s = 0; s < len; s += 0.7f)
            {
                // Each 0.7-pixel step turns by up to 0.25 rad either way, so the tear wanders.
                ang += (float)(rng.NextDouble() - 0.5) * 0.5f;
                cx += Mathf.Cos(ang) * 0.7f; cy += Mathf.Sin(ang) * 0.7f;
                int xi = (int)cx, yi = (int)cy;
                if (xi >= 0 && yi >= 0 && xi < 64 && yi < 64) torn[yi * 64 + xi] = true;
            }
        }
        for (int y = 0; y < 64; y++)
        for (int x = 0; x < 64; x++)
        {
            // The pixel centre is mapped into -1..1 around the middle.
            float fx = (x - 32 + 0.5f) / 32f, fy = (y - 32 + 0.5f) / 32f;
            float r = Mathf.Sqrt(fx * fx + fy * fy);
            float ang = Mathf.Atan2(fy, fx);
            // The edge radius swings between 0.35 and 0.61.
            float rEdge = 0.48f + 0.08f * Mathf.Sin(ang * 5 + 1.3f) + 0.05f * Mathf.Sin(ang * 11);
            Color32 c = new Color32(0, 0, 0, 0);
            if (hole && r < rEdge)
            {
                float g = Mathf.Clamp01(r / rEdge);
                byte v = (byte)(8 + 22 * g * g);              // nothing inside a real hole: empty void, not a face
                c = new Color32(v, v, (byte)(v + 2), 255);
            }
            else if (torn[y * 64 + x] && r < 0.95f)
                c = new Color32(14, 13, 15, (byte)(230 * (1 - r * 0.6f)));
            px[y * 64 + x] = c;
        }
        t.SetPixels32(px);
        t.Apply(false);
        return t;
    }

    private static Material Mat(bool hole)
    {
        if (hole && holeMat != null) return holeMat;
        if (!hole && scarMat != null) return scarMat;
        var m = new Material(Shader.Find("Sprites/Default")) { name = hole ? "John_Hole" : "John_Scar", mainTexture = Make(hole) };
        if (hole) holeMat = m; else scarMat = m;
        return m;
    }

    private static Hole New(Vector3 at, Vector3 n, bool hole, float most)
    {
        at = John.ActPlace(at);
        n = John.ActTurn(n.normalized);
        var go = new GameObject(hole ? "JohnHole" : "JohnScar");
        go.transform.position = at;
        var h = go.AddComponent<Hole>();
        go.AddComponent<MeshFilter>();
        h.rend = go.AddComponent<MeshRenderer>();
        h.rend.sharedMaterial = Mat(hole);
        h.rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        h.rend.receiveShadows = false;
        // The mark is lifted 2 to 2.5 cm off the surface so it draws over it.
        h.Lay(at, n, most, hole ? 0.025f : 0.02f);
        // Hidden until it is given a size. Scar sizes it straight away.
        h.Spread(0f);
        var carrier = John.Carrier();
        // Parented only after laying, keeping its world place.
        if (carrier != null) go.transform.SetParent(carrier, true);
        return h;
    }

    // a grid of points across the surface, each dropped onto it by a ray; cells whose corners
    // all landed, and do not stretch across a step, become the mesh
    private void Lay(Vector3 at, Vector3 n, float most, float lift)
    {
        // Uses world up unless the normal is nearly vertical, where forward gives a usable
        // projection instead.
        var right = Vector3.ProjectOnPlane(Mathf.Abs(n.y) < 0.9f ? Vector3.up : Vector3.forward, n).normalized;
        // A random spin, so repeated marks do not line up.
        right = Quaternion.AngleAxis(UnityEngine.Random.Range(0f, 360f), n) * right;
        var up = Vector3.Cross(n, right);
        int side = Grid + 1;
        int count = side * side;
        var verts = new Vector3[count];
        var landed = new bool[count];
        flat = new Vector2[count];
        uvs = new Vector2[count];
        HerobrineManager.SolidForClimber();
        // Rays start at least 0.6 m in front and reach as far behind. For a hole that is 1.2 m,
        // with a reach of 2.4 m.
        float back = Mathf.Max(0.6f, most * 0.3f);
        float reach = back * 2f;
        bool backfaces = Physics.queriesHitBackfaces;
        // Lets rays that start inside geometry still hit. The old setting comes back even if a
        // cast throws.
        Physics.queriesHitBackfaces = true;
        try
        {
            for (int row = 0; row < side; row++)
            for (int col = 0; col < side; col++)
            {
                int i = row * side + col;
                float x = (col / (float)Grid - 0.5f) * most;
                float y = (row / (float)Grid - 0.5f) * most;
                flat[i] = new Vector2(x, y);
                var from = at + right * x + up * y + n * back;
                landed[i] = Surface(from, -n, reach, n, out RaycastHit hit);
                // Vertices are relative to the mark's place. Points that missed stay flat, and no
                // triangle uses them.
                verts[i] = landed[i] ? hit.point + hit.normal * lift - at : right * x + up * y;
            }
        }
        finally
        {
            Physics.queriesHitBackfaces = backfaces;
        }

        var tris = new System.Collections.Generic.List<int>(Grid * Grid * 6);
        // Two and a half cells. For a hole that is 0.625 m.
        float gap = most / Grid * 2.5f;
        for (int row = 0; row < Grid; row++)
        for (int col = 0; col < Grid; col++)
        {
            int a = row * side + col;
            int b = a + 1;
            int c = a + side;
            int d = c + 1;
            if (!landed[a] || !landed[b] || !landed[c] || !landed[d]) continue;
            // A long diagonal means the cell spans a step or corner, so it is dropped.
            if ((verts[a] - verts[d]).sqrMagnitude > gap * gap) continue;
            if ((verts[b] - verts[c]).sqrMagnitude > gap * gap) continue;
            tris.Add(a); tris.Add(c); tris.Add(b);
            tris.Add(b); tris.Add(c); tris.Add(d);
        }

        mesh = new Mesh { name = "JohnHoleMesh" };
        mesh.vertices = verts;
        mesh.uv = uvs;
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateBounds();
        GetComponent<MeshFilter>().sharedMesh = mesh;
    }

    // the nearest solid surface along the ray, never the climber or John, and only if it faces the mark
    private static bool Surface(Vector3 o, Vector3 d, float reach, Vector3 n, out RaycastHit hit)
    {
        hit = default;
        bool found = false;
        int count = Physics.RaycastNonAlloc(o, d, hits, reach, HerobrineManager.SolidForClimber(), QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; i++)
        {
            var h = hits[i];
            // The hits come unordered, so the nearest is kept.
            if (found && h.distance >= hit.distance) continue;
            var c = h.collider;
            if (c == null || c.GetComponentInParent<ENT_Player>() != null || c.GetComponentInParent<John>() != null) continue;
            hit = h;
            found = true;
        }
        // The surface must face within about 75 degrees of the mark's normal.
        return found && Vector3.Dot(hit.normal, n) > 0.25f;
    }

    // the texture spread to a size across the grid; at nothing it is hidden
    private void Spread(float s)
    {
        if (mesh == null) return;
        // A floor, so s never divides by zero.
        s = Mathf.Max(0.001f, s);
        for (int i = 0; i < flat.Length; i++)
            uvs[i] = new Vector2(0.5f + flat[i].x / s, 0.5f + flat[i].y / s);
        mesh.uv = uvs;
        rend.enabled = s > 0.01f;
    }

    // a hole over a grid four metres across, shown once it is given a size
    internal static Hole Open(Vector3 at, Vector3 n) { return New(at, n, true, HoleMost); }

    // fades out after its life; at most fourteen are kept, the oldest go first
    internal static void Scar(Vector3 at, Vector3 n, float size, float life = 7f)
    {
        // Each scar varies by up to 15% in size.
        size *= UnityEngine.Random.Range(0.85f, 1.15f);
        var h = New(at, n, false, size);
        h.size = size; h.Spread(size); h.life = life;
        scars.Add(h);
        while (scars.Count > 14)
        {
            var old = scars[0]; scars.RemoveAt(0);
            if (old != null) Destroy(old.gameObject);
        }
    }

    /// <summary>
    /// While closing, a new size is only stored. The shrink uses it.
    /// </summary>
    internal void Size(float s) { size = s; if (closing < 0f) Spread(s); }
    internal void Close(float seconds)
    {
        // Unity's null check is true once the object is destroyed.
        if (this == null) return;                         // already destroyed: nothing to close
        // At least 0.05 s, so the division in Update never hits zero.
        closing = 0f; closeFor = Mathf.Max(0.05f, seconds);
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        if (closing >= 0f)
        {
            closing += dt;
            float b = 1f - Mathf.Clamp01(closing / closeFor);
            // Shrinks to 30% of its size while it fades.
            Spread(size * (0.3f + 0.7f * b));
            Fade(b);
            if (closing >= closeFor) Destroy(gameObject);
            return;
        }
        // Holes have no life and stay until closed.
        if (life < 0f) return;
        life -= dt;
        // Fades over the last 1.5 s.
        if (life < fadeFor) Fade(Mathf.Clamp01(life / fadeFor));
        if (life <= 0f) Destroy(gameObject);
    }

    private void Fade(float a)
    {
        var r = GetComponent<Renderer>();
        if (r == null) return;
        // A private copy, made on the first fade, so one mark fading does not fade the rest. It is
        // destroyed with the mark.
        if (own == null) { own = new Material(r.sharedMaterial); r.sharedMaterial = own; }
        own.color = new Color(1, 1, 1, a);
    }

    private void OnDestroy()
    {
        scars.Remove(this);
        if (own != null) Destroy(own);
        if (mesh != null) Destroy(mesh);
    }
}
