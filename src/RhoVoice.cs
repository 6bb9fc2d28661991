using System.Collections;
using TMPro;
using UnityEngine;

namespace HerobrineNotRemoved
{
    /// <summary>
    /// Rho's voice at the farewell: his words across the middle of the screen in red, revealed a
    /// letter at a time over a breath, held, then faded. One line at a time, through Show.
    /// </summary>
    public class RhoVoice : MonoBehaviour
    {
        TextMeshProUGUI text;
        AudioSource voice;
        float alpha;
        string said = "";

        void Awake()
        {
            voice = gameObject.AddComponent<AudioSource>();
            voice.spatialBlend = 0f;
            voice.ignoreListenerPause = true;

            var canvasGo = new GameObject("RhoVoiceCanvas");
            canvasGo.transform.SetParent(transform, false);
            var canvas = canvasGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 30000;
            SceneClock.HideOnPause(canvas);
            var scaler = canvasGo.AddComponent<UnityEngine.UI.CanvasScaler>();
            scaler.uiScaleMode = UnityEngine.UI.CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 1f;

            text = new GameObject("RhoVoiceText").AddComponent<TextMeshProUGUI>();
            text.transform.SetParent(canvasGo.transform, false);
            var rt = text.rectTransform;
            rt.anchorMin = new Vector2(0.08f, 0.38f);
            rt.anchorMax = new Vector2(0.92f, 0.62f);
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            text.alignment = TextAlignmentOptions.Center;
            text.enableWordWrapping = true;
            text.fontSize = 58;
            text.characterSpacing = 6f;
            // The game's own font, the one his trade speaks in.
            foreach (var f in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                if (f != null && f.name == "Ticketing SDF") text.font = f;
            text.color = new Color(1f, 0.16f, 0.1f, 0f);
            text.text = "";
        }

        /// <summary>
        /// One line: a breath (when asked), the letters coming in over <paramref name="fadeIn"/>
        /// and a thirtieth of a second each, held for <paramref name="hold"/>, then faded out over
        /// <paramref name="fadeOut"/>. All on the scene clock.
        /// </summary>
        internal IEnumerator Show(string line, float fadeIn, float hold, float fadeOut, bool breath)
        {
            if (text == null) yield break;
            if (breath)
            {
                var hum = Random.value < 0.5f ? RhoScene.BreathA : RhoScene.BreathB;
                if (hum == null) hum = RhoScene.BreathA ?? RhoScene.BreathB;
                if (hum != null)
                {
                    voice.pitch = Random.Range(0.8f, 0.95f);
                    SafeAudio.OneShot(voice, hum, 0.9f);
                }
            }
            said = line ?? "";
            text.text = said;
            text.maxVisibleCharacters = 0;
            alpha = 1f;
            int total = said.Length;
            float t = 0f;
            while (t < fadeIn + total / 30f)
            {
                text.maxVisibleCharacters = Mathf.Min(total, (int)(t * 30f) + 1);
                yield return null;
                t += SceneClock.Delta;
            }
            text.maxVisibleCharacters = total;
            yield return SceneClock.Wait(hold);
            for (t = 0f; t < fadeOut; t += SceneClock.Delta)
            {
                alpha = 1f - t / fadeOut;
                yield return null;
            }
            alpha = 0f;
            said = "";
            text.text = "";
        }

        void Update()
        {
            if (text == null) return;
            // A slow tremble under the words while they are up.
            float now = SceneClock.Now;
            text.rectTransform.anchoredPosition = string.IsNullOrEmpty(said) ? Vector2.zero : new Vector2(
                (Mathf.PerlinNoise(now * 0.6f, 1.3f) - 0.5f) * 8f,
                (Mathf.PerlinNoise(4.1f, now * 0.55f) - 0.5f) * 6f);
            var c = text.color;
            c.a = alpha * (0.8f + 0.2f * Mathf.PerlinNoise(now * 0.9f, 7.7f));
            text.color = c;
        }
    }
}
