using UnityEngine;
using UnityEngine.SceneManagement;

namespace HerobrineNotRemoved;

// ---------------------------------------------------------------------------
//  1. THE GRIP. While he holds her the screen is tinted gold at its edges,
//     pulsing with his grip, and cleared at once when the death begins.
// ---------------------------------------------------------------------------

public class KingVignette : MonoBehaviour
{
    static Texture2D tex;
    float shown, pulse;
    static bool cleared;

    internal static void Ensure(GameObject host)
    {
        if (host.GetComponent<KingVignette>() == null) host.AddComponent<KingVignette>();
    }

    // a radial ramp in gold: clear in the middle, going yellow towards the edges
    static Texture2D Make()
    {
        Texture2D t = new Texture2D(256, 256, TextureFormat.RGBA32, false);
        t.wrapMode = TextureWrapMode.Clamp;
        t.filterMode = FilterMode.Bilinear;
        Color gold = new Color(1f, 0.72f, 0.16f);
        Color[] px = new Color[256 * 256];
        for (int y = 0; y < 256; y++)
            for (int x = 0; x < 256; x++)
            {
                // Pixel centres mapped to -1..1, so the ramp is symmetric: pixel 0 gives u =
                // -0.996 and pixel 255 gives +0.996.
                float u = (x + 0.5f) / 256f * 2f - 1f, v = (y + 0.5f) / 256f * 2f - 1f;
                // Divided by sqrt(2) so the corners reach r = 1; the edge midpoints only reach
                // about 0.71.
                float r = Mathf.Sqrt(u * u + v * v) / Mathf.Sqrt(2f);
                // Nothing inside r = 0.38; smoothstep then power 1.4 keeps the rise soft. At the
                // edge midpoint (r about 0.71) a is about 0.5 before the power.
                float a = Mathf.Pow(Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.38f, 1f, r)), 1.4f);
                // Green drops by up to a quarter as alpha rises, so the outer rim turns deeper
                // gold; alpha tops out at 0.85.
                px[y * 256 + x] = new Color(gold.r, gold.g * (1f - 0.25f * a), gold.b, a * 0.85f);
            }
        t.SetPixels(px);
        t.Apply(false);
        return t;
    }

    internal static void Clear() { cleared = true; }

    void Update()
    {
        // Clear is static and consumed by whichever instance updates first, dropping the tint at
        // once instead of fading it.
        if (cleared) { cleared = false; shown = 0f; }
        float want = YellowKing.Current != null ? YellowKing.Grip : 0f;
        // Rises at 1.4 per second and falls at 0.8, so the grip takes hold faster than it lets go.
        shown = Mathf.MoveTowards(shown, want, SceneClock.Delta * (want > shown ? 1.4f : 0.8f));
        pulse = Mathf.Lerp(pulse, YellowKing.GripPulse, SceneClock.Delta * 8f);
    }

    void OnGUI()
    {
        GUI.depth = 20;
        // Drawn on Repaint only; the texture is built lazily on the first visible frame.
        if (shown <= 0.001f || Event.current.type != EventType.Repaint) return;
        if (tex == null) tex = Make();
        GUI.depth = 20;
        Color c = GUI.color;
        // Pulse moves alpha between 75% and 100% of the smoothed strength.
        GUI.color = new Color(1f, 1f, 1f, Mathf.SmoothStep(0f, 1f, shown) * (0.75f + 0.25f * pulse));
        GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), tex, ScaleMode.StretchToFill);
        GUI.color = c;
    }
}

// ---------------------------------------------------------------------------
//  2. THE DEATH. All game audio is silenced and the fog lifted; a camera
//      renders his stage, built high above the level and lit on its own
//      layer, onto a black screen for five seconds. Then the main menu.
// ---------------------------------------------------------------------------

public class KingDeath : MonoBehaviour
{
    internal static bool Active;
    const float Hold = 5f;
    float started;
    bool wasFog, done;

    float wasVolume = 1f;
    Camera cam;
    RenderTexture rt;
    YellowKing him;

    internal static void Begin()
    {
        // Only one death runs at a time; Active is cleared in Arrived once the menu is reached.
        if (Active) return;
        Active = true;
        GameObject go = new GameObject("KingDeath");
        // Kept across the scene load so Arrived can run after the menu opens.
        Object.DontDestroyOnLoad(go);
        go.AddComponent<KingDeath>();
    }

    static int FreeLayer()
    {
        // Takes the highest unnamed layer from 31 down to 8, since 0 to 7 are Unity's built-in
        // layers; if all are named it falls back to 31.
        for (int i = 31; i >= 8; i--) if (string.IsNullOrEmpty(LayerMask.LayerToName(i))) return i;
        return 31;
    }

    void Start()
    {
        started = SceneClock.Now;
        // The volume is saved before muting so Finish can restore it.
        wasVolume = AudioListener.volume;
        // silence all game audio
        AudioListener.volume = 0f; AudioListener.pause = true;
        wasFog = RenderSettings.fog; RenderSettings.fog = false;
        HNRDeath.Hushed = true;
        YellowKing.Vanish();
        KingVignette.Clear();

        int layer = FreeLayer();
        // The stage sits far from the level and on its own layer, so the death camera sees only
        // him.
        Vector3 center = new Vector3(0f, 30000f, 0f); // high above the level
        GameObject camobj = new GameObject("KingDeathCam");
        camobj.transform.SetParent(transform, false);
        cam = camobj.AddComponent<Camera>();
        cam.clearFlags = CameraClearFlags.SolidColor;
        cam.backgroundColor = Color.black;
        cam.cullingMask = 1 << layer;              // his stage only
        cam.fieldOfView = 50f;
        cam.nearClipPlane = 0.1f; cam.farClipPlane = 200f;
        // At least 64 by 64, so a zero-sized screen still gives a valid render texture.
        rt = new RenderTexture(Mathf.Max(64, Screen.width), Mathf.Max(64, Screen.height), 24);
        cam.targetTexture = rt;
        float h = YellowKing.Height;                // his own height: any size
        // framed at his mid height, from eleven units in front
        camobj.transform.position = center + new Vector3(0f, h * 0.55f, 11f);
        camobj.transform.LookAt(center + Vector3.up * (h * 0.55f));

        // his stage, then its lighting
        him = YellowKing.Stage(center, cam, layer);
        LightStage(center, h, layer);

        try
        {
            ENT_Player pl = ENT_Player.playerObject;
            // Killing the player comes last, after the stage is built; a failure is logged and the
            // black screen still runs.
            if (pl != null && !pl.dead) pl.Kill("yellowking");
        }
        catch (System.Exception e) { Plugin.Log.LogWarning("[king] the death: " + e.Message); }
        Plugin.Log.LogInfo("[king] he has Derek");
    }

    // one spot on him and a soft fill, both on his layer only
    void LightStage(Vector3 feet, float h, int layer)
    {
        // Ambient is saved before dimming; Finish puts it back.
        wasAmbient = RenderSettings.ambientLight;
        RenderSettings.ambientLight = new Color(0.04f, 0.04f, 0.045f);
        GameObject g = new GameObject("KingDeathSpot");
        Light sp = g.AddComponent<Light>();
        sp.transform.SetParent(transform, false);
        sp.type = LightType.Spot;
        sp.transform.position = feet + Vector3.up * (h + 5f) + Vector3.forward * 1.5f;
        sp.transform.LookAt(feet + Vector3.up * (h * 0.35f));
        sp.spotAngle = 48f; sp.range = 25f; sp.intensity = 4.5f;
        sp.color = new Color(1f, 0.95f, 0.85f); // warm and narrow
        sp.shadows = LightShadows.Soft;
        sp.cullingMask = 1 << layer;
        GameObject f = new GameObject("KingDeathFill");
        Light fl = f.AddComponent<Light>();
        fl.transform.SetParent(transform, false);
        fl.type = LightType.Directional;
        // The fill points down and back towards the camera side, giving a dim bluish rim.
        fl.transform.rotation = Quaternion.LookRotation(new Vector3(0.2f, -0.35f, -1f));
        fl.intensity = 0.35f; fl.color = new Color(0.85f, 0.85f, 1f);
        fl.shadows = LightShadows.None;
        fl.cullingMask = 1 << layer;
    }

    void Update()
    {
        if (done) return;
        // Re-applied every frame in case something else unmutes or unpauses audio during the hold.
        AudioListener.pause = true; AudioListener.volume = 0f;
        if (SceneClock.Now - started >= Hold) Finish();
    }

    // back to the main menu: audio, fog and light restored, and our menu
    // asked to open on the title
    void Finish()
    {
        done = true;
        if (him != null) Object.Destroy(him.gameObject);
        if (cam != null) Object.Destroy(cam.gameObject);
        AudioListener.pause = false;
        AudioListener.volume = wasVolume;
        RenderSettings.fog = wasFog;
        RenderSettings.ambientLight = wasAmbient;
        // Destroys both stage lights, which are children of this object.
        foreach (Light l in GetComponentsInChildren<Light>()) Object.Destroy(l.gameObject);
        try { AudioManager.ResetGameAudioVolume(); } catch { }
        CL_GameManager.SetTimescale(1f);
        // These flags must be set before the load so the menu opens on the title.
        HNRMenu.OpenOnTitle = true;
        CL_GameManager.gamemode = null;
        // Subscribed before the load call so the scene change cannot be missed.
        SceneManager.activeSceneChanged += Arrived;
        CL_GameManager.gMan.LoadScene("Main-Menu", false);
    }

    // once the menu is loaded, the death is over
    void Arrived(Scene a, Scene b)
    {
        // Unsubscribes at once so later scene changes do not touch a destroyed object.
        SceneManager.activeSceneChanged -= Arrived;
        HNRDeath.Hushed = false;
        Active = false;
        Object.Destroy(gameObject);
    }

    void OnDestroy()
    {
        if (rt != null) { rt.Release(); Object.Destroy(rt); }
    }

    static Texture2D blackTex;
    Color wasAmbient;
    void OnGUI()
    {
        // A very low depth draws this over other GUI, including the vignette at 20.
        GUI.depth = -3000;
        if (SceneClock.Paused) return;
        if (Event.current.type != EventType.Repaint) return;
        if (blackTex == null) { blackTex = new Texture2D(1, 1); blackTex.SetPixel(0, 0, Color.black); blackTex.Apply(); }
        Rect all = new Rect(0f, 0f, Screen.width, Screen.height);
        GUI.DrawTexture(all, blackTex);
        // Once done, only black is drawn until the object is destroyed in Arrived.
        if (!done && rt != null) GUI.DrawTexture(all, rt, ScaleMode.StretchToFill, false);
    }
}
