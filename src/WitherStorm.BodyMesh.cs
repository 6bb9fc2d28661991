/*
 * Turns cube-model data into per-bone meshes and colliders, animates the pose, and dresses skulls
 * with animated fire. BuildMesh fills each bone's geometry, CubeBox list and mesh bounds, which
 * BuildChains, Sways, SolidFrame and PushOut later read. BuildChains marks tentacle segments and
 * collects the solid bones. PoseReset clears the offsets that Rot, Pos, Scl and Sways accumulate,
 * and PoseApply writes them to transforms but skips chain segments; Tentacles sets those directly
 * and pushes them off solid bones through MeetBody and PushOut. Skull assets are static and
 * shared, so one material swap in FireFrame animates every skull.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace HerobrineNotRemoved
{
    public partial class WitherStorm : MonoBehaviour
    {
        /// <summary>
        /// Emits four vertices and two triangles per visible face, groups triangles into sub-meshes
        /// by texture and glow, and records a CubeBox per cube and a FaceRec per face on the bone.
        /// cubes must hold at least one entry, because the first cube's origin is read before the
        /// loop.
        /// </summary>
        private void BuildMesh(Bone b, WSGroupData g, List<WSCubeData> cubes, Texture2D[] tex, Dictionary<int, Material> matCache)
        {
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var subs = new Dictionary<int, List<int>>();
            var subMats = new List<Material>();
            var order = new List<int>();

            var go0 = V(g.origin);
            var P = new Vector3[4];
            var U = new Vector2[4];
            b.hasCube = true;
            // Kept relative to the group origin. BuildChains uses it as a segment's direction and,
            // doubled, as the last segment's tip.
            b.firstCubeOrigin = V(cubes[0].origin) - go0;

            // Every cube of an eye bone glows; sub-meshes are keyed by (texture, glow).
            bool stormEye = b.name != null && b.name.EndsWith("_eye");

            foreach (var c in cubes)
            {
                // A cube glows if it is flagged itself or if its bone is an eye.
                bool glow = c.glow || stormEye;

                // Zero-sized boxes are clamped to a minimal thickness.
                float ax = c.from[0], ay = c.from[1], az = c.from[2];
                // Example: from.x 2 and to.x 2 give bx 2.001, so the box and its faces keep a
                // nonzero extent.
                float bx = Mathf.Max(c.to[0], ax + 1e-3f), by = Mathf.Max(c.to[1], ay + 1e-3f), bz = Mathf.Max(c.to[2], az + 1e-3f);
                var cubeRot = RotZYX(c.rotation[0], c.rotation[1], c.rotation[2]);
                var origin = V(c.origin);
                // Corners rotate about the cube's origin, then shift into bone-local space.
                Vector3 P1(float cx, float cy, float cz) => cubeRot * (V(cx, cy, cz) - origin) + origin - go0;
                var half = new Vector3(bx - ax, by - ay, bz - az) / 2;
                // The box midpoint goes through the same rotate-and-shift as P1, so it matches the
                // corners.
                var centre = cubeRot * (V((ax + bx) / 2, (ay + by) / 2, (az + bz) / 2) - origin) + origin - go0;
                // The bounding radius gets 0.6 of margin on top of the half-size diagonal.
                b.boxes.Add(new CubeBox { c = centre, h = half, q = cubeRot, qi = Quaternion.Inverse(cubeRot), r2 = (half.magnitude + 0.6f) * (half.magnitude + 0.6f) });

                // A null face or a negative texture index produces no geometry and no FaceRec.
                for (int side = 0; side < 6; side++)
                {
                    var f = c.faces[side];
                    if (f == null || f.tex < 0) continue;

                    switch (side)
                    {
                        // In every case P0 and P1 share one edge and P2 and P3 the opposite edge,
                        // pairing with U0 and U1 at vA and U2 and U3 at vB.
                        case 0: P[0] = P1(bx, by, bz); P[1] = P1(bx, by, az); P[2] = P1(bx, ay, bz); P[3] = P1(bx, ay, az); break;
                        case 1: P[0] = P1(ax, by, az); P[1] = P1(ax, by, bz); P[2] = P1(ax, ay, az); P[3] = P1(ax, ay, bz); break;
                        case 2: P[0] = P1(ax, by, az); P[1] = P1(bx, by, az); P[2] = P1(ax, by, bz); P[3] = P1(bx, by, bz); break;
                        case 3: P[0] = P1(ax, ay, bz); P[1] = P1(bx, ay, bz); P[2] = P1(ax, ay, az); P[3] = P1(bx, ay, az); break;
                        case 4: P[0] = P1(ax, by, bz); P[1] = P1(bx, by, bz); P[2] = P1(ax, ay, bz); P[3] = P1(bx, ay, bz); break;
                        default: P[0] = P1(bx, by, az); P[1] = P1(ax, by, az); P[2] = P1(bx, ay, az); P[3] = P1(ax, ay, az); break;
                    }

                    // This is the face normal turned with the cube. It is used for the inset and
                    // the winding test below.
                    var dir = cubeRot * V(FaceNormal[side].x, FaceNormal[side].y, FaceNormal[side].z);
                    // All four corners move against dir by the same amount, so the quad stays flat
                    // and keeps its size.
                    if (f.inset != 0) for (int i = 0; i < 4; i++) P[i] -= dir * f.inset; // offset along the cube normal

                    // Top-left UV origin flipped to Unity's bottom-left.
                    float uA = f.uv[0], vA = f.uv[1], uB = f.uv[2], vB = f.uv[3];
                    // Example: uv (0.25, 0.5, 0.5, 0.75) gives U0 (0.25, 0.5), U1 (0.5, 0.5), U2
                    // (0.25, 0.25) and U3 (0.5, 0.25).
                    U[0] = new Vector2(uA, 1 - vA);
                    U[1] = new Vector2(uB, 1 - vA);
                    U[2] = new Vector2(uA, 1 - vB);
                    U[3] = new Vector2(uB, 1 - vB);

                    // UV rotation in 90 degree steps
                    var perm = UvOrder[((f.rot / 90) % 4 + 4) % 4];

                    // Key example: texture 3 gives 6 when plain and 7 when glowing, so the two
                    // never share a sub-mesh or material.
                    int key = f.tex * 2 + (glow ? 1 : 0);
                    // order keeps keys in first-seen order, and a key's position there is its
                    // sub-mesh index. subMats is appended in step, so material i matches sub-mesh
                    // i. MatFor runs once per key per bone.
                    if (!subs.TryGetValue(key, out var idx)) { subs[key] = idx = new List<int>(); order.Add(key); subMats.Add(MatFor(f.tex, glow, tex, matCache)); }

                    // o is this face's first vertex index. Faces share no vertices.
                    int o = verts.Count;
                    // U[perm[v]] pairs corner v with a rotated UV. rot/90 is wrapped into 0..3
                    // even for negative rot: -90 gives ((-1)%4+4)%4 = 3, the same as 270.
                    for (int v = 0; v < 4; v++) { verts.Add(P[v]); uvs.Add(U[perm[v]]); }

                    // Winding chosen so the triangles face along the face normal.
                    bool outside = Vector3.Dot(Vector3.Cross(P[1] - P[0], P[3] - P[0]), dir) > 0;
                    // The normal of edges P0-P1 and P0-P3 is compared with dir. When they
                    // disagree, both triangles are emitted in reverse order, and front records
                    // which case was used.
                    if (outside) idx.AddRange(new[] { o, o + 1, o + 3, o, o + 3, o + 2 });
                    else idx.AddRange(new[] { o, o + 3, o + 1, o, o + 2, o + 3 });

                    // Texture size is in pixels, or 16 by 16 when the slot is null. nS and nT are
                    // the pixel lengths of the face's two UV edges, rounded and held to 1..64; a
                    // 0.25 edge on a 64-pixel texture gives 16.
                    var ts = new Vector2(tex[f.tex] != null ? tex[f.tex].width : 16f, tex[f.tex] != null ? tex[f.tex].height : 16f);
                    var uv0 = U[perm[0]]; var uv1 = U[perm[1]]; var uv2 = U[perm[2]];
                    // sub repeats the index that key has in order, which is the sub-mesh the
                    // face's triangles went to.
                    b.faces.Add(new FaceRec
                    {
                        p0 = P[0], p1 = P[1], p2 = P[2], p3 = P[3],
                        t0 = uv0, t1 = uv1, t2 = uv2, t3 = U[perm[3]],
                        sub = order.IndexOf(key), front = outside,
                        nS = Mathf.Clamp(Mathf.RoundToInt(Vector2.Scale(uv1 - uv0, ts).magnitude), 1, 64),
                        nT = Mathf.Clamp(Mathf.RoundToInt(Vector2.Scale(uv2 - uv0, ts).magnitude), 1, 64)
                    });
                }
            }

            var mesh = new Mesh { name = "WitherStorm_" + g.name };
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            // The sub-mesh count is set before SetTriangles, so every index i is valid.
            mesh.subMeshCount = order.Count;
            for (int i = 0; i < order.Count; i++) mesh.SetTriangles(subs[order[i]], i);
            // Normals come out flat because no vertex is shared between faces.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            // b.verts keeps the same list that was handed to the mesh.
            b.verts = verts;
            b.meshObj = mesh;
            b.subCount = order.Count;

            // SetParent with false leaves the child at identity local transform under b.t, so mesh
            // coordinates are the bone's local coordinates.
            var mo = new GameObject(g.name + "_mesh") { layer = 0 };
            mo.transform.SetParent(b.t, false);
            b.filter = mo.AddComponent<MeshFilter>();
            b.filter.sharedMesh = mesh;
            var mr = mo.AddComponent<MeshRenderer>();
            mr.sharedMaterials = subMats.ToArray();
            b.mesh = mr;

            // Limbs get one box each around their mesh bounds.
            if (g.name.StartsWith("tentacle") || g.name.StartsWith("tumour_stub"))
            {
                // Each axis of the box is at least 1.5, even for a thin limb mesh. The collider
                // goes on both the general list and the limb list.
                var col = mo.AddComponent<BoxCollider>();
                col.center = mesh.bounds.center;
                col.size = Vector3.Max(mesh.bounds.size, Vector3.one * 1.5f);
                b.col = col;
                colliders.Add(col); limbColliders.Add(col);
            }
            else
            {
                // Every other bone gets body boxes derived from its CubeBox list.
                BodyColliders(b, mo);
            }
            // These are the bone-local centre and radius of the whole mesh. The lurch term in
            // Sways and the solid-body tests in SolidFrame and PushOut read them.
            b.boxCentre = mesh.bounds.center;
            b.boxRadius = mesh.bounds.extents.magnitude;
        }

        /// <summary>
        /// Body colliders: rotated cubes get their own box; axis-aligned cubes are voxelised on a unit grid and
        /// merged greedily into as few boxes as possible.
        /// </summary>
        private void BodyColliders(Bone b, GameObject mo)
        {
            var aligned = new List<CubeBox>();
            foreach (var box in b.boxes)
            {
                // A box within 0.01 degrees of identity counts as aligned. Any other box gets a
                // child object carrying the cube's position and rotation, with a collider of full
                // size h*2 at its centre.
                if (Quaternion.Angle(box.q, Quaternion.identity) <= 0.01f) { aligned.Add(box); continue; }
                var go = new GameObject("box");
                go.transform.SetParent(mo.transform, false);
                go.transform.localPosition = box.c;
                go.transform.localRotation = box.q;
                AddBodyBox(go, Vector3.zero, box.h * 2);
            }
            // With no aligned boxes the grid bounds would stay infinite, so the method stops here.
            if (aligned.Count == 0) return;

            var min = Vector3.positiveInfinity;
            var max = Vector3.negativeInfinity;
            foreach (var box in aligned)
            {
                min = Vector3.Min(min, box.c - box.h);
                max = Vector3.Max(max, box.c + box.h);
            }
            // The grid origin is floored and the cell counts rounded up: min.x -2.5 and max.x 3.2
            // give origin -3 and 7 cells.
            var grid0 = new Vector3(Mathf.Floor(min.x), Mathf.Floor(min.y), Mathf.Floor(min.z));
            int nx = Mathf.CeilToInt(max.x - grid0.x), ny = Mathf.CeilToInt(max.y - grid0.y), nz = Mathf.CeilToInt(max.z - grid0.z);
            var filled = new bool[nx, ny, nz];

            foreach (var box in aligned)
            {
                var lo = box.c - box.h - grid0;
                var hi = box.c + box.h - grid0;
                // Box edges snap to the nearest cell boundary, and each box fills at least one
                // cell. lo.x 0.3 and hi.x 2.7 fill cells 0 to 2, while lo.x 1.2 and hi.x 1.4 round
                // to the same boundary and still fill cell 1.
                int x0 = Mathf.Clamp(Mathf.RoundToInt(lo.x), 0, nx - 1), x1 = Mathf.Clamp(Mathf.Max(x0 + 1, Mathf.RoundToInt(hi.x)), 1, nx);
                int y0 = Mathf.Clamp(Mathf.RoundToInt(lo.y), 0, ny - 1), y1 = Mathf.Clamp(Mathf.Max(y0 + 1, Mathf.RoundToInt(hi.y)), 1, ny);
                int z0 = Mathf.Clamp(Mathf.RoundToInt(lo.z), 0, nz - 1), z1 = Mathf.Clamp(Mathf.Max(z0 + 1, Mathf.RoundToInt(hi.z)), 1, nz);
                for (int x = x0; x < x1; x++)
                    for (int y = y0; y < y1; y++)
                        for (int z = z0; z < z1; z++)
                            filled[x, y, z] = true;
            }

            // Greedy merge in y, z, x order. From each filled cell it grows a run along x, extends
            // in z while the whole x run is filled, then extends in y while the whole x-z
            // rectangle is filled.
            for (int y = 0; y < ny; y++)
            {
                for (int z = 0; z < nz; z++)
                {
                    for (int x = 0; x < nx; x++)
                    {
                        if (!filled[x, y, z]) continue;
                        int xEnd = x;
                        while (xEnd + 1 < nx && filled[xEnd + 1, y, z]) xEnd++;
                        int zEnd = z;
                        while (zEnd + 1 < nz && Row(filled, x, xEnd, y, zEnd + 1)) zEnd++;
                        int yEnd = y;
                        while (yEnd + 1 < ny && Slab(filled, x, xEnd, yEnd + 1, z, zEnd)) yEnd++;

                        // Cleared cells cannot start or join another box, so merged boxes never
                        // overlap.
                        for (int cx = x; cx <= xEnd; cx++)
                            for (int cy = y; cy <= yEnd; cy++)
                                for (int cz = z; cz <= zEnd; cz++)
                                    filled[cx, cy, cz] = false;

                        // Cell corners go back into mo's local space; a run of cells 0..2 spans
                        // from grid0 to grid0 + 3 on that axis.
                        var lo = grid0 + new Vector3(x, y, z);
                        var hi = grid0 + new Vector3(xEnd + 1, yEnd + 1, zEnd + 1);
                        AddBodyBox(mo, (lo + hi) / 2, hi - lo);
                    }
                }
            }
        }

        /// <summary>
        /// True only if every cell from x0 to x1 inclusive at (y, z) is filled.
        /// </summary>
        private static bool Row(bool[,,] f, int x0, int x1, int y, int z)
        {
            for (int x = x0; x <= x1; x++) if (!f[x, y, z]) return false;
            return true;
        }

        /// <summary>
        /// Applies Row over z0..z1 inclusive for one y layer.
        /// </summary>
        private static bool Slab(bool[,,] f, int x0, int x1, int y, int z0, int z1)
        {
            for (int z = z0; z <= z1; z++) if (!Row(f, x0, x1, y, z)) return false;
            return true;
        }

        /// <summary>
        /// host is either the mesh object or a rotated child. Each box is registered in both
        /// colliders and bodyColliders.
        /// </summary>
        private void AddBodyBox(GameObject host, Vector3 centre, Vector3 size)
        {
            var col = host.AddComponent<BoxCollider>();
            col.center = centre;
            col.size = size;
            colliders.Add(col);
            bodyColliders.Add(col);
        }

        /// <summary>Clears every bone's pose offsets before the frame's pose is accumulated.</summary>
        private void PoseReset()
        {
            // Zero is the identity for the additive r and p, and one is the identity for the
            // multiplied s.
            foreach (var b in bones) { b.r = Vector3.zero; b.p = Vector3.zero; b.s = Vector3.one; }
        }

        /// <summary>
        /// Rotation and position offsets add up over calls. When B gives null, nothing changes.
        /// </summary>
        private void Rot(string n, float x, float y = 0, float z = 0) { var b = B(n); if (b != null) b.r += new Vector3(x, y, z); }
        private void Pos(string n, float x, float y = 0, float z = 0) { var b = B(n); if (b != null) b.p += new Vector3(x, y, z); }
        /// <summary>
        /// Scale multiplies per axis, so two calls with 2 give 4.
        /// </summary>
        private void Scl(string n, float x, float y, float z) { var b = B(n); if (b != null) b.s = Vector3.Scale(b.s, new Vector3(x, y, z)); }

        // Limbs and heads sway as damped springs that lag behind their parent's rotation and the acceleration of their box.
        private static Sway S(string n, float freq, float damp, float max, float lurch)
            => new Sway { name = n, k = freq * freq, c = 2f * damp * freq, max = max, lurch = lurch };

        /// <summary>
        /// Binds each sway to its bone by name. A missing bone leaves b null, and Sways skips that
        /// entry.
        /// </summary>
        private void BuildSways()
        {
            sways = new[] {
                S("leg_right", 4.6f, 0.32f, 24, 0.45f), S("leg_left", 4.2f, 0.28f, 24, 0.5f), S("arm_left", 5.4f, 0.34f, 20, 0.4f),
                S("head_main", 6.2f, 0.42f, 8f, 0.25f), S("main_all_head", 9f, 0.38f, 9, 0.15f),
                S("side_neck", 5.4f, 0.4f, 8f, 0.25f), S("side_all_head", 8.2f, 0.36f, 9, 0.15f),
            };
            foreach (var s in sways) s.b = B(s.name);
        }

        private void Sways(float dt)
        {
            if (sways == null || dt <= 0) return;
            foreach (var s in sways)
            {
                // A bone without a parent has no rest frame to lag behind.
                var b = s.b; if (b == null || b.t.parent == null) continue;
                // prq is the world orientation the bone would have at rest; s.f is the simulated
                // orientation that trails it.
                var prq = b.t.parent.rotation * b.q0;
                var pth = b.t.position;
                // The first call only seeds orientation and position, so no velocity spike
                // appears.
                if (!s.started) { s.started = true; s.f = prq; s.lastP = pth; continue; }

                // Smoothed velocity and acceleration of the bone's pivot.
                var v = (pth - s.lastP) / dt; s.lastP = pth;
                // Acceleration is measured against the previous smoothed velocity and capped at
                // length 40. Velocity then takes half of each new sample, and acceleration a
                // quarter.
                var aA = Vector3.ClampMagnitude((v - s.vP) / dt, 40f);
                s.vP = Vector3.Lerp(s.vP, v, 0.5f);
                s.aP = Vector3.Lerp(s.aP, aA, 0.25f);

                (prq * Quaternion.Inverse(s.f)).ToAngleAxis(out var deg, out var axA);
                // The angle is wrapped to the short way round, so wTh is the rotation from f to
                // prq as axis times radians. The NaN check catches an undefined axis.
                if (deg > 180) deg -= 360;
                var wTh = float.IsNaN(axA.x) ? Vector3.zero : axA * (deg * Mathf.Deg2Rad);

                // Lurch is taken at the attached box, not the bone pivot.
                var rel = b.t.TransformVector(b.boxCentre);
                // Lurch torque is the cross of the box direction with the reversed acceleration,
                // divided by the arm length. The length has a floor of 0.3 so short arms don't
                // blow up.
                var bulk = rel.sqrMagnitude > 1e-6f ? Vector3.Cross(rel.normalized, -s.aP) / Mathf.Max(0.3f, rel.magnitude) * s.lurch : Vector3.zero;

                // Semi-implicit Euler: k pulls toward rest, c damps angular velocity, and bulk
                // adds the lurch; f then turns by |w|·dt about w. S sets k to freq squared and c
                // to 2·damp·freq, so leg_right gets k 21.16 and c 2.944.
                s.w += (wTh * s.k - s.w * s.c + bulk) * dt;
                float dTh = s.w.magnitude * dt;
                if (dTh > 1e-6f) s.f = Quaternion.AngleAxis(dTh * Mathf.Rad2Deg, s.w / s.w.magnitude) * s.f;

                // Offset relative to the rest frame, clamped to the limb's maximum angle and added to the local Euler pose.
                var Jq = Quaternion.Inverse(prq) * s.f;
                // Jq is f measured in the rest frame, so jp is an axis in that frame.
                Jq.ToAngleAxis(out var dA, out var jp);
                if (dA > 180) dA -= 360;
                if (float.IsNaN(jp.x) || Mathf.Abs(dA) < 1e-3f) continue;
                // Past max degrees, f is pinned at the limit on the same axis and half the angular
                // velocity is dropped.
                if (Mathf.Abs(dA) > s.max)
                {
                    dA = Mathf.Sign(dA) * s.max;
                    s.f = prq * Quaternion.AngleAxis(dA, jp);
                    s.w *= 0.5f;
                }

                // Axis times degrees is added to the Euler offset with x and y negated; PoseApply
                // then turns b.r into the local rotation.
                var jv = jp * dA;
                b.r += new Vector3(-jv.x, -jv.y, jv.z);
            }
        }

        private void PoseApply()
        {
            foreach (var b in bones)
            {
                if (b.chainSeg) continue; // chain segments are driven by Tentacles
                // Rest rotation q0 times the accumulated offset. Chain segments, skipped above,
                // keep what Tentacles set.
                b.t.localRotation = b.q0 * RotZYX(b.r.x, b.r.y, b.r.z);
                b.t.localPosition = b.p0 + V(b.p.x, b.p.y, b.p.z);
                // Rest scale times the multiplied factor.
                b.t.localScale = Vector3.Scale(b.s0, b.s);
            }
        }

        private void BuildChains()
        {
            // A fixed seed makes each run draw the same phases and rates for the chains, in bone
            // order.
            var rnd = new System.Random(91);
            float R() => (float)rnd.NextDouble();

            foreach (var root in bones)
            {
                bool stub = root.name == "tumour_stub_root";
                // Chains start at tumour_stub_root or at any tentacle_..._root bone.
                if (!stub && !(root.name.StartsWith("tentacle_") && root.name.EndsWith("_root"))) continue;

                var ch = new Chain { root = root, stub = stub };
                var b = root;
                // Only the first child is followed at each step. Every bone on that path becomes a
                // segment, which PoseApply and the solid list exclude.
                while (b.kids.Count > 0) { b = b.kids[0]; b.chainSeg = true; ch.segs.Add(b); }
                if (ch.segs.Count == 0) continue;

                // If the first cube sits on its pivot, the next segment's pivot gives the direction.
                var d0 = ch.segs[0].firstCubeOrigin;
                if (d0.sqrMagnitude < 1e-6f && ch.segs.Count > 1) d0 = ch.segs[1].p0;
                ch.d0 = d0.normalized;

                // Crossing d0 with the z axis, with z mirrored before and after, gives a sideways
                // axis that Tentacles twists about.
                var lat = Vector3.Cross(new Vector3(ch.d0.x, ch.d0.y, -ch.d0.z), Vector3.forward).normalized;
                ch.outAxis = new Vector3(lat.x, lat.y, -lat.z);

                // Phases fall in 0..6.28, the wave rate in 1.25..1.85 and the wander rate in
                // 0.32..0.52. The stub moves at 0.45 of a tentacle's amplitude.
                ch.ph = R() * 6.28f; ch.ph2 = R() * 6.28f;
                ch.f = 1.25f + R() * 0.6f; ch.f2 = 0.32f + R() * 0.2f;
                ch.amp = stub ? 0.45f : 1f;
                ch.tip = new Vector3[ch.segs.Count];
                // tip[i] is the contact test point in segment i's local frame. It is the next
                // segment's pivot, or twice the first cube origin for the last segment.
                for (int i = 0; i < ch.segs.Count; i++)
                    ch.tip[i] = i + 1 < ch.segs.Count ? ch.segs[i + 1].p0 : ch.segs[i].firstCubeOrigin * 2;
                ch.skip = stub ? root.parent : null; // the stub may touch its own parent
                chains.Add(ch);
            }

            // solid holds every cube-bearing bone that is not a segment. Those with a segment
            // among their ancestors move with a tentacle, so they are flagged underSeg and tested
            // live instead of cached.
            foreach (var b in bones)
            {
                if (!b.hasCube || b.chainSeg) continue;
                for (var p = b.parent; p != null; p = p.parent) if (p.chainSeg) { b.underSeg = true; break; }
                solid.Add(b);
            }
        }

        /// <summary>
        /// Caches, once per frame, the world-space test circle of every solid bone that is not nested under a
        /// chain segment; those under a segment are tested live in PushOut.
        /// </summary>
        private void SolidFrame()
        {
            for (int i = 0; i < solid.Count; i++)
            {
                var b = solid[i];
                if (b.underSeg) continue;
                b.frameOn = b.t.gameObject.activeInHierarchy;
                if (!b.frameOn) continue;
                // Reach is the mesh radius plus the 0.6 push-out margin, scaled by the x component
                // of lossy scale: boxRadius 2 at scale 0.5 gives 1.3, or 1.69 squared.
                float r = (b.boxRadius + 0.6f) * b.t.lossyScale.x;
                b.frameReach2 = r * r;
                b.frameC = b.t.TransformPoint(b.boxCentre);
            }
        }

        /// <summary>Root velocity recorded at or before time t, so later segments trail the body's motion.</summary>
        private Vector3 VelAt(float t)
        {
            if (velHist.Count == 0) return Vector3.zero;
            // Scans newest first and returns the latest entry at or before t. A t older than every
            // entry gets the oldest one.
            for (int i = velHist.Count - 1; i >= 0; i--) if (velHist[i].Item1 <= t) return velHist[i].Item2;
            return velHist[0].Item2;
        }

        /// <summary>
        /// Animates every chain: a wave along the segments, a slow lateral wander and curl, plus a small turn
        /// of each segment toward an inertial target (trailing velocity, flare, impulse, a little gravity).
        /// Segments past the first are pushed off solid body parts.
        /// </summary>
        private void Tentacles(float t, float flare, float curl, Vector3 impulse)
        {
            // Refreshes the cached solid data before any segment is pushed.
            SolidFrame();
            var p = lean.position;
            foreach (var ch in chains)
            {
                // armQ carries the world rotation of the current segment's parent down the chain,
                // starting from the root.
                var armQ = ch.root.t.rotation;
                var toward = (ch.root.t.position - p).normalized;

                int n = ch.segs.Count;
                for (int i = 0; i < n; i++)
                {
                    var s = ch.segs[i];
                    // k runs from 0 to 1 from first to last segment; Max keeps a one-segment chain
                    // at k 0.
                    float k = (float)i / Mathf.Max(1, n - 1);
                    float amp = ch.amp * Mathf.Deg2Rad;
                    // The wave travels along the chain with a 0.55 rad lag per segment. Its
                    // amplitude grows from 2.5 to 8 degrees, times ch.amp.
                    float inAng  = amp * (2.5f + 5.5f * k) * Mathf.Sin(t * ch.f * Mathf.PI - i * 0.55f + ch.ph);
                    // Only the first two segments wander strongly; the rest tilt a little.
                    float outAng = amp * (i < 2 ? 4f : 1.5f) * Mathf.Sin(t * ch.f2 * 6.28f + ch.ph2)
                                 + curl * (i > 0 ? 6f : 4f) * Mathf.Deg2Rad * (ch.stub ? 0.5f : 1);
                    // Twist about outAxis at 0.37 of the wave rate, from 1.5 to 4.5 degrees times
                    // ch.amp.
                    var ax = amp * (1.5f + 3 * k) * Mathf.Sin(t * ch.f * 6.28f * 0.37f - i * 0.4f + ch.ph2);

                    // Rest rotation first, then the wave and wander about local z, then the twist
                    // about outAxis.
                    var q = s.q0 * Quaternion.AngleAxis((inAng + outAng) * Mathf.Rad2Deg, Vector3.forward)
                                 * Quaternion.AngleAxis(-ax * Mathf.Rad2Deg, ch.outAxis);

                    // Later segments see older root velocity: segment 2 reads 0.14 s back.
                    // Reversed velocity, flare, impulse and a 0.35 downward pull are summed in
                    // world space.
                    var aim = -VelAt(t - 0.05f - i * 0.045f) + toward * (flare * 3f) + impulse + new Vector3(0, -0.35f, 0);
                    // The aim moves into the parent's frame so it can be compared with the segment
                    // direction q·d0.
                    var localTo = Quaternion.Inverse(armQ) * aim;
                    var cross = Vector3.Cross(q * ch.d0, localTo);
                    float crossLength = cross.magnitude;
                    // The cross length grows with both the angle and the aim's length. The turn is
                    // that length times s2, capped at 0.5 rad, so s2 0.1 and length 2 turn by 0.2
                    // rad.
                    if (crossLength > 1e-5f)
                    {
                        float s2 = (i == 0 ? 0.035f : 0.1f) * (ch.stub ? 0.6f : 1);
                        q = Quaternion.AngleAxis(Mathf.Min(0.5f, s2 * crossLength) * Mathf.Rad2Deg, cross / crossLength) * q;
                    }
                    s.t.localRotation = q;

                    // MeetBody may re-aim the segment, so the resulting local rotation feeds armQ.
                    // The first segment is never pushed.
                    if (i > 0) q = MeetBody(ch, i, s);
                    armQ *= q;
                }
            }
        }

        /// <summary>Re-aims one segment so its tip is pushed out of any solid body part.</summary>
        private Quaternion MeetBody(Chain ch, int i, Bone s)
        {
            for (int pass = 0; pass < 2; pass++) // a second pass catches a part the first swing moved into
            {
                // Pivot and tip are reread each pass because the previous swing moved the segment.
                var piv = s.t.position;
                var tip = s.t.TransformPoint(ch.tip[i]);
                if (!PushOut(tip, ch.skip, out var q)) break;

                var want = tip - piv;
                var got = q - piv;
                // Near-zero vectors give no direction to turn between, so the loop stops.
                if (want.sqrMagnitude < 1e-8f || got.sqrMagnitude < 1e-8f) break;
                // The world rotation turns the tip toward the pushed point. The segment's length
                // is unchanged, so the tip lands on that ray and not exactly on the point.
                s.t.rotation = Quaternion.FromToRotation(want, got) * s.t.rotation;
            }
            return s.t.localRotation;
        }

        /// <summary>
        /// Pushes a point out of every solid cube it lies in (plus 0.6 of margin), along the axis of least
        /// penetration; the skip bone is ignored. Returns whether anything was hit.
        /// </summary>
        private bool PushOut(Vector3 p, Bone skip, out Vector3 pushed)
        {
            pushed = p;
            bool hit = false;
            for (int i = 0; i < solid.Count; i++)
            {
                var b = solid[i];
                // Bones nested under a segment are tested live, and the others use the SolidFrame
                // cache. Both reject by bounding sphere first.
                if (b == skip) continue;
                if (b.underSeg)
                {
                    if (!b.t.gameObject.activeInHierarchy) continue;
                    var r1 = (b.boxRadius + 0.6f) * b.t.lossyScale.x;
                    if ((b.t.TransformPoint(b.boxCentre) - pushed).sqrMagnitude > r1 * r1) continue;
                }
                else if (!b.frameOn) continue;
                else if ((b.frameC - pushed).sqrMagnitude > b.frameReach2) continue;

                // Boxes are stored in the bone's local frame, so the point moves there.
                var lp = b.t.InverseTransformPoint(pushed);
                for (int k = 0; k < b.boxes.Count; k++)
                {
                    var bx = b.boxes[k];
                    // Cheap sphere reject using the r2 that BuildMesh stored.
                    if ((lp - bx.c).sqrMagnitude > bx.r2) continue;
                    // d is the point in the box's unrotated frame. dx, dy and dz measure how far
                    // inside the box, grown by 0.6, it lies on each axis.
                    var d = bx.qi * (lp - bx.c);
                    float dx = bx.h.x + 0.6f - Mathf.Abs(d.x), dy = bx.h.y + 0.6f - Mathf.Abs(d.y), dz = bx.h.z + 0.6f - Mathf.Abs(d.z);
                    if (dx <= 0 || dy <= 0 || dz <= 0) continue;
                    // Moves to the grown face on the axis of least depth, on d's side, or the
                    // positive side when d is 0. Example: h (1, 2, 3) and d (0.5, 0.1, 0.2) give
                    // dx 1.1, dy 2.5 and dz 3.4, so d.x becomes 1.6.
                    if (dx <= dy && dx <= dz) d.x = Mathf.Sign(d.x == 0 ? 1 : d.x) * (bx.h.x + 0.6f);
                    else if (dy <= dz) d.y = Mathf.Sign(d.y == 0 ? 1 : d.y) * (bx.h.y + 0.6f);
                    else d.z = Mathf.Sign(d.z == 0 ? 1 : d.z) * (bx.h.z + 0.6f);
                    // Both lp and pushed are updated, so later boxes and bones test the already
                    // moved point.
                    lp = bx.q * d + bx.c;
                    pushed = b.t.TransformPoint(lp);
                    hit = true;
                }
            }
            return hit;
        }

        // ---- the skulls themselves ---------------------------------------------------------------------------------

        /// <summary>Loads the skull and flame meshes, the fire frames and the materials once.</summary>
        private static void LoadSkull()
        {
            // Returns at once after a full load. If any step fails, skullMat stays null and the
            // next call tries again.
            if (skullMat != null) return;
            SkullFile d;
            try { d = JsonConvert.DeserializeObject<SkullFile>(File.ReadAllText(Path.Combine(Dir, "skull_mesh.json"))); }
            catch (Exception e) { Plugin.Log.LogWarning("[storm] skull_mesh.json: " + e.Message + " - no skulls"); return; }

            var frames = new List<Texture2D>();
            // At least frame 0 is tried. Missing frame files are skipped, and the frames found are
            // packed together.
            for (int i = 0; i < Mathf.Max(1, d.frames); i++)
            {
                var fr = MinerPickaxe.Load(Path.Combine(Dir, $"skull_fire_{i}.png"));
                if (fr != null) frames.Add(fr);
            }
            if (frames.Count == 0 || d.skull == null || d.flames == null) { Plugin.Log.LogWarning("[storm] no skull_fire_0.png: no skulls"); return; }
            fireFrames = frames.ToArray();
            // Meshes and the flame offset are stored before skull.png is checked; without that
            // texture, skullMat stays null and DressSkull returns null.
            skullMesh = SkullMesh(d.skull, "hnr_storm_skull");
            flamesMesh = SkullMesh(d.flames, "hnr_storm_skull_flames");
            flamesAt = d.flamesAt;

            var tex = MinerPickaxe.Load(Path.Combine(Dir, "skull.png"));
            if (tex == null) { Plugin.Log.LogWarning("[storm] no skull.png: no skulls"); return; }
            // Both materials copy MCItems.WorldMat. The skull's emission is black, while the
            // fire's emission follows its frame in FireFrame.
            skullMat = new Material(MCItems.WorldMat) { name = "hnr_storm_skull", mainTexture = tex };
            if (skullMat.HasProperty("_Emission")) skullMat.SetTexture("_Emission", Texture2D.blackTexture);
            if (skullMat.HasProperty("_DitherAmount")) skullMat.SetFloat("_DitherAmount", 0.12f);
            fireMat = new Material(MCItems.WorldMat) { name = "hnr_storm_skull_fire" };
            if (fireMat.HasProperty("_DitherAmount")) fireMat.SetFloat("_DitherAmount", 0.12f);
            fireFrame = -1; // forces the first frame to be applied
            FireFrame();
        }

        /// <summary>Adds the skull and its flames under t; returns the flames' transform, or null without assets.</summary>
        internal static Transform DressSkull(Transform t)
        {
            LoadSkull();
            if (skullMat == null || fireFrames == null) return null;

            // Skull and flames copy the host's layer and share one mesh and material with every
            // other skull.
            var skull = new GameObject("skull") { layer = t.gameObject.layer };
            skull.transform.SetParent(t, false);
            skull.AddComponent<MeshFilter>().sharedMesh = skullMesh;
            skull.AddComponent<MeshRenderer>().sharedMaterial = skullMat;

            var flames = new GameObject("flames") { layer = t.gameObject.layer };
            flames.transform.SetParent(t, false);
            // The flames sit flamesAt along the host's local z.
            flames.transform.localPosition = new Vector3(0, 0, flamesAt);
            flames.AddComponent<MeshFilter>().sharedMesh = flamesMesh;
            flames.AddComponent<MeshRenderer>().sharedMaterial = fireMat;
            return flames.transform;
        }

        internal static void SkullFire()
        {
            // FireFrame takes a modulo by the frame count and writes to fireMat, so it runs only
            // once both exist.
            if (fireMat != null && fireFrames != null && fireFrames.Length != 0) FireFrame();
        }

        /// <summary>Advances the shared fire material at 12 frames per second.</summary>
        private static void FireFrame()
        {
            // Example: at 2.5 s with 4 frames, (int)30 % 4 gives frame 2.
            int frame = (int)(Time.time * 12f) % fireFrames.Length;
            // Textures are reassigned only when the index changes.
            if (frame == fireFrame) return;
            fireFrame = frame;
            fireMat.mainTexture = fireFrames[frame];
            if (fireMat.HasProperty("_Emission")) fireMat.SetTexture("_Emission", fireFrames[frame]);
        }

        /// <summary>One part's mesh from rows of x, y, z, u, v and a triangle list.</summary>
        private static Mesh SkullMesh(SkullPart d, string name)
        {
            // Each row needs at least five numbers, position then UV. The UV is taken as given,
            // without the v flip that BuildMesh applies.
            var verts = new List<Vector3>(d.verts.Length);
            var uvs = new List<Vector2>(d.verts.Length);
            foreach (var v in d.verts)
            {
                verts.Add(new Vector3(v[0], v[1], v[2]));
                uvs.Add(new Vector2(v[3], v[4]));
            }
            var mesh = new Mesh { name = name };
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            // The whole part is one sub-mesh.
            mesh.SetTriangles(d.tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
