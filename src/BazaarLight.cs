using UnityEngine;

namespace HerobrineNotRemoved
{
    // Lighting for the Bazaar: everything is dimmed, and each lamp brings light back within its range.
    // Applied as a "_Color" tint per renderer.
    internal static class BazaarLight
    {
        internal const float Dim = 0.55f;

        static Transform root;
        static (Vector3 at, float range)[] lamps = new (Vector3, float)[0];

        internal static void Set(Transform r, (Vector3 at, float range)[] l)
        {
            root = r;
            lamps = l ?? new (Vector3, float)[0];
        }

        // How bright a point is: the dim, plus a smooth falloff back to full light toward each lamp.
        internal static float At(Vector3 world)
        {
            // With no root set, every point is at full brightness.
            if (root == null) return 1f;
            // Lamp positions are in the root's local space, so the world point is converted first.
            Vector3 p = root.InverseTransformPoint(world);
            float b = Dim;
            foreach (var (at, range) in lamps)
            {
                float dist = Vector3.Distance(p, at);
                // t is 1 at the lamp and 0 at its range or beyond; the 0.01 floor keeps a zero
                // range from dividing by zero.
                float t = Mathf.Clamp01(1f - dist / Mathf.Max(0.01f, range));
                // This is a smoothstep. Halfway to the range, t = 0.5 adds 0.45 × 0.5 = 0.225,
                // giving 0.775.
                b += (1f - Dim) * t * t * (3f - 2f * t);
            }
            // Overlapping lamps can add up past full light, so the result is capped at 1.
            return Mathf.Min(1f, b);
        }

        internal static Color Colour(Vector3 world)
        {
            float l = At(world);
            return new Color(l, l, l, 1f);
        }

        // Tints one renderer by the brightness at the given point.
        internal static void Tint(Renderer r, Vector3 world)
        {
            if (r == null || root == null) return;
            var block = new MaterialPropertyBlock();
            r.GetPropertyBlock(block);
            block.SetColor("_Color", Colour(world));
            r.SetPropertyBlock(block);
        }
    }
}
