using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace HerobrineNotRemoved
{
    // ---------------------------------------------------------------------
    // Loyalty. A loose spear is held by an Item_Object lying on the ground,
    // a SpearFlight while it's flying, or a SpearStuck once it's stuck.
    // We watch it ourselves while it's loose. Look at it with a free hand
    // and press fire to call it home. Too far away, it comes back on its own.
    // ---------------------------------------------------------------------
    public class TridentLoyalty : MonoBehaviour
    {
        internal static readonly List<TridentLoyalty> Live = new List<TridentLoyalty>();
        static int grabbedFrame = -1; // the frame of the last call, so one press calls only one

        float born;
        bool gone;

        internal static TridentLoyalty Marked;
        internal static Vector3 MarkAt;
        internal static bool MarkCallable, MarkReachable;
        internal static int MarkFrame = -10;
        float nextBubble, ring, ringClock, nextHum;
        static float markAlpha;

        void OnEnable() { born = Time.time; Live.Add(this); }
        void OnDisable() { Live.Remove(this); }

        internal bool Stuck => GetComponent<SpearStuck>() != null;
        internal Item Carrying()
        {
            var io = GetComponent<Item_Object>();
            if (io != null) return io.itemData;
            var flight = GetComponent<SpearFlight>();
            if (flight != null) return flight.item;
            var stuck = GetComponent<SpearStuck>();
            return stuck != null ? stuck.Held : null;
        }

        // A trident's own loyalty, whether or not it wears the enchant.
        internal static bool Loyal(Item it) => it != null && (Trident.Is(it) || Enchants.Has(it, "loyalty"));

        // Loose and not in the player's hands or bag.
        internal bool Out
        {
            get
            {
                if (gone) return false;
                var it = Carrying();
                if (it == null || !Trident.Is(it) || it.hasBeenDestroyed) return false;
                var pl = ENT_Player.playerObject;
                // Only a lying Item_Object can be carried at once; a flying or stuck spear always
                // counts as out.
                return GetComponent<Item_Object>() == null || pl == null || !Carried(pl, it);
            }
        }

        // The middle of its body, or its own position if it has none.
        internal Vector3 Centre
        {
            get
            {
                var voxels = transform.Find("SpearVoxels");
                var r = voxels != null ? voxels.GetComponent<Renderer>() : null;
                return r != null ? r.bounds.center : transform.position;
            }
        }

        void Update()
        {
            if (gone || RhoScene.Frozen || CL_GameManager.gMan == null || CL_GameManager.gMan.isPaused) return;
            var pl = ENT_Player.playerObject;
            if (pl == null || pl.dead || pl.hands == null) return;

            var io = GetComponent<Item_Object>();
            var it = Carrying();
            if (!Loyal(it)) return;
            bool drowned = Trident.Is(it);             // a spear with the enchant on but no trident inside shows runes instead
            // A lying spear that is also in the bag or a hand is the same item between throws, so
            // it must not be recalled.
            if (io != null && Carried(pl, io.itemData)) return; // between throws

            var stuck = GetComponent<SpearStuck>();
            var flight = GetComponent<SpearFlight>();
            var at = Centre;
            float dist = Vector3.Distance(pl.transform.position, at);
            // Past 100 units it returns on its own, with hand -1 sending it to the bag.
            if (dist > 100f) { Recall(-1, at); return; }

            // A spear still flying counts as loose only after two seconds, so a fresh throw can't
            // be called back the moment it leaves the hand.
            bool loose = stuck != null || io != null || Time.time - born > 2f;

            // What it's saying, so you know it's one of yours out there - far
            // more often while it's still in flight.
            if (Time.time >= nextBubble)
            {
                bool settling = flight != null && stuck == null;
                nextBubble = Time.time + (settling
                    ? 0.03f
                    : UnityEngine.Random.Range(0.25f, 0.6f));
                if (drowned) Trident.BubbleAt(at + UnityEngine.Random.insideUnitSphere * (settling ? 0.1f : 0.25f), Vector3.zero);
                else Trident.GlyphAt(at + UnityEngine.Random.insideUnitSphere * (settling ? 0.1f : 0.25f));
            }

            // Close by, it only counts when crouched or from well above it,
            // and only while you look straight at it.
            float above = Vector3.Dot((pl.transform.position - at).normalized, Vector3.up);
            var aim = pl.camTransform != null ? pl.camTransform : pl.cam != null ? pl.cam.transform : null;
            // Within 4 units it needs a crouch; between 4 and 8 it also works from well above,
            // where above > 0.8 is roughly within 37 degrees of straight overhead; past 8 any
            // stance will do.
            bool near = loose && (dist > 8f || pl.IsCrouching() || (above > 0.8f && dist > 4f));
            // Not while a riptide run holds it.
            bool eye = aim != null && Vector3.Dot(aim.forward, (at - aim.position).normalized) > 0.95f
                     && !RiptideRun.Holds(this);

            // Free hands it can be called into: each shows the prompt, and
            // its fire button calls it.
            ENT_Player.Hand free = null;
            if (near && eye)
                foreach (var h in pl.hands)
                    if (h != null && h.IsFree() && grabbedFrame != Time.frameCount)
                    {
                        free = free ?? h;
                        if (Trident.Interact != null)
                        {
                            h.ShowCustomInteractionSprite(Trident.Interact, 0.05f);
                            if (h.uiInteractOverlay != null && h.uiInteractOverlay.gameObject.activeSelf)
                                h.uiInteractOverlay.gameObject.SetActive(false);
                        }
                        if (InputManager.GetButton(h.fireButton).Down)
                        {
                            grabbedFrame = Time.frameCount;
                            Recall(h.id, at);
                            return;
                        }
                    }

            Marked = this;
            MarkAt = at;
            MarkCallable = free != null;
            MarkReachable = near;
            MarkFrame = Time.frameCount;
            Signs(at, free != null, 0f);
        }

        // The runes circling it while it can be called, and its hum.
        void Signs(Vector3 at, bool callable, float charge)
        {
            if (!callable || Trident.Glyphs.Length == 0) return;
            float scale = 1.25f;

            const float Cadence = 2.5f;
            if (Time.time >= nextHum) { nextHum = Time.time + Cadence; Trident.Play(Trident.Enchant, at, 0.45f, UnityEngine.Random.Range(0.9f, 1.1f)); }

            ring += Time.deltaTime * (2.2f + 9f * charge);
            ringClock += Time.deltaTime * UnityEngine.Mathf.Lerp(26f, 76f, charge);
            // ringClock accumulates 26 to 76 ticks per second by charge, and each whole tick
            // spawns one rune, so a slow frame spawns several to keep the rate steady.
            while (ringClock >= 1f)
            {
                // Picking one of three arms 120 degrees apart plus up to 0.3 radians of jitter
                // gives three loose streams circling the spear.
                float turn = ring + UnityEngine.Random.Range(0, 3) * (2 * Mathf.PI / 3) + UnityEngine.Random.value * 0.3f;
                var dir = new Vector3(Mathf.Cos(turn), 0, Mathf.Sin(turn));
                var p = at + dir * (0.75f * UnityEngine.Mathf.Lerp(1f, 0.6f, charge) * scale)
                          + Vector3.up * (UnityEngine.Random.Range(-0.25f, 0.25f) * scale);
                var v = (Vector3.Cross(Vector3.up, dir) * 0.05f + Vector3.up * 0.01f) * scale;
                // A rune particle, drifting round the ring.
                MCParticles.Sprite(new[] { Trident.Glyph() }, p, v,
                    0, 0.92f, UnityEngine.Random.Range(10, 16), 0.06f,
                    Color.Lerp(new Color(0.75f, 0.75f, 1f), Color.white, UnityEngine.Random.value));
                ringClock -= 1f;
            }
        }

        // The mark, drawn once per frame from the HUD pass.
        internal static void DrawMarker(float w, float h, float scale)
        {
            // The marker only shows if Update set MarkFrame within the last two frames, so a spear
            // that stops updating (destroyed, paused, recalled) drops its mark without being
            // cleared; the alpha then fades out at 6 per second, about a sixth of a second.
            bool show = Marked != null && Time.frameCount - MarkFrame <= 2 && MarkCallable;
            markAlpha = UnityEngine.Mathf.MoveTowards(markAlpha, show ? 1f : 0f, Time.unscaledDeltaTime * 6f);
            if (markAlpha <= 0f || Trident.Glyphs.Length == 0) return;
            var pl = ENT_Player.playerObject;
            var cam = Camera.main;
            if (pl == null || pl.dead || cam == null) return;
            var p = cam.WorldToScreenPoint(MarkAt);
            // A point behind the camera projects with z <= 0 and would draw mirrored on screen.
            if (p.z <= 0f) return;
            // Screen space has y up while GUI has y down, and both are divided into the HUD's
            // scaled units.
            float cx = p.x / scale, cy = (UnityEngine.Screen.height - p.y) / scale;
            float t = Time.unscaledTime;
            // Eight glyphs turning and breathing, not a bright marker to home on.
            var saved = GUI.color;
            float breath = 12f + UnityEngine.Mathf.Sin(t * 4f) * 1.0f;
            // The ring shrinks to 60 percent of its 11 to 13 pixel radius as the mark fades out.
            breath *= 0.6f + 0.4f * markAlpha;
            const int N = 8;
            for (int i = 0; i < N; i++)
            {
                float a = t * 2.2f + i * (2 * Mathf.PI / N);
                // Stepping by 7 spreads neighbouring slots across the glyph set, and the added
                // time term swaps each glyph 2.5 times a second.
                var tex = Trident.Glyphs[(i * 7 + (int)(t * 2.5f)) % Trident.Glyphs.Length].texture;
                float fade = 0.85f + 0.15f * UnityEngine.Mathf.Sin(t * 6f + i);
                GUI.color = new Color(0.82f * fade, 0.82f * fade, fade, 0.95f * markAlpha);
                MCAssets.Blit(tex, cx + Mathf.Cos(a) * breath - 3, cy + Mathf.Sin(a) * breath - 3, 6f, 6f);
            }
            GUI.color = saved;
        }

        static bool Carried(ENT_Player pl, Item it)
        {
            if (Inventory.instance != null && Inventory.instance.bagItems.Contains(it)) return true;
            foreach (var h in pl.hands)
                if (h?.inventoryHand?.currentItem == it) return true;
            return false;
        }

        void Recall(int hand, Vector3 at)
        {
            // A rope on it: let it be reeled in first. The return then starts
            // from wherever this object has got to by the time that's done.
            var rope = GetComponent<AidingRope>();
            // gone is set before the rope finishes so Update stops and a second press can't start
            // another recall meanwhile; the callback checks this because the object may have been
            // destroyed while the rope was drawing in.
            if (rope != null && rope.Live) { gone = true; rope.DrawIn(() => { if (this != null) RecallNow(hand, Centre); }); return; }
            RecallNow(hand, at);
        }
        void RecallNow(int hand, Vector3 at)
        {
            gone = true;
            bool drowned = Trident.Is(Carrying());
            Item item = null;
            var facing = transform.rotation;
            var stuck = GetComponent<SpearStuck>();
            var flight = GetComponent<SpearFlight>();
            var io = GetComponent<Item_Object>();

            try
            {
                if (stuck != null) item = stuck.Release();
                else if (flight != null) { item = flight.item; flight.item = null; flight.claimed = true; }
                else if (io != null && io.itemData != null) { item = io.itemData.GetClone(null); io.itemData.Destroy(true); }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[trident] recall: " + e.Message); }

            // Only a real trident gets a fresh copy when release failed or gave nothing; any other
            // spear is simply lost.
            if (item == null && drowned)
            {
                // Nothing came back: hand back a new one.
                var tier = MinerSpear.TierByKey("spear_trident");
                item = tier?.obj != null ? tier.obj.itemData.GetClone(null) : null;
                Trident.RestoreEnchants(item);
            }

            if (drowned) Trident.Burst(at);
            else RhoEnchant.Glyphs(at);

            // A plain spear called home with its durability used up breaks
            // instead of returning.
            var tier2 = !drowned && hand >= 0 && item != null ? MinerPickaxe.TierOf(item) : null;
            // Uses at or below 0.001 counts as spent, allowing for float rounding.
            if (tier2 != null && !tier2.unbreakable && MinerPickaxe.Uses(item) <= 0.001f)
            {
                try { item.Destroy(true); } catch { }
                item = null;
                MinerPickaxe.PlayBreak(at);
                MinerSpear.Shatter(tier2.key, at, facing * Vector3.forward);
                Plugin.Log.LogInfo("[trident] a loyal spear called with no durability left: broken");
            }

            if (item != null) TridentReturn.Begin(item, at, facing, hand);
            Plugin.Log.LogInfo("[trident] called home (" + (stuck != null ? "stuck" : flight != null ? "flying" : "lying") + (hand < 0 ? ", on its own" : "") + ")");
            // Destroying the object ends OnDisable, which removes it from Live.
            if (this != null && gameObject != null) UnityEngine.Object.Destroy(gameObject);
        }

    }

    // ---------------------------------------------------------------------
    // The return flight of a loyal trident: curving onto the player and
    // into the hand that called it, or into the bag.
    // ---------------------------------------------------------------------
    public class TridentReturn : MonoBehaviour
    {
        const float NoClipAfter = 5f;
        const float Radius = 0.12f;
        const float BoostShare = 0.5f;

        static readonly RaycastHit[] hits = new RaycastHit[12];
        internal static readonly List<TridentReturn> Live = new List<TridentReturn>();
        float speed = 8f;
        int mask = -1; // the standard spear layers, resolved once

        Item item;
        int hand;
        bool drowned;
        Vector3 vel;
        float born, nextBubble, nextClack;
        AudioSource loop;
        float loopVolume = 1f;

        internal bool Drowned => drowned;
        internal Item Carrying => item;

        // ---- the crossing --------------------------------------------------

        internal static void Begin(Item item, Vector3 at, Quaternion facing, int hand)
        {
            var go = new GameObject("Trident_Returning");
            go.transform.SetPositionAndRotation(at, facing);
            var r = go.AddComponent<TridentReturn>();
            r.item = item;
            r.hand = hand;
            r.drowned = Trident.Is(item);

            // The body it flies with.
            var body = Trident.IsAny(item)
                ? Trident.Body(2.16f, go.transform)
                : MinerSpear.BodyFor(MinerPickaxe.TierOf(item)?.key, 2.16f, go.transform, go.layer);
            if (body != null) body.transform.localPosition = Vector3.zero;

            // An enchanted one keeps its glint on the way back.
            if (Enchants.Any(item)) EnchantedBody.On(go);

            // The body faces back along its forward axis, so it sets off opposite to facing at the
            // starting 8 units per second.
            r.vel = -(facing * Vector3.forward) * r.speed;
            r.born = Time.time;

            // Its own sound for the crossing - the group, the spread, the rolloff
            // and the distance it's heard over are all straight off the
            // Trident's own loop source.
            var src = Trident.LoopTemplate;
            if (src != null && src.clip != null)
            {
                r.loop = go.AddComponent<AudioSource>();
                r.loop.clip = src.clip;
                r.loop.loop = true;
                r.loop.outputAudioMixerGroup = src.outputAudioMixerGroup;
                r.loop.spatialBlend = src.spatialBlend;
                r.loop.minDistance = src.minDistance;
                r.loop.maxDistance = src.maxDistance;
                r.loop.rolloffMode = src.rolloffMode;
                if (src.rolloffMode == AudioRolloffMode.Custom)
                    r.loop.SetCustomCurve(AudioSourceCurveType.CustomRolloff, src.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
                r.loop.dopplerLevel = src.dopplerLevel;
                r.loopVolume = src.volume > 0f ? src.volume : 1f;
                // Starting silent lets the volume ease toward speed/10 of the template's volume,
                // full loudness from 10 units per second.
                r.loop.volume = 0f; // eases in as it picks up
                r.loop.Play();
            }
            Trident.Play(Trident.Return, at, 1f, 1f);
        }

        void OnEnable() { Live.Add(this); }
        void OnDisable() { Live.Remove(this); }

        void Update()
        {
            if (RhoScene.Frozen) return;
            var pl = ENT_Player.playerObject;
            if (pl == null || pl.dead) { UnityEngine.Object.Destroy(gameObject); return; }

            Vector3 target = (pl.cCon != null ? pl.cCon.bounds.center : pl.transform.position + Vector3.up) - transform.position;
            // Within 1.5 units of the player's centre it counts as caught, before any further
            // move.
            if (target.magnitude < 1.5f) { Catch(pl); return; }

            // Picks up speed as it goes, up to a cap.
            speed = Mathf.Min(28f, speed + 30f * Time.deltaTime);
            // Warms with the speed.
            if (loop != null)
            {
                loop.volume = Mathf.Lerp(loop.volume, Mathf.Clamp01(speed / 10f) * loopVolume, Time.deltaTime * 5f);
                loop.pitch = 0.85f + 0.3f * (speed / 28f);
            }
            // Turns onto its mark.
            var bend = Vector3.Slerp(vel.normalized, target.normalized, Mathf.Clamp01(Time.deltaTime * 6f)).normalized;
            vel = bend * speed;
            var step = vel * Time.deltaTime;

            // While it's fresh a wall bounces it off; after that it passes
            // straight through.
            if (Time.time - born < NoClipAfter && Wall(step, out var wall))
            {
                // Set back by the radius plus a small gap so the next sphere cast doesn't start
                // inside the wall.
                transform.position = wall.point + wall.normal * (Radius + 0.02f);
                vel = Vector3.Reflect(vel, wall.normal) * 0.8f;
                speed *= 0.8f;
                if (Time.time >= nextClack)
                {
                    nextClack = Time.time + 0.15f;
                    Trident.Play(Trident.Impact, wall.point, 0.5f, UnityEngine.Random.Range(1.1f, 1.3f));
                }
            }
            else transform.position += step;

            // The model points back along -vel, matching the reversed forward used at launch.
            if (vel.sqrMagnitude > 1e-4f) transform.rotation = Quaternion.LookRotation(-vel);

            // Its wake: bubbles for a trident, runes for anything else.
            if (Time.time >= nextBubble)
            {
                nextBubble = Time.time + 0.04f;
                var at = transform.position - vel.normalized * 0.5f + UnityEngine.Random.insideUnitSphere * 0.1f;
                if (drowned) Trident.BubbleAt(at, Vector3.zero);
                else Trident.GlyphAt(at);
            }
        }

        // ---- what's between here and the player ---------------------------

        // The returning rebar's push, read once off the game's own projectile
        // and given to the player at a share, along the way it was flying.
        static float hitForce = -1f, hitUp;
        void Boost(ENT_Player pl)
        {
            try
            {
                // hitForce below zero means not yet read; a missing rebar reads as zero push so
                // the lookup isn't repeated.
                if (hitForce < 0f)
                {
                    var rebars = Resources.FindObjectsOfTypeAll<Projectile_ReturnRebar>();
                    hitForce = rebars.Length != 0 ? rebars[0].returnHitForce : 0f;
                    hitUp = rebars.Length != 0 ? rebars[0].returnHitUpForce : 0f;
                    Plugin.Log.LogInfo($"[trident] the returning rebar's push: {hitForce} along, {hitUp} up (a loyal spear's: x{BoostShare})");
                }
                float frac = BoostShare
                    * (pl.IsGrounded(false) || pl.IsCrouching() ? 0.3f : 1f);

                Vector3 moveDir = vel.sqrMagnitude > 1e-4f ? vel.normalized : Vector3.zero;

                pl.AddForce((moveDir * hitForce + Vector3.up * hitUp) * frac,
                    "loyalty");
            }
            catch (Exception e) { Plugin.Log.LogWarning("[trident] push: " + e.Message); }
        }

        // The nearest wall on the step ahead, ignoring the player and anything alive.
        bool Wall(Vector3 step, out RaycastHit best)
        {
            best = default;
            float dist = step.magnitude;
            if (dist < 1e-5f) return false;

            // -1 is the unresolved marker, so the layer lookup runs once per object.
            if (mask == -1)
            {
                HerobrineManager.Standard(out float _, out LayerMask m);
                mask = (int)m;
            }
            int n = Physics.SphereCastNonAlloc(transform.position, Radius, step / dist, hits, dist, mask,
                QueryTriggerInteraction.Ignore);
            bool hit = false;
            for (int i = 0; i < n; i++)
            {
                var h = hits[i];
                // A distance of zero is a sphere already overlapping at the start, which gives no
                // usable normal.
                if (h.collider == null || h.distance <= 0f || h.collider.GetComponentInParent<ENT_Player>() != null ||
                    h.collider.GetComponentInParent<Herobrine>() != null ||
                    h.collider.GetComponentInParent<MCMob>() != null ||
                    h.collider.GetComponentInParent<GameEntity>() != null) continue;
                if (!hit || h.distance < best.distance) { best = h; hit = true; }
            }
            return hit;
        }

        // ---- catch ----------------------------------------------------------

        void Catch(ENT_Player pl)
        {
            // hand is -1 for a return on its own, and a stale index past the current hands is
            // treated the same way.
            var h = hand >= 0 && pl.hands != null && hand < pl.hands.Length ? pl.hands[hand] : null;
            bool inHand = false;
            try
            {
                // The hand that called it, if it's still free: into the hand,
                // or straight into it by the inventory's own path when the
                // hotbar isn't active. The bag is the fallback.
                if (h != null && h.GetHandItem() == null && h.interactState != ENT_Player.InteractType.Grapple &&
                    !pl.IsMoveLocked())
                {
                    inHand = MinerInv.TakeIntoHand(item, h);
                    // When the hotbar inventory isn't active, the game's own inventory path puts
                    // it in the hand instead.
                    if (!inHand && !MinerInv.Active)
                    {
                        h.DropHand(false);
                        Inventory.instance.AddItemToHand(item, h.id);
                        inHand = true;
                    }
                }
                if (!inHand)
                {
                    item.bagPosition = new Vector3(0, 0, 1) + UnityEngine.Random.insideUnitSphere * 0.01f;
                    item.bagRotation = Quaternion.LookRotation(item.upDirection);
                    Inventory.instance.AddItemToInventoryCenter(item);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[trident] catch: " + e.Message); }

            Boost(pl);
            Trident.Play(Trident.Pop, transform.position, 0.4f,
                   ((UnityEngine.Random.value - UnityEngine.Random.value) * .7f + 1f) * 2f);
            Plugin.Log.LogInfo("[trident] home" + (inHand ? " in the hand" : " in the inventory"));
            // item is cleared before Destroy so nothing left on this object still refers to the
            // caught item.
            item = null;
            UnityEngine.Object.Destroy(gameObject);
        }
    }
}
