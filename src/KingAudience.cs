/*
 * Stages the audience as a coroutine on the plugin. Burned checks the player and the Nightmare's
 * distance, then calls Begin, which subscribes Reset to scene changes once and starts Run. Run
 * loads the scream, freezes the current frame over the screen, stops time and audio, plays the
 * scream, deletes the Nightmare and lets Enter build the court far down the z axis and move the
 * player into it. The freeze lifts after the scream's length. Seen ends the audience by freezing
 * again, granting the achievement and loading the main menu. Running is the shared flag that
 * blocks a second start.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using HarmonyLib;

namespace HerobrineNotRemoved;

/// <summary>The audience with the King: when the Nightmare burns, the world freezes behind a frame, a scream plays,
/// and the player is moved to a court far off, with the King and a fallen gatekeeper.</summary>
internal static class KingAudience
{
    /// <summary>
    /// Slack added to the fire's radius, e.g. radius 1 reaches a Nightmare 3.5 away.
    /// </summary>
    internal const float BurnReach = 2.5f;
    /// <summary>
    /// Distance along z from the court origin to the gates; the King stands 27.5 beyond them.
    /// </summary>
    internal const float WallAway = 90f;
    internal const float GateW = 10f;
    internal const float GateH = 15f;
    internal const float LookFor = 1f;

    /// <summary>
    /// Set by Begin and cleared only by Reset or Seen, not when Run finishes, so no second audience
    /// can start while the court stands.
    /// </summary>
    internal static bool Running;

    /// <summary>Root of the court while it stands.</summary>
    internal static Transform Court;
    internal static YellowKing Figure;
    private static Coroutine routine;
    private static bool hooked;
    private static AudioClip scream;

    /// <summary>Called where a fire burns: a Nightmare within its reach begins the audience.</summary>
    internal static void Burned(Vector3 at, float radius)
    {
        if (Running || Plugin.Instance == null) return;
        ENT_Player pl = ENT_Player.playerObject;
        if (pl == null || pl.dead) return;
        // Only the character with id "jesse" starts an audience.
        if (HNRCharacters.IdOf(pl) != "jesse") return;
        DEN_LadderNightmare n = UnityEngine.Object.FindObjectOfType<DEN_LadderNightmare>();
        // Only the first Nightmare found is tested.
        if (n == null || Vector3.Distance(n.transform.position, at) > radius + BurnReach) return;
        Plugin.Log.LogInfo("[king] the nightmare is burned: an audience");
        Begin(n);
    }

    internal static void Begin(DEN_LadderNightmare n)
    {
        if (Running || Plugin.Instance == null) return;
        if (!hooked)
        {
            hooked = true;
            // The lambda is never unsubscribed, so the flag keeps handlers from stacking across
            // audiences.
            SceneManager.activeSceneChanged += (a, b) => Reset();   // a scene change ends the court
        }
        Running = true;
        routine = Plugin.Instance.StartCoroutine(Run(n));
    }

    internal static void Reset()
    {
        // Stops a running sequence before tearing down the court and King state.
        if (routine != null && Plugin.Instance != null) Plugin.Instance.StopCoroutine(routine);
        routine = null;
        Running = false;
        YellowKing.Court = false;
        if (Court != null) UnityEngine.Object.Destroy(Court.gameObject);
        Court = null;
        Figure = null;
    }

    private static IEnumerator LoadScream()
    {
        string path = Path.Combine(Plugin.AssetDir, "miner", "king", "scream.ogg");
        // Cached after the first successful load; a missing file yields no clip, and Run then uses
        // a 4.5 s freeze.
        if (scream != null || !File.Exists(path)) yield break;
        using UnityWebRequest req = UnityWebRequestMultimedia.GetAudioClip("file://" + path, AudioType.OGGVORBIS);
        yield return req.SendWebRequest();
        if (req.result == UnityWebRequest.Result.Success) scream = HnrClip.Named(req);
    }

    private static IEnumerator Run(DEN_LadderNightmare n)
    {
        // Waiting for end of frame lets ReadPixels copy the finished frame.
        yield return LoadScream();
        yield return new WaitForEndOfFrame();

        // Freeze the frame before the world is cleared.
        Texture2D still = Grab();
        GameObject fz = new GameObject("KingAudienceFreeze");
        UnityEngine.Object.DontDestroyOnLoad(fz);
        FrozenFrame fc = fz.AddComponent<FrozenFrame>();
        fc.Set(still, 4);
        UnityEngine.Object.Destroy(still);

        // With the time scale at zero, scaled waits would not advance, so the timed waits here go
        // through SceneClock.Wait.
        CL_GameManager.SetTimescale(0f);
        AudioListener.pause = true;
        AudioSource src = fz.AddComponent<AudioSource>();
        // Lets the scream play while AudioListener.pause silences every other source.
        src.ignoreListenerPause = true;
        src.spatialBlend = 0f;
        float lived = 4.5f;
        if (scream != null)
        {
            src.clip = scream;
            src.volume = 1f;
            src.Play();
            lived = scream.length;
        }

        ENT_Player pl = ENT_Player.playerObject;
        // The Nightmare is removed before the court is built.
        if (n != null) UnityEngine.Object.Destroy(n.gameObject);
        if (pl != null && !pl.dead) Enter(pl);

        // The overlay dissolves over the same span as the wait below, e.g. the clip's length.
        fc.Dissolve(lived);
        yield return SceneClock.Wait(lived);
        CL_GameManager.SetTimescale(1f);
        AudioListener.pause = false;
        UnityEngine.Object.Destroy(fz, 0.1f);
        routine = null;
    }

    private static void Enter(ENT_Player pl)
    {
        try
        {
            // Hides the level so only the court remains; a failure here is logged and the court is
            // still built.
            HerobrineManager.DespawnAll(true);
            if (WorldLoader.instance != null) WorldLoader.instance.gameObject.SetActive(false);
            if (DEN_DeathFloor.instance != null) DEN_DeathFloor.instance.SetActive(false);
            if (EndDimension.Root != null) EndDimension.Root.gameObject.SetActive(false);
        }
        catch (Exception e) { Plugin.Log.LogWarning("[king] the court: " + e.Message); }

        GameObject root = new GameObject("The King's Court");
        Court = root.transform;
        // Placed 12000 units along z from the player.
        Vector3 at = pl.transform.position + new Vector3(0f, 0f, 12000f);
        root.transform.position = at;

        // The floor: a collider just under the plane, and a flat mesh on it.
        BoxCollider ground = root.AddComponent<BoxCollider>();
        // 2 high with its centre 1 below the root, so its top face is level with the root.
        ground.size = new Vector3(800f, 2f, 800f);
        ground.center = Vector3.down;
        GameObject floor = new GameObject("Court Floor");
        floor.transform.SetParent(Court, false);
        Mesh fm = new Mesh { name = "court_floor" };
        fm.SetVertices(new System.Collections.Generic.List<Vector3>
        {
            new Vector3(-400f, 0f, -400f), new Vector3(-400f, 0f, 400f), new Vector3(400f, 0f, 400f), new Vector3(400f, 0f, -400f)
        });
        // Wound clockwise when seen from above, so the face and recalculated normals point up.
        fm.SetTriangles(new[] { 0, 1, 2, 0, 2, 3 }, 0);
        fm.RecalculateNormals();
        fm.RecalculateBounds();
        floor.AddComponent<MeshFilter>().sharedMesh = fm;
        floor.AddComponent<MeshRenderer>().sharedMaterial = KingGates.Black();

        WorldLoader.SetCurrentNonLevelParent(Court);
        root.AddComponent<CourtLight>();
        root.AddComponent<CourtLook>();

        KingGates.Build(Court, new Vector3(0f, 0f, WallAway));

        // The player is set on her feet just above the floor.
        CharacterController cc = pl.cCon;
        // Lifts the transform so the capsule bottom plus skin width sits on the floor, e.g. height
        // 2, centre 0, scale 1, skin 0.08 gives 1.08.
        float feet = cc != null ? (cc.height * 0.5f - cc.center.y) * pl.transform.lossyScale.y + cc.skinWidth : 1f;
        // Faces +z, toward the gates and the King.
        pl.Teleport(at + Vector3.up * feet, Quaternion.LookRotation(Vector3.forward), false);
        pl.ResetCameraInterpolation();

        Figure = YellowKing.Figure(at + new Vector3(0f, 0f, WallAway + 27.5f));
        if (Figure != null) Figure.transform.SetParent(Court, true);

        root.AddComponent<CourtWatch>();
        GameObject der = new GameObject("The Gatekeeper, fallen");
        der.transform.SetParent(Court, false);
        // 78.75 along z, 11.25 short of the gates, and 1.5 to the side.
        der.transform.localPosition = new Vector3(1.5f, 0f, 78.75f);
        der.AddComponent<CourtDerek>();

        Plugin.Log.LogInfo("[king] Jesse is in the court");
    }

    internal static Texture2D Grab()
    {
        // A full-screen RGB copy of the current frame, read at end of frame by its callers.
        Texture2D t = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
        t.ReadPixels(new Rect(0, 0, Screen.width, Screen.height), 0, 0);
        t.Apply(false);
        return t;
    }

    internal static IEnumerator Seen()
    {
        yield return new WaitForEndOfFrame();
        Texture2D t = Grab();
        GameObject fz = new GameObject("KingAudienceEnd");
        UnityEngine.Object.DontDestroyOnLoad(fz);
        FrozenFrame fc = fz.AddComponent<FrozenFrame>();
        fc.Set(t, 4);
        // Unlike the opening freeze, this one is held while the scene changes.
        fc.holdUntilScene = true;
        UnityEngine.Object.Destroy(t);
        CL_GameManager.SetTimescale(0f);
        AudioListener.pause = true;
        Achievements.Grant("audience", true);
        Plugin.Log.LogInfo("[king] the audience is over");
        yield return SceneClock.Wait(1.2f);
        AudioListener.pause = false;
        CL_GameManager.SetTimescale(1f);
        HNRStart.ForgetRun();
        // Cleared here because the menu load replaces the court; the scene-change handler then
        // runs Reset to destroy it.
        Running = false;
        HNRMenu.OpenOnTitle = true;
        CL_GameManager.gamemode = null;
        CL_GameManager.gMan.LoadScene("Main-Menu");
    }

    [HarmonyPatch(typeof(CL_GameManager), "InitializeCommands")]
    private static class Command
    {
        private static void Postfix()
        {
            try
            {
                // Resets first so the command restarts even mid-audience; with no Nightmare found,
                // Run skips deleting one.
                CommandConsole.AddCommand("hnr-audience", args =>
                {
                    KingAudience.Reset();
                    KingAudience.Begin(UnityEngine.Object.FindObjectOfType<DEN_LadderNightmare>());
                    CommandConsole.Log("The King will see you now.");
                });
            }
            catch (Exception e) { Plugin.Log.LogWarning("[king] console: " + e.Message); }
        }
    }
}
