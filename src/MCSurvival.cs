/*
 * Runs a hunger model of food, saturation and exhaustion for the player while MinerInv is active,
 * and draws its hearts, armour and food rows. Tick is driven with frame time. It turns movement
 * into exhaustion and runs food ticks at twenty per second that spend exhaustion and heal or
 * starve. It also stashes the game's own healing rate so hunger alone heals; bodies that never
 * hunger take other branches. State lives in static fields. It is reloaded from the mc_food game
 * flag whenever the player object changes and saved back as food|saturation|exhaustion. Harmony
 * patches feed it meals, jumps and incoming damage, which worn armour reduces.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;

namespace HerobrineNotRemoved {
    internal static class MCSurvival {
        internal const string Flag = "mc_food";
        /// <summary>
        /// Food runs 0 to 20 and a meal caps Saturation at the new Food; AddExhaustion caps
        /// Exhaustion at 40.
        /// </summary>
        internal static int Food = 20;
        internal static float Saturation = 5f;
        internal static float Exhaustion;
        /// <summary>
        /// Food ticks counted toward the next heal or starve step; reset when no branch applies.
        /// </summary>
        private static int tickTimer;
        /// <summary>
        /// A 20-per-second tick counter that every body advances; the HUD times blinking, shaking
        /// and the regeneration wave from it.
        /// </summary>
        private static int tickCount;
        /// <summary>
        /// Last values written; NaN never compares equal, so the first Save after a load always
        /// reaches the string check.
        /// </summary>
        private static int savedFood = -1;
        private static float savedSat = float.NaN, savedExh = float.NaN;
        /// <summary>
        /// Seconds carried between calls toward the next 0.05-second tick, and the unscaled time
        /// before which a non-forced Save does nothing.
        /// </summary>
        private static float bonesTicks, tickAcc, saveAt;
        /// <summary>
        /// The game's healing rate held aside while hunger does the healing; -1 means nothing is
        /// held.
        /// </summary>
        private static float storedHealingRate = -1f;
        /// <summary>
        /// A change of player object triggers reloading state and forgets the last position.
        /// </summary>
        private static ENT_Player lastPlayer;
        private static string lastSaved;
        private static Vector3 lastPos;
        private static bool hadPos;
        internal const int HudLift = 7;
        /// <summary>
        /// Health shown blinking under the current amount for a second after a change.
        /// </summary>
        private static int displayHealth;
        private static readonly System.Random rng = new System.Random();
        private static readonly Dictionary<string, Texture2D> tex = new Dictionary<string, Texture2D>();

        private static AudioClip burp;
        private static readonly List<AudioClip> eat = new List<AudioClip>();
        internal static AudioClip Burp { get { return burp; } }
        internal static List<AudioClip> EatClips { get { return eat; } }
        /// <summary>
        /// Each clip loads on its own coroutine on host, so the eat list fills in completion order
        /// and stays short if files are missing.
        /// </summary>
        internal static void Load(MonoBehaviour host) {
            host.StartCoroutine(LoadClip("random_burp", c => burp = c));
            for (int i = 1; i <= 3; i++)
                host.StartCoroutine(LoadClip("random_eat" + i, c => eat.Add(c)));
        }
        /// <summary>
        /// Files are read from disk as Ogg Vorbis; a missing file or failed request leaves the
        /// callback uncalled.
        /// </summary>
        private static IEnumerator LoadClip(string name, Action<AudioClip> done) {
            string path = MCData.SoundPath(name);
            if (!File.Exists(path)) yield break;
            using (UnityWebRequest req = UnityWebRequestMultimedia.GetAudioClip("file://" + path,
                AudioType.OGGVORBIS)) {
                yield return req.SendWebRequest();
                if (req.result == UnityWebRequest.Result.Success) done(HnrClip.Named(req));
            }
        }

        /// <summary>
        /// Caches by name, including whatever MCData.Gui returns, so each texture is loaded at most
        /// once.
        /// </summary>
        internal static Texture2D T(string name) {
            Texture2D t; return tex.TryGetValue(name, out t) ? t : (tex[name] = MCData.Gui(name + ".png"));
        }

        // Hit points to points
        private static float Point(ENT_Player pl) { return pl.maxHealth / 20f; }

        /// <summary>
        /// Rescales raw health onto the body's point scale: 50 of 100 health on a 20-point body
        /// gives 10; a non-positive maximum gives 0 instead of dividing by it.
        /// </summary>
        internal static float HealthPoints(ENT_Player pl) {
            return pl.maxHealth <= 0f ? 0f : pl.health / pl.maxHealth * MaxPoints(pl);
        }
        /// <summary>
        /// Checked in order, so BobHearts or frailty wins over the other bodies' larger totals.
        /// </summary>
        internal static float MaxPoints(ENT_Player pl) {
            if (BobHearts.Is(pl) || MCEffects.FrailOn(pl)) return 10f;
            if (CuprumBody.Is(pl)) return 16f;
            return EndPillarBody.Is(pl) ? 22f : 20f;
        }

        /// <summary>
        /// Sums defense and toughness over slots 36 to 39, reading only the first item in each; a
        /// one-armed Witheromeo wears nothing.
        /// </summary>
        internal static (int, float) Armor() {
            int defense = 0; float tough = 0f;
            if (Witheromeo.OneArmed) return (defense, tough);
            for (int s = 36; s < 40; s++) {
                if (MinerInv.Slots[s].Count == 0) continue;
                MCItemDef def = MCItems.DefOf(MinerInv.Slots[s][0]);
                if (def != null && def.IsArmor) { defense += def.armorDefense; tough += def.armorToughness; }
            }
            return (defense, tough);
        }

        internal static void AddExhaustion(float f) { Exhaustion = Mathf.Min(Exhaustion + f, 40f); }

        /// <summary>
        /// Witheromeo counts as full at full health rather than by food.
        /// </summary>
        internal static bool Full(ENT_Player pl) {
            return Witheromeo.Is(pl) ? HealthPoints(pl) >= MaxPoints(pl) - 0.001f : Food >= 20;
        }

        /// <summary>
        /// Witheromeo turns a meal straight into n points of healing; others gain n food and
        /// n*mod*2 saturation capped at the new food. Example: food 14 and meat (8, 0.8) give food
        /// 20 and saturation +12.8, saved at once.
        /// </summary>
        internal static void Eat(int n, float mod) {
            ENT_Player pl = ENT_Player.playerObject;
            if (Witheromeo.Is(pl)) {
                if (!pl.dead) pl.Heal(n * Point(pl));
                return;
            }
            Food = Mathf.Clamp(Food + n, 0, 20);
            Saturation = Mathf.Clamp(Saturation + n * mod * 2f, 0f, Food);
            Save(true);
        }

        internal static void Tick(float dt) {
            ENT_Player pl = ENT_Player.playerObject;
            if (pl == null) return;
            if (MinerInv.Active) Totem.Tick(pl);
            if (!MinerInv.Active) {
                // Hands the stashed healing rate back only to the player it was taken from.
                if (storedHealingRate >= 0f && pl == lastPlayer) { pl.healingRate = storedHealingRate; storedHealingRate = -1f; }
                return;
            }
            // A new player object resets movement tracking and reloads food state before anything
            // below uses it.
            if (pl != lastPlayer) {
                lastPlayer = pl;
                hadPos = false;
                LoadState();
                CuprumOxide.Settle(pl);
                EndRot.Settle();
            }
            // These bodies heal at the game's rate, restored here. Only inside an active Dungeon
            // does this code count the private heal timer down and add health itself, scaled up by
            // any regeneration buff.
            if (WBonesKit.Is(pl) || EndPillarBody.Is(pl)) {
                if (storedHealingRate > 0f && pl.healingRate <= 0f) pl.healingRate = storedHealingRate;
                storedHealingRate = -1f;
                if (Dungeon.Active && !pl.dead && dt > 0f) {
                    float timer = HealTimer(pl);
                    if (timer > 0f) {
                        try { HealTimerRef(pl) = timer - dt; } catch { }
                    } else {
                        float regen = pl.curBuffs != null ? pl.curBuffs.GetBuff("addHealthRegen") : 0f;
                        pl.health = Mathf.Clamp(pl.health + dt * pl.healingRate * (1f + regen), 0f, pl.maxHealth);
                    }
                }
                bonesTicks += dt;
                // Whole 0.05-second ticks advance tickCount so HUD timing still runs without food
                // ticks.
                while (bonesTicks >= 0.05f) { bonesTicks -= 0.05f; tickCount++; }
                return;
            }
            // Zeroing the game's rate leaves hunger as the only source of healing; done before the
            // dead check so it holds while dead too.
            if (pl.healingRate > 0f) { storedHealingRate = pl.healingRate; pl.healingRate = 0f; }
            if (pl.dead) return;
            if (Witheromeo.Is(pl)) {
                bonesTicks += dt;
                while (bonesTicks >= 0.05f) { bonesTicks -= 0.05f; tickCount++; }
                return;
            }
            if (CuprumBody.Is(pl)) { CuprumBody.Tick(pl, dt); return; }
            float buff = pl.curBuffs != null ? pl.curBuffs.GetBuff("addHealthRegen") : 0f;
            // A regeneration buff still heals once the heal timer has run out. It uses the stashed
            // rate scaled by the buff and by 20 over the body's points.
            if (buff > 0f && HealTimer(pl) <= 0f && storedHealingRate > 0f) {
                pl.health = Mathf.Clamp(pl.health + dt * storedHealingRate * buff * 20f / MaxPoints(pl), 0f, pl.maxHealth);
                CuprumOxide.Sync(pl);
            }
            Vector3 pos = pl.transform.position;
            if (hadPos) {
                Vector3 step = pos - lastPos;
                // Movement counts in metres of 1.25 units; a step of 3 metres or more in one frame
                // costs nothing.
                float metres = step.magnitude / 1.25f;
                if (metres < 3f) {
                    // Hanging costs 0.01 per metre moved and sprinting on the ground 0.1 per
                    // horizontal metre; other movement adds nothing here.
                    if (pl.IsHanging()) AddExhaustion(0.01f * metres);
                    else if (pl.IsSprinting() && pl.IsGrounded(false))
                        AddExhaustion(0.1f * new Vector2(step.x, step.z).magnitude / 1.25f);
                }
            }
            lastPos = pos;
            hadPos = true;
            tickAcc += dt;
            // At most ten food ticks run per call so a long frame can't drain food in a burst;
            // leftover time stays in tickAcc for later calls.
            for (int n = 0; tickAcc >= 0.05f && n < 10; n++) { tickAcc -= 0.05f; FoodTick(pl); }
            Save(false);
        }

        /// <summary>
        /// If the field can't be read the timer counts as run out.
        /// </summary>
        private static float HealTimer(ENT_Player pl) {
            try { return HealTimerRef(pl); } catch { return 0f; }
        }

        /// <summary>
        /// Once exhaustion exceeds 4, each tick spends 4 of it, taking saturation first and then
        /// food. Healing follows the first matching case. With saturation, a hurt body and full
        /// food, every 10 ticks heal min(saturation, 6)/6 of a point and add that as exhaustion
        /// (saturation 3 heals half a point). With food 18 or more, every 80 ticks heal one point
        /// for 6 exhaustion. At zero food, every 80 ticks deal one point of starve damage while
        /// more than a point remains.
        /// </summary>
        private static void FoodTick(ENT_Player pl) {
            tickCount++;
            if (Exhaustion > 4f) {
                Exhaustion -= 4f;
                if (Saturation > 0f) Saturation = Mathf.Max(Saturation - 1f, 0f);
                else Food = Mathf.Max(Food - 1, 0);
            }
            float hp = HealthPoints(pl);
            bool hurt = hp < MaxPoints(pl) - 0.001f;
            if (Saturation > 0f && hurt && Food >= 20) {
                if (++tickTimer >= 10) {
                    float spent = Mathf.Min(Saturation, 6f);
                    pl.Heal(spent / 6f * Point(pl));
                    AddExhaustion(spent);
                    tickTimer = 0;
                }
            } else if (Food >= 18 && hurt) {
                if (++tickTimer >= 80) { pl.Heal(Point(pl)); AddExhaustion(6f); tickTimer = 0; }
            } else if (Food <= 0) {
                if (++tickTimer >= 80) {
                    if (hp > 1.001f)
                        pl.Damage(new Damageable.DamageInfo { amount = Point(pl), type = "starve", tags = new List<string>() });
                    tickTimer = 0;
                }
            } else tickTimer = 0;
        }

        /// <summary>
        /// Starts from 20 food, 5 saturation and no exhaustion, which are kept when the flag is
        /// unreadable, empty or has fewer than three fields. A field that fails to parse reads as
        /// zero, since TryParse sets its output to zero on failure.
        /// </summary>
        private static void LoadState() {
            Food = 20; Saturation = 5f; Exhaustion = 0f; tickTimer = 0;
            string data = null;
            try { data = CL_GameManager.GetGameFlag(Flag)?.data; } catch { }
            if (string.IsNullOrEmpty(data)) return;
            string[] parts = data.Split('|');
            if (parts.Length >= 3) {
                int.TryParse(parts[0], out Food);
                float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out Saturation);
                float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out Exhaustion);
                Food = Mathf.Clamp(Food, 0, 20);
            }
            // Remembering the loaded string and clearing savedSat makes the next Save compare
            // afresh, but skip writing the flag if the formatted values match what was loaded.
            lastSaved = data;
            savedSat = float.NaN;
        }

        /// <summary>
        /// Unless forced, runs at most every 2 seconds of unscaled time. It writes only when a
        /// value changed and its three-decimal text differs from the last write; a failed write
        /// leaves the saved values stale so it is tried again.
        /// </summary>
        private static void Save(bool now) {
            if (!now && Time.unscaledTime < saveAt) return;
            saveAt = Time.unscaledTime + 2f;
            if (Food == savedFood && Saturation == savedSat && Exhaustion == savedExh) return;
            string data = Food + "|" + Saturation.ToString("0.###", CultureInfo.InvariantCulture) + "|" + Exhaustion.ToString("0.###", CultureInfo.InvariantCulture);
            if (data != lastSaved) {
                try { CL_GameManager.SetGameFlag(Flag, true, data, false, false); lastSaved = data; }
                catch { return; }
            }
            savedFood = Food; savedSat = Saturation; savedExh = Exhaustion;
        }

        /// <summary>
        /// Names per kind are built once; index 0 and 1 are the blinking half and full, 2 and 3 the
        /// plain half and full.
        /// </summary>
        private static string[] HeartNames(string kind) {
            string[] names;
            if (!heartNames.TryGetValue(kind, out names))
                heartNames[kind] = names = new[] { kind + "half_blinking", kind + "full_blinking", kind + "half", kind + "full" };
            return names;
        }

        /// <summary>
        /// A hash of tick and slot index reduced to 0..n-1, so a given slot jitters the same way
        /// within a tick but changes from tick to tick.
        /// </summary>
        private static int Shake(int tick, int at, int n) {
            int h = tick * 312871 ^ (int)(uint)(at * 2654435761L);
            int m = (h ^ (int)((uint)h >> 15)) * -2048144777;
            return (int)((uint)(m ^ (int)((uint)m >> 13)) % (uint)n);
        }

        /// <summary>
        /// The hearts, armour and food over the hotbar, laid out as the game's own HUD but HudLift
        /// lower, where its experience bar would be: hearts from the bar's left end, food from its
        /// right end, armour over the hearts. Bodies that never hunger show no food and centre
        /// their rows on the bar; some of them draw their own hearts.
        /// </summary>
        internal static void DrawHud(float w, float h) {
            ENT_Player pl = ENT_Player.playerObject;
            if (pl == null || !MinerInv.Active) return;
            float cx = Mathf.Floor(w / 2f);
            // Rows sit 39 pixels above the bottom, moved down by HudLift.
            float top = h - 39f + HudLift;
            bool hungerless = CuprumBody.Is(pl) || WBonesKit.Is(pl) || EndPillarBody.Is(pl) || Witheromeo.Is(pl);
            // Ten 9-pixel icons 8 apart span 81 pixels.
            float left = hungerless ? cx - 41f : cx - 91f;
            // Each branch sets where the armour row goes above whatever hearts it drew.
            float armorY;
            if (WitheromeoBar.On(pl)) { WitheromeoBar.DrawHud(pl, cx, h); armorY = top - 10f - WitheromeoBar.RowLift; }
            else if (CuprumBody.Is(pl)) { CuprumBody.DrawHud(pl, cx, top); armorY = top - 10f; }
            else if (EndPillarBody.Is(pl)) { EndPillarBody.DrawHud(pl, cx, top); armorY = top - 10f; }
            // The trollfaces are all the hearts he has; his health is never shown.
            else if (TrolordHearts.Is(pl)) { TrolordHearts.Draw(left, top); armorY = top - TrolordHearts.Rows * 10f; }
            else armorY = DrawHearts(pl, left, top);
            DrawArmor(left, armorY);
            // The food row's right end mirrors the hearts' left end around the centre.
            if (!hungerless) DrawFood(cx + 91f, top);
        }

        /// <summary>
        /// The heart rows, right to left so each heart overlaps the next, ten to a row, the rows
        /// closer together the more there are. A change blinks for 20 ticks after a loss and 10
        /// after a gain, with the old amount shown blinking under the new for a second; the row
        /// shakes at 4 points or less, and a regeneration wave lifts one heart at a time. Returns
        /// where the armour row goes.
        /// </summary>
        private static float DrawHearts(ENT_Player pl, float left, float top) {
            // The small subtraction keeps float noise from rounding up: 10.0004 points shows as
            // 10, 10.2 as 11.
            int health = pl.dead ? 0 : Mathf.CeilToInt(HealthPoints(pl) - 0.001f);
            float now = Time.unscaledTime;
            // lastHealth starts at -1, so the first draw adopts the current health without
            // blinking.
            if (lastHealth < 0) { displayHealth = lastHealth = health; lastHealthTime = now; }
            if (health < lastHealth) { lastHealthTime = now; healthBlinkTime = tickCount + 20; }
            else if (health > lastHealth) { lastHealthTime = now; healthBlinkTime = tickCount + 10; }
            // After a second with no change the blinking underlay catches up to the current
            // health.
            if (now - lastHealthTime > 1f) { displayHealth = health; lastHealthTime = now; }
            lastHealth = health;
            // Blinks in 3-tick phases: with 17 ticks left, 17 / 3 = 5 is odd, so the blinking
            // sprites show.
            bool blink = healthBlinkTime > tickCount && (healthBlinkTime - tickCount) / 3 % 2 == 1;

            // Taking the larger of the maximum and both shown amounts keeps hearts from vanishing
            // while the old amount still blinks.
            float max = Mathf.Max(MaxPoints(pl), Mathf.Max(displayHealth, health));
            int hearts = Mathf.CeilToInt(max / 2f);
            // Pop Bob's troll hearts follow his own; the Cheater's Blessing adds one to anyone else.
            bool bob = BobHearts.Is(pl);
            int troll = bob ? BobHearts.Count : CheatersBlessing.Mine(pl) ? 1 : 0;
            int slots = hearts + troll;
            int rows = Mathf.Max(1, Mathf.CeilToInt(slots / 10f));
            // One or two rows sit 10 pixels apart, and each further row brings them one pixel
            // closer, down to 3: 25 slots make 3 rows of 9.
            float rowH = Mathf.Max(10 - (rows - 2), 3);
            float regen = pl.curBuffs != null ? pl.curBuffs.GetBuff("addHealthRegen") : 0f;
            // The wave walks one slot per tick through max + 5 positions, so it pauses on indices
            // past the hearts between passes.
            int wave = regen > 0f && !pl.dead ? tickCount % Mathf.CeilToInt(max + 5f) : -1;
            string[] names = HeartNames("hud_heart_" + (MCEffects.TicksLeft(MCEffects.Wither) > 0 ? "withered_" : "")
                + (RunMode.Hard ? "hardcore_" : ""));
            Texture2D container = T(blink ? "hud_heart_container_blinking" : "hud_heart_container");
            // Drawing from the last slot back puts lower hearts on top of their right neighbours.
            for (int i = slots - 1; i >= 0; i--) {
                float x = left + (i % 10) * 8f;
                float y = top - (i / 10) * rowH + WitherCurse.Jolt(x);
                // Shifts each heart down by 0 or 1 pixel.
                if (health <= 4) y += Shake(tickCount, i, 2);
                if (i == wave) y -= 2f;
                // Slots past the real hearts are troll hearts and get no container or fill.
                if (i >= hearts) {
                    if (bob) BobHearts.Draw(i - hearts, x, y); else CheatersBlessing.Draw(x, y);
                    continue;
                }
                MCAssets.Blit(container, x, y, 9f, 9f);
                // Heart i holds points 2i+1 and 2i+2; names are half/full, blinking first.
                int at = i * 2;
                if (blink && at < displayHealth) MCAssets.Blit(T(names[at + 1 == displayHealth ? 0 : 1]), x, y, 9f, 9f);
                // Example: health 7 fills hearts 0 to 2 and draws heart 3, whose points end at 7,
                // as half.
                if (at < health) MCAssets.Blit(T(names[at + 1 == health ? 2 : 3]), x, y, 9f, 9f);
                WitherCurse.Outline(T("hud_heart_container"), x, y);
            }
            // The armour row goes one 10-pixel row above the top heart row.
            return top - (rows - 1) * rowH - 10f;
        }

        // The armour row, only while something is worn: a full icon for each 2 defense, a half for
        // an odd 1.
        private static void DrawArmor(float left, float y) {
            // Example: defense 7 draws three full icons (points 1, 3, 5 below 7), a half at 7 and
            // six empty.
            int defense = Armor().Item1;
            if (defense <= 0) return;
            for (int i = 0; i < 10; i++) {
                int at = i * 2 + 1;
                MCAssets.Blit(T(at < defense ? "hud_armor_full" : at == defense ? "hud_armor_half" : "hud_armor_empty"),
                    left + i * 8f, y, 9f, 9f);
            }
        }

        // The food row from the right end leftward. With no saturation left it trembles, more
        // often the emptier it is.
        private static void DrawFood(float right, float top) {
            for (int i = 0; i < 10; i++) {
                float x = right - i * 8f - 9f, y = top;
                // Trembles every Food*3+1 ticks: every tick at zero food, every 31 at ten; the
                // offset runs -1 to 1.
                if (Saturation <= 0f && tickCount % (Food * 3 + 1) == 0) y += Shake(tickCount, 10 + i, 3) - 1;
                int at = i * 2 + 1;
                MCAssets.Blit(T("hud_food_empty"), x, y, 9f, 9f);
                if (at < Food) MCAssets.Blit(T("hud_food_full"), x, y, 9f, 9f);
                else if (at == Food) MCAssets.Blit(T("hud_food_half"), x, y, 9f, 9f);
            }
        }

        /// <summary>
        /// Plays a 2D one-shot from a throwaway object at the player, routed to the game mixer when
        /// present. The object lives for the clip length divided by pitch plus 0.2 s, with pitch
        /// floored at 0.1 for the division.
        /// </summary>
        private static void PlayAt(AudioClip c, float vol, float pitch) {
            ENT_Player pl = ENT_Player.playerObject;
            if (c == null || pl == null) return;
            GameObject o = new GameObject("MCSound");
            o.transform.position = pl.transform.position;
            AudioSource src = o.AddComponent<AudioSource>();
            src.spatialBlend = 0f;
            src.pitch = pitch;
            if (AudioManager.instance != null) src.outputAudioMixerGroup = AudioManager.instance.gameMixer;
            SafeAudio.OneShot(src, c, vol);
            UnityEngine.Object.Destroy(o, c.length / Mathf.Max(0.1f, pitch) + 0.2f);
        }
        /// <summary>
        /// Each entry is name, food and saturation modifier. Entries are matched by substring in
        /// order, so goldenbean and bean_periphery must stay ahead of bean or they would read as
        /// plain bean.
        /// </summary>
        internal static readonly (string, int, float)[] Foods = {
            ("goldenbean", 12, 0.6f), ("bean_periphery", 6, 0.6f), ("bean", 6, 0.6f),
            ("candycauldron", 4, 0.1f),
            ("cocoa", 6, 0.1f), ("habwine", 3, 0.1f), ("milkcarton", 2, 0.3f),
            ("cookie", 2, 0.1f), ("food_bar", 5, 0.6f), ("fruit", 4, 0.3f),
            ("meat", 8, 0.8f), ("roach_lemon", 3, 0.3f), ("sluggrub", 4, 0.1f),
        };

        internal static bool FoodOf(HandItem hi, out int n, out float mod) {
            string name = hi != null ? (hi.gameObject.name ?? "").Replace("(Clone)", "").ToLowerInvariant() : "";
            foreach (var f in Foods) if (name.Contains(f.Item1)) { n = f.Item2; mod = f.Item3; return true; }
            n = 0; mod = 0f; return false;
        }
        private static void Ate(HandItem hi) {
            // Bodies without hunger ignore meals, except Witheromeo, whom Eat heals instead.
            if (hi == null || !MinerInv.Active || CuprumBody.Is(ENT_Player.playerObject) || WBonesKit.Is(ENT_Player.playerObject) || EndPillarBody.Is(ENT_Player.playerObject)) return;
            string name = hi.gameObject.name?.Replace("(Clone)", "")?.ToLowerInvariant() ?? "";
            int n; float mod;
            if (FoodOf(hi, out n, out mod)) {
                Eat(n, mod);
                if (eat.Count > 0)
                    PlayAt(eat[rng.Next(eat.Count)], 0.5f, 1f + (float)(rng.NextDouble() - rng.NextDouble()) * 0.4f);
                PlayAt(burp, 0.5f, 0.9f + (float)rng.NextDouble() * 0.1f);
                Plugin.Log.LogInfo($"[mcfood] {name}: +{n} food, saturation x{mod} -> {Food} / {Saturation:0.#}");
            } else Plugin.Log.LogInfo($"[mcfood] {name}: not food");
        }

        private static void WearArmor(float dmg) {
            // One wear per 4 points taken, at least one: 9 points wears each piece by 2. A piece
            // Wear reports broken is emptied from its slot and discarded.
            int wear = Mathf.Max(1, Mathf.FloorToInt(dmg / 4f));
            for (int s = 36; s < 40; s++) {
                List<Item> slot = MinerInv.Slots[s];
                if (slot.Count == 0) continue;
                Item piece = slot[0];
                if (MCItems.Wear(piece, wear, false)) { slot.Clear(); MinerInv.Discard(piece); }
            }
        }

        /// <summary>
        /// Damage types, matched lowercased, that armour neither reduces nor wears.
        /// </summary>
        private static readonly HashSet<string> bypassArmor = new HashSet<string> {
            "falling","fall","poison","drown","oxygen","starve","suffocation","void","magic","hnr_wither"
        };
        /// <summary>
        /// Reads and writes ENT_Player's private heal timer.
        /// </summary>
        private static readonly AccessTools.FieldRef<ENT_Player, float> HealTimerRef =
            AccessTools.FieldRefAccess<ENT_Player, float>("healTimer");

        /// <summary>
        /// -1 until the first heart draw.
        /// </summary>
        private static int lastHealth = -1;
        private static readonly Dictionary<string, string[]> heartNames = new Dictionary<string, string[]>();
        private static long healthBlinkTime;
        private static float lastHealthTime;

        [HarmonyPatch(typeof(HandItem_Food), nameof(HandItem_Food.Eat))]
        private static class FoodPatch {
            /// <summary>
            /// Runs after the game eats an item, then applies it here.
            /// </summary>
            private static void Postfix(HandItem_Food __instance) {
                try { MCSurvival.Ate(__instance); }
                catch (Exception e) { Plugin.Log.LogWarning("[mcfood] " + e.Message); }
            }
        }

        [HarmonyPatch(typeof(HandItem_Buff), nameof(HandItem_Buff.Activate))]
        private static class BuffPatch {
            /// <summary>
            /// Buff items go through the same path; those not in the table are logged as not food.
            /// </summary>
            private static void Postfix(HandItem_Buff __instance) {
                try { MCSurvival.Ate(__instance); }
                catch (Exception e) { Plugin.Log.LogWarning("[mcfood] " + e.Message); }
            }
        }
        [HarmonyPatch(typeof(ENT_Player), nameof(ENT_Player.Jump))]
        private static class JumpPatch {
            private static void Postfix(ENT_Player __instance) {
                try {
                    // Only the local player's jumps count, and not while hanging: 0.2 exhaustion
                    // sprinting, 0.05 otherwise.
                    if (MinerInv.Active && __instance == ENT_Player.playerObject && !__instance.IsHanging())
                        MCSurvival.AddExhaustion(__instance.IsSprinting() ? 0.2f : 0.05f);
                } catch { }
            }
        }

        [HarmonyPatch(typeof(ENT_Player), nameof(ENT_Player.Damage))]
        private static class DamagePatch {
            /// <summary>
            /// As a prefix it lowers info.amount before the game applies it. Any positive damage to
            /// the local player costs 0.1 exhaustion.
            /// </summary>
            private static void Prefix(ENT_Player __instance, Damageable.DamageInfo info) {
                try {
                    if (info == null || info.amount <= 0f || !MinerInv.Active || __instance != ENT_Player.playerObject) return;
                    MCSurvival.AddExhaustion(0.1f);
                    string type = (info.type ?? "").ToLowerInvariant();
                    if (bypassArmor.Contains(type)) return;
                    var (defense, tough) = MCSurvival.Armor();
                    if (defense <= 0) return;
                    float p = MCSurvival.Point(__instance);
                    // Works in points. Effective protection is defense minus damage over 2 +
                    // toughness/4, kept between a fifth of defense and 20, and each point of it
                    // removes 4%. Example: defense 10, toughness 0 and 8 points give 10 - 4 = 6,
                    // so 8 × 0.76 = 6.08 points get through.
                    float mc = info.amount / p;
                    float effective = defense - mc / (2f + tough / 4f);
                    float reduced = Mathf.Clamp(effective, defense * 0.2f, 20f);
                    float amo = mc * (1f - reduced / 25f);
                    info.amount = amo * p;
                    // Wear follows the damage before reduction.
                    MCSurvival.WearArmor(mc);
                } catch (Exception e) { Plugin.Log.LogWarning("[mcsurv] damage: " + e.Message); }
            }
        }
    }
}
