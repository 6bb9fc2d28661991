/*
 * Nested types that `DungeonWorld` uses as plain state holders: JSON-shaped sound and baked-model
 * records, per-entity state for mobs, projectiles, particles, pillars and fluids, mesh-building
 * buffers, and save records. Four Harmony patches connect it to the game. `KillPatch` offers the
 * local player's death to `BeginDeath`, `NoPause` and `NoConsole` block pausing and console
 * updates while `Dungeon.Dying` is set, and `SessionSavePatch` calls `KeepMine` before a session
 * save. The only real logic is in `FluidSheet.Quad`, `Mob.Swing`, the `Fluid` helpers and
 * `IndexedSet`, which keeps cells in a list and an index map in step.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using System.Reflection.Emit;
using HarmonyLib;
using TMPro;
using DG.Tweening;
using UnityEngine.Rendering;
#nullable disable
namespace HerobrineNotRemoved
{
	public partial class DungeonWorld : MonoBehaviour
	{
		[Serializable]
		private class SoundTypeJson
		{
			public string name;
			public string[] @break;
			public string[] hit;
			public string[] step;
			public string[] place;
			public string[] fall;
			public float volume = 1f;
			public float pitch = 1f;
		}
		[Serializable]
		private class BlockSoundJson
		{
			/// <summary>
			/// Links a block `id` to a sound type, presumably the `name` of a `SoundTypeJson`
			/// entry.
			/// </summary>
			public string id;
			public string type;
		}
		private sealed class MCSoundType
		{
			internal float volume;
			internal float pitch;
			/// <summary>
			/// Always five lists, the same count as the clip arrays in `SoundTypeJson`. The array
			/// field is readonly, so the lists can be filled but the array is never swapped for
			/// another.
			/// </summary>
			internal readonly List<OneSound>[] by = new List<OneSound>[5]
			{
				new List<OneSound>(),
				new List<OneSound>(),
				new List<OneSound>(),
				new List<OneSound>(),
				new List<OneSound>()
			};
		}
		private sealed class KAnim
		{
			internal float length;
			internal bool loop;
			/// <summary>
			/// One entry per animated channel: a `proto` name, a frame count, and parallel arrays
			/// of key times and vector values.
			/// </summary>
			internal readonly List<(string proto, int frames, float[] keys, Vector3[] vals)> ch = new List<(string, int, float[], Vector3[])>();
		}
		private sealed class Heart
		{
			internal Mob creaking;
			internal int ticker;
			internal int emitter;
			internal Vector3 target;
		}
		private sealed class CutSheet
		{
			internal GameObject go;
			internal Mesh mesh;
			internal readonly List<Vector3> v = new List<Vector3>();
			internal readonly List<Vector2> uv = new List<Vector2>();
			internal readonly List<Color> col = new List<Color>();
			internal readonly List<int> t = new List<int>();
			/// <summary>
			/// `who` grows alongside the mesh lists, recording the cell each piece of geometry came
			/// from.
			/// </summary>
			internal readonly List<Vector3Int> who = new List<Vector3Int>();
		}
		private sealed class ChunkDraw
		{
			/// <summary>
			/// Starts as an empty array rather than null, so reading `pos` before anything is built
			/// is still valid.
			/// </summary>
			internal Vector3[] pos = new Vector3[0];
			internal readonly Dictionary<Vector3Int, Vector2Int> ranges = new Dictionary<Vector3Int, Vector2Int>();
			internal Mesh mesh;
			internal int count;
		}
		private sealed class CutPiece
		{
			internal Texture tex;
			internal readonly List<Vector3> v = new List<Vector3>();
			internal readonly List<Vector2> uv = new List<Vector2>();
			/// <summary>
			/// Each face entry pairs two ints with a point, a normal and a float.
			/// </summary>
			internal readonly List<(int a, int b, Vector3 pv, Vector3 pn, float pvol)> faces = new List<(int, int, Vector3, Vector3, float)>();
			internal readonly List<Vector3> rv = new List<Vector3>();
			internal readonly List<Vector3> rn = new List<Vector3>();
			internal readonly List<Vector2> ruv = new List<Vector2>();
			internal readonly List<Color> rcol = new List<Color>();
			internal readonly List<(int src, Vector3Int world, bool erase)> rim = new List<(int, Vector3Int, bool)>();
		}
		/// <summary>
		/// Patches `ENT_Player.Kill` so the dungeon can take over the local player's death.
		/// </summary>
		[HarmonyPatch(typeof(ENT_Player), "Kill")]
		private static class KillPatch
		{
			/// <summary>
			/// Priority 800 is Harmony's VeryHigh, so this prefix runs before prefixes at normal
			/// priority.
			/// </summary>
			[HarmonyPriority(800)]
			private static bool Prefix(ENT_Player __instance, string type, Damageable.DamageInfo damageInfo, bool __runOriginal)
			{
				try
				{
					// If an earlier prefix has already cancelled `Kill`, this returns false so the
					// original stays skipped.
					if (!__runOriginal)
					{
						return false;
					}
					DungeonWorld dw = Dungeon.World;
					CL_GameManager gm = CL_GameManager.gMan;
					// Returning true lets the game's own `Kill` run. That happens with no world or
					// game manager, for any entity other than the local player, for one already
					// dead, while reviving, and under god mode.
					if (dw == null || __instance != ENT_Player.playerObject || ((GameEntity)__instance).dead || gm == null || gm.IsReviving() || __instance.GetGodMode())
					{
						return true;
					}
					// `BeginDeath` returns true when it handles the death. The prefix then returns
					// false and the original `Kill` is skipped.
					return !dw.BeginDeath(__instance, type, damageInfo);
				}
				catch (Exception e)
				{
					Plugin.Log.LogWarning((object)("[dungeon] dying: " + e.Message));
					// On any exception the normal `Kill` runs, so the player still dies.
					return true;
				}
			}
		}
		[HarmonyPatch(typeof(CL_GameManager), "Pause")]
		private static class NoPause
		{
			[HarmonyPriority(800)]
			private static bool Prefix()
			{
				// Returning false skips `CL_GameManager.Pause` for as long as `Dungeon.Dying` is
				// set.
				return !Dungeon.Dying;
			}
		}
		[HarmonyPatch(typeof(CommandConsole), "LateUpdate")]
		private static class NoConsole
		{
			private static bool Prefix()
			{
				// Same rule for `CommandConsole.LateUpdate`: the console does not update during
				// the dying sequence.
				return !Dungeon.Dying;
			}
		}
		public sealed class BakedModel
		{
			/// <summary>
			/// Plain public fields, so JSON can fill a model's parts, linked by the `parent` name.
			/// </summary>
			public List<BakedPart> parts;
		}
		public sealed class BakedPart
		{
			public string name;
			public string parent;
			public float[] pivot;
			/// <summary>
			/// Vertex, UV, normal and index data are stored as flat arrays.
			/// </summary>
			public float[] v;
			public float[] uv;
			public float[] n;
			public int[] t;
		}
		private sealed class MiteComing
		{
			internal Vector3 at;
			internal Mob pillar;
			internal float left;
			internal float spin;
		}
		private sealed class Rubble
		{
			internal Transform t;
			internal Vector3 p;
			internal Vector3 v;
			internal Vector3 spin;
			internal float age;
		}
		private sealed class Pillar
		{
			/// <summary>
			/// `made` lists the cells this pillar has placed. The int fields are counters and clock
			/// values kept per pillar.
			/// </summary>
			internal Vector3Int c;
			internal int age;
			internal int grown;
			internal int fallClock;
			internal int lastBorn;
			internal int growAt;
			internal float seed;
			internal float flash;
			internal Light light;
			internal bool falling;
			internal bool eternal;
			internal readonly List<Vector3Int> made = new List<Vector3Int>();
		}
		private sealed class SoulCell
		{
			internal Pillar p;
			/// <summary>
			/// Links a cell back to the `Pillar` that owns it, together with a `born` value.
			/// </summary>
			internal int born;
		}
		private sealed class Fleck
		{
			internal Transform t;
			internal MeshRenderer r;
			internal Vector3 p;
			internal Vector3 last;
			internal Vector3 v;
			internal int age;
			internal int life;
			internal float size;
			internal float drag;
			internal FleckKind kind;
			internal Color col;
			internal Texture2D glyph;
			internal bool seek;
			internal Vector3 home;
			internal Vector3 off;
			/// <summary>
			/// `frame` starts at -1, outside any valid frame index.
			/// </summary>
			internal int frame = -1;
		}
		private struct Fluid : IEquatable<Fluid>
		{
			internal byte kind;
			internal byte amount;
			internal bool falling;
			internal bool source;
			/// <summary>
			/// A `kind` of 0 means empty, whatever the other fields hold.
			/// </summary>
			internal bool Empty => kind == 0;
			/// <summary>
			/// Fill fraction on a scale of nine: an `amount` of 9 gives 1.0 and 4 gives about
			/// 0.444.
			/// </summary>
			internal float Own => amount / 9f;
			public bool Equals(Fluid o)
			{
				// Equal only when all four fields match, so the same kind and amount with a
				// different `falling` or `source` flag counts as a change.
				return kind == o.kind && amount == o.amount && falling == o.falling && source == o.source;
			}
		}
		private sealed class Anim
		{
			internal Texture2D[] frames;
			internal int[] order;
			internal int ticks;
			internal Material mat;
			/// <summary>
			/// `shown` starts at -1, which matches no frame index.
			/// </summary>
			internal int shown = -1;
		}
		private sealed class FluidSheet
		{
			internal readonly List<Vector3> v = new List<Vector3>();
			internal readonly List<Vector2> uv = new List<Vector2>();
			internal readonly List<Color> col = new List<Color>();
			internal readonly List<int> t = new List<int>();
			/// <summary>
			/// Appends one quad and keeps the four lists the same length. The index base `i` is
			/// taken from `v.Count` before adding, so this holds only while the lists are filled
			/// through `Quad` alone.
			/// </summary>
			internal void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector2 ua, Vector2 ub, Vector2 uc, Vector2 ud, Color k)
			{
				int i = v.Count;
				v.Add(a);
				v.Add(b);
				v.Add(c);
				v.Add(d);
				// V is flipped to 1 - y, so UVs given with an origin at the top map onto Unity's
				// origin at the bottom. For example, (0.25, 0) becomes (0.25, 1).
				uv.Add(new Vector2(ua.x, 1f - ua.y));
				uv.Add(new Vector2(ub.x, 1f - ub.y));
				uv.Add(new Vector2(uc.x, 1f - uc.y));
				uv.Add(new Vector2(ud.x, 1f - ud.y));
				col.Add(k);
				col.Add(k);
				col.Add(k);
				col.Add(k);
				// Two triangles share the diagonal a–c: (i, i+1, i+2) and (i, i+2, i+3). The first
				// quad gives 0,1,2,0,2,3, and the second starts at 4.
				t.Add(i);
				t.Add(i + 1);
				t.Add(i + 2);
				t.Add(i);
				t.Add(i + 2);
				t.Add(i + 3);
			}
		}
		private sealed class FallingBlock
		{
			internal string id;
			internal string state;
			internal int x;
			internal int z;
			internal float y;
			/// <summary>
			/// `lastY` sits beside `y`, the same current/last pairing used by `Mob`, `Arrow` and
			/// `PuffFx`.
			/// </summary>
			internal float lastY;
			internal float vy;
			internal float startY;
			internal int age;
			internal GameObject go;
		}
		private sealed class Cell
		{
			internal string id;
			internal string state;
			internal GameObject go;
			internal bool natural;
			internal bool hard;
			/// <summary>
			/// `boxesId` and `boxesState` are stored next to `boxes` alongside the cell's own `id`
			/// and `state`.
			/// </summary>
			internal Aabb[] boxes;
			internal string boxesId;
			internal string boxesState;
		}
		[Serializable]
		public class MineRecord
		{
			public int seed;
			public int theme;
			public bool peopled;
			public string biome;
			/// <summary>
			/// The lists start empty, so a freshly made record never has null lists. Entries are
			/// stored as strings.
			/// </summary>
			public List<string> changes = new List<string>();
			public List<string> furnaces = new List<string>();
			public List<string> chests = new List<string>();
			public List<string> signs = new List<string>();
			public List<string> mobs = new List<string>();
			public List<string> fires = new List<string>();
			/// <summary>
			/// -1.0 is the value until something sets it.
			/// </summary>
			public double leftAt = -1.0;
		}
		[Serializable]
		public class MineSave
		{
			/// <summary>
			/// Every mine record, keyed by string.
			/// </summary>
			public Dictionary<string, MineRecord> mines = new Dictionary<string, MineRecord>();
		}
		[HarmonyPatch(typeof(CL_SaveManager), "SaveSession")]
		private static class SessionSavePatch
		{
			private static void Prefix()
			{
				try
				{
					// The null-conditional skips the call when no world exists.
					Dungeon.World?.KeepMine();
				}
				catch (Exception e)
				{
					// The exception is logged and swallowed, so the session save itself goes
					// ahead.
					Plugin.Log.LogWarning((object)("[dungeon] the mine kept with the run: " + e.Message));
				}
			}
		}
		private sealed class Theme
		{
			internal string name;
			/// <summary>
			/// Per-theme numbers and block choices; the `coal`, `iron`, `copper` and `gold` fields
			/// are floats.
			/// </summary>
			internal int dig;
			internal string[] bridge;
			internal float coal;
			internal float iron;
			internal float copper;
			internal float gold;
			internal string ground;
			internal bool swampy;
		}
		private sealed class RockQuads
		{
			/// <summary>
			/// Parallel arrays, one entry per vertex or per quad, kept as arrays rather than lists.
			/// </summary>
			internal Vector3[] v;
			internal Vector2[] uv;
			internal Vector3[] n;
			internal Vector3Int[] face;
			internal bool[] flat;
			internal bool[] tint;
			internal Color[] shade;
			internal bool[] flip;
		}
		private sealed class Arrow
		{
			internal Vector3 p;
			internal Vector3 last;
			internal Vector3 v;
			internal Mob owner;
			internal float damage;
			internal bool inGround;
			internal bool left;
			internal bool deflected;
			internal int age;
			internal int life;
			internal int shake;
			internal Vector3Int inCell;
			/// <summary>
			/// `inCell` and `inGround` go with an arrow that is stuck, and `t` is its scene object.
			/// </summary>
			internal Transform t;
		}
		private sealed class PuffFx
		{
			internal Vector3 p;
			internal Vector3 last;
			internal Vector3 v;
			internal int age;
			internal int life;
			internal float size;
			internal bool smoke;
			internal Transform t;
			internal MeshRenderer r;
			internal int frame = -1;
		}
		private sealed class MPart
		{
			internal string name;
			internal string parent;
			internal Vector3 pivot;
			internal Vector3 rot;
			internal readonly List<MBox> boxes = new List<MBox>();
		}
		private sealed class MobBody
		{
			internal Transform root;
			internal Transform model;
			internal Material mat;
			internal Transform held;
			internal Transform shadow;
			internal Texture2D heldTex;
			internal int heldPose;
			internal float glow;
			internal GameObject eyes;
			internal Material eyesMat;
			internal MeshRenderer shadowR;
			/// <summary>
			/// Each part keeps its `Transform` together with its pivot and rotation vectors.
			/// </summary>
			internal readonly Dictionary<string, (Transform t, Vector3 pivot, Vector3 rot)> parts = new Dictionary<string, (Transform, Vector3, Vector3)>();
			internal readonly List<Renderer> renderers = new List<Renderer>();
			internal Color tint = Color.white;
		}
		private sealed class MobType
		{
			internal MobKind kind;
			internal string id;
			internal string name;
			internal string tex;
			internal float width;
			internal float height;
			internal float eye;
			internal float hp;
			internal float speed;
			internal float attack;
			internal float armor;
			internal float knockResist;
			internal bool fireImmune;
			internal string[] say;
			internal string[] angry;
			internal string[] hurt;
			internal string[] death;
			internal string[] step;
			/// <summary>
			/// Per-type defaults that apply unless set otherwise: `follow` 16, `scale` 1, `stepVol`
			/// 0.15, `stepUp` 0.6, and so on.
			/// </summary>
			internal float follow = 16f;
			internal float scale = 1f;
			internal float shadow = 0.5f;
			internal float flip = 90f;
			internal float stroll = 1f;
			internal float voice = 1f;
			internal float stepVol = 0.15f;
			internal float stepUp = 0.6f;
		}
		private sealed class Mob
		{
			internal MobType type;
			internal Vector3 p;
			internal Vector3 last;
			internal Vector3 v;
			internal float bodyYaw;
			internal float lastBodyYaw;
			internal float headYaw;
			internal float lastHeadYaw;
			internal float pitch;
			internal float lastPitch;
			internal float yaw;
			internal float hp;
			internal float lastHurt;
			internal float fall;
			internal int hurtTime;
			internal int invul;
			internal int deathTime;
			internal int age;
			internal int ambient;
			/// <summary>
			/// `swingTime` starts at -1, and `Swing` treats that as no swing in progress.
			/// </summary>
			internal int swingTime = -1;
			internal int noJump;
			internal int stillTicks;
			internal int fireTicks;
			internal int soulTicks;
			internal int lastHurtByPlayer;
			internal bool ground;
			internal bool hcol;
			internal bool dead;
			internal bool jumping;
			internal bool inWater;
			internal bool inLava;
			internal bool onIsland;
			internal float zza;
			internal float xxa;
			internal float speed;
			internal float walkPos;
			internal float walkSpeed;
			internal float oldWalkSpeed;
			internal float stepDist;
			internal float attackAnim;
			internal float oAttackAnim;
			internal MobBody body;
			internal int strafeTime = -1;
			internal int useTicks = -1;
			internal int chargeTicks = -1;
			internal bool huntsPlayer;
			internal Mob foe;
			internal int unseen;
			internal int attackCool;
			internal int seeTime;
			internal bool strafeClockwise;
			internal bool strafeBack;
			internal bool aggressive;
			internal List<Vector3Int> path;
			internal int pathAt;
			internal int repath;
			internal bool pathed;
			internal Vector3 pathedTo;
			internal Vector3Int pathGoal;
			internal Vector3? wanted;
			internal float wantedSpeed;
			internal Vector3? lookAt;
			internal int lookTicks;
			internal bool crossbow;
			internal bool charged;
			internal int swell;
			internal int oldSwell;
			internal int loadedWait = -1;
			internal int anger;
			internal int swellDir = -1;
			internal Loose wantsItem;
			internal Item admiring;
			internal int admireTicks;
			internal int admireOff;
			internal int withered;
			internal int raiseArm;
			internal float miteClock = 2f;
			internal int alertIn;
			internal int zombify;
			internal bool strafing;
			internal bool provoked;
			internal string held;
			internal float speedMul = 1f;
			internal bool ringBorn;
			internal int clickIn;
			internal int clicks;
			internal int clickGap;
			internal bool relic;
			internal bool relicDead;
			internal bool relicRed;
			internal bool relicLanded;
			internal float relicLean;
			internal float relicLegs;
			internal float relicHipY;
			internal float relicSit;
			internal float relicHead;
			internal float relicHip;
			internal Vector3Int? heart;
			/// <summary>
			/// Picked once when the mob is created. `Random.Range` with ints excludes the upper
			/// bound, so the value runs from 1 to 1048575.
			/// </summary>
			internal readonly int seed = UnityEngine.Random.Range(1, 1048576);
			internal bool eyesOn = true;
			internal bool active;
			internal bool frozen;
			internal bool tearing;
			internal int invulAnim;
			internal int attackAnimT;
			internal int invulStart;
			internal int attackStart;
			internal int tearStart;
			internal int tearTime;
			internal int flickerAt;
			internal string HeldTex()
			{
				// Both branches return `held`, so the result is always `held`.
				if (admiring == null || type.kind != MobKind.Piglin)
				{
					return held;
				}
				return held;
			}
			/// <summary>
			/// Blends from `oAttackAnim` toward `attackAnim` by `x`. When `attackAnim` has wrapped
			/// below the old value, adding 1 to the delta keeps the blend moving forward. For
			/// example, old 0.9, new 0.1 and x 0.5 give d = 0.2 and y = 1.0, so the result can go
			/// past 1.
			/// </summary>
			internal float Swing(float x)
			{
				float d = attackAnim - oAttackAnim;
				if (d < 0f)
				{
					d += 1f;
				}
				float y = oAttackAnim + d * x;
				// With no swing running and both values at zero, the result is 0.
				if (swingTime < 0 && attackAnim == 0f && oAttackAnim == 0f)
				{
					return 0f;
				}
				return y;
			}
			internal float Half => type.width / 2f;
			/// <summary>
			/// Eye position is the feet position `p` raised by the type's `eye` height.
			/// </summary>
			internal Vector3 Eye => p + Vector3.up * type.eye;
			/// <summary>
			/// Requires both `dead` false and `hp` above zero; `hp` of 0 with `dead` false still
			/// counts as not alive.
			/// </summary>
			internal bool Alive => !dead && hp > 0f;
		}
		private struct Aabb
		{
			internal Vector3 min;
			internal Vector3 max;
			/// <summary>
			/// Stores the corners as given, without reordering, so callers pass the smaller corner
			/// first.
			/// </summary>
			internal Aabb(Vector3 a, Vector3 b)
			{
				min = a;
				max = b;
			}
			/// <summary>The box from corner (x0, y0, z0) to corner (x1, y1, z1).</summary>
			internal Aabb(float x0, float y0, float z0, float x1, float y1, float z1)
			{
				min = new Vector3(x0, y0, z0);
				max = new Vector3(x1, y1, z1);
			}
		}
		private sealed class Tome
		{
			internal Loose book;
			internal Loose vessel;
			internal TomeStage stage;
			internal float t;
			internal float open;
			internal float oOpen;
			internal float life;
			/// <summary>
			/// The `Vector3` fields are fixed positions, and the float pairs such as
			/// `open`/`oOpen`, `rot`/`oRot` and `flip`/`oFlip` hold current and previous values.
			/// </summary>
			internal Vector3 ground;
			internal Vector3 hover;
			internal Vector3 above;
			internal Vector3 vesselFrom;
			internal Transform root;
			internal Transform flipT;
			internal Transform lidL;
			internal Transform lidR;
			internal Transform pagesL;
			internal Transform pagesR;
			internal Transform page1;
			internal Transform page2;
			internal float rot;
			internal float oRot;
			internal float flip;
			internal float oFlip;
			internal float flipA;
			internal float flipTo;
			internal float time;
			internal float jolt;
			internal float shake;
			internal float flash;
			internal float power;
			internal float ringTurn;
			internal float vesselSpin;
			internal int pulse;
		}
		private sealed class ThrownTrident
		{
			internal Item item;
			internal int slot;
			internal int loyalty;
			internal Vector3 p;
			internal Vector3 last;
			internal Vector3 v;
			internal bool inGround;
			internal bool dealt;
			internal bool returning;
			internal int age;
			internal int groundTicks;
			internal int shake;
			internal int returnTicks;
			internal Vector3Int inCell;
			internal Transform t;
			internal bool disc;
			internal Vector3 from;
			internal float spin;
			internal float pop;
			internal float size = 0.8f;
			/// <summary>
			/// Starts as the identity rotation rather than a zero quaternion.
			/// </summary>
			internal Quaternion heading = Quaternion.identity;
			internal int clinkCool;
			internal int whoosh;
			internal int homeTicks;
			internal Transform[] ghosts;
		}
		/// <summary>
		/// A set of cells with constant-time add, remove, membership test and indexed access. The
		/// price is that removal changes the order.
		/// </summary>
		private sealed class IndexedSet
		{
			/// <summary>
			/// Invariant: `at[list[k]] == k` for every index k, and both collections hold the same
			/// cells.
			/// </summary>
			private readonly List<Vector3Int> list = new List<Vector3Int>();
			private readonly Dictionary<Vector3Int, int> at = new Dictionary<Vector3Int, int>();
			internal int Count => list.Count;
			internal Vector3Int this[int i] => list[i];
			internal bool Add(Vector3Int c)
			{
				// Adding a duplicate changes nothing and returns false.
				if (at.ContainsKey(c))
				{
					return false;
				}
				at[c] = list.Count;
				list.Add(c);
				return true;
			}
			internal bool Remove(Vector3Int c)
			{
				if (!at.TryGetValue(c, out var i))
				{
					return false;
				}
				// Removal moves the last element into the hole. For example, [A, B, C] minus A
				// becomes [C, B] with `at[C]` set to 0.
				int j = list.Count - 1;
				Vector3Int last = list[j];
				list[i] = last;
				at[last] = i;
				list.RemoveAt(j);
				// This runs after `at[last] = i`. When `c` is itself the last element, that
				// assignment re-adds its entry, and removing it here clears it again.
				at.Remove(c);
				return true;
			}
			/// <summary>
			/// Hands out the list's struct enumerator so `foreach` needs no allocation. As with
			/// `List`, adding or removing during that loop throws.
			/// </summary>
			public List<Vector3Int>.Enumerator GetEnumerator()
			{
				return list.GetEnumerator();
			}
		}
	}
}
