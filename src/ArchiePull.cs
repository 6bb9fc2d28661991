/*
 * Picks the loose item nearest the centre of view and pulls it to the player through a timed cast.
 * Tick runs once per frame: it advances the cast, fires DoStrike once when Strike seconds have
 * passed, and ends the cast at End. It then calls Aim to refresh Target and Motes to emit
 * particles around the target. Use freezes the current target into locked/lockedCol, and DoStrike
 * spends the mana and gives that item and a point in front of the camera to ArchiePulled.Begin.
 * DrawMarker draws the GUI ring over the target, or over the mark the dungeon world reports.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HerobrineNotRemoved
{
    // The pull: a magic move that brings the item under the crosshair to the
    // player. Aim() picks the target, Use() starts the cast, and at the launch
    // frame DoStrike() spends the mana and hands the item to ArchiePulled.
    internal static class ArchiePull
    {
        /// <summary>
        /// Use refuses to start below this much mana, DoStrike subtracts it, and Motes and
        /// DrawMarker hide while idle mana is below it.
        /// </summary>
        internal const float Cost = 2f;
        /// <summary>
        /// Radius of the overlap sphere around the camera that gathers candidate colliders.
        /// </summary>
        internal const float Range = 32f;
        /// <summary>
        /// Valid rejects items closer to the camera than this. It is also the value Flare starts
        /// from at the strike.
        /// </summary>
        internal const float Near = 1.6f;
        // The cast raises, then slams forward; the timings are the telegraph.
        internal const float Raised = 0.30f;
        internal const float Slam = 0.40f;
        /// <summary>
        /// Tick calls DoStrike once t reaches this value, and DrawMarker's charge reaches 1 here.
        /// </summary>
        internal const float Strike = 0.48f; // cast start → the launch frame
        /// <summary>
        /// The cast ends in Tick at this time, and Flare has faded to zero by then.
        /// </summary>
        internal const float End = 0.95f;

        static Collider targetCol;
        /// <summary>
        /// Frame on which Target was last confirmed. Use and DrawMarker treat a target older than 2
        /// frames as stale, and the start value of -9 keeps it stale until the first confirmation.
        /// </summary>
        static int targetFrame = -9;
        /// <summary>
        /// RaycastNonAlloc stores at most 24 hits here, and any further hits along a ray are not
        /// reported.
        /// </summary>
        static readonly RaycastHit[] hits = new RaycastHit[24];
        /// <summary>
        /// The overlap scan reports at most 1024 colliders.
        /// </summary>
        static readonly Collider[] near = new Collider[1024];
        /// <summary>
        /// Per-collider caches. Each one is emptied entirely once it holds more than 4096 entries,
        /// so it cannot grow without limit.
        /// </summary>
        static readonly Dictionary<Collider, bool> playerOf
            = new Dictionary<Collider, bool>();
        static readonly Dictionary<Collider, Item_Object> itemOf
            = new Dictionary<Collider, Item_Object>();
        /// <summary>
        /// The box centre plus its eight corner directions. Seen scales each by 80% of the extents.
        /// </summary>
        static readonly Vector3[] corners = {
            Vector3.zero, new Vector3(1, 1, 1), new Vector3(-1, 1, 1),
            new Vector3(1, -1, 1), new Vector3(-1, -1, 1), new Vector3(1, 1, -1),
            new Vector3(-1, 1, -1), new Vector3(1, -1, -1), new Vector3(-1, -1, -1) };

        static bool casting;
        /// <summary>
        /// Set by DoStrike so the launch fires only once per cast. Use resets it.
        /// </summary>
        static bool struck;
        /// <summary>
        /// Measured on scaled Time.time, so a slowed time scale slows the cast.
        /// </summary>
        static float castAt;
        /// <summary>
        /// The target frozen by Use. Aim reports it while casting, so the crosshair can move away
        /// during the cast.
        /// </summary>
        static Item_Object locked;
        static Collider lockedCol;
        static float markAlpha;
        static Vector2 dungeonMark;

        internal static Item_Object Target { get; private set; }
        internal static bool Busy => casting;

        // Seconds into the cast (-1 when idle) and the flare that rides it.
        internal static float CastTime => casting ? Time.time - castAt : -1f;
        /// <summary>
        /// For example, t = 0.15 gives SmoothStep(0, 1, 0.5) = 0.5. From Raised up to Strike the
        /// ratio exceeds 1 and SmoothStep holds at 1. At the strike the value jumps to Near (1.6)
        /// and then falls linearly, so at t = 0.715 it is 0.8.
        /// </summary>
        internal static float Flare {
            get {
                float t = CastTime;
                if (t < 0f) return 0f;
                if (t < Strike)  // wind — swells as the object rises
                    return Mathf.SmoothStep(0f, 1f, t / Raised);
                return Mathf.Lerp(Near, 0f,
                    Mathf.Clamp01((t - Strike) / (End - Strike)));
            }
        }

        internal static void Tick()
        {
            if (casting) {
                float t = Time.time - castAt;
                // The strike check comes before the end check, so the strike still fires on a late
                // frame where t has already passed End.
                if (!struck && t >= Strike) DoStrike();   // THE LAUNCH FRAME
                if (t >= End) casting = false;
            }
            // Aim runs after the cast state is updated, so on the frame the cast ends it goes
            // straight back to scanning.
            Aim();
            Motes();
        }

        static void Motes()
        {
            if (Target == null) return;
            // Motes appear while idle only if the pull is affordable, and while casting only until
            // the strike.
            if ((!casting && ArchieMana.Value < Cost)
                || (casting && struck)) return;
            if (Time.time < moteAt) return;
            // Spacing is measured on scaled time: one mote every 0.025 s while casting, every 0.16
            // s otherwise.
            moteAt = Time.time + (casting ? 0.025f : 0.16f);   // the cast leaks; the rest floats
            ArchieSpells.Art();
            Vector3 own = targetCol != null ? targetCol.bounds.center : Target.transform.position;
            Vector3 half = targetCol != null ? targetCol.bounds.extents : Vector3.one * 0.1f;
            // A random point inside the target's bounds, grown by 0.06 on each axis.
            Vector3 at = own + Vector3.Scale(
                UnityEngine.Random.insideUnitSphere, half + Vector3.one * 0.06f);
            float rise = 1.25f;   // they leak and drift upward
            MCParticles.Sprite(ArchieSpells.Spell, at,
                Vector3.up * ((casting ? 0.035f : 0.018f) * rise), -0.005f, 0.92f,
                UnityEngine.Random.Range(10, 18), casting ? 0.05f : 0.04f,
                ArchieSpells.Curse(UnityEngine.Random.value));
        }
        static float moteAt;

        /// <summary>
        /// Minimum dot product between the view direction and the direction to the item's centre,
        /// which is a cone of about 18 degrees.
        /// </summary>
        const float Cone = 0.95f;
        const float SearchEvery = 0.10f; // ten rescans a second

        // Between scans the last verdict is re-checked instead of rescanned.
        static float searchAt;   // next scan, on unscaled time

        /// <summary>
        /// While casting, the locked target is reported and its frame refreshed, so Use and
        /// DrawMarker keep seeing it as current.
        /// </summary>
        static void Aim()
        {
            if (casting) {
                Target = locked;
                targetCol = lockedCol;
                targetFrame = Time.frameCount;
                return;
            }
            Camera cam = Camera.main;
            if (ArchieSpells.Current != ArchieSpell.Pull || cam == null) {
                Target = null;
                targetCol = null;
                return;
            }
            Vector3 eye = cam.transform.position;
            Vector3 fwd = cam.transform.forward;
            float now = Time.unscaledTime;
            // A target that fails the re-check is dropped and not replaced until the next scan, up
            // to 0.1 s later.
            if (now < searchAt) {
                Item_Object current = Target;
                if (current != null && targetCol != null && Valid(current, cam)
                    && Vector3.Dot(fwd, (targetCol.bounds.center - eye).normalized) > Cone) {
                    targetFrame = Time.frameCount;
                    return;
                }
                Target = null;
                targetCol = null;
                return;
            }
            searchAt = now + SearchEvery;
            Target = null;
            targetCol = null;
            ENT_Player player = ENT_Player.playerObject;
            // Uses the player's interact layers, or every layer (-1) when there is no player.
            int mask = player != null ? (int)player.interactMask : -1;
            int count = Physics.OverlapSphereNonAlloc(eye, Range, near, mask,
                QueryTriggerInteraction.Ignore);
            Item_Object best = null;
            Collider bestCol = null;
            // Starting at Cone means only items inside the cone qualify, and the highest dot wins.
            // The raycast-heavy Seen check runs only after the dot test passes.
            float bestDot = Cone;
            for (int n = 0; n < count; n++) {
                Collider col = near[n];
                Item_Object io = ItemOf(col);
                // Skipping io == best avoids re-testing a second collider of the item that is
                // currently the best.
                if (io == null || io == best || !Valid(io, cam)) continue;
                float dot = Vector3.Dot(fwd, (col.bounds.center - eye).normalized);
                if (dot <= bestDot || !Seen(eye, col, io)) continue;
                best = io;
                bestCol = col;
                bestDot = dot;
            }
            if (best != null) {
                Target = best;
                targetCol = bestCol;
                targetFrame = Time.frameCount;
            }
        }

        /// <summary>
        /// Records whether a collider sits under an ENT_Player hierarchy, caching both true and
        /// false.
        /// </summary>
        static bool PlayerOf(Collider c)
        {
            bool isPlayer;
            if (playerOf.TryGetValue(c, out isPlayer)) return isPlayer;
            isPlayer = c.GetComponentInParent<ENT_Player>() != null;
            if (playerOf.Count > 4096) playerOf.Clear();
            playerOf[c] = isPlayer;
            return isPlayer;
        }

        /// <summary>
        /// Looks on the attached rigidbody first, then up the parents. A null result is cached too,
        /// so the collider is not looked up again until the cache is cleared.
        /// </summary>
        static Item_Object ItemOf(Collider c)
        {
            if (c == null) return null;
            Item_Object io;
            if (itemOf.TryGetValue(c, out io)) return io;
            Rigidbody rb = c.attachedRigidbody;
            io = rb != null ? rb.GetComponent<Item_Object>() : null;
            if (io == null) io = c.GetComponentInParent<Item_Object>();
            if (itemOf.Count > 4096) itemOf.Clear();
            itemOf[c] = io;
            return io;
        }

        /// <summary>
        /// The item counts as visible if a clear line reaches any one of the nine sample points.
        /// </summary>
        static bool Seen(Vector3 eye, Collider c, Item_Object io)
        {
            Bounds b = c.bounds;
            foreach (Vector3 corner in corners) {
                Vector3 at = b.center + Vector3.Scale(b.extents * 0.8f, corner);
                if (Clear(eye, at, io)) return true;
            }
            return false;
        }

        /// <summary>
        /// A point closer than 0.01 counts as clear. Hits at distance 0, where the ray starts
        /// inside a collider, are skipped, as are the target itself and the player. A plain
        /// collider or a loose item blocks the line, while an item that is in an inventory or held
        /// in a hand does not.
        /// </summary>
        static bool Clear(Vector3 eye, Vector3 at, Item_Object io)
        {
            Vector3 d = at - eye;
            float dist = d.magnitude;
            if (dist < 0.01f) return true;
            int count = Physics.RaycastNonAlloc(eye, d / dist, hits, dist,
                -1, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++) {
                Collider col = hits[i].collider;
                if (col == null || hits[i].distance <= 0f) continue;
                Item_Object other = ItemOf(col);
                if (other == io || PlayerOf(col)) continue;
                if (other == null || other.itemData == null
                    || (other.itemData.inventory == null && !Carried(other)))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Compares by reference the item data against what each hand currently holds.
        /// </summary>
        static bool Carried(Item_Object io)
        {
            ENT_Player player = ENT_Player.playerObject;
            if (player == null) return false;
            foreach (ENT_Player.Hand hand in player.hands) {
                if (ReferenceEquals(hand?.inventoryHand?.currentItem, io.itemData))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// A valid target has item data, is active, can be picked up, and is not in an inventory.
        /// It must not be a staff, carry the tags "unpurchased" or "trinket", be mid-pull, or lie
        /// within Near of the camera.
        /// </summary>
        static bool Valid(Item_Object io, Camera cam)
        {
            Item item = io.itemData;
            if (item == null || !io.gameObject.activeInHierarchy || !io.canPickup
                || item.inventory != null) return false;
            if (ArchieStaff.Is(item) || item.HasTag("unpurchased") || item.HasTag("trinket"))
                return false;
            if (io.GetComponent<ArchiePulled>() != null) return false;
            return (io.transform.position - cam.transform.position).sqrMagnitude > Near * Near;
        }

        /// <summary>
        /// Returns silently if a cast is running, the pull is not the selected spell, or ArchieHex
        /// is busy. A missing or stale target, or too little mana, calls Abilities.DenySecond
        /// instead. Mana is not spent here but at the strike.
        /// </summary>
        internal static void Use()
        {
            if (casting || ArchieSpells.Current != ArchieSpell.Pull || ArchieHex.Busy) return;
            if (Target == null || Time.frameCount - targetFrame > 2 || ArchieMana.Value < Cost) {
                Abilities.DenySecond();
                return;
            }
            ArchieSpells.Art();
            casting = true;
            struck = false;
            castAt = Time.time;
            locked = Target;
            lockedCol = targetCol;
            ArchieSpells.Play(ArchieSpells.SndRaise, false, 0.5f, 0.95f, 1.05f);
            Abilities.PopSecond();
        }
        internal static void Cancel()
        {
            // Because locked is cleared here, a cancel after the strike only ends the cast and
            // leaves the pulled item to ArchiePulled.
            if (!casting) return;
            casting = false;
            if (!struck) ArchieSpells.Stop();   // no strike = no detonation staged
            locked = null;
            lockedCol = null;
        }

        /// <summary>
        /// The sound, shake and ground burst play even when the pull then aborts. Mana is spent
        /// only if the locked item is still active, has item data, is outside any inventory, and a
        /// camera exists.
        /// </summary>
        static void DoStrike()
        {
            struck = true;
            Item_Object io = locked;
            Camera cam = Camera.main;
            ArchieSpells.Play(ArchieSpells.SndCast, false, 0.55f, 0.95f, 1.05f);
            ArchieSpells.Bone();
            CL_CameraControl.Shake.Invoke(0.022f);
            if (cam != null) Ground(cam);
            if (io == null || io.itemData == null || !io.gameObject.activeInHierarchy
                || io.itemData.inventory != null || cam == null) return;
            ArchieMana.Set(ArchieMana.Value - Cost);
            ArchiePulled.Begin(io, Destination(cam));
        }

        /// <summary>
        /// The direction keeps 85% of its horizontal part and 15% of the full view. If the
        /// horizontal part is shorter than 0.2 (a steep look up or down), the raw view direction is
        /// used. Looking level along z gives a destination 1.35 ahead of the eye and 0.30 below it.
        /// </summary>
        static Vector3 Destination(Camera cam)
        {
            Vector3 eye = cam.transform.position;
            Vector3 fwd = cam.transform.forward;
            // Mostly level the direction so a downward look does not bury the item.
            Vector3 push = new Vector3(fwd.x, 0f, fwd.z);
            fwd = push.sqrMagnitude > 0.04f
                ? (push.normalized * 0.85f + fwd * 0.15f).normalized : fwd;
            Vector3 dest = eye + fwd * 1.35f + Vector3.down * Raised;
            Vector3 d = dest - eye;
            float dist = d.magnitude;
            RaycastHit fw;
            // Radius 0.2 keeps the item off walls. When the cast hits something that is not the
            // player, the destination moves to 0.25 short of the hit, but never closer than 0.45
            // to the eye.
            if (Physics.SphereCast(eye, 0.2f, d / dist, out fw, dist,
                -1, QueryTriggerInteraction.Ignore)
                    && fw.collider.GetComponentInParent<ENT_Player>() == null)
                dest = eye + (d / dist) * Mathf.Max(0.45f, fw.distance - 0.25f);
            return dest;
        }

        // The impact: a ring of sprites bursting outward on the floor in front
        // of the caster, plus a few rising stars.
        internal static void Ground(Camera cam)
        {
            ArchieSpells.Art();
            float rise = 1.25f;
            Vector3 eye = cam.transform.position;
            RaycastHit floor;
            // Looks up to 3 units down for a floor, and falls back to 1.6 below the eye if there
            // is none.
            Vector3 at = Physics.Raycast(eye, Vector3.down, out floor, 3f,
                    -1, QueryTriggerInteraction.Ignore)
                ? floor.point + Vector3.up * 0.04f
                : eye + Vector3.down * 1.6f;
            Vector3 flat = Vector3.ProjectOnPlane(cam.transform.forward, Vector3.up);
            // Moves the burst 0.35 forward along the level view direction. The shift is skipped
            // when looking almost straight up or down.
            at += (flat.sqrMagnitude > 0.01f ? flat.normalized : Vector3.zero) * 0.35f;
            for (int i = 0; i < 26; i++) {
                // 26 sprites spaced evenly around a circle, each turned by up to 0.15 rad at
                // random.
                float ang = i * Mathf.PI * 2f / 26f + UnityEngine.Random.value * 0.15f;
                Vector3 dir = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                MCParticles.Sprite(ArchieSpells.Spell, at + dir * 0.12f,
                    (dir * 0.16f + Vector3.up * 0.012f) * rise, 0f, 0.84f,
                    UnityEngine.Random.Range(12, 18), 0.075f,
                    ArchieSpells.Curse(UnityEngine.Random.value));
            }
            for (int i = 0; i < 7; i++) {
                Vector3 vel = (UnityEngine.Random.insideUnitSphere * 0.08f + Vector3.up * 0.16f) * rise;
                MCParticles.Sprite(ArchieSpells.Star,
                    at + UnityEngine.Random.insideUnitSphere * 0.15f, vel, 0.03f, 0.9f,
                    UnityEngine.Random.Range(10, 16), 0.06f,
                    ArchieSpells.Curse(0.7f + UnityEngine.Random.value * 0.3f));
            }
        }

        internal static void DrawMarker(float w, float h, float scale)
        {
            if (Dungeon.Active) {
                Vector3 screen = default(Vector3);
                float charge = 0f;
                bool shown = Dungeon.World != null && Dungeon.World.PullMark(out screen, out charge);
                // Fades in at 6 per second and out at 9, so a full fade takes about 0.17 s in and
                // 0.11 s out.
                markAlpha = Mathf.MoveTowards(markAlpha, shown ? 1f : 0f,
                    Time.unscaledDeltaTime * (shown ? 6f : 9f));
                if (shown)
                    dungeonMark = new Vector2(screen.x / scale, (Screen.height - screen.y) / scale);
                if (markAlpha > 0f) {
                    ArchieSpells.Art();
                    Ring(dungeonMark.x, dungeonMark.y, charge);
                }
                return;
            }
            Item_Object io = Target;
            // The marker is shown while idle only if the pull is affordable and the staff is out,
            // and while casting only until the strike.
            bool show = io != null && Time.frameCount - targetFrame <= 2 && ArchieStaff.Out
                && (casting ? !struck : ArchieMana.Value >= Cost);
            markAlpha = Mathf.MoveTowards(markAlpha, show ? 1f : 0f,
                Time.unscaledDeltaTime * (show ? 6f : 9f));
            if (markAlpha <= 0f || io == null) return;
            Camera cam = Camera.main;
            if (cam == null) return;
            ArchieSpells.Art();
            Vector3 world = targetCol != null ? targetCol.bounds.center : io.transform.position;
            Vector3 sp = cam.WorldToScreenPoint(world);
            // A point behind the camera has z <= 0 and is not drawn.
            if (sp.z <= 0f) return;
            float x = sp.x / scale;
            float y = (Screen.height - sp.y) / scale;
            Ring(x, y, casting ? Mathf.Clamp01(CastTime / Strike) : 0f);
        }

        static void Ring(float x, float y, float charge)
        {
            float now = Time.unscaledTime;
            // With markAlpha 1 the base radius swings between 10.2 and 11.8. A full charge
            // multiplies it by 0.65, giving about 7.2 at the centre of the swing.
            float radius = (11f + Mathf.Sin(now * 3.4f) * 0.8f)
                * (0.55f + 0.45f * markAlpha) * (1f - 0.35f * charge);
            float spin = now * (1.6f + 5f * charge);
            Color saved = GUI.color;
            for (int i = 0; i < 12; i++) {
                float ang = -spin * 0.8f + i * Mathf.PI * 2f / 12f;
                Color col = ArchieSpells.Curse(0.55f + 0.45f * Mathf.Sin(now * 5f + i * 1.3f));
                col.a = 0.85f * markAlpha;
                // Every third of the twelve dots is 2 pixels square, and the rest are 1 pixel.
                float size = i % 3 == 0 ? 2f : 1f;
                MCAssets.Fill(Mathf.Round(x + Mathf.Cos(ang) * (radius - 3f)) - 1f,
                    Mathf.Round(y + Mathf.Sin(ang) * (radius - 3f)) - 1f, size, size, col);
            }
            Texture2D[] shards = ArchieSpells.Shards;
            if (shards.Length != 0) {
                for (int i = 0; i < 4; i++) {
                    float ang = spin + i * Mathf.PI / 2f;
                    float bob = Mathf.Sin(now * 4f + i * 1.7f) * 1f;
                    // The shard images advance 7 frames per second, and each of the four is offset
                    // by its index.
                    Texture2D tex = shards[((int)(now * 7f) + i) % shards.Length];
                    GUI.color = new Color(1f, 1f, 1f, markAlpha);
                    MCAssets.Blit(tex,
                        Mathf.Round(x + Mathf.Cos(ang) * (radius + 2f) - tex.width / 2f),
                        Mathf.Round(y + Mathf.Sin(ang) * (radius + 2f) - tex.height / 2f + bob),
                        tex.width, tex.height);
                }
            }
            if (ArchieSpells.Spark != null) {
                float pulse = 0.5f + 0.5f * Mathf.Sin(now * (6f + 14f * charge));
                GUI.color = new Color(1f, 1f, 1f,
                    markAlpha * Mathf.Lerp(0.35f, 1f, Mathf.Max(pulse, charge)));
                MCAssets.Blit(ArchieSpells.Spark, Mathf.Round(x - 2.5f), Mathf.Round(y - 2.5f), 5f, 5f);
            }
            // Restores the GUI colour that was changed for the shards and the spark.
            GUI.color = saved;
        }
    }
}
