/*
 * Spawns and runs blocky hostile mobs that chase or shoot at the player. Spawn loads sounds and
 * the skin, creates a GameObject carrying an MCMob and registers it in the static All list; Start
 * then builds the six-box model, the collider and, for skeletons, the bow. Update banks frame time
 * and runs up to four StepTick calls per frame, each doing AI, edge checks, separation,
 * Physics/Sweep movement, sounds and lava or void removal. Animate then interpolates the pose
 * between the last two ticks. HurtMC and Die handle damage, and OnDestroy unregisters the mob;
 * sound clips, skins and part meshes are static caches shared by every mob.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace HerobrineNotRemoved
{
    // A blocky mob built from six boxes (head, body, two arms, two legs) and skinned
    // with a 64x64 texture.
    //
    //   zombie     walks straight at the player and strikes when close.
    //   skeleton   keeps its distance and strafes, draws a bow for a second and
    //              shoots an arrow with a little random spread.
    //
    // Movement runs on a fixed 20 Hz tick and the pose is interpolated between ticks.
    // Mobs that end up in the end arena's lava burn up and drop nothing.
    public class MCMob : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Picks the behaviour branch in StepTick, the skin texture and the limb thickness in
        /// Start.
        /// </summary>
        internal enum Kind
        {
            Zombie,
            Skeleton,
        }

        /// <summary>
        /// Registry of spawned mobs: Spawn adds, OnDestroy removes, VanishAll clears. Entries can
        /// already be destroyed, so readers skip or prune Unity-null items.
        /// </summary>
        internal static readonly List<MCMob> All = new List<MCMob>();

        /// <summary>
        /// Tick of 0.05 s gives 20 ticks per second. Health (20) also serves as a tick count:
        /// zombie strike cooldown, skeleton draw length, death-fall divisor and idle phase rate.
        /// Speeds are units per tick before Physics scales them by 1.25, and ZombieDamage is out of
        /// Health, rescaled to the player's maximum in Strike.
        /// </summary>
        const float Tick = 0.05f, Health = 20f, ZombieSpeed = 0.115f, SkeletonSpeed = 0.100f, ZombieDamage = 3f;

        /// <summary>
        /// Height equals the model's 32 pixels at the pixel scale set in Start (32 × 0.076171875 =
        /// 2.4375); both values shape the collider and the wall casts.
        /// </summary>
        const float Height = 2.4375f, Radius = 0.375f;

        Kind kind;
        /// <summary>
        /// Layer mask of solid geometry from Spawn, used by every ray, line and capsule cast and
        /// handed to fired arrows.
        /// </summary>
        int mask;
        UnityEngine.Transform model, head, body, armR, armL, legR, legL;
        float scale;
        CapsuleCollider col;
        UnityEngine.Renderer[] parts;
        UnityEngine.GameObject bowGo;
        MeshFilter bowMf;
        MeshRenderer bowMr;

        /// <summary>
        /// pos is the position moved once per tick; prevPos holds the previous tick's value so
        /// Animate can blend; vel is in units per tick.
        /// </summary>
        Vector3 pos, prevPos, vel;
        bool grounded;

        float clock;
        float bodyYaw, prevBodyYaw, headYaw, headPitch;
        float limbSwing, limbAmount, prevLimbAmount;
        float stepDist;
        float hp = Health;
        /// <summary>
        /// hurtUntil ends the red flash and the damage window; lastHurt is the largest hit taken
        /// inside the current window.
        /// </summary>
        float hurtUntil = -1f, lastHurt;
        int attackCooldown;
        /// <summary>
        /// drawTicks is -1 when not drawing, otherwise ticks spent drawing. strafeTicks counts
        /// toward the next chance to flip strafe direction.
        /// </summary>
        int drawTicks = -1, strafeTicks;
        float strafeSign = 1f;
        /// <summary>
        /// -1 when idle, otherwise 0 to 1 progress of the zombie's arm swing, advanced per frame in
        /// Animate.
        /// </summary>
        float attackTime = -1f;
        /// <summary>
        /// -1 while alive; from 0 it counts ticks of the death fall.
        /// </summary>
        int deathTicks = -1;
        /// <summary>
        /// nextSay is a Time.time deadline; nextStep is a threshold on stepDist, not a time.
        /// </summary>
        float nextSay = 0f, nextStep = 1f;
        /// <summary>
        /// Starts at -2, outside the stages 0 to 3, so the first Animate always assigns a bow mesh.
        /// </summary>
        int bowStage = -2;
        /// <summary>
        /// Random per-mob offset so idle sway differs between mobs.
        /// </summary>
        float seed;

        internal bool Dead => deathTicks >= 0;

        // Middle of the body.
        internal Vector3 Centre => pos + Vector3.up * (Height / 2f);

        /// <summary>
        /// Removes destroyed entries from All as a side effect, then counts those not in their
        /// death fall.
        /// </summary>
        internal static int Alive { get { All.RemoveAll(m => m == null); return All.FindAll(m => !m.Dead).Count; } }

        // --- sounds ---------------------------------------------------------------
        static bool loading;
        /// <summary>
        /// A name appears only once its coroutine finishes, so Sound returns null for clips still
        /// loading.
        /// </summary>
        static readonly Dictionary<string, AudioClip[]> sounds = new Dictionary<string, AudioClip[]>();
        static string Dir => Path.Combine(Plugin.AssetDir, "miner", "mobs");

        /// <summary>
        /// The loading flag makes coroutines start once per session. With no plugin instance it
        /// returns before setting the flag, so a later call retries.
        /// </summary>
        static void Load()
        {
            if (loading || Plugin.Instance == null) return;
            loading = true;
            // Each pair is a base name and its number of numbered files, e.g. zombie_step with 5
            // reads zombie_step1.ogg through zombie_step5.ogg.
            foreach (var e in new[] {
                    ("zombie_say", 3), ("zombie_hurt", 2), ("zombie_death", 1), ("zombie_step", 5),
                    ("skeleton_say", 3), ("skeleton_hurt", 4), ("skeleton_death", 1), ("skeleton_step", 4),
                    ("bow", 1), ("fizz", 1) })
                Plugin.Instance.StartCoroutine(LoadClips(e.Item1, e.Item2));
        }

        /// <summary>
        /// Loads files name1..nameN in order; missing files and failed requests are skipped, so the
        /// stored array may hold fewer clips or none.
        /// </summary>
        static System.Collections.IEnumerator LoadClips(string name, int n)
        {
            var list = new List<AudioClip>();
            for (int i = 1; i <= n; i++)
            {
                var path = Path.Combine(Dir, name + i + ".ogg");
                if (!File.Exists(path)) continue;
                using (var req = UnityEngine.Networking.UnityWebRequestMultimedia.
                    GetAudioClip("file://" + path, AudioType.OGGVORBIS))
                {
                    yield return req.SendWebRequest();
                    if (req.result == UnityEngine.Networking.UnityWebRequest.Result.Success)
                        list.Add(HnrClip.Named(req));
                }
            }
            // Stored only after every variant has been tried, so a name is never half-filled.
            sounds[name] = list.ToArray();
        }

        static AudioClip[] Sound(string name)
            => sounds.TryGetValue(name, out var a) ? a : null;

        /// <summary>
        /// Prefix for the per-kind sound names such as "zombie_hurt".
        /// </summary>
        string Name => kind == Kind.Zombie ? "zombie" : "skeleton";

        // --- skins ----------------------------------------------------------------
        static readonly Dictionary<Kind, Material> skins = new Dictionary<Kind, Material>();
        static readonly Dictionary<Kind, Material> hurts = new Dictionary<Kind, Material>();

        /// <summary>
        /// Builds both materials for a kind on its first call and caches them. A missing texture
        /// returns null without caching, so the next call tries again.
        /// </summary>
        static Material Skin(Kind k, bool hurt)
        {
            if (!skins.TryGetValue(k, out var m))
            {
                var tex = MinerPickaxe.Load(Path.Combine(Dir, k == Kind.Zombie ? "zombie.png" : "skeleton.png"));
                if (tex == null) return null;
                tex.filterMode = FilterMode.Point;
                // Copies the shared world material when it exists, otherwise starts from a fresh
                // Standard-shader material.
                m = new Material(MCItems.WorldMat != null ? MCItems.WorldMat : new Material(Shader.Find("Standard")))
                {
                    name = "MCMob_" + k,
                    mainTexture = tex,
                };
                m.mainTextureScale = Vector2.one;
                m.mainTextureOffset = Vector2.zero;
                if (m.HasProperty("_Color")) m.color = Color.white;
                skins[k] = m;

                // The hurt tint: every channel darkened to 70%, red pushed up by 30%.
                var img = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, false)
                {
                    filterMode = FilterMode.Point,
                    wrapMode = TextureWrapMode.Clamp,
                };
                // Example: pixel (100, 200, 50) becomes r = 70 + 76.5 → 146, g = 140, b = 35;
                // alpha is kept.
                var px = tex.GetPixels32();
                for (int i = 0; i < px.Length; i++)
                    px[i] = new Color32((byte)(px[i].r * 0.7f + 255f * 0.3f), (byte)(px[i].g * 0.7f), (byte)(px[i].b * 0.7f), px[i].a);
                img.SetPixels32(px);
                img.Apply(false);
                hurts[k] = new Material(m) { name = "MCMob_" + k + "_Hurt", mainTexture = img };
            }
            // hurts[k] is written in the same block as skins[k], so it exists whenever the lookup
            // above succeeded.
            return hurt ? hurts[k] : m;
        }

        // --- spawn / despawn ------------------------------------------------------
        internal static MCMob Spawn(Kind kind, Vector3 feet, int solids)
        {
            // Starts the sound coroutines once, then checks the skin first so a missing texture
            // aborts before any GameObject is made.
            Load();
            var skin = Skin(kind, false);
            if (skin == null) { Plugin.Log.LogWarning("[mobs] skin missing: " + kind); return null; }

            var go = new GameObject("MC_" + kind);
            // Parents the mob to the End or Maze root while that area is active, keeping its world
            // position.
            if (EndDimension.Inside) go.transform.SetParent(EndDimension.Root, true);
            else if (Maze.Inside) go.transform.SetParent(Maze.Root, true);
            go.transform.position = feet;
            Maze.Light(go);
            var m = go.AddComponent<MCMob>();
            m.kind = kind;
            m.mask = solids;
            // Seeded here because Start runs later. Equal pos and prevPos give the first frame no
            // interpolation streak.
            m.pos = m.prevPos = feet;
            All.Add(m);
            HerobrineFX.Portal(feet, feet, 0.3f, Height); HerobrineFX.PlayNear(HerobrineFX.EndermanPortal, feet + Vector3.up, 1f, 6f, 1f);
            Plugin.Log.LogInfo(string.Format("[mobs] a {0} at {1} ({2} alive)", kind, feet, Alive));
            return m;
        }

        /// <summary>
        /// Destroys every registered mob with a portal effect each but plays the portal sound only
        /// once.
        /// </summary>
        internal static void VanishAll()
        {
            bool sound = false;
            foreach (var m in All.ToArray())
            {
                if (m == null) continue;
                HerobrineFX.Portal(m.pos, m.pos, 0.3f, Height);
                if (!sound) { sound = true; HerobrineFX.PlayNear(HerobrineFX.EndermanPortal, m.pos + Vector3.up, 1f, 6f, 1f); }
                Destroy(m.gameObject);
            }
            // Cleared at once because Destroy is deferred; each later OnDestroy Remove then finds
            // nothing.
            All.Clear();
        }

        /// <summary>
        /// Keeps All from counting or pushing against destroyed mobs.
        /// </summary>
        void OnDestroy() { All.Remove(this); }

        // --- model: six textured boxes --------------------------------------------
        void Start()
        {
            // Offset for the idle sway phase in Animate.
            seed = Random.Range(0f, 1000f);
            // World units per model pixel; 16 pixels give 1.21875 units.
            scale = 0.076171875f;

            // Separate child so Animate can place and rotate the interpolated model each frame
            // while the root holds the tick position.
            model = new GameObject("Model").transform;
            model.SetParent(transform, false);

            bool zombie = kind == Kind.Zombie;
            // Zombie arms and legs are 4 pixels thick and 12 long,
            // the skeleton's 2 thick and 12 long.
            if (zombie)
            {
                // Arguments are min corner and size in pixels, then the texture origin (u, v) in
                // the 64×64 skin. Limbs hang down from their pivot, 12 pixels below it.
                legR = Part("LegR",  new Vector3(-2, -12, -2), new Vector3(4, 12, 4), 0, 16);
                legL = Part("LegL",  new Vector3(-2, -12, -2), new Vector3(4, 12, 4), 16, 48);
                armR = Part("ArmR",  new Vector3(-1, -10, -2), new Vector3(4, 12, 4), 40, 16);
                armL = Part("ArmL",  new Vector3(-3, -10, -2), new Vector3(4, 12, 4), 32, 48);
            }
            else
            {
                legR = Part("LegR",  new Vector3(-1, -12, -1), new Vector3(2, 12, 2), 0, 16);
                legL = Part("LegL",  new Vector3(-1, -12, -1), new Vector3(2, 12, 2), 16, 48);
                armR = Part("ArmR",  new Vector3(-1, -10, -1), new Vector3(2, 12, 2), 40, 16);
                armL = Part("ArmL",  new Vector3(-1, -10, -1), new Vector3(2, 12, 2), 32, 48);
            }
            // Body hangs 12 pixels below its pivot; the head rises 8 above its own.
            body = Part("Body", new Vector3(-4, -12, -2), new Vector3(8, 12, 4), 16, 16);
            head = Part("Head", new Vector3(-4, 0, -4), new Vector3(8, 8, 8), 0, 0);
            // Renderers kept so Animate can swap between normal and hurt materials.
            parts = new[]
            {
                head.GetComponent<Renderer>(), body.GetComponent<Renderer>(),
                armR.GetComponent<Renderer>(), armL.GetComponent<Renderer>(),
                legR.GetComponent<Renderer>(), legL.GetComponent<Renderer>(),
            };

            // The skeleton holds a bow in its right arm; its mesh follows the draw.
            if (!zombie && HerobrineBow.Load())
            {
                // Child of the right arm so the bow follows the arm's pose.
                bowGo = new GameObject("Bow");
                bowGo.transform.SetParent(armR, false);
                // Same grip as Herobrine's bow, one pixel further along x.
                bowGo.transform.localPosition = Herobrine.BowPos + new Vector3(-1f, 0f, 0f);
                bowGo.transform.localRotation = Herobrine.BowRot;
                bowGo.transform.localScale = Vector3.one * 14.4f;
                bowMf = bowGo.AddComponent<MeshFilter>();
                bowMr = bowGo.AddComponent<MeshRenderer>();
            }

            // Capsule runs from the feet to Height, centred where Centre points. It is switched
            // off during each tick and for good once dead.
            col = gameObject.AddComponent<CapsuleCollider>();
            col.radius = Radius;
            col.height = Height;
            col.center = Vector3.up * (Height / 2f);
            gameObject.layer = LayerMask.NameToLayer("Default");

            // Facing the player it woke up to.
            var pl = ENT_Player.playerObject;
            if (pl != null)
            {
                // Uses pos already seeded by Spawn, since the transform is not yet moved by
                // Physics.
                var to = pl.transform.position - pos;
                bodyYaw = prevBodyYaw = headYaw = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
            }
            // First groan 2–8 s after spawn. A 20-tick cooldown gives one second before the first
            // zombie strike or skeleton draw.
            nextSay = Time.time + Random.Range(2f, 8f);
            attackCooldown = 20;
        }

        /// <summary>
        /// Builds one textured box via Herobrine.Box against a 64×64 texture and returns its
        /// transform under model.
        /// </summary>
        Transform Part(string name, Vector3 min, Vector3 size, int u, int v)
        {
            var go = new GameObject(name);
            go.transform.SetParent(model, false);
            go.transform.localScale = Vector3.one * scale;
            // One mesh for every instance of the same part, shared between mobs.
            var key = (name, min, size, u, v);
            // Keyed by every argument, so zombie and skeleton limbs get separate meshes while mobs
            // of one kind reuse them; a destroyed cached mesh is rebuilt.
            if (!partMeshes.TryGetValue(key, out var mesh) || mesh == null)
            {
                var v3 = new List<Vector3>();
                var uv = new List<Vector2>();
                var tri = new List<int>();
                Herobrine.Box(v3, uv, tri, min, size, u, v, 64f, 64f);
                mesh = new Mesh { name = name };
                mesh.SetVertices(v3);
                mesh.SetUVs(0, uv);
                mesh.SetTriangles(tri, 0);
                mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                partMeshes[key] = mesh;
            }
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            // Starts on the normal skin; Animate swaps to the hurt material while flashing.
            go.AddComponent<MeshRenderer>().sharedMaterial = Skin(kind, false);
            return go.transform;
        }

        static readonly Dictionary<(string, Vector3, Vector3, int, int), Mesh> partMeshes
            = new Dictionary<(string, Vector3, Vector3, int, int), Mesh>();

        // --- taking hurt ----------------------------------------------------------
        internal void Hurt(float wkAmount, Vector3 from) { HurtMC(Mathf.Max(1f, wkAmount * 4f - 3f), from); }

        /// <summary>
        /// Hurt above maps other damage onto this scale, e.g. 2 → 5 and 0.5 → 1. Inside the 0.5 s
        /// window only the excess over the largest hit applies: hits of 4 then 6 cost 4 + 2, and a
        /// later 3 costs nothing. Knockback and the hurt sound come only with a window's first hit.
        /// </summary>
        internal void HurtMC(float amount, Vector3 from)
        {
            if (Dead || amount <= 0f) return;

            float apply;
            if (Time.time < hurtUntil)
            {
                if (amount <= lastHurt) return;
                apply = amount - lastHurt;
                lastHurt = amount;
            }
            else
            {
                apply = lastHurt = amount;
                hurtUntil = Time.time + 0.5f;

                var k = 0.5f;
                var d = pos - from; d.y = 0f;
                // If the attacker stands on the mob, the push goes backward from where it faces.
                d = d.sqrMagnitude > 1e-4f ? d.normalized : -transform.forward;
                // Horizontal speed is halved, then 0.5 is added away from the attacker. A grounded
                // mob gets an upward hop of at most 0.5 (e.g. 0 → 0.5), while one already airborne
                // keeps its vertical speed.
                vel = new Vector3(vel.x * 0.5f + d.x * k, grounded ? Mathf.Min(k, vel.y * 0.5f + k) : vel.y, vel.z * 0.5f + d.z * k);
                // Cleared so the next Physics step uses air steering instead of grounded easing.
                grounded = false;
                HerobrineFX.PlayNear(Sound(Name + "_hurt"), Centre, 1f, 4f, (Random.value - Random.value) * 0.2f + 1f);
            }
            hp -= apply;
            if (hp <= 0f) Die(true);
        }

        /// <summary>
        /// Safe to call twice. It disables the collider so casts and hits pass through, and starts
        /// the 20-tick fall counted in StepTick.
        /// </summary>
        void Die(bool cry)
        {
            if (Dead) return;
            hp = 0f;
            deathTicks = 0;
            hurtUntil = Time.time + 1f; // the red flash lasts through the fall
            if (col != null) col.enabled = false;
            if (cry)
                HerobrineFX.PlayNear(Sound(Name + "_death"), Centre, 1f, 4f, (Random.value - Random.value) * 0.2f + 1f);
            Plugin.Log.LogInfo(string.Format("[mobs] a {0} died ({1} alive)", kind, Alive));
        }

        // --- fixed tick -----------------------------------------------------------
        void Update()
        {
            // While frozen the clock does not advance, so no ticks are owed afterward.
            if (RhoScene.Frozen) return;
            clock += Time.deltaTime;
            // At most four ticks per frame. After a 0.3 s frame, four ticks use 0.2 s, and the 0.1
            // s left, still above Tick, is dropped below.
            for (int steps = 0; clock >= Tick && steps < 4; steps++)
            {
                clock -= Tick;
                var col = this.col; // own collider off during the tick, so our casts never hit ourselves
                bool was = col != null && col.enabled;
                if (was) col.enabled = false;
                StepTick();
                if (this == null) return;
                // Re-enabled only if it was on and the mob did not die during the tick, so Die's
                // disabling sticks.
                if (was && !Dead) col.enabled = true;
            }
            if (clock > Tick) clock = 0f;
            // Runs every frame, between ticks as well, to blend the pose.
            Animate();
        }

        void StepTick()
        {
            // Snapshots taken before any change so Animate can blend from the previous tick.
            prevPos = pos;
            prevBodyYaw = bodyYaw;
            prevLimbAmount = limbAmount;

            if (Dead)
            {
                // 20 ticks (one second) of death fall with gravity and no steering, then a
                // particle burst and removal.
                if (++deathTicks >= 20)
                {
                    // A burst of 20 particles around the body.
                    for (int i = 0; i < 20; i++)
                        MCParticles.Sprite(HerobrineFX.GenericFrames,
                            Centre + Random.insideUnitSphere * 0.4f * 1.25f,
                            Random.insideUnitSphere * 0.04f * 1.25f, -0.02f, 0.9f,
                            Random.Range(8, 16), 0.12f, Color.white);
                    Destroy(gameObject);
                    return;
                }
                Physics(Vector3.zero, 0f);
                return;
            }

            var pl = ENT_Player.playerObject;
            Vector3 want = Vector3.zero;
            float speed = 0f;

            if (pl != null && !pl.dead)
            {
                var tp = pl.transform.position;
                // Target centre from the player's controller bounds, else 1 unit above the feet;
                // the eye target is the camera when present.
                var tc = pl.cCon != null ? pl.cCon.bounds.center : tp + Vector3.up;
                var eyeT = pl.cam != null ? pl.cam.transform.position : tc;

                var to = tp - pos; to.y = 0f;
                // Horizontal distance in blocks (world units / 1.25).
                float d = to.magnitude / 1.25f;
                var dir = to.sqrMagnitude > 1e-4f ? to.normalized : transform.forward;

                var eye = pos + Vector3.up * 2.071875f;
                var to2 = eyeT - eye;
                headYaw = Mathf.Atan2(to2.x, to2.z) * Mathf.Rad2Deg;
                // Pitch comes out negative when the player is above the eye point.
                headPitch = -Mathf.Atan2(to2.y, new Vector2(to2.x, to2.z).magnitude) * Mathf.Rad2Deg;

                // True when no solid in mask lies between the mob's eye and the player's centre.
                bool sees = !UnityEngine.Physics.Linecast(eye, tc, mask, QueryTriggerInteraction.Ignore);

                // The cooldown only counts down while a living player exists.
                if (attackCooldown > 0) attackCooldown--;

                if (kind == Kind.Zombie)
                {
                    // Zombies walk straight in and strike once a second when close.
                    if (d > 7.2f / 8f) { want = dir; speed = ZombieSpeed; }
                    if (attackCooldown <= 0 && Vector3.Distance(Centre, tc) < 2f * 1.3125f)
                    {
                        // 20 ticks, so at most one strike per second; attackTime 0 starts the arm
                        // swing.
                        attackCooldown = (int)Health;
                        attackTime = 0f;
                        Strike(pl, dir);
                    }
                }
                else SkeletonThink(pl, eye, tc, dir, d, sees, ref want, ref speed);
            }

            // Do not walk off an edge: stop dead instead.
            if (want.sqrMagnitude > 0f && grounded && !FloorAt(pos + want * 0.875f, 2.0f, out _))
                want = Vector3.zero;

            // They do not pass through one another.
            foreach (var o in All)
            {
                // Each overlapping neighbour (horizontal gap under 0.75) adds 0.0625 per tick of
                // push away from it; coincident mobs are skipped to avoid dividing by zero.
                if (o == null || o == this || o.Dead) continue;
                var push = pos - o.pos; push.y = 0f;
                float m = push.magnitude;
                if (m < Radius * 2f && m > 1e-4f) vel += push / m * 0.0625f;
            }

            Physics(want, speed);
            if (want.sqrMagnitude > 0f || drawTicks >= 0)
            {
                // Skeletons and drawing mobs turn to where they look; zombies to where they walk.
                float face = drawTicks >= 0 || kind == Kind.Skeleton ? headYaw : Mathf.Atan2(want.x, want.z) * Mathf.Rad2Deg;
                // Turns 30% of the remaining angle each tick, only while moving or drawing.
                bodyYaw += Mathf.DeltaAngle(bodyYaw, face) * 0.3f;
            }

            // The body never lags the head by more than 50 degrees.
            float fold = Mathf.DeltaAngle(bodyYaw, headYaw);
            // Example: body at 0° and head at 80° moves the body to 30°.
            if (Mathf.Abs(fold) > 50f) bodyYaw += fold - Mathf.Sign(fold) * 50f;

            // Limb amount from distance actually walked, capped at 1.
            Vector3 travelled = pos - prevPos;
            // Example: 0.15 units moved gives 0.12 blocks × 4 = 0.48 target swing; limbAmount
            // eases 40% toward it per tick.
            float des = Mathf.Min(new Vector2(travelled.x, travelled.z).magnitude / 1.25f * 4f, 1f);
            limbAmount += (des - limbAmount) * 0.4f;
            limbSwing += limbAmount;
            if (grounded)
            {
                // Step distance grows at 0.6 per block walked on the ground; each time it passes
                // nextStep a quiet step plays, roughly every 1.67 blocks.
                stepDist += new Vector2(travelled.x, travelled.z).magnitude / 1.25f * 0.6f;
                if (stepDist > nextStep)
                {
                    nextStep = stepDist + 1f;
                    HerobrineFX.PlayNear(Sound(Name + "_step"), pos, 0.15f, 4f, 1f);
                }
            }

            if (Time.time >= nextSay)
            {
                nextSay = Time.time + Random.Range(4f, 12f);
                HerobrineFX.PlayNear(Sound(Name + "_say"), Centre, 1f, 6f, (Random.value - Random.value) * 0.2f + 1f);
            }

            // A mob far below the world is removed without death effects.
            if (pos.y < -5000f) { Destroy(gameObject); return; }

            // The end arena's lava is lit the whole time: anything that wanders into it burns up and drops nothing.
            if (EndDimension.ArenaUp && pos.y < EndDimension.LavaY + Tick)
            {
                HerobrineFX.PlayNear(Sound("fizz"), pos, 0.6f, 6f, 2.6f + (Random.value - Random.value) * 0.8f);
                for (int i = 0; i < 8; i++)
                    MCParticles.Sprite(HerobrineFX.GenericFrames,
                        pos + Random.insideUnitSphere * 0.4f, Vector3.up * 0.06f * 1.25f,
                        -0.1f, 0.9f, Random.Range(10, 18), 0.14f, new Color(0.45f, 0.45f, 0.45f));
                Destroy(gameObject);
            }
        }

        // --- skeleton behaviour ---------------------------------------------------
        // Walks in while the player is unseen or beyond 15 blocks; otherwise strafes, backing
        // off inside 3.75 and closing in beyond 11.25, and shoots after a 20-tick draw, then waits 40 ticks.
        void SkeletonThink(ENT_Player pl, Vector3 eye, Vector3 tc, Vector3 to, float d, bool sees, ref Vector3 want, ref float speed)
        {
            // to is the flat unit direction toward the player; Cross(up, to) is its sideways
            // perpendicular, flipped by strafeSign.
            Vector3 strafe = Vector3.Cross(Vector3.up, to) * strafeSign;
            // Unseen or beyond 15 blocks: walk straight at the player and cancel any draw.
            if (!sees || d > 12f * 1.25f)
            {
                want = to; speed = SkeletonSpeed;
                drawTicks = -1;
                return;
            }

            // Every 20 ticks there is a 30% chance to reverse strafe direction.
            if (++strafeTicks >= 20)
            {
                strafeTicks = 0;
                if (Random.value < 0.3f) strafeSign = -strafeSign;
            }

            // Beyond 11.25 blocks adds half a step toward the player, inside 3.75 half a step
            // away, and otherwise pure strafe; the sum is normalised.
            float away = d > 9f / 0.8f ? 0.5f : d < 3f / 0.8f ? -0.5f : 0f;
            want = (strafe + to * away).normalized;
            // Strafe speed equals the Tick constant, 0.05 units per tick before Physics scaling.
            speed = Tick;

            if (drawTicks < 0)
            {
                // A draw starts once the cooldown reaches zero; losing sight or range cancels it
                // via the branch above.
                if (attackCooldown <= 0) drawTicks = 0;
                return;
            }
            // The shot fires on the 20th draw tick.
            if (++drawTicks < Health) return;

            drawTicks = -1;
            // 40 ticks of cooldown plus the 20-tick draw make about one shot every three seconds
            // while in sight.
            attackCooldown = 40;
            var from = eye - Vector3.up * 0.125f;
            // Raises the aim to offset arrow drop: over 10 units g is 5, so the aim lifts by
            // 0.03125 × 25 ≈ 0.78.
            var aim = (tc - from); float g = aim.magnitude / 2f; aim.y += 0.03125f * g * g;
            // Gauss values within ±1.2 times 0.045 jitter each axis by at most about ±0.054 before
            // renormalising.
            var dir = aim.normalized + new Vector3(Gauss(), Gauss(), Gauss()) * (0.15f * 0.15f * 2f);
            HerobrineArrow.Shoot(null, from, dir.normalized * (1f / 0.5f), false, mask, "mc_mob");
            // Pitch is 1 / (0.8–1.2), so roughly 0.83 to 1.25.
            HerobrineFX.PlayNear(Sound("bow"), from, 1f, 6f, 1f / (Random.value * 0.4f + 0.8f));
        }

        /// <summary>
        /// Three uniform samples minus 1.5 give a bell-shaped value in ±1.5, scaled here to ±1.2.
        /// </summary>
        float Gauss() => ((Random.value + Random.value + Random.value - 1.5f) * 0.8f);

        /// <summary>
        /// Damage is ZombieDamage out of Health applied to the player's maximum: 3 / 20 of 100 max
        /// health is 15. Exceptions are logged so a failing player call does not break the tick.
        /// </summary>
        void Strike(ENT_Player pl, Vector3 to)
        {
            try
            {
                pl.Damage(new Damageable.DamageInfo
                {
                    amount = ZombieDamage * pl.maxHealth / Health,
                    type = "mc_mob",
                    tags = new List<string>(),
                    position = Centre,
                    direction = to,
                    sourceObject = gameObject,
                    intensity = 0.5f,
                });
                // No knockback when a shield blocked this frame.
                if (MCShield.BlockedFrame != Time.frameCount)
                    pl.AddForce((to + Vector3.up * 0.4f).normalized * 0.25f, "mc_mob");
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("[mobs] strike: " + e.Message); }
        }

        // --- ground and walls -----------------------------------------------------
        bool FloorAt(Vector3 p, float reach, out RaycastHit hit)
            => UnityEngine.Physics.Raycast(p + Vector3.up * 0.3f, Vector3.down, out hit, reach + 0.3f, mask, QueryTriggerInteraction.Ignore)
               && hit.normal.y > 0.5f;

        /// <summary>
        /// On the ground, horizontal speed closes half the gap to the target each tick: a zombie
        /// aiming at 0.14375 goes 0 → 0.072 → 0.108. In the air it keeps 91% and adds a small
        /// steer.
        /// </summary>
        void Physics(Vector3 want, float speed)
        {
            // Motion per tick, scaled up by 1.25.
            float follow = 1.25f;
            if (grounded)
            {
                var target = want * (speed * follow);
                vel.x += (target.x - vel.x) * 0.5f;
                vel.z += (target.z - vel.z) * 0.5f;
            }
            else
            {
                vel.x = vel.x * 0.91f + want.x * speed * follow * SkeletonSpeed;
                vel.z = vel.z * 0.91f + want.z * speed * follow * SkeletonSpeed;
            }
            // Gravity of 0.1 per tick then 2% drag: from rest vertical speed becomes -0.098.
            vel.y = (vel.y - 0.08f * follow) * (1f - 0.02f);

            // Walls.
            var flat = new Vector3(vel.x, 0f, vel.z);
            // Walls handle only horizontal motion; vertical motion is settled by the floor probe
            // below.
            Vector3 moved = Sweep(flat);

            // Feet: settle onto the floor below, stepping up at most 0.6 * follow.
            var land = new Vector3(pos.x + moved.x, pos.y + vel.y, pos.z + moved.z);
            // Probes from the new x, z at current feet height, reaching as far as this tick's fall
            // plus 0.05. A hit is taken only if it lies no more than 0.75 above the feet, which
            // allows step-ups; otherwise the mob falls freely.
            if (vel.y <= 0f && FloorAt(new Vector3(land.x, pos.y, land.z), -vel.y + Tick, out var floor)
                && floor.point.y <= pos.y + 0.6f * follow)
            {
                land.y = floor.point.y;
                vel.y = 0f;
                grounded = true;
            }
            else grounded = false;

            pos = land;
            // The root follows the tick position; Animate sets the model's world position
            // separately each frame.
            transform.position = pos;
        }

        // A capsule swept along the horizontal motion, sliding along up to three walls
        // and cancelling the velocity that runs into them.
        Vector3 Sweep(Vector3 step)
        {
            // Capsule spans 0.75 + Radius up to 2.0625 above the feet, slightly thinner than the
            // collider. A 0.02 gap is kept from walls.
            float r = 0.35625f;
            var moved = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                if (step.sqrMagnitude <= 1e-8f) break;
                float dist = step.magnitude;
                var d = step / dist;
                var a = pos + moved + Vector3.up * (0.75f + Radius);
                var b = pos + moved + Vector3.up * 2.0625f;
                if (!UnityEngine.Physics.CapsuleCast(a, b, r, d, out var hit, dist + 0.02f, mask, QueryTriggerInteraction.Ignore))
                { moved += step; break; }

                // Moves up to the wall minus the gap; the rest of the step is then projected along
                // the wall so the mob slides.
                float travel = Mathf.Max(0f, hit.distance - 0.02f);
                moved += d * travel;
                var wall = new Vector3(hit.normal.x, 0f, hit.normal.z);
                // A hit with no horizontal normal gives no wall plane to slide on, so the sweep
                // stops.
                if (wall.sqrMagnitude < 1e-4f) break;
                step = Vector3.ProjectOnPlane(d * (dist - travel), wall.normalized);
                var into = Vector3.Project(new Vector3(vel.x, 0f, vel.z), wall.normalized);
                // A negative dot means velocity points into the wall, so that component is removed
                // to keep it from building up.
                if (Vector3.Dot(into, wall) < 0f) { vel.x -= into.x; vel.z -= into.z; }
            }
            return moved;
        }

        // --- pose -----------------------------------------------------------------
        void Pose(Transform part, float x, float y, float z, float xRot, float yRot, float zRot)
        {
            // Converts model pixels to local space: x and z are negated and y is measured down
            // from 24, so y = 12 sits 12 pixels above the feet. Angles arrive in radians.
            part.localPosition = new Vector3(-x, 24f - y, -z) * scale;
            part.localRotation = Quaternion.AngleAxis(zRot * Mathf.Rad2Deg, Vector3.forward)
                                 * Quaternion.AngleAxis(yRot * Mathf.Rad2Deg, Vector3.up)
                                 * Quaternion.AngleAxis(xRot * Mathf.Rad2Deg, Vector3.right);
        }

        /// <summary>
        /// Runs per frame. Fraction l of the next tick gone (clock 0.02 gives 0.4) blends position,
        /// yaw and limbs between the last two ticks.
        /// </summary>
        void Animate()
        {
            if (model == null) return;

            float l = Mathf.Clamp01(clock / Tick);
            float yaw = Mathf.LerpAngle(prevBodyYaw, bodyYaw, l);
            model.position = Vector3.Lerp(prevPos, pos, l);

            float tilt = 0f;
            if (Dead)
            {
                // Tilt reaches 90° once t hits 1, at about 13.5 ticks; at tick 5, t = 0.32 gives
                // about 51°.
                float t = (deathTicks + l - 1f) / Health * 1.6f;
                tilt = Mathf.Min(1f, Mathf.Sqrt(Mathf.Max(0f, t))) * 90f;
            }
            model.rotation = Quaternion.Euler(0f, yaw, 0f) * Quaternion.Euler(0f, 0f, tilt);

            // Reassigns only when the material differs, so frames without a change touch no
            // renderer.
            var mat = Skin(kind, Time.time < hurtUntil);
            foreach (var r in parts) if (r != null && r.sharedMaterial != mat) r.sharedMaterial = mat;

            if (attackTime >= 0f)
            {
                // The swing lasts 0.3 s of real time, independent of ticks.
                attackTime += Time.deltaTime / 0.3f;
                if (attackTime >= 1f) attackTime = -1f;
            }

            // Idle phase in ticks, offset per mob.
            float phase = Time.time * Health + seed;
            float amount = Mathf.Lerp(prevLimbAmount, limbAmount, l);
            // Removes the share of the latest limbAmount not yet reached at fraction l, so the
            // swing advances smoothly between ticks.
            float swing = (limbSwing - limbAmount * (1f - l)) * 0.6662f;
            float pitch = headPitch * Mathf.Deg2Rad;
            // Head turn relative to the interpolated body, clamped to ±50° and in radians.
            float yawAdd = Mathf.Clamp(Mathf.DeltaAngle(yaw, headYaw), -50f, 50f) * Mathf.Deg2Rad;

            float rArm = 0f, lArm = 0f, rzArm = 0f, lzArm = 0f, rRoll = 0f, lRoll = 0f;
            if (kind == Kind.Zombie)
            {
                // Both arms held out, swinging down on an attack.
                float st = Mathf.Max(0f, attackTime);
                float swingP = Mathf.Sin(st * Mathf.PI);
                float t2 = Mathf.Sin((1f - (1f - st) * (1f - st)) * Mathf.PI);
                // Arms take the higher pose during a swing and whenever the cooldown is below 10
                // ticks, which includes waiting at zero.
                bool attacking = attackTime >= 0f || attackCooldown < 10;
                float half = attacking ? -Mathf.PI / 1.5f : -Mathf.PI / 2.25f;
                rArm = -(0.1f - swingP * 0.6f);
                lArm =  (0.1f - swingP * 0.6f);
                rzArm = half + swingP * 1.2f - t2 * 0.4f;
                lzArm = half + swingP * 1.2f - t2 * 0.4f;
            }
            else if (drawTicks >= 0)
            {
                // Drawing: both arms raised along the head's pitch and turned with its yaw.
                rArm = -0.1f + yawAdd;
                lArm = 0.1f + yawAdd + 0.4f;
                rzArm = -Mathf.PI / 2f + pitch;
                lzArm = -Mathf.PI / 2f + pitch;
            }
            else
            {
                // Walking skeleton: arms swing against the legs at reduced amplitude.
                rzArm = Mathf.Cos(swing + Mathf.PI) * 2f * amount * 0.5f * 0.5f - 0.31415927f;
                lzArm = Mathf.Cos(swing) * 2f * amount * 0.5f;
            }
            // Slow idle sway on roll and arm pitch, mirrored between the two arms.
            rRoll += Mathf.Cos(phase * 0.09f) * 0.05f + 0.05f;
            lRoll -= Mathf.Cos(phase * 0.09f) * 0.05f + 0.05f;
            rzArm += Mathf.Sin(phase * 0.067f) * 0.05f;
            lzArm -= Mathf.Sin(phase * 0.067f) * 0.05f;
            // Legs swing in opposite phase by up to 1.4 radians, scaled by the walking amount.
            float rx = Mathf.Cos(swing) * 1.4f * amount;
            float ry = Mathf.Cos(swing + Mathf.PI) * 1.4f * amount;

            bool skele = kind == Kind.Skeleton;
            Pose(head,  0, 0, 0, pitch, yawAdd, 0);
            Pose(body,  0, 0, 0, 0.0f, 0, 0);
            Pose(armR, skele ? -5f : -5f, 2f, 0, rzArm, rArm, rRoll);
            Pose(armL,  5f, 2f, 0, lzArm, lArm, lRoll);
            Pose(legR, skele ? -2f : -1.9f, 12f, 0, rx, 0, 0);
            Pose(legL,  skele ? 2f : 1.9f, 12f, 0, ry, 0, 0);

            // The bow mesh follows the draw: at rest, then three stages.
            if (bowMf != null)
            {
                // Stage 0 when not drawing, 1 below 13 ticks (0.65 × 20), 2 below 18, then 3;
                // drawTicks 15 gives 0.75, stage 2.
                int stage = drawTicks < 0 ? 0 : drawTicks / Health < 0.65f ? 1 : drawTicks / Health < 0.9f ? 2 : 3;
                // A stage without a loaded mesh is skipped, keeping the previous mesh.
                if (stage != bowStage && HerobrineBow.Meshes[stage] != null)
                {
                    bowStage = stage;
                    bowMf.sharedMesh = HerobrineBow.Meshes[stage];
                    bowMr.sharedMaterial = HerobrineBow.Mats[stage];
                }
            }
        }
    }
}
