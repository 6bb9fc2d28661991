/*
 * Adds console commands once the game manager has set up its own, and runs each one against the
 * live run. Level loads go through the level tester as the HNR character. The End commands check
 * the player and the End's state, then work through EndDimension: they enter it, teleport to its
 * top, break it, raise the arena, release Herobrine and tune its lights. Longer sequences run as
 * coroutines on Plugin.Instance with SceneClock waits between steps. Load arms a flag that the
 * death floor patch picks up, holding the floor below the player after the new level starts.
 */
using System.Collections;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace HerobrineNotRemoved;

/// <summary>Console commands that don't belong to anyone else. hnr-loadlevels runs the level tester as
/// the character picked on the HNR menu button</summary>
internal static class HNRConsole
{
    /// <summary>
    /// Runs after the game's InitializeCommands, so these are added alongside the game's own
    /// commands.
    /// </summary>
    [HarmonyPatch(typeof(CL_GameManager), "InitializeCommands")]
    private static class Register
    {
        private static void Postfix()
        {
            // One try covers every registration: if an AddCommand throws, the commands after it
            // are not added and only a warning is logged.
            try
            {
                CommandConsole.AddCommand(
                    "hnr-loadlevels",
                    args =>
                    {
                        Load(args);
                    },
                    true);
                CommandConsole.AddCommand(
                    "hnr-mother",
                    args =>
                    {
                        // The same path as hnr-loadlevels with one fixed level, so it also gets
                        // the character and the death floor hold.
                        Load(
                            new[]
                            {
                                "Campaign_Interlude_Abyss_To_Nest_01_Prison",
                            });
                    },
                    true);
                CommandConsole.AddCommand(
                    "hnr-end",
                    args =>
                    {
                        End();
                    },
                    true);
                CommandConsole.AddCommand(
                    "hnr-endlight",
                    args =>
                    {
                        EndLight(args);
                    },
                    true);
                CommandConsole.AddCommand(
                    "hnr-endfill",
                    args =>
                    {
                        // hnr-endfill shares EndLight, with fill set so it reads and writes the
                        // fill light instead.
                        EndLight(args, true);
                    },
                    true);
                CommandConsole.AddCommand(
                    "hnr-endtop",
                    args =>
                    {
                        EndTop();
                    },
                    true);
                CommandConsole.AddCommand(
                    "hnr-endarena",
                    args =>
                    {
                        EndArena();
                    },
                    true);
                CommandConsole.AddCommand(
                    "hnr-quick-fight",
                    args =>
                    {
                        QuickFight();
                    },
                    true);
                CommandConsole.AddCommand(
                    "hnr-quick-storm",
                    args =>
                    {
                        // The same routine as hnr-quick-fight; the flag adds the storm step at its
                        // end.
                        QuickFight(true);
                    },
                    true);
                CommandConsole.AddCommand(
                    "hnr-storm",
                    args =>
                    {
                        // The arguments go to WitherStorm.Command unchanged.
                        WitherStorm.Command(args);
                    },
                    true);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("[hnr] console: " + e.Message);
            }
        }
    }

    private static void Load(string[] args)
    {
        // With no level names it only prints usage, and no state is changed.
        if (args == null || args.Length == 0)
        {
            CommandConsole.Log("hnr-loadlevels <level> [level ...]: the level tester, as your HEROBRINE NOT REMOVED character");
            return;
        }
        M_Gamemode tester = CL_AssetManager.GetGamemodeAsset("GM_Level_Tester", "");
        // A character from a run already under way wins over the one picked on the menu.
        HNRCharacters.Character who = HNRStart.ActiveWho ?? HNRCharacters.Selected;
        if (tester == null || who == null || CL_GameManager.gMan == null)
        {
            CommandConsole.Log("hnr-loadlevels: no level tester or no character");
            return;
        }
        // The mode and character are set before LoadLevels, so they are in place when the levels
        // load.
        HNRStart.ActiveMode = tester;
        HNRStart.ActiveWho = who;
        // This only arms the hold. HoldMass turns it into a running hold on a death floor update
        // in the first second after the load.
        holdMassUntilLoaded = true;
        Plugin.Log.LogInfo("[hnr] level tester as " + who.name + ": " + string.Join(" ", args));
        CL_GameManager.gMan.LoadLevels(args);
    }

    /// <summary>enters the End on its own, for looking at</summary>
    private static void End()
    {
        ENT_Player pl = ENT_Player.playerObject;
        if (pl == null || pl.dead || Plugin.Instance == null)
        {
            CommandConsole.Log("hnr-end: not in a run");
            return;
        }
        if (EndDimension.Inside)
        {
            CommandConsole.Log("hnr-end: already there");
            return;
        }
        // Coroutines need a live MonoBehaviour, which is why Plugin.Instance is checked for null
        // first.
        Plugin.Instance.StartCoroutine(EndRoutine(pl));
    }

    private static System.Collections.IEnumerator EndRoutine(ENT_Player pl)
    {
        Datamosh.Trigger(1.2f);
        yield return SceneClock.Wait(0.4f);
        // The player is checked again because they may have died during the 0.4 second wait.
        if (pl != null && !pl.dead)
        {
            EndDimension.Enter(pl);
        }
    }

    /// <summary>puts you on the top and breaks it, the way the console break does</summary>
    private static void EndArena()
    {
        if (!EndDimension.Inside || EndDimension.ArenaUp)
        {
            CommandConsole.Log("hnr-endarena: be in the End (hnr-end), before the arena");
            return;
        }
        // Teleporting first means the player is standing on the top when it breaks.
        HNRConsole.EndTop();
        EndDimensionFX.Break("console");
        CommandConsole.Log("hnr-endarena: the top breaks");
    }

    /// <summary>straight to the fight: into the End, the arena raised and Herobrine released; with
    /// storm, the storm is called after it</summary>
    private static void QuickFight(bool storm = false)
    {
        string cmd = storm ? "hnr-quick-storm" : "hnr-quick-fight";
        ENT_Player pl = ENT_Player.playerObject;
        if (pl == null || pl.dead || Plugin.Instance == null)
        {
            CommandConsole.Log(cmd + ": not in a run");
            return;
        }
        if (EndDimension.ArenaUp)
        {
            CommandConsole.Log(cmd + ": the arena is up already");
            return;
        }
        if (storm)
        {
            // The storm setup happens before the routine starts, while the player and arena checks
            // above have already passed.
            WitherHusk.SetBoth();
        }
        // The scene is preloaded here because the Devour callback set in the routine uses it when
        // the raged Herobrine falls.
        RhoScene.Preload();
        Plugin.Instance.StartCoroutine(QuickFightRoutine(pl, storm));
    }

    private static System.Collections.IEnumerator QuickFightRoutine(ENT_Player pl, bool storm = false)
    {
        Datamosh.Trigger(1.8f);
        yield return SceneClock.Wait(0.4f);
        if (pl == null || pl.dead)
        {
            yield break;
        }
        if (!EndDimension.Inside)
        {
            // Two frames pass after Enter before EndTop runs, since EndTop refuses unless
            // EndDimension.Inside holds.
            EndDimension.Enter(pl);
            yield return null;
            yield return null;
        }
        // C# does not allow a yield inside a try that has a catch, so this flag carries success
        // out of the try and the waits stay outside it.
        bool island = false;
        try
        {
            HNRConsole.EndTop();
            EndDimension.RaiseArena();
            island = true;
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError("[hnr] quick fight, the arena: " + e);
        }
        if (!island)
        {
            yield break;
        }
        yield return SceneClock.Wait(1.6f);
        Herobrine rage = null;
        try
        {
            rage = EndDimension.SpawnRage();
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError("[hnr] quick fight, Herobrine: " + e);
        }
        // If the spawn threw or returned null, the routine stops before any End flags are set or
        // callbacks are changed.
        if (rage == null)
        {
            yield break;
        }
        EndDimension.YourWay = EndDimension.RhoTraded = EndDimension.RhoCame = true;
        // This replaces the static OnRageFallen callback, so any earlier handler is dropped. The
        // Devour point is 1.125 above the fallen Herobrine.
        Herobrine.OnRageFallen = h => RhoScene.Devour(h.transform.position + Vector3.up * 1.125f);
        rage.SetSolid(true);
        rage.MakeVulnerable();
        rage.Release();
        Plugin.Log.LogInfo("[hnr] quick fight: Herobrine at them, the climber's own way");
        if (!storm)
        {
            yield break;
        }
        yield return SceneClock.Wait(1.2f);
        // The player and Herobrine are checked again after the 1.2 second wait, before the storm
        // is called.
        if (rage == null || pl == null || pl.dead)
        {
            yield break;
        }
        // rageLife is cut to 9% of RageLife, for example 1000 becomes 90, before the storm is
        // called.
        rage.rageLife = rage.RageLife * 0.09f;
        rage.CallStorm();
    }

    private static void EndTop()
    {
        ENT_Player pl = ENT_Player.playerObject;
        if (pl == null || pl.dead || !EndDimension.Inside)
        {
            CommandConsole.Log("hnr-endtop: not in the End (hnr-end first)");
            return;
        }
        // 10 behind the top's centre, facing forward; the height offset is the character's own (to scale)
        CharacterController cc = pl.cCon;
        // Capsule bottom sits at center.y minus height/2, so lifting by (height/2 minus center.y)
        // times scale, plus skinWidth, rests the feet on the top. Example: height 2, center 0,
        // scale 1, skin 0.08 gives 1.08. Without a controller it is 1.
        float rise = cc != null ? (cc.height * 0.5f - cc.center.y) * pl.transform.lossyScale.y
            + cc.skinWidth : 1f;
        Vector3 at = EndDimension.TopCentre + new Vector3(0f, rise, -10f);
        pl.Teleport(at, Quaternion.LookRotation(Vector3.forward));
        CommandConsole.Log("hnr-endtop: on the top");
    }

    /// <summary>tunes the End's own lights while you look at them: "hnr-endlight 8 40" sets the
    /// main one (the arena's once it is up), "hnr-endfill 6 25" the fill light, each with its own
    /// range; with no number given, the current values</summary>
    private static void EndLight(string[] args, bool fill = false)
    {
        string cmd = fill ? "hnr-endfill" : "hnr-endlight";
        // Only the main light switches to the arena light once the arena is up; the fill light
        // never does.
        bool arenaLight = !fill && EndDimension.ArenaUp;
        float cur = fill ? EndDimension.FillIntensity
            : (arenaLight ? EndDimension.ArenaIntensity : EndDimension.LightIntensity);
        float curRange = fill ? EndDimension.FillRange
            : (arenaLight ? EndDimension.ArenaRange : EndDimension.LightRange);
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // Commas become dots, so "2,5" parses as 2.5 under the invariant culture. A missing or
        // unparsable intensity only reports the current values and changes nothing.
        if (args == null || args.Length == 0
            || !float.TryParse(args[0].Replace(',', '.'), System.Globalization.NumberStyles.Float,
                inv, out float v))
        {
            CommandConsole.Log(cmd + " <intensity> [range]   now " + cur.ToString(inv) + " "
                + curRange.ToString(inv));
            return;
        }
        float rng = curRange;
        if (args.Length > 1
            && !float.TryParse(args[1].Replace(',', '.'), System.Globalization.NumberStyles.Float, inv, out rng))
        {
            // TryParse leaves 0 in rng when it fails, so the current range is put back and a bad
            // range keeps it.
            rng = curRange;
        }
        if (fill)
        {
            EndDimension.SetFill(v, rng);
        }
        else if (arenaLight)
        {
            EndDimension.SetArenaLight(v, rng);
        }
        else
        {
            EndDimension.SetLight(v, rng);
        }
        CommandConsole.Log(cmd + ": intensity " + v.ToString(inv) + ", range " + rng.ToString(inv));
    }

    /// <summary>after a level tester load, keeps the death floor at least HoldDepth below the player
    /// until her scene is over or HoldSeconds have passed; the hold starts only in the first second
    /// of a freshly loaded level</summary>
    [HarmonyPatch(typeof(DEN_DeathFloor), "Update")]
    private static class HoldMass
    {
        private static void Prefix(DEN_DeathFloor __instance)
        {
            // The cheap exit for every death floor update while neither armed nor holding.
            if (!holdMassUntilLoaded && !holding)
            {
                return;
            }
            ENT_Player pl = ENT_Player.playerObject;
            if (pl == null || __instance == null)
            {
                return;
            }
            if (holdMassUntilLoaded)
            {
                // If the first second has already passed, the armed flag stays set and the floor
                // is left alone until a later update falls in the first second after a load.
                if (Time.timeSinceLevelLoad <= 1f || holding)
                {
                    holdMassUntilLoaded = false;
                    holding = true;
                    Plugin.Log.LogInfo("[hnr] level tester: the Mass held " + HoldDepth
                        + " below until her scene is over");
                }
                else
                {
                    return;
                }
            }
            // Level time over 120 seconds or the end of the mother scene stops the hold for good,
            // until Load arms it again.
            if (Time.timeSinceLevelLoad > HoldSeconds || MotherScene.SceneOver)
            {
                holding = false;
                return;
            }
            // The floor is only ever pushed down. With the player at y 100 a floor above 60 moves
            // to 60, while one already at 50 is not touched.
            float floor = pl.transform.position.y - HoldDepth;
            if (__instance.transform.position.y > floor)
            {
                Vector3 p = __instance.transform.position;
                p.y = floor;
                __instance.transform.position = p;
            }
        }
    }

    private const float HoldSeconds = 120f;
    private const float HoldDepth = 40f;
    /// <summary>
    /// Static, so both flags last across level loads: Load sets the armed flag, and HoldMass turns
    /// it into holding and later clears it.
    /// </summary>
    private static bool holdMassUntilLoaded;
    private static bool holding;
}
