using System;
using System.Collections.Generic;
using UnityEngine;

namespace HerobrineNotRemoved
{
    // A freshly spawned book whose body builds up texel by texel from its picture, with a ring of sparks around it.
    public class WriteForming : MonoBehaviour
    {
        /// <summary>
        /// Build is the seconds the texels take to appear, Lead how far painting trails the flying
        /// glyphs, and Pop both the closing pulse's length and the glyphs' least starting distance.
        /// </summary>
        const float Build = 2.6f;
        const float Lead = 0.3f;
        const float Pop = 0.35f;

        Item_Object io;
        Rigidbody rb;
        readonly List<Collider> off = new List<Collider>();
        bool wasKinematic, couldPick;

        MeshFilter mf;
        Mesh whole, partial;        // the body's mesh, and the voxel grid the work so far paints
        Texture2D mask;             // the texels painted so far
        Color32[] src, cur;
        int w, h;
        readonly List<int> order = new List<int>();
        int flown, shown;           // texels the swarm has taken, and the mask has taken
        float at, lastTick, doneAt = -1f, ringAt;

        Vector3 point, baseScale;

        // Spawns the book at the point, turned towards the camera, and starts writing it.
        internal static bool Begin(Vector3 point, string enchant)
        {
            Texture2D picture = Enchants.BookTex;
            var item = Enchants.SpawnBook(enchant, point, null);
            if (item == null) return false;
            var cam = Camera.main;
            if (cam != null)
            {
                var toMe = Vector3.ProjectOnPlane(cam.transform.position - point, Vector3.up);
                if (toMe.sqrMagnitude > 0.01f) item.transform.rotation = Quaternion.LookRotation(toMe.normalized, Vector3.up);
            }
            item.gameObject.AddComponent<WriteForming>().Init(item, picture, point);
            return true;
        }

        void Init(Item_Object o, Texture2D tex, Vector3 p)
        {
            io = o;
            point = p;
            at = Time.time;
            baseScale = transform.localScale;
            rb = GetComponent<Rigidbody>();
            // Held kinematic so the book stays put while written; Let restores the earlier
            // setting.
            if (rb != null) { wasKinematic = rb.isKinematic; rb.isKinematic = true; }
            foreach (var c in GetComponentsInChildren<Collider>())
                if (c.enabled) { c.enabled = false; off.Add(c); }
            couldPick = io.canPickup;
            // The book cannot be picked up until it is written.
            io.canPickup = false;

            // The first mesh of the item, or the one named as the book's body.
            foreach (var m in GetComponentsInChildren<MeshFilter>(true))
                if (mf == null || m.gameObject.name.StartsWith("EnchantedBookBody")) mf = m;
            // With no mesh or picture there is nothing to build, so the book is released at once.
            if (mf == null || tex == null) { Plugin.Log.LogWarning("[write] the book's picture was not found: given whole"); Finish(); return; }
            whole = mf.sharedMesh;
            w = tex.width; h = tex.height;
            src = tex.GetPixels32();
            cur = new Color32[src.Length];
            mask = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };

            // Order from the top row down, left to right within a row, skipping transparent texels.
            for (int row = h - 1; row >= 0; row--)
                for (int x = 0; x < w; x++)
                    if (src[row * w + x].a > 0) order.Add(row * w + x);

            // Start from the empty body.
            Rebuild();
            WriteSounds.Begin();
        }

        // The world position of a texel on the body's face.
        Vector3 TexelAt(int i)
        {
            // Texels are centred on the body's origin and all sized 1/w, so with w = 16 texel x =
            // 0 sits at (0.5 - 8) / 16 = -0.469.
            int x = i % w, row = i / w;
            float s = 1f / w;
            return mf.transform.TransformPoint(new Vector3((x + 0.5f - w / 2f) * s, (row + 0.5f - h / 2f) * s, 0f));
        }

        // Rebuilds the voxel mesh from the texels painted so far.
        void Rebuild()
        {
            mask.SetPixels32(cur);
            var m = MinerPickaxe.BuildVoxelMesh(mask, 0);
            mf.sharedMesh = m;
            // Only the newest generated mesh is kept; the body's own mesh is never destroyed here.
            if (partial != null) Destroy(partial);
            partial = m;
        }

        void Update()
        {
            // Nothing happens until Init has run.
            if (io == null) return;
            float now = Time.time;
            if (doneAt >= 0f)
            {
                // The closing pulse, then the book is let go.
                float k = Mathf.Clamp01((now - doneAt) / Pop);
                // The swell peaks at about 1.11 near k = 0.5 and returns to exactly 1 at k = 1.
                transform.localScale = baseScale * (1f + 0.22f * Mathf.Sin(k * Mathf.PI) * (1f - k));
                if (k >= 1f) { transform.localScale = baseScale; Let(); }
                return;
            }
            float t = now - at;
            int total = order.Count;
            float f = Mathf.Clamp01(t / Build);
            // Squared progress starts slow and speeds up: with 200 texels, halfway through Build
            // gives 50 flown.
            int upTo = Mathf.Min(total, Mathf.CeilToInt(total * f * f));
            float scaleR = 1.25f;
            while (flown < upTo)
            {
                int i = order[flown];
                Vector3 dot = TexelAt(i);

                // A glyph flies from around the point to its texel: every other texel, and each of the last 40.
                Vector3 from = point + UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(Pop, 0.6f);
                if (ArchieWrite.Glyphs.Length > 0 && (flown % 2 == 0 || total - flown < 40))
                    MCParticles.Sprite(new[] { ArchieWrite.Glyphs[UnityEngine.Random.Range(0, ArchieWrite.Glyphs.Length)] },
                        from, (dot - from) / 6f, 0f, 1f, 6, 0.045f, Color.white);
                flown++;
            }
            // Painting follows the same curve Lead seconds later, so texels land after their
            // glyphs set off.
            int paint = Mathf.Min(total, Mathf.CeilToInt(total * Mathf.Pow(Mathf.Clamp01((t - Lead) / Build), 2f)));
            if (t < Lead) paint = 0;
            if (paint > shown)
            {
                while (shown < paint)
                {
                    int i = order[shown];
                    cur[i] = src[i];
                    // Now and then a mote where the texel lands.
                    if (ArchieWrite.Motes.Length > 0 && UnityEngine.Random.value < 0.35f)
                        MCParticles.Sprite(ArchieWrite.Motes, TexelAt(i),
                            UnityEngine.Random.insideUnitSphere * (0.004f * scaleR), 0f, 0.9f, 5, 0.025f, Color.white);
                    shown++;
                }
                Rebuild();
                // Notes come at most every 0.075 s, their pitch going from 0.8 to 1.6 as the book
                // fills.
                if (now - lastTick >= 0.075f) { lastTick = now; WriteSounds.Texel((float)shown / total); }
            }
            if (now >= ringAt)
            {
                // Two sparks every 0.05 s, on opposite sides of a ring of radius 0.38 turning at 4
                // rad/s.
                ringAt = now + 0.05f;
                for (int k = 0; k < 2; k++)
                {
                    float a = now * 4f + k * Mathf.PI;
                    var offset = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 0.38f;
                    MCParticles.Sprite(ArchieSpells.Spell, point + offset + Vector3.up * Mathf.Sin(now * 3f + k) * 0.1f,
                        Vector3.up * (0.004f * scaleR), 0f, 0.9f, 10, 0.035f, ArchieSpells.Curse(0.5f + 0.5f * UnityEngine.Random.value));
                }
            }
            // The book bobs 0.025 above and below the point.
            transform.position = point + Vector3.up * (Mathf.Sin(t * 2.4f) * 0.025f);
            // A fully transparent picture gives no texels; the book is still written once the time
            // runs out.
            if (shown >= total && t >= Build + Lead + 0.12f) Written();
        }

        // Done: the whole mesh back, a burst of sparks and glyphs, then the closing pulse.
        void Written()
        {
            mf.sharedMesh = whole;
            // From here Update only plays the closing pulse.
            doneAt = Time.time;
            WriteSounds.Written();
            CL_CameraControl.Shake(0.02f);
            float scaleR = 1.25f;
            for (int i = 0; i < 24; i++)
            {
                var dir = UnityEngine.Random.onUnitSphere;
                MCParticles.Sprite(ArchieSpells.Spell, point + dir * 0.1f, dir * (0.05f * scaleR),
                    0f, 0.85f, UnityEngine.Random.Range(10, 16), 0.05f, ArchieSpells.Curse(UnityEngine.Random.value));
            }
            if (ArchieWrite.Glyphs.Length > 0)
                for (int i = 0; i < 10; i++)
                {
                    var dir = UnityEngine.Random.onUnitSphere;
                    MCParticles.Sprite(new[] { ArchieWrite.Glyphs[UnityEngine.Random.Range(0, ArchieWrite.Glyphs.Length)] },
                        point + dir * 0.15f, dir * (0.03f * scaleR), 0f, 0.88f, UnityEngine.Random.Range(12, 18), 0.06f, Color.white);
                }
        }

        // Nothing to build from: the whole mesh stands.
        void Finish()
        {
            if (mf != null && whole != null) mf.sharedMesh = whole;
            Let();
        }

        void Let()
        {
            foreach (var c in off) if (c != null) c.enabled = true;
            off.Clear();
            if (io != null) io.canPickup = couldPick;
            if (rb != null) { rb.isKinematic = wasKinematic; rb.linearVelocity = Vector3.zero; }
            ArchieFloat.Give(io);
            // Destroying the component runs OnDestroy, which frees the partial mesh and the mask.
            Destroy(this);
        }

        void OnDestroy()
        {
            // Also reached if the book goes away mid-build, so the body always gets its own mesh
            // back.
            if (mf != null && whole != null && mf.sharedMesh != whole) mf.sharedMesh = whole;
            if (partial != null) Destroy(partial);
            if (mask != null) Destroy(mask);
        }
    }

    // The sounds of the book being written.
    internal static class WriteSounds
    {
        internal static void Begin() { ArchieWrite.PlayPen(ArchieWrite.SndBegin, 0.6f, 1f); }

        // A note as texels are painted, its pitch rising with progress.
        internal static void Texel(float done) { ArchieWrite.PlayPen(ArchieWrite.SndTexel, 0.28f, 0.8f + 0.8f * done); }

        internal static void Written() { ArchieWrite.PlayPen(ArchieWrite.SndWritten, 0.8f, 1f); }
    }
}
