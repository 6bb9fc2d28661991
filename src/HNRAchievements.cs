/*
 * Defines every achievement, decides which ones are listed, grants them and announces them in chat
 * with a sound. Grant checks that the id is listed and not yet made, and refuses outside a
 * campaign run unless cheat is set. It then passes the id and its reward to
 * HNRCharacters.AddAchievement and hands off to Tell, either at once or after a real-time delay.
 * Tell writes the chat lines and picks a sound: EleanorRadio's chime for one achievement,
 * otherwise the chime that Preload loads once from the mod folder, waiting a few frames if it is
 * not ready yet. A Harmony postfix on the game's command setup adds debug commands that tune the
 * trident's light and unlock, mark or forget progress.
 */
using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace HerobrineNotRemoved {

/// <summary>One thing the game keeps noticing.</summary>
sealed class Achievement
{
    /// <summary>Its key. Saved, so whoever makes one makes it final.</summary>
    internal string id;
    /// <summary>What you get on screen.</summary>
    internal string name;
    /// <summary>
    /// The line telling what to do. Win fills it in from the character's name when none is given.
    /// </summary>
    internal string about;
    /// <summary>Whoever you get to play as, when it is made.</summary>
    internal string reward;
    /// <summary>What the reward is, for ones that are not a character.</summary>
    internal string rewardText;
    internal string brief;
    /// <summary>Whoever this is the escape of.</summary>
    internal string character;
    /// <summary>A challenge, not a goal.</summary>
    internal bool challenge;
    /// <summary>
    /// Puts the achievement under SECRET in Section, unless it has a character.
    /// </summary>
    internal bool secret;
    /// <summary>Made, but never listed.</summary>
    internal bool hidden;
}

static class Achievements
{
    internal const string SeaGift        = "sea_gift";
    internal const string WhiteEyesBane  = "white_eyes_bane";
    internal const string AbyssAlex      = "abyss_alex";
    internal const string AbyssSteve     = "abyss_steve";
    internal const string Audience       = "audience";
    internal const string BazaarThief    = "bazaar_thief";
    internal const string Spellbound     = "spellbound";
    internal const string OxideFriend    = "oxide_friend";
    internal const string WBonesFreed    = "wbones_freed";
    internal const string UnitAwake      = "unit_awake";
    internal const string EndRing        = "end_ring";
    internal const string RainOrShine    = "rain_or_shine";
    internal const string MazeRead       = "maze_read";
    internal const string MazeThing      = "maze_thing";
    internal const string StormSlain     = "storm_slain";
    internal const string StormRewritten = "storm_rewritten";
    internal const string StormKilledFlag = "hnr-storm-killed";

    /// <summary>
    /// The character check comes first, so an escape goes under ESCAPE even if it is also marked
    /// secret.
    /// </summary>
    internal static string Section(Achievement a) => a.character != null ? "ESCAPE" : a.secret ? "SECRET" : "MAIN";

    /// <summary>
    /// The id is "win_" plus the character id, e.g. "win_steve". The default text prefers callName,
    /// then name, and falls back to the raw id when no character matches.
    /// </summary>
    static Achievement Win(string who, string name, string about = null)
    {
        var c = HNRCharacters.All.Find(x => x.id == who);
        return new Achievement { id = "win_" + who, name = name, challenge = true, character = who,
            about = about ?? "Go home as " + (c != null ? c.callName ?? c.name : who) };
    }

    /// <summary>
    /// In All only Win entries set character, so this finds that character's escape, or null.
    /// </summary>
    internal static Achievement WinOf(string who) => All.Find(a => a.character == who);

    /// <summary>
    /// True when either the escape's character or its reward is a character with twistedOf set;
    /// null ids are skipped.
    /// </summary>
    internal static bool IsTwisted(Achievement a)
    {
        foreach (var id in new[] { a.character, a.reward })
            if (id != null && HNRCharacters.All.Exists(c => c.id == id && c.twistedOf != null)) return true;
        return false;
    }

    /// <summary>
    /// Hidden achievements never show and non-escapes always do. An escape shows only when its
    /// twistedness matches the current HNRCharacters.Twisted mode and its character is unlocked or
    /// unknown.
    /// </summary>
    internal static bool Visible(Achievement a)
    {
        if (a.hidden) return false;
        if (a.character == null) return true;
        if (IsTwisted(a) != HNRCharacters.Twisted) return false;
        var c = HNRCharacters.All.Find(x => x.id == a.character);
        return c == null || HNRCharacters.Unlocked(c);
    }

    internal static bool OwnWay(string id) => HNRCharacters.IsIridescent(id);

    /// <summary>
    /// Does nothing outside a campaign run. Grant returns early for an achievement already made,
    /// but the iridescent mark is still added.
    /// </summary>
    internal static void GrantOwnWay(string id)
    {
        if (!HNRStart.CampaignRun) return;
        Grant(id, false, 0f, false);
        HNRCharacters.AddIridescent(id);
        Plugin.Log.LogInfo("[achievements] " + id + ": won their own way");
    }

    internal static string OwnWayLabel(HNRCharacters.Character c) => "Won as " + c.name + " in " + c.his + " own way";

    /// <summary>
    /// Grant, Announce and WinOf all take the first match, so lists built from All follow this
    /// order. The ids are what Grant hands to HNRCharacters, so renaming one detaches it from
    /// progress recorded under the old id.
    /// </summary>
    internal static readonly System.Collections.Generic.List<Achievement> All = new System.Collections.Generic.List<Achievement>
    {
        new Achievement { id = AbyssSteve,       name = "Never Gave Up",      challenge = true,             about = "Reach the Abyss as Steve",              reward = "jesse" },
        new Achievement { id = AbyssAlex,        name = "Sword First",        challenge = true,             about = "Reach the Abyss as Alex",               reward = "knight" },
        new Achievement { id = Spellbound,       name = "Spellbound",         challenge = true,             about = "Put three enchantments on a single item", reward = "archie",
            brief = "Enchant one item three times" },
        new Achievement { id = OxideFriend,      name = "Oxide's Only Friend",challenge = true,             about = "Have Cuprum forged",                     reward = "cuprum" },
        new Achievement { id = WhiteEyesBane,    name = "White Eyes Bane",    challenge = true,             about = "Bring down Herobrine in the Void's arena", reward = "admin",
            brief = "Defeat Herobrine in the Void" },
        new Achievement { id = StormSlain,       name = "Clearer Skies",      challenge = true,             about = "Kill the Wither Storm and make it home", rewardText = "Nothing yet",
            brief = "Kill the Wither Storm" },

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

        new Achievement { id = BazaarThief,       name = "Five Finger Discount", challenge = true,  secret = true,
            about = "Leave the Bazaar with something you never paid for", reward = "popbob",
            brief = "Leave the Bazaar without paying" },
        new Achievement { id = Audience,          name = "An Audience",        challenge = true,    secret = true,
            about = "Be seen by the King in Yellow",                      reward = "derek",
            brief = "Meet the King in Yellow" },
        new Achievement { id = SeaGift,           name = "Beneath It All",     challenge = true,    secret = true,
            about = "Pull the trident from the very bottom of the Void's island", reward = "drowned",
            brief = "Pull the trident under the Void" },
        new Achievement { id = WBonesFreed,       name = "A Bone to Pick",     challenge = true,    secret = true,
            about = "Pull the sword from the skeleton pinned to a wall",  reward = "wbones",
            brief = "Free the skeleton on a wall" },
        new Achievement { id = UnitAwake,         name = "Something Far Bigger", challenge = true,  secret = true,
            about = "Wake the sleeping head",                             reward = "unit",
            brief = "Wake the head" },
        new Achievement { id = EndRing,           name = "The Circle Waits",   challenge = true,    secret = true,
            about = "Kill the End Pillar out on the ring past the shore", reward = "endpillar",
            brief = "Kill the End Pillar" },
        new Achievement { id = RainOrShine,       name = "Rain or Shine",      challenge = true,    secret = true,
            about = "Stay by a radio until her song is over",             reward = "eleanor",
            brief = "Hear her song to the end" },
        new Achievement { id = StormRewritten,    name = "Totally on Purpose", challenge = true,    secret = true,
            about = "Rewrite the Wither Storm as Lorlador and make it home", reward = "witheromeo",
            brief = "Rewrite the Wither Storm" },
        new Achievement { id = MazeThing,         name = "The Maze Thing",     challenge = true,    secret = true, reward = "thing",
            about = "Save him." },
        new Achievement { id = MazeRead,          name = "DUNGEON_STEVE",      hidden = true,        about = "" },
    };

    static AudioClip chime;
    /// <summary>
    /// Set once Preload starts the load and never cleared, so a missing file is not retried.
    /// </summary>
    static bool loading;

    static System.Collections.IEnumerator LoadChime()
    {
        var path = System.IO.Path.Combine(HNRMenu.Dir, "challenge_complete.ogg");
        // A missing file just leaves chime null, and Tell then stays silent.
        if (!System.IO.File.Exists(path)) yield break;
        using var www = UnityEngine.Networking.UnityWebRequestMultimedia.GetAudioClip("file://" + path,
                        AudioType.OGGVORBIS);
        // Waits for the request to finish; the clip is kept only on success.
        yield return www.SendWebRequest();
        if (www.result == UnityEngine.Networking.UnityWebRequest.Result.Success) chime = HnrClip.Named(www);
    }

    internal static void Preload()
    {
        // Needs the plugin's MonoBehaviour to run the coroutine. If there is none, loading stays
        // false, so a later call can still start the load.
        if (loading || Plugin.Instance == null) return;
        loading = true; Plugin.Instance.StartCoroutine(LoadChime());
    }

    /// <summary>Made, and told on screen with the chime unless quiet. Outside the campaign only
    /// the debug console may make one.</summary>
    internal static void Grant(string id, bool quiet = false, float after = 0f, bool cheat = false)
    {
        var a = All.Find(x => x.id == id);
        // Unknown or already-made ids do nothing, so repeat calls are no-ops.
        if (a == null || Has(id)) return;
        if (!cheat && !HNRStart.CampaignRun)
        {
            // HashSet.Add returns false for an id seen before, which keeps the log to one line per
            // id.
            if (refused.Add(id)) Plugin.Log.LogInfo("[achievements] " + a.name + ": not in the campaign, not made");
            return;
        }
        HNRCharacters.AddAchievement(id, a.reward);
        Plugin.Log.LogInfo("[achievements] made: " + a.name);
        // Quiet grants skip both the chime load and the chat lines.
        if (quiet) return;
        Preload();
        // The delay only happens when the plugin can run a coroutine. Without one, or when after ≤
        // 0, the message is shown at once.
        if (after > 0f && Plugin.Instance != null) Plugin.Instance.StartCoroutine(TellLater(a, after));
        else Tell(a);
    }

    static System.Collections.IEnumerator TellLater(Achievement a, float after)
    {
        yield return new WaitForSecondsRealtime(after);
        Tell(a);
    }

    /// <summary>Said to the screen for one already made.</summary>
    internal static void Announce(string id)
    {
        // Only repeats the message for an already-made achievement and records nothing; unknown or
        // unmade ids do nothing.
        var a = All.Find(x => x.id == id);
        if (a == null || !Has(id)) return;
        Preload();
        Tell(a);
    }

    static void Tell(Achievement a)
    {
        var pl = ENT_Player.playerObject;
        var me = "Steve";
        // The speaker's name is Steve when the player's id matches no character, and callName is
        // preferred to name.
        var c = HNRCharacters.All.Find(x => x.id == HNRCharacters.IdOf(pl));
        if (c != null) me = c.callName ?? c.name;
        MCChat.Add(a.challenge ? me + " has completed the challenge §5[" + a.name + "]"
               : me + " has reached the goal §a[" + a.name + "]", Color.white);
        var r = HNRCharacters.All.Find(x => x.id == a.reward);
        if (r != null) MCChat.Add("§eUnlocked: " + r.name, Color.white);
        // A reward line follows for a character unlocked by this achievement and for any relic
        // that Relics.WonBy ties to its id.
        var relic = Relics.WonBy(a.id);
        if (relic != null) MCChat.Add("§eUnlocked relic: " + relic.name, Color.white);
        // Sound order: EleanorRadio's chime for RainOrShine, then the loaded chime, then a wait
        // for the chime still loading.
        var clip = a.id == RainOrShine ? EleanorRadio.Chime : null;
        if (clip != null) HerobrineFX.Play2D(new[] { clip }, 0.8f);
        else if (chime != null) HerobrineFX.Play2D(new[] { chime }, 0.6f);
        else if (Plugin.Instance != null) Plugin.Instance.StartCoroutine(ChimeWhenLoaded());
    }

    static System.Collections.IEnumerator ChimeWhenLoaded()
    {
        // Waits at most 60 frames for the load, then gives up without a sound.
        for (int i = 0; i < 60 && chime == null; i++) yield return null;
        if (chime != null) HerobrineFX.Play2D(new[] { chime }, 0.6f);
    }

    // Each refusal is logged only once.
    static readonly System.Collections.Generic.HashSet<string> refused = new System.Collections.Generic.HashSet<string>();

    /// <summary>
    /// Harmony runs Postfix after the game's InitializeCommands, so these commands join the game's
    /// own.
    /// </summary>
    [HarmonyPatch(typeof(CL_GameManager), "InitializeCommands")]
    static class Command
    {
        static void Postfix()
        {
            // Catches errors thrown while adding the commands, not errors thrown later when a
            // command runs.
            try
            {
                CommandConsole.AddCommand("hnr-giftlight", args =>
                {
                    var inv = System.Globalization.CultureInfo.InvariantCulture;
                    // Parsed with the invariant culture, so '.' is always the decimal point. A
                    // missing or unreadable argument leaves that value unchanged; e.g.
                    // "hnr-giftlight 2.5 8" sets intensity 2.5 and range 8.
                    if (args.Length > 0 && float.TryParse(args[0], System.Globalization.NumberStyles.Float, inv, out float v))
                        EndDimension.GiftLight = v;
                    if (args.Length > 1 && float.TryParse(args[1], System.Globalization.NumberStyles.Float, inv, out float r))
                    {
                        EndDimension.GiftLightRange = r;
                        // A lamp that already exists gets the new range on both range and
                        // curRange.
                        if (EndDimension.GiftLamp != null) EndDimension.GiftLamp.range = EndDimension.GiftLamp.curRange = r;
                    }
                    CommandConsole.Log($"The trident's light: intensity {EndDimension.GiftLight}, range {EndDimension.GiftLightRange} " +
                                       $"({(EndDimension.GiftLamp != null ? "lit" : "not here")})");
                }, true);
                // Every character and every achievement, for checking the menus against all of them.
                CommandConsole.AddCommand("hnr_unlock_all", args =>
                {
                    // cheat bypasses the campaign check, and quiet skips the chat lines and sound
                    // for each grant.
                    foreach (var x in All) Grant(x.id, true, 0f, true);
                    foreach (var c in HNRCharacters.All) HNRCharacters.Unlock(c.id);
                    CommandConsole.Log("Every achievement made, every character unlocked.");
                }, true);
                CommandConsole.AddCommand("hnr_iridescent_all", args =>
                {
                    // "off" only clears the iridescent marks; made achievements stay made.
                    if (args != null && args.Length > 0 && args[0] == "off")
                    {
                        HNRCharacters.ClearIridescent();
                        CommandConsole.Log("Every escape plain again.");
                        return;
                    }
                    foreach (var x in All) Grant(x.id, true, 0f, true);
                    // Marks every escape's id, which is the achievement id, not the character id.
                    HNRCharacters.AddIridescent(All.FindAll(a => a.character != null).ConvertAll(a => a.id));
                    CommandConsole.Log("Every achievement made, every escape won its own way.");
                }, true);
                CommandConsole.AddCommand("hnr-forget", args =>
                {
                    // With no argument or an unknown id, the command lists every id instead.
                    var id = args != null && args.Length > 0 ? args[0] : "";
                    if (All.Find(a => a.id == id) == null)
                        CommandConsole.Log("Achievements: " + string.Join(", ", All.ConvertAll(a => a.id).ToArray()));
                    else CommandConsole.Log(HNRCharacters.ForgetAchievement(id)
                        ? "\"" + All.Find(a => a.id == id).name + "\" unmade."
                        : "Not made yet.");
                }, true);
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("[achievements] console: " + e.Message); }
        }
    }

    internal static bool Has(string id) => HNRCharacters.HasAchievement(id);

    /// <summary>
    /// Logs the reset after HNRCharacters.ResetProgress returns.
    /// </summary>
    internal static void ResetAll() { HNRCharacters.ResetProgress(); Plugin.Log.LogInfo("[achievements] all reset"); }
}}
