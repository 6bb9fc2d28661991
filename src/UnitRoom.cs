/*
 * Lets a run of eight closely spaced calls open a chance for a figure to sit in a bazaar, then
 * plays out taking his head and his body crumbling away. Count keeps the streak in static fields
 * and sets the call flag at the eighth call. After that, Roll gives each bazaar a chance that
 * grows with every miss, until the gone flag is set. Seat builds the figure from UnitHead's parts
 * under an island, with a touch box whose UnitTouch points back here. Take, Fall and Crumble then
 * hand over the head, topple the body and strip its meshes quad by quad, while Preload's coroutine
 * fills the static clips that playback waits on through Loaded.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace HerobrineNotRemoved
{
    // The Unit room. Once he has been called (eight calls, each within a few
    // seconds of the last), any way into a bazaar may be his: he sits there
    // facing the way in, and the exit stays shut until his head is taken.
    // A run finds him at most once.
    public class UnitRoom : MonoBehaviour
    {
        /// <summary>
        /// Game flags persist the call and the finding across scene loads within a run, while the
        /// static counters below last only for the process.
        /// </summary>
        const string CallFlag = "hnr-unit-call";
        const string GoneFlag = "hnr-unit-room-gone";
        const int Calls = 8;
        const float Between = 5f;
        const float Chance = 0.02f;     // 1 in 50 a bazaar holding the call
        const float Missed = 0.0025f;   // extra per miss
        const float Px = 0.07324219f;

        /// <summary>
        /// Starts far in the past so the first call always falls outside the Between window and
        /// begins a streak of 1.
        /// </summary>
        static float last = -100f;
        static int streak, misses;

        static bool Flag(string name)
        {
            // A missing flag or a throwing lookup both read as unset.
            try { return CL_GameManager.GetGameFlag(name)?.state ?? false; }
            catch { return false; }
        }
        internal static bool Gone => Flag(GoneFlag);
        internal static void MarkGone() => CL_GameManager.SetGameFlag(GoneFlag, true);

        // One call of the eight: a gap longer than Between starts the count over.
        internal static void Count()
        {
            // Clips start loading at the first call so they are likely ready before the room is
            // entered.
            Preload();
            float now = Time.unscaledTime;
            // Calls at 0, 1, 2 … 7 seconds all fall within 5 s of the last, giving streak 8 on the
            // eighth. A 6 s gap sets streak back to 1 and clears the accumulated misses.
            bool close = now - last <= Between;
            streak = close ? streak + 1 : 1;
            if (!close) misses = 0;
            last = now;
            // Once the flag is set, further streaks change nothing but the counters.
            if (streak < Calls || Flag(CallFlag)) return;
            CL_GameManager.SetGameFlag(CallFlag, true);
            Plugin.Log.LogInfo("[unitroom] heard: any way into a bazaar may be his now");
        }

        // Has the way into this bazaar been called? Each roll can miss:
        // the chance is 1 in 50, plus a little more for every miss.
        internal static bool Roll()
        {
            // No roll at all before the call, after the room has been entered, or once the
            // unit_awake achievement is held.
            if (!Flag(CallFlag) || Flag(GoneFlag) || Achievements.Has("unit_awake")) return false;
            // Random.value is in [0, 1]. After 4 misses the threshold is 0.02 + 0.0025 × 4 = 0.03,
            // and after 392 misses it reaches 1.
            if (Random.value < Chance + Missed * misses) return true;
            misses++;
            return false;
        }

        static AudioClip motif, rip, death;
        static readonly List<AudioClip> knocks = new();
        static bool loading;
        static event System.Action Loaded;
        static string Dir => Path.Combine(Plugin.AssetDir, "miner", "unit", "room");

        internal static void Preload()
        {
            // loading is set only once a coroutine is started and is never cleared, so loading
            // happens once. Without a plugin instance a later call can still try.
            if (loading || Plugin.Instance == null) return;
            loading = true;
            Plugin.Instance.StartCoroutine(LoadAll());
        }

        /// <summary>
        /// Clips load one after another. Loaded fires after the last attempt even if some files
        /// were missing or failed, so listeners must check their clip for null.
        /// </summary>
        static IEnumerator LoadAll()
        {
            // the motif is streamed
            yield return Load("motif", c => motif = c, stream: true);
            yield return Load("rip", c => rip = c);
            yield return Load("death", c => death = c);
            for (int i = 1; i <= 3; i++)
                yield return Load($"zombie_metal{i}", c => knocks.Add(c), dir: Path.Combine(EndPortalFX.Dir, "mobs"));
            Loaded?.Invoke();
        }

        static IEnumerator Load(string name, System.Action<AudioClip> done, string dir = null, bool stream = false)
        {
            string path = Path.Combine(dir ?? Dir, name + ".ogg");
            // A missing file leaves the target clip null and the sound is simply skipped wherever
            // it is used.
            if (!File.Exists(path)) { Plugin.Log.LogWarning("[unitroom] no " + path); yield break; }
            using UnityWebRequest uwr = UnityWebRequestMultimedia.GetAudioClip("file://" + path, AudioType.OGGVORBIS);
            // Streaming must be switched on before the request is sent.
            if (stream) ((DownloadHandlerAudioClip)uwr.downloadHandler).streamAudio = true;
            yield return uwr.SendWebRequest();
            // A failed request calls nothing, so the clip stays null, and the using declaration
            // disposes the request when the coroutine ends.
            if (uwr.result == UnityWebRequest.Result.Success) done(HnrClip.Named(uwr));
        }

        AudioSource music;

        // The motif plays on the soundtrack mixer while the room is enabled.
        void Awake()
        {
            Preload();
            // A non-spatial, looping source that waits for Play instead of starting on its own.
            music = gameObject.AddComponent<AudioSource>();
            music.spatialBlend = 0f;
            music.loop = true;
            music.volume = 0.55f;
            music.playOnAwake = false;
            if (AudioManager.instance != null) music.outputAudioMixerGroup = AudioManager.instance.soundtrackMixer;
        }

        void OnEnable()
        {
            // Entering sets the gone flag, so Roll returns false for the rest of the run.
            CL_GameManager.SetGameFlag(GoneFlag, true);   // one run, one come: later bazaars roll nothing
            Plugin.Log.LogInfo("[unitroom] gone into (the run will not find it again)");
            // If the motif is not loaded yet, Play is queued on Loaded and runs when loading
            // finishes.
            if (motif != null) Play(); else Loaded += Play;
        }

        void OnDisable()
        {
            // Unsubscribing here and in OnDestroy keeps the static event from calling into a
            // disabled or destroyed room.
            Loaded -= Play;
            if (music != null) music.Stop();
        }

        void OnDestroy()
        {
            Loaded -= Play;
            if (mat != null) Destroy(mat);
            // These are the per-part mesh copies Crumble assigns, so they are destroyed with the
            // room.
            foreach (var mesh in copies) if (mesh != null) Destroy(mesh);   // his crumbled copies
        }

        void Play()
        {
            Loaded -= Play;
            // Play removes itself first, so it runs at most once per subscription. `this == null`
            // catches a destroyed component, and isPlaying keeps a re-enable from restarting the
            // loop.
            if (this == null || !isActiveAndEnabled || music == null || motif == null || music.isPlaying) return;
            music.clip = motif;
            music.Play();
        }

        // ---- his body ----

        readonly List<(Transform part, Quaternion seated)> arms = new();
        readonly List<Mesh> copies = new();
        Transform body, hips, head, touch;
        Material mat;
        /// <summary>
        /// A horizontal axis at right angles to his gaze, the axis the hips lean about. For looks =
        /// +z it is Cross((0,0,1),(0,1,0)) = (−1,0,0).
        /// </summary>
        Vector3 back;
        float leanSeated;
        float knockedAt = -10f;
        bool taken;

        /// <summary>
        /// farZ and bTop are block counts, scaled by 1.25 into island units below. If the parts
        /// cannot be built, head stays null, so CanTake and LocksExit stay false and the exit is
        /// not held.
        /// </summary>
        internal void Seat(Transform island, float farZ, int bTop)
        {
            if (!UnitHead.BuildParts()) { Plugin.Log.LogWarning("[unitroom] his body: not made"); return; }
            Vector3 fwd = Vector3.ProjectOnPlane(UnitHead.Looks, Vector3.up);
            // A gaze that is nearly vertical has almost no horizontal part, so +z is used instead.
            Vector3 looks = fwd.sqrMagnitude > 1e-4f ? fwd.normalized : Vector3.forward;
            back = Vector3.Cross(looks, Vector3.up);
            Vector3 chest = -back;
            mat = MCItems.TexturedMat(UnitHead.Skin);
            mat.name = "hnr_unit_room";

            body = new GameObject("Unit").transform;
            body.SetParent(island, false);
            // Hips at the mean of the legs' positions.
            hips = new GameObject("Hips").transform;
            hips.SetParent(body, false);
            // Legs at (−1,6,0) and (1,6,0) give a joint of (0,6,0). With no legs the hips sit at
            // the body origin.
            Vector3 joint = Vector3.zero;
            {
                int legs = 0;
                foreach (var p in UnitHead.Parts)
                    if (p.Item1.EndsWith("_leg")) { joint += p.Item2; legs++; }
                joint = legs > 0 ? joint / legs : Vector3.zero;
            }
            hips.localPosition = joint;
            leanSeated = -5f;
            // The −5° seated lean is kept so Fall can start its toppling from it.
            hips.localRotation = Quaternion.AngleAxis(leanSeated, back);

            // The frame the arms' fallen pose is given in: hips leaned fully over.
            const float armUp = 88f;
            // Matches the 88° that Fall leans the hips to, so an arm direction undone by this
            // rotation points the intended way once the hips are fully over.
            Quaternion shout = Quaternion.AngleAxis(armUp, back);

            var visible = new List<Transform>();
            foreach (var p in UnitHead.Parts)
            {
                string kind = p.Item1;
                Vector3 local = p.Item2;
                Mesh mesh = p.Item3;
                bool isLeg = kind.EndsWith("_leg");
                bool isArm = kind.EndsWith("_arm");

                var go = new GameObject(kind);
                var t = go.transform;
                t.SetParent(isLeg ? body : hips, false);
                // Legs hang on the body and do not lean. Everything else goes on the hips, offset
                // by the joint so that it keeps its place before the hips rotate.
                t.localPosition = isLeg ? local : local - joint;
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                go.AddComponent<MeshRenderer>().sharedMaterial = mat;

                float side = local.x < 0 ? -1f : 1f;
                Vector3 outward = new Vector3(side, 0f, 0f);
                if (isLeg)
                {
                    bool nw = side < 0f;
                    // Both shins point forward and a little outward, then turn about that aim.
                    Vector3 stood = looks * 0.95f + outward * (nw ? 0.34f : 0.25f) + Vector3.down * 0.07f;
                    Vector3 aim = stood.normalized;
                    Quaternion frame = Quaternion.FromToRotation(Vector3.down, aim);
                    // FromToRotation leaves the twist about the aim arbitrary, so the sign test
                    // makes the twist turn the same way relative to outward on both sides.
                    float spin = Vector3.Dot(Vector3.Cross(aim, frame * looks), outward) >= 0f ? 1f : -1f;
                    t.localRotation = Quaternion.AngleAxis(spin * (nw ? 24f : 15f), aim) * frame;
                }
                else if (isArm)
                {
                    // Seated: both arms reach forward and down, the -x one a little wider.
                    Vector3 dir = side < 0f
                        ? looks * 0.72f + outward * 0.2f + Vector3.down * 0.64f
                        : looks * 0.8f + outward * 0.1f + Vector3.down * 0.6f;
                    // The seated direction is undone by the hips' current −5° so it holds in world
                    // terms. The second item stored in arms is the target for Lean, while Fall
                    // records the starting rotations itself.
                    t.localRotation = Quaternion.FromToRotation(Vector3.down, Quaternion.Inverse(hips.localRotation) * dir.normalized);
                    // The fallen pose, once, for his arms to swing into.
                    arms.Add((t, Quaternion.FromToRotation(Vector3.down,
                        Quaternion.Inverse(shout) * (outward * 0.85f + looks * 0.25f + Vector3.down * 0.06f).normalized)));
                }
                else if (kind == "head")
                {
                    // The product applies 26° about the chest axis first, then 8° about the gaze.
                    t.localRotation = Quaternion.AngleAxis(8f, looks) * Quaternion.AngleAxis(26f, chest);
                    head = t;
                }
                if (!(isArm) && kind != "head") visible.Add(t);   // everything but head and arms sets his lowest point
            }

            body.localScale = Vector3.one * Px;
            Vector3 facing = Vector3.back;
            // Turns his gaze onto island −z, a yaw only, because looks is horizontal.
            body.localRotation = Quaternion.LookRotation(facing) * Quaternion.Inverse(Quaternion.LookRotation(looks));
            // Stand on the sandstone: min y over the meshes of his visible parts,
            // and the bounds of all of them for the touch box.
            float minY = float.MaxValue;
            var bounds = new Bounds();
            bool any = false;
            foreach (var mf in body.GetComponentsInChildren<MeshFilter>())
            foreach (var c in Corners(mf.sharedMesh.bounds))
            {
                // Each mesh-bounds corner goes to world space and back into body space, so the
                // bounds and minY are in the body's unscaled units.
                Vector3 p = body.InverseTransformPoint(mf.transform.TransformPoint(c));
                if (visible.Contains(mf.transform)) minY = Mathf.Min(minY, p.y);
                // The first corner seeds the bounds, so the default zero-sized bounds at the
                // origin are not swallowed into the box.
                if (!any) bounds = new Bounds(p, Vector3.zero);
                bounds.Encapsulate(p);
                any = true;
            }
            if (minY == float.MaxValue) minY = 0f;
            // Body-space y times the body's scale gives island units. For bTop 4 and minY −10, y =
            // 5 + 10 × Px, so his lowest visible point rests at 5.
            body.localPosition = new Vector3(0f, bTop * 1.25f - minY * Px, farZ * 1.25f);
            // Tinting comes after positioning, so each renderer's centre is where it will actually
            // sit.
            foreach (var r in body.GetComponentsInChildren<Renderer>()) BazaarLight.Tint(r, r.bounds.center);

            // The touch that takes his head.
            var tf = new GameObject("Touch");
            touch = tf.transform;
            // Being a child of the scaled and rotated body, the collider's centre and size can be
            // the body-space bounds directly.
            touch.SetParent(body, false);   // his local space: built to his bounds
            tf.layer = HnrBazaar.buttonLayer;
            var col = tf.AddComponent<BoxCollider>();
            col.center = bounds.center;
            col.size = bounds.size;
            tf.AddComponent<ObjectTagger>().tags = new List<string> { "Button" };
            tf.AddComponent<UnitTouch>().room = this;
            Plugin.Log.LogInfo($"[unitroom] he sits on the far island ({farZ:0.0} blocks on), looking back at the way in");
        }

        static IEnumerable<Vector3> Corners(Bounds b)
        {
            // The eight corners, every combination of min and max per axis.
            Vector3 m = b.min, x = b.max;
            yield return new Vector3(m.x, m.y, m.z);
            yield return new Vector3(x.x, m.y, m.z);
            yield return new Vector3(m.x, x.y, m.z);
            yield return new Vector3(x.x, x.y, m.z);
            yield return new Vector3(m.x, m.y, x.z);
            yield return new Vector3(x.x, m.y, x.z);
            yield return new Vector3(m.x, x.y, x.z);
            yield return new Vector3(x.x, x.y, x.z);
        }

        internal bool CanTake => !taken && head != null;
        /// <summary>
        /// Once he has been built, the exit stays held exactly until Take succeeds.
        /// </summary>
        internal bool LocksExit => CanTake;   // his head or nothing getting out

        // The way out is shut: a knock and a rattle of the trapdoor.
        internal void Knock(Transform door)
        {
            // Scaled time, so repeated bumps make at most one knock per 0.35 s.
            if (Time.time - knockedAt < 0.35f) return;
            knockedAt = Time.time;
            // Pitch is the difference of two uniform values, giving 0.8 to 1.2 and clustered
            // around 1.
            if (knocks.Count > 0) AudioManager.PlaySound(knocks[Random.Range(0, knocks.Count)], door.position,
                1f, (Random.value - Random.value) * 0.2f + 1f);
            var hinge = door.parent != null ? door.parent.GetComponent<TrapdoorHinge>() : null;
            if (hinge != null) hinge.Rattle();
            Plugin.Log.LogInfo("[unitroom] the way out is shut: his head first");
        }

        // The head comes off into the player's hand, with the rip and a spray of bits.
        internal void Take(Clickable.InteractionInfo info)
        {
            // taken is set before anything else, so a second touch returns here.
            if (!CanTake) return;
            taken = true;
            touch.gameObject.SetActive(false);
            // The position is read before the head is hidden, for the rip sound and the bits.
            var pos = head.position;
            head.gameObject.SetActive(false);
            try
            {
                // Falls back to the global player and their first hand. The item is given only
                // when every piece is present, and an exception is logged without stopping the
                // sound, bits and fall.
                var owner = info?.player ?? ENT_Player.playerObject;
                var hand = info?.hand ?? (owner != null && owner.hands != null && owner.hands.Length > 0 ? owner.hands[0] : null);
                if (UnitHead.Obj != null && Inventory.instance != null && hand != null)
                    Inventory.instance.AddItemToHand(UnitHead.Obj.itemData.GetClone(), hand);
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("[unitroom] the head: " + e.Message); }
            if (rip != null) AudioManager.PlaySound(rip, pos, 1f, Random.Range(0.9f, 1.05f));
            Bits(pos, 14, 0.9f);
            Plugin.Log.LogInfo("[unitroom] his head taken");
            StartCoroutine(Fall());
        }

        IEnumerator Fall()
        {
            // Starting rotations are read at the grab, so the slerp begins from whatever pose the
            // arms hold.
            var seatedArms = new List<Quaternion>();   // the arms as they are at the grab
            foreach (var (part, _) in arms) seatedArms.Add(part.localRotation);
            float t = 0f;
            while (t < 0.6f)
            {
                float k = t / 0.6f;
                // The eased lean at t = 0.3: k = 0.5, k² = 0.25, giving −5 + 93 × 0.25 = 18.25°.
                Lean(Mathf.Lerp(leanSeated, 88f, k * k), k * k, seatedArms);
                yield return null;
                t += Time.deltaTime;
            }
            // The loop can end short of 0.6, so the final pose is set exactly.
            Lean(88f, 1f, seatedArms);
            // The impact, once at the floor: a short nod back.
            t = 0f;
            while (t < 0.18f)
            {
                // Dips back to 83° at t = 0.09 and returns to 88° at 0.18.
                hips.localRotation = Quaternion.AngleAxis(88f - 5f * Mathf.Sin(Mathf.PI * t / 0.18f), back);
                yield return null;
                t += Time.deltaTime;
            }
            hips.localRotation = Quaternion.AngleAxis(88f, back);
            yield return new WaitForSeconds(0.5f);
            // The death sound plays at the centre of his rendered bounds before Crumble starts
            // removing triangles.
            var at = Middle();
            if (death != null) AudioManager.PlaySound(death, at, 1f, 1f);
            yield return Crumble();
            // This destroys the body and its touch box, but the room component itself stays.
            Destroy(body.gameObject);
            Plugin.Log.LogInfo("[unitroom] his body gone");
        }

        // Dust and bits use a single white speck sprite, tinted by his skin and the bazaar's light.
        static Sprite speck;
        static List<Color> skinColours;

        static void Dust(Vector3 at, Color col)
        {
            // Multiplies each channel by the light where the dust appears and forces full opacity.
            Color lit = BazaarLight.Colour(at);   // dust dims with the light where he sits
            col = new Color(col.r * lit.r, col.g * lit.g, col.b * lit.b, 1f);
            Vector3 v = (Random.insideUnitSphere * 0.03f + Vector3.up * 0.015f) * 1.25f;
            MCParticles.Sprite(MCParticles.One(Speck()), at, v, 0.6f, 0.98f,
                Random.Range(12, 30), 0.029296875f, col);
        }

        static Sprite Speck()
        {
            if (speck == null)
            {
                var t = new Texture2D(2, 2) { filterMode = FilterMode.Point, name = "hnr_unit_speck" };
                var c = Color.white;
                t.SetPixels(new[] { c, c, c, c });
                t.Apply();
                // A 2×2 white texture at 2 pixels per unit, one unit wide, built once and shared
                // by every tint.
                speck = Sprite.Create(t, new Rect(0, 0, 2, 2), new Vector2(0.5f, 0.5f), 2f);
            }
            return speck;
        }

        IEnumerator Crumble()
        {
            float t = 0f;
            // The shake offsets are always applied to this captured rotation, so they never
            // accumulate.
            Quaternion still = body.localRotation;
            void Shake(float k) =>
                body.localRotation = still * Quaternion.Euler(Random.Range(-k, k), Random.Range(-k, k), Random.Range(-k, k));

            // He trembles first.
            while (t < 0.6f)
            {
                Shake(2.5f);
                yield return null;
                t += Time.deltaTime;
            }

            // Quad i is triangles 6i..6i+5. Each part gets its own copy of its mesh:
            // the original meshes are shared.
            var parts = new List<(MeshFilter mf, Mesh mesh, int[] tris, bool[] shown)>();
            var at = new List<Vector3>();   // each quad's world centre
            var col = new List<Color>();    // and its skin colour at its texture centre
            foreach (var mf in body.GetComponentsInChildren<MeshFilter>())
            {
                if (mf.sharedMesh == null) continue;
                // Triangles are removed from each copy, so the shared meshes other objects use
                // keep theirs.
                var mesh = Object.Instantiate(mf.sharedMesh);
                mesh.name = "hnr_unit_crumbling";
                mf.sharedMesh = mesh;
                copies.Add(mesh);
                int[] tris = mesh.triangles;
                // One flag per full group of six indices. Any indices past the last full group
                // belong to no quad.
                parts.Add((mf, mesh, tris, new bool[tris.Length / 6]));
            }

            // The order: top first, with some jitter so the quads go in scattered order.
            var order = new List<(float key, int part, int quad)>();
            Texture2D tex = UnitHead.Skin;
            Color32[] px = tex != null && tex.isReadable ? tex.GetPixels32() : null;
            float top = float.MinValue, bottom = float.MaxValue;
            for (int pi = 0; pi < parts.Count; pi++)
            {
                var (mf, mesh, tris, shown) = parts[pi];
                var v = mesh.vertices;
                var uv = mesh.uv;
                for (int q = 0; q < shown.Length; q++)
                {
                    shown[q] = true;
                    // The quad's centre is the midpoint of its first and third indices, and its UV
                    // midpoint is taken the same way.
                    int v0 = tris[q * 6], v2 = tris[q * 6 + 2];
                    Vector3 c = (v[v0] + v[v2]) * 0.5f;
                    Vector2 half = (uv[v0] + uv[v2]) * 0.5f;
                    Vector3 w = mf.transform.TransformPoint(c);
                    top = Mathf.Max(top, w.y);
                    bottom = Mathf.Min(bottom, w.y);
                    at.Add(w);
                    // Row-major lookup with both indices clamped. For UV (0.5, 0.25) on a 64×64
                    // skin: row 16, column 32, index 16 × 64 + 32 = 1056. An unreadable skin gives
                    // white.
                    Color s = px != null ? (Color)px[Mathf.Clamp((int)(half.y * tex.height), 0, tex.height - 1) * tex.width +
                                                     Mathf.Clamp((int)(half.x * tex.width), 0, tex.width - 1)] : Color.white;
                    col.Add(s);
                    order.Add((0f, pi, q));
                }
            }
            // The 0.01 floor keeps a flat body from dividing by zero.
            float span = Mathf.Max(0.01f, top - bottom);
            for (int i = 0; i < order.Count; i++)
                order[i] = ((top - at[i].y) / span + Random.value * 0.7f, order[i].part, order[i].quad);
            var idx = new List<int>(order.Count);
            for (int i = 0; i < order.Count; i++) idx.Add(i);
            idx.Sort((a, b) => order[a].key.CompareTo(order[b].key));

            int next = 0;
            var dirty = new bool[parts.Count];
            var keep = new List<int>();
            const int DustMax = 30;   // per frame
            t = 0f;
            while (next < idx.Count)
            {
                // Quads go slowly at first, then faster, all gone at 1.7 s.
                float fill = Mathf.Clamp01(t / 1.7f);
                // The target fraction is fill × (0.35 + 0.65 × fill). At fill 0.5 it is 0.3375, so
                // 34 of 100 quads are gone. It reaches all of them on the first frame with t ≥
                // 1.7.
                int target = Mathf.CeilToInt(idx.Count * (fill * (0.35f + 0.65f * fill)));
                int dusted = 0;
                while (next < target)
                {
                    var (key, pi, q) = order[idx[next]];
                    var (mf, mesh, tris, shown) = parts[pi];
                    shown[q] = false;
                    dirty[pi] = true;
                    // Each removed quad has a 45% chance of dust, capped at 30 per frame.
                    if (dusted < DustMax && Random.value < 0.45f) { dusted++; Dust(at[idx[next]], col[idx[next]]); }
                    next++;
                }
                for (int pi = 0; pi < parts.Count; pi++)
                {
                    if (!dirty[pi]) continue;
                    dirty[pi] = false;
                    var (mf, mesh, tris, shown) = parts[pi];
                    keep.Clear();
                    for (int q = 0; q < shown.Length; q++)
                        if (shown[q]) for (int j = 0; j < 6; j++) keep.Add(tris[q * 6 + j]);
                    // Only parts that lost quads this frame are rebuilt, from the still-shown
                    // quads' indices into submesh 0.
                    mesh.SetTriangles(keep, 0);
                }
                // The shake fades with fill and is zero at the end, leaving the body at its still
                // rotation.
                Shake(1.2f * (1f - fill));
                yield return null;
                t += Time.deltaTime;
            }
        }

        static void Bits(Vector3 at, int n, float spread)
        {
            var tex = UnitHead.Skin;
            if (tex == null) return;
            if (skinColours == null)
            {
                skinColours = new List<Color>();
                // Cached once, keeping pixels with alpha at least 25 of 255. An unreadable skin
                // caches an empty list, so Bits never spawns anything afterwards.
                if (tex.isReadable) foreach (Color32 c in tex.GetPixels32()) if (c.a >= 25) skinColours.Add(c);
            }
            if (skinColours.Count == 0) return;
            Color lit = BazaarLight.Colour(at);
            for (int i = 0; i < n; i++)
            {
                Color c = skinColours[Random.Range(0, skinColours.Count)];
                Vector3 v = (Random.insideUnitSphere * 0.12f + Vector3.up * 0.08f) * spread * 1.25f;
                // Each bit starts within 0.3125 of the point, with a skin colour tinted by the
                // light there.
                MCParticles.Sprite(MCParticles.One(Speck()), at + Random.insideUnitSphere * 0.25f * 1.25f, v,
                    1f, 0.98f, Random.Range(8, 20), 0.03515625f,
                    new Color(c.r * lit.r, c.g * lit.g, c.b * lit.b, 1f));
            }
        }

        // Leans the hips over and swings the arms from their pose at the grab to the fallen one.
        void Lean(float deg, float kArms, List<Quaternion> seatedArms)
        {
            hips.localRotation = Quaternion.AngleAxis(deg, back);
            for (int i = 0; i < arms.Count; i++)
                arms[i].part.localRotation = Quaternion.Slerp(seatedArms[i], arms[i].seated, kArms);
        }

        Vector3 Middle()
        {
            // the middle of his renderers' bounds
            Bounds b = default;
            bool any = false;
            // The first renderer seeds the bounds, so the origin is not swallowed. With no
            // renderers the body's own position is used.
            foreach (var r in body.GetComponentsInChildren<Renderer>()) { if (!any) b = r.bounds; else b.Encapsulate(r.bounds); any = true; }
            return any ? b.center : body.position;
        }
    }
}
