/*
 * Builds and runs a villager trader out of separately posed parts: a static factory makes the
 * object, and Build assembles box meshes from a 64x64 skin, the eyes, a body hitbox and a wider
 * reach zone in front of the head. Update animates breathing and head turning in one of two modes.
 * In scripted mode, outside callers drive walking, turning and looking through the coroutines and
 * fields. Otherwise he watches a nearby player or glances around at random. Clicks buy from the
 * shared shop and answer with a nod or a head shake, while any damage or a melee swing through his
 * hitbox starts a 3.2-second death that ends by destroying him. The static live list, kept by
 * OnEnable and OnDisable, lets the melee check find every enabled instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace HerobrineNotRemoved {
    /// <summary>
    /// The Testificate - a villager who sells. Built from his own meshes and
    /// his own texture, with head, body, arms and legs as separate parts so
    /// each can turn on its own.
    /// </summary>
    public class Testificate : MonoBehaviour, Clickable, Damageable {
        /// <summary>
        /// Scale from skin pixels to world units; every mesh coordinate, pivot, collider and label
        /// offset below is given in pixels and multiplied by this.
        /// </summary>
        private const float Px = 0.078125f;
        /// <summary>
        /// Every enabled Testificate, so the static Struck check can test a swing against all of
        /// them.
        /// </summary>
        private static readonly List<Testificate> live = new List<Testificate>();
        /// <summary>
        /// Frame number of the last melee check that was handled, so several calls in one frame
        /// trigger only one check.
        /// </summary>
        private static int struckFrame = -1;

        /// <summary>
        /// Set by Make before Build runs; a null shop makes him unclickable and hides the price.
        /// </summary>
        private TestificateShop shop;
        /// <summary>
        /// Separate transforms so each part can rotate on its own; arms becomes a child of body
        /// during Build.
        /// </summary>
        private Transform head, body, arms, legR, legL;
        /// <summary>
        /// The crossed-arms rotation that breathing and the death shake are applied on top of.
        /// </summary>
        private Quaternion armsRest;
        internal bool scripted;             // while scripted, the caller decides where he walks and looks
        private Vector3 lookAt;                 // follow, when set, is asked again every frame
        private bool looking, walking;
        private float stride, walkK;        // legs swing while WalkTo carries him
        /// <summary>
        /// Smoothed head pitch used only in scripted mode; the unscripted branch applies its target
        /// pitch directly.
        /// </summary>
        private float headPitch;
        /// <summary>
        /// A material made for this instance and destroyed in OnDestroy, unlike the shared part
        /// meshes.
        /// </summary>
        private Material mat;
        private Collider hitbox;
        private GameObject reach;
        private bool dying;

        /// <summary>
        /// Starts far in the past so the flinch in Update, which needs fewer than 0.6 seconds since
        /// the strike, stays off until Strike is called.
        /// </summary>
        private float strikeAt = -9f;
        private Color lit = Color.white;     // his light tone, before he fades to black

        // What has visibly hit him. Let go when he dies.
        private readonly List<Transform> impaled = new List<Transform>();

        internal bool Dying => dying;
        /// <summary>
        /// Falls back to the root position until Build has created the head.
        /// </summary>
        internal Vector3 HeadPos => head != null ? head.position : transform.position;

        // One mesh per part, made once and shared.
        private static readonly Dictionary<string, Mesh> partMeshes = new Dictionary<string, Mesh>();

        // Builds boxes in skin-texture layout: each box takes its six faces
        // from the 64x64 skin, with an optional grow for overlay layers.
        private sealed class VillagerMesh {
            private readonly List<Vector3> v = new List<Vector3>();
            private readonly List<Vector2> uv = new List<Vector2>();
            private readonly List<int> tris = new List<int>();

            /// <summary>
            /// Adds one box of six faces. Inputs are negated on every axis so skin-space
            /// coordinates map into this object's local space, and grow pushes every side outward.
            /// The UV rects follow the skin's unfolded-box layout. For the head at u=0, t=0 with
            /// w=8, h=10, d=8, that gives top (8,0,8x8), bottom (16,0), right (0,8,8x10), front
            /// (8,8), left (16,8) and back (24,8).
            /// </summary>
            internal void Box(int u, int t, float x, float y, float z, float w, float h, float d,
                              float grow = 0f, bool mirror = false) {
                Vector3 P(float p, float q, float r) => new Vector3(p, q, r) * Px;
                float x0 = -(x + w + grow), x1 = -(x - grow);
                float y0 = -(y + h + grow), y1 = -(y - grow);
                float z0 = -(z + d + grow), z1 = -(z - grow);
                var top = new Rect(u + d, t, w, d);
                var btm = new Rect(u + d + w, t, w, d);
                var right = new Rect(u, t + d, d, h);
                var front = new Rect(u + d, t + d, w, h);
                var left = new Rect(u + d + w, t + d, d, h);
                var back = new Rect(u + d + d + w, t + d, w, h);
                // Mirroring swaps which strip feeds the left and right faces; Face also reverses
                // the u direction.
                if (mirror) { var s = left; left = right; right = s; }
                // Corners are passed bottom-left, bottom-right, top-right, top-left as seen from
                // outside; Face corrects the winding if the order comes out reversed.
                Face(P(x1, y0, z1), P(x0, y0, z1), P(x0, y1, z1), P(x1, y1, z1), Vector3.forward, front, mirror);
                Face(P(x1, y0, z0), P(x1, y0, z1), P(x1, y1, z1), P(x1, y1, z0), Vector3.right, right, mirror);
                Face(P(x0, y0, z1), P(x0, y0, z0), P(x0, y1, z0), P(x0, y1, z1), Vector3.left, left, mirror);
                Face(P(x0, y0, z0), P(x1, y0, z0), P(x1, y1, z0), P(x0, y1, z0), Vector3.back, back, mirror);
                Face(P(x1, y1, z1), P(x0, y1, z1), P(x0, y1, z0), P(x1, y1, z0), Vector3.up, top, mirror);
                Face(P(x1, y0, z0), P(x0, y0, z0), P(x0, y0, z1), P(x1, y0, z1), Vector3.down, btm, mirror);
            }

            private void Face(Vector3 bl, Vector3 br, Vector3 tr, Vector3 tl, Vector3 outward, Rect r, bool mirror) {
                // Converts skin pixels to UV; v is flipped because pixel rows count down from the
                // image top while v counts up.
                Vector2 T(float px, float py) => new Vector2(px / 64f, 1f - py / 64f);
                float u0 = mirror ? r.xMax : r.xMin, u1 = mirror ? r.xMin : r.xMax;
                var p = new[] { bl, br, tr, tl };
                var uvs = new[] { T(u0, r.yMax), T(u1, r.yMax), T(u1, r.yMin), T(u0, r.yMin) };
                // The renderer culls back faces, so wind each face outward.
                if (Vector3.Dot(Vector3.Cross(p[1] - p[0], p[2] - p[0]), outward) < 0f) {
                    (p[1], p[3]) = (p[3], p[1]);
                    (uvs[1], uvs[3]) = (uvs[3], uvs[1]);
                }
                // Each face owns four fresh vertices, so no vertex is shared between faces and
                // each face keeps its own UVs.
                int i = v.Count;
                v.AddRange(p); uv.AddRange(uvs);
                // Two triangles, (0,1,2) and (0,2,3), fan across the quad from its first corner.
                tris.AddRange(new[] { i, i + 1, i + 2, i, i + 2, i + 3 });
            }

            /// <summary>
            /// Copies the accumulated lists into a new mesh; because faces share no vertices, the
            /// recalculated normals come out flat per face.
            /// </summary>
            internal Mesh Make(string name) {
                var m = new Mesh { name = "hnr_testificate_" + name };
                m.SetVertices(v);
                m.SetUVs(0, uv);
                m.SetTriangles(tris, 0);
                m.RecalculateNormals();
                m.RecalculateBounds();
                return m;
            }
        }

        /// <summary>
        /// Order matters: the art is loaded before Build reads its skin, eye material and cursor,
        /// and shop is assigned before Build so the first click can use it.
        /// </summary>
        internal static Testificate Make(Transform parent, Vector3 local, TestificateShop shop) {
            TestificateArt.Load();
            var go = new GameObject("TESTIFICATE");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = local;
            // A half turn about the vertical axis, so he faces the opposite way from the parent's
            // forward.
            go.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);

            var t = go.AddComponent<Testificate>();
            t.shop = shop;
            t.Build();
            return t;
        }

        /// <summary>
        /// Turns off Unity's GUILayout pass for OnGUI; the label is drawn with absolute GUI calls
        /// only.
        /// </summary>
        private void Awake() => useGUILayout = false;
        private void OnEnable() => live.Add(this);
        /// <summary>
        /// Only the per-instance material is destroyed here; the meshes are shared through the
        /// static cache.
        /// </summary>
        private void OnDestroy() { if (mat != null) Destroy(mat); }
        private void OnDisable() => live.Remove(this);

        private void Build() {
            mat = MCItems.TexturedMat(TestificateArt.Skin, cutout: true);
            mat.name = "hnr_testificate";

            // A part is a child placed at its pivot, given in skin pixels,
            // with a shared mesh built once per part name.
            Transform Part(string name, Vector3 pivotMc, System.Action<VillagerMesh> boxes) {
                var t = new GameObject(name).transform;
                t.SetParent(transform, false);
                // Pivots are given with y measured down from the top of a 24-pixel-tall frame, so
                // y is flipped against 24 and x and z are negated to match Box. The arms pivot
                // (0,3,-1) lands at (0,21,1) pixels.
                t.localPosition = new Vector3(-pivotMc.x, 24f - pivotMc.y, -pivotMc.z) * Px;
                // The null check also rebuilds a cached mesh that Unity has already destroyed,
                // which compares equal to null.
                if (!partMeshes.TryGetValue(name, out var mesh) || mesh == null) {
                    var vm = new VillagerMesh();
                    boxes(vm);
                    partMeshes[name] = mesh = vm.Make(name);
                }
                t.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
                t.gameObject.AddComponent<MeshRenderer>().sharedMaterial = mat;
                return t;
            }
            head = Part("Head", Vector3.zero, delegate (VillagerMesh m) {
                m.Box(0, 0, -4, -10, -4, 8, 10, 8);
                // The same box again, grown by 0.51 pixel and taking the skin's overlay region, as
                // an outer layer around the head.
                m.Box(32, 0, -4, -10, -4, 8, 10, 8, 0.51f);
                m.Box(24, 0, -1, -3, -6, 2, 4, 2);            // nose
            });
            body = Part("Body", Vector3.zero, delegate (VillagerMesh m) {
                m.Box(16, 20, -4, 0, -3, 8, 12, 6);
                // A body box 20 pixels tall rather than 12, grown by half a pixel, reading the
                // skin region at (0,38).
                m.Box(0, 38, -4, 0, -3, 8, 20, 6, 0.5f);      // robe hem
            });
            // Both arms and the crossing piece form one part.
            arms = Part("Arms", new Vector3(0, 3, -1), delegate (VillagerMesh m) {
                m.Box(44, 22, -8, -2, -2, 4, 8, 4);
                m.Box(44, 22, 4, -2, -2, 4, 8, 4, mirror: true);
                m.Box(40, 38, -4, 2, -2, 8, 4, 4);
            });
            // He stands with his arms crossed, the pose the villager always holds.
            arms.localRotation = armsRest = Quaternion.Euler(-42.971836f, 0f, 0f);
            // Keeping world pose while reparenting preserves the pose just set, and body tilts and
            // bobs then carry the arms along.
            arms.SetParent(body, true);           // turns with the body

            foreach (float ex in new[] { 2f, -2f }) {
                var eye = GameObject.CreatePrimitive(PrimitiveType.Quad);
                // The quad's collider is removed right away so the eyes add nothing that rays or
                // the hitbox could meet.
                DestroyImmediate(eye.GetComponent<Collider>());
                eye.name = "Eye";
                eye.transform.SetParent(head, false);
                // Eyes sit 3.5 pixels up, two pixels either side of centre, and 0.12 pixel beyond
                // the head's front face at z = 4.
                eye.transform.localPosition = new Vector3(ex, 5f - 1.5f, 4f + 0.12f) * Px;
                eye.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
                eye.transform.localScale = new Vector3(2f, 1f, 1f) * Px;
                eye.GetComponent<Renderer>().sharedMaterial = TestificateArt.EyeMat;
            }
            // Each leg box is 4 pixels wide, centred on its pivot, and hangs 12 pixels down from a
            // pivot at hip height. The left leg reads the same skin region mirrored.
            legR = Part("RightLeg", new Vector3(-2, 12, 0), delegate (VillagerMesh m) { m.Box(0, 22, -4 / 2f, 0, -2, 4, 12, 4); });
            legL = Part("LeftLeg", new Vector3(2, 12, 0), delegate (VillagerMesh m) { m.Box(0, 22, -4 / 2f, 0, -2, 4, 12, 4, mirror: true); });

            // The hit zone, on the bazaar's button layer.
            gameObject.layer = HnrBazaar.buttonLayer;
            var box = gameObject.AddComponent<BoxCollider>();
            // A 10 by 34 by 8 pixel box centred 17 pixels up, covering him from the ground to the
            // top of the head.
            box.center = new Vector3(0f, 17f, 0f) * Px;
            box.size = new Vector3(10, 34, 8) * Px;
            hitbox = box;
            var tag = gameObject.AddComponent<ObjectTagger>();
            tag.tags = new List<string> { "Button" };
            if (TestificateArt.Thumbs != null)
                gameObject.AddComponent<UT_HoverCursor>().cursor = TestificateArt.Thumbs;

            // A wider click zone in front of his head, on the
            // "Interactable No Collide" layer when the scene has it.
            reach = new GameObject("Reach");
            reach.transform.SetParent(transform, false);
            int no = LayerMask.NameToLayer("Interactable No Collide");
            // NameToLayer returns -1 for an unknown name, so the reach zone then falls back to the
            // button layer.
            reach.layer = no >= 0 ? no : gameObject.layer;
            var far = reach.AddComponent<BoxCollider>();
            // Centred 31 pixels up and 9 pixels forward: a 16 by 18 by 14 pixel volume in front of
            // the face.
            far.center = new Vector3(0f, 31f, 9f) * Px;
            far.size = new Vector3(16, 18, 14) * Px;
            var ftag = reach.AddComponent<ObjectTagger>();
            ftag.tags = new List<string> { "Button" };
            if (TestificateArt.Thumbs != null)
                reach.AddComponent<UT_HoverCursor>().cursor = TestificateArt.Thumbs;
            reach.AddComponent<TestificateReach>().trader = this;

            // The first idle sound waits 3 to 9 seconds; later ones come every 8 to 20 seconds
            // from Update.
            nextIdle = Time.time + UnityEngine.Random.Range(3f, 9f);
        }

        public bool CanInteract(Interaction info) => !dying && shop != null && !scripted;

        public void Interact(Clickable.InteractionInfo info) {
            // Clicks during a nod are ignored as well, so reactions cannot overlap.
            if (dying || shop == null || nodding || scripted) return;
            if (shop.Buy()) {
                TestificateArt.Play(TestificateArt.Yes, head.position);
                StartCoroutine(Nod(true));
            } else {
                TestificateArt.Play(TestificateArt.No, head.position);
                StartCoroutine(Nod(false));
            }
        }

        public GameObject GetGameObject() => gameObject;
        public ObjectTagger GetTagger() => GetComponent<ObjectTagger>();

        private bool nodding;
        private IEnumerator Nod(bool yes) {
            nodding = true;
            for (float t = 0; t < 0.6f; t += Time.deltaTime) {
                // Over 0.6 seconds the sine runs one full period for yes and one and a half for
                // no. Clamping yes to its positive half gives one downward dip of up to 18
                // degrees, while no swings 25 degrees right, left and right. shakeYaw is only read
                // in unscripted mode.
                float a = Mathf.Sin(t / 0.6f * Mathf.PI * (yes ? 2f : 3f));
                if (yes) nodPitch = 18f * Mathf.Max(0f, a);
                else     shakeYaw = 25f * a;
                yield return null;
            }
            // Both offsets are cleared on exit so the next Update frame holds no leftover nod.
            nodPitch = shakeYaw = 0f;
            nodding = false;
        }
        internal bool Nodding => nodding;

        private float headYaw, wantYaw, nextGlance, nextIdle, breath;
        private float nodPitch, shakeYaw;

        /// <summary>
        /// A fixed point replaces any follow function, so later frames do not overwrite it.
        /// </summary>
        internal void LookAt(Vector3 world) { follow = null; lookAt = world; looking = true; }
        /// <summary>
        /// Stops aiming and returns the yaw target to straight ahead; wantPitch is rebuilt as 0
        /// each frame when not looking.
        /// </summary>
        internal void LookAhead() { looking = false; wantYaw = 0f; }
        /// <summary>
        /// When set, scripted-mode Update calls it every frame and aims the head at the returned
        /// world point.
        /// </summary>
        internal System.Func<Vector3> follow;

        // Eases the whole body toward the direction of travel.
        internal void FaceStep(Vector3 local) {
            // Exponential easing at rate 5: at 60 frames per second each call covers about 8
            // percent of the remaining angle, the same share at any frame rate.
            float want = YawTo(local);
            float from = transform.localEulerAngles.y;
            transform.localRotation = Quaternion.Euler(0f,
                Mathf.LerpAngle(from, want, 1f - Mathf.Exp(-Time.deltaTime * 5f)), 0f);
        }

        internal void Strike() => strikeAt = Time.time;

        internal IEnumerator NodOnce() { yield return Nod(true); }

        /// <summary>
        /// The parent-space heading to a point in the parent's space: 0 degrees toward +z and 90
        /// toward +x.
        /// </summary>
        private float YawTo(Vector3 local) {
            Vector3 d = local - transform.localPosition;
            return Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
        }

        internal IEnumerator TurnTo(Vector3 local) {
            float want = YawTo(local);
            while (!dying) {
                float cur = transform.localEulerAngles.y;
                // The turn speed is seven times the remaining angle, at least 60 degrees per
                // second, so a 90-degree turn starts at 630 degrees per second and slows near the
                // end. The loop stops within half a degree of the target or when he starts dying.
                float next = Mathf.MoveTowardsAngle(cur, want, Mathf.Max(60f, Mathf.Abs(Mathf.DeltaAngle(cur, want)) * 7f) * Time.deltaTime);
                transform.localRotation = Quaternion.Euler(0f, next, 0f);
                if (Mathf.Abs(Mathf.DeltaAngle(next, want)) < 0.5f) break;
                yield return null;
            }
        }

        // Turns first, then walks on a straight line, legs swinging, and
        // settles the legs back to level when done.
        internal IEnumerator WalkTo(Vector3 local, float speed, System.Action<float> along = null) {
            // The start and distance are taken before turning, which changes only rotation.
            Vector3 from = transform.localPosition;
            float total = Vector3.Distance(from, local);
            yield return TurnTo(local);
            float done = 0f;
            walking = true;

            // With zero distance the loop never runs, so along is never called.
            while (!dying && done < total) {
                // Clamping done to total makes the last step land exactly on the target and report
                // progress 1.
                done = Mathf.Min(total, done + speed * Time.deltaTime);
                transform.localPosition = Vector3.Lerp(from, local, total > 0f ? done / total : 1f);
                // Stride advances 9 radians per second, and the legs swing in opposite directions
                // up to 18 degrees. Update reads the same stride for bobbing.
                stride += Time.deltaTime * 9f;
                float swing = Mathf.Sin(stride) * 18f;
                if (legR != null) legR.localRotation = Quaternion.Euler(swing, 0, 0);
                if (legL != null) legL.localRotation = Quaternion.Euler(-swing, 0, 0);
                along?.Invoke(total > 0f ? done / total : 1f);
                yield return null;
            }

            walking = false;
            Quaternion r0 = legR != null ? legR.localRotation : Quaternion.identity;
            Quaternion l0 = legL != null ? legL.localRotation : Quaternion.identity;
            // The legs ease back to level over 0.15 seconds; the final assignments below snap them
            // exactly level even if the ease was cut short by dying.
            for (float u = 0f; u < 1f; u += Time.deltaTime / 0.15f) {
                if (dying) break;
                if (legR != null) legR.localRotation = Quaternion.Slerp(r0, Quaternion.identity, u);
                if (legL != null) legL.localRotation = Quaternion.Slerp(l0, Quaternion.identity, u);
                yield return null;
            }
            if (legR != null) legR.localRotation = Quaternion.identity;
            if (legL != null) legL.localRotation = Quaternion.identity;
        }

        private void Update() {
            if (dying || head == null) return;
            var player = ENT_Player.playerObject;

            // Sampled 16 pixels above his feet and tinted onto the material each frame; Die fades
            // from the last value stored here.
            lit = BazaarLight.Colour(transform.position + Vector3.up * 16f * Px);
            if (mat != null && mat.HasProperty("_Color")) mat.color = lit;

            breath += Time.deltaTime;
            // About a one-second breathing cycle that lifts the body 0.15 pixel and rocks the
            // arms; the scripted branch rewrites the body position with walking bob added.
            float rise = Mathf.Sin(breath * 1.6f);
            body.localPosition = new Vector3(0f, 24f * Px + rise * 0.15f * Px, 0f);
            arms.localRotation = armsRest * Quaternion.Euler(rise * 2.5f, 0f, Mathf.Sin(breath * 0.9f) * 1.5f);

            float wantPitch = 0f;
            if (scripted) {
                if (follow != null) { lookAt = follow(); looking = true; }
                // Walking weight ramps between 0 and 1 over 0.2 seconds, so the bob and tilt fade
                // in and out rather than switching.
                walkK = Mathf.MoveTowards(walkK, walking ? 1f : 0f, Time.deltaTime * 5f);

                // A struck flinch: a damped wobble over 0.6 seconds.
                float since = Time.time - strikeAt;
                // Exp(-10t)cos(20t) starts at 1 and rings down. For example, at t = 0.1 it is
                // about 0.37 times cos(2), roughly -0.15.
                float s = since >= 0f && since < 0.6f ? Mathf.Exp(-since * 10f) * Mathf.Cos(since * 20f) : 0f;
                // Walking bobs twice per stride.
                float amp = Mathf.Abs(Mathf.Sin(stride));

                // Only the positive part of the flinch pushes the body down, by up to 0.05 pixel.
                float settle = Mathf.Max(0f, s) * 0.05f * Px;
                float jounce = rise * 0.15f * Px + walkK * amp * 0.8f * Px - settle;
                body.localPosition = new Vector3(0f, 24f * Px + jounce, 0f);
                // The head follows the body's vertical offset so the neck seam stays closed while
                // bobbing.
                head.localPosition = new Vector3(0f, 24f * Px + jounce, 0f);
                body.localRotation = Quaternion.Euler(walkK * 4f + s * 0.8f, 0f, walkK * Mathf.Sin(stride) * 3f);
                if (looking) {
                    Vector3 l = transform.InverseTransformPoint(lookAt) - head.localPosition;
                    wantYaw = Mathf.Clamp(Mathf.Atan2(l.x, l.z) * Mathf.Rad2Deg, -70f, 70f);
                    // HeadMid moves the aim from the head's pivot to eye height. Yaw is clamped to
                    // 70 degrees and pitch to 40 either way, with pitch negated because positive x
                    // rotation tips the head down.
                    wantPitch = Mathf.Clamp(-Mathf.Atan2(l.y - HeadMid, new Vector2(l.x, l.z).magnitude) * Mathf.Rad2Deg, -40f, 40f);
                }
                // Rate-12 exponential easing reaches about 18 percent of the gap per
                // 60-frames-per-second frame.
                headYaw = Mathf.LerpAngle(headYaw, wantYaw, 1f - Mathf.Exp(-Time.deltaTime * 12f));
                headPitch = Mathf.Lerp(headPitch, wantPitch, 1f - Mathf.Exp(-Time.deltaTime * 12f));
                head.localRotation = Quaternion.Euler(headPitch + nodPitch + rise * 1.2f + s * 6f + walkK * Mathf.Sin(stride * 2f) * 2f,
                                                      headYaw, walkK * Mathf.Sin(stride) * -2f);
                return;
            }
            // Outside scripted mode, the body tilt and head offset that scripted mode may have set
            // are reset each frame.
            body.localRotation = Quaternion.identity;
            head.localPosition = new Vector3(0f, 24f * Px, 0f);
            // Within 10 units he watches the player's camera, or the player root without one,
            // clamped to 65 degrees of yaw and 30 of pitch. Pitch is applied without smoothing.
            if (player != null && Vector3.Distance(player.transform.position, transform.position) < 10f) {
                Vector3 eye = player.cam != null ? player.cam.transform.position : player.transform.position;
                Vector3 loc = transform.InverseTransformPoint(eye) - head.localPosition;
                wantYaw = Mathf.Clamp(Mathf.Atan2(loc.x, loc.z) * Mathf.Rad2Deg, -65f, 65f);
                wantPitch = Mathf.Clamp(-Mathf.Atan2(loc.y - HeadMid, new Vector2(loc.x, loc.z).magnitude) * Mathf.Rad2Deg, -30f, 30f);
            } else if (Time.time >= nextGlance) {
                nextGlance = Time.time + UnityEngine.Random.Range(2.5f, 6f);
                // When no player is near, every 2.5 to 6 seconds he either looks straight ahead or
                // picks a yaw up to 50 degrees either way, each with even chance.
                wantYaw = UnityEngine.Random.value < 0.5f ? 0f : UnityEngine.Random.Range(-50f, 50f);
            }
            headYaw = Mathf.MoveTowardsAngle(headYaw, wantYaw, 140f * Time.deltaTime);   // a villager's speed, not an owl's
            head.localRotation = Quaternion.Euler(wantPitch + nodPitch + rise * 1.2f, headYaw + shakeYaw, 0f);

            if (Time.time >= nextIdle) {
                nextIdle = Time.time + UnityEngine.Random.Range(8f, 20f);
                TestificateArt.Play(TestificateArt.Idle, head.position, 0.8f);
            }
        }

        /// <summary>
        /// Used to aim looking from eye height rather than from the head's pivot.
        /// </summary>
        private const float HeadMid = 4f * Px;   // eye height above the head's pivot

        // A name over his head, drawn with the pixel font through GUI at the
        // projected point above him.
        private void OnGUI() {
            // Drawing only in the repaint event avoids repeating the label for each layout or
            // input event.
            if (Event.current.type != EventType.Repaint || head == null) return;
            var cam = Camera.main;
            if (cam == null) return;
            // Anchored 37.5 pixels above his feet; the label is skipped behind the camera or more
            // than 25 units away.
            var world = transform.TransformPoint(new Vector3(0f, 37.5f, 0f) * Px);
            Vector3 s = cam.WorldToScreenPoint(world);
            float dist = Vector3.Distance(cam.transform.position, world);
            if (s.z <= 0.1f || dist > 25f) return;
            // Screen pixels per world unit at this distance; 9 is the font's
            // cap height.
            float nativePx = Screen.height / (2f * dist * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad));
            // Makes the 9-unit font cap height cover 27/80 of a world unit, so the label shrinks
            // with distance like an object in the world. The example above gives q ≈ 7.
            float q = (27f / 80f) * nativePx / 9f;
            var old = GUI.matrix;
            // GUI space has y down from the top, so the projected y is flipped. After this, GUI
            // units are font pixels centred on the anchor.
            GUI.matrix = Matrix4x4.TRS(new Vector3(s.x, Screen.height - s.y, 0f), Quaternion.identity, new Vector3(q, q, 1f));
            float w = MCFont.Width("TESTIFICATE");
            // A translucent backing one unit wider than the text on each side and 10 units tall.
            MCAssets.Fill(-w / 2f - 1f, -1f, w + 2f, 10f, new Color(0f, 0f, 0f, 0.25f));
            MCFont.Draw("TESTIFICATE", -w / 2f, 0f, Color.white, false);

            // The price while a trade stands, green if the player can pay it.
            int owed = shop != null && !dying ? shop.Owed() : 0;
            if (owed > 0) {
                string s2 = owed.ToString();
                // The 10 extra units cover the 8-unit emerald icon plus a 2-unit gap, and the pair
                // is centred 12 units above the name.
                float cost = MCFont.Width(s2) + 10f;
                var tint = Emeralds.Run >= owed ? new Color(0.5f, 1f, 0.5f) : new Color(1f, 0.33f, 0.33f);
                if (Emeralds.Icon != null) GUI.DrawTexture(new Rect(-cost / 2f, -12f, 8f, 8f), Emeralds.Icon);
                MCFont.Draw(s2, -cost / 2f + 10f, -12f, tint, shadow: true);
            }
            GUI.matrix = old;
        }

        internal void Reach(bool on) { if (reach != null) reach.SetActive(on); }

        /// <summary>
        /// Any non-null damage starts Die, which sets dying at once, so a second hit is ignored.
        /// The method returns false in every case.
        /// </summary>
        public bool Damage(Damageable.DamageInfo info) {
            if (dying || info == null) return false;
            Plugin.Log.LogInfo("[testificate] shot (" + info.type + ")");
            StartCoroutine(Die());
            // Projectiles stay stuck in whichever part, head or body, lies
            // nearer to where they hit.
            if (info.HasTag("projectile")) {
                // Projectiles are given to whichever part is nearer the hit: the head, or a point
                // 6 pixels below the body's pivot, which is the middle of the 12-pixel body box.
                // The second delegate matches his own part transforms and the reach zone.
                StartCoroutine(Impaled.Collect(transform, info.position,
                    at => head != null && Vector3.Distance(at, head.position)
                            < Vector3.Distance(at, body.TransformPoint(new Vector3(0f, -6f, 0f) * Px))
                        ? head : body,
                    ch => ch == head || ch == body || ch == legR || ch == legL || (reach != null && ch == reach.transform),
                    impaled, "testificate"));
            }
            return false;
        }

        // Called once per swing of a melee item.
        internal static void Struck(HandItem_Melee m) {
            if (m == null) return;
            Struck(m.hand, m.range);
        }

        internal static void Struck(ENT_Player.Hand hand, float range) {
            // At most one check per frame, however many callers report the swing.
            if (live.Count == 0 || struckFrame == Time.frameCount) return;
            // The player's own hands only.
            var pl = ENT_Player.playerObject;
            // The hand must be one of the player's own, and a camera is needed to build the aim
            // ray.
            if (pl == null || hand == null || Array.IndexOf(pl.hands, hand) < 0 || pl.cam == null) return;
            struckFrame = Time.frameCount;
            var ray = new Ray(pl.cam.transform.position, pl.cam.transform.forward);
            // Looping over a copy keeps the enumeration valid if the live list changes during the
            // loop.
            foreach (var t in live.ToArray()) {
                if (t == null || t.dying || t.hitbox == null) continue;
                // Hits count up to half a unit past the weapon's range, tested against each body
                // hitbox only, not the reach zone.
                if (!t.hitbox.Raycast(ray, out _, range + 0.5f)) continue;
                t.StartCoroutine(t.Die());
            }
        }

        private IEnumerator Die() {
            // Set before the first yield, so Update, clicks and further hits stop in the same
            // frame the death starts.
            dying = true;
            shop?.forge?.Abort();
            Plugin.Log.LogInfo("[testificate] struck");

            Quaternion headRest = head.localRotation, bodyRest = body.localRotation;
            Vector3 bodyAt = body.localPosition;
            float nextCry = 0f;
            float nextPose = 0f;
            for (float t = 0f; t < 3.2f; t += Time.deltaTime) {
                float f = t / 3.2f;
                // The shake grows from 35 to 70 degrees over the 3.2 seconds. The head shakes
                // fully, the body at 35 percent, and the arms at up to 120 percent on x.
                float amp = Mathf.Lerp(35f, 70f, f);
                // A new random pose every 0.1 to 0.3 seconds.
                if (t >= nextPose) {
                    nextPose = t + UnityEngine.Random.Range(0.1f, 0.3f);
                    head.localRotation = headRest * Quaternion.Euler(
                        UnityEngine.Random.Range(-amp, amp), UnityEngine.Random.Range(-amp, amp), UnityEngine.Random.Range(-amp, amp) * 0.6f);
                    body.localRotation = bodyRest * Quaternion.Euler(
                        UnityEngine.Random.Range(-amp, amp) * 0.35f, UnityEngine.Random.Range(-amp, amp) * 0.35f, UnityEngine.Random.Range(-amp, amp) * 0.35f);
                    body.localPosition = bodyAt + UnityEngine.Random.insideUnitSphere * 0.6f * Px;
                    arms.localRotation = armsRest * Quaternion.Euler(
                        UnityEngine.Random.Range(-amp, amp) * 1.2f, UnityEngine.Random.Range(-amp, amp), UnityEngine.Random.Range(-amp, amp));
                }
                // The 1.15 factor makes the tint reach full black at about 87 percent of the way,
                // near 2.8 seconds, and hold black for the rest.
                if (mat.HasProperty("_Color")) mat.color = Color.Lerp(lit, Color.black, f * 1.15f);
                if (t >= nextCry) {
                    nextCry = t + UnityEngine.Random.Range(0.1f, 0.2f);
                    TestificateArt.Play(TestificateArt.Hurt, head.position, 0.9f);
                }
                yield return null;
            }

            // Falls back to the hurt sound when no death clips are loaded.
            TestificateArt.Play(TestificateArt.Death.Length != 0 ? TestificateArt.Death : TestificateArt.Hurt, head.position);
            TestificateShop.Smoke(transform.TransformPoint(new Vector3(0f, 16f, 0f) * Px));
            TestificateShop.Smoke(head.position);
            // Impaled projectiles are released before the object is destroyed so they do not
            // vanish with it.
            Impaled.LetGo(impaled, "testificate");
            shop?.Vanish();
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// A wider click zone in front of the Testificate's head that forwards
    /// clicks to him.
    /// </summary>
    public class TestificateReach : MonoBehaviour, Clickable {
        internal Testificate trader;

        /// <summary>
        /// Forwards to the trader so the reach zone follows the same rules as the hitbox, and stays
        /// inert if the trader is gone.
        /// </summary>
        public bool CanInteract(Interaction info) => trader != null && trader.CanInteract(info);
        public void Interact(Clickable.InteractionInfo info) => trader?.Interact(info);
        public GameObject GetGameObject() => gameObject;
        public ObjectTagger GetTagger() => GetComponent<ObjectTagger>();
    }
}
