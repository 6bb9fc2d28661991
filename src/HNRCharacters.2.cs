/*
 * Defines the roster of playable characters and keeps the mod's own progress file: unlocks,
 * achievements, emeralds, a stored ender chest, selections, a run clock and one island file per
 * character. A player's active character is found from its perks through the ByPerk priority
 * table, and the result is cached until a Harmony postfix on the perk methods bumps a stamp. The
 * Data property loads the save lazily: it falls back to the backup, merges a save from the older
 * location, and moves islands out into their own files before returning. Changes go through Write
 * or WriteSoon, which queue the latest text per path for a single background drain. WriteNow and
 * FlushWrites write synchronously under the same file lock, and a quit handler flushes whatever is
 * still queued. The run identity lives in a game flag, so the clock carries over from the highest
 * value reached in earlier runs.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace HerobrineNotRemoved {
    internal static class HNRCharacters {
        /// <summary>
        /// One roster entry. Fields are set by the object initializers in All and not changed here,
        /// except portrait and cardBack, which LoadPortraits fills in once the textures load.
        /// </summary>
        internal sealed class Character {
            internal string id, name, trinket;
            /// <summary>
            /// Defaults to 1 when an entry leaves it out; every entry in All sets it, with values
            /// from 1 to 3.
            /// </summary>
            internal int difficulty = 1;
            /// <summary>
            /// Item strings the character starts with; entries without starting items keep an empty
            /// array rather than null.
            /// </summary>
            internal string[] startsWith = new string[0];
            /// <summary>
            /// unlockHint stays null for characters unlocked from the start; HintLines and
            /// LockedAbout treat a null hint as an empty string.
            /// </summary>
            internal string unlockHint, his = "his";
            internal string[] about;
            /// <summary>
            /// unlockedFromStart makes Unlocked true without a save entry; blockedSafe lets
            /// LockedName show the real name while the character is still locked instead of "???".
            /// </summary>
            internal bool unlockedFromStart, blockedSafe;
            internal Texture2D portrait;
            internal Texture2D cardBack;
            internal string callName;
            /// <summary>
            /// A character with soon set is never returned by Selected, even when it is unlocked.
            /// </summary>
            internal bool soon;
            /// <summary>
            /// Holds the id of the base character; non-null marks a twisted variant, which is shown
            /// only in twisted mode and stored in the separate twisted selection slot.
            /// </summary>
            internal string twistedOf;
        }
        /// <summary>
        /// Order matters: All[0] is the fallback for Selected and ResetProgress, Listed keeps this
        /// order, and TwistOf returns the first entry whose twistedOf names a base. Ids key the
        /// unlocks, the save, the islands and the characters/&lt;id&gt; asset folders.
        /// </summary>
        internal static readonly List<Character> All = new List<Character> {
            new Character { id = "steve", name = "Steve", trinket = "Trinket_Miner", unlockedFromStart = true,
                difficulty = 1, startsWith = new[] { "stone_pickaxe" },
                about = new[] { "The man himself.", "Pulled into this world like many before him,",
                                "and he will not give up." } },
            new Character { id = "alex", name = "Alex", trinket = "Trinket_Alex", unlockedFromStart = true,
                difficulty = 1, startsWith = new[] { "iron_sword" }, his = "her",
                about = new[] { "Steve built the world. Alex defended it.",
                                "Pulled in after him, she came ready,", "sword first and no regrets." } },
            new Character { id = "knight", name = "Oxide", trinket = "Trinket_CopperKnight",
                unlockedFromStart = false, blockedSafe = true,
                unlockHint = "Reach the Abyss\nas Alex.",
                difficulty = 2, startsWith = new[] { "copper_sword", "copper_spear" },
                about = new[] { "A legendary knight with no family or friends,",
                                "who lived to guard his small village.", "He vanished charging at two white eyes." } },
            new Character { id = "jesse", name = "Jesse", trinket = "Trinket_Jesse",
                unlockedFromStart = false, blockedSafe = true,
                unlockHint = "Reach the Abyss\nas Steve.",
                difficulty = 2, startsWith = new[] { "enchanted_flint_and_steel" },
                about = new[] { "The hero who brought down the Wither Storm.",
                                "He glimpsed something past a friend's portal",
                                "and went in first, to make sure it was safe." } },
            new Character { id = "derek", name = "D3rLord3", trinket = "Trinket_Derek",
                unlockedFromStart = false,
                unlockHint = "Storm's Bane must climb the Endless Rise,\nwhere a nightmare peeks down from above.\n" +
                             "Give it a flame out of legend,\nand the King will grant an audience.",
                difficulty = 2, startsWith = new[] { "iron_pickaxe" }, callName = "Derek",
                about = new[] { "He learned what Herobrine was planning", "long before anyone would believe him.",
                                "So he let himself be taken, to stop it." } },
            new Character { id = "popbob", name = "Bob", trinket = "Trinket_Popbob",
                unlockedFromStart = false,
                unlockHint = "Step 1: Find the counter on the way up.\nStep 2: Pick something nice.\n" +
                             "Step 3: Walk away.\nStep 4: Profit.",
                difficulty = 1, startsWith = new[] { "leh_bag" }, callName = "Bob",
                about = new[] { "Step 1: Chase after a god" } },
            new Character { id = "drowned", name = "Drowned", trinket = "Trinket_Drowned",
                unlockedFromStart = false, difficulty = 3, startsWith = new[] { "trident" },
                unlockHint = "The watcher he caught was left to hang.\nUnder the stone that bears the black tower,\n" +
                             "where the last of it hangs over nothing,\na point still bites, upside down.",
                about = new[] { "Spawned by a command block, not the sea,",
                                "sent to spy on Herobrine and his monsters.", "He was caught. His punishment was cruel." } },
            new Character { id = "unit", name = "Unit", trinket = "Trinket_Unit",
                unlockedFromStart = false, difficulty = 2, startsWith = new string[0],
                unlockHint = "Come and go, and come again,\nquicker than the echo fades.\n" +
                             "Wear a welcome thin enough\nand the door forgets where it leads.",
                about = new[] { "An eldritch being, far too dangerous to live.",
                                "Herobrine barely destroyed him, without pause,",
                                "and hid the pieces on an island in the void." } },
            new Character { id = "wbones", name = "W. Bones", trinket = "Trinket_WBones",
                unlockedFromStart = false,
                unlockHint = "???",
                difficulty = 2, startsWith = new[] { "stone_sword" },
                about = new[] { "A wither skeleton from a fallen fortress,", "pinned to a wall with his own stone sword.",
                                "Nobody knows who left him there." } },
            new Character { id = "archie", name = "Archie", trinket = "Trinket_Archie",
                unlockedFromStart = false, blockedSafe = true,
                unlockHint = "Put three enchantments\non a single item.",
                difficulty = 3, startsWith = new[] { "book:unbreaking=2,binding_curse", "golden_pickaxe+strong_hold" },
                about = new[] { "He knew of Herobrine and craved his power",
                                "to walk between worlds. Herobrine broke", "his orb, but Archie wants his magic back." } },
            new Character { id = "cuprum", name = "Cuprum", trinket = "Trinket_Cuprum",
                unlockedFromStart = false, blockedSafe = true,
                unlockHint = "Oxide keeps a drawing.\nA great blacksmith\ncould make it real.",
                difficulty = 2, startsWith = new[] { "copper_hoe", "copper_hoe", "copper_nugget" },
                about = new[] { "Drawn by Oxide, the lonely copper knight,", "and forged by a smith with white eyes.",
                                "He was made to help, and he means to." } },
            new Character { id = "admin", name = "Admin", trinket = "Trinket_Admin",
                unlockedFromStart = false, blockedSafe = true,
                unlockHint = "Bring down Herobrine\nat the top of the Void.",
                difficulty = 3, startsWith = new[] { "command_block", "iron_pickaxe" },
                callName = "Lorlador",
                about = new[] { "A power mad maniac who tried to remove him",
                                "and got trapped here instead. Weakened, Lorlador", "still won't play by this world's rules." } },
            new Character { id = "endpillar", name = "End Pillar", trinket = "Trinket_EndPillar",
                unlockedFromStart = false, difficulty = 3, startsWith = new string[0],
                unlockHint = "The shore is not the edge.\nLay stone where none was laid.\nWalk until your world is gone.\nthe circle waits beyond.",
                about = new[] { "Forgotten in the great beyond, an ancient",
                                "machine painfully kept alive by fungi", "and parasites. Unknown, until now." } },
            new Character { id = "eleanor", name = "Eleanor", trinket = "Trinket_Eleanor",
                unlockedFromStart = false, difficulty = 2, startsWith = new[] { "umbrella" }, his = "her",
                unlockHint = "\"I was desperate, switching the radio\non and off, begging for anyone at all.\n" +
                             "Then, through the static, a voice sang.\nBeautiful, and so haunting. I could not\n" +
                             "bring myself to walk away.\"",
                about = new[] { "She was pulled in by the greatest", "hurricane ever seen, after following",
                                "two bright eyes in the rain." } },
            new Character { id = "witheromeo", name = "Storm", trinket = "Trinket_Witheromeo",
                unlockedFromStart = false, difficulty = 3, startsWith = new string[0], his = "its",
                unlockHint = "The administrator brings it its skulls,\nthen gives it a heart of his own to beat with.\n" +
                             "After that, he only has to wait.",
                about = new[] { "The Wither Storm, rewritten by Lorlador", "(totally on purpose). It's far weaker now,",
                                "but on our side." } },
            new Character { id = "thing", name = "Thing", trinket = "Trinket_Thing",
                unlockedFromStart = false, twistedOf = "steve", difficulty = 2, startsWith = new[] { "stone_pickaxe" },
                unlockHint = "Herobrine's first victim was ripped apart,\nput together, and ripped apart again.\n" +
                             "And again, and again, without end.\nHis soul is still out there.",
                about = new[] { "Steve, or what the maze made of him.",
                                "His soul was pieced together and given back,", "to a body with two more arms than before." } }
        };
        /// <summary>
        /// Pairs a perk id with a character id; the table order is the priority IdOf uses when a
        /// player holds several of these perks, so the binding perk mapped to "steve" at the end
        /// loses to any character perk. Each perk id appears once.
        /// </summary>
        private static readonly (string perk, string id)[] ByPerk = {
            ("Perk_Character_Admin", "admin"), ("Perk_Character_Alex", "alex"),
            ("Perk_Character_Knight", "knight"), ("Perk_Character_Jesse", "jesse"),
            ("Perk_Character_Drowned", "drowned"), ("Perk_Character_Derek", "derek"),
            ("Perk_Character_Popbob", "popbob"),
            ("Perk_Character_Archie", "archie"), ("Perk_Character_Cuprum", "cuprum"),
            ("Perk_Character_WBones", "wbones"), ("Perk_Character_Unit", "unit"),
            ("Perk_Character_EndPillar", "endpillar"),
            ("Perk_Character_Eleanor", "eleanor"), ("Perk_Character_Witheromeo", "witheromeo"),
            ("Perk_Character_Thing", "thing"), ("Perk_Binding_Miner", "steve"),
        };
        /// <summary>
        /// Single-entry cache for IdOf: the last player asked about, the perk stamp and perk count
        /// seen then, and the id returned.
        /// </summary>
        private static ENT_Player idOfWho;
        /// <summary>
        /// Starting at -1 keeps the first call from matching the cache, since perkStamp starts at 0
        /// and only counts up.
        /// </summary>
        private static int idOfStamp = -1, idOfCount = -1;
        private static string idOfIs = "";
        /// <summary>
        /// Bumped by PerksPatch after each AddPerk, RemovePerk or RemoveAllPerks call, so a perk
        /// change through those methods invalidates the IdOf cache.
        /// </summary>
        private static int perkStamp;
        /// <summary>
        /// Returns the character id of the player's highest-priority ByPerk perk, or "" when none
        /// matches. Example: perks Perk_Binding_Miner (index 15) and Perk_Character_Alex (index 1)
        /// give "alex". A null player gives "" without touching the cache.
        /// </summary>
        internal static string IdOf(ENT_Player pl) {
            if (pl == null) return "";
            var perks = pl.perks;
            // A null perk list counts as zero perks, so the loop is skipped and the result is "".
            int n = perks?.Count ?? 0;
            // The count check also catches perk list changes made without the patched methods, as
            // long as they change the length.
            if (ReferenceEquals(pl, idOfWho) && idOfStamp == perkStamp && idOfCount == n) return idOfIs;
            // best holds the lowest ByPerk index found so far; starting at Length means none
            // found.
            int best = ByPerk.Length;
            for (int i = 0; i < n; i++) {
                var id = perks[i]?.id;
                if (id == null) continue;
                // Only entries before the current best are searched, since a later one could not
                // win; once best is 0, each further search is empty.
                for (int j = 0; j < best; j++)
                    if (id == ByPerk[j].perk) { best = j; break; }
            }
            // The cache is refreshed even for a "" result, so repeated lookups of a player with no
            // character perk stay cheap.
            idOfWho = pl; idOfStamp = perkStamp; idOfCount = n;
            return idOfIs = best < ByPerk.Length ? ByPerk[best].id : "";
        }
        /// <summary>
        /// Same priority rule for callers that only have a presence test for perk ids: walks ByPerk
        /// in order and returns the character of the first perk the predicate accepts, or "".
        /// </summary>
        internal static string IdOf(Func<string, bool> has) {
            for (int i = 0; i < ByPerk.Length; i++)
                if (has(ByPerk[i].perk)) return ByPerk[i].id;
            return "";
        }

        /// <summary>
        /// Current save location under the BepInEx config folder; island files sit beside it in an
        /// islands subfolder (see IslandPath).
        /// </summary>
        private static string SavePath => Path.Combine(Paths.ConfigPath, "HerobrineNotRemoved", "hnr.json");
        /// <summary>
        /// Made by WriteFile the first time each session that hnr.json is replaced, so it holds the
        /// file as it stood before that session's first write; Data reads it when hnr.json cannot
        /// be read.
        /// </summary>
        private static string BackupPath => SavePath + ".bak";
        /// <summary>
        /// Earlier save location under Unity's persistent data path; Migrate merges it into the
        /// current save and then deletes it.
        /// </summary>
        private static string OldSavePath => Path.Combine(Application.persistentDataPath,
                                                           "HerobrineNotRemoved", "hnr.json");
        /// <summary>
        /// JSON shape of hnr.json, mapped by field name through Json.NET; fields absent from an
        /// older file keep the defaults set here, and Data replaces any list that comes back null.
        /// </summary>
        private class SaveFile {
            public int emeralds;
            /// <summary>
            /// Character id picked outside twisted mode; twisted picks go to selectedTwisted, so
            /// switching modes keeps both.
            /// </summary>
            public string selected = "steve";
            public List<string> unlocked = new List<string>();
            public List<string> achievements = new List<string>();
            public List<string> enderChest = new List<string>();
            public List<string> iridescent = new List<string>();
            /// <summary>
            /// clockEnded is the highest run clock recorded by ClockReached; clockBase is the value
            /// clockEnded had when the run in clockRun began, and RunClock adds game time to it.
            /// </summary>
            public double clockBase, clockEnded;
            public string clockRun = "";
            public bool twisted;
            public string selectedTwisted = "";
            /// <summary>
            /// Older single block list; Data moves its contents into hubs under the selected
            /// character and empties it.
            /// </summary>
            public List<string> hub = new List<string>();
            /// <summary>
            /// Islands still kept inside hnr.json. After a load this is empty unless an island's
            /// own file could not be written, since MoveIslandsOut removes each entry it manages to
            /// write out.
            /// </summary>
            public Dictionary<string, Hub> hubs = new Dictionary<string, Hub>();
        }
        /// <summary>
        /// One character's island, saved as islands/&lt;id&gt;.json.
        /// </summary>
        internal class Hub {
            public List<string> blocks = new List<string>();
            public List<string> furnaces = new List<string>();
            public List<string> chests = new List<string>();
            public List<string> signs = new List<string>();
            public List<string> fires = new List<string>();
            public double leftAt = -1;
        }
        /// <summary>
        /// Loaded save, null until Data first runs; accessors go through Data, so the load work
        /// happens once.
        /// </summary>
        private static SaveFile save;
        /// <summary>
        /// Returns null when the file is missing, unreadable or holds JSON null; exceptions are
        /// logged, not thrown, so a bad file never stops loading.
        /// </summary>
        private static SaveFile Read(string path) {
            try {
                if (File.Exists(path)) return JsonConvert.DeserializeObject<SaveFile>(File.ReadAllText(path));
            } catch (Exception e) { Plugin.Log.LogWarning("[hnr] save (" + Path.GetFileName(path) + "): " + e.Message); }
            return null;
        }
        /// <summary>
        /// Lazy loader with a fixed order: current file, then backup, then the old location merged
        /// in, then empty lists for any null ones, then the legacy hub list converted, then islands
        /// moved out. The result is cached in save, so later reads skip all of it.
        /// </summary>
        private static SaveFile Data {
            get {
                if (save != null) return save;
                save = Read(SavePath);
                // The backup is tried only when hnr.json or its backup exists; with neither, a new
                // save is built below.
                if (save == null && (File.Exists(SavePath) || File.Exists(BackupPath))) {
                    save = Read(BackupPath);
                    if (save != null) Plugin.Log.LogWarning("[hnr] save unreadable: its backup read instead");
                }
                // Migrate runs while save may still be null, in which case it adopts the old file
                // whole.
                Migrate();
                if (save == null) save = new SaveFile();
                if (save.unlocked == null) save.unlocked = new List<string>();
                if (save.achievements == null) save.achievements = new List<string>();
                if (save.enderChest == null) save.enderChest = new List<string>();
                if (save.iridescent == null) save.iridescent = new List<string>();
                if (save.hub == null) save.hub = new List<string>();
                if (save.hubs == null) save.hubs = new Dictionary<string, Hub>();
                // Example: a save with three entries in hub, selected "alex" and no hubs["alex"]
                // gets hubs["alex"] holding those three blocks; an existing hubs entry wins
                // instead. The legacy list is cleared either way, and MoveIslandsOut then writes
                // the entry to that character's island file.
                if (save.hub.Count > 0) {
                    if (!save.hubs.ContainsKey(save.selected ?? "steve"))
                        save.hubs[save.selected ?? "steve"] = new Hub { blocks = new List<string>(save.hub) };
                    save.hub.Clear();
                }
                // Runs on the first load, so islands left in hnr.json by an earlier failed move
                // are retried; with hubs empty it returns at once and writes nothing.
                MoveIslandsOut();
                return save;
            }
        }
        /// <summary>
        /// Writes each island held in hnr.json to its own file and drops it from the save only
        /// after that write succeeds. A failed island is put in the islands cache, so HubOf serves
        /// the same object that is still saved in hnr.json.
        /// </summary>
        private static void MoveIslandsOut() {
            if (save.hubs.Count == 0) return;
            int n = save.hubs.Count;
            bool all = true;
            // Iterates over a copy because entries are removed from save.hubs inside the loop.
            foreach (var kv in save.hubs.ToList()) {
                if (kv.Value == null) continue;
                bool ok = WriteNow(IslandPath(kv.Key), JsonConvert.SerializeObject(kv.Value));
                all &= ok;
                // Removing the cached entry makes HubOf read the freshly written file next time.
                if (ok) { save.hubs.Remove(kv.Key); islands.Remove(kv.Key); }
                else islands[kv.Key] = kv.Value;
            }
            // Islands that failed to write stay in hnr.json so no island is lost; the move is
            // retried on the next load.
            if (!all) {
                // hnr.json is still rewritten below, so the islands that did move are no longer
                // duplicated in it.
                Plugin.Log.LogWarning("[hnr] the islands could not all be moved out of hnr.json: kept there for now");
                WriteNow(SavePath, JsonConvert.SerializeObject(save, Formatting.Indented));
                return;
            }
            // Every write succeeded, so the map is cleared and hnr.json is rewritten without the
            // islands.
            save.hubs.Clear();
            WriteNow(SavePath, JsonConvert.SerializeObject(save, Formatting.Indented));
            Plugin.Log.LogInfo("[hnr] " + n + " island(s) moved out of hnr.json into islands/");
        }
        /// <summary>
        /// Serializes on the calling thread, so the queued text is a snapshot of the save at this
        /// call, and later changes on the game thread cannot be half-written by the background
        /// drain.
        /// </summary>
        private static void Write() {
            string text = JsonConvert.SerializeObject(Data, Formatting.Indented);
            WriteSoon(SavePath, () => text);
        }
        /// <summary>
        /// Lock order is always fileGate before writeGate (Drain, FlushWrites, WriteNow), and
        /// WriteSoon takes writeGate alone, so the two locks cannot deadlock. writeGate guards the
        /// queue and the writing flag; fileGate keeps file writes one at a time.
        /// </summary>
        private static readonly object writeGate = new object(), fileGate = new object();
        /// <summary>
        /// Latest pending text per path; a second request for the same path before the drain
        /// reaches it replaces the first, so only the newest state is written.
        /// </summary>
        private static readonly Dictionary<string, Func<string>> writePending = new Dictionary<string, Func<string>>();
        /// <summary>
        /// Paths whose .bak has already been made this session; WriteFile locks the set itself
        /// because it runs on both the worker and the game thread.
        /// </summary>
        private static readonly HashSet<string> backedUp = new HashSet<string>();
        /// <summary>
        /// writing is true while a drain worker is queued or running, so at most one runs at a
        /// time; quitHooked makes the quit handler register only once.
        /// </summary>
        private static bool writing, quitHooked;
        /// <summary>
        /// Island cache by character id, filled by HubOf and seeded by MoveIslandsOut with islands
        /// still kept in hnr.json.
        /// </summary>
        private static readonly Dictionary<string, Hub> islands = new Dictionary<string, Hub>();
        /// <summary>
        /// Queues a write for path and starts a thread-pool drain if none is running. The text
        /// delegate runs on the worker, so callers hand in either a prebuilt string or a snapshot.
        /// </summary>
        private static void WriteSoon(string path, Func<string> text) {
            // On the first queued write, a quit handler is added that saves the dungeon and then
            // writes all pending files synchronously, so changes queued just before closing are
            // not left to the background worker.
            if (!quitHooked) {
                quitHooked = true;
                Application.quitting += () => {
                    try { Dungeon.World?.SaveNow(); }
                    catch (Exception e) { Plugin.Log.LogWarning("[hnr] the dungeon kept as the game closes: " + e.Message); }
                    FlushWrites();
                };
            }
            lock (writeGate) {
                writePending[path] = text;
                // A drain is already running and will pick this path up, since it loops until the
                // queue is empty.
                if (writing) return;
                writing = true;
            }
            ThreadPool.QueueUserWorkItem(_ => Drain());
        }
        /// <summary>
        /// Worker loop: takes one pending path at a time and writes it, holding fileGate across the
        /// take and the write, so WriteNow and FlushWrites never run between them.
        /// </summary>
        private static void Drain() {
            for (;;) {
                lock (fileGate) {
                    string path; Func<string> text;
                    lock (writeGate) {
                        // writing is cleared under the same lock that WriteSoon checks, so a
                        // request arriving after this point starts a new worker instead of waiting
                        // in the queue with no worker to drain it.
                        if (writePending.Count == 0) { writing = false; break; }
                        var first = writePending.First();
                        path = first.Key; text = first.Value;
                        writePending.Remove(path);
                    }
                    // A failed write is logged and dropped from the queue; the data is written
                    // again only when another write is requested for that path.
                    try { WriteFile(path, text()); }
                    catch (Exception e) { Plugin.Log.LogWarning("[hnr] save (" + Path.GetFileName(path) + "): " + e.Message); }
                }
            }
        }
        /// <summary>
        /// Writes everything still queued on the calling thread; taking fileGate first waits out
        /// any write the drain has in progress.
        /// </summary>
        internal static void FlushWrites() {
            lock (fileGate) {
                List<KeyValuePair<string, Func<string>>> rest;
                lock (writeGate) {
                    rest = writePending.ToList();
                    writePending.Clear();
                }
                foreach (var kv in rest) try { WriteFile(kv.Key, kv.Value()); }
                    catch (Exception e) { Plugin.Log.LogWarning("[hnr] save (" + Path.GetFileName(kv.Key) + "): " + e.Message); }
            }
        }
        /// <summary>
        /// Writes at once on the calling thread and reports success. The queued entry for the same
        /// path is removed first, so an older queued text cannot later overwrite this one.
        /// </summary>
        private static bool WriteNow(string path, string text) {
            lock (fileGate) {
                lock (writeGate) writePending.Remove(path);
                try { WriteFile(path, text); return true; }
                catch (Exception e) { Plugin.Log.LogWarning("[hnr] save (" + Path.GetFileName(path) + "): " + e.Message); }
            }
            return false;
        }
        /// <summary>
        /// Writes to path.tmp and then moves it into place, so a failure while writing the text
        /// leaves the existing file intact. Before the first replacement of each path in a session,
        /// the current file is copied to path.bak.
        /// </summary>
        private static void WriteFile(string path, string text) {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, text);
            if (File.Exists(path)) {
                bool first;
                lock (backedUp) first = backedUp.Add(path);
                if (first) File.Copy(path, path + ".bak", true);
                // File.Move throws when the destination exists, hence the delete first.
                File.Delete(path);
            }
            File.Move(tmp, path);
        }
        /// <summary>
        /// Brings in a save from OldSavePath. With no current save it adopts the old one; otherwise
        /// it merges: unlocks and achievements are unioned, emeralds take the larger count, and the
        /// old ender chest is used only if the current one is missing or all its slots are empty.
        /// Any failure is logged and leaves the old file in place.
        /// </summary>
        private static void Migrate() {
            var oldPath = OldSavePath;
            try {
                if (!File.Exists(oldPath)) return;
                var old = Read(oldPath);
                if (old == null) {
                    Plugin.Log.LogWarning("[hnr] an old save at " + oldPath + " could not be read: left where it is");
                    return;
                }
                if (save == null) save = old; else {
                    if (save.unlocked == null) save.unlocked = new List<string>();
                    if (save.achievements == null) save.achievements = new List<string>();
                    foreach (var id in old.unlocked ?? new List<string>())
                        if (!save.unlocked.Contains(id)) save.unlocked.Add(id);
                    foreach (var id in old.achievements ?? new List<string>())
                        if (!save.achievements.Contains(id)) save.achievements.Add(id);
                    save.emeralds = Math.Max(save.emeralds, old.emeralds);
                    // Example: a current chest of three empty strings is replaced by the old list,
                    // while a chest with any filled slot is kept.
                    if (save.enderChest == null || save.enderChest.All(string.IsNullOrEmpty))
                        if (old.enderChest != null) save.enderChest = old.enderChest;
                }
                if (save.unlocked == null) save.unlocked = new List<string>();
                if (save.achievements == null) save.achievements = new List<string>();
                if (save.enderChest == null) save.enderChest = new List<string>();
                // WriteNow is used rather than the queue, so the read-back below checks the file
                // actually on disk.
                bool wrote = WriteNow(SavePath, JsonConvert.SerializeObject(save, Formatting.Indented));
                // The old save is deleted only once the new one is written and reads back, so a
                // failed write never loses progress.
                if (!wrote || Read(SavePath) == null) {
                    Plugin.Log.LogWarning("[hnr] the moved save could not be read back: the old one kept");
                    return;
                }
                File.Delete(oldPath);
                var dir = Path.GetDirectoryName(oldPath);
                // The old folder is removed only when nothing else is left in it.
                if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any())
                    Directory.Delete(dir);
                Plugin.Log.LogInfo("[hnr] save moved from " + oldPath + " to " + SavePath);
            } catch (Exception e) {
                Plugin.Log.LogWarning("[hnr] moving the old save: " + e.Message);
            }
        }

        /// <summary>
        /// Characters flagged unlockedFromStart count as unlocked even after ResetProgress clears
        /// the list.
        /// </summary>
        internal static bool Unlocked(Character c) => c.unlockedFromStart || Data.unlocked.Contains(c.id);
        internal static int Emeralds {
            get => Data.emeralds;
            // An unchanged value skips the write.
            set { if (Data.emeralds == value) return; Data.emeralds = value; Write(); }
        }
        internal static bool HasAchievement(string id) => Data.achievements.Contains(id);
        internal static List<string> EnderChestSaved => Data.enderChest;
        /// <summary>
        /// Stores the given list itself rather than a copy, and queues a save.
        /// </summary>
        internal static void SaveEnderChest(List<string> slots) { Data.enderChest = slots; Write(); }
        /// <summary>
        /// A player with no character perk maps to the "steve" island.
        /// </summary>
        internal static string HubKey(ENT_Player pl) { var who = IdOf(pl); return who == "" ? "steve" : who; }
        /// <summary>
        /// Characters invalid in file names are replaced with '_' to form a valid file name; a null
        /// id uses "steve".
        /// </summary>
        private static string IslandPath(string who) {
            var name = who ?? "steve";
            foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return Path.Combine(Paths.ConfigPath, "HerobrineNotRemoved", "islands", name + ".json");
        }
        /// <summary>
        /// Tries the island file and then its .bak, returning the first that parses to a non-null
        /// Hub; null means neither did, and HubOf then starts an empty island.
        /// </summary>
        private static Hub ReadIsland(string who) {
            var path = IslandPath(who);
            foreach (var p in new[] { path, path + ".bak" }) {
                try {
                    if (File.Exists(p)) {
                        var h = JsonConvert.DeserializeObject<Hub>(File.ReadAllText(p));
                        if (h != null) {
                            if (p != path) Plugin.Log.LogWarning("[hnr] " + who + "'s island unreadable: its backup read instead");
                            return h;
                        }
                    }
                } catch (Exception e) { Plugin.Log.LogWarning("[hnr] " + who + "'s island (" + Path.GetFileName(p) + "): " + e.Message); }
            }
            return null;
        }
        internal static Hub HubOf(string who) {
            // Reading Data first makes sure the save is loaded, so islands still held in hnr.json
            // are in the cache before the disk is tried.
            var d = Data;
            // A cached null is treated as missing and read again.
            if (!islands.TryGetValue(who, out var h) || h == null) islands[who] = h = ReadIsland(who) ?? new Hub();
            // Null lists from an island file are replaced, so callers can use every list without
            // checks.
            if (h.blocks == null) h.blocks = new List<string>();
            if (h.furnaces == null) h.furnaces = new List<string>();
            if (h.chests == null) h.chests = new List<string>();
            if (h.signs == null) h.signs = new List<string>();
            if (h.fires == null) h.fires = new List<string>();
            return h;
        }
        /// <summary>
        /// Snapshots the island's lists before queueing, because the worker serializes later while
        /// the game may keep changing the live lists.
        /// </summary>
        internal static void SaveHub(string who) {
            var h = HubOf(who);
            var copy = new Hub { blocks = new List<string>(h.blocks), furnaces = new List<string>(h.furnaces),
                                 chests = new List<string>(h.chests), signs = new List<string>(h.signs),
                                 fires = new List<string>(h.fires), leftAt = h.leftAt };
            WriteSoon(IslandPath(who), () => JsonConvert.SerializeObject(copy));
            // If this island's file could not be written at load, it still lives in hnr.json, so
            // the save is rewritten too.
            if (Data.hubs.ContainsKey(who)) Write();
        }
        /// <summary>
        /// Per-id texture and model-path caches; entries are never removed, so each id's result,
        /// null included, is looked up once.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> skins = new Dictionary<string, Texture2D>();
        private static readonly Dictionary<string, string> models = new Dictionary<string, string>();

        /// <summary>
        /// Game flag holding "runId|mark": a GUID without dashes and the game time last written, in
        /// invariant culture.
        /// </summary>
        private const string RunFlag = "hnr_run";
        /// <summary>
        /// Returns the current run id, making a new one when the flag has none or game time has
        /// gone back more than a second from the mark. Example: flag "abc|12.5" at game time 3
        /// gives 3 + 1 &lt; 12.5, so a new run starts; at game time 20 the id stays "abc" and the
        /// mark becomes 20. Without a game manager it returns "".
        /// </summary>
        internal static string RunId() {
            var gm = CL_GameManager.gMan;
            if (gm == null) return "";
            var raw = ""; try { raw = CL_GameManager.GetGameFlag(RunFlag)?.data ?? ""; } catch { }
            // A missing or malformed mark parses as 0.
            var parts = raw.Split('|');
            var id = parts[0];
            float mark = parts.Length > 1 && float.TryParse(parts[1], System.Globalization.NumberStyles.Float,
                         System.Globalization.CultureInfo.InvariantCulture, out var m) ? m : 0f;
            float now = gm.GetGameTime();
            if (string.IsNullOrEmpty(id) || now + 1f < mark) { id = NewRun(); mark = 0f; }
            // The flag is rewritten only when game time has moved past the mark.
            if (now > mark) {
                try { CL_GameManager.SetGameFlag(RunFlag, true,
                        id + "|" + now.ToString(System.Globalization.CultureInfo.InvariantCulture), false, false); }
                catch (Exception e) { Plugin.Log.LogWarning("[hnr] run flag: " + e.Message); }
            }
            return id;
        }
        /// <summary>
        /// Starts a run with mark 0 and sets the hnr_mines flag's data to empty.
        /// </summary>
        private static string NewRun() {
            var id = Guid.NewGuid().ToString("N");
            try {
                CL_GameManager.SetGameFlag(RunFlag, true, id + "|0", false, false);
                CL_GameManager.SetGameFlag("hnr_mines", true, "", false, false);
            } catch (Exception e) { Plugin.Log.LogWarning("[hnr] new run: " + e.Message); }
            return id;
        }
        /// <summary>
        /// Total clock across runs: the base fixed when this run began plus the current game time.
        /// Example: clockEnded 100 and a new run at game time 5 give clockBase 100 and a result of
        /// 105. Without a game manager it returns clockEnded.
        /// </summary>
        internal static double RunClock() {
            var gm = CL_GameManager.gMan;
            if (gm == null) return Data.clockEnded;
            var id = RunId();
            // clockBase is set once per run id, so repeated calls within one run keep the same
            // base.
            if (id != Data.clockRun) { Data.clockRun = id; Data.clockBase = Data.clockEnded; Write(); }
            return Data.clockBase + gm.GetGameTime();
        }
        /// <summary>
        /// Keeps only the highest value; a smaller or equal t is ignored without a write.
        /// </summary>
        internal static void ClockReached(double t) {
            if (t <= Data.clockEnded) return;
            Data.clockEnded = t;
            Write();
        }
        /// <summary>
        /// Writes only when the id is new.
        /// </summary>
        internal static void Unlock(string id) { if (Data.unlocked.Contains(id)) return; Data.unlocked.Add(id); Write(); }
        /// <summary>
        /// Writes even when both were already present; a null or empty reward unlocks nothing.
        /// </summary>
        internal static void AddAchievement(string id, string reward) {
            if (!Data.achievements.Contains(id)) Data.achievements.Add(id);
            if (!string.IsNullOrEmpty(reward) && !Data.unlocked.Contains(reward)) Data.unlocked.Add(reward);
            Write();
        }
        internal static bool IsIridescent(string id) => Data.iridescent.Contains(id);
        internal static void AddIridescent(string id) => AddIridescent(new List<string> { id });
        internal static void AddIridescent(List<string> ids) {
            bool changed = false;
            foreach (var id in ids) if (!Data.iridescent.Contains(id)) { Data.iridescent.Add(id); changed = true; }
            if (changed) Write();
        }
        internal static void ClearIridescent() { Data.iridescent.Clear(); Write(); }
        /// <summary>
        /// Returns false and writes nothing when the achievement was not held; otherwise its
        /// iridescent mark is dropped too.
        /// </summary>
        internal static bool ForgetAchievement(string id) {
            if (!Data.achievements.Remove(id)) return false;
            Data.iridescent.Remove(id);
            Write();
            return true;
        }
        /// <summary>
        /// Clears achievements, unlocks and iridescent marks but keeps emeralds, the ender chest,
        /// the clock and islands. The normal selection falls back to All[0] if it is no longer
        /// unlocked; the twisted one is left for Selected to check.
        /// </summary>
        internal static void ResetProgress() {
            Data.achievements.Clear();
            Data.unlocked.Clear();
            Data.iridescent.Clear();
            var sel = All.Find(m => m.id == Data.selected);
            if (sel == null || !Unlocked(sel)) Data.selected = All[0].id;
            Write();
        }
        internal static bool Twisted {
            get => Data.twisted;
            set { if (Data.twisted == value) return; Data.twisted = value; Write(); }
        }
        /// <summary>
        /// Name for a locked card: a twisted variant shows its base's name, a blockedSafe character
        /// its own name, and any other character "???".
        /// </summary>
        internal static string LockedName(Character c) {
            var baseC = BaseOf(c);
            return baseC != null ? baseC.name : (c.blockedSafe ? c.name : "???");
        }
        /// <summary>
        /// Null for a non-twisted character or when no entry has the base id.
        /// </summary>
        internal static Character BaseOf(Character c) =>
            c?.twistedOf != null ? All.Find(x => x.id == c.twistedOf) : null;
        /// <summary>
        /// First twisted variant whose base is c, or null.
        /// </summary>
        internal static Character TwistOf(Character c) =>
            c != null ? All.Find(x => x.twistedOf == c.id) : null;
        /// <summary>
        /// Outside twisted mode only base characters are shown; in twisted mode only twisted
        /// variants whose base is unlocked. Example: in twisted mode "thing" shows once "steve" is
        /// unlocked, which it is from the start.
        /// </summary>
        internal static bool Shown(Character c) {
            if (!Twisted) return c.twistedOf == null;
            var baseC = BaseOf(c);
            return baseC != null && Unlocked(baseC);
        }
        /// <summary>
        /// Cached filter of All by Shown, rebuilt when twisted mode, the unlocked list's identity
        /// or its count changes. The returned list is shared, so callers must not change it.
        /// </summary>
        internal static List<Character> Listed {
            get {
                var unlocked = Data.unlocked;
                if (listed == null || listedTwisted != Twisted || !ReferenceEquals(listedOf, unlocked) || listedUnlocked != unlocked.Count) {
                    listed = All.FindAll(Shown);
                    listedTwisted = Twisted; listedOf = unlocked; listedUnlocked = unlocked.Count;
                }
                return listed;
            }
        }
        private static List<Character> listed;
        private static bool listedTwisted;
        private static List<string> listedOf;
        private static int listedUnlocked = -1;
        internal static List<string> UnlockedIds => Data.unlocked;
        private static readonly Dictionary<string, string[]> hintLines = new Dictionary<string, string[]>();
        private static readonly Dictionary<string, string[]> lockedAbout = new Dictionary<string, string[]>();
        /// <summary>
        /// Splits the hint at newlines once per distinct text and caches the array; a null hint
        /// gives a single empty line. Returned arrays are shared between callers.
        /// </summary>
        internal static string[] HintLines(Character c) {
            var key = c.unlockHint ?? "";
            if (!hintLines.TryGetValue(key, out var lines)) hintLines[key] = lines = key.Split('\n');
            return lines;
        }
        /// <summary>
        /// Locked description: "Not yet." followed by the hint lines, cached per hint text, so
        /// characters with the same hint share one array.
        /// </summary>
        internal static string[] LockedAbout(Character c) {
            var key = c.unlockHint ?? "";
            if (!lockedAbout.TryGetValue(key, out var about)) {
                var list = new List<string> { "Not yet." };
                list.AddRange(HintLines(c));
                lockedAbout[key] = about = list.ToArray();
            }
            return about;
        }
        /// <summary>
        /// In twisted mode, returns the stored twisted pick if it is shown, unlocked and not soon,
        /// else the first such entry in All. Otherwise, or if none qualifies, it returns the stored
        /// normal pick if it is a base character, unlocked and not soon, else All[0].
        /// </summary>
        internal static Character Selected {
            get {
                if (Twisted) {
                    var t = All.Find(x => x.id == Data.selectedTwisted);
                    if (t != null && Shown(t) && Unlocked(t) && !t.soon) return t;
                    t = All.Find(x => Shown(x) && Unlocked(x) && !x.soon);
                    if (t != null) return t;
                }
                var c = All.Find(x => x.id == Data.selected);
                return c != null && c.twistedOf == null && Unlocked(c) && !c.soon ? c : All[0];
            }
            // Twisted variants go to selectedTwisted and others to selected, so each mode keeps
            // its own pick.
            set {
                if (value.twistedOf != null) Data.selectedTwisted = value.id; else Data.selected = value.id;
                Write();
            }
        }
        /// <summary>
        /// Skin texture for the player's character, with "steve" when none is found; files load
        /// from characters/&lt;id&gt;/skin.png once per id.
        /// </summary>
        internal static Texture2D SkinOf(ENT_Player pl) {
            var who = IdOf(pl);
            if (who == "") who = "steve";
            // These runtime skins are checked before the cache and never stored in it, so a later
            // change to them is picked up.
            if (who == "cuprum" && CuprumOxide.Skin != null) return CuprumOxide.Skin;
            if (who == "admin" && LorladorOp.On && LorladorOp.Skin != null) return LorladorOp.Skin;
            if (!skins.TryGetValue(who, out var tex))
                skins[who] = tex = MinerPickaxe.Load(Path.Combine(HNRMenu.Dir, "characters", who, "skin.png"));
            return tex;
        }
        /// <summary>
        /// Path of characters/&lt;id&gt;/model.json if the file exists, else null, cached per id;
        /// an empty id looks in the steve folder but is cached under "". The runtime model for
        /// "admin" wins when LorladorOp is on and has both a skin and a model.
        /// </summary>
        internal static string ModelOf(ENT_Player pl) {
            var who = IdOf(pl);
            if (who == "admin" && LorladorOp.On && LorladorOp.Skin != null && LorladorOp.Model != null)
                return LorladorOp.Model;
            if (!models.TryGetValue(who, out var path))
                models[who] = path = File.Exists(path = Path.Combine(HNRMenu.Dir, "characters",
                                                                     who == "" ? "steve" : who, "model.json"))
                                         ? path : null;
            return path;
        }
        /// <summary>
        /// Loads each character's portrait.png and card_bg.png; entries already holding a texture
        /// are skipped, so a second call only retries those still null.
        /// </summary>
        internal static void LoadPortraits() {
            foreach (var mascot in All) {
                if (mascot.portrait == null)
                    mascot.portrait = MinerPickaxe.Load(Path.Combine(HNRMenu.Dir, "characters", mascot.id,
                                                                     "portrait.png"));
                // The card background is set to repeat only when it loaded.
                if (mascot.cardBack == null && (mascot.cardBack = MinerPickaxe.Load(Path.Combine(HNRMenu.Dir,
                                                   "characters", mascot.id, "card_bg.png"))) != null)
                    mascot.cardBack.wrapMode = TextureWrapMode.Repeat;
            }
        }
        /// <summary>
        /// Postfix on AddPerk, both RemovePerk overloads and RemoveAllPerks; it ignores the
        /// arguments and only bumps perkStamp.
        /// </summary>
        [HarmonyPatch]
        private static class PerksPatch {
            private static IEnumerable<MethodBase> TargetMethods() {
                yield return AccessTools.Method(typeof(ENT_Player), "AddPerk");
                yield return AccessTools.Method(typeof(ENT_Player), "RemovePerk", new[] { typeof(Perk), typeof(bool) });
                yield return AccessTools.Method(typeof(ENT_Player), "RemovePerk", new[] { typeof(string), typeof(bool) });
                yield return AccessTools.Method(typeof(ENT_Player), "RemoveAllPerks");
            }
            private static void Postfix() => perkStamp++;
        }
        /// <summary>
        /// When CL_GameManager starts a fresh run, a new run id is made; resuming a saved run keeps
        /// the id stored in the game flag, so the clock continues.
        /// </summary>
        [HarmonyPatch(typeof(CL_GameManager), "Start")]
        private static class RunStartPatch {
            private static void Postfix() {
                try {
                    if (CL_SaveManager.isSavedRun || CL_SaveManager.loadSessionSaveOnLoad) return;
                    NewRun();
                } catch (Exception e) { Plugin.Log.LogWarning("[hnr] run start: " + e.Message); }
            }
        }
        [HarmonyPatch(typeof(CL_GameManager), "EndGameSequence")]
        private static class RunEndPatch {
            private static void Prefix() {
                try {
                    // Runs before the end sequence, and only when HnrMachines.Run is set; it
                    // records the run clock, so the next run's base starts from it.
                    if (HnrMachines.Run) ClockReached(RunClock());
                } catch (Exception e) { Plugin.Log.LogWarning("[hnr] run end clock: " + e.Message); }
            }
        }
    }
}
