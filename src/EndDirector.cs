using UnityEngine;

namespace HerobrineNotRemoved
{
    /// <summary>
    /// Runs the End from its root: its three own lights (the moonlight over the climber, the fill
    /// at the climber's eyes, the arena's light once it is up), the arena rising into place, the
    /// flashes, and Rho's coming once Herobrine's rage has been loose a while.
    /// </summary>
    public class EndDirector : MonoBehaviour
    {
        /// <summary>Seconds of the rage's fight before Rho comes to trade.</summary>
        const float RhoAfter = 14f;
        /// <summary>Seconds the arena takes to rise into place.</summary>
        const float RiseTime = 2.5f;
        const float FlashFade = 1.2f;

        CL_Lamp moon, fill, arenaLight;
        float looseSince = -1f, flash;

        void Awake()
        {
            moon = Lamp("End Moonlight", new Color(0.8f, 0.78f, 1f));
            fill = Lamp("End Fill Light", new Color(0.9f, 0.88f, 1f));
            arenaLight = Lamp("End Arena Light", new Color(1f, 0.72f, 0.5f));
        }

        CL_Lamp Lamp(string name, Color c)
        {
            var lamp = EndDimension.MakeLamp(transform, Vector3.zero, c, name);
            lamp.enabled = false;
            return lamp;
        }

        /// <summary>Every light of the End flares, then fades back over a second or so.</summary>
        internal void Flash() => flash = 1f;

        void Update()
        {
            float dt = SceneClock.Delta;
            // The arena comes up from below into its place.
            var arena = EndDimension.Arena;
            if (arena != null && arena.localPosition.y < 0f)
            {
                float y = Mathf.MoveTowards(arena.localPosition.y, 0f, EndDimension.RiseDepth * EndDimension.B / RiseTime * dt);
                arena.localPosition = new Vector3(arena.localPosition.x, y, arena.localPosition.z);
                if (y >= 0f) Plugin.Log.LogInfo("[end] the arena is up");
            }
            flash = Mathf.MoveTowards(flash, 0f, dt / FlashFade);
            RhoComes();
        }

        // Rho comes once the rage has fought on the arena for a while, unless he came already.
        void RhoComes()
        {
            var h = EndDimension.Rage;
            var pl = ENT_Player.playerObject;
            if (EndDimension.RhoCame || EndDimension.After || !EndDimension.ArenaUp || h == null || h.scripted
                || pl == null || pl.dead)
            {
                if (h == null) looseSince = -1f;
                return;
            }
            if (looseSince < 0f) looseSince = SceneClock.Now;
            if (SceneClock.Now - looseSince < RhoAfter || RhoScene.Frozen) return;
            EndDimension.RhoCame = true;
            Plugin.Log.LogInfo("[end] Rho comes to the arena");
            RhoScene.Begin();
        }

        void LateUpdate()
        {
            var cam = Camera.main;
            if (cam == null) return;
            Vector3 eye = cam.transform.position;
            float boost = 1f + 3f * flash * flash;
            bool up = EndDimension.ArenaUp;

            // The moonlight hangs over the climber; the arena's light takes over while it is up.
            moon.transform.position = eye + Vector3.up * 14f;
            Set(moon, !up, EndDimension.LightIntensity * boost, EndDimension.LightRange);
            fill.transform.position = eye;
            Set(fill, true, EndDimension.FillIntensity * boost, EndDimension.FillRange);
            arenaLight.transform.position = EndDimension.TopCentre + Vector3.up * (9f * EndDimension.B);
            Set(arenaLight, up, EndDimension.ArenaIntensity * boost, EndDimension.ArenaRange);
        }

        static void Set(CL_Lamp l, bool on, float intensity, float range)
        {
            if (l == null) return;
            if (l.enabled != on) l.enabled = on;
            l.intensity = intensity;
            l.range = l.curRange = range;
        }
    }
}
