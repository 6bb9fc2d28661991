/*
 * Plays the closing sequence after a battle. Begin records how the fight ended and starts Run,
 * which glitches the screen, moves the player onto the aftermath island through Enter, starts
 * Speak to voice a set of lines chosen from the flags, and then opens a red portal near the
 * player. Running blocks a second start; it is cleared by Reset, by Run when the player is gone,
 * or by the callback in Home. Reset runs on every scene change, and it stops both coroutines and
 * nulls Beyond so that later steps give up.
 */
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace HerobrineNotRemoved
{
    internal static class RhoFarewell
    {
        /// <summary>
        /// ByStorm and OwnWay can only be true when Fell is; all three are set again on each Begin.
        /// </summary>
        internal static bool Running, Fell, OwnWay, ByStorm;
        /// <summary>
        /// Root of the aftermath island and parent of the voice and the portal; while it is null,
        /// Run and Speak stop instead of building anything.
        /// </summary>
        internal static Transform Beyond;
        private const float PortalAfter = 5f;
        private static Coroutine routine, voiceRoutine;
        /// <summary>
        /// Ensures the scene-change handler is added once, because the subscription outlives any
        /// single farewell.
        /// </summary>
        private static bool hooked;

        internal static void Begin(bool fell = false, bool storm = false)
        {
            // Coroutines are hosted on the plugin instance, so without one nothing can run.
            if (Running || Plugin.Instance == null) return;
            if (!hooked)
            {
                hooked = true;
                SceneManager.activeSceneChanged += (_, __) => Reset();
            }
            Running = true;
            Fell = fell;
            ByStorm = fell && storm;
            // For example, fell with YourWay false and RhoAccepted false still gives OwnWay true,
            // because the blade was never taken.
            OwnWay = fell && (EndDimension.YourWay || !EndDimension.RhoAccepted);
            Plugin.Log.LogInfo($"[rho] the farewell: fell {fell}, refused {EndDimension.YourWay}, blade taken {EndDimension.RhoAccepted} - own way {OwnWay}");
            routine = Plugin.Instance.StartCoroutine(Run());
        }

        /// <summary>
        /// Fell and OwnWay are left as they are, since the next Begin overwrites them.
        /// </summary>
        internal static void Reset()
        {
            if (Plugin.Instance != null)
            {
                if (routine != null) Plugin.Instance.StopCoroutine(routine);
                if (voiceRoutine != null) Plugin.Instance.StopCoroutine(voiceRoutine);
            }
            voiceRoutine = null;
            routine = null;
            Running = false;
            ByStorm = false;
            Beyond = null;
        }

        private static IEnumerator Run()
        {
            var pl = ENT_Player.playerObject;
            // The message is shown only for a fall that was not caused by the storm.
            Datamosh.Trigger(1.8f, Fell && !ByStorm ? "FORGIVE ME" : null);
            yield return SceneClock.Wait(0.6f);
            // The player is read again because it may have changed or died during the wait.
            pl = ENT_Player.playerObject;
            if (pl == null || pl.dead) { Running = false; yield break; }
            var feet = Enter(pl);
            yield return SceneClock.Wait(2f);
            // Speak runs on its own so the lines continue while Run waits; it is kept in a field
            // so Reset can stop it.
            voiceRoutine = Plugin.Instance.StartCoroutine(Speak());
            // The portal opens about seven seconds after Enter: two on SceneClock, then five here.
            yield return new WaitForSeconds(5f);
            pl = ENT_Player.playerObject;
            if (pl == null || pl.dead || Beyond == null) yield break;
            var portal = new GameObject("Red Portal");
            portal.transform.SetParent(Beyond, true);
            portal.transform.position = PortalSpot(pl, feet.y);
            portal.AddComponent<RedPortal>();
            Plugin.Log.LogInfo($"[rho] the way home is open at {portal.transform.position}");
        }

        internal static readonly string[] Lines = { "YOUR PART IS DONE.", "I KNOW YOU WISH TO RETURN HOME.", "YOU ARE ONLY HERE BECAUSE OF HIM.", "HIS WILL SHALL NOT REMAIN. YOU MUST GO." };
        internal static readonly string[] OwnWayLines = { "YOU REFUSED MY EDGE, AND STILL HE FELL.", "I DID NOT THINK IT COULD BE DONE.", "BUT NOTHING HE BROUGHT HERE MAY REMAIN.", "NOT EVEN YOU. YOU MUST GO." };
        internal static readonly string[] StormLines = { "HOW FASCINATING.", "YOU ONLY REACHED FOR MORE POWER. A SMALL AND PATHETIC THING TO WANT.", "AND IN GRASPING FOR IT, YOU TURNED HIS OWN BEAST AGAINST HIM.", "THE CLEVEREST THING DONE IN THIS PLACE, AND DONE FOR THE SMALLEST OF REASONS.", "I WILL REMEMBER IT. NOW GO." };
        private static IEnumerator Speak()
        {
            yield return SceneClock.Wait(1f);
            if (Beyond == null) yield break;
            var voiceObject = new GameObject("RhoFarewellVoice");
            voiceObject.transform.SetParent(Beyond, false);
            var voice = voiceObject.AddComponent<RhoVoice>();
            // The storm lines take precedence over the own-way lines, which take precedence over
            // the default lines.
            var lines = ByStorm ? StormLines : OwnWay ? OwnWayLines : Lines;
            foreach (var line in lines)
            {
                yield return voice.Show(line, 0.4f, 2.6f, 1.2f, true);
                yield return SceneClock.Wait(0.6f);
            }
        }

        // a step from him, a good shove from the battle, never inside the island
        private static Vector3 PortalSpot(ENT_Player pl, float floorY)
        {
            var feet = new Vector3(pl.transform.position.x, floorY, pl.transform.position.z);
            var him = EndDimension.AfterCentre;
            him.y = floorY;
            // Up to 80 random points on a ring from 3.125 (2.5×1.25) to 5 (4×1.25) around the
            // feet, each rejected if it is within 3.75 of the centre or off the ground.
            for (int i = 0; i < 80; i++)
            {
                float angle = Random.value * Mathf.PI * 2f;
                float distance = Random.Range(2.5f, 4f) * 1.25f;
                var candidate = feet + new Vector3(Mathf.Sin(angle), 0, Mathf.Cos(angle)) * distance;
                if (Vector3.Distance(candidate, him) < 3.75f) continue;
                if (!EndDimension.AfterGround(candidate)) continue;
                return candidate;
            }
            // Fallback that steps straight away from the centre at 3.75, 3.125, and down to 1.25;
            // if the player stands on the centre, forward is used instead.
            var sideways = feet - him;
            sideways = sideways.sqrMagnitude > 0.0001f ? sideways.normalized : Vector3.forward;
            for (float distance = 3f; distance >= 1f; distance -= 0.5f)
                if (EndDimension.AfterGround(feet + sideways * distance * 1.25f, false)) return feet + sideways * distance * 1.25f;
            // If no step finds ground, the portal is placed at 1.25 anyway.
            return feet + sideways * 1.25f;
        }

        private static Vector3 Enter(ENT_Player pl)
        {
            // Clearing the arena is wrapped so that a failure there is only logged and the move to
            // the island still happens.
            try
            {
                HerobrineManager.DespawnAll(true);
                MCMob.VanishAll();
                RhoScene.End();
            }
            catch (System.Exception e) { Plugin.Log.LogWarning($"[rho] leaving the arena: {e.Message}"); }
            var feet = EndDimension.Aftermath(pl);
            Beyond = EndDimension.AftermathRoot;
            Plugin.Log.LogInfo("[rho] the climber is on the island, after him");
            if (ByStorm && WitherStorm.Current != null)
                try { WitherStorm.Current.Tame(feet); }
                catch (System.Exception e) { Plugin.Log.LogWarning($"[rho] the storm on the island: {e.Message}"); }
            // The sword is left only after a fall once the abyss is marked done.
            if (Fell && HerobrineManager.AbyssDone)
                try { DropSowrd(feet); }
                catch (System.Exception e) { Plugin.Log.LogWarning($"[rho] his sword: {e.Message}"); }
            return feet;
        }

        // his sword, left on the stone for whoever comes next
        private static void DropSowrd(Vector3 feet)
        {
            var him = EndDimension.AfterCentre;
            var side = feet - him;
            side.y = 0;
            // With the player on the centre, the direction falls back to back.
            side = side.sqrMagnitude > 0.0001f ? side.normalized : Vector3.back;
            // The spot is the player's direction rotated 40 degrees about the vertical, two units
            // from the centre; if that is off the ground, the unrotated direction is used.
            var spot = him + Quaternion.Euler(0, 40f, 0) * side * 2f;
            if (!EndDimension.AfterGround(spot, false)) spot = him + side * 2f;
            var sword = MCItems.Spawn("diamodn_sword", 1, spot + Vector3.up * 0.75f, EndDimension.AftermathRoot);
            Plugin.Log.LogInfo(sword != null ? $"[rho] his sword lies by the chest at {spot}" : "[rho] no sword to leave");
        }

        /// <summary>
        /// A Harmony postfix on command setup adds the console command.
        /// </summary>
        [HarmonyPatch(typeof(CL_GameManager), "InitializeCommands")]
        private static class Command
        {
            private static void Postfix()
            {
                try
                {
                    CommandConsole.AddCommand("hnr-farewell", (string[] args) =>
                    {
                        // Assets are preloaded and any running farewell is reset first, so the
                        // command also works mid-sequence; Begin with no arguments plays the
                        // default lines.
                        RedPortal.Preload();
                        RhoScene.Preload();
                        Reset();
                        Begin();
                        CommandConsole.Log("Your part is done.");
                    }, true);
                }
                catch (System.Exception e) { Plugin.Log.LogWarning($"[rho] console: {e.Message}"); }
            }
        }

        /// <summary>
        /// Waits, clears the run, and shows the interlude card; only its closing callback releases
        /// Running and loads the main menu with the title flag set.
        /// </summary>
        internal static IEnumerator Home()
        {
            yield return SceneClock.Wait(3.2f);
            HNRStart.ForgetRun();
            HNRInterlude.Show("MORE COMING SOON!!!", 4f, () =>
            {
                Running = false;
                HNRMenu.OpenOnTitle = true;
                CL_GameManager.gamemode = null;
                CL_GameManager.gMan.LoadScene("Main-Menu", false);
            });
        }
    }
}
