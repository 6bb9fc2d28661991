using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

// Trolord's whole health: a row of trollfaces, each worth 2 points. A hit comes off the top faces
// first; every 8 seconds of game time each standing face jumps to a random 0, 1 or 2.
//
// A heal fills the faces from the front, and HealHalf floors every standing face at 1.

namespace HerobrineNotRemoved
{
    // ---- a private game clock that stands still while John is in the scene ----

    internal static class TrollClock
    {
        internal static float Now;

        internal static void Pass(float dt)
        {
            // Steps of zero or less are ignored, and the clock stands still while John.InScene()
            // is true, so no face re-rolls during that time.
            if (dt <= 0f || John.InScene()) return;
            Now += dt;
        }
    }

    internal static class TrolordHearts
    {
        const int Most = 21;                  // the most faces he can ever have
        internal const float Period = 8f;     // each face jumps once every this many seconds
        internal const float GlitchTime = 0.35f;   // how long a face that changed is drawn glitched
        internal const float BestChance = 1f;      // Chaos's chance with every face full

        static ENT_Player owner;
        static bool passThrough;

        /// <summary>
        /// Every per-face array is sized by Most, so Most must stay at least the largest Count (21
        /// here).
        /// </summary>
        internal static int Count =>
            CheatersBlessing.On ? Most : 20;

        /// <summary>
        /// Each face holds 2 points, so 20 faces give 40.
        /// </summary>
        internal static float Points => Count * 2f;

        internal static bool Is(ENT_Player pl) =>
            pl != null && pl == ENT_Player.playerObject && HNRCharacters.IdOf(pl) == "twisted_bob";

        /// <summary>
        /// Floored at 0 because Lost can exceed Count: 21 stored with CheatersBlessing on leaves 0,
        /// not -1, once it is off.
        /// </summary>
        internal static int Alive => Mathf.Max(0, Count - Lost);
        /// <summary>
        /// Only the first Alive slots count; the faces lost for good are the slots past Alive.
        /// </summary>
        internal static float Held { get { float s = 0; for (int i = 0; i < Alive; i++) s += value[i]; return s; } }

        // the chance Chaos duplicates: the points the standing faces hold, out of all he could have
        internal static float ChaosChance => BestChance * Held / Points;

        static readonly float[] value = new float[Most];
        static readonly float[] nextJump = new float[Most];     // the game-time each one jumps next
        static readonly float[] glitchUntil = new float[Most];  // Time.unscaledTime it is drawn glitched until

        static void Begin(ENT_Player pl)
        {
            owner = pl;
            float now = TrollClock.Now;
            // Staggers the first jumps across one period: face 0 jumps at now + 8 * 1 / 21 ≈ 0.38
            // s, face 20 at now + 8 s, so the faces do not all re-roll on one tick.
            for (int i = 0; i < Most; i++) { value[i] = 2f; nextJump[i] = now + Period * (i + 1) / Most; glitchUntil[i] = 0; }
            Plugin.Log.LogInfo("[trolord] a life: " + Alive + " trollfaces, all full");
        }

        internal static void Tick(ENT_Player pl)
        {
            if (pl == null || pl.dead) return;
            // A different player object means a new life, which starts with every face full.
            if (owner != pl) Begin(pl);
            float now = TrollClock.Now;
            int alive = Alive;
            bool jumped = false;
            for (int i = 0; i < alive; i++)
            {
                // A due face re-rolls only once however many periods have passed, and its next
                // jump advances by whole periods so it keeps its place in the stagger.
                if (now < nextJump[i]) continue;
                while (nextJump[i] <= now) nextJump[i] += Period;
                // The int overload excludes the upper bound, so this gives 0, 1 or 2.
                value[i] = UnityEngine.Random.Range(0, 3);
                glitchUntil[i] = Time.unscaledTime + GlitchTime;
                jumped = true;
            }
            // Checked only after a jump, and only with faces still standing; running out of faces
            // altogether is handled in LoseOne.
            if (jumped && alive > 0 && Held <= 0f)
            {
                Plugin.Log.LogInfo("[trolord] every trollface empty at once: he is gone");
                Die(pl, "trolord_luck");
            }
        }

        // heals fill the standing faces from the front, each up to 2

        internal static void Feed(float points)
        {
            // Points left once every standing face is full are dropped: faces 2, 0, 1 fed 2 points
            // become 2, 2, 1.
            int n = Alive;
            for (int i = 0; i < n && points > 0; i++)
            {
                float need = 2f - value[i];
                float add = Mathf.Min(need, points);
                if (add <= 0) continue;
                value[i] += add; points -= add;
                glitchUntil[i] = Time.unscaledTime + GlitchTime;
            }
        }
        internal static void HealHalf()
        {
            // Raises faces below 1 to 1 and leaves fuller faces as they are.
            for (int i = 0; i < Alive; i++) value[i] = Mathf.Max(value[i], 1f);
        }

        internal static void Die(ENT_Player pl, string type)
        {
            if (pl == null || pl.dead) return;
            // Lets this hit past ShieldPatch; the finally clears the flag even when Damage throws.
            passThrough = true;
            // Ten times max health plus one, more than any health the player can be holding.
            try { pl.Damage(new Damageable.DamageInfo { amount = pl.maxHealth * 10f + 1f, type = type,
                tags = new System.Collections.Generic.List<string>(), position = Vector3.zero, direction = Vector3.zero, intensity = 0f }); }
            catch (Exception ex) { Plugin.Log.LogWarning("[trolord] death: " + ex.Message); }
            finally { passThrough = false; }
        }

        // how many faces he has lost for good, per run: kept in a game flag and in a file

        static string FilePath => System.IO.Path.Combine(UnityEngine.Application.persistentDataPath, "hnr_trolord_lost.txt");
        static string lostRun; static int lost;

        internal static int Lost
        {
            get
            {
                // Cached per run id; when the run changes, the count is reloaded from the flag and
                // the file.
                string run = HNRCharacters.RunId();
                if (run == lostRun) return lost;
                lostRun = run; lost = 0;
                if (string.IsNullOrEmpty(run)) return lost;   // no game save to tie the count to: nothing to keep
                try { var flag = CL_GameManager.GetGameFlag(Flag);
                    // The larger of the flag and the file wins, so neither store can lower the
                    // count.
                    if (flag != null && int.TryParse(flag.data, out int n)) lost = Mathf.Max(lost, n); } catch { }
                try
                {
                    if (System.IO.File.Exists(FilePath))
                        foreach (string line in System.IO.File.ReadAllLines(FilePath))
                        {
                            // Lines read "<run> <count>"; lines in any other shape, or for other
                            // runs, are skipped.
                            var kv = line.Split(' ');
                            if (kv.Length != 2 || kv[0] != run) continue;
                            if (int.TryParse(kv[1], out int n)) lost = Mathf.Max(lost, n);
                        }
                } catch (Exception ex) { Plugin.Log.LogWarning("[trolord] reading: " + ex.Message); }
                return lost;
            }
        }

        /// <summary>
        /// Checks the id of the current player object directly rather than going through Is.
        /// </summary>
        internal static bool AllLost => HNRCharacters.IdOf(ENT_Player.playerObject) == "twisted_bob" && Lost >= Count;

        const string Flag = "hnr-trolord-lost";
        internal static void SetLost(int n)
        {
            int prior = Lost;   // loads `lost` and `lostRun` for this run first
            // Kept within 0..Count, so "hnr-trolord lost 99" stores 20 (or 21 with
            // CheatersBlessing on).
            lost = Mathf.Clamp(n, 0, Count);
            // The flag is set only while at least one face is lost; its data holds the count as
            // text.
            try { CL_GameManager.SetGameFlag(Flag, lost > 0, lost.ToString()); } catch { }
            // Overwrites the whole file, so only the current run's line remains.
            try { System.IO.File.WriteAllText(FilePath, lostRun + " " + lost); }
            catch (Exception ex) { Plugin.Log.LogWarning("[trolord] writing: " + ex.Message); }
        }
        internal static void LoseOne(ENT_Player pl)
        {
            SetLost(Lost + 1);
            Plugin.Log.LogInfo("[trolord] a trollface gone for good: " + Alive + " left");
            // Losing the last face kills him straight away, with a different damage type from a
            // bad roll.
            if (Alive <= 0) { Plugin.Log.LogInfo("[trolord] the last of them gone: so is he"); Die(pl, "trolord_chaos"); }
        }

        /// <summary>
        /// Ten faces to a row: 20 fill two rows, and the 21st starts a third.
        /// </summary>
        internal static int Rows => (Count <= 20) ? 2 : 3;
        internal static void Draw(float left, float y0)
        {
            for (int n = Alive - 1; n >= 0; n--)
            {
                // Face 13 sits at left + 24 on the second row, 10 below y0; each further row's
                // jolt is offset by 3.
                float x = left + (n % 10) * 8f;
                float y = y0 - (n / 10) * 10f + WitherCurse.Jolt(x + (n / 10) * 3f);
                BobHearts.DrawTroll(value[n], glitchUntil[n], x, y);
            }
        }

        [HarmonyPatch(typeof(ENT_Player), nameof(ENT_Player.Damage))]
        [HarmonyPriority(Priority.Low)]
        static class ShieldPatch
        {
            // the faces take the hit from the top down; a hit they cannot take whole kills him

            static bool Prefix(ENT_Player __instance, Damageable.DamageInfo info, bool __runOriginal)
            {
                // Low priority runs this after other prefixes; if one has already skipped the
                // original, it stays skipped.
                if (!__runOriginal) return false;                       // another mod's prefix already decided this
                if (passThrough || info == null || info.amount <= 0f
                    || __instance.dead || __instance.maxHealth <= 0f || !Is(__instance)) return true;
                if (owner != __instance) Begin(__instance);

                // Damage becomes points as a share of 20: 25 damage against 100 max health takes 5
                // points, so a full max health's worth empties 10 faces.
                float dmg = info.amount * 20f / __instance.maxHealth;
                float took = 0f;
                // The top faces are drained first, from the last standing face down.
                for (int n = Alive - 1; n >= 0 && dmg > 0f; n--)
                {
                    float hit = Mathf.Min(value[n], dmg);
                    if (hit <= 0f) continue;
                    value[n] -= hit; dmg -= hit; took += hit;
                    glitchUntil[n] = Time.unscaledTime + GlitchTime;
                }
                // The 1e-4 margin absorbs float leftovers; any damage still unabsorbed, or no
                // points left at all, makes the hit fatal.
                if (dmg > 1e-4f || Held <= 1e-4f)
                {   // every face gone: the hit goes through as a kill
                    Plugin.Log.LogInfo("[trolord] the trollfaces took " + took.ToString("0.#") + " and had nothing left: he is dead");
                    info.amount = __instance.health + __instance.maxHealth;  // full overkill
                    return true;
                }
                BobHearts.Felt(__instance, info);
                return false;                                           // a trollface took the hit; he keeps his real hp
            }
        }

        [HarmonyPatch(typeof(ENT_Player), nameof(ENT_Player.Heal))]
        static class HealPatch
        {
            static void Prefix(ENT_Player __instance, ref float amount)
            {
                // The heal becomes points in proportion to all he can hold: 50 of 100 max health
                // with 20 faces gives 20 points.
                if (amount <= 0f || !Is(__instance) || __instance.maxHealth <= 0f) return;
                Feed(amount / __instance.maxHealth * Points);
                amount = 0f;                                   // the heal goes to the faces, not his hp
            }
        }

        [HarmonyPatch(typeof(CL_GameManager), "InitializeCommands")]
        static class Command
        {
            static void Postfix()
            {
                try
                {
                    // hnr-trolord lost <n> | full | laugh
                    CommandConsole.AddCommand("hnr-trolord", args =>
                    {
                        // Null or empty args give an empty sub, which falls through to the status
                        // line.
                        string sub = args != null && args.Length > 0 ? args[0] : "";
                        // "lost" without a number that parses also falls through to the status
                        // line.
                        if (sub == "lost" && args.Length > 1 && int.TryParse(args[1], out int n))
                        { SetLost(n); CommandConsole.Log("Trolord: " + Alive + " trollfaces left this run."); return; }
                        if (sub == "full") { Feed(Points); CommandConsole.Log("Trolord: every trollface full."); return; }
                        if (sub == "laugh") { TrolordKit.Laugh(); return; }
                        CommandConsole.Log("Trolord: " + Alive + " trollfaces, holding " + Held.ToString("0.#")
                            + " of " + Points.ToString("0") + "; Chaos " + ChaosChance.ToString("P0") + ". (hnr-trolord lost <n> | full | laugh)");
                    }, true);
                }
                catch (Exception e) { Plugin.Log.LogWarning("[trolord] console: " + e.Message); }
            }
        }
    }

    // Chaos: a Lehbag with no charge and a 10 second cooldown. It duplicates at TrolordHearts.ChaosChance;
    // each success costs Trolord a face for good, each miss loses the item.

    internal static class TrolordChaos
    {
        internal const string Prefab = "Item_HNR_Chaos";
        internal const string HeldId = "lehbag:chaos";
        internal const string Id = "chaos";
        internal const string Title = "Chaos";
        internal const float Rest = 10f;

        internal static Item_Object Obj;

        static Texture2D flat, icon;
        static Texture2D Flat => flat != null ? flat : (flat = MinerPickaxe.Load(System.IO.Path.Combine(Plugin.AssetDir, "miner", "trolord", "chaos.png")));
        internal static Texture2D Icon => icon != null ? icon : (icon = MinerPickaxe.Load(System.IO.Path.Combine(Plugin.AssetDir, "miner", "icons", Prefab + ".png")));

        internal static void Register(List<CL_AssetManager.WKDatabaseHolder> holders,
            CL_AssetManager.WKDatabaseHolder target, Transform container)
        {
            Obj = LehBag.RegisterBag(holders, target, container, Prefab, Title, HeldId, Title, Flat, Icon);
            if (Obj != null) Plugin.Log.LogInfo("[trolord] Chaos registered");
        }

        internal static bool Is(Item it) => it != null && it.prefabName == Prefab;

        // ---- cooldown ----

        internal static bool Cooling => Obj != null && ItemCooldowns.Cooling(Obj.itemData);
        /// <summary>
        /// The cooldown fraction times 10 s, rounded up: 0.42 shows as 5.
        /// </summary>
        internal static int CoolingSeconds() =>
            Obj == null ? 0 : Mathf.CeilToInt(ItemCooldowns.Fraction(Obj.itemData) * Rest);
        internal static void Grant()
        {
            if (Obj != null) MinerPickaxe.GrantInstead(Obj.itemData.GetClone(null, false), Id);
        }

        // ---- the one thing it does ----

        // on a success the item comes back with a Glitched copy and Trolord loses a face; on a miss the item is gone

        internal static bool Duplicate(List<Item> input)
        {
            // Nothing to duplicate counts as a success, with no roll and no face lost.
            if (input.Count == 0) return true;
            Item item = input[0];
            ENT_Player pl = ENT_Player.playerObject;
            float chance = TrolordHearts.ChaosChance;
            // A chance of 0, with every standing face empty, never duplicates.
            if (UnityEngine.Random.value < chance)
            {
                Item copy = item.GetClone(null, false);
                Glitched.Mark(copy);
                input.Clear();
                foreach (Item it in new[] { item, copy })
                {
                    if (MinerInv.Insert(it, -1, false) > 0)
                    {
                        MinerInv.EnsureStored(it);
                        MinerInv.DropToWorld(it);
                    }
                }
                MinerInv.RetagAll();
                MinerInv.Sync();
                LehBag.PlayDupe();
                Plugin.Log.LogInfo("[trolord] Chaos duplicated (" + chance.ToString("P0") + "): " + MinerItems.Name(item)
                    + " x" + MCItems.Count(item) + ", the copy Glitched");
                // The face is taken only after both items are placed, since LoseOne can kill him.
                TrolordHearts.LoseOne(pl);
                TrolordKit.LaughLater();
                return true;
            }
            // On a miss the item is discarded, the bag is set off with its 10 s rest, and false is
            // returned.
            input.Clear();
            MinerInv.Discard(item);
            MinerInv.RetagAll();
            MinerInv.Sync();
            Plugin.Log.LogInfo("[trolord] Chaos missed (" + chance.ToString("P0") + ")");
            LehBag.Explode(Prefab, Rest, false);
            return false;
        }
    }
}
