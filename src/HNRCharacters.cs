using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using DG.Tweening;
using HarmonyLib;
using Newtonsoft.Json;
using Rewired;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace HerobrineNotRemoved
{
    /// <summary>Who you are, how you earn it back, and what you keep.
    ///
    /// Emeralds outlive every run, and so does a character's unlock.
    /// </summary>
    internal static class HNRCharacters
    {
        /// <summary>Every character the mod knows, in menu order. The first two are
        /// unlocked from the start</summary>
        internal static readonly List<Character> All = new List<Character>
        {
            new Character
            {
                // All[0], the fallback pick in Selected and ResetProgress, must stay unlocked from
                // the start.
                id = "steve", name = "Steve", trinket = "Trinket_Miner", unlockedFromStart = true,
                startsWith = new [] { "stone_pickaxe" },
                about = new [] { "The man himself.", "Pulled into this world like many before him,", "and he will not give up." },
            },
            new Character
            {
                id = "alex", name = "Alex", trinket = "Trinket_Alex", unlockedFromStart = true,
                startsWith = new [] { "iron_sword" }, his = "her",
                about = new [] { "Steve built the world. Alex defended it.", "Pulled in after him, she came ready,", "sword first and no regrets." },
            },
            new Character
            {
                id = "knight", name = "Oxide", trinket = "Trinket_CopperKnight", unlockedFromStart = false,
                blockedSafe = true, unlockHint = "Reach the Abyss\nas Alex.", difficulty = 2,
                startsWith = new [] { "copper_sword", "copper_spear" },
                about = new [] { "A legendary knight with no family or friends,", "who lived to guard his small village.", "He vanished charging at two white eyes." },
            },
            new Character
            {
                id = "jesse", name = "Jesse", trinket = "Trinket_Jesse", unlockedFromStart = false,
                blockedSafe = true, unlockHint = "Reach the Abyss\nas Steve.", difficulty = 2,
                startsWith = new [] { "enchanted_flint_and_steel" },
                about = new [] { "The hero who brought down the Wither Storm.", "He glimpsed something past a friend's portal", "and went in first, to make sure it was safe." },
            },
            new Character
            {
                id = "derek", name = "D3rLord3", trinket = "Trinket_Derek", unlockedFromStart = false,
                unlockHint = "Storm's Bane must climb the Endless Rise,\nwhere a nightmare peeks down from above.\nGive it a flame out of legend,\nand the King will grant an audience.",
                difficulty = 2, startsWith = new [] { "iron_pickaxe" }, callName = "Derek",
                about = new [] { "He learned what Herobrine was planning", "long before anyone would believe him.", "So he let himself be taken, to stop it." },
            },
            new Character
            {
                id = "popbob", name = "Bob", trinket = "Trinket_Popbob", unlockedFromStart = false,
                difficulty = 1, unlockHint = "Step 1: Find the counter on the way up.\nStep 2: Pick something nice.\nStep 3: Walk away.\nStep 4: Profit.",
                startsWith = new [] { "leh_bag" }, callName = "Bob",
                about = new [] { "Step 1: Chase after a god" },
            },
            new Character
            {
                id = "drowned", name = "Drowned", trinket = "Trinket_Drowned", unlockedFromStart = false,
                difficulty = 3, startsWith = new [] { "trident" },
                unlockHint = "The watcher he caught was left to hang.\nUnder the stone that bears the black tower,\nwhere the last of it hangs over nothing,\na point still bites, upside down.",
                about = new [] { "Spawned by a command block, not the sea,", "sent to spy on Herobrine and his monsters.", "He was caught. His punishment was cruel." },
            },
            new Character
            {
                id = "unit", name = "Unit", trinket = "Trinket_Unit", unlockedFromStart = false,
                difficulty = 2, startsWith = new string[] {},
                unlockHint = "Come and go, and come again,\nquicker than the echo fades.\nWear a welcome thin enough\nand the door forgets where it leads.",
                about = new [] { "An eldritch being, far too dangerous to live.", "Herobrine barely destroyed him, without pause,", "and hid the pieces on an island in the void." },
            },
            new Character
            {
                id = "wbones", name = "W. Bones", trinket = "Trinket_WBones", unlockedFromStart = false,
                difficulty = 2, startsWith = new [] { "stone_sword" }, unlockHint = "???",
                about = new [] { "A wither skeleton from a fallen fortress,", "pinned to a wall with his own stone sword.", "Nobody knows who left him there." },
            },
            new Character
            {
                id = "archie", name = "Archie", trinket = "Trinket_Archie", unlockedFromStart = false,
                blockedSafe = true, difficulty = 3,
                unlockHint = "Put three enchantments\non a single item.",
                startsWith = new [] { "golden_pickaxe+strong_hold" },
                about = new [] { "After his orb broke, Archie turned to real",
                                 "magic, using souls like any other magic user.",
                                 "But he wants more, and Herobrine is the key." },
            },
            new Character
            {
                id = "cuprum", name = "Cuprum", trinket = "Trinket_Cuprum", unlockedFromStart = false,
                blockedSafe = true, difficulty = 2,
                unlockHint = "Oxide keeps a drawing.\nA great blacksmith\ncould make it real.",
                startsWith = new [] { "copper_disc", "copper_nugget*4" },
                about = new [] { "Drawn by Oxide, the lonely copper knight,", "and forged by a smith with white eyes.", "He was made to help, and he means to." },
            },
            new Character
            {
                id = "admin", name = "Admin", trinket = "Trinket_Admin", unlockedFromStart = false,
                blockedSafe = true, difficulty = 3, callName = "Lorlador",
                unlockHint = "Bring down Herobrine\nat the top of the Void.",
                startsWith = new [] { "command_block", "iron_pickaxe" },
                about = new [] { "A power mad maniac who tried to remove him", "and got trapped here instead. Weakened, Lorlador", "still won't play by this world's rules." },
            },
            new Character
            {
                id = "endpillar", name = "End Pillar", trinket = "Trinket_EndPillar", unlockedFromStart = false,
                difficulty = 3, unlockHint = "The shore is not the edge.\nLay stone where none was laid.\nWalk until your world is gone.\nthe circle waits beyond.",
                startsWith = new string[] {},
                about = new [] { "Forgotten in the great beyond, an ancient", "machine painfully kept alive by fungi", "and parasites. Unknown, until now." },
            },
            new Character
            {
                id = "eleanor", name = "Eleanor", trinket = "Trinket_Eleanor", unlockedFromStart = false,
                difficulty = 2, startsWith = new [] { "umbrella" }, his = "her",
                unlockHint = "\"I was desperate, switching the radio\non and off, begging for anyone at all.\nThen, through the static, a voice sang.\nBeautiful, and so haunting. I could not\nbring myself to walk away.\"",
                about = new [] { "She was pulled in by the greatest", "hurricane ever seen, after following", "two bright eyes in the rain." },
            },
            new Character
            {
                id = "witheromeo", name = "Storm", trinket = "Trinket_Witheromeo", unlockedFromStart = false,
                difficulty = 3, startsWith = new string[] {}, his = "its",
                unlockHint = "The administrator brings it its skulls,\nthen gives it a heart of his own to beat with.\nAfter that, he only has to wait.",
                about = new [] { "The Wither Storm, rewritten by Lorlador", "(totally on purpose). It's far weaker now,", "but on our side." },
            },
            new Character
            {
                id = "thing", name = "Thing", trinket = "Trinket_Thing", unlockedFromStart = false,
                twistedOf = "steve", difficulty = 2, startsWith = new [] { "stone_pickaxe" },
                unlockHint = "Herobrine's first victim was ripped apart,\nput together, and ripped apart again.\nAnd again, and again, without end.\nHis soul is still out there.",
                about = new [] { "Steve, or what the maze made of him.", "His soul was pieced together and given back,", "to a body with two more arms than before." },
            },
            new Character
            {
                id = TwistedBobId, name = "Trolord", trinket = "Trinket_Trolord", unlockedFromStart = false,
                twistedOf = "popbob", difficulty = 3, startsWith = new [] { "chaos" }, callName = "Trolord",
                unlockHint = "After slaying a deity, Bob left behind\na parting gift. Only those who took\na rather funny way back will ever find it.",
                about = new [] { "His crippling passion changed him.", "He became one with chaos itself.", "There's no good or bad, only winning." },
            },
        };

        [HarmonyPatch]
        private static class PerksPatch
        {
            private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(ENT_Player), "AddPerk");
                // RemovePerk has two overloads. Each is named by its parameter types, and both are
                // patched.
                yield return AccessTools.Method(typeof(ENT_Player), "RemovePerk", new[] { typeof(Perk), typeof(bool) });
                yield return AccessTools.Method(typeof(ENT_Player), "RemovePerk", new[] { typeof(string), typeof(bool) });
                yield return AccessTools.Method(typeof(ENT_Player), "RemoveAllPerks");
            }
            /// <summary>
            /// Any perk change bumps the stamp, so IdOf's cached answer goes stale. Wrapping past
            /// int.MaxValue does no harm, since the stamp is only compared for equality.
            /// </summary>
            private static void Postfix() { perkStamp++; }
        }

        /// <summary>Character perk to character id, in priority order: the earliest match wins,
        /// and the miner's binding perk comes last</summary>
        private static readonly (string perk, string id)[] ByPerk =
        {
            ("Perk_Character_Admin",   "admin"),
            ("Perk_Character_Alex",    "alex"),
            ("Perk_Character_Knight",  "knight"),
            ("Perk_Character_Jesse",   "jesse"),
            ("Perk_Character_Drowned", "drowned"),
            ("Perk_Character_Derek",   "derek"),
            ("Perk_Character_Popbob",  "popbob"),
            ("Perk_Character_Archie",  "archie"),
            ("Perk_Character_Cuprum",  "cuprum"),
            ("Perk_Character_WBones",  "wbones"),
            ("Perk_Character_Unit",    "unit"),
            ("Perk_Character_EndPillar","endpillar"),
            ("Perk_Character_Eleanor", "eleanor"),
            ("Perk_Character_Witheromeo", "witheromeo"),
            ("Perk_Character_Thing",      "thing"),
            ("Perk_Character_Trolord", TwistedBobId),
            ("Perk_Binding_Miner",     "steve"),
        };

        /// <summary>
        /// The last IdOf answer, valid while the player, the perk stamp and the perk count are
        /// unchanged.
        /// </summary>
        private static ENT_Player idOfWho;
        private static int idOfStamp = -1;
        private static int idOfCount = -1;
        private static string idOfIs = "";
        private static int perkStamp;

        /// <summary>Who this perk set is, keyed by the perk's id</summary>
        internal static string IdOf(ENT_Player pl)
        {
            if (pl == null) return "";
            List<Perk> perks = pl.perks;
            int n = perks?.Count ?? 0;
            // The count check also catches a perk list that was changed without going through one
            // of the patched methods.
            if (pl == idOfWho && idOfStamp == perkStamp && idOfCount == n) return idOfIs;
            // Starting past the end means no match yet.
            int best = ByPerk.Length;
            for (int i = 0; i < n; i++)
            {
                string pid = perks[i]?.id;
                if (pid == null) continue;
                // Only entries before the best so far are tried, so the earliest ByPerk match wins
                // whatever order the perks are in. Example: Perk_Binding_Miner and
                // Perk_Character_Alex together give "alex".
                for (int k = 0; k < best; k++)
                    if (pid == ByPerk[k].perk) { best = k; break; }
            }
            idOfWho = pl; idOfStamp = perkStamp; idOfCount = n;
            // No known perk gives "", which HubKey, SkinOf and ModelOf treat as steve.
            return idOfIs = best < ByPerk.Length ? ByPerk[best].id : "";
        }

        internal static string IdOf(Func<string, bool> has)
        {
            // Same priority order as the other overload: the first perk that has accepts wins.
            for (int k = 0; k < ByPerk.Length; k++)
                if (has(ByPerk[k].perk)) return ByPerk[k].id;
            return "";
        }

        // ====================================================================== save

        /// <summary>A file separate from the game's own saves, so deleting those doesn't take
        /// your money with them.</summary>
        private static string SavePath =>
            Path.Combine(Paths.ConfigPath, "HerobrineNotRemoved", "hnr.json");

        /// <summary>
        /// Must stay the name WriteFile gives its copies (path + ".bak").
        /// </summary>
        private static string BackupPath => SavePath + ".bak";

        /// <summary>Where this all was kept before it moved into BepInEx.Paths.ConfigPath</summary>
        private static string OldSavePath =>
            Path.Combine(Application.persistentDataPath, "HerobrineNotRemoved", "hnr.json");

        private static SaveFile Read(string path)
        {
            try
            {
                if (File.Exists(path))
                    return JsonConvert.DeserializeObject<SaveFile>(File.ReadAllText(path));
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[hnr] save ({Path.GetFileName(path)}): {e.Message}"); }
            // A missing file, a read that throws, and JSON that gives null all come back as null.
            return null;
        }

        private static SaveFile save;
        private static SaveFile Data
        {
            get
            {
                if (save != null) return save;
                save = Read(SavePath);
                // The backup is tried only when one of the files exists, so a first start with no
                // save stays quiet and gets a fresh one.
                if (save == null && (File.Exists(SavePath) || File.Exists(BackupPath)))
                {
                    save = Read(BackupPath);
                    if (save != null) Plugin.Log.LogWarning("[hnr] save unreadable: its backup read instead");
                }
                // This must come before the ??= below, because Migrate may supply the whole save
                // when no current one was read. Migrate and MoveIslandsOut work on the field, not
                // on Data, so nothing here loads twice.
                Migrate();
                // A field written as null in the JSON comes back null. Everything after this
                // assumes every list and dictionary is present.
                save ??= new SaveFile();
                save.unlocked ??= new List<string>();
                save.achievements ??= new List<string>();
                save.enderChest ??= new List<string>();
                save.iridescent ??= new List<string>();
                save.hub ??= new List<string>();
                save.hubs ??= new Dictionary<string, Hub>();
                save.marks ??= new Dictionary<string, List<string>>();
                save.marksSeen ??= new List<string>();
                // the one achievement whose reward is a character: a save that earned it before the reward existed gets it too
                if (save.achievements.Contains("funny_way_back") && !save.unlocked.Contains(TwistedBobId))
                {
                    save.unlocked.Add(TwistedBobId);
                    Plugin.Log.LogInfo("[hnr] Trolord unlocked: Problem? had before it gave him");
                }
                // an old one kept all its islands together: move them apart
                if (save.hub.Count > 0)
                {
                    // The old island goes to the selected character unless that character already
                    // has one of its own. Either way the old list is emptied, so this runs only
                    // once.
                    if (!save.hubs.ContainsKey(save.selected ?? "steve"))
                        save.hubs[save.selected ?? "steve"] = new Hub { blocks = new List<string>(save.hub) };
                    save.hub.Clear();
                }
                MoveIslandsOut();
                return save;
            }
        }

        /// <summary>The islands out of hnr.json, into their own files. Cleared from hnr.json only
        /// once every file lands</summary>
        private static void MoveIslandsOut()
        {
            if (save.hubs.Count == 0) return;
            int moved = save.hubs.Count;
            bool all = true;
            foreach (KeyValuePair<string, Hub> h in save.hubs.ToList())
            {
                if (h.Value == null) continue;
                bool ok = WriteNow(IslandPath(h.Key), JsonConvert.SerializeObject(h.Value));
                all &= ok;
                // Any cached copy is dropped, so the next HubOf reads the file just written.
                if (ok) { save.hubs.Remove(h.Key); islands.Remove(h.Key); }
                else islands[h.Key] = h.Value;
            }
            // If any file fails, those islands stay in hnr.json and the move is tried again on the
            // next load.
            if (!all)
            {
                Plugin.Log.LogWarning("[hnr] the islands could not all be moved out of hnr.json: kept there for now");
                WriteNow(SavePath, JsonConvert.SerializeObject(save, Formatting.Indented));
                return;
            }
            save.hubs.Clear();
            // hnr.json is rewritten now without the islands.
            WriteNow(SavePath, JsonConvert.SerializeObject(save, Formatting.Indented));
            Plugin.Log.LogInfo($"[hnr] {moved} island(s) moved out of hnr.json into islands/");
        }

        /// <summary>On a background thread and last one wins: this runs on every change, and a
        /// fast run changes things faster than a disk writes</summary>
        private static void Write()
        {
            // Serialized here, on the caller's thread, so the background write sees the save as it
            // is now and later changes can't disturb it.
            string now = JsonConvert.SerializeObject(Data, Formatting.Indented);
            WriteSoon(SavePath, () => now);
        }

        /// <summary>
        /// Guards writePending and writing.
        /// </summary>
        private static readonly object writeGate = new object();
        /// <summary>One lock that all file writes take: a queued write must not recreate a file
        /// a wipe has just removed</summary>
        private static readonly object fileGate = new object();
        /// <summary>
        /// One text per path: a newer one replaces the older.
        /// </summary>
        private static readonly Dictionary<string, Func<string>> writePending = new Dictionary<string, Func<string>>();
        /// <summary>
        /// Paths already backed up this session.
        /// </summary>
        private static readonly HashSet<string> backedUp = new HashSet<string>();
        /// <summary>
        /// True from the moment a drain is queued until it finds the queue empty. Read and set only
        /// under writeGate.
        /// </summary>
        private static bool writing;
        private static bool quitHooked;

        private static void WriteSoon(string path, Func<string> text)
        {
            // The quit hook is added once, on the first write.
            if (!quitHooked)
            {
                quitHooked = true;
                // on quit: the dungeon's world saved first, then every write still pending
                Application.quitting += () =>
                {
                    // A failure saving the world is logged and doesn't stop the pending writes
                    // from being flushed.
                    try { Dungeon.World?.SaveNow(); } catch (Exception e) { Plugin.Log.LogWarning($"[hnr] the dungeon kept as the game closes: {e.Message}"); }
                    FlushWrites();
                };
            }
            lock (writeGate)
            {
                writePending[path] = text;
                // A drain already queued or running picks this entry up. A newer text for the same
                // path replaces the older one, so only the last is written.
                if (writing) return;
                writing = true;
            }
            ThreadPool.QueueUserWorkItem(_ => Drain());
        }

        private static void Drain()
        {
            while (true)
            {
                lock (fileGate)
                {
                    string path; Func<string> text;
                    // Always taken inside fileGate, here and in FlushWrites and WriteNow, while
                    // WriteSoon takes writeGate alone. The order is the same everywhere, so no two
                    // threads can wait on each other.
                    lock (writeGate)
                    {
                        // The flag is cleared under the same lock WriteSoon checks it under. An
                        // entry added now is either seen by this loop or starts a new drain, so
                        // none is left waiting.
                        if (writePending.Count == 0) { writing = false; return; }
                        var first = System.Linq.Enumerable.First(writePending);
                        path = first.Key; text = first.Value;
                        writePending.Remove(path);
                    }
                    // text() runs here, inside fileGate, so an island's copy is serialized on the
                    // pool thread. A failing file is logged and the loop goes on to the next one.
                    try { WriteFile(path, text()); }
                    catch (Exception e) { Plugin.Log.LogWarning($"[hnr] save ({Path.GetFileName(path)}): {e.Message}"); }
                }
            }
        }

        /// <summary>On the way out: every write still queued is written here and now, on the
        /// caller's thread, so nothing queued is lost when the game closes</summary>
        internal static void FlushWrites()
        {
            lock (fileGate)
            {
                List<KeyValuePair<string, Func<string>>> left;
                lock (writeGate)
                {
                    // Taken out of the queue first, so a drain still running finds it empty once
                    // it gets fileGate back, and stops.
                    left = System.Linq.Enumerable.ToList(writePending);
                    writePending.Clear();
                }
                foreach (var p in left)
                    try { WriteFile(p.Key, p.Value()); }
                    catch (Exception e) { Plugin.Log.LogWarning($"[hnr] save ({Path.GetFileName(p.Key)}): {e.Message}"); }
            }
        }

        /// <summary>Written right away, replacing any queued write of the same file: returns
        /// whether it landed</summary>
        private static bool WriteNow(string path, string text)
        {
            lock (fileGate)
            {
                // Otherwise an older queued text for the same file would land after this one and
                // undo it.
                lock (writeGate) { writePending.Remove(path); }
                try { WriteFile(path, text); return true; }
                catch (Exception e) { Plugin.Log.LogWarning($"[hnr] save ({Path.GetFileName(path)}): {e.Message}"); return false; }
            }
        }

        private static void WriteFile(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string tmp = path + ".tmp";
            // Written beside the file first, so a failure partway through leaves the old file
            // whole.
            File.WriteAllText(tmp, text);
            if (File.Exists(path))
            {
                /* the old one kept as a .bak the first time it's replaced this session, so a bad
                 * write costs a run or two and not the emeralds that don't come back once lost */
                bool first; lock (backedUp) first = backedUp.Add(path);
                if (first) File.Copy(path, path + ".bak", true);
                File.Delete(path);
            }
            File.Move(tmp, path);
        }

        /// <summary>A save from the old Unity data folder, moved into BepInEx's config folder once
        /// and merged with any save already there</summary>
        private static void Migrate()
        {
            string old = OldSavePath;
            try
            {
                if (!File.Exists(old)) return;
                SaveFile from = Read(old);
                if (from == null)
                {   // not deleted: a file that won't read stays where it is
                    Plugin.Log.LogWarning($"[hnr] an old save at {old} could not be read: left where it is");
                    return;
                }
                // With no current save, the old one is taken whole. Otherwise only unlocks,
                // achievements, emeralds and the chest are merged in.
                if (save == null) save = from;
                else
                {
                    save.unlocked ??= new List<string>();
                    save.achievements ??= new List<string>();
                    foreach (string u in from.unlocked ?? new List<string>())
                        if (!save.unlocked.Contains(u)) save.unlocked.Add(u);
                    foreach (string a in from.achievements ?? new List<string>())
                        if (!save.achievements.Contains(a)) save.achievements.Add(a);
                    // Example: 120 here and 80 in the old file keep 120. A move that stopped
                    // before deleting the old file and runs again next start still gives 120, not
                    // 200.
                    save.emeralds = Math.Max(save.emeralds, from.emeralds); /* the larger, not the sum: a second try never doubles */
                    // All is true for an empty list, so an empty or all-blank chest takes the old
                    // one.
                    if (save.enderChest == null || System.Linq.Enumerable.All(save.enderChest, string.IsNullOrEmpty))
                        if (from.enderChest != null) save.enderChest = from.enderChest;
                }
                save.unlocked ??= new List<string>();
                save.achievements ??= new List<string>();
                save.enderChest ??= new List<string>();
                bool wrote = WriteNow(SavePath, JsonConvert.SerializeObject(save, Formatting.Indented));
                /* the old file is deleted only once the new one is written and reads back */
                if (!wrote || Read(SavePath) == null) { Plugin.Log.LogWarning("[hnr] the moved save could not be read back: the old one kept"); return; }
                // Reached only when the moved save has read back.
                File.Delete(old);
                string folder = Path.GetDirectoryName(old);
                // The old folder goes only when nothing else is left in it.
                if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder);
                Plugin.Log.LogInfo($"[hnr] save moved from {old} to {SavePath}");
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[hnr] moving the old save: {e.Message}"); }
        }

        internal static bool Unlocked(Character c) =>
            c.unlockedFromStart || Data.unlocked.Contains(c.id);

        /// <summary>One banked total across every run</summary>
        internal static int Emeralds
        {
            get => Data.emeralds;
            // An equal value writes nothing.
            set { if (Data.emeralds == value) return; Data.emeralds = value; Write(); }
        }

        /// <summary>Whether an achievement has been earned</summary>
        internal static bool HasAchievement(string id) => Data.achievements.Contains(id);

        // ---- the chest that goes everywhere with you -------------------

        /// <summary>Read off disk on first need, then owned here</summary>
        internal static List<string> EnderChestSaved => Data.enderChest;

        /// <summary>Called as they change: your things are in your pocket, a crash doesn't roll it back</summary>
        internal static void SaveEnderChest(List<string> slots) { Data.enderChest = slots; Write(); }

        // ---- each character's own island -------------------------------

        /// <summary>Which whole island to read and write: a hard run's own, else the
        /// character's</summary>
        internal static string HubKey(ENT_Player pl)
        {
            if (RunMode.Hard)
            {   // every hard run its own: no two share an island
                string run = RunId();
                // With no game manager RunId is "", so a hard run falls back to the character's
                // island.
                if (run != "") return RunIsland + run;
            }
            string id = IdOf(pl);
            // No character perk means steve's island.
            return id != "" ? id : "steve";
        }

        /// <summary>
        /// Stored in hnr.json's unlocked list, so changing it drops Trolord from existing saves.
        /// </summary>
        internal const string TwistedBobId = "twisted_bob";

        /// <summary>The prefix of the key a hard run's island is read and written under</summary>
        internal const string RunIsland = "run_";

        /// <summary>One island per key, not one island for everything: when characters shared it,
        /// one character's building erased another's</summary>
        private static readonly Dictionary<string, Hub> islands = new Dictionary<string, Hub>();
        /// <summary>
        /// This counts the run kept, so two others stay.
        /// </summary>
        private const int RunIslandsKept = 3;
        private static string IslandPath(string who)
        {
            string name = who ?? "steve";
            // Example: "steve" goes to islands/steve.json, and "run_" plus an id goes to
            // islands/runs/ as that id plus ".json".
            foreach (char bad in Path.GetInvalidFileNameChars()) name = name.Replace(bad, '_');
            string dir = Path.Combine(Paths.ConfigPath, "HerobrineNotRemoved", "islands");
            return name.StartsWith(RunIsland)
                ? Path.Combine(dir, "runs", name.Substring(RunIsland.Length) + ".json")
                : Path.Combine(dir, name + ".json");
        }
        /// <summary>The run islands, in a folder of their own, pruned down to the last few touched</summary>
        private static void ForgetOldRunIslands(string keep)
        {
            try
            {
                // keep is a run key, so this is islands/runs.
                string dir = Path.GetDirectoryName(IslandPath(keep));
                if (!Directory.Exists(dir)) return;
                var files = new List<FileInfo>();
                foreach (string f in Directory.GetFiles(dir, "*.json"))
                    if (Path.GetFileName(f) != Path.GetFileName(IslandPath(keep))) files.Add(new FileInfo(f));
                // Newest first.
                files.Sort((a, b) => b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc));
                /* besides the one kept, only the newest few stay, and none a week old or older */
                DateTime old = DateTime.UtcNow.AddDays(-7);
                int gone = 0;
                for (int i = 0; i < files.Count; i++)
                {
                    // Besides the one kept, RunIslandsKept - 1 = 2 stay. Example: other files last
                    // written 1, 3, 5 and 10 days ago. The 1- and 3-day ones stay, the 5-day one
                    // goes as third, and the 10-day one goes as too old.
                    if (i < RunIslandsKept - 1 && files[i].LastWriteTimeUtc > old) continue;
                    File.Delete(files[i].FullName);
                    if (File.Exists(files[i].FullName + ".bak")) File.Delete(files[i].FullName + ".bak");
                    gone++;
                }
                if (gone > 0) Plugin.Log.LogInfo(string.Format("[hnr] {0} old run island file(s) forgotten", gone));
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[hnr] run islands: {e.Message}"); }
        }
        private static Hub ReadIsland(string who)
        {
            string path = IslandPath(who);
            // The backup is tried when the main file is missing, throws, or reads as null.
            foreach (string f in new[] { path, path + ".bak" })
                try
                {
                    if (!File.Exists(f)) continue;
                    Hub h = JsonConvert.DeserializeObject<Hub>(File.ReadAllText(f));
                    if (h == null) continue;
                    if (f != path) Plugin.Log.LogWarning($"[hnr] {who}'s island unreadable: its backup read instead");
                    return h;
                }
                catch (Exception e) { Plugin.Log.LogWarning($"[hnr] {who}'s island ({Path.GetFileName(f)}): {e.Message}"); }
            return null;
        }
        internal static Hub HubOf(string who)
        {
            _ = Data; // the save loaded first: it moves any islands still in hnr.json out into their files
            if (!islands.TryGetValue(who, out Hub hub) || hub == null)
            {
                hub = ReadIsland(who);
                // Old run islands are pruned only when a run's first island is made.
                if (hub == null && who.StartsWith(RunIsland))
                {
                    ForgetOldRunIslands(who);
                    Plugin.Log.LogInfo($"[hnr] a run of its own: a new island ({who})");
                }
                // A key with no file gets an empty island cached. It reaches disk only through
                // SaveHub.
                islands[who] = hub = hub ?? new Hub();
            }
            // Filled on every call, so callers never see a null list, even from a file that wrote
            // one as null.
            hub.blocks ??= new List<string>();
            hub.furnaces ??= new List<string>();
            hub.chests ??= new List<string>();
            hub.signs ??= new List<string>();
            hub.fires ??= new List<string>();
            return hub;
        }
        internal static void SaveHub(string who)
        {
            Hub hub = HubOf(who);
            // Serialized off the caller's thread from a copy: serializing the shared lists raced
            // ("InvalidOperationException: Collection was modified")
            var copy = new Hub
            {
                blocks = new List<string>(hub.blocks),
                furnaces = new List<string>(hub.furnaces),
                chests = new List<string>(hub.chests),
                signs = new List<string>(hub.signs),
                fires = new List<string>(hub.fires),
                leftAt = hub.leftAt
            };
            // The lambda holds the copy, so later building on this island doesn't change what this
            // write holds. A later SaveHub for the same key replaces it if it is still queued.
            WriteSoon(IslandPath(who), () => JsonConvert.SerializeObject(copy));
            if (Data.hubs.ContainsKey(who)) Write();
        }
        /// <summary>Which run this is, kept in a game flag together with the game time last seen:
        /// no id yet, or a clock that went back, starts a new run</summary>
        private const string RunFlag = "hnr_run";

        internal static string RunId()
        {
            CL_GameManager gm = CL_GameManager.gMan;
            if (gm == null) return "";
            string data = "";
            try { data = CL_GameManager.GetGameFlag(RunFlag)?.data ?? ""; } catch { }
            // The flag holds "id|time". Split always gives at least one part, so no flag, or one
            // that can't be read, gives an empty id and thus a new run.
            string[] p = data.Split('|');
            string id = p[0]; float lastEpoch = p.Length > 1 && float.TryParse(p[1],
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float parsed) ? parsed : 0f;
            float now = gm.GetGameTime();
            // Up to a second of going back is allowed. Example: last seen at 125.5, now 125 is the
            // same run and now 3 starts a new one. The flag is rewritten only when time has moved
            // on.
            if (string.IsNullOrEmpty(id) || now + 1 < lastEpoch) { id = NewRun(); lastEpoch = 0; }
            // the time seen last, kept with the id
            if (now > lastEpoch)
                try { CL_GameManager.SetGameFlag(RunFlag, true, id + "|" + now.ToString(System.Globalization.CultureInfo.InvariantCulture), false, false); }
                catch (Exception e) { Plugin.Log.LogWarning($"[hnr] run flag: {e.Message}"); }
            return id;
        }

        /// <summary>A fresh run id written into the save's flag, with the mines flag cleared</summary>
        private static string NewRun()
        {
            // "N" gives 32 hex digits with no dashes, so the id never holds the '|' the flag is
            // split on.
            string id = Guid.NewGuid().ToString("N");
            try
            {
                // Time 0, so the run's first RunId call doesn't read it as a clock gone back.
                CL_GameManager.SetGameFlag(RunFlag, true, id + "|0", false, false);
                CL_GameManager.SetGameFlag("hnr_mines", true, "", false, false);
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[hnr] new run: {e.Message}"); }
            return id;
        }

        /// <summary>The clock across runs: the furthest any earlier run reached when this run
        /// opened, plus this run's game time</summary>
        internal static double RunClock()
        {
            CL_GameManager gm = CL_GameManager.gMan;
            // With no game manager, only the furthest point saved.
            if (gm == null) return Data.clockEnded;
            string run = RunId();
            // The base is fixed once per run, when a new id is first seen. Example: clockEnded
            // 3000 and game time 50 give 3050. ClockReached then raises clockEnded, but the base
            // stays 3000, so this run is never counted twice.
            if (run != Data.clockRun) { Data.clockRun = run; Data.clockBase = Data.clockEnded; Write(); }
            return Data.clockBase + gm.GetGameTime();
        }

        /// <summary>The furthest a run has got, saved whenever the clock passes it: what the next run starts at</summary>
        internal static void ClockReached(double t)
        {
            // Only ever moves forward.
            if (t <= Data.clockEnded) return;
            Data.clockEnded = t; Write();
        }

        internal static void Unlock(string id)
        {
            if (Data.unlocked.Contains(id)) return;
            Data.unlocked.Add(id);
            Write();
        }

        /// <summary>Records an achievement, and unlocks its reward character if it has one</summary>
        internal static void AddAchievement(string id, string reward)
        {
            if (!Data.achievements.Contains(id)) Data.achievements.Add(id);
            // The reward is unlocked even when the achievement was already recorded, and the file
            // is written either way.
            if (!string.IsNullOrEmpty(reward) && !Data.unlocked.Contains(reward)) Data.unlocked.Add(reward);
            Write();
        }

        // ======================================================================= marks

        /// <summary>Whether a character has left this mark</summary>
        internal static bool HasMark(string who, string mark)
            => Data.marks.TryGetValue(who, out var m) && m.Contains(mark);

        /// <summary>The marks one character has left (null: none). Read-only: callers don't mutate it</summary>
        internal static List<string> MarksOf(string who)
            => who != null && Data.marks.TryGetValue(who, out var m) ? m : null;

        /// <summary>Wipes all marks</summary>
        internal static void ClearMarks()
        {
            Data.marks.Clear();
            Data.marksSeen.Clear();
            Write();
        }

        /// <summary>Adds a mark to a character: returns whether it wasn't already there</summary>
        internal static bool AddMark(string who, string mark)
        {
            // An empty who is refused and nothing is written.
            if (string.IsNullOrEmpty(who)) return false;
            if (!Data.marks.TryGetValue(who, out var list)) Data.marks[who] = list = new List<string>();
            if (list.Contains(mark)) return false;
            list.Add(mark);
            Write();
            return true;
        }

        /// <summary>Whether it has been seen since it was left</summary>
        internal static bool MarkSeen(string who, string mark)
            => Data.marksSeen.Contains(who + ":" + mark);

        internal static void SeeMark(string who, string mark)
        {
            // Example: "alex" and "x" give "alex:x".
            string key = who + ":" + mark;
            if (Data.marksSeen.Contains(key)) return;
            Data.marksSeen.Add(key);
            Write();
        }

        // ---- iridescent trophies ---------------------------------

        /// <summary>Whether an achievement's trophy is iridescent</summary>
        internal static bool IsIridescent(string id) => Data.iridescent.Contains(id);

        internal static void AddIridescent(string id) => AddIridescent(new List<string> { id });

        /// <summary>Several at once, written once</summary>
        internal static void AddIridescent(List<string> ids)
        {
            bool any = false;
            foreach (string id in ids)
                if (!Data.iridescent.Contains(id)) { Data.iridescent.Add(id); any = true; }
            // Nothing new means nothing is written.
            if (any) Write();
        }

        internal static void ClearIridescent() { Data.iridescent.Clear(); Write(); }

        /// <summary>Clears one achievement - iridescence goes with it (there's nothing left to show it on)</summary>
        internal static bool ForgetAchievement(string id)
        {
            // Characters it unlocked stay unlocked.
            if (!Data.achievements.Remove(id)) return false;
            Data.iridescent.Remove(id);
            Write();
            return true;
        }

        /// <summary>Achievements, character unlocks and iridescence cleared. The file itself is
        /// written so the clearing stays even when nothing else changes afterwards</summary>
        internal static void ResetProgress()
        {
            Data.achievements.Clear();
            Data.unlocked.Clear();
            Data.iridescent.Clear();
            /* the selection goes back to a character that is still unlocked */
            Character c = All.Find(x => x.id == Data.selected);
            // With unlocks cleared, only characters unlocked from the start count, so any other
            // pick goes back to the first. Emeralds, the chest, marks, islands and the clock are
            // left as they are.
            if (c == null || !Unlocked(c)) Data.selected = All[0].id;
            Write();
        }

        /// <summary>Everything of ours gone from disk and memory: the save folder with its islands,
        /// the old save folder, the per-run files and the saved runs</summary>
        internal static void WipeSave()
        {
            /* every pending write dropped first, so none of them brings a deleted file back */
            lock (fileGate)
            {
                // Pending writes are dropped while fileGate is held, so a drain can't write a file
                // back after it is deleted.
                lock (writeGate) writePending.Clear();
                // So that after the wipe, the next write of each file backs it up again.
                lock (backedUp) backedUp.Clear();
                islands.Clear();
                // With save null, the Write below loads again through Data. With the folders gone,
                // that gives a fresh save.
                save = null;
                int n = 0;
                try
                {   // our whole save folder, islands included
                    string dir = Path.GetDirectoryName(SavePath);
                    if (Directory.Exists(dir)) { n += Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Length; Directory.Delete(dir, true); }
                }
                catch (Exception e) { Plugin.Log.LogWarning($"[hnr] reset: the save's folder: {e.Message}"); }
                try
                {   // the old save's folder, in case it was never moved
                    string dir = Path.GetDirectoryName(OldSavePath);
                    if (Directory.Exists(dir)) Directory.Delete(dir, true);
                }
                catch (Exception e) { Plugin.Log.LogWarning($"[hnr] reset: the old save: {e.Message}"); }
                try
                {   // and the per-run files in persistentDataPath
                    // Only top-level files of persistentDataPath whose names start with hnr_.
                    foreach (string f in Directory.GetFiles(Application.persistentDataPath, "hnr_*")) { File.Delete(f); n++; }
                }
                catch (Exception e) { Plugin.Log.LogWarning($"[hnr] reset: the runs' files: {e.Message}"); }
                int oldRuns = HNRStart.ForgetSavedRuns();
                Plugin.Log.LogInfo($"[hnr] SAVE RESET: {n} file(s) of ours and {oldRuns} saved run(s) of ours gone");
            }
            EnderChest.Forget();
            // Forces the picker list to be rebuilt.
            listed = null;
            Write();   // a fresh save written back
        }

        /// <summary>Whether twisted mode is on</summary>
        internal static bool Twisted
        {
            get => Data.twisted;
            set { if (Data.twisted == value) return; Data.twisted = value; Write(); }
        }

        /// <summary>The name a locked character shows: a twisted copy shows its base's name,
        /// a blockedSafe one its own, the rest a question mark</summary>
        internal static string LockedName(Character c)
        {
            Character self = BaseOf(c);
            // Example: a locked Thing shows "Steve", Oxide (blockedSafe) shows "Oxide", and Unit
            // shows "???".
            return self != null ? self.name : c.blockedSafe ? c.name : "???";
        }

        internal static Character BaseOf(Character c) =>
            c?.twistedOf != null ? All.Find(x => x.id == c.twistedOf) : null;

        internal static Character TwistOf(Character c) =>
            c != null ? All.Find(x => x.twistedOf == c.id) : null;

        /// <summary>Whether the picker shows this entry now: twisted characters appear
        /// only once twisted mode is on AND their own character is unlocked</summary>
        internal static bool Shown(Character c) =>
            !Twisted ? c.twistedOf == null
            : BaseOf(c) is Character b && Unlocked(b);

        /// <summary>The characters actually shown, recomputed only when its inputs change rather
        /// than every menu frame</summary>
        internal static List<Character> Listed
        {
            get
            {
                List<string> u = Data.unlocked;
                // The list instance is compared as well as its count, so a new save after a wipe
                // is noticed even when the count is the same.
                if (listed == null || listedTwisted != Twisted || listedOf != u || listedUnlocked != u.Count)
                {
                    // In twisted mode only twisted copies are listed, and base characters are not.
                    listed = All.FindAll(Shown);
                    listedTwisted = Twisted;
                    listedOf = u;
                    listedUnlocked = u.Count;
                }
                return listed;
            }
        }

        private static List<Character> listed;
        private static bool listedTwisted;
        private static List<string> listedOf;
        private static int listedUnlocked = -1;

        /// <summary>The ids in hnr.json's own `unlocked` list: the list itself, not a copy</summary>
        internal static List<string> UnlockedIds => Data.unlocked;

        /// <summary>A hint's lines, split once each instead of every frame</summary>
        private static readonly Dictionary<string, string[]> hintLines = new Dictionary<string, string[]>();
        internal static string[] HintLines(Character c)
        {
            string s = c.unlockHint ?? "";
            // Keyed by the hint text, so every call returns the same array. A null hint gives one
            // empty line.
            if (!hintLines.TryGetValue(s, out var lines)) hintLines[s] = lines = s.Split('\n');
            return lines;
        }

        /// <summary>The locked card's whole about text, ready to show: built once per hint instead
        /// of being re-made every frame the picker is open</summary>
        private static readonly Dictionary<string, string[]> lockedAbout = new Dictionary<string, string[]>();
        internal static string[] LockedAbout(Character c)
        {
            string s = c.unlockHint ?? "";
            if (!lockedAbout.TryGetValue(s, out var lines))
            {
                var push = new List<string> { "Not yet." };
                push.AddRange(HintLines(c));
                lockedAbout[s] = lines = push.ToArray();
            }
            return lines;
        }

        // ======================================================================= active

        /// <summary>The character picked. Twisted mode keeps a SEPARATE pick
        /// (Data.selectedTwisted), so un-twisting puts you back where you were</summary>
        internal static Character Selected
        {
            get
            {
                if (Twisted)
                {
                    /* a twisted pick that isn't shown or unlocked falls back to the first
                     * character that is */
                    Character t = All.Find(x => x.id == Data.selectedTwisted);
                    // A twisted pick must be shown, unlocked and not marked soon.
                    if (t != null && Shown(t) && Unlocked(t) && !t.soon) return t;
                    t = All.Find(x => Shown(x) && Unlocked(x) && !x.soon);
                    // With no twisted character available, the normal pick is used.
                    if (t != null) return t;
                }
                Character c = All.Find(x => x.id == Data.selected);
                // All[0] is unlocked from the start, so the fallback is always playable.
                return c == null || c.twistedOf != null || !Unlocked(c) || c.soon ? All[0] : c;
            }
            set
            {
                /* one of two slots: the normal pick, and the twisted one */
                if (value.twistedOf != null) Data.selectedTwisted = value.id;
                else Data.selected = value.id;
                // Written on every set, even for the same pick.
                Write();
            }
        }

        /* ================================================================= models and skins */

        private static readonly Dictionary<string, Texture2D> skins = new Dictionary<string, Texture2D>();
        private static readonly Dictionary<string, string> models = new Dictionary<string, string>();

        /// <summary>The skin a player is drawn with: a live override first, else its character's
        /// own skin.png</summary>
        internal static Texture2D SkinOf(ENT_Player pl)
        {
            string id = IdOf(pl); if (id == "") id = "steve";
            // Live overrides are checked on every call and never cached.
            if (id == "cuprum" && CuprumOxide.Skin != null)
                return CuprumOxide.Skin;
            if (id == "admin" && LorladorOp.On && LorladorOp.Skin != null)
                return LorladorOp.Skin;
            // A null from a failed load is cached too, so a missing skin.png is not retried.
            if (!skins.TryGetValue(id, out Texture2D t))
                skins[id] = t = MinerPickaxe.Load(Path.Combine(HNRMenu.Dir, "characters", id, "skin.png"));
            return t;
        }

        /// <summary>The model file a player is drawn with, or null when its character has none</summary>
        internal static string ModelOf(ENT_Player pl)
        {
            string id = IdOf(pl);
            if (id == "admin" && LorladorOp.On && LorladorOp.Skin != null && LorladorOp.Model != null) return LorladorOp.Model;
            if (!models.TryGetValue(id, out string m))
            {
                string path = Path.Combine(HNRMenu.Dir, "characters", id == "" ? "steve" : id, "model.json");
                // Cached by id, "" included, while the path uses steve for it. Null is cached when
                // there is no model.json.
                models[id] = m = File.Exists(path) ? path : null;
            }
            return m;
        }

        /// <summary>Each character's portrait and card back, loaded once</summary>
        internal static void LoadPortraits()
        {
            foreach (Character c in All)
            {
                // Only missing ones are loaded, so one that failed is tried again on the next
                // call.
                if (c.portrait == null)
                    c.portrait = MinerPickaxe.Load(Path.Combine(HNRMenu.Dir, "characters", c.id, "portrait.png"));
                if (c.cardBack == null)
                    if ((c.cardBack = MinerPickaxe.Load(Path.Combine(HNRMenu.Dir, "characters", c.id, "card_bg.png"))) != null)
                        c.cardBack.wrapMode = TextureWrapMode.Repeat;
            }
        }

        internal sealed class Character
        {
            internal string id, name, trinket, unlockHint;
            internal int difficulty = 1;
            internal string his = "his";
            internal string[] startsWith = new string[0], about;
            internal bool unlockedFromStart, blockedSafe;
            internal Texture2D portrait, cardBack;
            internal string callName;
            internal bool soon;
            /// <summary>Set on a twisted copy: the base id it shows in twisted mode</summary>
            internal string twistedOf;
        }

        /// <summary>What hnr.json holds</summary>
        private class SaveFile
        {
            public int emeralds;
            public string selected = "steve";
            public double clockBase, clockEnded;
            public bool twisted;
            public List<string> unlocked = new List<string>();
            public List<string> achievements = new List<string>();
            public List<string> enderChest = new List<string>();
            public List<string> iridescent = new List<string>();
            /// <summary>
            /// The old single island, moved into hubs and emptied on every load.
            /// </summary>
            public List<string> hub = new List<string>();
            /// <summary>
            /// Emptied once its islands are in their own files. A failed move leaves them here.
            /// </summary>
            public Dictionary<string, Hub> hubs = new Dictionary<string, Hub>();
            public string clockRun = "", selectedTwisted = "";
            public Dictionary<string, List<string>> marks = new Dictionary<string, List<string>>();
            public List<string> marksSeen = new List<string>();
        }

        internal class Hub
        {
            public List<string> blocks = new List<string>();
            public List<string> furnaces = new List<string>();
            public List<string> chests = new List<string>();
            public List<string> signs = new List<string>();
            public List<string> fires = new List<string>();
            public double leftAt = -1;
        }

        [HarmonyPatch(typeof(CL_GameManager), "Start")]
        private static class RunStartPatch
        {
            private static void Postfix()
            {
                // A loaded or continued run keeps its id. Only a fresh start gets a new one, which
                // also empties hnr_mines.
                try { if (!CL_SaveManager.isSavedRun && !CL_SaveManager.loadSessionSaveOnLoad) NewRun(); }
                catch (Exception e) { Plugin.Log.LogWarning($"[hnr] run start: {e.Message}"); }
            }
        }

        [HarmonyPatch(typeof(CL_GameManager), "EndGameSequence")]
        private static class RunEndPatch
        {
            /// <summary>
            /// Recorded before the end sequence runs, and only when HnrMachines.Run is set.
            /// </summary>
            private static void Prefix()
            {
                try { if (HnrMachines.Run) ClockReached(RunClock()); }
                catch (Exception e) { Plugin.Log.LogWarning($"[hnr] run end clock: {e.Message}"); }
            }
        }
    }
}
