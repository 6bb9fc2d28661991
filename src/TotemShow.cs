/*
 * Shows a texture as a brief on-screen animation: Play stores the texture, a start time and random
 * drift offsets on one persistent component, created on the first call. OnGUI then draws it on
 * each repaint for two seconds, while it spins, grows and shrinks, drifts and wobbles.
 */
using UnityEngine;

namespace HerobrineNotRemoved
{
    public class TotemShow : MonoBehaviour
    {
        static TotemShow instance;
        Texture2D tex;
        float at = -10f, offX, offY;
        const float Ticks = 40f;

        void Awake() { useGUILayout = false; }

        internal static void Play(Texture2D t)
        {
            if (t == null) return;
            if (instance == null)
            {
                var go = new GameObject("TotemShow");
                DontDestroyOnLoad(go);
                instance = go.AddComponent<TotemShow>();
            }
            t.filterMode = FilterMode.Point;
            instance.tex = t;
            instance.at = Time.unscaledTime;
            // Each offset lies in [-1, 1] and later scales a quarter of the virtual screen.
            instance.offX = Random.value * 2f - 1f;
            instance.offY = Random.value * 2f - 1f;
        }

        void OnGUI()
        {
            if (tex == null || Event.current.type != EventType.Repaint) return;
            float phase = (Time.unscaledTime - at) * 20f / Ticks;
            if (phase < 0f || phase >= 1f) return;

            GUI.depth = -950;
            int s = 1;
            while (Screen.width / (s + 1) >= 320 && Screen.height / (s + 1) >= 240) s++;
            float wW = (float)Screen.width / s, wH = (float)Screen.height / s;

            float p2 = phase * phase, p3 = phase * p2;
            // The polynomial maps phase 0 to 0 and phase 1 to 1, so rad runs from 0 to pi.
            float ctr = 10.25f * p3 * p2 - 24.95f * p2 * p2 + 25.5f * p3 - 13.8f * p2 + 4f * phase;
            float rad = ctr * Mathf.PI;
            float dx = offX * (wW / 4f), dy = offY * (wH / 4f);
            float sin = Mathf.Abs(Mathf.Sin(rad * 2f));
            float cx = wW / 2f + dx * sin, cy = wH / 2f + dy * sin;
            float height = 50f+175f*Mathf.Sin(rad);
            float ang = 900f * Mathf.Abs(Mathf.Sin(rad)) * Mathf.Deg2Rad;
            float offsetY = 6f * Mathf.Cos(phase * 8f);
            float cos = Mathf.Cos(ang);

            var prevM = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1f));
            // The pivot is multiplied by s to put it in screen pixels.
            GUIUtility.RotateAroundPivot(offsetY, new Vector2(cx*s, cy*s));
            // Shrinking width by |cos| fakes a spin about the vertical axis.
            float width = height * Mathf.Abs(cos);
            Rect r = new Rect(cx - width / 2f, cy - height / 2f, width, height);
            // Negative cos means the back face, so the texture is drawn mirrored.
            if (cos >= 0f) GUI.DrawTexture(r, tex);
            else GUI.DrawTextureWithTexCoords(r, tex, new Rect(1f, 0f, -1f, 1f));
            GUI.matrix = prevM;
        }
    }
}
