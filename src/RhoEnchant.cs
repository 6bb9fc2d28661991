using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace HerobrineNotRemoved
{
    /// <summary>
    /// Rho's altar as an enchanting table. A book is taken and held in the furnace; the
    /// next item offered is either enchanted with it or refused (the item spat back
    /// first, then the book). Thirty seconds to bring an item, after which the book
    /// goes back.
    /// </summary>
    public class RhoEnchant : MonoBehaviour
    {
        /// <summary>How long the altar waits before returning the book.</summary>
        internal const float VesselWait = 30f;

        /// <summary>The ring's final seconds, so players feel the waiting end.</summary>
        const float RingFade = 5f;
        /// <summary>How long the working lasts after the vessel is held.</summary>
        const float BindTime = 2.4f;
        /// <summary>How long a spat object is left alone before it can be offered again.</summary>
        const float LetAlone = 2.5f;
        const float HoverHeight = 0.4f;

        ENV_RhoAltar altar;
        Stage stage = Stage.Idle;
        float waitLeft;
        float ringTurn;
        float ringClock;
        Item_Object book;
        Item_Object vessel;

        /// <summary>The items currently held above the altar.</summary>
        readonly HashSet<Item_Object> held = new HashSet<Item_Object>();

        /// <summary>
        /// Each held item's own colliders and their enabled state, recorded as it is
        /// taken. Restored exactly rather than forced on.
        /// </summary>
        readonly Dictionary<Item_Object, List<(Collider col, bool was)>> colliders =
            new Dictionary<Item_Object, List<(Collider, bool)>>();

        /// <summary>The scale each item was taken at, so a swallowed one comes back at its size.</summary>
        readonly Dictionary<Item_Object, Vector3> scales = new Dictionary<Item_Object, Vector3>();

        // Objects just spat out, and the time until which they are left alone.
        readonly Dictionary<GameObject, float> spat = new Dictionary<GameObject, float>();

        /// <summary>The one encounter per altar, created the first time it is offered anything.</summary>
        internal static RhoEnchant For(ENV_RhoAltar a)
        {
            RhoEnchant r = a.GetComponent<RhoEnchant>();
            if (r == null)
            {
                r = a.gameObject.AddComponent<RhoEnchant>();
                r.altar = a;
            }
            return r;
        }

        /// <summary>
        /// An item offered to the altar. Returns false unless the altar's own offering
        /// took it.
        /// </summary>
        internal bool Offer(Item_Object o)
        {
            // An item still in the spat cooldown is not taken again.
            if (spat.TryGetValue(o.gameObject, out float t))
            {
                // An object inside its cooldown is turned away without being held, so the item
                // just thrown back is not taken up again the moment it lands.
                if (Time.time < t)
                {
                    return false;
                }
                spat.Remove(o.gameObject);
            }
            // An item already held is mid-animation; taking it again would start a second
            // coroutine on the same object.
            if (held.Contains(o))
            {
                return false;
            }
            Item item = o.itemData;
            bool isBook = Enchants.BookOf(item) != null;
            // Idle takes only a book, Waiting takes any item as the vessel, and any other stage
            // refuses the item and spits it back at once.
            switch (stage)
            {
                case Stage.Idle:
                    if (!isBook)
                    {
                        // With no book this is the altar's own offering.
                        return ItemValue.OfferToRho(altar, o);
                    }
                    // Returns false even though the book is taken: the altar's own offering never
                    // runs for a book.
                    StartCoroutine(TakeBook(o));
                    return false;

                case Stage.Waiting:
                    // The spell name comes from the held book and not the offered item; it is only
                    // logged and passed on for the message.
                    string ench = Enchants.Spells(MCItems.Data(book.itemData, "mcench"));
                    // A second book is never a vessel: it is reported as NoMagic, so it gets the
                    // "cannot sustain" line and both books come back.
                    Enchants.Fit fit = isBook ? Enchants.Fit.NoMagic : Enchants.CanTakeBook(item, book.itemData);
                    if (fit == Enchants.Fit.Ok)
                    {
                        StartCoroutine(Enchant(o, ench));
                    }
                    else
                    {
                        Plugin.Log.LogInfo("[rhoench] refused " + item.prefabName + " for "
                            + ench + ": " + fit);
                        StartCoroutine(Refuse(o, fit == Enchants.Fit.WrongVessel
                            ? "This blessing cannot be cast upon this vessel."
                            : "This object cannot sustain such magic."));
                    }
                    return false;

                default:
                    // Held before the denial so it cannot be picked up, and its colliders stay off
                    // while it flies back out.
                    Hold(o);
                    Deny();
                    StartCoroutine(Spit(o));
                    return false;
            }
        }

        /// <summary>
        /// The book offered: it lifts out of the player's hand and into the furnace, the
        /// altar asks for a vessel, and the waiting begins.
        /// </summary>
        IEnumerator TakeBook(Item_Object o)
        {
            stage = Stage.TakingBook;
            book = o;
            Hold(o);
            Enchants.Play(Enchants.Flip, o.transform.position, 0.8f, 1f);
            yield return Rise(o, 1f, 90f);
            yield return Hang(o, HoverHeight, 90f);
            yield return Swallow(o);
            yield return Wait(0.5f);
            Say(Enchants.Cursed(o.itemData)
                ? "Tainted magic. I require a vessel for it."
                : "Ancient magic. I require a vessel for it.");
            // The timer is set only after the swallow and the spoken line, so the thirty seconds
            // count from when the altar asks, not from when the book was offered.
            waitLeft = VesselWait;
            // Set last. Until now the stage is TakingBook, so any other item offered during the
            // animation is spat back.
            stage = Stage.Waiting;
        }

        /// <summary>The altar works the offered item against the held book.</summary>
        IEnumerator Enchant(Item_Object o, string ench)
        {
            stage = Stage.Binding;
            vessel = o;
            Hold(o);

            // It lifts and turns in the mouth before the glow comes, so the item is handled and
            // seen rather than consumed.
            yield return Rise(o, 0.9f, 90f);
            // The glow is read before the book is applied. Preview shows what the item will look
            // like, not what it is.
            EnchantedBody body = EnchantedBody.On(o.gameObject);
            bool carried = Enchants.Any(o.itemData);
            bool cursed = Enchants.Cursed(o.itemData);
            // The curse tint shows if the item is already cursed or if this book would curse it.
            bool curse = cursed || Enchants.Curses(book.itemData, o.itemData);
            body.Preview = carried ? 1f : 0f;
            // Cyan starts full when the item is already cursed, or when it carries nothing and the
            // curse will fade in with the main glow. Only a clean enchanted item being cursed
            // fades cyan in on its own below.
            body.PreviewCyan = curse && (cursed || !carried) ? 1f : 0f;
            float streamAccum = 0f;
            float t = 0f;
            // The working, and every timed loop here, counts only unpaused frames, so a frozen
            // scene stretches it rather than skipping it.
            while (t < BindTime)
            {
                if (!Paused)
                {
                    t += Time.deltaTime;
                    float k = Mathf.Clamp01(t / BindTime);
                    // The spin grows as k squared, so the speed climbs late. Halfway through, k =
                    // 0.5 gives about 90 + 530 × 0.25 ≈ 222 degrees per second.
                    Spin(o, Mathf.Lerp(90f, 620f, k * k));
                    // Smoothstep: 3k² − 2k³, 0 at the start, 0.5 halfway, 1 at the end.
                    float eased = k * k * (3f - 2f * k);
                    body.Preview = carried ? 1f : eased;
                    if (curse && carried && !cursed)
                    {
                        body.PreviewCyan = eased;
                    }
                    // Glyphs are counted as fractions and spent whole, from 10 up to 46 a second.
                    // The rate does not depend on frame rate, and a long frame can send several at
                    // once.
                    streamAccum += Time.deltaTime * Mathf.Lerp(10f, 46f, k);
                    while (streamAccum >= 1f)
                    {
                        Stream(o.transform.position);
                        streamAccum -= 1f;
                    }
                }
                yield return null;
            }

            // The book field is cleared before the book object is destroyed, so GiveBackBook or
            // OnDisable never see a destroyed book.
            Item_Object b = book;
            book = null;
            bool bookCursed = Enchants.Cursed(b.itemData);
            // The offered item takes the book's enchantment, and the book is gone from the world.
            Enchants.ApplyBook(b.itemData, o.itemData);
            // Forgotten, not let go: the book is about to be destroyed, so its colliders and
            // physics are not worth restoring.
            Forget(b);
            // Any failure while destroying the item data is ignored so that the GameObject is
            // still removed and the working goes on.
            try
            {
                b.itemData?.Destroy(true);
            }
            catch
            {
            }
            Destroy(b.gameObject);

            // −1 appears to hand the glow back from the preview to the item's own enchantment.
            body.Preview = -1f;
            body.PreviewCyan = -1f;
            Vector3 at = o.transform.position;
            // The altar's own accept cue, where the prefab carries one.
            if (altar.acceptSounds != null && altar.acceptSounds.Count > 0)
            {
                AudioManager.PlaySound(altar.acceptSounds[UnityEngine.Random.Range(0, altar.acceptSounds.Count)], at, 1f, 1f, 1f, false, 1f, null, "");
            }
            else if (altar.acceptSound != null)
            {
                AudioManager.PlaySound(altar.acceptSound, at, 1f, 1f, 1f, false, 1f, null, "");
            }
            // A cursed book plays the bound sound at a lower pitch, 0.72 instead of 1.
            Enchants.Play(Enchants.Bound, at, 1f, bookCursed ? 0.72f : 1f);
            Effect("Rho_TradeSuccessEvent", at);
            Glyphs(at);
            Plugin.Log.LogInfo("[rhoench] " + o.itemData.prefabName + " given " + ench);

            // The spin winds down before the item is handed back.
            t = 0f;
            while (t < 0.6f)
            {
                if (!Paused)
                {
                    t += Time.deltaTime;
                    Spin(o, Mathf.Lerp(620f, 120f, t / 0.6f));
                }
                yield return null;
            }

            // Returning is set before the item flies out, so items offered during the spit are
            // refused and not taken as a new book.
            stage = Stage.Returning;
            vessel = null;
            yield return Spit(o);
            stage = Stage.Idle;
        }

        /// <summary>
        /// A refusal: the item shakes and is spat back out, then the book.
        /// </summary>
        IEnumerator Refuse(Item_Object o, string line)
        {
            // The book stays held, and the stage is not Waiting, so no second vessel can be
            // offered while this one is refused.
            stage = Stage.Returning;
            Hold(o);
            yield return Rise(o, 0.45f, 60f);
            Deny();
            Vector3 p = o.transform.position;
            float t = 0f;
            while (t < 0.35f)
            {
                if (!Paused)
                {
                    t += Time.deltaTime;
                    o.transform.position = p + UnityEngine.Random.insideUnitSphere * 0.035f;
                }
                yield return null;
            }
            o.transform.position = p;
            Say(line);
            // Started, not awaited. The book follows a short pause later, so the two fly out one
            // after the other and not together.
            StartCoroutine(Spit(o));
            // HoverHeight, 0.4, is used here as seconds: the gap between the item and the book.
            yield return Wait(HoverHeight);
            yield return GiveBackBook();
        }

        /// <summary>The altar gives up on the waiting.</summary>
        IEnumerator TimeOut()
        {
            // Update starts this once: leaving Waiting here stops the countdown at once.
            stage = Stage.Returning;
            Say(UnityEngine.Random.value < 0.5f ? "I have no use for weak magic." : "Have this back.");
            yield return Wait(0.6f);
            Deny();
            yield return GiveBackBook();
        }

        /// <summary>Gives the held book back to the player and unlocks the altar.</summary>
        IEnumerator GiveBackBook()
        {
            Item_Object b = book;
            // The book may already be gone, yet the stage still goes back to Idle.
            if (b != null)
            {
                Enchants.Play(Enchants.Flip, Mouth(), 0.8f, 1f);
                yield return Spit(b);
            }
            book = null;
            stage = Stage.Idle;
        }

        // ----------------------------------------------------------------------------------------
        //  Staging
        // ----------------------------------------------------------------------------------------

        bool Paused { get => RhoScene.Frozen; }

        Vector3 Mouth()
        {
            // With no spawn point on the prefab, half a unit above the altar's origin is used
            // instead.
            return altar.spawnPosition != null
                ? altar.spawnPosition.position
                : altar.transform.position + Vector3.up * 0.5f;
        }

        /// <summary>Where an offered item is held, above the furnace's mouth.</summary>
        Vector3 HoverPoint { get => Mouth() + Vector3.up * HoverHeight; }

        IEnumerator Wait(float seconds)
        {
            float t = 0f;
            while (t < seconds)
            {
                if (!Paused)
                {
                    t += Time.deltaTime;
                }
                yield return null;
            }
        }

        /// <summary>The item eases up to the hover point, turning.</summary>
        IEnumerator Rise(Item_Object o, float seconds, float spin)
        {
            Vector3 from = o.transform.position;
            float t = 0f;
            while (t < seconds)
            {
                if (!Paused)
                {
                    t += Time.deltaTime;
                    float k = Mathf.Clamp01(t / seconds);
                    k = k * k * (3f - 2f * k);
                    o.transform.position = Vector3.Lerp(from, HoverPoint, k) + Bob();
                    Spin(o, spin);
                }
                yield return null;
            }
        }

        /// <summary>The item hangs at the hover point, turning.</summary>
        IEnumerator Hang(Item_Object o, float seconds, float spin)
        {
            float t = 0f;
            while (t < seconds)
            {
                if (!Paused)
                {
                    t += Time.deltaTime;
                    o.transform.position = HoverPoint + Bob();
                    Spin(o, spin);
                }
                yield return null;
            }
        }

        static Vector3 Bob()
        {
            // A bob of ±0.04 units, about 0.38 cycles a second. It follows absolute time, so every
            // held item moves in step.
            return Vector3.up * (Mathf.Sin(Time.time * 2.4f) * 0.04f);
        }

        static void Spin(Item_Object o, float degreesPerSecond)
        {
            // Applied in world space about the up axis, so turning never tilts the item.
            o.transform.rotation = Quaternion.AngleAxis(degreesPerSecond * Time.deltaTime, Vector3.up) * o.transform.rotation;
        }

        /// <summary>The item shrinks down into the mouth and is hidden.</summary>
        IEnumerator Swallow(Item_Object o)
        {
            Vector3 from = o.transform.position;
            Vector3 size = o.transform.localScale;
            // The size is kept before shrinking, since the shrunk scale would otherwise be the one
            // restored.
            scales[o] = size;
            float t = 0f;
            while (t < 0.35f)
            {
                if (!Paused)
                {
                    t += Time.deltaTime;
                    float k = Mathf.Clamp01(t / 0.35f);
                    o.transform.position = Vector3.Lerp(from, Mouth(), k * k);
                    // The scale never goes below 1%, so it never reaches zero.
                    o.transform.localScale = size * Mathf.Max(0.01f, 1f - k * k);
                    Spin(o, 300f);
                }
                yield return null;
            }
            if (altar.recieveSound != null)
            {
                AudioManager.PlaySound(altar.recieveSound, altar.transform.position, 1f, 1f, 1f, false, 1f, null, "");
            }
            Effect("Rho_TakeItemEffect", Mouth());
            // Hidden, not destroyed. Spit reads the inactive state as swallowed and grows it back
            // from the mouth.
            o.gameObject.SetActive(false);
        }

        /// <summary>
        /// An item thrown back out of the altar in an arc toward the player, growing back to
        /// its size if it was swallowed, and left alone for a moment once it lands.
        /// </summary>
        IEnumerator Spit(Item_Object o)
        {
            if (o == null)
            {
                yield break;
            }
            // Holds the item if it was not held already, so a spit can start from any state.
            Hold(o);
            GameObject g = o.gameObject;
            bool hidden = !g.activeSelf;
            // The size taken at the swallow is used first; the current scale would be the shrunk
            // one.
            Vector3 size = scales.TryGetValue(o, out Vector3 taken) ? taken : o.transform.localScale;
            Vector3 from = hidden ? Mouth() : o.transform.position;
            if (hidden)
            {
                o.transform.position = from;
                o.transform.localScale = size * 0.01f;
                g.SetActive(true);
            }
            Vector3 to = Landing(from);
            float distance = Vector3.Distance(from, to);
            // The flight lasts distance / 7 seconds, kept between 0.45 and 0.9, so a spit of 1.1
            // units still takes 0.45 seconds.
            float seconds = Mathf.Clamp(distance / 7f, 0.45f, 0.9f);
            // The arc peaks at height at k = 0.5, since 4k(1 − k) = 1 there. At 1 unit away that
            // is 0.62 units.
            float height = 0.5f + distance * 0.12f;
            float t = 0f;
            while (t < seconds)
            {
                // The item can be destroyed while in the air, for instance by another script. Each
                // frame checks before touching it.
                if (o == null)
                {
                    yield break;
                }
                if (!Paused)
                {
                    t += Time.deltaTime;
                    float k = Mathf.Clamp01(t / seconds);
                    o.transform.position = Vector3.Lerp(from, to, k) + Vector3.up * (height * 4f * k * (1f - k));
                    if (hidden)
                    {
                        // The item reaches full size a quarter of the way through the flight.
                        o.transform.localScale = size * Mathf.Min(1f, 0.01f + k * 4f);
                    }
                    Spin(o, 360f);
                }
                yield return null;
            }
            if (o == null)
            {
                yield break;
            }
            o.transform.position = to;
            o.transform.localScale = size;
            scales.Remove(o);
            Let(o);
            var rb = o.GetComponent<Rigidbody>();
            if (rb != null)
            {
                Vector3 flat = Vector3.ProjectOnPlane(to - from, Vector3.up);
                // Given a small hop up and outward once physics is back, so it settles rather than
                // hanging where the arc ended.
                rb.velocity = Vector3.up * 1.3f + (flat.sqrMagnitude > 0.0001f ? flat.normalized * 0.35f : Vector3.zero);
                rb.angularVelocity = UnityEngine.Random.insideUnitSphere * 3f;
            }
            Enchants.Play(Enchants.BookOf(o.itemData) != null ? Enchants.Put : Enchants.Pop, to, 0.7f, 1f);
            // The cooldown starts at landing, not at the start of the throw, so the full 2.5
            // seconds are there to pick it up.
            spat[g] = Time.time + LetAlone;
        }

        // The point a spat object lands on: out toward the player (or the altar's front),
        // on whatever ground is found beneath it.
        Vector3 Landing(Vector3 from)
        {
            ENT_Player player = ENT_Player.playerObject;
            Vector3 toward = player != null
                ? Vector3.ProjectOnPlane(player.transform.position - from, Vector3.up)
                : Vector3.zero;
            // With no player, or the player right above, it falls back on the altar's front.
            if (toward.sqrMagnitude < 0.01f)
            {
                toward = Vector3.ProjectOnPlane(altar.transform.forward, Vector3.up);
            }
            // The throw goes 60% of the flat distance to the player, at most 1.1 units, so it
            // never lands past the player.
            float reach = Mathf.Min(1.1f, toward.magnitude * 0.6f);
            Vector3 spot = from + toward.normalized * reach;
            HerobrineManager.Standard(out float _, out LayerMask ground);
            // The ray starts half a unit above the spot so ground slightly higher is still found.
            // With no hit within 4 units, the item stays at mouth height.
            if (Physics.Raycast(spot + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 4f, ground, QueryTriggerInteraction.Ignore))
            {
                return hit.point + Vector3.up * 0.12f;
            }
            return spot;
        }


        // ----------------------------------------------------------------------------------------
        //  Items and feedback
        // ----------------------------------------------------------------------------------------

        void Hold(Item_Object o)
        {
            // An item is held only once, so the state of its colliders is taken before this code
            // turns them off, and Let puts them back as they were.
            if (o == null || !held.Add(o))
            {
                return;
            }
            o.canPickup = false;
            var rb = o.GetComponent<Rigidbody>();
            if (rb != null)
            {
                rb.velocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
                rb.isKinematic = true;
            }
            var taken = new List<(Collider, bool)>();
            // Inactive children are included, so colliders that turn on later are still recorded.
            foreach (var col in o.GetComponentsInChildren<Collider>(true))
            {
                taken.Add((col, col.enabled));
                col.enabled = false;
            }
            colliders[o] = taken;
        }

        /// <summary>A held item stops being held, its colliders and physics put back as they were.</summary>
        void Let(Item_Object o)
        {
            if (o == null)
            {
                return;
            }
            if (colliders.TryGetValue(o,
                out List<(Collider col, bool was)> taken))
            {
                foreach ((Collider col, bool was) in taken)
                {
                    if (col != null)
                    {
                        col.enabled = was;
                    }
                }
            }
            // Removed even with no record, so a held item always leaves every record.
            colliders.Remove(o);
            var rb = o.GetComponent<Rigidbody>();
            if (rb != null)
            {
                rb.isKinematic = false;
            }
            o.canPickup = true;
            held.Remove(o);
        }

        /// <summary>
        /// Drops every record without restoring anything; meant for an item about to be destroyed.
        /// </summary>
        void Forget(Item_Object o)
        {
            if (o == null)
            {
                return;
            }
            held.Remove(o);
            colliders.Remove(o);
            scales.Remove(o);
        }

        /// <summary>The shared rejection of Rho's altar (the game's own denial noise).</summary>
        void Deny()
        {
            if (altar.denySound != null)
            {
                AudioManager.PlaySound(altar.denySound, altar.transform.position, 1f, 1f, 1f, false, 1f, null, "");
            }
        }

        void Effect(string child, Vector3 at)
        {
            // The effect is copied from a child of the altar found by name; if the child is
            // missing, no effect plays.
            Transform t = altar.transform.Find(child);
            if (t == null)
            {
                return;
            }
            GameObject g = GameObject.Instantiate(t.gameObject, at, t.rotation);
            g.SetActive(true);
            foreach (var ps in g.GetComponentsInChildren<ParticleSystem>(true))
            {
                ps.Play();
            }
            // Copies are destroyed after eight seconds, so repeated effects do not pile up.
            Destroy(g, 8f);
        }

        // ----------------------------------------------------------------------------------------
        //  Glyphs
        // ----------------------------------------------------------------------------------------

        void Update()
        {
            // The speech queue is pumped every frame, including when the altar is paused or not
            // waiting.
            Speak();
            if (stage != Stage.Waiting || Paused)
            {
                return;
            }
            waitLeft -= Time.deltaTime;
            // The ring is full for the first 25 seconds and fades over the last 5: at 2.5 seconds
            // left, life is 0.5.
            float life = Mathf.Clamp01(waitLeft / RingFade);
            Ring(life);
            if (waitLeft <= 0f)
            {
                // Stage changes at once in TimeOut, so this starts it just once.
                StartCoroutine(TimeOut());
            }
        }

        void Ring(float life)
        {
            // With no glyph sprites, no ring is drawn; the timer still runs.
            if (Trident.Glyphs.Length == 0)
            {
                return;
            }
            Vector3 centre = HoverPoint;
            ringTurn += Time.deltaTime * 1.6f;
            ringClock += Time.deltaTime * 14f;
            while (ringClock >= 1f)
            {
                // 14 tries a second, each kept with chance life², so the ring thins out fast near
                // the end.
                if (UnityEngine.Random.value <= life * life * (0.7f + 0.3f * Mathf.PerlinNoise(Time.time * 6f, 0.5f)))
                {
                    // The glyphs come out in four clusters turning with the ring. HoverHeight,
                    // 0.4, is used here as a spread in radians.
                    float a = ringTurn + UnityEngine.Random.Range(0, 4) * (Mathf.PI / 2f) + UnityEngine.Random.value * HoverHeight;
                    Vector3 pos = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                    Vector3 at = centre + pos * 0.55f + Vector3.up * UnityEngine.Random.Range(-0.08f, 0.08f);
                    // Along the ring and rising, dimming as the wait runs out.
                    Vector3 vel = (Vector3.Cross(Vector3.up, pos) * 0.04f + Vector3.up * 0.006f) * 1.25f;
                    float w = Mathf.Lerp(0.45f, 1f, life);
                    MCParticles.Sprite(new Sprite[] { Trident.Glyph() }, at, vel, 0f, 0.9f, UnityEngine.Random.Range(10, 16), 0.06f, new Color(0.78f * w, 0.78f * w, 1f * w));
                }
                ringClock -= 1f;
            }
        }

        /// <summary>Glyphs streaming into the held object during the enchanting.</summary>
        void Stream(Vector3 at)
        {
            Sprite s = Trident.Glyph();
            if (s == null)
            {
                return;
            }
            float a = UnityEngine.Random.value * Mathf.PI * 2f;
            Vector3 from = new Vector3(Mathf.Cos(a) * 0.75f, UnityEngine.Random.Range(-0.25f, 0.45f), Mathf.Sin(a) * 0.75f);
            MCParticles.Enchant(s, at, from, 0.1f);
        }

        /// <summary>Glyphs bursting out from a point.</summary>
        internal static void Glyphs(Vector3 at)
        {
            for (int i = 0; i < 30; i++)
            {
                Sprite s = Trident.Glyph();
                if (s != null)
                {
                    MCParticles.Sprite(new Sprite[] { s }, at, UnityEngine.Random.onUnitSphere * 0.14999999f, 0f, 0.86f, UnityEngine.Random.Range(12, 22), 0.07f,
                        Color.Lerp(new Color(0.8f, 0.8f, 1f), Color.white, UnityEngine.Random.value));
                }
            }
        }

        // ----------------------------------------------------------------------------------------
        //  Speech (shown one line after another, none overlapping)
        // ----------------------------------------------------------------------------------------

        static readonly Queue<string> lines = new Queue<string>();
        /// <summary>
        /// Shared by all altars, so two altars never show a line over each other.
        /// </summary>
        static float lineFree;

        /// <summary>Queues a line of Rho's speech; lines shown one after another so none stamp over another.</summary>
        internal static void Say(string line)
        {
            lines.Enqueue(line);
            Speak();
        }

        const float LineTime = 2.6f;

        static void Speak()
        {
            if (lines.Count == 0 || Time.unscaledTime < lineFree)
            {
                return;
            }
            string l = lines.Dequeue();
            // Unscaled time, so lines still advance when the game is paused or slowed.
            lineFree = Time.unscaledTime + LineTime;
            try
            {
                CL_UIManager.instance?.highscoreHeader?.ShowText(Broken(l));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[rhoench] say: " + ex.Message);
            }
        }

        /// <summary>
        /// The line with stutters put between some letters inside words, the same ones
        /// each time for the same line, and a closing full stop drawn out.
        /// </summary>
        internal static string Broken(string line)
        {
            // Seeded by the line's hash, so a line stutters the same way every time within one
            // run. Strings may hash differently from one run to the next.
            System.Random rng = new System.Random(line.GetHashCode());
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                sb.Append(c);
                // Only a letter with letters on both sides gets a stutter, so a word's first and
                // last letters stay clean.
                if (char.IsLetter(c) && i + 1 < line.Length && char.IsLetter(line[i + 1])
                    && i > 0 && char.IsLetter(line[i - 1]) && rng.NextDouble() < 0.16)
                {
                    sb.Append(rng.NextDouble() < 0.5 ? "." : "..");
                }
                else if (c == '.' && i == line.Length - 1)
                {
                    sb.Append('.');
                }
            }
            return sb.ToString();
        }

        void OnDisable()
        {
            // The coroutines are stopped first, so none moves an item after it has gone into the
            // inventory.
            StopAllCoroutines();
            // Anything held when the altar goes is put back into the inventory rather than vanishing with it.
            foreach (Item_Object o in new List<Item_Object>(held))
            {
                if (o == null)
                {
                    continue;
                }
                try
                {
                    // A clone is taken before the object is destroyed. If there is no inventory,
                    // the item is lost.
                    Item i = o.itemData?.GetClone(null, false);
                    UnityEngine.Object.Destroy(o.gameObject);
                    if (i != null && Inventory.instance != null)
                    {
                        i.bagPosition = new Vector3(0f, 0f, 1f);
                        i.bagRotation = Quaternion.LookRotation(
                            i.upDirection == Vector3.zero ? Vector3.forward : i.upDirection);
                        Inventory.instance.AddItemToInventoryCenter(i);
                        Plugin.Log.LogInfo("[rhoench] the altar went with " + i.prefabName + " held: back into the inventory");
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("[rhoench] give back: " + ex.Message);
                }
            }
            held.Clear();
            colliders.Clear();
            scales.Clear();
            spat.Clear();
            book = vessel = null;
            stage = Stage.Idle;
        }

        enum Stage { Idle, TakingBook, Waiting, Binding, Returning }
    }
}
