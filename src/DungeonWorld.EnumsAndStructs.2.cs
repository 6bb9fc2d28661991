/*
 * Small data types used by DungeonWorld's model building, held items, hand offsets, mob kinds,
 * sounds, particles, tome stages and player poses. They hold values only, with no behavior.
 */
using BepInEx;
using HarmonyLib;
using Rewired;
using UnityEngine;

namespace HerobrineNotRemoved;

public partial class DungeonWorld : MonoBehaviour
{
	private struct MBox
	{
		internal float u;

		internal float v;

		internal float x;

		internal float y;

		internal float z;

		internal float w;

		internal float h;

		internal float d;

		internal float g;

		internal bool mirror;
	}

	private struct Held
	{
		internal GameObject go;

		internal Item item;

		internal Texture2D tex;

		internal int kind;

		internal float zfix;

		internal Vector2 grip;

		internal float size;

		internal bool upper;

		internal bool iconLook;
	}

	private struct Hand
	{
		internal Vector3 shift;

		internal float scale;
	}

	private struct RockVert
	{
		public Vector3 n;

		public Color c;

		public Vector2 uv;
	}

	/// <summary>
	/// Members take integer values from declared order, so inserting one shifts the values of those
	/// after it.
	/// </summary>
	internal enum MobKind
	{
		Zombie,
		Skeleton,
		Creeper,
		Spider,
		Piglin,
		ZombifiedPiglin,
		WitherSkeleton,
		EndPillar,
		Endermite,
		Creaking
	}

	private struct OneSound
	{
		internal AudioClip clip;

		internal float vol;

		internal float pitch;
	}

	private enum FleckKind
	{
		Soul,
		Flame,
		Spark,
		Smoke,
		Crit,
		Glyph,
		Trail
	}

	private enum TomeStage
	{
		Rising,
		Open,
		Binding,
		Sealed,
		Closing
	}

	internal struct PlayedPose
	{
		public float lean;

		public float twist;

		public float roll;

		public float headX;

		public float headY;

		public float headZ;

		public float rArmX;

		public float rArmZ;

		public float lArmX;

		public float lArmZ;

		public float rLegX;

		public float rLegZ;

		public float lLegX;

		public float lLegZ;

		public float drop;

		public float sideX;

		public float sideY;

		public float sideZ;
	}
}
