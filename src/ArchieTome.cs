/*
 * Drives a floating enchanting rite for a book item, run from Update plus coroutines. While the
 * book lies still near the player whose character id is "archie", Update starts Rise, which lifts
 * it kinematically to a hover point; Update then animates it and scans under it with Look. A
 * rejected item gets Push, and the first one that fits starts Bind, which writes the book's
 * enchantment into it and destroys the book. Close, Break and OnDisable undo the shared state
 * (stage, vessel, its colliders, kinematic flags, canPickup) on the way out, and Paused stops
 * every timer.
 */
using System.Collections;
using UnityEngine;

namespace HerobrineNotRemoved
{
    // An enchanted book that wakes for archie. Once it has settled near him,
    // it rises and hovers open. Items it cannot enchant are pushed away. One
    // it can enchant is lifted under it, and three pulses write the book's
    // enchantment into it. The book is then used up. If he walks away, or it
    // has been open too long, it closes and lies down again.
    public class ArchieTome : MonoBehaviour
    {
        /// <summary>
        /// Only Lying and Open are handled in Update; Rising and Binding are driven entirely by the
        /// Rise and Bind coroutines, so Update does nothing in them.
        /// </summary>
        private enum Stage { Lying, Rising, Open, Binding }
        private Stage stage = Stage.Lying;

        /// <summary>
        /// Seconds the book must stay nearly motionless before it may rise; Push also reuses this
        /// value as the fizz sound's volume argument.
        /// </summary>
        private const float Settle = 0.35f;
        private const float Near = 6f;
        private const float WalkAway = 8f;
        /// <summary>
        /// Seconds the book may stay open before Update closes it; the glyph ring fades over the
        /// last five of them.
        /// </summary>
        private const float OpenFor = 30f;
        /// <summary>
        /// Height in metres the book rises above its resting point; Bind and the set-down also
        /// reuse it as a duration in seconds.
        /// </summary>
        private const float Lift = 0.7f;

        private Item_Object io;
        private Rigidbody rb;
        /// <summary>
        /// Seconds the book has been at rest while lying; reset to zero whenever any rising
        /// condition fails.
        /// </summary>
        private float still;
        /// <summary>
        /// Seconds spent open, counted only while not paused because Update returns early when
        /// paused.
        /// </summary>
        private float open;
        private float ringTurn;
        private float ringClock;
        /// <summary>
        /// Set by Close, so a book that has closed or been broken never rises again until OnEnable
        /// clears it.
        /// </summary>
        private bool spent;

        /// <summary>
        /// Radius of the glyph ring and of the sphere Look searches for items to bind or push.
        /// </summary>
        private const float Ring = 0.55f;

        private void Awake()
        {
            io = GetComponent<Item_Object>();
            rb = GetComponent<Rigidbody>();
        }

        private void OnEnable()
        {
            // Re-enabling resets the book to lying, unspent and unsettled; open and jolt are left
            // as they were and set again when it next rises or pushes.
            stage = Stage.Lying;
            still = 0f;
            spent = false;
        }

        private static bool IsArchie(ENT_Player pl)
        {
            // Dead players and players whose character id is not "archie" never wake the book.
            return pl != null && !pl.dead && HNRCharacters.IdOf(pl) == "archie";
        }

        // In a pouch, or in the player's hand: it shouldn't rise under his fingers.
        private static bool Carried(Item it)
        {
            // A null item or a missing inventory counts as carried, so the book stays down rather
            // than act on something it cannot check.
            if (it == null || Inventory.instance == null) return true;
            if (Inventory.instance.bagItems.Contains(it)) return true;
            var p = ENT_Player.playerObject;
            if (p?.hands != null)
                foreach (var h in p.hands)
                    if (h?.inventoryHand?.currentItem == it) return true;
            return false;
        }

        /// <summary>
        /// True while the scene is frozen, the game manager is missing or the game is paused; every
        /// timer in Update and the coroutines stops advancing while it holds.
        /// </summary>
        private bool Paused => RhoScene.Frozen
            || CL_GameManager.gMan == null || CL_GameManager.gMan.isPaused;

        private void Update()
        {
            // Objects without a book enchantment, and items still tagged unpurchased, never take
            // part in any stage.
            if (io == null || io.itemData == null
                || Enchants.BookOf(io.itemData) == null
                || io.itemData.HasTag("unpurchased") || Paused) return;
            var archie = ENT_Player.playerObject;

            switch (stage)
            {
                case Stage.Lying:
                    // Any failing condition also zeroes the rest timer, so the settle time must be
                    // met in one unbroken stretch; a kinematic body is treated as not lying free.
                    if (spent || !IsArchie(archie) || !io.canPickup || rb == null
                        || rb.isKinematic || Carried(io.itemData)) { still = 0f; return; }
                    // Rest means speed below 0.1 m/s (squared magnitude under 0.01); any faster
                    // frame restarts the count.
                    still = rb.velocity.sqrMagnitude < 0.01f ? still + Time.deltaTime : 0f;
                    if (still < Settle) return;
                    // Rise switches the stage to Rising on its first step, so this coroutine
                    // starts only once per wake.
                    if (Vector3.Distance(archie.transform.position, transform.position) < Near)
                        StartCoroutine(Rise());
                    break;

                case Stage.Open:
                    open += Time.deltaTime;
                    // Closes after thirty seconds, or when the player stops being archie, moves
                    // more than eight metres from the hover point, or picks the book up.
                    if (open > OpenFor || !IsArchie(archie)
                        || Vector3.Distance(archie.transform.position, hover) > WalkAway
                        || Carried(io.itemData))
                    { Close(); return; }
                    // jolt is set to 1 by Push and decays at 4 per second, so the shake (up to
                    // 0.05 m) and the extra spin (up to 500 deg/s) last a quarter second.
                    jolt = Mathf.MoveTowards(jolt, 0f, Time.deltaTime * 4f);
                    transform.position = hover + Bob() + Random.insideUnitSphere * (0.05f * jolt);
                    Spin(transform, 70f + 500f * jolt);
                    // Life is 1 until 25 seconds open, then falls linearly; at 27.5 seconds it is
                    // 0.5 and at 30 it reaches 0.
                    Glyphs(1f - Mathf.Clamp01((open - (OpenFor - 5f)) / 5f));
                    Look();
                    break;
            }
        }

        /// <summary>
        /// Book position while open: the resting point plus Lift straight up, set in Rise and read
        /// by Look, Push, Bind and Shockwave.
        /// </summary>
        private Vector3 hover;
        /// <summary>
        /// Per-item time until which Look ignores a pushed item, so one item is not pushed again
        /// every frame.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<Item_Object, float> pushed
            = new System.Collections.Generic.Dictionary<Item_Object, float>();

        /// <summary>
        /// Static buffer shared by all books; overlaps beyond 32 colliders are dropped by the
        /// query.
        /// </summary>
        private static readonly Collider[] near = new Collider[32];

        /// <summary>
        /// Item being bound; non-null only between the start of Bind and Free, which Break and
        /// OnDisable use to tell a rite is in progress.
        /// </summary>
        private Item_Object vessel;
        /// <summary>
        /// Every collider of the vessel with its enabled state before Bind switched it off, so Free
        /// can restore each one exactly.
        /// </summary>
        private System.Collections.Generic.List<(Collider col, bool was)> vesselColliders;
        private float jolt;

        private const float BindTime = 2.4f;
        private const float SealAt = 3f;

        private IEnumerator Rise()
        {
            stage = Stage.Rising;
            rb.velocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
            // Kinematic so physics stops pulling the book down while the coroutine moves it.
            rb.isKinematic = true;
            Vector3 from = transform.position;
            hover = from + Vector3.up * Lift;
            // Enchants.Play seems to take a sound, position, volume and pitch; here Lift is passed
            // as the volume.
            Enchants.Play(Enchants.Cast, from, Lift, 1f);
            Enchants.Play(Enchants.Flip, from, 0.6f, 1f);
            float t = 0f;
            while (t < 0.8f)
            {
                if (!Paused)
                {
                    t += Time.deltaTime;
                    float a = Mathf.Clamp01(t / 0.8f);
                    // Smoothstep easing: a = 0.5 gives 0.5, a = 0.25 gives about 0.16, so the rise
                    // starts and ends slowly.
                    a = a * a * (3f - 2f * a);
                    transform.position = Vector3.Lerp(from, hover, a);
                    // Spin eases from 270 deg/s at the start down to the steady 70 deg/s used
                    // while open.
                    Spin(transform, 70f + 200f * (1f - a));
                }
                yield return null;
            }
            // The open timer starts only after the rise completes; pauses during the rise do not
            // count.
            open = 0f;
            stage = Stage.Open;
            Plugin.Log.LogInfo("[archie] a book rises as his altar");
        }

        private void Close()
        {
            stage = Stage.Lying;
            // Closing marks the book spent and hands it back to physics so it falls and lies
            // again.
            spent = true;
            if (rb != null) rb.isKinematic = false;
            Enchants.Play(Enchants.Put, transform.position, 0.6f, 1f);
        }

        // A pull tears the book out of the air: whatever it was doing stops, a vessel under it is
        // let go unwritten, and the book lies spent. True when it was up (rising, open or binding).
        internal bool Break()
        {
            // Nothing to undo while lying; returning false lets the caller tell the book was not
            // up.
            if (stage == Stage.Lying) return false;
            StopAllCoroutines();
            if (vessel != null)
            {
                var eb = vessel.GetComponent<EnchantedBody>();
                // -1 is the same value Bind writes once the rite has finished, so the vessel's
                // preview ends as after a finished rite, without the enchantment.
                if (eb != null) { eb.Preview = -1f; eb.PreviewCyan = -1f; }
                var glow = vessel.transform.Find("ArchieRiteLight");
                if (glow != null) Destroy(glow.gameObject);
                // Free must run before vessel is cleared, since it reads vessel to restore
                // colliders, physics and pickup.
                Free();
                vessel = null;
            }
            var own = GetComponent<EnchantedBody>();
            if (own != null) own.Preview = 0f;
            // Bind turned off pickup for the book; restore it here because the coroutine was
            // stopped before it could finish.
            if (io != null) io.canPickup = true;
            Close();
            Plugin.Log.LogInfo("[archie] his book is pulled out of the air");
            return true;
        }

        private static Vector3 Bob()
        {
            // A 0.04 m sine bob at 2.4 rad/s from game time, so every caller bobs in step.
            return Vector3.up * (Mathf.Sin(Time.time * BindTime) * 0.04f);
        }

        private static void Spin(Transform t, float degreesPerSecond)
        {
            t.rotation = Quaternion.AngleAxis(degreesPerSecond * Time.deltaTime, Vector3.up) * t.rotation;
        }

        private void Glyphs(float life)
        {
            // No glyph sprites loaded means no ring at all.
            if (Trident.Glyphs.Length == 0) return;
            ringTurn += Time.deltaTime * 1.6f;
            // ringClock gains 12 per second and each whole unit is one spawn attempt, about twelve
            // attempts a second regardless of frame rate.
            ringClock += Time.deltaTime * 12f;
            while (ringClock >= 1f)
            {
                // Chance per attempt is life squared times a noise-shaped factor between 0.7 and
                // 1.0, so the ring thins sharply as the book nears closing.
                if (Random.value <= life * life * (Lift + 0.3f
                        * Mathf.PerlinNoise(Time.time * 6f, 0.5f)))
                {
                    // Glyphs sit at one of four quarter-turn slots around the turning ring,
                    // jittered by up to 0.4 rad.
                    float a = ringTurn + Random.Range(0, 4) * (Mathf.PI / 2f)
                        + Random.value * 0.4f;
                    Vector3 o = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                    Vector3 pos = hover + o * Ring
                        + Vector3.up * Random.Range(-0.08f, 0.08f);
                    // Velocity is mostly tangential to the ring with a slight upward drift, so
                    // glyphs swirl around the book.
                    Vector3 vel = (Vector3.Cross(Vector3.up, o) * 0.04f + Vector3.up * 0.006f) * 1.25f;
                    float bright = Mathf.Lerp(0.45f, 1f, life);
                    MCParticles.Sprite(MCParticles.One(Trident.Glyph()), pos, vel,
                        0f, 0.9f, Random.Range(10, 16), 0.06f,
                        new Color(0.78f * bright, 0.78f * bright, bright));
                }
                ringClock -= 1f;
            }
        }

        // An item the book cannot take is pushed away; one it can take is bound.
        private void Look()
        {
            // All layers and trigger colliders are included; each collider found belongs to at
            // most one item via its parent.
            int n = Physics.OverlapSphereNonAlloc(hover, Ring, near, ~0, QueryTriggerInteraction.Collide);
            for (int i = 0; i < n; i++)
            {
                var o = near[i] != null ? near[i].GetComponentInParent<Item_Object>() : null;
                // Skips the book itself, inactive items, items that cannot be picked up or have no
                // data, and anything in the bag or a hand.
                if (o == null || o == io || !o.gameObject.activeInHierarchy
                    || !o.canPickup || o.itemData == null || Carried(o.itemData)) continue;
                // A pushed item is ignored for 1.5 seconds, which also skips its other colliders
                // later in this same scan.
                if (pushed.TryGetValue(o, out float until) && Time.time < until) continue;
                string ench = Enchants.Spells(MCItems.Data(io.itemData, "mcench"));
                var v = Enchants.CanTakeBook(o.itemData, io.itemData);
                // The first fitting item wins: Bind starts and the scan stops, so at most one rite
                // runs from one scan.
                if (v == Enchants.Fit.Ok) { StartCoroutine(Bind(o, ench)); return; }
                Push(o);
            }
        }

        private void Push(Item_Object o)
        {
            // Recorded before anything else so later colliders of the same item in this scan are
            // skipped.
            pushed[o] = Time.time + 1.5f;
            var rb = o.GetComponent<Rigidbody>();
            Vector3 d = Vector3.ProjectOnPlane(o.transform.position - hover, Vector3.up);
            // An item exactly under the centre gets a random horizontal direction instead of a
            // zero vector.
            if (d.sqrMagnitude < 0.0001f) d = Vector3.ProjectOnPlane(Random.onUnitSphere, Vector3.up);
            d.Normalize();
            if (rb != null && !rb.isKinematic)
            {
                // Only free-moving bodies are thrown: 3.4 m/s outward and 2.2 m/s up, with a
                // random tumble.
                rb.velocity = d * 3.4f + Vector3.up * 2.2f;
                rb.angularVelocity = Random.insideUnitSphere * 8f;
            }
            Vector3 mid = Vector3.Lerp(hover, o.transform.position, 0.5f);
            Enchants.Play(Enchants.Deny, hover, 0.6f, 1.2f);
            Enchants.Play(FlintSteel.Fizz, mid, Settle, 1.6f);
            if (FlintSteel.Sparks != null)
                for (int k = 0; k < 10; k++)
                    MCParticles.Sprite(FlintSteel.Sparks, mid,
                        (d + Random.insideUnitSphere * 0.8f) * 0.1f,
                        -0.02f, 0.9f, Random.Range(6, 11), 0.05f,
                        new Color(0.85f, 0.6f, 1f));
            for (int g = 0; g < 5; g++) Trident.GlyphAt(mid + Random.insideUnitSphere * 0.15f);
            // Sets the shake and fast spin that Update then decays.
            jolt = 1f;
            Plugin.Log.LogInfo("[archie] his book turns away " + o.itemData.prefabName);
        }

        // The item is lifted under the book, three pulses seal it, and the
        // book's enchantment is written into it. The book is used up.
        private IEnumerator Bind(Item_Object o, string ench)
        {
            // Setting Binding stops Update's Open case, so Look and the close checks no longer run
            // during the rite.
            stage = Stage.Binding;
            io.canPickup = false;
            vessel = o;
            o.canPickup = false;
            // Read before anything changes: whether the vessel already has enchantments and
            // whether it is cursed decides how its preview is shown.
            bool any = Enchants.Any(o.itemData);
            bool cursed = Enchants.Cursed(o.itemData);
            // curse holds if the vessel is already cursed or the book would curse it.
            bool curse = cursed || Enchants.Curses(io.itemData, o.itemData);
            var rb = o.GetComponent<Rigidbody>();
            if (rb != null)
            {
                rb.velocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
                rb.isKinematic = true;
            }
            vesselColliders = new System.Collections.Generic.List<(Collider, bool)>();
            // The true argument includes inactive children, so every collider is disabled and
            // later restored.
            foreach (var col in o.GetComponentsInChildren<Collider>(true))
            {
                vesselColliders.Add((col, col.enabled));
                col.enabled = false;
            }

            float reach = Reach(o);
            // The vessel's target sits 0.2 m plus its reach above the hover point, so larger items
            // are held farther out.
            Vector3 floor = hover + Vector3.up * (0.2f + reach);
            Quaternion face = transform.rotation;
            Enchants.Play(Enchants.Summon, hover, 0.8f, 1f);

            Vector3 start = o.transform.position;
            float spin = 0f;
            for (float t = 0f; t < Lift; )
            {
                if (!Paused)
                {
                    t += Time.deltaTime;
                    // Reach only grows, so the target never moves back toward the book mid-lift.
                    reach = Mathf.Max(reach, Reach(o));
                    floor = hover + Vector3.up * (0.2f + reach);
                    float a = Mathf.Clamp01(t / Lift);
                    a = a * a * (3f - 2f * a);
                    o.transform.position = Vector3.Lerp(start, floor, a);
                    Spin(o.transform, 90f);
                    spin += 70f * Time.deltaTime;
                    // The book turns from its current rotation toward a tilted face over the same
                    // easing as the lift.
                    transform.rotation = Quaternion.Slerp(face, Facing(spin), a);
                    transform.position = hover + Bob();
                }
                yield return null;
            }

            Plugin.Log.LogInfo(string.Format(
                "[archie] rite over the book: {0}, reach {1:0.00} (now {2:0.00})",
                o.itemData.prefabName, reach, Reach(o)));

            var ob = EnchantedBody.On(o.gameObject);
            var tb = EnchantedBody.On(gameObject);
            // An already enchanted vessel shows its full preview at once; a plain one starts at 0
            // and fills in with the pulses.
            ob.Preview = any ? 1f : 0f;
            // Cyan starts full for a cursed vessel, or for a plain one the book would curse; an
            // enchanted, uncursed vessel fades it in later.
            ob.PreviewCyan = curse && (cursed || !any) ? 1f : 0f;
            tb.Preview = 1f;
            var glow = Glow(o.transform);
            // Three tilted planes for the glyph orbits, picked at random each spawn.
            var basis = new Quaternion[]
            {
                Quaternion.Euler(35f, 0f, 0f),
                Quaternion.Euler(-35f, 120f, 0f),
                Quaternion.Euler(20f, 240f, 70f),
            };
            float orbit = 0f, sigil = 0f, bell = 0f, senses = 0f, shown = 0f;
            int pulse = 0;
            // Time advances only inside the body, after the pause check, so pauses stretch the
            // rite instead of skipping it.
            for (float t = 0f; t < SealAt; t += 0f)
            {
                if (Paused) { yield return null; continue; }
                t += Time.deltaTime;
                reach = Mathf.Max(reach, Reach(o));
                // Late reach growth moves the target at most 2 m/s instead of jumping.
                floor = Vector3.MoveTowards(floor, hover + Vector3.up
                    * (0.2f + reach), Time.deltaTime * 2f);

                // Each of the three pulses casts and sends glyphs from the
                // vessel up to the book.
                if (pulse < Pulses.Length && t >= Pulses[pulse])
                {
                    // Pulses fire at 0.7, 1.55 and 2.4 s; after each, bell is 1.1, 1.6 then 2.1
                    // and the glyph burst is 15, 22 then 29.
                    int k = pulse++;
                    bell = 0.6f + 0.5f * pulse;
                    sigil = 0.025f + 0.015f * pulse;
                    Enchants.Play(Enchants.Cast, floor, 0.45f + 0.15f * pulse,
                        0.85f + 0.12f * pulse);
                    for (int i = 0; i < 8 + 7 * pulse; i++)
                    {
                        var s = Trident.Glyph();
                        if (s != null)
                            MCParticles.Enchant(s, floor,
                                transform.position - floor
                                    + Random.insideUnitSphere * 0.15f, 0.05f);
                    }
                }

                // The vessel takes on its preview as the pulses come, and the
                // book's own fades.
                float b = pulse >= Pulses.Length ? 1f : (float)pulse / Pulses.Length;
                // b steps to 1/3, 2/3 and 1 at the pulses; shown follows it at 2.5 per second so
                // each step fades in over about 0.13 s.
                shown = Mathf.MoveTowards(shown, b, Time.deltaTime * 2.5f);
                ob.Preview = any ? 1f : shown;
                if (curse && any && !cursed) ob.PreviewCyan = shown;
                // The book's own preview fades out as the vessel's fills in.
                tb.Preview = 1f - shown;

                // Glyphs circle the vessel, faster and tighter as it seals.
                float rise = Mathf.Lerp(0.6f, 0.28f, b);
                float turn = 2.2f + 2.8f * b;
                orbit += Time.deltaTime * turn;
                // Orbit glyph rate rises from 24 per second to 72 after the third pulse, spawned
                // from the whole units of senses.
                senses += Time.deltaTime * (24f + 16f * pulse);
                while (senses >= 1f)
                {
                    var q = basis[Random.Range(0, basis.Length)];
                    float a = orbit + Random.Range(0, 3) * (Mathf.PI / 1.5f);
                    Vector3 p = floor + q * new Vector3(
                        Mathf.Cos(a), 0f, Mathf.Sin(a)) * rise;
                    MCParticles.Sprite(MCParticles.One(Trident.Glyph()), p,
                        Vector3.zero, 0f, 0.9f, Random.Range(5, 8), 0.05f,
                        Color.Lerp(new Color(0.75f, 0.7f, 1f), Color.white, b));
                    senses -= 1f;
                }
                // About ten extra glyphs per second on average stream from the vessel to the book.
                if (Random.value < Time.deltaTime * 10f)
                {
                    var s = Trident.Glyph();
                    if (s != null)
                        MCParticles.Enchant(s, floor,
                            transform.position - floor, 0.05f);
                }

                Spin(o.transform, Mathf.Lerp(90f, 540f, b));
                // The jitter radius set by each pulse shrinks by 0.08 m per second.
                sigil = Mathf.MoveTowards(sigil, 0f, Time.deltaTime * 0.08f);
                o.transform.position = floor + Bob() + Random.insideUnitSphere * sigil;

                spin += Mathf.Lerp(70f, 260f, b) * Time.deltaTime;
                transform.rotation = Facing(spin);
                transform.position = hover + Bob() * 0.5f;

                bell = Mathf.MoveTowards(bell, 0f, Time.deltaTime * 2.2f);
                // The light brightens with the pulses and flares with each bell, which decays at
                // 2.2 per second.
                if (glow != null) glow.intensity = 0.4f + 0.6f * b + bell * 3f;
                yield return null;
            }

            // The enchantment is written in.
            Enchants.ApplyBook(io.itemData, o.itemData);
            // Previews are set to -1 and 0 once the enchantment is written.
            ob.Preview = -1f;
            ob.PreviewCyan = -1f;
            tb.Preview = 0f;
            Enchants.Play(Enchants.Bound, floor, 1f, 1f);
            for (int i = 0; i < 36; i++)
            {
                var s = Trident.Glyph();
                if (s != null)
                {
                    var q = basis[i % basis.Length];
                    // 36 glyphs spread at 0.7 rad steps across the three planes, burst outward at
                    // 0.35.
                    float a = i * 0.7f;
                    MCParticles.Enchant(s, floor,
                        q * new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 0.35f, 0f);
                }
            }
            Shockwave();
            if (glow != null) glow.intensity = 5f;
            Plugin.Log.LogInfo("[archie] " + o.itemData.prefabName + " given "
                + ench + ", by his own hand");
            VoiceLines.Fire("archie_rite", ENT_Player.playerObject);

            // Set back down, as it began.
            if (this.rb != null) { this.rb.isKinematic = false; this.rb.velocity = Vector3.down * 0.5f; }
            Vector3 seat = o.transform.position;
            for (float t = 0f; t < Lift; t += 0f)
            {
                if (Paused) { yield return null; continue; }
                t += Time.deltaTime;
                float v = Mathf.Clamp01(t / Lift);
                float a = v * v * (3f - 2f * v);
                // The vessel hops up to 0.06 m at the midpoint and lands back on its seat while
                // its spin eases from 540 to 30 deg/s.
                o.transform.position = seat + Vector3.up * (Mathf.Sin(v * Mathf.PI) * 0.06f);
                Spin(o.transform, Mathf.Lerp(540f, 30f, a));
                if (glow != null) glow.intensity = Mathf.Lerp(5f, 0f, v);
                yield return null;
            }
            if (glow != null) Destroy(glow.gameObject);
            Free();
            // This rb is the vessel's body, freed by Free just above, nudged downward so it starts
            // falling.
            if (rb != null) rb.velocity = Vector3.down * 0.3f;
            // Cleared before the book is destroyed so OnDisable does not treat the finished vessel
            // as an interrupted rite.
            vessel = null;
            yield return Wait(0.15f);
            Puff(transform.position);
            Enchants.Play(Enchants.Put, transform.position, 0.5f, 1f);
            // Any exception from destroying the item data is swallowed so the GameObject is still
            // destroyed.
            try { io.itemData?.Destroy(true); } catch { }
            Destroy(gameObject);
        }

        /// <summary>
        /// Pulse times in seconds into the sealing phase, all before SealAt at 3 s.
        /// </summary>
        private static readonly float[] Pulses = { 0.7f, 1.55f, 2.4f };

        // How far an item reaches from its pivot, out to its meshes and its
        // renderers.
        private static float Reach(Item_Object o)
        {
            // Floor of 0.2 m so a vessel without measurable meshes is still held clear of the
            // book.
            float r = 0.2f;
            foreach (var f in o.GetComponentsInChildren<MeshFilter>())
            {
                var mr = f.GetComponent<Renderer>();
                if (f.sharedMesh == null || mr == null || !mr.enabled) continue;
                var b = f.sharedMesh.bounds;
                var world = f.transform.TransformPoint(b.center);
                // Half the bounds diagonal after scaling, so a rotated mesh is still covered.
                float half = Vector3.Scale(b.extents, f.transform.lossyScale).magnitude;
                r = Mathf.Max(r, Vector3.Distance(world, o.transform.position) + half);
            }
            // Sprites are skipped, as are renderers without bounds yet.
            foreach (var mr in o.GetComponentsInChildren<Renderer>())
            {
                if (!mr.enabled || mr is SpriteRenderer) continue;
                // Bounds of near-zero size are treated as not yet computed and skipped.
                if (mr.bounds.size.sqrMagnitude > 1e-6f)
                    r = Mathf.Max(r, Vector3.Distance(mr.bounds.center,
                        o.transform.position) + mr.bounds.extents.magnitude);
            }
            return r;
        }

        private static Quaternion Facing(float spin)
        {
            // Tilted 70 degrees back, then turned about the vertical axis by spin.
            return Quaternion.AngleAxis(spin, Vector3.up)
                * Quaternion.Euler(-70f, 0f, 0f);
        }

        private IEnumerator Wait(float seconds)
        {
            for (float t = 0f; t < seconds; )
            {
                // Pause-aware delay: paused frames do not count toward the wait.
                if (!Paused) t += Time.deltaTime;
                yield return null;
            }
        }

        private static Light Glow(Transform at)
        {
            var go = new GameObject("ArchieRiteLight");
            // Parented to the vessel without keeping world position, so the light sits at its
            // pivot and moves with it.
            go.transform.SetParent(at, false);
            var l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = new Color(0.72f, 0.45f, 1f);
            l.range = 2.2f;
            l.intensity = 0.4f;
            l.shadows = LightShadows.None;
            return l;
        }

        private void Shockwave()
        {
            // Falls back to the resting point when nothing is found within 1.7 m below the hover.
            Vector3 ground = hover - Vector3.up * Lift;
            if (Physics.Raycast(hover, Vector3.down, out var hit, 1.7f,
                    ~0, QueryTriggerInteraction.Ignore))
                ground = hit.point;
            // Lifted 6 cm so the ring of glyphs is not buried in the surface.
            ground += Vector3.up * 0.06f;
            for (int i = 0; i < 28; i++)
            {
                var s = Trident.Glyph();
                if (s == null) continue;
                // 28 glyphs evenly spaced, about 12.9 degrees apart, moving outward from 0.15 m.
                float a = i * (Mathf.PI * 2f) / 28f;
                var dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                MCParticles.Sprite(new[] { s }, ground + dir * 0.15f, dir * 0.1125f,
                    0f, 0.9f, Random.Range(14, 20), 0.06f,
                    new Color(0.85f, 0.8f, 1f));
            }
        }

        private static void Puff(Vector3 at)
        {
            if (FlintSteel.Smoke == null) return;
            for (int i = 0; i < 12; i++)
            {
                // Each puff gets a random grey between 0.55 and 0.85.
                float g = Random.Range(0.55f, 0.85f);
                MCParticles.Sprite(FlintSteel.Smoke,
                    at + Random.insideUnitSphere * 0.12f,
                    Random.insideUnitSphere * 0.0625f + Vector3.up * 0.025f,
                    -0.002f, 0.9f, Random.Range(10, 18), 0.07f,
                    new Color(g, g, g));
            }
        }

        private void Free()
        {
            // Safe to call more than once: after the first call vessel is still set but
            // vesselColliders is null.
            if (vessel == null) return;
            if (vesselColliders != null)
                foreach (var (col, was) in vesselColliders)
                    if (col != null) col.enabled = was;
            vesselColliders = null;
            var rb = vessel.GetComponent<Rigidbody>();
            if (rb != null) rb.isKinematic = false;
            vessel.canPickup = true;
        }

        private void OnDisable()
        {
            // Disabling or destroying the book stops any rite first; Bind clears vessel before
            // destroying the book, so a finished rite skips the give-back below.
            StopAllCoroutines();
            // A rite cut off mid-spin comes back to the bag as it left, not
            // dropped on the floor.
            if (vessel != null)
            {
                try
                {
                    var eb = vessel.GetComponent<EnchantedBody>();
                    if (eb != null) { eb.Preview = -1f; eb.PreviewCyan = -1f; }
                    // The vessel's data is cloned before its object is destroyed, and the clone
                    // goes into the inventory centre.
                    var kept = vessel.itemData?.GetClone(null, false);
                    Destroy(vessel.gameObject);
                    if (kept != null && Inventory.instance != null)
                    {
                        kept.bagPosition = new Vector3(0f, 0f, 1f);
                        // A zero up direction falls back to forward so LookRotation gets a valid
                        // vector.
                        kept.bagRotation = Quaternion.LookRotation(kept.upDirection == Vector3.zero
                            ? Vector3.forward : kept.upDirection);
                        Inventory.instance.AddItemToInventoryCenter(kept);
                        Plugin.Log.LogInfo("[archie] his book went with " + kept.prefabName
                            + " lifted: back into the inventory");
                    }
                }
                catch (System.Exception e)
                {
                    // Failures are logged and the reset below still runs.
                    Plugin.Log.LogWarning("[archie] give back: " + e.Message);
                }
                vessel = null;
            }
            if (rb != null) rb.isKinematic = false;
            if (io != null) io.canPickup = true;
            stage = Stage.Lying;
            // Cooldowns are cleared so a re-enabled book judges nearby items afresh.
            pushed.Clear();
        }
    }
}
