// Stand-in for UnityEngine's ParticleSystem (+ MainModule, EmissionModule, MinMaxGradient, the scaling and stop
// enums) and ParticleSystemRenderer: systems keep their settings and their playing state; nothing is simulated
// or drawn.
namespace UnityEngine
{
    /// <summary>
    /// Particle systems only record settings and a playing flag that nothing reads back. Play and
    /// Stop set that flag on the system and, when asked, on its children. The stop behavior changes
    /// nothing because no particles exist.
    /// </summary>
    public enum ParticleSystemScalingMode
    {
        Hierarchy = 0,
        Local = 1,
        Shape = 2,
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear = 0,
        StopEmitting = 1,
    }

    public sealed class ParticleSystem : Component
    {
        MinMaxGradient startColor = new MinMaxGradient(new Color(1, 1, 1, 1));
        ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
        bool emitting = true;
        bool playing;

        public MainModule main { get { return new MainModule(this); } }
        public EmissionModule emission { get { return new EmissionModule(this); } }

        public void Play() { Play(true); }

        public void Play(bool withChildren)
        {
            foreach (var ps in Systems(withChildren)) ps.playing = true;
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (var ps in Systems(withChildren)) ps.playing = false;
        }

        /// <summary>Emits particles at once (nothing is simulated or drawn).</summary>
        public void Emit(int count) { }

        ParticleSystem[] Systems(bool withChildren)
        {
            return withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        }

        public struct MainModule
        {
            readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }

            public MinMaxGradient startColor { get { return ps.startColor; } set { ps.startColor = value; } }
            public ParticleSystemScalingMode scalingMode { get { return ps.scalingMode; } set { ps.scalingMode = value; } }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem ps;
            internal EmissionModule(ParticleSystem ps) { this.ps = ps; }

            public bool enabled { get { return ps.emitting; } set { ps.emitting = value; } }
        }

        /// <summary>One colour, or a random pick between two.</summary>
        public struct MinMaxGradient
        {
            internal Color colorMin, colorMax;

            public MinMaxGradient(Color color)
            {
                colorMin = color;
                colorMax = color;
            }

            public MinMaxGradient(Color min, Color max)
            {
                colorMin = min;
                colorMax = max;
            }

            public static implicit operator MinMaxGradient(Color color) { return new MinMaxGradient(color); }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
    }
}
