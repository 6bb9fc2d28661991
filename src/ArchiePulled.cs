/*
 * Carries an item to a target point as a short spell effect. Begin only attaches the component;
 * Start does the setup on its first frame. Start takes the item off an altar, breaks its tome,
 * stills roaches and loosens held or fixed items. It then freezes the body, blocks pickup, hides
 * renderers, disables colliders and bursts particles at the item's on-screen centre. Update swirls
 * particles toward the target, calls Arrive after Gone seconds, then plays the pop over Pop
 * seconds and removes the component. OnDestroy shows the item again if the pull is cut short.
 */
using System.Collections.Generic;
using UnityEngine;
namespace HerobrineNotRemoved;

// An item pulled by a spell: it is hidden behind a burst of its own pieces, swirls to the target
// and pops back in there, growing to its full size.
public class ArchiePulled : MonoBehaviour
{
    private const float Gone = 0.5f;   // seconds the item stays hidden
    private const float Pop = 0.3f;    // seconds of the pop back to full size

    private Item_Object io;
    private Rigidbody rb;
    private Vector3 from, to;
    private Vector3 baseScale;
    /// <summary>
    /// Time.time at Start; every phase in Update is measured from it.
    /// </summary>
    private float at;
    /// <summary>
    /// Read after Loosen, so a loosened item counts as gravity-driven and is given ArchieFloat on
    /// arrival.
    /// </summary>
    private bool natural;
    private bool wasKinematic;
    private bool couldPick;
    private bool back;
    private readonly List<Renderer> hidden = new();
    private readonly List<Collider> off = new();
    /// <summary>
    /// Shared by all instances and keyed by icon or texture, so each source is cut only once;
    /// entries are never removed.
    /// </summary>
    private static readonly Dictionary<Object, Sprite[]> bitsOf = new();

    internal static void Begin(Item_Object io, Vector3 to)
    {
        var t = io.gameObject.AddComponent<ArchiePulled>();
        t.io = io;
        t.to = to;
    }

    void Start()
    {
        at = Time.time;
        var offAltar = false;
        try
        {
            // A failure is logged and treated as the item not having come off an altar.
            offAltar = WitheromeoFood.TakeOffAltar(io);
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("[spells] altar: " + e.Message);
        }
        var broken = false;
        var tome = GetComponent<ArchieTome>();
        if (tome != null) broken = tome.Break();
        // This runs before the Rigidbody check, so an ArchieStill created here, meaning roaches
        // were stilled, forces Loosen.
        ArchieStill.Give(io);

        rb = GetComponent<Rigidbody>();
        // Loosen runs when the item has no body, is kinematic, came off an altar, had a tome that
        // broke, or now carries stilled roaches.
        if (rb == null || rb.isKinematic || offAltar || broken || GetComponent<ArchieStill>() != null) Loosen();
        natural = rb == null || !rb.useGravity;
        if (rb != null)
        {
            // The state recorded here is the one after Loosen; Arrive and OnDestroy restore this
            // state.
            wasKinematic = rb.isKinematic;
            if (!rb.isKinematic) { rb.linearVelocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
            rb.isKinematic = true;
        }
        couldPick = io.canPickup;
        io.canPickup = false;

        // Hide every visible part, measuring where the item actually is on screen.
        var bounds = new Bounds(transform.position, Vector3.zero);
        var any = false;
        Texture2D look = null;
        foreach (var r in GetComponentsInChildren<Renderer>())
        {
            if (!r.enabled) continue;
            bounds = any ? Encapsulate(bounds, r.bounds) : r.bounds;
            any = true;
            // The first enabled renderer whose main texture is a Texture2D supplies the fallback
            // picture for the burst pieces.
            if (look == null && r.sharedMaterial != null) look = r.sharedMaterial.mainTexture as Texture2D;
            r.enabled = false;
            hidden.Add(r);
        }
        foreach (var c in GetComponentsInChildren<Collider>())
        {
            if (!c.enabled) continue;
            c.enabled = false;
            off.Add(c);
        }
        from = bounds.center;
        baseScale = transform.localScale;
        Burst(look);
    }

    // Frees a held or fixed item: a dynamic body with gravity, parented to the level.
    private void Loosen()
    {
        try
        {
            // Unity does not support concave mesh colliders on non-kinematic bodies, so these are
            // made convex before the body becomes dynamic.
            foreach (var mc in GetComponentsInChildren<MeshCollider>()) mc.convex = true;
            if (rb == null)
            {
                rb = gameObject.AddComponent<Rigidbody>();
                rb.interpolation = RigidbodyInterpolation.Interpolate;
                rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
            }
            rb.isKinematic = false;
            rb.detectCollisions = true;
            rb.useGravity = true;
            var level = WorldLoader.GetCurrentLevelParentRoot(false);
            // Passing true keeps the item's world pose when it moves under the level root.
            if (transform.parent != level) transform.SetParent(level, true);
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("[spells] tearing loose " + name + ": " + e.Message);
        }
    }

    private static Bounds Encapsulate(Bounds a, Bounds b)
    {
        a.Encapsulate(b);
        return a;
    }

    private void Burst(Texture2D look)
    {
        var scale = 1.25f;
        var bits = Bits(io.itemData?.normalSprite, look);
        if (bits.Length != 0)
        {
            for (var i = 0; i < 16; i++)
            {
                var bit = bits[Random.Range(0, bits.Length)];
                // The velocity is a random offset within 0.14 plus 0.1 upward, scaled by 1.25. Its
                // upward part therefore centres on 0.125.
                var v = (Random.insideUnitSphere * 0.14f + Vector3.up * 0.1f) * scale;
                MCParticles.Sprite(new[] { bit }, from + Random.insideUnitSphere * 0.08f, v, 0.6f, 0.96f, Random.Range(8, 16), 0.04f,
                    Color.Lerp(Color.white, ArchieSpells.Curse(0.6f), 0.35f));
            }
        }
        for (var i = 0; i < 18; i++)
        {
            var v = Random.insideUnitSphere * 0.12f * scale;
            MCParticles.Sprite(ArchieSpells.Spell, from + Random.insideUnitSphere * 0.1f, v, -0.01f, 0.88f, Random.Range(10, 18), 0.07f,
                ArchieSpells.Curse(Random.value));
        }
    }

    // Twelve small random cut-outs of the item's icon (or its texture), cached per source.
    private static Sprite[] Bits(Sprite icon, Texture2D look)
    {
        Object key = icon != null ? icon : look;
        // With neither an icon nor a texture an empty array comes back, and Burst emits only the
        // spell sparks.
        if (key == null) return new Sprite[0];
        if (bitsOf.TryGetValue(key, out var bits)) return bits;

        var tex = icon != null ? icon.texture : look;
        var rect = icon != null ? icon.textureRect : new Rect(0f, 0f, look.width, look.height);
        bits = new Sprite[12];
        // Each piece is a quarter of the source in each direction and at least one pixel; a 16×16
        // icon gives 4×4 pieces.
        var w = Mathf.Max(1f, Mathf.Round(rect.width / 4f));
        var h = Mathf.Max(1f, Mathf.Round(rect.height / 4f));
        for (var i = 0; i < bits.Length; i++)
        {
            // For 16 px the start is Range(3.2, 8.8), rounded to 3..9. Max keeps the range valid
            // when a piece is wider than 60% of the source.
            var x = rect.x + Mathf.Round(Random.Range(rect.width * 0.2f, Mathf.Max(rect.width * 0.2f, rect.width * 0.8f - w)));
            var y = rect.y + Mathf.Round(Random.Range(rect.height * 0.2f, Mathf.Max(rect.height * 0.2f, rect.height * 0.8f - h)));
            bits[i] = Sprite.Create(tex, new Rect(x, y, w, h), new Vector2(0.5f, 0.5f), w);
        }
        bitsOf[key] = bits;
        return bits;
    }

    void Update()
    {
        // If the item is destroyed mid-pull, the component removes itself.
        if (io == null) { Destroy(this); return; }
        var elapsed = Time.time - at;
        if (!back)
        {
            if (elapsed < 0.325f && ArchieSpells.Spell.Length != 0)
            {
                for (var i = 0; i < 2; i++)
                {
                    var p = from + Random.insideUnitSphere * 0.12f;
                    MCParticles.Swirl(ArchieSpells.Spell, p, to, (Random.value < 0.5f ? 1f : -1f) * Random.Range(2f, 4f), 0.04f,
                        Random.Range(0.32f, 0.42f), 0.06f, ArchieSpells.Curse(Random.value));
                }
            }
            // Arrive sets back, so from the next frame on Update runs the pop.
            if (elapsed >= Gone) Arrive();
            return;
        }
        // Pop: grow past full size, then settle back.
        var t = Mathf.Clamp01((elapsed - Gone) / Pop);
        var s = t < 0.6f
            ? Mathf.Lerp(0.15f, 1.15f, Mathf.SmoothStep(0f, 1f, t / 0.6f))
            : Mathf.Lerp(1.15f, 1f, Mathf.SmoothStep(0f, 1f, (t - 0.6f) / 0.4f));
        transform.localScale = baseScale * s;
        if (t >= 1f)
        {
            // Sets the exact base scale so no rounding from the curve remains.
            transform.localScale = baseScale;
            Destroy(this);
        }
    }

    private void Arrive()
    {
        back = true;
        // Shifting by the offset from the visual centre lands the centre, not the pivot, on the
        // target.
        transform.position += to - from;
        if (rb != null) rb.position = transform.position;
        transform.localScale = baseScale * 0.15f;
        foreach (var r in hidden) if (r != null) r.enabled = true;
        foreach (var c in off) if (c != null) c.enabled = true;
        io.canPickup = couldPick;
        if (rb != null)
        {
            rb.isKinematic = wasKinematic;
            if (!rb.isKinematic) { rb.linearVelocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
        }
        // Items that fell under gravity are made to float at the target.
        if (!natural) ArchieFloat.Give(io);

        var scale = 1.25f;
        for (var i = 0; i < 9; i++)
            MCParticles.Sprite(ArchieSpells.Star, to, Random.onUnitSphere * 0.13f * scale, 0f, 0.86f, Random.Range(8, 13), 0.05f,
                ArchieSpells.Curse(0.6f + Random.value * 0.4f));
        for (var i = 0; i < 10; i++)
            MCParticles.Sprite(AidingRunes.EndRod, to + Random.insideUnitSphere * 0.15f, (Random.insideUnitSphere * 0.03f + Vector3.up * 0.015f) * scale,
                0f, 0.92f, Random.Range(14, 24), 0.04f, ArchieSpells.Curse(0.75f + Random.value * 0.25f));
        for (var i = 0; i < 12; i++)
            MCParticles.Sprite(ArchieSpells.Spell, to + Random.insideUnitSphere * 0.1f, Random.insideUnitSphere * 0.07f * scale, -0.01f, 0.86f,
                Random.Range(8, 14), 0.06f, ArchieSpells.Curse(Random.value));
        ArchieSpells.Play(ArchieSpells.SndAppear, true, 0.5f, 1f, 1.15f);
    }

    void OnDestroy()
    {
        // Cut short before arriving: show the item again where it is.
        if (!back && io != null)
        {
            foreach (var r in hidden) if (r != null) r.enabled = true;
            foreach (var c in off) if (c != null) c.enabled = true;
            io.canPickup = couldPick;
            if (rb != null) rb.isKinematic = wasKinematic;
        }
        // If the pull is stopped during the pop, the scale snaps back to full.
        if (back && transform != null) transform.localScale = baseScale;
    }
}
