/*
 * Turns the local player, when he is Cuprum, into a copper body counted as up to eight hearts, the
 * top one possibly a part-heart of thirds; the thirds are cached in a static field and mirrored to
 * a game flag. Harmony patches send damage, healing, item use, walking, climbing and jumping
 * through it: hits take whole hearts, healing and ingested items are refused, and using copper
 * starts the `Absorb` coroutine, which animates the item and then calls `Take`. `Tick` wears a
 * third away every half minute above the floor. `DrawHud`, called each frame, compares hearts and
 * thirds with the last frame it drew to start loss, gain, crack and shard animations. `Settle`
 * clears those caches so the flag is read afresh and the HUD starts over.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;

namespace HerobrineNotRemoved
{
    // Cuprum's body: eight hearts, each kept as whole hearts plus up to two thirds of the
    // next. Healing, food and potions do nothing for him; copper nuggets and ingots put
    // hearts back. Left alone he wears down a third at a time, never below `WearFloor`.
    // Speed, climbing and jump height follow how many hearts he has.
    internal static class CuprumBody
    {
        /// <summary>
        /// Slot count for the HUD arrays and the cap that `HeartsOf`, `SetHearts` and `Take` clamp
        /// to.
        /// </summary>
        internal const int Hearts = 8;

        // An ingot gives three hearts; a nugget gives a third.
        private const int IngotHearts = 3;

        // Seconds between two thirds worn away.
        private const float WearEvery = 30f;

        // At or below this many hearts he stops wearing down.
        internal const int WearFloor = 3;

        // The range of health points over which speed and jump are scaled.
        private const float Low = 8f, High = 16f;
        /// <summary>
        /// Walk and climb multiplier from fewest to most hearts; `Move` lerps between these two.
        /// </summary>
        private const float MoveLow = .75f, MoveHigh = 1.5f;
        /// <summary>
        /// Jump multiplier range, lerped by `Jump` over the same span of health points.
        /// </summary>
        private const float JumpLow = .75f, JumpHigh = 1.3f;

        /// <summary>
        /// Read-only effect entries; the icon path begins one folder up from wherever it is
        /// resolved.
        /// </summary>
        internal static readonly MCEffect SoulOfCopper = new MCEffect
        {
            id = "soul_of_copper",
            name = "Soul of Copper",
            about = new[] { "Bright, he flies. Green, he fades.", "Only copper makes him whole." },
            iconFile = Path.Combine ("..", "hnr", "characters", "cuprum", "effect_soul_of_copper.png"),
            harmful = false
        };

        /// <summary>
        /// Marked harmful, unlike the other entry.
        /// </summary>
        internal static readonly MCEffect Oxidizing = new MCEffect
        {
            id = "oxidizing",
            name = "Oxidizing",
            about = new[] { "In a race against time." },
            iconFile = Path.Combine ("..", "hnr", "characters", "cuprum", "effect_oxidizing.png"),
            harmful = true
        };

        /// <summary>
        /// Cached part-heart in thirds (0 to 2); -1 means not yet read from the game flag, which
        /// `Thirds` does on first use.
        /// </summary>
        private static int thirds = -1;
        /// <summary>
        /// Seconds gathered towards the next worn third; carried over by subtraction, so a long
        /// frame is not lost.
        /// </summary>
        private static float wear;
        /// <summary>
        /// True while an `Absorb` coroutine runs, so `AbsorbPatch` refuses to start a second one.
        /// </summary>
        private static bool absorbing;

        // ----------------------------------------------------------------- the hearts

        internal static bool Is (ENT_Player pl)
            => pl != null && pl == ENT_Player.playerObject && CuprumOxide.Is (pl);

        // What one point of health is worth: `maxHealth` spread over 20 points.
        private static float Point (ENT_Player pl) => pl.maxHealth / 20f;

        /// <summary>
        /// Health per half-heart such that eight hearts fill `maxHealth`: with a `maxHealth` of 20
        /// this is 1.25, and a heart is 2.5.
        /// </summary>
        private static float Own (ENT_Player pl) => pl.maxHealth / High;

        /// <summary>
        /// Rounds health points to the nearest heart, so a part-heart on top counts as one whole
        /// heart here; 7 points gives floor(3.5 + .5) = 4.
        /// </summary>
        internal static int HeartsOf (ENT_Player pl)
            => Mathf.Clamp (Mathf.FloorToInt (MCSurvival.HealthPoints (pl) / 2f + .5f), 0, Hearts);

        /// <summary>
        /// Writes health straight from a heart count, dropping any fraction: 3 hearts with
        /// `maxHealth` 100 gives 3 × 2 × 6.25 = 37.5.
        /// </summary>
        private static void SetHearts (ENT_Player pl, int n)
            => pl.health = Mathf.Clamp (n, 0, Hearts) * 2f * Own (pl);

        /// <summary>
        /// Voice clips are preloaded before any refusal or step sound can be asked for.
        /// </summary>
        internal static void Settle (ENT_Player pl)
        {
            CuprumVoice.Preload ();

            // Forcing the cache to -1 makes the next `Thirds` read come from the saved flag.
            thirds = -1;
            // Also resets the HUD, so the next `DrawHud` takes the present hearts as its start and
            // plays no gain or loss.
            lastHearts = -1;
            wear = 0f;
            // A living Cuprum is snapped to whole hearts, never fewer than one.
            if (Is (pl) && !pl.dead && pl.maxHealth > 0f)
                SetHearts (pl, Mathf.Max (1, HeartsOf (pl)));
        }

        // Speed and jumping follow the hearts.
        private static float Whole (ENT_Player pl)
            => Mathf.Clamp01 ((MCSurvival.HealthPoints (pl) - Low) / (High - Low));

        /// <summary>
        /// With 12 points, `Whole` is (12 − 8) / 8 = .5, so this gives 1.125; 8 points or fewer
        /// give .75, 16 or more give 1.5.
        /// </summary>
        internal static float Move (ENT_Player pl) => Mathf.Lerp (MoveLow, MoveHigh, Whole (pl));

        /// <summary>
        /// Same fraction as `Move`: 12 points gives .75 + .55 × .5 = 1.025.
        /// </summary>
        internal static float Jump (ENT_Player pl) => Mathf.Lerp (JumpLow, JumpHigh, Whole (pl));

        // ------------------------------------------------------------------- the thirds

        // Kept as a game flag so it survives a level change.
        private const string ThirdsFlag = "hnr_cuprum_thirds";

        /// <summary>
        /// The setter clamps to 0 to 2 and writes the flag each time; the getter reads the flag
        /// only while the cache is -1.
        /// </summary>
        internal static int Thirds
        {
            get
            {
                // First read after start or `Settle`.
                if (thirds < 0)
                {
                    // Set before the read so a thrown exception still leaves 0 rather than -1.
                    thirds = 0;
                    try
                    {
                        // A missing flag or unparsable data leaves 0, since `TryParse` writes 0
                        // when it fails.
                        int.TryParse (CL_GameManager.GetGameFlag (ThirdsFlag)?.data, out thirds);
                    }
                    catch
                    {
                    }

                    // A stored value outside 0 to 2 is pulled back into range.
                    thirds = Mathf.Clamp (thirds, 0, 2);
                }

                return thirds;
            }
            private set
            {
                // The cache is updated even if saving the flag throws.
                thirds = Mathf.Clamp (value, 0, 2);
                try
                {
                    CL_GameManager.SetGameFlag (ThirdsFlag, true, thirds.ToString (), false, false);
                }
                catch
                {
                }
            }
        }

        // ---------------------------------------------------- what the copper puts back

        // An ingot adds whole hearts (one less when a part-heart is already showing); a
        // nugget starts or grows a part-heart. Nothing goes above eight.
        internal static void Take (ENT_Player pl, bool ingot)
        {
            // Only a living Cuprum takes copper.
            if (!Is (pl) || pl.dead)
                return;
            // `h` already includes a part-heart, which is why the ingot case adds one less when
            // `t` is above zero.
            int h = HeartsOf (pl);
            int t = Thirds;
            if (ingot)
            {
                // With 3 whole hearts and 1/3 (`h` = 4, `t` = 1), an ingot makes `h` 6 and clears
                // `t`: six whole hearts, the third dropped.
                int add = t > 0 ? IngotHearts - 1 : IngotHearts;

                h += add;
                t = 0;
            }
            else if (t == 0)
            {
                // A nugget with no part-heart opens a new heart slot at one third.
                h += 1;
                t = 1;
            }
            else if (++t >= IngotHearts)
            {
                // Third third: the part-heart is already counted in `h`, so clearing `t` makes it
                // whole without raising `h`.
                t = 0;
            }

            // At exactly eight a part-heart may remain as the eighth heart; only overflow clears
            // it. `h` = 8, `t` = 2 plus a nugget reaches 8 whole.
            if (h >= Hearts)
            {
                if (h > Hearts)
                    t = 0;

                h = Hearts;
            }

            // Thirds are written before health so `CuprumOxide.Sync` sees both new values.
            Thirds = t;
            SetHearts (pl, h);
            CuprumOxide.Sync (pl);
        }

        /// <summary>
        /// Eight hearts with a part-heart still counts as not full, so a nugget can still be taken.
        /// </summary>
        internal static bool Full (ENT_Player pl) => HeartsOf (pl) >= Hearts && Thirds == 0;

        // Everything back at once.
        internal static void Restore (ENT_Player pl)
        {
            if (!Is (pl) || pl.dead)
                return;

            Thirds = 0;
            // Resets thirds first so eight hearts are all whole.
            SetHearts (pl, Hearts);
            CuprumOxide.Sync (pl);
        }

        // A totem's save: at least half the hearts back, as whole hearts. More than half is
        // kept as it is, part-heart and all.
        internal static void HealHalf (ENT_Player pl)
        {
            // A part-heart is counted in `HeartsOf`, so it is taken off to count whole hearts.
            if (!Is (pl) || pl.dead || HeartsOf (pl) - (Thirds > 0 ? 1 : 0) >= Hearts / 2)
                return;

            // Raises to exactly four whole hearts and drops any part-heart; with 2 whole plus 2/3,
            // `HeartsOf` is 3, minus 1 is 2, so this runs.
            Thirds = 0;
            SetHearts (pl, Hearts / 2);
            CuprumOxide.Sync (pl);
        }

        // Oxidizing: every `WearEvery` seconds a third comes off.
        internal static void Tick (ENT_Player pl, float dt)
        {
            // Also skips a zero `maxHealth`, for which health cannot be rebuilt from hearts.
            if (!Is (pl) || pl.dead || pl.maxHealth <= 0f)
                return;

            int h = HeartsOf (pl);
            int t = Thirds;
            // At the floor, counting a part-heart as a heart, wear stops and the timer restarts,
            // so climbing back above waits a full 30 s.
            if (h <= WearFloor)
            {
                wear = 0f;
                return;
            }

            // Scaled seconds, so a paused game does not wear him down.
            wear += dt;
            if (wear < WearEvery)
                return;

            // One third per call at most; a leftover above 30 s triggers another on the next call.
            wear -= WearEvery;
            // A whole top heart becomes a 2/3 part-heart; `h` stays, as `HeartsOf` still counts
            // it. Three steps, 90 s, take one heart.
            if (t == 0)
                t = 2;
            else if (t == 2)
                t = 1;
            else
            {
                // The last third goes, and with it the heart. From 4 hearts with `t` = 1 this
                // leaves 3 and stops at the floor.
                t = 0;
                h--;
            }

            Thirds = t;
            SetHearts (pl, h);
            CuprumOxide.Sync (pl);
            Play ("crunch", 6, .22f, .55f, .65f);
            Plugin.Log.LogInfo ($"[cuprum] worn: {h} hearts, the last {(t == 0 ? "whole" : t + "/3")}");
        }

        // --------------------------------------- food and potions refused

        private static bool Allow (HandItem hi)
        {
            // Only the local player is checked, whatever item is being used.
            var pl = ENT_Player.playerObject;
            if (!Is (pl))
                return true;

            // Returning false here makes the calling prefix skip the item's own `Use`.
            CuprumVoice.Refuse (pl.transform.position);
            return false;
        }

        // ------------------------------------------------------------- the eating, shown

        private static float Ease (float t) => t * t * (3f - 2f * t);

        // Squeeze the held item, burst it into bits, pull the bits into the palm, then take
        // it in.
        private static IEnumerator Absorb (ENT_Player pl, Item item, bool ingot, string id)
        {
            // Set at once so a second `Use` during the animation is refused.
            absorbing = true;
            MCHeldFX fx = null;
            try
            {
                // Missing effect component or a throw leaves `fx` null; the animation then runs
                // without squeeze, burst or regrowth.
                fx = item.GetHandItem ()?.GetComponentInChildren<MCHeldFX> (true);
            }
            catch
            {
            }

            Transform quad = fx?.QuadT;

            // The squeeze.
            float t = 0f;
            // Two crunches are played during the squeeze, at 0 s and at .24 s.
            int crunches = 0;
            while (t < .5f)
            {
                // Quits cleanly if he dies or the item leaves the hand mid-squeeze; nothing is
                // consumed and the flag is cleared.
                if (pl == null || pl.dead || MinerInv.HandHolding (item) < 0)
                {
                    if (fx != null)
                        fx.squeeze = fx.shake = 0f;

                    absorbing = false;
                    yield break;
                }

                // Squeeze rises along a smoothstep and shake grows quadratically from .015 to .075
                // over the half second.
                float g = t / .5f;
                if (fx != null)
                {
                    fx.squeeze = Ease (g);
                    fx.shake = .015f + .06f * g * g;
                }

                if (crunches < 2 && t >= crunches * .24f)
                {
                    Play ("crunch", 6, .55f, .75f + crunches * .1f, .85f + crunches * .1f);
                    crunches++;
                }

                t += Time.deltaTime;
                yield return null;
            }

            // With more left in the stack, the item is kept in hand and regrown.
            bool more = MinerInv.Count (item) > 1;

            Vector3 centre = Vector3.zero;
            // `span` is set only when `quad`, and so `fx`, exists, which keeps the later `fx.Side`
            // read reachable.
            Transform span = quad != null ? quad.parent : null;
            if (quad != null)
                centre = quad.localPosition;
            if (fx != null)
            {
                fx.squeeze = fx.shake = 0f;
                // The held item is hidden while its pieces fly, and shrunk to zero so it can
                // regrow.
                fx.hidden = true;
                fx.grow = 0f;
            }

            Play ("break", 4, .8f, .9f, 1.1f);

            // The burst, cut from the item's own icon.
            var bits = new List<(Transform t, Vector3 at, Vector3 vel, float spin)> ();
            if (span != null)
            {
                Texture2D icon = MCData.Icon (id);
                float side = fx.Side;
                var onHand = ((Component)quad).GetComponent<MeshRenderer> ();

                // Ingots burst into more pieces; the loop stops early when `Bit` has no sprite to
                // give.
                int n = ingot ? 16 : 10;
                for (int i = 0; i < n; i++)
                {
                    Sprite s = Bit (icon);
                    if (s == null)
                        break;

                    // Each piece takes the hand quad's layer and draws one sorting step above its
                    // renderer, so it shows in front of the hand.
                    var go = new GameObject ("CuprumBit") { layer = ((Component)quad).gameObject.layer };
                    go.transform.SetParent (span, false);
                    var sr = go.AddComponent<SpriteRenderer> ();
                    sr.sprite = s;
                    if (onHand != null)
                    {
                        sr.sortingLayerID = onHand.sortingLayerID;
                        sr.sortingOrder = onHand.sortingOrder + 1;
                    }

                    // Random direction with the vertical squashed to .8 and lifted .25, so the
                    // burst leans upward; speed 1.2 to 2.6 scaled by `Side`.
                    float ang = UnityEngine.Random.value * Mathf.PI * 2f;
                    Vector3 v = new Vector3 (
                        Mathf.Cos (ang), Mathf.Sin (ang) * .8f + .25f, 0f)
                        * side * UnityEngine.Random.Range (1.2f, 2.6f);

                    go.transform.localPosition = centre;
                    // Divides by the sprite's width so each piece ends up .14 to .24 of `Side`
                    // across, whatever the icon size.
                    go.transform.localScale = Vector3.one * side * UnityEngine.Random.Range (.14f, .24f) /
                                              Mathf.Max (.01f, s.bounds.size.x);
                    bits.Add ((go.transform, centre, v, UnityEngine.Random.Range (-720f, 720f)));
                }
            }

            // With more in the stack one is taken off now, so the regrowing item shows the new
            // count.
            if (more)
                Consume (item);

            t = 0f;
            // Holds where each piece stops, as the start of the pull into the palm.
            var out_ = new Vector3[bits.Count];
            while (t < .18f)
            {
                float dt = Time.deltaTime;
                for (int i = 0; i < bits.Count; i++)
                {
                    var b = bits[i];
                    if (b.t == null)
                        continue;

                    // Slowing as it goes, so a burst stops of itself instead of drifting off.
                    b.t.localPosition += b.vel * dt * (1f - t / .18f);

                    // Spin is in degrees per second, up to 720 either way.
                    b.t.localRotation *= Quaternion.Euler (0f, 0f, b.spin * dt);
                    out_[i] = b.t.localPosition;
                }

                t += dt;
                yield return null;
            }

            Play ("scrape", 3, .7f, 1f, 1.15f);
            // The palm sits .55 of `Side` below the item's centre.
            Vector3 palm = centre + new Vector3 (0f, -(fx != null ? fx.Side : 0f) * .55f, 0f);
            var scale0 = new Vector3[bits.Count];
            for (int i = 0; i < bits.Count; i++)
                if (bits[i].t != null)
                    scale0[i] = bits[i].t.localScale;

            // Pulled into the palm.
            t = 0f;
            while (t < .42f)
            {
                float f = t / .42f;
                float e = f * f;
                for (int i = 0; i < bits.Count; i++)
                {
                    var b = bits[i];
                    if (b.t == null)
                        continue;

                    // Staggered, so they do not all arrive at once.
                    float lag = (i % 4) * .06f;
                    float k = Mathf.Clamp01 ((f - lag) / (1f - lag));
                    float w = k * k;
                    b.t.localPosition = Vector3.Lerp (out_[i], palm, w);
                    // Shrinking to a quarter as each piece reaches the palm.
                    b.t.localScale = scale0[i] * Mathf.Lerp (1f, .25f, w);

                    b.t.localRotation *= Quaternion.Euler (0f, 0f, b.spin * 1.5f * Time.deltaTime);

                    // Tint runs above 1 in red and green, brightening pieces towards a warm colour
                    // as they arrive.
                    var sr = b.t.GetComponent<SpriteRenderer> ();
                    if (sr != null)
                        sr.color = Color.Lerp (Color.white, new Color (1.6f, 1.25f, .9f), e);
                }

                // Regrowth fills the last .35 s of the .42 s pull.
                if (more && fx != null && t >= .42f - .35f)
                {
                    // What is left of the stack grows back in with a small overshoot.
                    float g = (t - (.42f - .35f)) / .35f;
                    fx.hidden = false;
                    // Damped spring from 0: near g = .35 it peaks about 1.12 before settling to 1.
                    fx.grow = 1f - Mathf.Exp (-g * 6f) * Mathf.Cos (g * 9f);
                }

                t += Time.deltaTime;
                yield return null;
            }

            // Pieces are removed before the item is shown again or consumed.
            foreach (var b in bits)
                if (b.t != null)
                    UnityEngine.Object.Destroy (b.t.gameObject);

            if (fx != null & more)
            {
                fx.hidden = false;
                fx.grow = 1f;
            }

            // The last of a stack is consumed only now, after the animation, since it was still
            // held.
            if (!more)
                Consume (item);

            Play ("settle", 1, .5f, .9f, 1f);
            // Hearts are only put back once the animation finishes; if he died meanwhile `Take`
            // does nothing.
            int wasHearts = HeartsOf (pl);
            int wasThirds = Thirds;
            Take (pl, ingot);
            Plugin.Log.LogInfo ($"[cuprum] took in a {id}: {wasHearts} hearts +{wasThirds}/3 -> {HeartsOf (pl)} +{Thirds}/3");
            absorbing = false;
        }

        /// <summary>
        /// Takes one off the stack; the last one is discarded and the inventory rebuilt.
        /// </summary>
        private static void Consume (Item it)
        {
            // Failures are logged, not thrown, so the coroutine still reaches `Take` and clears
            // `absorbing`.
            try
            {
                if (it == null || it.hasBeenDestroyed)
                    return;

                // Reading the count before changing it: a stack of 1 gives 0, which discards the
                // item and rebuilds the inventory.
                int left = MinerInv.Count (it) - 1;
                if (left <= 0)
                {
                    MinerInv.Discard (it);
                    MinerInv.Rebuild ();
                    MinerInv.Sync ();
                }
                else
                    MCItems.SetCount (it, left);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning ("[cuprum] consume: " + e.Message);
            }
        }

        /// <summary>
        /// Up to twelve sprites cut per icon texture, built once and reused by every burst.
        /// </summary>
        private static readonly Dictionary<Texture2D, List<Sprite>> bitsOf = new Dictionary<Texture2D, List<Sprite>> ();

        /// A small square cut from an icon, taken over its opaque part where it can be read.
        private static Sprite Bit (Texture2D icon)
        {
            if (icon == null)
                return null;

            if (!bitsOf.TryGetValue (icon, out var made))
            {
                made = new List<Sprite> ();
                // Bits are a fifth of the icon's width, at least 2 px: a 16 px icon gives 3 px
                // squares.
                int size = Mathf.Max (2, icon.width / 5);
                var px = icon.isReadable ? icon.GetPixels32 () : null;
                // At most 200 tries; on a mostly transparent icon fewer than twelve, or none, may
                // be found.
                for (int tries = 0; tries < 200 && made.Count < 12; tries++)
                {
                    int x = UnityEngine.Random.Range (0, icon.width - size);
                    int y = UnityEngine.Random.Range (0, icon.height - size);
                    // Rejects a square whose centre pixel is under half opaque; an unreadable
                    // texture cannot be checked, so any square is kept.
                    if (px != null && px[(y + size / 2) * icon.width + x + size / 2].a < 128)
                        continue;

                    // Pixels-per-unit equal to the side makes each sprite one unit wide.
                    made.Add (Sprite.Create (icon, new Rect (x, y, size, size), new Vector2 (.5f, .5f), size));
                }

                bitsOf[icon] = made;
            }

            return made.Count > 0 ? made[UnityEngine.Random.Range (0, made.Count)] : null;
        }

        // --------------------------------------------------------------------- the sound

        private static readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip> ();
        private static bool loading;

        internal static void LoadSounds ()
        {
            if (loading || Plugin.Instance == null)
                return;

            // Set before the folder check, so a missing folder is looked for only once; with no
            // plugin instance yet the flag stays clear and a later call retries.
            loading = true;
            string dir = Path.Combine (HNRMenu.Dir, "characters", "cuprum", "sounds");
            if (!Directory.Exists (dir))
                return;

            // Clips load asynchronously; until they arrive `Play` finds nothing and stays silent.
            foreach (var f in Directory.GetFiles (dir, "*.ogg"))
                Plugin.Instance.StartCoroutine (LoadClip (f));
        }

        private static IEnumerator LoadClip (string path)
        {
            using UnityWebRequest www = UnityWebRequestMultimedia.GetAudioClip ("file://" + path, AudioType.OGGVORBIS);
            yield return www.SendWebRequest ();
            // Stored under the file name without extension, such as a numbered variant that `Play`
            // asks for.
            if (www.result == UnityWebRequest.Result.Success)
                clips[Path.GetFileNameWithoutExtension (path)] = HnrClip.Named (www);
        }

        // ------------------------------------------------------------- the takeable ones

        internal static bool IsCopper (Item it)
        {
            string id = it != null ? MCItems.IdOf (it) : null;
            return id == "copper_nugget" || id == "copper_ingot";
        }

        internal static AudioClip Sound (string name, int variants)
        {
            LoadSounds ();
            // Picks variant 1 to `variants` at random, since the upper bound is exclusive, and
            // falls back to variant 1 when that one isn't loaded.
            return clips.TryGetValue (name + UnityEngine.Random.Range (1, variants + 1), out var c)
                   || clips.TryGetValue (name + "1", out c)
                ? c
                : null;
        }

        /// <summary>
        /// Same lookup as `Sound`; with no clip it returns quietly.
        /// </summary>
        private static void Play (string name, int variants, float vol, float pitchMin, float pitchMax)
        {
            LoadSounds ();
            if (!clips.TryGetValue (name + UnityEngine.Random.Range (1, variants + 1), out var c)
                && !clips.TryGetValue (name + "1", out c))
                return;

            var go = new GameObject ("CuprumSound");
            var src = go.AddComponent<AudioSource> ();
            // Fully 2D, so it is heard the same wherever the throwaway object is.
            src.spatialBlend = 0f;
            src.pitch = UnityEngine.Random.Range (pitchMin, pitchMax);
            if (AudioManager.instance != null)
                src.outputAudioMixerGroup = AudioManager.instance.gameMixer;

            SafeAudio.OneShot (src, c, vol);
            // Lasts the clip's length divided by pitch plus .2 s: a 1 s clip at pitch .5 lives 2.2
            // s.
            UnityEngine.Object.Destroy (go, c.length / Mathf.Max (.1f, src.pitch) + .2f);
        }

        // ------------------------------------------------------------------- the hud

        // What changed since the last frame drawn; `-1` means nothing drawn yet.
        private static int lastHearts = -1;
        /// <summary>
        /// Part-heart thirds as of the last frame drawn, compared with the current value to pick an
        /// animation.
        /// </summary>
        private static int lastThirds;
        /// <summary>
        /// Per-slot times a heart was lost or will appear; -9 means long ago, so no animation is
        /// running.
        /// </summary>
        private static readonly float[] lostAt = new float[Hearts];
        private static readonly float[] gainedAt = new float[Hearts];

        // A heart completed from thirds, shown by its shards closing in.
        private static readonly bool[] fused = new bool[Hearts];
        /// <summary>
        /// Per-shard times a shard began flying in or falling off, indexed 0 to 2 within the
        /// part-heart.
        /// </summary>
        private static readonly float[] shardIn = new float[3], shardOut = new float[3];
        /// <summary>
        /// When a whole heart last cracked into thirds; drives how far apart the shards sit.
        /// </summary>
        private static float crackAt = -9f;
        /// <summary>
        /// When the part-heart pulse starts, set after a shard arrives.
        /// </summary>
        private static float partPulse = -9f;
        /// <summary>
        /// Slot index of the heart being shown as shards.
        /// </summary>
        private static int brokenAt;

        /// <summary>
        /// Textures loaded once; the `Tried` flags stop a failed load from being retried every
        /// frame.
        /// </summary>
        private static Texture2D blink, empty;
        private static bool blinkTried, emptyTried;

        private const float Flash = .3f, Shrink = .2f, Pop = .4f, Pulse = .25f, Spread = .7f, FlyIn = .28f;
        private const float Fall = .5f, Close = .14f, FuseFlash = .1f;
        private const float Crack = .15f;

        /// <summary>
        /// Vertical offset per slot, 0 or 1 px, shared by the empty slots, shards and hearts.
        /// </summary>
        private static readonly int[] shake = new int[Hearts];

        // Where each of the three shards of a heart moves.
        private static readonly Vector2[] shardDir =
        {
            new Vector2 (0f, 1f), new Vector2 (-.85f, -.5f), new Vector2 (.85f, -.5f)
        };

        /// <summary>
        /// Must be called every frame it should show; all the change detection works by comparing
        /// with the previous call.
        /// </summary>
        internal static void DrawHud (ENT_Player pl, float cx, float y0)
        {
            int h = HeartsOf (pl);
            // A zero-heart body shows no part-heart.
            int t = h > 0 ? Thirds : 0;
            int display = t > 0 ? h - 1 : h; // whole hearts, without the one being built

            float now = Time.unscaledTime;
            // First frame after `Settle`: the current state becomes the baseline and every timer
            // is cleared.
            if (lastHearts < 0)
            {
                lastHearts = display;
                lastThirds = t;
                for (int i = 0; i < Hearts; i++)
                {
                    lostAt[i] = gainedAt[i] = -9f;
                    fused[i] = false;
                }
                for (int i = 0; i < 3; i++)
                    shardIn[i] = shardOut[i] = -9f;
            }

            // A whole heart turned into thirds: thirds went from 0 to some, and one fewer whole
            // heart shows. This is a crack, not a loss.
            bool built = lastThirds == 0 && t > 0 && display == lastHearts - 1;
            // The part-heart has gone, either completed or worn or struck away.
            bool whole = lastThirds > 0 && t == 0;
            // Excludes the crack case, which drops one whole heart but keeps its slot as shards.
            if (display < lastHearts && !built)
            {
                // Hearts lost.
                for (int i = display; i < lastHearts; i++)
                {
                    lostAt[i] = now;
                    gainedAt[i] = -9f;
                }
            }
            else if (display > lastHearts)
            {
                // Hearts gained, one after another.
                bool fromParts = lastThirds > 0;
                for (int i = lastHearts; i < display; i++)
                {
                    fused[i] = fromParts && i == lastHearts;
                    // A fused heart is timed to finish .18 s from now; with `lastHearts` 3 and
                    // `display` 6 after an ingot, slots 3, 4, 5 appear at +.18, +.24, +.30 s.
                    gainedAt[i] = now + (i - lastHearts - (fromParts ? 1 : 0)) * .06f
                                      + (fromParts ? FlyIn - .04f : 0f);
                    lostAt[i] = -9f;
                }
            }

            if (built)
            {
                // A whole heart broke into thirds.
                crackAt = now;
                // The cracked heart's slot is the first not shown whole.
                brokenAt = display;
                for (int i = 0; i < 3; i++)
                    shardIn[i] = -9f;
                // Shards the new thirds no longer cover fall off: going to 2/3 drops shard 2.
                for (int i = t; i < 3; i++)
                    shardOut[i] = now;
            }
            else if (whole && display <= lastHearts)
            {
                // The thirds fall away.
                for (int i = 0; i < lastThirds; i++)
                    shardOut[i] = now;
                // Shards fall at the slot the part-heart sat in, one past the old whole hearts.
                brokenAt = lastHearts;
            }
            else if (t > lastThirds && !whole)
            {
                // A nugget: a shard flies in.
                for (int i = lastThirds; i < t; i++)
                {
                    shardIn[i] = now;
                    shardOut[i] = -9f;
                }

                brokenAt = display;
                // The part-heart pulses once the incoming shard has landed.
                partPulse = now + FlyIn;
            } else if (t < lastThirds && t > 0)
            {
                // A third worn off.
                for (int i = t; i < lastThirds; i++)
                    shardOut[i] = now;

                // Keeps the shard drawing at the part-heart's slot.
                brokenAt = display;
            }

            lastHearts = display;
            lastThirds = t;

            bool parts = t > 0;
            // True while any shard is still falling, so the broken slot keeps its own drawing even
            // after the part-heart is gone.
            bool takingAway = false;

            for (int i = 0; i < 3; i++)
                if (now - shardOut[i] < Fall)
                    takingAway = true;

            if (blink == null && !blinkTried)
            {
                blinkTried = true;
                blink = MinerPickaxe.Load (Path.Combine (HNRMenu.Dir, "characters", "cuprum", "heart_blink.png"));
            }

            if (empty == null && !emptyTried)
            {
                emptyTried = true;
                empty = MinerPickaxe.Load (Path.Combine (HNRMenu.Dir, "characters", "cuprum", "heart_empty.png"));
            }

            // Eight slots 8 px apart, each drawn 9 px wide, span 65 px; starting 32.5 px left of
            // `cx` centres them.
            float x0 = cx - 32.5f;
            // Changes 20 times a second, so the shake steps rather than jitters every frame.
            int seed = Mathf.FloorToInt (now * 20f) * 312871;

            // The hearts only shake when he is low.
            bool shortOf = h <= 2;
            for (int i = 0; i < Hearts; i++)
            {
                shake[i] = shortOf ? ShakeBit (seed, i) : 0;

                // The slot of the broken heart gets its empty drawn below, with the shards.
                if (!(parts | takingAway) || i != brokenAt)
                    Draw (empty, x0 + i * 8f, y0 + shake[i], 1f, Vector2.zero, 1f);
            }

            if (parts || takingAway)
            {
                // `brokenAt` is clamped before indexing `shake`, keeping it inside the array.
                float bx = x0 + brokenAt * 8f, by = y0 + shake[Mathf.Clamp (brokenAt, 0, Hearts - 1)];
                // A .25 s sine swell up to 1.18 after a shard lands; outside that window the scale
                // is 1.
                float pulse = now - partPulse, grow = pulse >= 0f && pulse < Pulse
                    ? 1f + .18f * Mathf.Sin (pulse / Pulse * Mathf.PI)
                    : 1f;
                // Shards spread to .7 px apart over .15 s after a crack; before any crack,
                // `crackAt` of -9 leaves them fully spread.
                float apart = Spread * Mathf.Clamp01 ((now - crackAt) / Crack);

                Draw (empty, bx, by, parts ? grow : 1f, Vector2.zero, 1f);
                for (int i = 0; i < 3; i++)
                {
                    var tex = CuprumOxide.Shard (brokenAt, i);
                    if (i < t)
                    {
                        float f = (now - shardIn[i]) / FlyIn;
                        // Ease-out: a shard starts 6 px out along its direction and fades in as it
                        // settles.
                        float e = f >= 1f ? 1f : 1f - (1f - f) * (1f - f);
                        Draw (tex, bx, by, grow, shardDir[i] * (apart + 6f * (1f - e)), e);
                    }
                    else if (now - shardOut[i] < Fall)
                    {
                        float f = (now - shardOut[i]) / Fall;
                        // Falling shards drift 2.5 px further out and drop 9 px on a square curve,
                        // fading to nothing at .5 s.
                        Draw (tex, bx, by, 1f, shardDir[i] * (apart + 2.5f * f) + new Vector2 (0f, 9f * f * f),
                            1f - f * f);
                    }
                }
            }

            // Drawn right to left because 9 px hearts at 8 px spacing overlap by a pixel; each
            // left heart lands over its right neighbour.
            for (int i = Hearts - 1; i >= 0; i--)
            {
                Texture2D tex = CuprumOxide.Heart (i);
                float px = x0 + i * 8f, py = y0 + shake[i];
                float scale = 1f;
                if (i < display)
                {
                    // A heart fused from thirds closes its shards, flashes, then pulses;
                    // any other gained heart pops in.
                    float g = now - gainedAt[i];
                    if (fused[i] && g < 0f)
                    {
                        // Time into the fuse, which starts .24 s before `gainedAt`: for the first
                        // .14 s the shards close in, then the blink shows until it appears.
                        float f = g + Close + FuseFlash;
                        if (f < Close)
                        {
                            for (int k = 0; k < 3; k++)
                                Draw (CuprumOxide.Shard (i, k), px, py, 1f, shardDir[k] * Spread * (1f - f / Close), 1f);
                        }
                        else
                        {
                            Draw (blink, px, py, 1.12f, Vector2.zero, 1f);
                        }

                        continue;
                    }

                    // Staggered hearts not due yet stay hidden, leaving only their empty slot.
                    if (g < 0f)
                        continue; // not shown yet
                    if (fused[i])
                        scale = g < Pulse ? 1f + Pulse * Mathf.Sin (g / Pulse * Mathf.PI) : 1f;
                    else if (g < Pop)
                        scale = 1f - Mathf.Exp (-g * 12f) * Mathf.Cos (g * 22f);
                }
                else
                {
                    float g = now - lostAt[i];
                    // The flash and shrink end exactly at .5 s, when the heart is skipped for
                    // good.
                    if (g >= Fall)
                        continue;
                    if (g < Flash)
                    {
                        // Blinks and swells, then shrinks away.
                        if (((int)(g / (Flash / 4f))) % 2 == 0)
                            tex = blink;
                        // Alternates with the blink every .075 s while swelling up to 1.15 times.
                        scale = 1f + Crack * Mathf.Sin (g / Flash * Mathf.PI);
                    }
                    else
                    {
                        // Shrinks linearly from full to zero over the .2 s after the flash.
                        scale = 1f - (g - Flash) / Shrink;
                    }
                }

                Draw (tex, px, py, scale, Vector2.zero, 1f);
            }
        }

        // Which of two pixels a heart is shaken by this tick: a hash of the tick and the heart,
        // so they do not all move together.
        private static int ShakeBit (int seed, int i)
        {
            // Mixes the tick seed and slot index; the top bit of the result is returned, so the
            // value is 0 or 1.
            uint x = unchecked ((uint)seed * 2654435761u + (uint)i * 2246822519u);
            uint h = unchecked ((x ^ x >> 15) * 739982445u);
            uint m = unchecked ((h ^ h >> 12) * 695872825u);
            return (int)((m ^ m >> 15) >> 31);
        }

        private static void Draw (Texture2D tex, float x, float y, float s, Vector2 off, float alpha)
        {
            // Invisible draws are skipped, which also hides a popping heart at scale zero.
            if (tex == null || s <= .01f || alpha <= .01f)
                return;

            // Scaled about the centre of a 9px slot.
            float d = 9f * s;
            // The colour is restored afterwards so the alpha does not carry over to later GUI
            // drawing.
            Color was = GUI.color;
            if (alpha < 1f)
                GUI.color = new Color (was.r, was.g, was.b, was.a * alpha);
            MCAssets.Blit (tex, x + 4.5f - d / 2f + off.x, y + 4.5f - d / 2f + off.y, d, d);
            GUI.color = was;
        }

        /// <summary>
        /// The result is multiplied by the hearts' speed, between .75 and 1.5.
        /// </summary>
        [HarmonyPatch (typeof (Inventory), "GetEncumberance")]
        private static class WalkPatch
        {
            private static void Postfix (ref float __result)
            {
                var pl = ENT_Player.playerObject;
                if (CuprumBody.Is (pl))
                    __result *= CuprumBody.Move (pl);
            }
        }

        /// The jump height is scaled for the one jump and put back afterwards.
        [HarmonyPatch (typeof (ENT_Player), "Jump")]
        private static class JumpPatch
        {
            private static void Prefix (ENT_Player __instance, out (float height, bool grounded) __state)
            {
                // A height of -1 tells the postfix this jump was not scaled.
                __state = (-1f, false);
                if (!CuprumBody.Is (__instance))
                    return;

                bool grounded = false;
                try
                {
                    // A throw here counts as not grounded, which only silences the piston sound.
                    grounded = __instance.IsGrounded (false) && !__instance.IsHanging ();
                }
                catch
                {
                }

                __state = (__instance.jumpHeight, grounded);

                float want = CuprumBody.Jump (__instance);

                // The weight penalty is taken from the unscaled speed, not the hearts' speed.
                Inventory inv = Inventory.instance;
                if (inv != null)
                {
                    float weight = inv.GetEncumberance ();
                    float would = weight / Mathf.Max (.01f, CuprumBody.Move (__instance));
                    // Swaps a factor of min(2e, 1) taken from the scaled encumbrance for one taken
                    // from the unscaled: raw .4 scaled by 1.5 to .6 gives .8 / 1, so the jump is
                    // multiplied by .8.
                    want *= Mathf.Min (would * 2f, 1f) / Mathf.Max (.01f, Mathf.Min (weight * 2f, 1f));
                }

                MCEffects.ScaleJump (__instance, want);
            }

            private static void Postfix (ENT_Player __instance, (float height, bool grounded) __state)
            {
                if (__state.height >= 0f)
                {
                    // The height is put back after every scaled jump; the sound plays only when it
                    // began on the ground, not while hanging.
                    MCEffects.RestoreJump (__instance);
                    if (__state.grounded)
                        CuprumVoice.Piston (__instance.transform.position, true);
                }
            }
        }

        /// Climbing speed follows the hearts too.
        [HarmonyPatch (typeof (ENT_Player), "Hang")]
        private static class ClimbPatch
        {
            /// <summary>
            /// Direct access to the player's `vel` field, read before and written after `Hang`.
            /// </summary>
            private static readonly AccessTools.FieldRef<ENT_Player, UnityEngine.Vector3> Vel =
                AccessTools.FieldRefAccess<ENT_Player, Vector3> ("vel");

            private static void Prefix (ENT_Player __instance, out UnityEngine.Vector3 __state)
            {
                // Velocity before `Hang`, so the postfix can scale only what `Hang` changed.
                __state = Vel (__instance);
            }

            private static void Postfix (ENT_Player __instance, UnityEngine.Vector3 __state,
                ref UnityEngine.Vector3 __result)
            {
                if (!CuprumBody.Is (__instance))
                    return;

                float m = CuprumBody.Move (__instance);
                // Only the change is scaled: `vel` (0,0,0) raised by `Hang` to (0,2,0) with `m`
                // .75 becomes (0,1.5,0).
                Vel (__instance) = __state + (Vel (__instance) - __state) * m;
                __result *= m;
            }
        }

        /// A hit takes whole hearts, at least one, or kills him.
        [HarmonyPatch (typeof (ENT_Player), "Damage")]
        [HarmonyPriority (Priority.Last)]
        private static class WholeHeartsPatch
        {
            /// <summary>
            /// Health before the hit; with last priority this is read after other patches'
            /// prefixes.
            /// </summary>
            private static void Prefix (ENT_Player __instance, out float __state)
            {
                __state = __instance.health;
            }

            private static void Postfix (ENT_Player __instance, Damageable.DamageInfo info, float __state)
            {
                try
                {
                    if (!CuprumBody.Is (__instance) || __instance.dead || __instance.maxHealth <= 0f)
                        return;

                    // Loss in points of `maxHealth` / 20: with `maxHealth` 100, 12 health lost is
                    // 2.4 points.
                    float lost = (__state - __instance.health) / CuprumBody.Point (__instance);
                    if (lost <= .0001f)
                        return;

                    // Hearts before the hit, rounded like `HeartsOf`, so a part-heart counts as a
                    // heart: 50 health of 100 gives 4.
                    int wasWhole = Mathf.Min (CuprumBody.Hearts,
                        Mathf.FloorToInt (__state / CuprumBody.Own (__instance) / 2f + .5f));

                    // Two points to a heart, rounded, and never less than one heart.
                    int took = Mathf.Max (1, Mathf.FloorToInt (lost / 2f + .5f));

                    // With 2.4 points `took` is floor(1.2 + .5) = 1, so 4 hearts leave 3; any hit
                    // of under three points still takes one.
                    int left = wasWhole - took;

                    // Damage tagged not to kill leaves him one heart.
                    if (left <= 0 && info != null && info.HasTag ("dontkill"))
                        left = 1;

                    Plugin.Log.LogInfo (
                        $"[cuprum] a blow of {lost:0.#} points: {took} heart(s), {Mathf.Max (0, left)} left");

                    // Zero hearts: health is zeroed and `Kill` runs with the damage type, or an
                    // empty type when there is no info.
                    if (left <= 0)
                    {
                        __instance.health = 0f;
                        __instance.Kill (info?.type ?? "", info);
                    }
                    else
                    {
                        CuprumBody.SetHearts (__instance, left);
                        // A hit also loses any part-heart.
                        CuprumBody.Thirds = 0;
                        CuprumOxide.Sync (__instance);
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError ("[cuprum] blow: " + e);
                }
            }
        }

        /// No healing for him.
        [HarmonyPatch (typeof (ENT_Player), "Heal")]
        [HarmonyPriority (Priority.First)]
        private static class NoHealPatch
        {
            /// <summary>
            /// Returning false for Cuprum skips the original `Heal` entirely.
            /// </summary>
            private static bool Prefix (ENT_Player __instance) => !CuprumBody.Is (__instance);
        }

        /// Using copper in hand takes it in; anything else eaten or drunk is refused.
        [HarmonyPatch (typeof (Item), "Use")]
        [HarmonyPriority (Priority.First)]
        private static class AbsorbPatch
        {
            /// <summary>
            /// Runs for every item use; returning true lets the item's own `Use` go ahead.
            /// </summary>
            private static bool Prefix (Item __instance)
            {
                try
                {
                    var pl = ENT_Player.playerObject;
                    // Others, the dead, and uses while an inventory screen is open pass through
                    // untouched.
                    if (__instance == null || !CuprumBody.Is (pl) || pl.dead || MinerInvUI.AnyOpen)
                        return true;

                    var hand = __instance.GetHandItem ();
                    // Anything counted as eaten or drunk is refused before copper is even checked.
                    if (MinerItems.Ingested (__instance, hand))
                    {
                        CuprumVoice.Refuse (pl.transform.position);
                        return false;
                    }

                    string id = MCItems.IdOf (__instance);
                    if (id != "copper_nugget" && id != "copper_ingot")
                        return true;

                    // Copper that can't be taken now is still blocked, so it is never used as a
                    // normal item.
                    if (MinerInv.HandHolding (__instance) < 0 || CuprumBody.absorbing || CuprumBody.Full (pl))
                        return false;

                    // The coroutine runs on the plugin object; the item is consumed and hearts
                    // restored only when it ends.
                    Plugin.Instance.StartCoroutine (CuprumBody.Absorb (pl, __instance, id == "copper_ingot", id));
                    return false;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError ("[cuprum] absorb: " + e);
                    // On a failure the original `Use` runs, so an error does not lock the item.
                    return true;
                }
            }
        }

        /// His own footstep sounds, louder when sprinting.
        [HarmonyPatch (typeof (ENT_Player), "FootstepAudio")]
        private static class LimbSteps
        {
            /// <summary>
            /// Direct access to the player's step timer, compared before and after `FootstepAudio`.
            /// </summary>
            private static readonly AccessTools.FieldRef<ENT_Player, float> StepTime =
                AccessTools.FieldRefAccess<ENT_Player, float> ("footstepTime");

            private static void Prefix (ENT_Player __instance, out float __state)
            {
                __state = StepTime (__instance);
            }

            private static void Postfix (ENT_Player __instance, float __state)
            {
                try
                {
                    // A step is taken to have played only when the timer grew during the call.
                    if (!CuprumBody.Is (__instance) || StepTime (__instance) <= __state)
                        return;

                    bool hard = __instance.IsSprinting ();
                    CuprumVoice.Limb (__instance.transform.position,
                        hard ? .3f : .2f, hard ? 1.08f : 1f);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Each hand grab by Cuprum plays a limb sound at the grab point.
        /// </summary>
        [HarmonyPatch (typeof (ENT_Player.Hand), "GrabHold")]
        private static class LimbGrab
        {
            private static void Postfix (ENT_Player.Hand __instance, Vector3 worldspacePos)
            {
                try
                {
                    if (CuprumBody.Is (__instance.GetPlayer ()))
                        CuprumVoice.Limb (worldspacePos, .18f, 1.25f);
                }
                catch
                {
                }
            }
        }

        [HarmonyPatch (typeof (HandItem_Food), "Use")]
        private static class NoFoodPatch
        {
            /// <summary>
            /// Every food use is refused for Cuprum.
            /// </summary>
            private static bool Prefix (HandItem_Food __instance) => CuprumBody.Allow (__instance);
        }

        [HarmonyPatch (typeof (HandItem_Buff), "Use")]
        private static class NoBuffPatch
        {
            /// <summary>
            /// Only buffs counted as ingested are refused; any other buff use goes ahead.
            /// </summary>
            private static bool Prefix (HandItem_Buff __instance)
                => !MinerItems.Ingested (null, __instance) || CuprumBody.Allow (__instance);
        }
    }
}
