/*
 * Adds a delayed echo to the local player's footsteps while KingAudience.Court is set. The prefix
 * stores footstepTime before FootstepAudio runs, and the postfix treats a rise in that value as a
 * step. For each step it starts a coroutine. After about 0.27 to 0.43 seconds, the coroutine
 * replays the same footstep clip from a short-lived 3D AudioSource placed behind the player.
 */
using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace HerobrineNotRemoved;

// echo footsteps while the court is present
[HarmonyPatch(typeof(ENT_Player), "FootstepAudio")]
internal static class CourtEcho
{
    /// <summary>
    /// These field refs read the private footstep fields of ENT_Player by name, so the postfix can
    /// see which clip the original just picked.
    /// </summary>
    private static readonly AccessTools.FieldRef<ENT_Player, float> StepTime =
        AccessTools.FieldRefAccess<ENT_Player, float>("footstepTime");
    private static readonly AccessTools.FieldRef<ENT_Player, int> LastStep =
        AccessTools.FieldRefAccess<ENT_Player, int>("lastFootstep");
    private static readonly AccessTools.FieldRef<ENT_Player, ENT_Player.Footsteps> Kind =
        AccessTools.FieldRefAccess<ENT_Player, ENT_Player.Footsteps>("curFootstep");

    /// <summary>
    /// The value saved here reaches Postfix through Harmony's __state, and it is read before the
    /// original method can change footstepTime.
    /// </summary>
    private static void Prefix(ENT_Player __instance, out float __state)
    {
        __state = StepTime(__instance);
    }

    private static void Postfix(ENT_Player __instance, float __state)
    {
        try
        {
            if (KingAudience.Court == null || __instance != ENT_Player.playerObject
                                           || Plugin.Instance == null)
            {
                return;
            }
            if (StepTime(__instance) <= __state) return; // not a real step this frame
            var fp = Kind(__instance);
            var i = LastStep(__instance);
            // lastFootstep is range-checked against the clip list, so a stale or unset index skips
            // the echo instead of throwing.
            if (fp == null || fp.audio == null || i < 0 || i >= fp.audio.Count) return;
            Plugin.Instance.StartCoroutine(
                Echo(__instance, fp.audio[i], fp.volume));
        }
        catch
        {
            // cosmetic — never break footsteps
        }
    }

    private static IEnumerator Echo(ENT_Player pl, AudioClip clip, float vol)
    {
        yield return new WaitForSeconds(Random.Range(0.27f, 0.43f));
        // This is checked again after the wait, because the player, the clip or the court may be
        // gone by then.
        if (pl == null || clip == null || KingAudience.Court == null) yield break;
        // Projecting onto the horizontal plane keeps the echo level behind the player even when
        // they look up or down.
        var behind = Vector3.ProjectOnPlane(-pl.transform.forward, Vector3.up)
            .normalized;
        var go = new GameObject("CourtEchoStep");
        go.transform.position = pl.transform.position
                                + behind * Random.Range(1.6f, 2.4f);
        var au = go.AddComponent<AudioSource>();
        au.clip = clip;
        au.volume = vol * Random.Range(0.85f, 1.05f);
        au.pitch = Random.Range(0.9f, 0.98f);
        au.spatialBlend = 1f; // 3D with distance falloff
        au.minDistance = 1.5f;
        au.maxDistance = 20f;
        if (AudioManager.instance != null)
            au.outputAudioMixerGroup = AudioManager.instance.gameMixer;
        au.Play();
        // The lifetime is divided by pitch because a lower pitch plays the clip more slowly. For
        // example, a 0.5 s clip at pitch 0.9 lasts about 0.556 s, so the object is destroyed after
        // about 0.656 s.
        Object.Destroy(go, clip.length / au.pitch + 0.1f);
    }
}
