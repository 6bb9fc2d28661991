/*
 * Pools up to 80 sprite bits as children of this object and moves them in its local XY plane each
 * frame with gravity, drag and spin, fading them out and disabling them at the end of their life.
 * Spawn reuses a disabled renderer or makes a new one, which copies mat, layer and sortLayer, so
 * those must be set before the first Spawn. Half bits shed Drop bits from trailS. Free hands the
 * spill off to drain and be destroyed.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace HerobrineNotRemoved
{
    public class EndermiteSpill : MonoBehaviour
    {
        internal const int Gob = 0, Drop = 1, Splash = 2, Half = 3;

        internal Material mat;
        internal Sprite trailS;                 //dropped behind Half bits as they fly
        internal int order;
        internal int layer, sortLayer;
        readonly List<Bit> bits = new List<Bit>();

        internal void Spawn(Sprite s, int kind, Vector3 pos, Vector3 vel, float grav,
            float life, float size, float angle, float spin, int orderOffset)
        {
            if (s == null) return;
            // A bit whose renderer is disabled has finished and can be reused.
            var b = bits.Find(x => !x.sr.enabled);
            if (b == null)
            {
                // When all 80 are live, the spawn is dropped without a bit.
                if (bits.Count >= 80) return;
                var go = new GameObject("Ichor");
                go.layer = layer;
                go.transform.SetParent(transform, false);
                b = new Bit { sr = go.AddComponent<SpriteRenderer>() };
                b.sr.sharedMaterial = mat;
                b.sr.sortingLayerID = sortLayer;
                bits.Add(b);
            }
            b.sr.sprite = s;
            b.sr.sortingOrder = order + orderOffset;
            b.kind = kind;
            b.pos = pos; b.vel = vel; b.grav = grav;
            b.life = life; b.size = size; b.angle = angle; b.spin = spin;
            b.age = 0f; b.trail = 0.03f;
            b.sr.color = Color.white;
            b.sr.enabled = true;
            Place(b, 0f);
        }

        //detached from its owner: the spill plays on until it has drained, then goes
        internal void Free(Transform to)
        {
            if (to != null) transform.SetParent(to, true);
            StartCoroutine(Drips());
            // The drip waits run one after another, so sounds fall at 0.14, 0.36 and 0.66 s, all
            // before the destroy at 1.6 s.
            Destroy(gameObject, 1.6f);
        }

        IEnumerator Drips()
        {
            foreach (float at in new[] { 0.14f, 0.22f, 0.3f })
            {
                yield return new WaitForSeconds(at);
                EndRot.Play("drip", 6, 0.4f, 0.85f, 1.15f);
            }
        }

        static void Place(Bit b, float g)
        {
            var t = b.sr.transform;
            t.localPosition = new Vector3(b.pos.x, b.pos.y, 0f);
            t.localRotation = Quaternion.Euler(0f, 0f, b.angle);
            // Splash grows with its age fraction: 0.85 of its size at 0, 1.05 at 0.25, 1.25 at the
            // end.
            t.localScale = Vector3.one * (b.kind == Splash ? b.size * (0.85f + 0.4f * Mathf.Sqrt(g)) : b.size);
        }

        void LateUpdate()
        {
            // Capping the step keeps one long frame from flinging bits far.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            for (int i = 0; i < bits.Count; i++)
            {
                var b = bits[i];
                if (!b.sr.enabled) continue;
                b.age += dt;
                b.vel += Vector3.down * b.grav * dt;
                // At this rate speed falls to about 0.55 of itself each second.
                b.vel *= Mathf.Exp(-0.6f * dt);             //air drag
                b.pos += b.vel * dt;
                if (b.kind == Drop) b.angle = Mathf.Atan2(b.vel.y, b.vel.x) * Mathf.Rad2Deg + 90f;
                else b.angle += b.spin * dt;

                if (b.kind == Half && trailS != null)        //drops peeling off behind it
                {
                    b.trail -= dt;
                    // The trail timer starts at 0.03 from Spawn, and drops peel off only in the
                    // first 70% of the life.
                    if (b.trail <= 0f && b.age < b.life * 0.7f)
                    {
                        b.trail = Random.Range(0.04f, 0.07f);
                        // The new drop is appended, so this same loop steps it this frame, since
                        // it rereads bits.Count.
                        Spawn(trailS, Drop, b.pos, b.vel * 0.25f + Vector3.down * 0.05f,
                            1.6f, Random.Range(0.3f, 0.45f), b.size * 0.7f, 0f, 0f, 1);
                    }
                }

                float g = Mathf.Clamp01(b.age / b.life);
                Place(b, g);
                float fade = b.kind == Splash ? 0.2f : 0.6f;
                // Non-splash bits keep full alpha until 0.6 of their life and then fade linearly,
                // e.g. 0.5 at 0.8.
                b.sr.color = new Color(1f, 1f, 1f, g < fade ? 1f : 1f - (g - fade) / (1f - fade));
                if (g >= 1f) b.sr.enabled = false;
            }
        }

        sealed class Bit
        {
            public SpriteRenderer sr;
            public Vector3 pos, vel;
            public float age, life, angle, spin, grav, size, trail;
            public int kind;
        }
    }
}
