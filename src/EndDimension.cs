using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace HerobrineNotRemoved
{
    /// <summary>
    /// The lines Herobrine says in chat while the End is climbed: one per alcove row reached, and
    /// the last as the top breaks. Read from climb.json in the End's folder when it is there.
    /// </summary>
    internal sealed class EndClimb
    {
        public List<string> lines;
        public string top;

        // Said when no climb.json is shipped: one line for each alcove row, then the top's.
        static readonly string[] Said =
        {
            "You came a long way to die up here.",
            "There is no floor under this place.",
            "Every hold you take, I have already taken.",
            "Look down. That is the way you came.",
            "Your friends stopped climbing a long time ago.",
            "Closer.",
            "I can hear your hands shaking.",
        };
        const string SaidTop = "Then let us see what you are made of.";

        internal static EndClimb Load(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    var read = JsonConvert.DeserializeObject<EndClimb>(File.ReadAllText(path));
                    // A file without lines keeps the built-in ones; a file without a top line
                    // breaks the top in silence.
                    if (read != null && read.lines != null && read.lines.Count > 0)
                    {
                        read.lines.RemoveAll(string.IsNullOrWhiteSpace);
                        Plugin.Log.LogInfo($"[end] the climb: {read.lines.Count} line(s) from {Path.GetFileName(path)}");
                        return read;
                    }
                    Plugin.Log.LogWarning("[end] " + Path.GetFileName(path) + " has no lines: the climb's own are said");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[end] the climb's lines: " + e.Message);
            }
            return new EndClimb { lines = new List<string>(Said), top = SaidTop };
        }
    }

    /// <summary>
    /// The End: the void the run is carried into for the last fight. A stone island with an
    /// obsidian pillar stands in it; the pillar is climbed alcove by alcove while Herobrine talks
    /// in chat and waits on its top. Reaching him breaks the top: an arena is raised round it over
    /// a lake of lava, his rage is let loose, and Rho comes to trade. After his fall the climber
    /// is set on a small island of its own, where Rho says goodbye. Under the first island, at
    /// its very bottom, a trident is stuck, lit by a violet light.
    /// One block is 1.25 world units; the root sits far from every level, at the foot of the
    /// pillar, on the island's top.
    /// </summary>
    internal static partial class EndDimension
    {
        internal const float B = 1.25f;
        /// <summary>
        /// The pillar is round, 19 blocks across (cells -9..9 round its axis): its top is wide
        /// enough to stand on well back from the middle, and becomes the arena's middle.
        /// </summary>
        internal const int PillarHalf = 9;
        internal const float PillarRadius = PillarHalf + 0.5f;
        /// <summary>Block rows of the pillar; its top is at TopRow blocks above the root.</summary>
        internal const int TopRow = 40;
        /// <summary>An alcove every AlcoveStep rows, the first at AlcoveStep.</summary>
        const int AlcoveStep = 5;
        const int IslandRadius = 18;
        const int IslandDepth = 6;
        /// <summary>Where the climber arrives: in front of the pillar, on the island.</summary>
        static readonly Vector3Int Arrival = new Vector3Int(0, 0, -14);
        static readonly Vector3 Origin = new Vector3(8000f, 1200f, 8000f);

        static Transform root, climbPart;
        static bool built;
        static readonly List<int> alcoveRows = new List<int>();
        static EndClimb climb;
        static bool hooked;

        /// <summary>The End's own files: its moon, music, lava, titles and sounds.</summary>
        internal static string Dir => Path.Combine(Plugin.AssetDir, "miner", "end");

        /// <summary>The End's root, at the foot of the pillar; everything in the End hangs under it.</summary>
        internal static Transform Root => root;

        /// <summary>In the End: it is built and shown (the King's court hides it).</summary>
        internal static bool Inside => built && root != null && root.gameObject.activeSelf;

        /// <summary>The climb's chat lines, read once.</summary>
        internal static EndClimb Climb => climb ??= EndClimb.Load(Path.Combine(Dir, "climb.json"));

        /// <summary>The rows (in blocks above the root) of the alcove floors, bottom to top.</summary>
        internal static List<int> AlcoveRows
        {
            get
            {
                if (alcoveRows.Count == 0)
                    for (int r = AlcoveStep; r < TopRow - 2; r += AlcoveStep) alcoveRows.Add(r);
                return alcoveRows;
            }
        }

        // --- The story so far ---

        /// <summary>Herobrine's rage, once spawned for the arena.</summary>
        internal static Herobrine Rage { get; private set; }
        /// <summary>The climber refused Rho's edge: the fight goes the climber's own way.</summary>
        internal static bool YourWay;
        /// <summary>Rho came to the arena (his scene has begun).</summary>
        internal static bool RhoCame;
        /// <summary>Rho's scene is done, whatever was chosen.</summary>
        internal static bool RhoTraded;
        /// <summary>Rho's blade was taken.</summary>
        internal static bool RhoAccepted;
        /// <summary>Herobrine has fallen and the climber is on the island after him.</summary>
        internal static bool After;

        // --- Lights ---

        /// <summary>Every lamp of the End; the End's look lights only the nearest few.</summary>
        internal static readonly List<CL_Lamp> Lamps = new List<CL_Lamp>();
        /// <summary>The violet light beside the trident, while it is there.</summary>
        internal static CL_Lamp GiftLamp;
        internal static float GiftLight = 2.2f;
        internal static float GiftLightRange = 9f;

        /// <summary>The moonlight over the climber (before the arena).</summary>
        internal static float LightIntensity { get; private set; } = 1.1f;
        internal static float LightRange { get; private set; } = 34f;
        /// <summary>The soft light at the climber's eyes.</summary>
        internal static float FillIntensity { get; private set; } = 0.45f;
        internal static float FillRange { get; private set; } = 11f;
        /// <summary>The light over the arena, which takes the moonlight's place once it is up.</summary>
        internal static float ArenaIntensity { get; private set; } = 1.8f;
        internal static float ArenaRange { get; private set; } = 48f;

        internal static void SetLight(float intensity, float range)
        {
            LightIntensity = Mathf.Max(0f, intensity);
            LightRange = Mathf.Max(0f, range);
            Plugin.Log.LogInfo($"[end] the moonlight: {LightIntensity} over {LightRange}");
        }

        internal static void SetFill(float intensity, float range)
        {
            FillIntensity = Mathf.Max(0f, intensity);
            FillRange = Mathf.Max(0f, range);
            Plugin.Log.LogInfo($"[end] the fill light: {FillIntensity} over {FillRange}");
        }

        internal static void SetArenaLight(float intensity, float range)
        {
            ArenaIntensity = Mathf.Max(0f, intensity);
            ArenaRange = Mathf.Max(0f, range);
            Plugin.Log.LogInfo($"[end] the arena's light: {ArenaIntensity} over {ArenaRange}");
        }

        // --- Places ---

        /// <summary>A point in the root's space, given in blocks (x and z at block centres).</summary>
        internal static Vector3 At(float x, float y, float z)
            => root != null ? root.TransformPoint(new Vector3(x, y, z) * B) : Origin + new Vector3(x, y, z) * B;

        /// <summary>The centre of the pillar's top, on its surface; the arena's centre once it is up.</summary>
        internal static Vector3 TopCentre => At(0f, TopRow, 0f);

        /// <summary>Where the climber's eyes are turned on arriving: the pillar, a third of the way up.</summary>
        internal static Vector3 PillarLook => At(0f, TopRow * 0.4f, 0f);

        /// <summary>Below this the void hurts: well under the island and the trident beneath it.</summary>
        internal static float VoidY => (root != null ? root.position.y : Origin.y) - (IslandDepth + 26) * B;

        /// <summary>
        /// The climber has reached the top where Herobrine waits: feet on the top, or over it
        /// within a block and a half of its rim. Never once the arena is up or after the fight.
        /// </summary>
        internal static bool NearWaiting(ENT_Player pl)
        {
            if (pl == null || pl.dead || !Inside || ArenaUp || After) return false;
            Vector3 p = root.InverseTransformPoint(Feet(pl)) / B;
            return p.y >= TopRow - 0.6f && p.y <= TopRow + 4f
                && new Vector2(p.x, p.z).magnitude <= PillarRadius + 1.5f;
        }

        /// <summary>The soles of the climber: the controller's bottom, or 1 below the centre.</summary>
        internal static Vector3 Feet(ENT_Player pl)
        {
            var cc = pl.cCon;
            float down = cc != null ? (cc.height * 0.5f - cc.center.y) * pl.transform.lossyScale.y : 1f;
            return pl.transform.position - Vector3.up * down;
        }

        /// <summary>Puts the climber's feet at a point, facing as given.</summary>
        internal static void Stand(ENT_Player pl, Vector3 feet, Vector3 facing)
        {
            var cc = pl.cCon;
            float lift = cc != null
                ? (cc.height * 0.5f - cc.center.y) * pl.transform.lossyScale.y + cc.skinWidth + 0.02f : 1f;
            facing.y = 0f;
            if (facing.sqrMagnitude < 1e-4f) facing = Vector3.forward;
            pl.Teleport(feet + Vector3.up * lift, Quaternion.LookRotation(facing.normalized, Vector3.up), false);
            pl.ResetCameraInterpolation();
        }

        // --- Entering ---

        /// <summary>
        /// Carries the climber into the End: the run's world is put away, the End is built (once
        /// per scene), and the climber stands before the pillar with Herobrine waiting on top.
        /// </summary>
        internal static void Enter(ENT_Player pl)
        {
            if (pl == null || pl.dead) return;
            if (!Inside) Build();
            if (root == null) return;
            RhoScene.Preload();
            // Back at the start of the climb unless the fight has already begun.
            if (!ArenaUp && !After)
            {
                Stand(pl, At(Arrival.x, Arrival.y, Arrival.z), At(0f, Arrival.y, 0f) - At(Arrival.x, Arrival.y, Arrival.z));
                Waiting();
            }
            Plugin.Log.LogInfo($"[end] the climber is in the End, at {pl.transform.position}");
        }

        // Herobrine, placed on the pillar's top to wait for the climber.
        static void Waiting()
        {
            try
            {
                // A rage already loose is not taken off the arena to stand and wait.
                if (Rage != null || HerobrineManager.All.Exists(x => x != null && x.rage)) return;
                var h = HerobrineManager.ScriptedAt(TopCentre);
                Plugin.Log.LogInfo(h != null ? "[end] Herobrine waits on the top" : "[end] no Herobrine to wait on the top");
            }
            catch (Exception e) { Plugin.Log.LogWarning("[end] Herobrine on the top: " + e.Message); }
        }

        /// <summary>Everything the End keeps between calls, cleared for a fresh End.</summary>
        static void Forget()
        {
            Rage = null;
            YourWay = RhoCame = RhoTraded = RhoAccepted = After = false;
            arenaUp = false;
            arena = null;
            lava = null;
            after = null;
            afterCells = null;
            GiftLamp = null;
            Lamps.Clear();
        }

        static void Hook()
        {
            if (hooked) return;
            hooked = true;
            // A new scene is a new run (or the menu): the End of the old one is gone with it.
            SceneManager.activeSceneChanged += (_, __) =>
            {
                if (root != null) UnityEngine.Object.Destroy(root.gameObject);
                root = null;
                built = false;
                Forget();
            };
        }

        /// <summary>Builds the End: the island, the pillar and its alcoves, the shrine, the trident.</summary>
        static void Build()
        {
            Hook();
            // An End hidden by the court, or left from before, is thrown away and made again.
            if (root != null) UnityEngine.Object.Destroy(root.gameObject);
            Forget();
            built = false;
            var pl = ENT_Player.playerObject;
            try
            {
                if (WorldLoader.instance != null && (pl == null || !pl.transform.IsChildOf(WorldLoader.instance.transform)))
                    WorldLoader.instance.gameObject.SetActive(false);
                if (DEN_DeathFloor.instance != null) DEN_DeathFloor.instance.SetActive(false);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[end] putting the world away: " + e.Message); }

            var go = new GameObject("HNR The End");
            go.transform.position = Origin;
            root = go.transform;
            climbPart = new GameObject("The Climb").transform;
            climbPart.SetParent(root, false);

            int blocks;
            try
            {
                blocks = BuildIsland();
                blocks += BuildPillar();
            }
            catch (Exception e)
            {
                // Without its ground there is no End to be in.
                Plugin.Log.LogError("[end] building: " + e);
                UnityEngine.Object.Destroy(go);
                root = climbPart = null;
                return;
            }
            try { Holds(); }
            catch (Exception e) { Plugin.Log.LogWarning("[end] the holds: " + e.Message); }
            LampsOfTheClimb();
            Gift();
            try
            {
                // The shrine beside the way in, turned toward it.
                var corner = At(-7.5f, 0f, -12.5f);
                WitherHusk.Place(climbPart, corner, At(Arrival.x, 0f, Arrival.z) - corner);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[end] the shrine: " + e.Message); }

            WorldLoader.SetCurrentNonLevelParent(root);
            go.AddComponent<EndDirector>();
            go.AddComponent<EndDimensionFX>();
            built = true;
            Plugin.Log.LogInfo($"[end] built at {Origin}: {blocks} collider box(es), {AlcoveRows.Count} alcove(s), {Lamps.Count} lamp(s), the top at {TopCentre.y:0.#}");
        }

        // The island: end stone, round with a wobbling rim, thinning away from its middle.
        static int BuildIsland()
        {
            var rnd = new System.Random(1108);
            int salt = rnd.Next(1, 997);
            int R = IslandRadius;
            var depth = new int[2 * R + 1, 2 * R + 1];
            for (int x = -R; x <= R; x++)
                for (int z = -R; z <= R; z++)
                {
                    float wob = Mathf.PerlinNoise((x + salt) * 0.31f, (z + salt) * 0.31f) * 2.2f - 1.1f;
                    float d = Mathf.Sqrt(x * x + z * z);
                    if (d > R - 1.5f + wob) continue;
                    // The lowest point is the middle: IslandDepth blocks down, the rim one.
                    float k = 1f - d / R;
                    depth[x + R, z + R] = Mathf.Max(1, Mathf.RoundToInt(1 + (IslandDepth - 1) * Mathf.Sqrt(Mathf.Clamp01(k))));
                }
            islandDepth = depth;
            var blocks = Blocks(climbPart, "Island");
            return BuildBlocks(blocks, (x, y, z) =>
            {
                if (x < -R || x > R || z < -R || z > R || y >= 0) return (byte)0;
                return -y <= depth[x + R, z + R] ? EndStone : (byte)0;
            }, -R, R, -IslandDepth, -1, -R, R, Mat, Shade, null);
        }

        static int[,] islandDepth;

        /// <summary>How many blocks the island goes down under a column (0 where there is none).</summary>
        static int IslandDepthAt(int x, int z)
        {
            int R = IslandRadius;
            if (islandDepth == null || x < -R || x > R || z < -R || z > R) return 0;
            return islandDepth[x + R, z + R];
        }

        // The alcove cut into the pillar at a row: which face it opens on.
        static Vector3Int AlcoveFace(int index)
        {
            switch (index % 4)
            {
                case 0: return new Vector3Int(0, 0, -1);
                case 1: return new Vector3Int(1, 0, 0);
                case 2: return new Vector3Int(0, 0, 1);
                default: return new Vector3Int(-1, 0, 0);
            }
        }

        static bool InAlcove(int x, int y, int z)
        {
            var rows = AlcoveRows;
            for (int i = 0; i < rows.Count; i++)
            {
                int r = rows[i];
                if (y < r || y > r + 1) continue;
                var f = AlcoveFace(i);
                // One block deep into the face, three wide.
                if (f.z != 0 && z == f.z * PillarHalf && Mathf.Abs(x) <= 1) return true;
                if (f.x != 0 && x == f.x * PillarHalf && Mathf.Abs(z) <= 1) return true;
            }
            return false;
        }

        /// <summary>Whether a column is the pillar's.</summary>
        internal static bool InPillar(int x, int z) => x * x + z * z <= PillarRadius * PillarRadius;

        // The pillar: obsidian from the island up to the top, with its alcoves cut out.
        static int BuildPillar()
        {
            var blocks = Blocks(climbPart, "Pillar");
            return BuildBlocks(blocks, (x, y, z) =>
            {
                if (y < 0 || y >= TopRow || !InPillar(x, z)) return (byte)0;
                if (InAlcove(x, y, z)) return (byte)0;
                return Obsidian;
            }, -PillarHalf, PillarHalf, 0, TopRow - 1, -PillarHalf, PillarHalf, Mat, Shade, null);
        }

        /// <summary>A child whose cells sit on the root's block grid (block x spans x-0.5..x+0.5).</summary>
        internal static Transform Blocks(Transform parent, string name)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = new Vector3(-0.5f, 0f, -0.5f) * B;
            return t;
        }

        // The holds up the pillar: a small ledge on every face at every row, wandering side to
        // side, and a sill under each alcove; then a way under the island to the trident.
        static void Holds()
        {
            var holds = new GameObject("Holds").transform;
            holds.SetParent(climbPart, false);
            int n = 0;
            for (int y = 1; y < TopRow; y++)
                for (int f = 0; f < 4; f++)
                {
                    var face = AlcoveFace(f);
                    // Along the face: -1, 0, 1, 0, -1... shifted per face so no two line up.
                    int k = (y + f) % 4;
                    int along = k == 0 ? -1 : k == 2 ? 1 : 0;
                    int x = face.x != 0 ? face.x * PillarHalf : along;
                    int z = face.z != 0 ? face.z * PillarHalf : along;
                    if (InAlcove(x, y, z) || InAlcove(x, y - 1, z)) continue;
                    Ledge(holds, new Vector3(x + face.x * 0.5f, y, z + face.z * 0.5f), face, 0.8f);
                    n++;
                }
            // A sill along the lip of each alcove's floor.
            for (int i = 0; i < AlcoveRows.Count; i++)
            {
                var face = AlcoveFace(i);
                int r = AlcoveRows[i];
                Ledge(holds, new Vector3(face.x * (PillarHalf + 0.5f), r, face.z * (PillarHalf + 0.5f)), face, 3f);
                n++;
            }
            // Under the island: from its rim on the -x side in toward the middle, a hold under
            // every other column, stopping short of the trident.
            for (int x = -IslandRadius; x <= -2; x += 2)
            {
                int d = IslandDepthAt(x, 0);
                if (d <= 0) continue;
                Ledge(holds, new Vector3(x, -d, 0f), Vector3Int.down, 0.6f);
                n++;
            }
            Plugin.Log.LogInfo($"[end] {n} hold(s) on the pillar and under the island");
        }

        /// <summary>A thin grip against a face, its top at the given height (blocks), turned along the face.</summary>
        static void Ledge(Transform parent, Vector3 blocks, Vector3Int face, float width)
        {
            var go = new GameObject("Hold");
            go.transform.SetParent(parent, false);
            const float thick = 0.16f;
            var col = go.AddComponent<BoxCollider>();
            if (face.y != 0)
            {
                // Under a block: a bar across its bottom.
                go.transform.localPosition = new Vector3(blocks.x, blocks.y - thick * 0.5f, blocks.z) * B;
                col.size = new Vector3(width, thick, thick) * B;
            }
            else
            {
                go.transform.localPosition = (blocks + new Vector3(face.x, 0f, face.z) * (thick * 0.5f) - Vector3.up * (thick * 0.5f)) * B;
                col.size = (face.x != 0 ? new Vector3(thick, thick, width) : new Vector3(width, thick, thick)) * B;
            }
            MCEdges.MakeHandhold(go, col);
        }

        // The lamps of the climb: one in each alcove, a few up each face, and round the island.
        static void LampsOfTheClimb()
        {
            var warm = new Color(0.95f, 0.85f, 1f);
            for (int i = 0; i < AlcoveRows.Count; i++)
            {
                var f = AlcoveFace(i);
                AddLamp(climbPart, new Vector3(f.x * (PillarHalf - 0.2f), AlcoveRows[i] + 1.6f, f.z * (PillarHalf - 0.2f)),
                    warm, "Alcove Lamp", 1f, 7f);
            }
            for (int y = 3; y < TopRow; y += 6)
                for (int f = 0; f < 4; f++)
                {
                    var face = AlcoveFace(f);
                    AddLamp(climbPart, new Vector3(face.x * (PillarHalf + 2.5f), y, face.z * (PillarHalf + 2.5f)),
                        new Color(0.7f, 0.6f, 0.9f), "Pillar Lamp", 0.8f, 9f);
                }
            for (int a = 0; a < 6; a++)
            {
                float ang = a * Mathf.PI / 3f + 0.3f;
                AddLamp(climbPart, new Vector3(Mathf.Sin(ang) * (IslandRadius - 3), 2.5f, Mathf.Cos(ang) * (IslandRadius - 3)),
                    new Color(0.8f, 0.75f, 0.95f), "Island Lamp", 0.9f, 10f);
            }
        }

        /// <summary>A lamp of the End's own, kept in Lamps for the nearest-lamp lighting.</summary>
        internal static CL_Lamp AddLamp(Transform parent, Vector3 blocks, Color c, string name, float intensity, float range)
        {
            var lamp = MakeLamp(parent, blocks, c, name);
            lamp.intensity = intensity;
            lamp.range = lamp.curRange = range;
            Lamps.Add(lamp);
            return lamp;
        }

        // The trident at the very bottom of the island, pointing up into it, its violet light, and a drowned on it.
        static void Gift()
        {
            try
            {
                var tier = MinerSpear.TierByKey(Trident.PlainKey) ?? MinerSpear.TierByKey(Trident.Key);
                int d = IslandDepthAt(0, 0);
                // The bottom face of the middle column, a hair inside the stone.
                Vector3 under = At(0f, -d + 0.02f, 0f);
                var spear = tier != null ? MinerSpear.Plant(tier, under, Vector3.up, climbPart) : null;
                if (spear == null)
                {
                    Plugin.Log.LogWarning("[end] no trident to leave under the island");
                    return;
                }
                spear.name = "Sea Gift";
                // The light is its own object beside it: it outlives the trident to fade out.
                var lampGo = new GameObject("Gift Light");
                lampGo.transform.SetParent(climbPart, false);
                lampGo.transform.position = At(0f, -d - 1.2f, 0f);
                var lamp = lampGo.AddComponent<CL_Lamp>();
                lamp.lampActive = true;
                lamp.startColor = lamp.color = SeaGift.Violet;
                lamp.bypassLightmap = 1f;
                lamp.emissiveMult = 1f;
                lamp.intensity = GiftLight;
                lamp.range = lamp.curRange = GiftLightRange;
                lampGo.AddComponent<GiftLightFade>();
                Lamps.Add(lamp);
                GiftLamp = lamp;
                spear.AddComponent<SeaGift>().lamp = lamp;
                ImpaledDrowned.Hang(spear, climbPart, Vector3.up, Vector3.forward);
                Plugin.Log.LogInfo($"[end] a trident under the island at {under}");
            }
            catch (Exception e) { Plugin.Log.LogWarning("[end] the trident: " + e.Message); }
        }
    }
}
