// Stand-in for UnityEngine's Light (+ LightType, LightShadows), RenderSettings, QualitySettings, LightmapData and
// LightmapSettings: settings kept and read back; nothing is lit.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LightType
    {
        Spot = 0,
        Directional = 1,
        Point = 2,
        Area = 3,
    }

    public enum LightShadows
    {
        None = 0,
        Hard = 1,
        Soft = 2,
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = new Color(1, 1, 1, 1);
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public int cullingMask { get; set; } = -1;
    }

    public static class RenderSettings
    {
        public static Color ambientLight { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static bool fog { get; set; }
    }

    public static class QualitySettings
    {
        public static int pixelLightCount { get; set; } = 4;
        /// <summary>
        /// Always Linear in this stub; in Unity this follows the colour space chosen in the
        /// project's player settings.
        /// </summary>
        public static ColorSpace activeColorSpace { get { return ColorSpace.Linear; } }
    }

    public sealed class LightmapData
    {
        public Texture2D lightmapColor { get; set; }
    }

    public static class LightmapSettings
    {
        public static LightmapData[] lightmaps { get; set; } = new LightmapData[0];
    }
}
