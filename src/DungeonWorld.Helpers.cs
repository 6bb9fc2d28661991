using System.Collections.Generic;
using UnityEngine;

namespace HerobrineNotRemoved
{
    // Small helpers the dungeon's pieces call: the path search's distance guess (Ai.cs), the
    // arrow's quad blend (Combat.cs), the edge outline's lattice (ShieldSpearTome.cs) and
    // the forest's open ground (FluidLooks.cs).
    public partial class DungeonWorld : MonoBehaviour
    {
        /// <summary>
        /// FindPath's guess of the way left from c to the goal the mob asked for (pathGoal, set
        /// before the search): the blocks to walk along each axis, a hair over 1 a block so that
        /// nearer cells win ties.
        /// </summary>
        private static float DistanceGuess(Mob m, Vector3Int c)
        {
            Vector3Int d = m.pathGoal - c;
            return (Mathf.Abs(d.x) + Mathf.Abs(d.y) + Mathf.Abs(d.z)) * 1.0001f;
        }

        /// <summary>A quad's four corners: a to b along one edge, d to c along the other.</summary>
        private struct QuadCorners
        {
            internal Vector3 a, b, c, d;
        }

        /// <summary>
        /// The point at u along the quad's edges and v across them: u = 0, v = 0 is a and u = 1,
        /// v = 1 is c.
        /// </summary>
        private static Vector3 QuadPoint(float u, float v, ref QuadCorners q)
        {
            Vector3 near = Vector3.Lerp(q.a, q.b, u);
            Vector3 far = Vector3.Lerp(q.d, q.c, u);
            return Vector3.Lerp(near, far, v);
        }

        /// <summary>The cells between a set of boxes' lattice lines, and which of them the boxes fill.</summary>
        private struct Lattice
        {
            internal int nx, ny, nz;
            internal bool[,,] inside;
        }

        /// <summary>Whether the lattice cell p (x, y, z) is filled; any cell off the lattice is not.</summary>
        private static bool Inside(int[] p, ref Lattice w)
        {
            bool inRange = p[0] >= 0 && p[1] >= 0 && p[2] >= 0 && p[0] < w.nx && p[1] < w.ny && p[2] < w.nz;
            return inRange && w.inside[p[0], p[1], p[2]];
        }

        /// <summary>
        /// Whether a tree can stand on column col at height top: the column's ground is that high,
        /// it is dirt or grass, and the two cells above it are empty and dry.
        /// </summary>
        private bool Open(Vector2Int col, int top)
        {
            var ground = new Vector3Int(col.x, top, col.y);
            if (!cells.TryGetValue(ground, out var c) || (c.id != "grass_block" && c.id != "dirt")) return false;
            for (int up = 1; up <= 2; up++)
            {
                var above = ground + Vector3Int.up * up;
                if (cells.ContainsKey(above) || fluids.ContainsKey(above)) return false;
            }
            return true;
        }
    }

    /// <summary>A theme's dig kinds (DungeonWorld's Theme.dig) that the pieces name.</summary>
    internal static class Dig
    {
        /// <summary>Grass, trees and ground cover of a biome over the dug bowl.</summary>
        internal const int Forest = 6;
    }

    /// <summary>How things on fire are drawn.</summary>
    internal static class BurningMob
    {
        /// <summary>The lean of the crossed fire planes from the upright, in radians (22.5°).</summary>
        internal static readonly float Tilt = (float)(System.Math.PI / 8.0);
    }

    /// <summary>
    /// The hand an ally holds an item with: the copy of the buddy's held item that
    /// MCItems.BuddyHandFor makes, as a HandItem the item's data can point at.
    /// </summary>
    internal sealed class BuddyHand
    {
        internal readonly HandItem hand;

        private BuddyHand(HandItem hand) { this.hand = hand; }

        /// <summary>What a focused ally can do with it.</summary>
        internal List<Item_InteractionModule> interactionModules => hand.interactionModules;

        public static implicit operator BuddyHand(HandItem h) => h == null ? null : new BuddyHand(h);

        public static implicit operator HandItem(BuddyHand b) => b?.hand;
    }
}
