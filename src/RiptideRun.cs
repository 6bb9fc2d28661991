/*
 * Turns a charged trident's release into a Riptide dash: Harmony patches catch the release, cancel
 * the throw and create one RiptideRun object, which drives the player's velocity, draws a water
 * tube around the view and watches for a wall ahead. The static Active field holds the single
 * running dash, and the patches read it to slow mouse look, block the shot, and let a jump or the
 * fire button end a lodged hold. A run ends in one of three ways: it times out or slows down, it
 * lodges and later lets go with a pull-out effect, or it leaves the trident stuck in the wall as a
 * spear. Dash must create the run before any of these paths can act, and Finish or OnDestroy
 * clears Active.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace HerobrineNotRemoved
{
    /// <summary>Drowned Riptide: a charged trident, released, dashes the player instead of being thrown.</summary>
    public class RiptideRun : MonoBehaviour
    {
        /// <summary>
        /// The one running dash, or null; a new Dash finishes the old one first.
        /// </summary>
        internal static RiptideRun Active;
        /// <summary>
        /// Seconds written to ItemCooldowns under the trident's prefab name when a dash starts.
        /// </summary>
        internal const float Cooldown = 15f;

        // Tunable from the console: the dash speed and how long the dash holds it.
        internal static float DashSpeed = 26f;
        /// <summary>
        /// Seconds after the release during which Update forces the dash velocity each frame.
        /// </summary>
        internal static float DashTime = 0.45f;

        /// <summary>
        /// Divisor from blocks per second to the game's own velocity field: 26 / 175 ≈ 0.149 is
        /// written into vel each frame.
        /// </summary>
        private const float VelScale = 175f;
        /// <summary>
        /// Whole window in seconds in which the run can lodge; reaching it ends an unlodged run.
        /// </summary>
        private const float LungeTime = 2.2f;
        /// <summary>
        /// Seconds after DashTime over which the swirl fades to nothing, so it is gone at 0.45 +
        /// 0.3 = 0.75 s.
        /// </summary>
        private const float BlendBack = 0.3f;
        /// <summary>
        /// Seconds a lodged hold lasts before it works loose.
        /// </summary>
        private const float HoldTime = 3f;
        private const float TipReach = 1.7f;
        private const float TipRadius = 0.12f;
        private const float StrikeDamage = 2.75f;
        /// <summary>
        /// The tube mesh spans ±0.5 along z, so the scale makes it 4 wide and 7 long; the texture
        /// repeats 3 times along it, and it turns 60 degrees per second.
        /// </summary>
        private const float TubeRadius = 2f, TubeLength = 7f, TubeRepeat = 3f, TubeAlpha = 0.15f, TubeTurn = 60f;

        private static Mesh tube;
        private static Material swirlMat; // one shader for all swirls, clones carry their own color
        /// <summary>
        /// Reads and writes the player's private vel field directly, bypassing any setter.
        /// </summary>
        private static readonly AccessTools.FieldRef<ENT_Player, Vector3> Vel = AccessTools.FieldRefAccess<ENT_Player, Vector3>("vel");
        private static readonly AccessTools.FieldRef<HandItem_Shoot, bool> Primed = AccessTools.FieldRefAccess<HandItem_Shoot, bool>("primed");
        /// <summary>
        /// Shared buffer for the sphere cast; a cast hitting more than 16 colliders only reports
        /// 16.
        /// </summary>
        private static readonly RaycastHit[] hits = new RaycastHit[16];

        private ENT_Player pl;
        private ENT_Player.Hand hand;
        private HandItem_Shoot handItem;
        private Item item;
        private MinerPickaxe.Tier tier;
        private float started;
        private Vector3 dir = Vector3.forward;
        private float spin, flow, nextBubble;
        private int mask = -1;
        /// <summary>
        /// Herobrines and mobs already hurt in this run, so each takes StrikeDamage at most once.
        /// </summary>
        private readonly HashSet<UnityEngine.Object> struck = new HashSet<UnityEngine.Object>();

        // Lodged state
        private Vector3 wallNormal, wallPoint, wallAlong;
        private Transform wallCollider;
        private bool leaving;
        private Material mat;
        private Transform[] swirls = new Transform[0];
        private GameObject lodged;
        private Transform lodgedBody;
        private CL_Handhold hold;
        private PickaxeGripHand grip;
        /// <summary>
        /// Time.time when the run lodged; stays -1 until then.
        /// </summary>
        private float lodgedAt = -1f;

        /// <summary>
        /// With no run this returns 99, far past every lunge timing, so callers treat it as long
        /// finished.
        /// </summary>
        internal static float LungeElapsed => Active != null ? Time.time - Active.started : 99f;

        // Once the dash loses speed the arm starts sliding back.
        internal static float Retreat => Active != null ? Active.retreat : 0f;
        /// <summary>
        /// With the defaults the arm starts sliding back once speed along the dash direction drops
        /// below 0.85 × 26 = 22.1.
        /// </summary>
        internal const float HoldFrac = 0.85f;  // of the dash speed, below it the arm slides back
        /// <summary>
        /// 0.5 × 26 = 13; below it the run ends. The retreat ramp spans 0.85 − 0.5 = 0.35 of the
        /// speed, so retreat reaches 1 right as the run ends.
        /// </summary>
        internal const float EndFrac = 0.5f;    // of it, the run is over

        private float retreat;

        internal const float LookSlow = 0.1f; // look sensitivity during the lunge; back to full once it lodges
        private static float lookScale = 1f;
        private static int lookFrame = -1;

        [HarmonyPatch(typeof(InputManager), "GetLookVector")]
        private static class SlowLook
        {
            /// <summary>
            /// Scales every look vector the game reads while a lunge is in flight.
            /// </summary>
            private static void Postfix(ref Vector2 __result)
            {
                // The 0.999 test skips the multiply once the scale has settled back to full.
                float k = LookScale();
                if (k < 0.999f) __result *= k;
            }
        }

        private static float LookScale()
        {
            // The scale is computed once per frame however many times look is read, so the easing
            // advances by one frame's time.
            if (lookFrame != Time.frameCount)
            {
                lookFrame = Time.frameCount;
                // Slow only while a run is unlodged and inside its 2.2 s window.
                bool slow = Active != null && Active.lodged == null && Time.time - Active.started < LungeTime;
                float target = slow ? LookSlow : 1f;
                // Easing in is exponential: at 60 fps each frame covers 1 − e^(−0.5) ≈ 39% of the
                // gap to 0.1. Easing back moves 4 per second, so 0.1 to 1 takes 0.225 s.
                lookScale = slow ? Mathf.Lerp(lookScale, target, 1 - Mathf.Exp(-Time.unscaledDeltaTime * 30f))
                                 : Mathf.MoveTowards(lookScale, target, Time.unscaledDeltaTime * 4f);
            }
            return lookScale;
        }

        // Jumping off a lodged trident leaves it in the wall.
        [HarmonyPatch(typeof(ENT_Player), "Jump")]
        private static class JumpLetsGo
        {
            private static void Prefix(ENT_Player __instance)
            {
                // Acts only for the local player while a run is lodged.
                if (__instance != ENT_Player.playerObject || Active == null || Active.lodged == null) return;
                try { Active.hand.lockHand = false; } catch { }
                // The flag carries from the prefix to the postfix, which leaves the trident in the
                // wall once the jump itself has run.
                Active.leaving = true;
            }

            private static void Postfix(ENT_Player __instance)
            {
                // Leave is told the player jumped, so it does not drop the hand itself.
                if (__instance == ENT_Player.playerObject && Active != null && Active.leaving)
                    Active.Leave("a jump", true);
            }
        }

        /// <summary>
        /// 1 while this hand item's run is unlodged and under LungeTime, otherwise 0; there is no
        /// blend in between.
        /// </summary>
        internal static float LungeWeight(HandItem h)
        {
            var a = Active;
            if (a == null || a.handItem == null || a.handItem != h || a.lodged != null) return 0f;
            return Time.time - a.started < LungeTime ? 1f : 0f;
        }

        internal static bool LodgedFor(HandItem h) => Active != null && Active.lodged != null && Active.handItem != null && Active.handItem == h;

        /// <summary>
        /// Returns false for every TridentLoyalty.
        /// </summary>
        internal static bool Holds(TridentLoyalty l) => false;

        // While lodged, the fire button lets go and leaves the trident in the wall.
        [HarmonyPatch(typeof(HandItem_Shoot), "Use")]
        private static class ButtonLetsGo
        {
            /// <summary>
            /// While lodged, the fire button does not use the item; it leaves the trident stuck
            /// instead.
            /// </summary>
            private static bool Prefix(HandItem_Shoot __instance)
            {
                if (!LodgedFor(__instance)) return true;
                // Asks MinerInv to ignore the fire button until it is released, then returns false
                // so the original Use is skipped.
                MinerInv.IgnoreUntilReleased(__instance.hand?.fireButton);
                Active.Leave("his hand's button", false);
                return false;
            }
        }

        // The throw that starts the dash must not shoot or empty the hand.
        private static HandItem quiet;
        /// <summary>
        /// Time.time until which quiet applies, one second after the charged release.
        /// </summary>
        private static float quietUntil;

        [HarmonyPatch(typeof(HandItem_Shoot), "PitonHit")]
        private static class NoShot
        {
            /// <summary>
            /// Skips PitonHit only for the hand item that just started a dash, and only inside its
            /// one-second window.
            /// </summary>
            private static bool Prefix(HandItem_Shoot __instance)
            {
                if (!Quiet(__instance)) return true;
                Plugin.Log.LogInfo("[drowned] Riptide: the throw's shot held back");
                return false;
            }
        }

        [HarmonyPatch(typeof(HandItem), "RemoveItem")]
        private static class NoRemove
        {
            /// <summary>
            /// Same window as NoShot, but for RemoveItem, so the trident stays in the hand.
            /// </summary>
            private static bool Prefix(HandItem __instance)
            {
                if (!Quiet(__instance)) return true;
                Plugin.Log.LogInfo("[drowned] Riptide: the throw's emptying of the hand held back");
                return false;
            }
        }

        private static bool Quiet(HandItem h) => h != null && h == quiet && Time.time < quietUntil;

        // Riptide: released while charged, the trident dashes instead of throwing.
        [HarmonyPatch(typeof(HandItem_Shoot), "StartShoot")]
        private static class ChargedNoThrow
        {
            /// <summary>
            /// Replaces StartShoot only for a trident whose SpearHandFX reports a charge, and only
            /// when Drowned.Ready is true; anything else shoots normally.
            /// </summary>
            private static bool Prefix(HandItem_Shoot __instance)
            {
                try
                {
                    var fx = __instance.GetComponent<SpearHandFX>();
                    if (fx == null || !fx.trident || !fx.Charged || !Drowned.Ready) return true;
                    // The charge is consumed before the dash, so the same charge cannot start a
                    // second one.
                    fx.Consume();
                    quiet = __instance; quietUntil = Time.time + 1f;
                    Dash(ENT_Player.playerObject, __instance);
                    return false;
                }
                catch (Exception ex) { Plugin.Log.LogWarning("[drowned] riptide start: " + ex.Message); return true; }
            }
        }

        // The dash goes where the camera faces at the release.
        internal static void Dash(ENT_Player pl, HandItem_Shoot hi)
        {
            // Without a hand there is nothing to hold the trident or lodge with, so no run starts.
            if (pl == null || hi == null || hi.hand == null) return;
            // Only one run exists at a time; the old one is finished before the new one is
            // created.
            if (Active != null) Active.Finish("another Riptide");
            // Let go of any hang first.
            try { pl.DropHang(LookSlow, 1f, false, "drop", false); } catch { }
            var go = new GameObject("Drowned_Riptide");
            var r = go.AddComponent<RiptideRun>();
            r.pl = pl;
            r.hand = hi.hand;
            r.handItem = hi;
            r.item = hi.item;
            // The tier is kept so a lodged or left trident can use the right look and stuck
            // prefab.
            r.tier = MinerPickaxe.TierOf(hi.item);
            r.started = Time.time;
            if (hi.item != null)  ItemCooldowns.Set(hi.item.prefabName, Cooldown);
            var cam = pl.cam != null ? pl.cam.transform : null;
            // The direction is fixed here; turning the camera later does not steer the dash, only
            // the tip check.
            r.dir = cam != null ? cam.forward : pl.transform.forward;
            // Set before MakeSwirl so the patches see the new run from this frame on.
            Active = r;
            r.MakeSwirl();
            if (Drowned.RiptideSound.Length != 0) HerobrineFX.Play2D(Drowned.RiptideSound, 0.8f);
            var at = pl.transform.position;
            // Twelve splash sprites and eight bubbles around the player mark the start.
            for (int i = 0; i < 12; i++)
                if (Drowned.Splash.Length != 0) MCParticles.Sprite(Drowned.Splash, at + UnityEngine.Random.insideUnitSphere * 0.5f + Vector3.up * 0.3f,
                    (UnityEngine.Random.insideUnitSphere * 0.08f + Vector3.up * 0.1f) * 1.25f, 0.7f, 0.98f, UnityEngine.Random.Range(8, 14), 0.05f, Color.white);
            for (int i = 0; i < 8; i++) Trident.BubbleAt(at + UnityEngine.Random.insideUnitSphere * 0.6f + Vector3.up * 0.5f, UnityEngine.Random.insideUnitSphere * 0.075f * 0.5f);
            Plugin.Log.LogInfo($"[drowned] Riptide: {DashSpeed:0.#} for {DashTime:0.##} s");
        }

        // A water tube around the view, flowing and spinning while the dash lasts.
        private void MakeSwirl()
        {
            // The tube needs the riptide texture; without it the run goes on with no swirl.
            Drowned.LoadNow();
            if (Drowned.RiptideTex == null) return;
            if (tube == null)
            {
                // Two rings joined into a tube with open ends
                var v = new List<Vector3>(); var u = new List<Vector2>(); var tri = new List<int>();
                // Twenty-one rings of two vertices (the last repeats the first at u = 2), 42
                // vertices in all.
                for (int i = 0; i <= 20; i++)
                {
                    float a = i / 20f * Mathf.PI * 2;
                    var p = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0);
                    v.Add(p + Vector3.back * 0.5f); v.Add(p + Vector3.forward * 0.5f);
                    u.Add(new Vector2(i / 20f * 2f, 0)); u.Add(new Vector2(i / 20f * 2f, TubeRepeat)); // twice around, TubeRepeat times along
                }
                // Each of the 20 segments is a quad of two triangles between consecutive vertex
                // pairs, 40 triangles in all.
                for (int i = 0; i < 20; i++) { int k = i * 2; tri.AddRange(new[] { k, k + 1, k + 2, k + 1, k + 3, k + 2 }); }
                tube = new Mesh { name = "riptide_swirl" };
                tube.SetVertices(v); tube.SetUVs(0, u); tube.SetTriangles(tri, 0);
                tube.RecalculateBounds();
            }
            // The base material is created once; each run clones it so fading one run's alpha
            // leaves the base alone.
            if (swirlMat == null) swirlMat = new Material(Shader.Find("Sprites/Default")) { name = "riptide_swirl", mainTexture = Drowned.RiptideTex };
            // Starts fully transparent; Swirl fades it in.
            mat = new Material(swirlMat) { color = new Color(1, 1, 1, 0) };
            var go = new GameObject("swirl");
            go.transform.SetParent(transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = tube;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat; r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            go.transform.localScale = new Vector3(TubeRadius, TubeRadius, TubeLength); // ring in xy, length along z
            swirls = new[] { go.transform };
        }

        private void Update()
        {
            // While frozen, none of the timers below advance their effects, but Time.time still
            // counts toward LungeTime.
            if (RhoScene.Frozen) return; // while the scene is frozen nothing moves
            if (pl == null || pl.dead || hand == null || handItem == null || item == null || item.hasBeenDestroyed)
            { Finish("the trident or he is gone"); return; }
            // Once lodged, only the hold checks run; dash physics and the swirl stop.
            if (lodged != null) { Lodged(); return; }

            float t = Time.time - started;
            var cam = pl.cam != null ? pl.cam.transform : null;
            Vector3 eye = cam != null ? cam.position : pl.transform.position + Vector3.up;
            // Inside DashTime the velocity is overwritten every frame and gravity is set to zero,
            // so collisions and gravity cannot bend the dash until it ends.
            if (t < DashTime)
            {
                try
                {
                    Vel(pl) = dir * (DashSpeed / VelScale); // in the game's velocity units
                    pl.SetTempGravityMult(0f);
                    pl.FOVShock(6f, true);
                }
                catch (Exception ex) { Plugin.Log.LogWarning("[drowned] riptide: " + ex.Message); }
            }

            // Aiming again or running out of lunge time ends the run.
            bool primed = false;
            try { primed = Primed(handItem); } catch { }
            // Priming again or reaching 2.2 s both end the run and the hand's lunge pose.
            if (primed || t >= LungeTime)
            {
                SpearHandFX.EndLunge(hand, true);
                Finish(primed ? "aimed again" : "the lunge is over");
                return;
            }
            // Past the dash, losing speed along its direction slides the arm back and then ends the run.
            float along = 0f;
            try { along = pl.cCon != null ? Vector3.Dot(pl.cCon.velocity, dir) : 0f; } catch { }
            // Example with defaults: at speed 18 along the dash, (22.1 − 18) / 9.1 ≈ 0.45 retreat;
            // during DashTime it stays 0.
            retreat = t <= DashTime ? 0f : Mathf.Clamp01((HoldFrac * DashSpeed - along) / (0.35f * DashSpeed));
            // This check runs before the tip cast, so a run that has already slowed below 13 ends
            // rather than lodging.
            if (t > DashTime && along < EndFrac * DashSpeed)
            { SpearHandFX.EndLunge(hand, true); Finish($"slowed ({along:0.#})"); return; }

            // The tip follows where the camera looks now, not the fixed dash direction.
            if (t < LungeTime && cam != null && Tip(eye, cam.forward, out var wall))
            { Lodge(wall, cam.forward); return; }

            Swirl(eye, t);
        }

        /// <summary>
        /// Casts a 0.12 sphere 1.7 ahead of the eye, hurting creatures it passes and returning the
        /// nearest solid hit as the wall.
        /// </summary>
        private bool Tip(Vector3 eye, Vector3 along, out RaycastHit wall)
        {
            wall = default;
            // The layer mask is fetched once per run and cached; -1 marks it as not fetched yet.
            if (mask == -1) { HerobrineManager.Standard(out _, out var m); mask = m; }
            int n = Physics.SphereCastNonAlloc(eye, TipRadius, along, hits, TipReach, mask, QueryTriggerInteraction.Ignore);
            bool soonest = false;
            for (int i = 0; i < n; i++)
            {
                var h = hits[i];
                // A distance of 0 means the sphere started inside the collider; those hits are
                // skipped.
                if (h.collider == null || h.distance <= 0f) continue;
                // The player, stuck spears, returning tridents and dropped items never count as a
                // wall.
                if (h.collider.GetComponentInParent<ENT_Player>() != null) continue;
                if (h.collider.GetComponentInParent<SpearStuck>() != null) continue;
                if (h.collider.GetComponentInParent<TridentReturn>() != null) continue;
                if (h.collider.GetComponentInParent<Item_Object>() != null) continue;
                // Herobrine takes priority; a collider under both is treated only as Herobrine.
                var he = h.collider.GetComponentInParent<Herobrine>();
                var mob = he == null ? h.collider.GetComponentInParent<MCMob>() : null;
                if (he != null || mob != null)
                {
                    var en = (UnityEngine.Object)he != null ? (UnityEngine.Object)he : mob;
                    if (struck.Add(en))
                    {
                        // Banished Herobrines and dead mobs are recorded as struck but take no
                        // damage; the pierce sound plays either way.
                        if (he != null && !he.Banished) he.Hurt(StrikeDamage, pl.transform.position, true);
                        else if (mob != null && !mob.Dead) mob.Hurt(StrikeDamage, pl.transform.position);
                        Trident.Play(Trident.Pierce, h.point, 1f, 1f);
                    }
                    continue; // carries on past this body to whatever is behind it
                }
                // Any other entity is passed through, neither hurt nor lodged into.
                if (h.collider.GetComponentInParent<GameEntity>() != null) continue; // other entities
                // The hits array comes back unsorted, so the nearest wall is picked by comparing
                // distances.
                if (!soonest || h.distance < wall.distance) { wall = h; soonest = true; }
            }
            return soonest;
        }

        private void Lodge(RaycastHit hit, Vector3 along)
        {
            // The lunge pose ends without the flag passed on the other EndLunge calls.
            SpearHandFX.EndLunge(hand, false);
            var fakes = ThingArms.FakesOf(hand);
            // The hold comes from the hand's entry in ThingArms' fakes array; if there is none,
            // the run ends without lodging.
            if (fakes == null || hand.id < 0 || hand.id >= fakes.Length || fakes[hand.id] == null)
            { Finish("no hold for that hand"); return; }

            // A stand-in trident sits short of the wall, the hand grabs a hold beside it.
            lodged = new GameObject("Trident_Lodged");
            lodged.layer = LayerMask.NameToLayer("Ignore Raycast");
            var q = Quaternion.LookRotation(along);
            const float flyTime = 1.4f;
            lodged.transform.SetPositionAndRotation(hit.point - along * (flyTime - 0.35f), q);
            var body = Trident.Body(2.8f, lodged.transform, lodged.layer, tier != null && tier.key == "spear_trident_plain" ? Trident.PlainMat : null);
            lodgedBody = body.transform;
            var soft = lodged.AddComponent<UT_SoftParent>();
            try { soft.Initialize(hit.collider.transform); } catch { }
            // Saved so Leave can place the stuck spear at the exact hit and Release can aim the
            // pull-out effect.
            wallNormal = hit.normal; wallPoint = hit.point; wallAlong = along; wallCollider = hit.collider.transform;

            // The hold goes 0.25 further back, 1.3 units short of the wall.
            var at = lodged.transform.position - along * 0.25f; // a little back from the trident
            hold = fakes[hand.id];
            var hits = ThingArms.HitsOf(hand);
            var poss = ThingArms.PossOf(hand);
            if (hits != null) hits[hand.id] = hit.collider.transform;
            // The hand's hit transform and local point are written into ThingArms' per-hand arrays
            // so the grip is tied to the wall collider.
            if (poss != null) poss[hand.id] = hit.collider.transform.InverseTransformPoint(at);
            hold.transform.position = at;
            hold.transform.rotation = Quaternion.identity;
            hold.gameObject.SetActive(true);
            var cam = pl.cam != null ? pl.cam.transform : null;
            // The grip hand starts where the hand model is now in camera space, or the hold point
            // if there is no model; with no camera it gets no start point.
            grip = PickaxeGripHand.Create(hand, hold.transform, cam != null ? cam.InverseTransformPoint(hand.handModel != null ? hand.handModel.position : at) : (Vector3?)null);
            try
            {
                // Velocity is zeroed before grabbing so the dash's speed does not carry through
                // the hold.
                Vel(pl) = Vector3.zero;
                hand.GrabHold(hold.transform, at, null);
                hand.lockHand = true; // held without the button until released
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[drowned] riptide grab: " + ex.Message); }

            lodgedAt = Time.time;
            // The swirl objects are hidden, not destroyed; Finish destroys them with the run.
            foreach (var sw in swirls) if (sw != null) sw.gameObject.SetActive(false);
            Trident.Play(Trident.Impact, hit.point, 1f, 1f);
            if (Drowned.SplashSound.Length != 0) Trident.Play(Drowned.SplashSound, hit.point, 0.4f, 1f + (UnityEngine.Random.value - UnityEngine.Random.value) * 0.4f);
            if (Drowned.Splash.Length != 0)
                for (int i = 0; i < 12; i++)
                    MCParticles.Sprite(Drowned.Splash, hit.point + hit.normal * 0.2f + UnityEngine.Random.insideUnitSphere * 0.3f, (UnityEngine.Random.insideUnitSphere * 0.08f + hit.normal * 0.06f) * 1.25f, 0.7f, 0.98f, UnityEngine.Random.Range(8, 14), 0.05f, Color.white); // impact burst at the wall
            CL_CameraControl.Shake?.Invoke(0.03f);
            Plugin.Log.LogInfo($"[drowned] Riptide: into {hit.collider.name}, holding on");
        }

        private void Lodged()
        {
            bool holding = false;
            // Holding means the hand's current handhold is this run's hold and it is in grip
            // state; any other state counts as let go.
            try { holding = hand.handhold != null && hand.handhold == hold && hand.interactState == ENT_Player.InteractType.grip; } catch { }
            if (!holding) { Release("the hold is gone", byGame: true); return; }
            // After 3 s the hold works loose even if nothing else let go.
            if (Time.time - lodgedAt > HoldTime) Release("worked loose", false);
        }

        /// <summary>
        /// Ends a lodged hold and pulls the trident back out of the wall; byGame means the game
        /// already let go.
        /// </summary>
        internal void Release(string why, bool byGame = false)
        {
            // When the game released the grip, the hand is dropped only if it still holds this
            // run's hold, so a newer grip is left alone.
            try { hand.lockHand = false; if (!byGame || hand.handhold == hold) hand.DropHand(true); } catch { }
            var hits = ThingArms.HitsOf(hand);
            if (hits != null && hand.id >= 0 && hand.id < hits.Length) hits[hand.id] = null;
            if (hold != null) hold.gameObject.SetActive(false);
            if (grip != null) Destroy(grip.gameObject);
            grip = null;
            if (lodged != null && lodgedBody != null)
                try { SpearPullFX.Begin(hand, lodgedBody, lodged.transform, wallNormal, null); }
                catch (Exception ex) { Plugin.Log.LogWarning("[drowned] riptide pull: " + ex.Message); }
            if (lodged != null) Destroy(lodged);
            lodged = null;
            Finish(why);
        }

        // The grip lets go and the trident is left where it sticks, as a stuck spear.
        internal void Leave(string why, bool jumped)
        {
            // Cleared first so a later jump postfix does not call Leave again.
            leaving = false;
            try { hand.lockHand = false; if (!jumped && hand.handhold == hold) hand.DropHand(true); } catch { }
            var hits = ThingArms.HitsOf(hand);
            if (hits != null && hand.id >= 0 && hand.id < hits.Length) hits[hand.id] = null;
            if (hold != null) hold.gameObject.SetActive(false);
            if (grip != null) Destroy(grip.gameObject);
            grip = null;

            // Falls back to the plain trident tier when the run has none.
            var tierK = tier ?? MinerSpear.TierByKey("spear_trident");
            var tgo = tierK != null ? MinerSpear.StuckOf(tierK) : null;
            if (tgo != null && item != null)
            {
                var flight = new GameObject("riptide_claim").AddComponent<SpearFlight>();
                // The claim carries a clone of the held item, so the stuck spear can be picked up
                // as the same item.
                flight.item = item.GetClone(null, false); flight.tierKey = tierK.key;
                GameObject t = null;
                // Claiming and QuietStuck are set only around Instantiate so the new stuck spear
                // can read them when it is created; Claiming is cleared in finally even if that
                // throws.
                MinerSpear.Claiming = flight;
                Trident.QuietStuck = true;
                try { t = UnityEngine.Object.Instantiate(tgo, wallPoint, Quaternion.LookRotation(wallAlong)); }
                catch (Exception ex) { Plugin.Log.LogWarning("[drowned] riptide leave: " + ex.Message); }
                finally { MinerSpear.Claiming = null; UnityEngine.Object.Destroy(flight.gameObject); }

                if (t != null)
                {
                    t.SetActive(true);
                    var sp = t.GetComponent<UT_SoftParent>();
                    if (sp != null && wallCollider != null) try { sp.Initialize(wallCollider); } catch { }
                    // The held item is discarded only once the stuck spear exists; if it failed,
                    // the trident stays in the hand.
                    MinerInv.Discard(item);
                    item = null; // nothing left of it in the hand
                }
                else Trident.QuietStuck = false;
            }
            if (lodged != null) Destroy(lodged);
            lodged = null;
            Finish(why);
        }

        private void Swirl(Vector3 eye, float t)
        {
            // spin is in degrees; flow counts texture repeats, DashSpeed / (7 / 3) ≈ 11.1 per
            // second at the default speed.
            spin += Time.deltaTime * TubeTurn;
            flow += Time.deltaTime * DashSpeed / (TubeLength / TubeRepeat);
            // Fades in over LookSlow (0.1 s), stays full until DashTime, then fades to 0 over
            // BlendBack: with defaults full from 0.1 s to 0.45 s, gone at 0.75 s.
            float fade = Mathf.Clamp01(t / (LookSlow)) * Mathf.Clamp01(1f - (t - DashTime) / BlendBack);
            if (mat != null)
            {
                mat.color = new Color(1, 1, 1, fade * TubeAlpha);
                // Only the fractional part is used, so the offset stays within one repeat however
                // long flow grows.
                mat.mainTextureOffset = new Vector2(0, -(flow % 1f)); // flow shows through the holes
            }
            // Centred 3 ahead, the 7-long tube runs from 0.5 behind the eye to 6.5 ahead, so the
            // view sits inside it.
            Vector3 target = eye + dir * 3f;
            foreach (var sw in swirls)
            {
                sw.position = target;
                sw.rotation = Quaternion.LookRotation(dir) * Quaternion.Euler(0, 0, spin);
            }
            // Bubbles keep coming until 0.2 s after the dash, at most one every 0.03 s.
            if (t < DashTime + 0.2f && Time.time >= nextBubble)
            {
                nextBubble = Time.time + 0.03f;
                // A random point on a ring of radius 2 × 0.35 = 0.7 across the dash direction,
                // placed 0.4 behind the eye and drifting backward.
                Vector3 p = Quaternion.LookRotation(dir) * ((Vector3)UnityEngine.Random.insideUnitCircle.normalized * (TubeRadius * 0.35f));
                Trident.BubbleAt(eye + p - dir * 0.4f, -dir * 0.0625f);
            }
        }

        /// <summary>
        /// The single exit for every path; clears Active only if it still points here, then
        /// destroys the run's object.
        /// </summary>
        private void Finish(string why)
        {
            if (lodged != null)
            {
                try { hand.lockHand = false; } catch { }
                if (grip != null) Destroy(grip.gameObject);
                Destroy(lodged);
                lodged = null;
            }
            Plugin.Log.LogInfo($"[drowned] Riptide over: {why} ({Time.time - started:0.##} s)");
            // A newer run may already be Active when an old one finishes, so only a match is
            // cleared.
            if (Active == this) Active = null;
            Destroy(gameObject);
        }

        /// <summary>
        /// Covers destruction by any route, including Finish; the per-run material clone is freed
        /// only here.
        /// </summary>
        private void OnDestroy()
        {
            if (Active == this) Active = null;
            if (lodged != null)
            {
                try { hand.lockHand = false; } catch { }
                Destroy(lodged);
            }
            if (grip != null) Destroy(grip.gameObject);
            if (mat != null) Destroy(mat);
        }

        [HarmonyPatch(typeof(CL_GameManager), "InitializeCommands")]
        private static class Command
        {
            private static void Postfix()
            {
                try
                {
                    // hnr-riptide [speed] [seconds]: each argument is parsed in invariant culture,
                    // negatives become 0, and a missing or unparsable argument keeps its old
                    // value.
                    CommandConsole.AddCommand("hnr-riptide", (args) =>
                    {
                        var ci = CultureInfo.InvariantCulture;
                        if (args != null && args.Length > 0 && float.TryParse(args[0], NumberStyles.Float, ci, out float a)) DashSpeed = Mathf.Max(0f, a);
                        if (args != null && args.Length > 1 && float.TryParse(args[1], NumberStyles.Float, ci, out float b)) DashTime = Mathf.Max(0f, b);
                        // The current values are printed after every call, even with no arguments.
                        CommandConsole.Log($"Riptide: speed {DashSpeed:0.#}, {DashTime:0.##} s");
                    }, true);
                }
                catch (Exception ex) { Plugin.Log.LogWarning("[drowned] console: " + ex.Message); }
            }
        }
    }
}
