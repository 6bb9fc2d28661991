using UnityEngine;

namespace HerobrineNotRemoved
{
    // The climber's body parts as BuildBody (MiteAndClimberBody.cs) and Animate (Animate.cs) use them:
    // which group a steve part belongs to, where its hand sits, and its faces as mesh quads.
    public partial class DungeonWorld : MonoBehaviour
    {
        /// <summary>
        /// The groups a part of the climber's body is posed by. Animate switches on these; the
        /// body (1) takes the default branch.
        /// </summary>
        private const int SlotHead = 0, SlotBody = 1, SlotHoldR = 2, SlotHoldL = 3, SlotLegR = 4, SlotLegL = 5,
            SlotTentacle = 6, SlotHoldUR = 7, SlotHoldUL = 8;

        /// <summary>What a hand holds, as Held.kind: 0 is nothing special (an icon or a block).</summary>
        private static class HeldEffigy
        {
            internal const int Spear = 1, Tool = 2, Shield = 3;
        }

        // Keeps the skin's pixels, so Face can leave out quads that show nothing of it.
        private static void ReadSkin(Texture2D skin)
        {
            if (skin == null) { skinPx = null; skinW = skinH = 0; return; }
            skinPx = Readable(skin).GetPixels32();
            skinW = skin.width;
            skinH = skin.height;
        }

        // The pose group of a steve part, by its name: the head and what sits on it, the body,
        // the arms (and the Thing's upper pair), the legs, and the tentacles.
        private static int GroupOf(string part)
        {
            if (string.IsNullOrEmpty(part)) return SlotBody;
            if (part.StartsWith("tentacle")) return SlotTentacle;
            if (part == "head" || part == "hat" || part == "side_head" || part.StartsWith("eye_") || part.StartsWith("pupil_"))
                return SlotHead;
            bool right = part.StartsWith("right_"), left = part.StartsWith("left_");
            bool upper = part.EndsWith("_upper");
            if (part.Contains("_arm") || part.Contains("_sleeve"))
            {
                if (right) return upper ? SlotHoldUR : SlotHoldR;
                if (left) return upper ? SlotHoldUL : SlotHoldL;
            }
            if (part.Contains("_leg") || part.Contains("_pants"))
            {
                if (right) return SlotLegR;
                if (left) return SlotLegL;
            }
            return SlotBody;
        }

        /// <summary>
        /// Where a model's hand grips, against the steve arm's: the grip is the middle of the arm's
        /// lowest end, (side, 10, 0) for a steve arm, and the scale follows the arm's thickness
        /// against steve's 4 px. side is -1 for the right arm and 1 for the left. With no span
        /// (the steve model) the hand is steve's own.
        /// </summary>
        private static Hand HandOf(Bounds? span, int side)
        {
            if (span == null) return new Hand { shift = Vector3.zero, scale = 1f };
            Bounds b = span.Value;
            // Part space counts y downward, so the arm's end is its largest y.
            Vector3 grip = new Vector3(b.center.x, b.max.y, b.center.z);
            Vector3 steve = new Vector3(side, 10f, 0f);
            float thick = Mathf.Max(b.size.x, b.size.z);
            // The pose negates every axis of part space, so the shift is negated too.
            return new Hand { shift = steve - grip, scale = Mathf.Clamp(thick / 4f, 0.25f, 4f) };
        }

        /// <summary>
        /// One face of a steve part into its sheet: the corners q in part space (negated, as Pose
        /// negates the part's place), the uvs already in 0..1 and n the normal to face. A face
        /// whose texels of the skin are all clear adds nothing.
        /// </summary>
        private static void Face(Sheet sh, Vector3[] q, Vector2[] uvs, Vector3 n)
        {
            if (q == null || uvs == null || q.Length < 3 || uvs.Length < q.Length) return;
            if (!Shows(uvs)) return;
            int i = sh.v.Count;
            for (int k = 0; k < q.Length; k++)
            {
                sh.v.Add(-q[k]);
                sh.n.Add(n);
                sh.uv.Add(uvs[k]);
            }
            // Wound so that the front faces n, as Quad does.
            bool front = Vector3.Dot(Vector3.Cross(sh.v[i + 1] - sh.v[i], sh.v[i + 2] - sh.v[i]), n) >= 0f;
            for (int k = 1; k + 1 < q.Length; k++)
            {
                if (front) sh.t.AddRange(new[] { i, i + k, i + k + 1 });
                else sh.t.AddRange(new[] { i, i + k + 1, i + k });
            }
        }

        // Whether any texel of the skin under these uvs is not clear. Without the skin's pixels,
        // or for a face too thin to cover a texel, it shows.
        private static bool Shows(Vector2[] uvs)
        {
            if (skinPx == null || skinW <= 0 || skinH <= 0) return true;
            float u0 = float.MaxValue, u1 = float.MinValue, v0 = float.MaxValue, v1 = float.MinValue;
            foreach (var uv in uvs)
            {
                u0 = Mathf.Min(u0, uv.x); u1 = Mathf.Max(u1, uv.x);
                v0 = Mathf.Min(v0, uv.y); v1 = Mathf.Max(v1, uv.y);
            }
            return AnyOpaque(skinPx, skinW, skinH, u0 * skinW, u1 * skinW, v0 * skinH, v1 * skinH);
        }

        /// <summary>
        /// Whether the texels from x0..x1 and y0..y1 (texel units, y from the bottom row as
        /// GetPixels32 gives them) hold any that isn't clear. A span under one texel wide reads the
        /// texel it starts in.
        /// </summary>
        private static bool AnyOpaque(Color32[] px, int w, int h, float x0, float x1, float y0, float y1)
        {
            if (px == null || px.Length < w * h) return true;
            int xa = Mathf.Clamp(Mathf.FloorToInt(x0 + 0.001f), 0, w - 1);
            int xb = Mathf.Clamp(Mathf.Max(xa, Mathf.CeilToInt(x1 - 0.001f) - 1), 0, w - 1);
            int ya = Mathf.Clamp(Mathf.FloorToInt(y0 + 0.001f), 0, h - 1);
            int yb = Mathf.Clamp(Mathf.Max(ya, Mathf.CeilToInt(y1 - 0.001f) - 1), 0, h - 1);
            for (int y = ya; y <= yb; y++)
                for (int x = xa; x <= xb; x++)
                    if (px[y * w + x].a > 0) return true;
            return false;
        }
    }
}
