// Stand-in for UnityEngine.Time: frame time advanced by EngineHost.Step (scaled by timeScale, unscaled, fixed
// step, frame count, time since the scene loaded); realtimeSinceStartup follows the simulated frames.
namespace UnityEngine
{
    public static class Time
    {
        internal static double s_Time;
        internal static double s_UnscaledTime;
        internal static double s_FixedTime;
        internal static double s_LevelLoadTime;
        internal static float s_DeltaTime;
        internal static float s_UnscaledDeltaTime;
        internal static bool s_InFixed;
        private static float s_TimeScale = 1f;
        private static float s_FixedDeltaTime = 0.02f;
        private static float s_SmoothDelta = 1f / 60f;

        internal static void BeginFrame(float unscaledDelta)
        {
            frameCount++;
            s_UnscaledDeltaTime = unscaledDelta;
            s_UnscaledTime += unscaledDelta;
            // deltaTime is the unscaled step times timeScale, with no upper bound; Unity also caps
            // it at Time.maximumDeltaTime.
            s_DeltaTime = unscaledDelta * s_TimeScale;
            s_Time += s_DeltaTime;
            s_SmoothDelta += (s_DeltaTime - s_SmoothDelta) * 0.2f;
        }

        internal static void ResetAll()
        {
            s_Time = s_UnscaledTime = s_FixedTime = s_LevelLoadTime = 0;
            s_DeltaTime = s_UnscaledDeltaTime = 0f;
            s_TimeScale = 1f;
            s_FixedDeltaTime = 0.02f;
            frameCount = 0;
        }

        public static float time => s_InFixed ? (float)s_FixedTime : (float)s_Time;
        public static double timeAsDouble => s_InFixed ? s_FixedTime : s_Time;
        public static float deltaTime => s_InFixed ? s_FixedDeltaTime : s_DeltaTime;
        public static float unscaledTime => (float)s_UnscaledTime;
        public static double unscaledTimeAsDouble => s_UnscaledTime;
        public static float unscaledDeltaTime => s_UnscaledDeltaTime;
        public static float smoothDeltaTime => s_SmoothDelta;
        public static float timeSinceLevelLoad => (float)(s_Time - s_LevelLoadTime);
        /// <summary>
        /// Unity reads the real clock for realtimeSinceStartup, so it keeps running while frames
        /// stall; here it moves only when BeginFrame adds simulated time.
        /// </summary>
        public static float realtimeSinceStartup => (float)s_UnscaledTime;
        public static int frameCount { get; private set; }

        public static float fixedDeltaTime
        {
            get => s_FixedDeltaTime;
            set => s_FixedDeltaTime = value > 0.0001f ? value : 0.0001f;
        }

        public static float timeScale
        {
            get => s_TimeScale;
            set => s_TimeScale = value < 0f ? 0f : value;
        }
    }
}
