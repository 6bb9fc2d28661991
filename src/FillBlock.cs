using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace HerobrineNotRemoved
{
    // A temporary stone cube. It pops in after a delay, cracks over its last three seconds and
    // breaks after ten, or as soon as something solid other than another fill or the player is
    // inside it. The top edges that have no fill beside them are handholds.
    public class FillBlock : MonoBehaviour
    {
        /// <summary>
        /// Wraps on overflow; BreakBefore then compares against a negative number, so older waves
        /// would outlive newer ones.
        /// </summary>
        internal static int NextGeneration() => gens = gens + 1;
        // Whether a live fill already stands close enough to this point to count as the same cell.
        internal static bool At(Vector3 c, float size)
        {
            // Destroyed fills can linger as null entries, so they are skipped rather than counted
            // as neighbours.
            foreach (var b in live) if (b != null)
                    if ((b.transform.position - c).sqrMagnitude < size * size * 0.8f) return true;
            return false;
        }

        /// <summary>
        /// Registration follows enable state, so a disabled fill neither blocks neighbours nor gets
        /// broken by a new wave.
        /// </summary>
        private void OnEnable() { live.Add(this); }
        private void OnDisable() { live.Remove(this); }

        const float Life = 10f, CrackFrom = 7f;
        float born, nextCheck;
        MeshRenderer crack;
        BoxCollider box;
        static Mesh stoneCube; static Material stoneMat;

        // Which wave of fills it belongs to, and when it shows up.
        int gen;
        static int gens;
        Transform visual;
        float appearAt;
        bool appeared;

        /// <summary>
        /// Breaks every fill from an older wave than gen; fills made with the default gen of 0 go
        /// on any call with gen above 0.
        /// </summary>
        internal static void BreakBefore(int gen)
        {
            // Break removes from live while this runs, so the loop walks a copy.
            foreach (var c in live.ToArray())
                if (c != null && c.gen < gen) c.Break();
        }

        internal static FillBlock Make(Vector3 at, float size, float delay, int gen = 0)
        {
            // The cube mesh and stone material are built once and shared by all fills.
            if (stoneCube == null) stoneCube = CommandBlock.Cube(0, 0, 0, 1);
            if (stoneMat == null && CommandBlock.Stone != null) stoneMat = MCItems.TexturedMat(CommandBlock.Stone, false);
            var g = new GameObject("FillBlock") { layer = 0 };
            g.transform.position = at;
            g.transform.localScale = Vector3.one * size;
            var c = g.AddComponent<FillBlock>();
            c.gen = gen;
            c.box = g.AddComponent<BoxCollider>();
            c.born = Time.time;
            c.appearAt = Time.time + delay;
            // The model is a child, so the collider keeps its cube even while the model is
            // still scaling in.
            var v = new GameObject("Visual") { layer = 0 };
            v.transform.SetParent(g.transform, false);
            // Starts at zero size so nothing shows until Update scales it in after the delay.
            v.transform.localScale = Vector3.zero;
            v.AddComponent<MeshFilter>().sharedMesh = stoneCube;
            v.AddComponent<MeshRenderer>().sharedMaterial = stoneMat;
            c.visual = v.transform;
            // The crack overlay sits on the same cube, a hair bigger so it draws on top of the
            // stone instead of z-fighting with it.
            var cr = new GameObject("Crack") { layer = 0 };
            cr.transform.SetParent(v.transform, false);
            cr.transform.localScale = Vector3.one * 1.004f;
            cr.AddComponent<MeshFilter>().sharedMesh = stoneCube;
            c.crack = cr.AddComponent<MeshRenderer>();
            c.crack.enabled = false;
            c.crack.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return c;
        }

        // Every fill in the world.
        static readonly List<FillBlock> live = new List<FillBlock>();
        static readonly Collider[] overlap = new Collider[32];

        // Handholds along the top edges that have no fill beside them.
        readonly List<GameObject> edges = new List<GameObject>();
        static readonly string[] Sides = { "north", "east", "south", "west" };

        /// <summary>
        /// Neighbours within the distance rebuild their handholds, since an edge can open or close
        /// when a fill appears or goes.
        /// </summary>
        internal static void RefreshAround(Vector3 at, float within)
        {
            foreach (var c in live.ToArray())
                if (c != null && (c.transform.position - at).sqrMagnitude <= within * within)
                    c.RebuildEdges();
        }

        void Appear()
        {
            appeared = true;
            // A low thud as it fills out, slightly varied in pitch.
            if (CommandBlock.Dig.Length != 0)
                HerobrineFX.PlayNear(CommandBlock.Dig, transform.position, 0.6f, 4f, 0.8f + UnityEngine.Random.Range(-0.05f, 0.05f));
            Chips(3, 0.03f);
        }

        // Square fragments blown off the surface of a fill, from its own texture.
        void Chips(int perAxis, float speed)
        {
            var tex = CommandBlock.Stone;
            if (tex == null) return;
            float size = transform.localScale.x;
            for (int x = 0; x < perAxis; x++)
                for (int y = 0; y < perAxis; y++)
                    for (int z = 0; z < perAxis; z++)
                    {
                        // Below four per axis, about half the pieces are dropped at random so a
                        // small burst looks sparse.
                        if (perAxis < 4 && UnityEngine.Random.value < 0.5f) continue;
                        var from = transform.position + new Vector3((x + 0.5f) / perAxis - 0.5f,
                            (y + 0.5f) / perAxis - 0.5f, (z + 0.5f) / perAxis - 0.5f) * size;
                        var outward = (from - transform.position).normalized * speed * 2f * 1.25f + Vector3.up * speed * 1.25f;
                        // The lifetime is 4 divided by a value in 0.1..1, so 4 to 40; the size is
                        // 0.05 to 0.1.
                        MCSpriteParticle.Spawn(MCParticles.One(MCParticles.Piece(tex)), from, outward, 1f,
                            0.98f, (int)(4f / (UnityEngine.Random.value * 0.9f + 0.1f)), 0.1f * (UnityEngine.Random.value * 0.5f + 0.5f),
                            new Color(0.6f, 0.6f, 0.6f));
                    }
        }

        void Update()
        {
            if (!appeared && Time.time >= appearAt) Appear();
            if (visual != null)
            {
                // Most of the way there early, a little past its size near the end, and settling back.
                float k = Mathf.Clamp01((Time.time - appearAt) / 0.18f);
                // An overshoot curve in (k-1): k=0.5 gives about 1.03, its peak of about 1.13
                // comes near k=0.64, and k=1 gives exactly 1.
                float s = k <= 0f ? 0f : 1f + 2.2f * Mathf.Pow(k - 1f, 3f) + 1.2f * Mathf.Pow(k - 1f, 2f);
                visual.localScale = Vector3.one * s;
            }
            // A fill always dies at ten seconds, whether or not anything overlapped it.
            if (Time.time - born >= Life) { Break(); return; }
            // The cracks start at CrackFrom and step through their stages over the time left.
            float t = Time.time - born;
            if (t > CrackFrom)
            {
            // Ten crack stages over the last three seconds, each about 0.3s; at t=8.5 the stage is
            // 5.
            int want = Mathf.Clamp(Mathf.FloorToInt((t - CrackFrom) / (Life - CrackFrom) * 10f), 0, 9);
            // The material is swapped only when the stage changes, not every frame.
            if (want != stage)
            {
                stage = want;
                crack.enabled = true;
                crack.sharedMaterial = MCEdges.CrackMat(want);
            }
            }
            // The overlap test runs at most ten times a second.
            if (Time.time < nextCheck) return;
            nextCheck = Time.time + 0.1f;
            // Anything solid inside it other than another fill or the player breaks it.
            int n = Physics.OverlapBoxNonAlloc(transform.position, transform.localScale * 0.44f,
                overlap, Quaternion.identity,
                HerobrineManager.SolidForClimber(),
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                var c = overlap[i];
                if (c == null || c == box) continue;
                // Other fills and their handhold edges are children of a FillBlock, so both are
                // ignored here.
                if (c.GetComponentInParent<FillBlock>()) continue;
                if (c.GetComponentInParent<ENT_Player>()) continue;
                Break();
                return;
            }
        }

        /// <summary>
        /// Starts at -1 so the first stage, 0, still counts as a change and shows the overlay.
        /// </summary>
        int stage = -1;

        void RebuildEdges()
        {
            // Edges are rebuilt from scratch each time; old ones go before new ones are made.
            foreach (var e in edges) if (e != null) Destroy(e);
            edges.Clear();
            float size = transform.localScale.x;
            // A fill with another above it has no handholds.
            if (At(transform.position + Vector3.up * size, size)) return;
            foreach (var side in Sides)
            {
                var d = MCWorld.DirVec(side);
                var h = new Vector3(d.x, 0f, d.z);
                if (At(transform.position + h * size, size)) continue;
                var g = new GameObject("FillEdge_" + side);
                g.transform.SetParent(transform, false);
                var c = g.AddComponent<BoxCollider>();
                // Sits just under the top face and 0.44 out toward that side, along its rim.
                g.transform.localPosition = new Vector3(0f, 0.43f, 0f) + h * 0.44f;
                // A thin bar running along the face: long in z for east and west, long in x for
                // north and south.
                c.size = d.x != 0 ? new Vector3(0.14f, 0.14f, 1f) : new Vector3(1f, 0.14f, 0.14f);
                MCEdges.MakeHandhold(g, c);
                edges.Add(g);
            }
        }

        void Break()
        {
            if (CommandBlock.Dig.Length != 0)
                HerobrineFX.PlayNear(CommandBlock.Dig, transform.position, 1f, 4f, 0.8f);
            // Removed first so that neighbours no longer see this fill when RefreshAround rebuilds
            // their edges.
            live.Remove(this);
            // 1.5 cells reaches the four side neighbours and the one below, whose top edges this
            // fill covered.
            RefreshAround(transform.position, transform.localScale.x * 1.5f);
            var tex = CommandBlock.Stone;
            if (tex != null)
            {
                float size = transform.localScale.x;
                for (int x = 0; x < 4; x++)
                    for (int y = 0; y < 4; y++)
                        for (int z = 0; z < 4; z++)
                        {
                            var from = transform.position + new Vector3((x + 0.5f) / 4 - 0.5f,
                                (y + 0.5f) / 4 - 0.5f, (z + 0.5f) / 4 - 0.5f) * size;
                            var outward = (from - transform.position).normalized * 0.06f * 1.25f
                                + Vector3.up * 0.05f * 1.25f;
                            MCSpriteParticle.Spawn(MCParticles.One(MCParticles.Piece(tex)), from, outward, 1f,
                                0.98f, (int)(4f / (UnityEngine.Random.value * 0.9f + 0.1f)),
                                0.1f * (UnityEngine.Random.value * 0.5f + 0.5f),
                                new Color(0.6f, 0.6f, 0.6f));
                        }
            }
            Destroy(gameObject);
        }
    }
}
