/*
 * Declares the data-only enums and structs nested in DungeonWorld, none of which has any methods
 * or behaviour of its own.
 */
using UnityEngine;

namespace HerobrineNotRemoved
{
    public partial class DungeonWorld : MonoBehaviour
    {
        /// <summary>
        /// None of these enums gives explicit values, so each member's underlying number is its
        /// position in the list. Adding or reordering members shifts every later one for any code
        /// that stores or compares them as ints.
        /// </summary>
        private enum FleckKind
        {
            Soul,
            Flame,
            Spark,
            Smoke,
            Crit,
            Glyph,
            Trail,
        }

        private struct Hand
        {
            internal Vector3 shift;
            internal float scale;
        }

        /// <summary>
        /// A struct, so reading one out of an array or list gives a copy, and field changes must be
        /// written back to take effect. Its kind is a plain int, not one of the enums declared
        /// here.
        /// </summary>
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

        private struct MBox
        {
            internal float u, v;
            internal float x, y, z;
            internal float w, h, d;
            internal float g;
            internal bool mirror;
        }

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
            Creaking,
            // Kinds the Hex spares unless provoked (DungeonWorld.HexFoe); no dungeon type is one yet.
            Cow,
            Enderman,
        }

        private struct OneSound
        {
            internal AudioClip clip;
            internal float vol;
            internal float pitch;
        }

        /// <summary>
        /// Unlike the other structs here, this one is internal with public fields, so code outside
        /// DungeonWorld can build and read it.
        /// </summary>
        internal struct PlayedPose
        {
            public float lean, twist, roll;
            public float headX, headY, headZ;
            public float rArmX, rArmZ;
            public float lArmX, lArmZ;
            public float rLegX, rLegZ;
            public float lLegX, lLegZ;
            public float drop;
            public float sideX, sideY, sideZ;
        }

        /// <summary>
        /// Holds a normal, a colour and a uv, but no position.
        /// </summary>
        private struct RockVert
        {
            public Vector3 n;
            public Color c;
            public Vector2 uv;
        }

        private enum StaffCast
        {
            None,
            Pull,
            Hex,
            Write,
        }

        private enum StaffGesture
        {
            None,
            Tap,
            TapTap,
            Twirl,
            Inspect,
        }

        private enum TomeStage
        {
            Rising,
            Open,
            Binding,
            Sealed,
            Closing,
        }
    }
}
