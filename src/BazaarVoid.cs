/*
 * A Harmony prefix on UT_ChamberLoader.EnterChamber lets a BazaarDoor on the same object hold each
 * entry. The door swings its hinge open in a coroutine, may swap in a Unit loader, and then calls
 * EnterChamber again, which the prefix lets through. Inside the chamber, BazaarVoid builds two
 * stone islands from a grid seeded by that door, adds lamps, the exit door, a shop or the Unit
 * seat, the moon and a catch box. Update slides the door island away while a shop item is carried
 * and kills a player who falls too far. BazaarExit settles the shop, swings its hinge and calls
 * LeaveChamber.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;
using Random = UnityEngine.Random;

namespace HerobrineNotRemoved
{
    /// <summary>
    /// Behind the dungeon door: a hatch that leads to its own little place.
    /// </summary>
    public class BazaarDoor : MonoBehaviour
    {
        /// <summary>
        /// Every door standing in the world.
        /// </summary>
        internal static readonly HashSet<BazaarDoor> All = new HashSet<BazaarDoor>();
        /// <summary>
        /// The set holds only enabled doors, so a door that is disabled drops out while its object
        /// still exists.
        /// </summary>
        private void OnEnable() => BazaarDoor.All.Add(this);
        private void OnDisable() => BazaarDoor.All.Remove(this);

        /// <summary>
        /// Mixed into Seed together with the run salt and the door's position.
        /// </summary>
        internal int levelSeed;
        /// <summary>
        /// Without a hinge HoldEntry refuses, and the loader enters straight away.
        /// </summary>
        internal TrapdoorHinge hinge;
        /// <summary>
        /// True from the first line of Open to its last, so a second hatch call during the swing
        /// starts no second coroutine.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Set only around the re-entry call in Open, so the prefix lets exactly that call reach
        /// the original EnterChamber.
        /// </summary>
        private bool through;
        /// <summary>
        /// Game flag key whose data holds the run salt as decimal text.
        /// </summary>
        private const string SaltFlag = "hnr_bazaar_salt";

        /// <summary>
        /// Hatch called: this loader opens first.
        /// </summary>
        internal bool HoldEntry(UT_ChamberLoader loader)
        {
            // Returning false makes the prefix run the original. That happens for the door's own
            // re-entry, when through is set, and for a door with no hinge.
            if (through || hinge == null)
            {
                return false;
            }
            if (!busy)
            {
                StartCoroutine(Open(loader));
            }
            // True is returned even while busy, so a repeated call during the swing is swallowed
            // rather than queued.
            return true;
        }

        /// <summary>
        /// Swing up and open, then into the hatch again.
        /// </summary>
        private IEnumerator Open(UT_ChamberLoader loader)
        {
            busy = true;
            // Waits for the whole swing. Its colliders stay off until Shut below.
            yield return hinge.Swing();
            // Must be set before EnterChamber. Otherwise the prefix would route the door's own
            // loader back into HoldEntry and hold it again.
            through = true;
            var pick = loader;
            try
            {
                // The count always; the roll alone decides.
                UnitRoom.Count();
                // If the roll fails or throws, pick stays the hatch's own loader.
                if (UnitRoom.Roll())
                {
                    // The Unit loader lives on a child object with no BazaarDoor, so the prefix
                    // finds no door there and lets it enter.
                    pick = UnitLoader(loader);
                }
            }
            catch (Exception e)
            {
                // A failure here still enters through the original loader.
                Plugin.Log.LogWarning("[bazaar] unit: " + e.Message);
            }
            try
            {
                // When pick is the hatch itself, the prefix calls HoldEntry, which now returns
                // false because through is true.
                pick.EnterChamber();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[bazaar] enter: " + e.Message);
            }
            // Cleared so that the next hatch call is held again, and the hinge is shut so its
            // colliders return.
            through = false;
            hinge.Shut();
            busy = false;
        }

        /// <summary>
        /// This door's number: where it leads.
        /// </summary>
        internal int Seed
        {
            get
            {
                // The position is rounded to quarter units. For x = 1.1, RoundToInt(4.4) = 4, so a
                // door moved by less than an eighth of a unit on each axis keeps its seed.
                var p = transform.position;
                // Multiply and xor steps fold levelSeed, the run salt and x, y, z in turn. The int
                // products wrap in the default unchecked context, and RunSalt is read each time
                // Seed is.
                return ((((levelSeed * 486187739) ^ RunSalt() ^ Mathf.RoundToInt(p.x * 4f)) * 16777619
                    ^ Mathf.RoundToInt(p.y * 4f)) * 16777619 ^ Mathf.RoundToInt(p.z * 4f)) * 16777619;
            }
        }

        /// <summary>
        /// One number per run, kept where the run already stores things.
        /// </summary>
        internal static int RunSalt()
        {
            try
            {
                // After the first call of a run, later calls read the same value back from the
                // flag.
                var flag = CL_GameManager.GetGameFlag(SaltFlag);
                // Missing or unparsable data falls through, and a fresh salt is written over it.
                if (flag != null && int.TryParse(flag.data, out int v))
                {
                    return v;
                }
                // The seed mixes the tick count with a new Guid's hash. Next() gives a
                // non-negative int.
                int s = new System.Random(Environment.TickCount ^ Guid.NewGuid().GetHashCode()).Next();
                CL_GameManager.SetGameFlag(SaltFlag, true, s.ToString(), false, false);
                return s;
            }
            catch
            {
                // On any exception the salt is 0, so seeds then depend only on levelSeed and
                // position.
                return 0;
            }
        }

        /// <summary>
        /// One Unit loader per door, created on first use.
        /// </summary>
        private UT_ChamberLoader unitLoader;

        /// <summary>
        /// The same hatch, aimed at the one place that shouldn't be there: the Unit.
        /// </summary>
        internal UT_ChamberLoader UnitLoader(UT_ChamberLoader hatch)
        {
            // Settings are copied only on the first call. Later changes to the hatch's flags or
            // events do not reach the cached loader.
            if (unitLoader != null)
            {
                return unitLoader;
            }
            var go = new GameObject("HNR_UnitDoor");
            // Parented under the hatch with local position kept at zero. BazaarVoid.Awake finds
            // the door through this parent.
            go.transform.SetParent(hatch.transform, false);
            unitLoader = go.AddComponent<UT_ChamberLoader>();
            unitLoader.chambers = new List<M_Chamber> { HnrBazaar.UnitPrefab() };
            unitLoader.destroyChamberOnExit = true;
            unitLoader.hideWorldOnLoad = hatch.hideWorldOnLoad;
            unitLoader.teleportPlayerToChamberSpawn = true;
            // The hatch's event instances are shared when present, so their listeners also fire
            // for Unit entries. A null event becomes an empty one.
            unitLoader.enterEvent = hatch.enterEvent ?? new UnityEvent();
            unitLoader.leaveEvent = hatch.leaveEvent ?? new UnityEvent();
            return unitLoader;
        }
    }

    /// <summary>
    /// A thing that fell in: handed to the place.
    /// </summary>
    public class BazaarVoidCatch : MonoBehaviour
    {
        internal BazaarVoid place;
        private void OnTriggerEnter(Collider c)
        {
            // GetComponentInParent finds the item even when the collider sits on one of its
            // children. Anything that is not an item is ignored.
            var obj = c != null ? c.GetComponentInParent<Item_Object>() : null;
            if (obj != null && place != null)
            {
                place.Caught(obj);
            }
        }
    }

    /// <summary>
    /// Its own small place: two stone islands, the hatch's side and the shop's across, a lamp over each and a moon above.
    /// </summary>
    public class BazaarVoid : MonoBehaviour
    {
        /// <summary>
        /// Used twice: as the kill depth below the chamber origin, and as the height the door
        /// island rises when it moves away.
        /// </summary>
        private const float FallBelow = 30f;
        private M_Chamber chamber;
        /// <summary>
        /// Reads M_Chamber's private parentLoader field through Harmony, so Awake can trace the
        /// chamber back to its door.
        /// </summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<M_Chamber, UT_ChamberLoader> LoaderOf
            = HarmonyLib.AccessTools.FieldRefAccess<M_Chamber, UT_ChamberLoader>("parentLoader");

        /// <summary>
        /// How many of these places are open.
        /// </summary>
        private static int open;
        /// <summary>
        /// True while any BazaarVoid is enabled.
        /// </summary>
        internal static bool Inside => open > 0;
        /// <summary>
        /// Taken from the door in Awake, and 0 when no door is found.
        /// </summary>
        internal int Seed { get; private set; }

        /// <summary>
        /// The player standing at feet, facing as given.
        /// </summary>
        private void PutOn(Vector3 feet, Quaternion facing)
        {
            var pl = ENT_Player.playerObject;
            if (pl == null)
            {
                return;
            }
            var cc = pl.cCon;
            // Lifts the controller so its capsule bottom rests on feet: half height minus
            // center.y, scaled by lossy y, plus skin width and 0.02. With height 2, center 0,
            // scale 1 and skin 0.08 that is 1.1. Without a controller it is 1.
            float h = cc != null ? (cc.height * 0.5f - cc.center.y) * pl.transform.lossyScale.y + cc.skinWidth + 0.02f : 1f;
            pl.Teleport(feet + Vector3.up * h, facing, false);
            pl.ResetCameraInterpolation();
        }

        /// <summary>
        /// The player where the chamber means them to stand.
        /// </summary>
        private void PutOnSpawn()
        {
            // Without a spawn point the player stays where the loader put them.
            if (chamber != null && chamber.playerSpawn != null)
            {
                PutOn(chamber.playerSpawn.position, chamber.playerSpawn.rotation);
            }
        }

        private void OnEnable()
        {
            // Awake runs before the first OnEnable, so chamber is already set then and this block
            // runs on every enable, including the first.
            open++;
            if (chamber != null)
            {
                // The loader hides this place on the way out: staying out of it.
                CL_GameManager._onPlayerDeath -= chamber.LeaveChamber;
                if (islandA != null)
                {
                    // Re-entry puts the door island back home with no leftover motion.
                    awayK = awayVel = 0f;
                    islandA.localPosition = homeA;
                }
                // A player marked as a thief finds the shop emptied and removed. Awake also skips
                // building it in that case.
                if (shop != null && TestificateShop.Thief)
                {
                    shop.Empty();
                    Destroy(shop.gameObject);
                    shop = null;
                }
                PutOnSpawn();
            }
            // The moon pin watches the chambers alone.
            Emeralds.Pin(true);
        }
        private void OnDisable()
        {
            // Clamped at zero, and the pin is released only when the last place closes.
            open = Mathf.Max(0, open - 1);
            if (open == 0)
            {
                Emeralds.Pin(false);
            }
        }

        private void Awake()
        {
            // Finds the door on the loader itself, or on the loader's parent, where it sits for a
            // Unit loader, so both chambers share one Seed.
            chamber = GetComponent<M_Chamber>();
            var loader = chamber != null ? LoaderOf(chamber) : null;
            var hatch = loader != null ? loader.GetComponent<BazaarDoor>() : null;
            if (hatch == null && loader != null && loader.transform.parent != null)
            {
                hatch = loader.transform.parent.GetComponent<BazaarDoor>();
            }
            Seed = hatch != null ? hatch.Seed : 0;

            // World size of one grid cell. Grid-derived positions are multiplied by it.
            const float M = 1.25f;
            int x0, y0, z0, sx, sy, sz;
            float shopLift, doorZ;
            int shopY;
            float shopReach;
            // x0, y0 and z0 are the block coordinates of grid index 0. The other outs place the
            // shop, the door and the split between the islands.
            byte[,,] g = HnrBazaar.Islands(Seed, out x0, out y0, out z0, out shopLift, out doorZ, out shopY, out shopReach);
            sx = g.GetLength(0); sy = g.GetLength(1); sz = g.GetLength(2);
            // Cells with z below split form the door island, and the rest form the shop island. A
            // shopReach of 7.3 gives split 8.
            int split = Mathf.CeilToInt(shopReach);

            islandA = new GameObject("Island_Door").transform;
            islandA.SetParent(transform, false);
            // Chamber-local lamp positions and ranges, handed to BazaarLight before any blocks are
            // built so the BazaarLight.At callbacks below can use them.
            lights = new[]{
                (new Vector3(0f, 4f, 0f) * M, 11f * M),
                (new Vector3(0f, 6f + shopY, doorZ) * M, 14f * M),
            };
            BazaarLight.Set(transform, lights);

            // Maps block coordinates to grid indices and gives 0 outside the grid, so callers may
            // ask past its edges.
            byte B(int x, int y, int z)
            {
                int ix = x - x0, iy = y - y0, iz = z - z0;
                return ix >= 0 && iy >= 0 && iz >= 0 && ix < sx && iy < sy && iz < sz ? g[ix, iy, iz] : (byte)0;
            }
            var landA = new GameObject("Blocks").transform;
            landA.SetParent(islandA, false);
            landA.localPosition = new Vector3(-0.5f, 0f, -0.5f) * M;
            // Both islands read the same grid with a z filter and a z range, so they line up at
            // home while staying separate transforms. That lets islandA move on its own.
            EndDimension.BuildBlocks(landA, (x, y, z) => z < split ? B(x, y, z) : (byte)0, x0, x0 + sx - 1, y0, y0 + sy - 1, z0, split - 1,
                b => HnrBazaar.StoneMat, p => BazaarLight.At(landA.TransformPoint(p)), null);
            UnityEngine.Transform shopIsland = new GameObject("Island_Shop").transform;
            shopIsland.SetParent(transform, false);
            var landB = new GameObject("Blocks").transform;
            landB.SetParent(shopIsland, false);
            landB.localPosition = new Vector3(-0.5f, 0f, -0.5f) * M;
            EndDimension.BuildBlocks(landB, (x, y, z) => z >= split ? B(x, y, z) : (byte)0, x0, x0 + sx - 1, y0, y0 + sy - 1, split, z0 + sz - 1,
                b => HnrBazaar.StoneMat, p => BazaarLight.At(landB.TransformPoint(p)), null);
            CL_Lamp lampA = EndDimension.MakeLamp(islandA, new Vector3(0f, 4f, 0f), new Color(0.85f, 0.85f, 0.9f), "Bazaar Lamp");
            lampA.intensity = 0.9f; lampA.range = lampA.curRange = 12f;
            CL_Lamp lampB = EndDimension.MakeLamp(shopIsland, new Vector3(0f, 6f + shopY, doorZ), new Color(0.85f, 0.85f, 0.9f), "Bazaar Lamp");
            lampB.intensity = 0.9f; lampB.range = lampB.curRange = 18f;

            var exitAnchor = new GameObject("HNR_BazaarExit").transform;
            exitAnchor.SetParent(islandA, false);
            // The anchor sits under islandA, so the exit door travels with the door island.
            exitAnchor.localPosition = new Vector3(0f, 11f / 16f, doorZ * M + 0.003f);
            exitAnchor.localRotation = Quaternion.identity;
            var exit = HnrBazaar.Door(exitAnchor, M, M);
            BazaarLight.Tint(exit.GetComponent<Renderer>(), exit.transform.position);
            var ex = exit.AddComponent<BazaarExit>();
            // The exit needs the chamber for LeaveChamber and this place for Leaving and the Unit
            // lookup.
            ex.chamber = chamber;
            ex.place = this;

            // Taken once every child exists. awayA lies 37.5 units up and 37.5 back from it,
            // because 30 × 1.25 = 37.5.
            homeA = islandA.localPosition;
            awayA = homeA + new Vector3(0f, FallBelow, -30f) * M;
            // World point on the shop island for items with no shop spot. With shopY 2 and
            // shopLift 10 it is local (0, 2.5, 8.5).
            bSpawn = transform.TransformPoint(new Vector3(0f, shopY * M, (shopLift - 3.2f) * M));
            var unit = GetComponent<UnitRoom>();
            // A Unit chamber seats the Unit in place of the shop. Otherwise a shop is built only
            // when it is not closed for this seed and the player is not a thief.
            if (unit != null)
            {
                unit.Seat(shopIsland, shopLift, shopY);
            }
            else if (!TestificateShop.Closed(Seed) && !TestificateShop.Thief)
            {
                shop = TestificateShop.Build(shopIsland, Seed, shopLift, shopY);
            }
            gameObject.AddComponent<BazaarMoon>();

            // Under the whole place: catches whatever falls.
            var catcher = new GameObject("Void_Catch") { layer = 2 };
            // Layer 2 is Unity's built-in Ignore Raycast layer.
            catcher.transform.SetParent(transform, false);
            // The box is centred 20 units below the origin and 3.75 units tall each way, so items
            // are caught well above the player's kill depth of 30.
            catcher.transform.localPosition = new Vector3(0f, -16f, shopLift * 0.5f) * M;
            var cbox = catcher.AddComponent<BoxCollider>();
            cbox.isTrigger = true;
            cbox.size = new Vector3(120f, 6f, 120f) * M;
            catcher.AddComponent<BazaarVoidCatch>().place = this;

            Plugin.Log.LogInfo($"[bazaar] its void made (seed {Seed}): the second island {shopLift:0.0} blocks on");
            // Placed here as well as in OnEnable.
            PutOnSpawn();
        }

        /// <summary>
        /// A shop item is being carried off.
        /// </summary>
        internal bool Carrying => shop != null && shop.Carrying();

        private Transform islandA;
        private Vector3 homeA;
        private Vector3 awayA;
        private float awayK;
        private float awayVel;
        private Vector3 bSpawn;
        private TestificateShop shop;
        private (Vector3, float)[] lights;
        private void Update()
        {
            var pl = ENT_Player.playerObject;
            if (pl == null || chamber == null)
            {
                return;
            }
            // What's held stays with its carrier until it lets go, and comes back then.
            bool held = Carrying;
            // Blend target: 1 moves the door island away, 0 brings it home.
            float target = held ? 1f : 0f;
            // While an item is carried and the player hangs from or stands on the door island,
            // motion freezes so the ground does not slide out from under them.
            if (held && Holding(pl))
            {
                awayVel = 0f;
            }
            else if (!Mathf.Approximately(awayK, target) || awayVel != 0f)
            {
                // Smooth time is 6 seconds going away and 2.5 seconds coming back.
                float L = target > 0.5f ? 6f : 2.5f;
                awayK = Mathf.SmoothDamp(awayK, target, ref awayVel, L);
                // Snaps once close, so this branch stops running when at rest.
                if (Mathf.Abs(awayK - target) < 0.001f && Mathf.Abs(awayVel) < 0.001f)
                {
                    awayK = target; awayVel = 0f;
                }
                // Smoothstep eases the ends: awayK 0.25 gives 0.15625, and 0.5 stays 0.5.
                float e = awayK * awayK * (3f - 2f * awayK);
                islandA.localPosition = Vector3.Lerp(homeA, awayA, e);
            }

            // Once fell is set it stays true for this component, so Kill runs at most once per
            // place.
            if (fell || pl.transform.position.y > transform.position.y - FallBelow)
            {
                return;
            }
            fell = true;
            Plugin.Log.LogInfo("[bazaar] fell into the void");
            pl.Kill("falling");
        }
        private bool Holding(ENT_Player pl)
        {
            // A hand in HOLD on a target or handhold under islandA counts as holding.
            foreach (var hand in pl.hands)
            {
                if (hand != null && hand.interactState == ENT_Player.InteractType.HOLD
                    && ((hand.holdTarget != null && hand.holdTarget.IsChildOf(islandA))
                        || (hand.handhold != null && hand.handhold.transform.IsChildOf(islandA))))
                {
                    return true;
                }
            }
            var cc = pl.cCon;
            if (cc == null)
            {
                return false;
            }
            var tr = cc.transform;
            float sy = tr.lossyScale.y;
            float rad = cc.radius * sy;
            var feet = tr.TransformPoint(cc.center);
            // seg is the offset from the capsule centre to each end sphere, floored at 0. Height 2
            // and radius 0.5 at scale 1 give 0.5.
            float seg = Mathf.Max(0f, cc.height * sy * 0.5f - cc.radius * sy);
            // The test capsule reaches 0.06 further down and is 0.08 wider than the controller, so
            // standing contact registers. Triggers are ignored.
            int n = Physics.OverlapCapsuleNonAlloc(feet + Vector3.up * seg, feet - Vector3.up * (seg + 0.06f), rad + 0.08f, touching,
                -1, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                if (touching[i] != null && touching[i].transform.IsChildOf(islandA))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// A shared buffer of 16: overlaps beyond that are not returned.
        /// </summary>
        private static readonly Collider[] touching = new Collider[16];

        /// <summary>
        /// Something that fell into the void: a shop item goes back to its spot, anything else back onto the shop island.
        /// </summary>
        internal void Caught(Item_Object o)
        {
            // Inactive items are skipped.
            if (o == null || !o.gameObject.activeInHierarchy)
            {
                return;
            }
            // The shop gets the first chance to return its own item. Anything else lands 0.75
            // above bSpawn with a random yaw.
            if (shop == null || !shop.PutBack(o))
            {
                o.transform.SetPositionAndRotation(bSpawn + Vector3.up * 0.6f * 1.25f,
                    Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            }
            var rb = o.GetComponent<Rigidbody>();
            // Velocities are cleared only on non-kinematic bodies.
            if (rb != null && !rb.isKinematic)
            {
                rb.velocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
            }
            Plugin.Log.LogInfo("[bazaar] " + o.name + " fell into the void: put back");
        }

        /// <summary>
        /// The exit: the shop settles what was taken when the door is left.
        /// </summary>
        internal void Leaving()
        {
            // Called by BazaarExit before its hinge swings. Without a shop nothing is settled.
            if (shop != null)
            {
                shop.Stolen();
            }
        }

        private bool fell;
    }

    /// <summary>
    /// The moon over the place: kept ahead of the camera, now and then glitching through its other frames, with the fog turned black.
    /// </summary>
    public class BazaarMoon : MonoBehaviour
    {
        /// <summary>
        /// Static, so frames and meshes load once and are shared by every moon.
        /// </summary>
        private static readonly List<Texture2D> frames = new List<Texture2D>();
        private static readonly List<Mesh> meshes = new List<Mesh>();
        private Transform moon;
        private MeshFilter filter;
        private Material mat;
        private Material depthMat;
        private float glitchUntil;
        private float nextGlitchFrame;
        private float nextGlitch;
        private int frame = -1;
        private FXManager.FXZoneStore fog;

        private void Awake()
        {
            if (frames.Count == 0)
            {
                // Loads moon_0, moon_1 and so on until the first missing file. A gap ends the
                // list.
                for (int i = 0; ; i++)
                {
                    var tex = MinerPickaxe.Load(Path.Combine(EndDimension.Dir, $"moon_{i}.png"));
                    if (tex == null)
                    {
                        break;
                    }
                    frames.Add(tex);
                    meshes.Add(EndDimensionFX.MoonMesh(tex));
                }
            }
            // With no frames no moon is made. LateUpdate then returns early, and the fog is never
            // queued.
            if (frames.Count == 0)
            {
                return;
            }
            var go = new GameObject("Bazaar Moon");
            go.transform.SetParent(transform, false);
            moon = go.transform;
            filter = go.AddComponent<MeshFilter>();
            filter.sharedMesh = meshes[0];
            // The mesh is drawn once per material in queue order: first a black copy at 2450, then
            // the sprite copy at 2451. Both share the current frame's texture.
            depthMat = new Material(MCItems.CutoutMat ?? MCItems.WorldMat)
            {
                name = "hnr_bazaar_moon_depth", renderQueue = 2450, color = Color.black
            };
            mat = new Material(Shader.Find("Sprites/Default"))
            {
                name = "hnr_bazaar_moon", renderQueue = 2451, color = Color.white
            };
            mat.mainTexture = depthMat.mainTexture = frames[0];
            var rend = go.AddComponent<MeshRenderer>();
            rend.sharedMaterials = new[] { depthMat, mat };
            rend.shadowCastingMode = ShadowCastingMode.Off;
            // Unscaled time, so the time scale does not affect glitch timing.
            nextGlitch = Time.unscaledTime + Random.Range(9f, 25f);

            // Carries over the default look's tint, gamma and invert, falling back to white and
            // zeros without an FX manager.
            var look = FXManager.fxMan != null ? FXManager.fxMan.defaultLook : null;
            fog = new FXManager.FXZoneStore
            {
                blend = 1f,
                priority = 20,
                data = new FXManager.FXData
                {
                    affectGeneral = false,
                    affectLighting = false,
                    affectHSV = false,
                    affectNoise = false,
                    affectScreenWarp = false,
                    affectDust = false,
                    affectFog = true,
                    fog = Color.black,
                    fogTop = Color.black,
                    fogMultiplier = 0f,
                    fogDitherAmount = 0f,
                    fogDitherLevels = 4,
                    fogTwoToneDist = 1f,
                    affectColor = true,
                    minCol = Color.black,
                    offset = 0f,
                    worldTint = look != null ? look.worldTint : Color.white,
                    gamma = look != null ? look.gamma : 0f,
                    invert = look != null ? look.invert : 0f,
                },
            };
        }

        private void LateUpdate()
        {
            var cam = Camera.main;
            if (cam == null || moon == null)
            {
                return;
            }
            // Up 1.6 plus the chamber's forward, normalised. The moon follows the camera's
            // position but not its rotation, 40 units away.
            var dir = (Vector3.up * 1.6f + transform.forward).normalized;
            moon.position = cam.transform.position + dir * 40f;
            moon.rotation = Quaternion.LookRotation(dir, transform.forward);
            moon.localScale = Vector3.one * 24.8f;

            float now = Time.unscaledTime;
            // Each glitch lasts 0.15 to 0.4 seconds, and the next comes 9 to 25 seconds later.
            if (now >= nextGlitch)
            {
                glitchUntil = now + Random.Range(0.15f, 0.4f);
                nextGlitch = now + Random.Range(9f, 25f);
            }
            int want = 0;
            // During a glitch the frame is drawn from 1 to Count−1 about 14 times a second. want
            // <= 0 forces a pick on the glitch's first frame. Outside a glitch the frame is 0.
            if (now < glitchUntil && frames.Count > 1)
            {
                want = frame;
                if (now >= nextGlitchFrame || want <= 0)
                {
                    nextGlitchFrame = now + 1f / 14f;
                    want = Random.Range(1, frames.Count);
                }
            }
            // Swaps texture and mesh only on a change. frame starts at −1, so the first LateUpdate
            // applies frame 0.
            if (want != frame && want < frames.Count)
            {
                frame = want;
                mat.mainTexture = depthMat.mainTexture = frames[want];
                filter.sharedMesh = meshes[want];
            }
            if (FXManager.fxZones != null)
            {
                // Queued on every LateUpdate with its own priority of 20.
                FXManager.fxZones.Enqueue(fog, fog.priority);
            }
        }

        /// <summary>
        /// Only the per-instance materials are destroyed. The static textures and meshes stay.
        /// </summary>
        private void OnDestroy()
        {
            if (mat != null)
            {
                Destroy(mat);
            }
            if (depthMat != null)
            {
                Destroy(depthMat);
            }
        }
    }

    /// <summary>
    /// Passes clicks on to a button.
    /// </summary>
    public class DoorButton : MonoBehaviour, Clickable
    {
        internal CL_Button target;
        /// <summary>
        /// Without a target the button cannot be interacted with.
        /// </summary>
        public bool CanInteract(Interaction info) => target != null && target.CanInteract(info);
        public void Interact(Clickable.InteractionInfo info)
        {
            if (target != null)
            {
                target.Interact(info);
            }
        }
        public GameObject GetGameObject() => gameObject;
        public ObjectTagger GetTagger() => GetComponent<ObjectTagger>();
    }

    /// <summary>
    /// The door out: it swings open, then the chamber is left by the normal road. Held shut while the forge is busy or the Unit keeps it locked.
    /// </summary>
    public class BazaarExit : MonoBehaviour, Clickable
    {
        internal M_Chamber chamber;
        internal BazaarVoid place;
        private bool leaving;
        /// <summary>
        /// Mirrors the guards in Interact.
        /// </summary>
        public bool CanInteract(Interaction info) =>
            chamber != null && !leaving && !CuprumForge.Busy;

        public void Interact(Clickable.InteractionInfo info)
        {
            if (chamber == null || leaving || CuprumForge.Busy)
            {
                return;
            }
            // The Unit keeps the door held while there are still bodies in you: it comes back open once they're all gone.
            var unit = place != null ? place.GetComponent<UnitRoom>() : null;
            // The UnitRoom is looked up on the place's object. A locked exit knocks instead of
            // leaving.
            if (unit != null && unit.LocksExit)
            {
                unit.Knock(transform);
                return;
            }
            StartCoroutine(Leave());
        }

        private IEnumerator Leave()
        {
            // Blocks a second Leave while this one runs.
            leaving = true;
            try
            {
                // Settled before the swing, so the shop settles even without a hinge.
                place?.Leaving();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[bazaar] leaving: " + e.Message);
            }
            var hinge = transform.parent != null ? transform.parent.GetComponent<TrapdoorHinge>() : null;
            if (hinge != null)
            {
                yield return hinge.Swing();
            }
            CL_UIManager.instance?.FlashVignette("fade");
            try
            {
                // If LeaveChamber throws, the hinge is still shut and leaving is cleared.
                chamber.LeaveChamber();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[bazaar] leave: " + e.Message);
            }
            hinge?.Shut();
            leaving = false;
        }

        public GameObject GetGameObject() => gameObject;
        public ObjectTagger GetTagger() => GetComponent<ObjectTagger>();
    }

    /// <summary>
    /// A part that swings up on its edge and is a plain block again shut.
    /// </summary>
    public class TrapdoorHinge : MonoBehaviour
    {
        /// <summary>
        /// Seconds taken to swing fully open.
        /// </summary>
        private const float SwingTime = 0.2f;

        internal System.Collections.IEnumerator Swing()
        {
            Solid(false); // nothing to stand on while moving
            var snd = HnrBazaar.OpenSounds;
            if (snd.Length > 0)
            {
                AudioManager.PlaySound(snd[Random.Range(0, snd.Length)], transform.position, 0.9f,
                    Random.value * 0.1f + 0.9f, 1f, false, 1f, null, "");
            }
            // Ease-out curve: at t = 0.1, x 0.5 becomes 0.75, which is −67.5 degrees.
            for (float t = 0f; t < SwingTime; t += Time.deltaTime)
            {
                float x = t / SwingTime;
                x = 1f - (1f - x) * (1f - x);
                transform.localRotation = Quaternion.Euler(-90f * x, 0f, 0f);
                yield return null;
            }
            // The loop stops short of the end, so the final angle is set here.
            transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
        }


        private Coroutine rattling;

        /// <summary>
        /// A quick rattle in place, then shut once more.
        /// </summary>
        internal void Rattle()
        {
            // Stops any running rattle, so only one rattle runs at a time.
            if (rattling != null)
            {
                StopCoroutine(rattling);
            }
            rattling = StartCoroutine(Rattling());
        }

        private IEnumerator Rattling()
        {
            const float dur = 0.3f;
            for (float t = 0f; t < dur; t += Time.deltaTime)
            {
                float x = 1f - t / dur;
                // Pitch bumps up to −4 degrees with |sin(70t)|, under a quadratically fading
                // amplitude, plus a small yaw jitter. Colliders are not touched.
                transform.localRotation = Quaternion.Euler(
                    -4f * x * x * Mathf.Abs(Mathf.Sin(t * 70f)), Random.Range(-0.6f, 0.6f) * x, 0f);
                yield return null;
            }
            transform.localRotation = Quaternion.identity;
            rattling = null;
        }

        internal void Shut()
        {
            // Colliders come back only here, not at the end of Swing.
            transform.localRotation = Quaternion.identity;
            Solid(true);
        }

        private void Solid(bool on)
        {
            // The true argument includes colliders on inactive children.
            foreach (var col in GetComponentsInChildren<Collider>(true))
            {
                col.enabled = on;
            }
        }
    }

    /// <summary>
    /// A loader with a door waits until its hatch has swung open.
    /// </summary>
    [HarmonyPatch(typeof(UT_ChamberLoader), "EnterChamber")]
    internal static class BazaarEntryPatch
    {
        /// <summary>
        /// Returning false skips the original EnterChamber. A held entry is replayed later by
        /// BazaarDoor.Open.
        /// </summary>
        private static bool Prefix(UT_ChamberLoader __instance)
        {
            try
            {
                var door = __instance != null ? __instance.GetComponent<BazaarDoor>() : null;
                // Loaders without a door run as usual.
                return door == null || !door.HoldEntry(__instance);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[bazaar] entry: " + e.Message);
                return true; // a loader that cannot be asked opens, as always
            }
        }
    }
}
