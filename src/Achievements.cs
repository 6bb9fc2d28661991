/*
 * Keeps the fixed list of achievements and decides which page of the board each one goes on and
 * whether it is shown. Grant is the one way to make an achievement: it refuses unknown ids, ones
 * already made and, unless cheating, anything outside a campaign run. It then records the id with
 * its reward in the character save and announces it in chat with a chime. The chime is read from
 * disk by a coroutine on first need, and an announcement made before it arrives waits a short
 * while for it. Console commands for testing are added by a Harmony postfix on the game's command
 * setup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;

namespace HerobrineNotRemoved;

// Achievements: each is announced in chat with a chime, and most unlock a character.
internal sealed class Achievement
{
    /// <summary>
    /// reward and heldReward are character ids that IsTwisted checks; reward is also passed to the
    /// save by Grant and named by Tell as the character unlocked.
    /// </summary>
    internal string id, name, about, reward, rewardText, heldReward, brief, character;
    // character is set only on escapes, the one-per-character wins.
    internal bool challenge, secret, hidden;
}

/// <summary>
/// Achievements are stored through HNRCharacters and not here, so wiping that save also wipes every
/// achievement.
/// </summary>
internal static class Achievements
{
    /// <summary>
    /// Ids that match entries in All, for callers to pass to Grant, Has or Announce.
    /// </summary>
    internal const string SeaGift = "sea_gift";
    internal const string WhiteEyesBane = "white_eyes_bane";
    internal const string AbyssAlex = "abyss_alex";
    internal const string AbyssSteve = "abyss_steve";
    internal const string Audience = "audience";
    internal const string BazaarThief = "bazaar_thief";
    internal const string Spellbound = "spellbound";
    internal const string OxideFriend = "oxide_friend";
    internal const string WBonesFreed = "wbones_freed";
    internal const string UnitAwake = "unit_awake";
    internal const string EndRing = "end_ring";
    internal const string RainOrShine = "rain_or_shine";
    internal const string MazeRead = "maze_read";
    internal const string MazeThing = "maze_thing";
    internal const string FunnyWayBack = "funny_way_back";
    internal const string JohnSlain = "john_slain";
    internal const string StormSlain = "storm_slain";
    internal const string StormRewritten = "storm_rewritten";
    /// <summary>
    /// Unlike the constants above, this value matches no id in All.
    /// </summary>
    internal const string StormKilledFlag = "hnr-storm-killed";

    // The completion chime, read from disk once, lazily.
    private static AudioClip chime;
    /// <summary>
    /// Set by the first Preload that has a host and never cleared, so if the file is missing or
    /// fails to load, the chime stays null for the rest of the session.
    /// </summary>
    private static bool loading;

    // Which page of the board a trophy is on.
    internal static string Section(Achievement a) =>
        a.character != null ? "ESCAPE" : a.secret ? "SECRET" : "MAIN";

    // An escape is one per character: go home as that character.
    private static Achievement Win(string who, string name, string about = null)
    {
        // A who with no matching character still works: the text falls back to the raw id.
        HNRCharacters.Character c = HNRCharacters.All.Find(x => x.id == who);
        // For example, Win("steve", "Home, at Last") gives the id "win_steve" and, unless about is
        // passed, the text "Go home as" followed by the character's call name or, failing that,
        // its name.
        return new Achievement { id = "win_" + who, name = name, challenge = true, character = who, about = about ?? "Go home as " + (c == null ? who : c.callName ?? c.name) };
    }

    // The escape card for a character, or null if it has none.
    internal static Achievement WinOf(string who) => All.Find(a => a.character == who);
    // True when the trophy's character or rewards are a twisted character.
    internal static bool IsTwisted(Achievement a)
    {
        // Null ids are skipped, and any one of the three being a character with twistedOf set is
        // enough.
        foreach (string id in new[] { a.character, a.reward, a.heldReward })
            if (id != null && HNRCharacters.All.Exists(c => c.id == id && c.twistedOf != null)) return true;
        return false;
    }
    // Hidden trophies stay off the board; escapes show for their own age once their character is unlocked.
    internal static bool Visible(Achievement a)
    {
        // Hidden entries stay in All so that Grant can still find them.
        if (a.hidden) return false;
        if (a.character == null) return true;                    // main and secret are the same board for both ages
        // An escape only shows when its twistedness matches the current HNRCharacters.Twisted
        // setting.
        if (IsTwisted(a) != HNRCharacters.Twisted) return false; // each age has its own set of escapes
        HNRCharacters.Character c = HNRCharacters.All.Find(x => x.id == a.character);
        // An escape whose character id is not found is shown rather than hidden.
        return c == null || HNRCharacters.Unlocked(c);
    }

    /// <summary>
    /// Being marked iridescent is what counts as a win in one's own way; GrantOwnWay adds that
    /// mark.
    /// </summary>
    internal static bool OwnWay(string id) => HNRCharacters.IsIridescent(id);

    internal static void GrantOwnWay(string id)
    {
        // Grant would refuse outside the campaign anyway, but this return also keeps the
        // iridescent mark from being added.
        if (!HNRStart.CampaignRun) return;
        Grant(id);
        // This runs even when Grant returned early because the achievement was already made, so a
        // later win in one's own way still adds the mark.
        HNRCharacters.AddIridescent(id);
        Plugin.Log.LogInfo("[achievements] " + id + ": won their own way");
    }

    internal static string OwnWayLabel(HNRCharacters.Character c) => "Won as " + c.name + " in " + c.his + " own way";

    /// <summary>
    /// Reads the character save, so a made achievement lasts as long as that save does.
    /// </summary>
    internal static bool Has(string id) => HNRCharacters.HasAchievement(id);

    // The board, in the order it's shown.
    internal static readonly List<Achievement> All = new()
    {
        new Achievement { id = "abyss_steve", name = "Never Gave Up", challenge = true, reward = "jesse", about = "Reach the Abyss as Steve" },
        new Achievement { id = "abyss_alex", name = "Sword First", challenge = true, reward = "knight", about = "Reach the Abyss as Alex" },
        new Achievement { id = "spellbound", name = "Spellbound", challenge = true, reward = "archie", about = "Put three enchantments on a single item", brief = "Enchant one item three times" },
        new Achievement { id = "oxide_friend", name = "Oxide's Only Friend", challenge = true, reward = "cuprum", about = "Have Cuprum forged" },
        new Achievement { id = "white_eyes_bane", name = "White Eyes Bane", challenge = true, reward = "admin", about = "Bring down Herobrine in the Void's arena", brief = "Defeat Herobrine in the Void" },
        new Achievement { id = "storm_slain", name = "Clearer Skies", challenge = true, rewardText = "Nothing yet", about = "Kill the Wither Storm and make it home", brief = "Kill the Wither Storm" },
        Win("steve", "Home, at Last"),
        Win("alex", "No Regrets"),
        Win("knight", "Village Kept"),
        Win("jesse", "Hero Twice Over"),
        Win("derek", "Looked Away"),
        Win("popbob", "Duped Out"),
        Win("drowned", "Surfaced"),
        Win("wbones", "Bad to the Bone"),
        Win("unit", "Rejoined"),
        Win("archie", "Still Searching"),
        Win("cuprum", "Built to Last"),
        Win("endpillar", "The End"),
        Win("eleanor", "After the Storm"),
        Win("admin", "Removal Complete"),
        Win("witheromeo", "Eye of the Storm"),
        Win("thing", "Arms Wide Open", "Go home as Steve"),
        Win("twisted_bob", "Only Winning"),

        // The secret board.
        new Achievement { id = "bazaar_thief", name = "Five Finger Discount", challenge = true, secret = true, reward = "popbob", about = "Leave the Bazaar with something you never paid for", brief = "Leave the Bazaar without paying" },
        new Achievement { id = "audience", name = "An Audience", challenge = true, secret = true, reward = "derek", about = "Be seen by the King in Yellow", brief = "Meet the King in Yellow" },
        new Achievement { id = "sea_gift", name = "Beneath It All", challenge = true, secret = true, reward = "drowned", about = "Pull the trident from the very bottom of the Void's island", brief = "Pull the trident under the Void" },
        new Achievement { id = "wbones_freed", name = "A Bone to Pick", challenge = true, secret = true, reward = "wbones", about = "Pull the sword from the skeleton pinned to a wall", brief = "Free the skeleton on a wall" },
        new Achievement { id = "unit_awake", name = "Something Far Bigger", challenge = true, secret = true, reward = "unit", about = "Wake the sleeping head", brief = "Wake the head" },
        new Achievement { id = "end_ring", name = "The Circle Waits", challenge = true, secret = true, reward = "endpillar", about = "Kill the End Pillar out on the ring past the shore", brief = "Kill the End Pillar" },
        new Achievement { id = "rain_or_shine", name = "Rain or Shine", challenge = true, secret = true, reward = "eleanor", about = "Stay by a radio until her song is over", brief = "Hear her song to the end" },
        new Achievement { id = "storm_rewritten", name = "Totally on Purpose", challenge = true, secret = true, reward = "witheromeo", about = "Rewrite the Wither Storm as Lorlador and make it home", brief = "Rewrite the Wither Storm" },
        new Achievement { id = "john_slain", name = "Curse Broken", challenge = true, secret = true, rewardText = "Nothing yet", about = "Kill John", brief = "Kill John" },
        new Achievement { id = "maze_thing", name = "The Maze Thing", challenge = true, secret = true, reward = "thing", about = "Save him." },
        new Achievement { id = "funny_way_back", name = "Problem?", challenge = true, secret = true, reward = "twisted_bob", about = "Trolled by a Bob from somewhere worse.", brief = "Take a funny way back" },

        // hidden: still in `All` so it can be made, just never drawn.
        new Achievement { id = "maze_read", name = "DUNGEON_STEVE", hidden = true, about = "" },
    };


    // Achievements already refused this run, so each is logged once.
    private static readonly HashSet<string> refused = new HashSet<string>();

    private static System.Collections.IEnumerator LoadChime()
    {
        string p = Path.Combine(HNRMenu.Dir, "challenge_complete.ogg");
        // With no file, the coroutine ends without setting chime; Tell then falls back to waiting
        // and plays nothing.
        if (!File.Exists(p)) yield break;
        using UnityWebRequest req = UnityWebRequestMultimedia.GetAudioClip("file://" + p, AudioType.OGGVORBIS);
        yield return req.SendWebRequest();
        if (req.result == UnityWebRequest.Result.Success) chime = HnrClip.Named(req);
    }

    // Starts reading the chime if it hasn't started yet.
    internal static void Preload()
    {
        // With no plugin instance there is nothing to run the coroutine on; loading stays false,
        // so a later call can still start it.
        if (loading || Plugin.Instance == null) return;
        loading = true;
        Plugin.Instance.StartCoroutine(LoadChime());
    }

    internal static void Grant(string id, bool quiet = false, float after = 0f, bool cheat = false)
    {
        Achievement a = All.Find(x => x.id == id);
        // Repeat calls for an achievement already made do nothing, so it is never recorded or
        // announced twice.
        if (a == null || Has(id)) return;
        // cheat is how the console commands get past the campaign check.
        if (!cheat && !HNRStart.CampaignRun)
        {
            // Not in the campaign, not made. Said once per run per badge.
            if (refused.Add(id)) Plugin.Log.LogInfo("[achievements] " + a.name + ": not in the campaign, not made");
            return;
        }

        // Always registered even in quiet mode: quiet only suppresses the chat and chime, not
        // the unlock itself.
        HNRCharacters.AddAchievement(id, a.reward);
        Plugin.Log.LogInfo("[achievements] made: " + a.name);

        if (quiet) return;
        // Starts loading the chime early; if it is not ready yet, Tell falls back to
        // ChimeWhenLoaded.
        Preload();
        // A delay is only used when there is a host for the coroutine; otherwise the announcement
        // is made at once.
        if (after > 0f && Plugin.Instance != null) Plugin.Instance.StartCoroutine(TellLater(a, after));
        else Tell(a);
    }

    // Announces after a real-time delay.
    private static System.Collections.IEnumerator TellLater(Achievement a, float after)
    {
        // The delay runs on real time, so it still ends while Time.timeScale is zero.
        yield return new WaitForSecondsRealtime(after);
        Tell(a);
    }

    // Announces an achievement that is already made.
    internal static void Announce(string id)
    {
        Achievement a = All.Find(x => x.id == id);
        // Unknown ids and ones not yet made are ignored; nothing is recorded here.
        if (a == null || !Has(id)) return;
        Preload();
        Tell(a);
    }

    // The chat lines and the chime.
    private static void Tell(Achievement a)
    {
        ENT_Player pl = ENT_Player.playerObject;
        // The name used when the player's character id matches no character.
        string who = "Steve";
        HNRCharacters.Character c = HNRCharacters.All.Find(x => x.id == HNRCharacters.IdOf(pl));
        if (c != null) who = c.callName ?? c.name;
        // Every entry in All is a challenge except maze_read, which gets the goal line; the §
        // codes colour the bracketed name differently for each.
        MCChat.Add(a.challenge ? who + " has completed the challenge §5[" + a.name + "]" : who + " has reached the goal §a[" + a.name + "]", Color.white);
        // Entries with only rewardText have a null reward, so no unlock line is shown for them.
        HNRCharacters.Character unlocked = HNRCharacters.All.Find(x => x.id == a.reward);
        if (unlocked != null) MCChat.Add("§eUnlocked: " + unlocked.name, Color.white);
        Relic relic = Relics.WonBy(a.id);
        if (relic != null) MCChat.Add("§eUnlocked relic: " + relic.name, Color.white);
        // Rain or Shine plays the radio's own chime, louder, instead of the usual one; if that
        // clip is null, it falls through to the usual chime.
        AudioClip own = a.id == RainOrShine ? EleanorRadio.Chime : null;
        if (own != null) { HerobrineFX.Play2D(new[] { own }, 0.8f); return; }
        if (chime != null) { HerobrineFX.Play2D(new[] { chime }, 0.6f); return; }
        // The chime is not loaded yet: wait for it rather than stay silent.
        if (Plugin.Instance != null) Plugin.Instance.StartCoroutine(ChimeWhenLoaded());
    }

    // Waits up to 60 frames for the chime to finish loading.
    private static System.Collections.IEnumerator ChimeWhenLoaded()
    {
        // Gives up after 60 frames, about one second at 60 fps, and plays nothing if the chime has
        // not arrived by then.
        for (int i = 0; i < 60 && chime == null; i++) yield return null;
        if (chime != null) HerobrineFX.Play2D(new[] { chime }, 0.6f);
    }

    internal static void ResetAll()
    {
        // The refused set is not cleared, so achievements already refused and logged this run stay
        // silent.
        HNRCharacters.WipeSave();
        Plugin.Log.LogInfo("[achievements] all reset, with the whole save");
    }

    // Console commands for testing.
    [HarmonyPatch(typeof(CL_GameManager), "InitializeCommands")]
    private static class Command
    {
        /// <summary>
        /// Runs after the game's own InitializeCommands, so these commands are added next to the
        /// game's.
        /// </summary>
        private static void Postfix()
        {
            // The first exception is logged as a warning, and the commands after it are not added.
            try
            {
                // Both arguments are optional and are parsed with the invariant culture, so "1.5"
                // works in any locale; for example, "hnr-giftlight 2 8" sets intensity 2 and range
                // 8, and an argument that fails to parse leaves its value as it was.
                CommandConsole.AddCommand("hnr-giftlight", new Action<string[]>(args =>
                {
                    System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
                    if (args.Length > 0 && float.TryParse(args[0], System.Globalization.NumberStyles.Float, inv, out float li)) EndDimension.GiftLight = li;
                    if (args.Length > 1 && float.TryParse(args[1], System.Globalization.NumberStyles.Float, inv, out float lr))
                    {
                        EndDimension.GiftLightRange = lr; // this sizes the light when it next spawns
                        if (EndDimension.GiftLamp != null) EndDimension.GiftLamp.range = EndDimension.GiftLamp.curRange = lr; // and here, if it already is
                    }
                    // Always reports the current values, so running it with no arguments just
                    // reads them.
                    CommandConsole.Log($"The trident's light: intensity {EndDimension.GiftLight}, range {EndDimension.GiftLightRange} ({(EndDimension.GiftLamp != null ? "lit" : "not here")})");
                }), true);

                CommandConsole.AddCommand("hnr_unlock_all", new Action<string[]>(_ =>
                {
                    // Quiet and cheat: nothing is said in chat, the campaign check is skipped, and
                    // achievements already made are left alone.
                    foreach (Achievement a in All) Grant(a.id, true, 0f, true);
                    // Unlocks characters directly too, including those with no achievement that
                    // rewards them.
                    foreach (HNRCharacters.Character c in HNRCharacters.All) HNRCharacters.Unlock(c.id);
                    CommandConsole.Log("Every achievement made, every character unlocked.");
                }), true);

                // Makes every achievement and marks every escape as won its own way; "off" clears the marks.
                CommandConsole.AddCommand("hnr_iridescent_all", new Action<string[]>(args =>
                {
                    // "off" clears only the marks; the achievements stay made.
                    if (args != null && args.Length > 0 && args[0] == "off") { HNRCharacters.ClearIridescent(); CommandConsole.Log("Every escape plain again."); return; }
                    foreach (Achievement a in All) Grant(a.id, true, 0f, true);
                    // Only escapes get marked, by their "win_" ids, since they are the entries
                    // with a character.
                    HNRCharacters.AddIridescent(All.FindAll(a => a.character != null).ConvertAll(a => a.id));
                    CommandConsole.Log("Every achievement made, every escape won its own way.");
                }), true);

                CommandConsole.AddCommand("hnr-forget", new Action<string[]>(args =>
                {
                    // Without an argument, the id matches nothing below, so the command lists
                    // every id.
                    string id = args != null && args.Length > 0 ? args[0] : "";
                    if (All.Find(a => a.id == id) == null) { CommandConsole.Log("Achievements: " + string.Join(", ", All.ConvertAll(a => a.id))); return; }
                    // ForgetAchievement returns false when the achievement was not made, which
                    // gives the second message.
                    CommandConsole.Log(HNRCharacters.ForgetAchievement(id) ? "\"" + All.Find(a => a.id == id).name + "\" unmade." : "Not made yet.");
                }), true);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[achievements] console: " + ex.Message); }
        }
    }
}
