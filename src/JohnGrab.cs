using System.Collections;
using DG.Tweening;
using HarmonyLib;
using UnityEngine;

namespace HerobrineNotRemoved;

/// <summary>
/// John has the climber. The game is paused (timescale zero) and John is drawn alone, on a
/// layer of his own, into a low-resolution view of the climber's eyes. He is set in a new
/// still posture fifteen times a second, closing in over three steps, while the roar and
/// the hit play. After 1.3 seconds the climber either dies and is taken back to their
/// anchor, or the run ends and the title opens.
/// </summary>
public class JohnGrab : MonoBehaviour
{
    /// <summary>
    /// The scare in progress, or null. NoPause blocks the game's pause while it is set, and every
    /// way out clears it.
    /// </summary>
    internal static JohnGrab Live;

    private John john;
    private ENT_Player pl;
    // whether the climber stood on the ground when taken
    internal bool standing;
    /// <summary>
    /// Read once at the start: whether the climber has an anchor to go back to.
    /// </summary>
    private bool revive;
    /// <summary>
    /// Set once Finish begins. From then on Update and Abort do nothing, and Finish does the
    /// cleanup.
    /// </summary>
    private bool ending;
    // seconds since the scare began, ticked through timescale 0
    private float T;
    // the climber's view at the moment of the reveal, fixed: the quiet hits come as a jump in it
    private Camera cam;
    private Light lamp;
    private RenderTexture rt;
    private Vector3 eye;
    private Vector3 ahead;
    private float fov;
    private float black;
    // both sounds ignore the paused listener
    private AudioSource roar, hit;
    // the attack order: a jerk, a second jerk, a longer dead still
    private const float Jerk1 = 0.12f;
    private const float Jerk2 = 0.24f;
    private const float ScareFor = 1.3f;
    // quiet hits, not a drag: how long each locked posture is held
    private const float Choppy = 1f / 15f;
    /// <summary>
    /// Counts the postures. It also seeds the jolts, so the same still always gets the same jolts.
    /// </summary>
    private int still;
    // John's own layer, everything else off
    private int layer = -1;
    /// <summary>
    /// Each renderer's layer and materials before staging, put back by Unstage.
    /// </summary>
    private readonly System.Collections.Generic.List<(Renderer r, int play, Material[] mats)> worn = new();

    internal static JohnGrab Begin(John j, ENT_Player pl)
    {
        var go = new GameObject("JohnGrab");
        var grab = go.AddComponent<JohnGrab>();
        grab.john = j;
        grab.pl = pl;
        grab.Setup();
        return grab;
    }

    private void Setup()
    {
        Live = this;
        // If the ground check throws, the climber counts as standing.
        try { standing = pl.IsGrounded(false) && !pl.IsHanging(); }
        catch { standing = true; }
        // a Totem keeps them from him: he lets go
        if (Totem.TryUse(pl, "john"))
        {
            Live = null;
            john.LetGo(standing);
            Plugin.Log.LogInfo("[john] a Totem kept them from him: he lets go");
            Destroy(gameObject);
            return;
        }
        try { revive = RespawnAnchor.WillRevive; }
        catch { revive = false; }

        // the climber is taken; the game stops around them
        pl.Lock();
        try { Traverse.Create(pl).Field("hideHands").SetValue(true); } catch { }

        var playerCam = pl.cam;
        // With no camera, the eye sits 1.6 m above the climber's feet.
        eye = playerCam != null ? playerCam.transform.position : pl.transform.position + Vector3.up * 1.6f;
        ahead = playerCam != null ? playerCam.transform.forward : pl.transform.forward;
        // Flattened so John stands level. If the climber looks straight up or down, almost nothing
        // is left, and world forward is used instead.
        ahead.y = 0f;
        ahead = ahead.sqrMagnitude > 0.0001f ? ahead.normalized : Vector3.forward;
        fov = playerCam != null ? playerCam.fieldOfView : 75f;

        // The listener is paused, so only the two sources below, which ignore that pause, are
        // heard.
        CL_GameManager.SetTimescale(0f);
        AudioListener.pause = true;
        john.ScareStart();
        Stage();

        roar = Source(1.25f);
        hit = Source(0.9f);
        Play(roar, John.Sounds.Roar);
        Play(hit, John.Sounds.Impact);

        Plugin.Log.LogInfo("[john] has the climber: the jumpscare (" + (revive ? "an anchor to go back to" : "the end of the run") + ")");
    }

    private AudioSource Source(float pitch)
    {
        var s = gameObject.AddComponent<AudioSource>();
        s.spatialBlend = 0f;
        s.volume = 1f;
        s.pitch = pitch;
        s.ignoreListenerPause = true;
        return s;
    }

    private static void Play(AudioSource s, AudioClip[] set)
    {
        var c = John.Sounds.Take(set);
        // With no clip, the source stays silent.
        if (c == null) return;
        s.clip = c;
        s.Play();
    }

    // one Unity layer of his own, empty and away from things that use layers
    private static int FreeLayer()
    {
        // Searches from layer 30 down to 8, leaving Unity's built-in layers 0 to 7 alone. If every
        // layer has a name, 31 is used anyway.
        for (int i = 30; i >= 8; i--)
        {
            if (i == 31) continue;
            if (string.IsNullOrEmpty(LayerMask.LayerToName(i))) return i;
        }
        return 31;
    }

    private void Stage()
    {
        layer = FreeLayer();
        var face = john.SkinTexture;
        foreach (var r in john.GetComponentsInChildren<Renderer>(true))
        {
            if (r == null) continue;
            var mats = r.sharedMaterials;
            worn.Add((r, r.gameObject.layer, mats));
            r.gameObject.layer = layer;
            var swap = false;
            var n = new Material[mats.Length];
            for (int i = 0; i < mats.Length; i++)
            {
                // Only the skin slots are swapped. A renderer without the skin keeps its materials
                // and only changes layer.
                swap |= mats[i] == john.SkinMaterial;
                n[i] = mats[i] == john.SkinMaterial ? MCItems.StageMat(face) : mats[i];
            }
            if (swap) r.sharedMaterials = n;
        }

        // a low-resolution view, about 240 lines tall
        var scale = Mathf.Max(1f, Screen.height / 240f);
        rt = new RenderTexture(Mathf.Max(1, Mathf.RoundToInt(Screen.width / scale)),
            Mathf.Max(1, Mathf.RoundToInt(Screen.height / scale)), 24);
        // Point filtering keeps the pixels hard when OnGUI stretches the texture over the screen.
        rt.filterMode = FilterMode.Point;
        rt.name = "hnr_john_scare";

        var co = new GameObject("JohnScareCam");
        co.transform.SetParent(transform, false);
        cam = co.AddComponent<Camera>();
        cam.clearFlags = CameraClearFlags.SolidColor;
        cam.backgroundColor = Color.black;
        // Only John's layer is drawn, so everything else is the black background.
        cam.cullingMask = 1 << layer;
        cam.nearClipPlane = 0.05f;
        cam.farClipPlane = 30f;
        cam.fieldOfView = fov;
        cam.targetTexture = rt;
        cam.depth = 100f;

        var lo = new GameObject("JohnScareLight");
        lo.transform.SetParent(transform, false);
        lamp = lo.AddComponent<Light>();
        lamp.type = LightType.Directional;
        lamp.cullingMask = 1 << layer;
        lamp.intensity = ScareFor;
        lamp.shadows = LightShadows.None;

        Still();
    }

    private void Unstage()
    {
        foreach (var (r, lay, mats) in worn)
        {
            if (r == null) continue;
            r.gameObject.layer = lay;
            r.sharedMaterials = mats;
        }
        worn.Clear();
        if (cam != null) { cam.targetTexture = null; Destroy(cam.gameObject); cam = null; }
        if (lamp != null) { Destroy(lamp.gameObject); lamp = null; }
    }

    private float blackTo = 1f;
    private float nextStill = -1f;

    private void Update()
    {
        if (ending) return;
        if (pl == null || john == null || pl.dead) { Abort(); return; }
        // time here ticks on unscaled delta, capped so the take-in runs the same whatever the frame rate
        T += Mathf.Min(Time.unscaledDeltaTime, 0.05f);
        if (T >= nextStill) Still();
        // Finish sets ending before its first yield, so this starts it only once.
        if (T >= ScareFor) StartCoroutine(Finish());
    }

    // A new locked posture each still: closer at each stage of the attack, his place and
    // limbs and the climber's view jolted a little, the same jolts for the same still.
    private void Still()
    {
        // A new posture every 1/15 s, about twenty over the 1.3 s.
        nextStill = T + Choppy;
        still++;
        // He stands 2.3 m away until 0.12 s, then 1.45 m until 0.24 s, then 0.85 m.
        var f = T < Jerk1 ? 2.3f : T < Jerk2 ? 1.45f : 0.85f;
        var rng = new System.Random(still * 7919);
        // A uniform value in [-a, a).
        float R(float a) { return (float)(rng.NextDouble() * 2.0 - 1.0) * a; }

        var at = eye + ahead * f + Vector3.up * R(0.04f);
        john.ScareStill(at, ahead, R(0.45f), R(0.25f), R(0.3f));

        var view = Quaternion.LookRotation(ahead, Vector3.up) * Quaternion.Euler(R(3f), R(3f), R(5f));
        cam.transform.SetPositionAndRotation(eye, view);
        // The view narrows at each jerk. From 75 degrees it goes to 69, then 61.
        cam.fieldOfView = fov - (T < Jerk1 ? 0f : T < Jerk2 ? 6f : 14f);
        // The light falls along the climber's view, tilted a quarter downward.
        lamp.transform.rotation = Quaternion.LookRotation(ahead + Vector3.down * 0.25f, Vector3.up);
    }

    private void OnGUI()
    {
        GUI.depth = -3300;
        // Drawing happens only on repaint events.
        if (Event.current.type != EventType.Repaint) return;
        var save = GUI.color;
        var whole = new Rect(0, 0, Screen.width, Screen.height);
        // While the scare runs, the low-resolution view covers the screen. Afterwards only the
        // black overlay is drawn, fading by black.
        if (!ending && rt != null) GUI.DrawTexture(whole, rt, ScaleMode.StretchToFill, false);
        else if (black > 0f) { GUI.color = new Color(0, 0, 0, black); GUI.DrawTexture(whole, Texture2D.whiteTexture); }
        GUI.color = save;
    }

    // the climber or John went away mid-scare: everything is put back
    private void Abort()
    {
        if (ending) return;
        Unstage();
        AudioListener.pause = false;
        CL_GameManager.SetTimescale(1f);
        if (pl != null)
        {
            try { Traverse.Create(pl).Field("hideHands").SetValue(false); } catch { }
            pl.UnLock();
        }
        if (john != null) john.LetGo(true);
        Live = null;
        Destroy(gameObject);
    }

    private IEnumerator Finish()
    {
        ending = true;
        black = 1f;
        // The object outlives the title scene load so the fade can finish.
        DontDestroyOnLoad(gameObject);
        Unstage();
        roar.Stop();
        hit.Stop();
        AudioListener.pause = false;
        CL_GameManager.SetTimescale(1f);
        if (revive)
        {
            // back to the last anchor through the game's own death
            john.GrabOver();
            john.HideNow(John.ReviveHide, false);
            try { Traverse.Create(pl).Field("hideHands").SetValue(false); } catch { }
            // The climber is unlocked before the game's death is called.
            pl.UnLock();
            try { pl.Kill("john"); }
            catch (System.Exception e) { Plugin.Log.LogWarning("[john] the death: " + e.Message); }
            try
            {
                if (CL_UIManager.instance != null && CL_UIManager.instance.reviveGroup != null)
                    CL_UIManager.instance.reviveGroup.alpha = 1f;
            }
            catch { }
            Live = null;
            CL_GameManager gm = CL_GameManager.gMan;
            // The 15 s limit counts from here, so the fade comes even if the revive never ends.
            float until = Time.realtimeSinceStartup + 15f;
            // IsReviving is only polled after 1.2 s.
            yield return new WaitForSecondsRealtime(1.2f);
            while (gm != null && gm.IsReviving() && Time.realtimeSinceStartup < until) yield return null;
            yield return new WaitForSecondsRealtime(0.2f);
            yield return Fade(0.5f);
            Plugin.Log.LogInfo("[john] back at the anchor");
            Destroy(gameObject);
            yield break;
        }

        // no anchor: the run is over, to the title
        john.GrabOver();
        Live = null;
        HNRStart.ForgetRun();
        HNRMenu.OpenOnTitle = true;
        CL_GameManager.gamemode = null;
        CL_GameManager.gMan.LoadScene("Main-Menu", false);
        Plugin.Log.LogInfo("[john] the run is over: to the title");
        float wait = Time.realtimeSinceStartup + 12f;
        while (!HNRMenu.TitleUp && Time.realtimeSinceStartup < wait) yield return null;
        yield return Fade(0.6f);
        Destroy(gameObject);
    }

    private IEnumerator Fade(float seconds)
    {
        // Black goes from 1 to 0 on unscaled time. Halfway through 0.5 s it is 0.5. It always ends
        // at exactly 0.
        for (float t = 0f; t < seconds; t += Time.unscaledDeltaTime)
        {
            black = 1f - t / seconds;
            yield return null;
        }
        black = 0f;
    }

    private void OnDestroy()
    {
        // After Finish, Unstage has already run.
        if (!ending) Unstage();
        // The render texture is freed here on every path.
        if (rt != null) { rt.Release(); Destroy(rt); }
        // Live is cleared only if it still points here.
        if (Live == this) Live = null;
    }

    // while John has them, the game's pause does not run
    [HarmonyPatch(typeof(CL_GameManager), "Pause")]
    private static class NoPause
    {
        /// <summary>
        /// Returning false skips the game's own Pause.
        /// </summary>
        private static bool Prefix() { return Live == null; }
    }
}
