using UnityEngine;
using HarmonyLib;

namespace HerobrineNotRemoved
{
    /// <summary>
    /// A fireball lobbed with flint and steel: a camera-facing fire sprite, or a dressed skull, with a
    /// flickering light and a trail of smoke and flame. It bursts when it comes near the Ladder's nightmare.
    /// </summary>
    public class FlintSteelFireball : MonoBehaviour
    {
        private const float Size = 1.1f;
        public bool plain;
        /// <summary>Drawn as a burning skull instead of the fire sprite.</summary>
        public bool skull;
        // How close the Nightmare has to be to catch the ball.
        private const float NightmareHit = 2.5f;
        private static readonly AccessTools.FieldRef<DEN_LadderNightmare> NightmareInstance =
            AccessTools.StaticFieldRefAccess<DEN_LadderNightmare>(AccessTools.Field(typeof(DEN_LadderNightmare), "instance"));
        private DEN_LadderNightmare nightmare;
        private static DEN_LadderNightmare Nightmare()
        {
            // The instance field is read through reflection; any failure there counts as no
            // Nightmare.
            try { return NightmareInstance(); }
            catch { return null; }
        }

        private SpriteRenderer sr;
        private static Material FireMat;
        private Light glow;
        private float next;
        private float born;
        private const float SkullSize = 0.75f;

        // The skull body: its flames, where it was last frame, and the noise seed for the flicker.
        private Transform flames;
        private Vector3 lastAt;
        private float seed;

        private void Start()
        {
            if (skull)
            {
                flames = WitherStorm.DressSkull(transform);
                // If dressing fails, the ball drops back to the sprite path below rather than
                // leaving flames null for LateUpdate.
                skull = flames != null;
                lastAt = transform.position;
                seed = Random.Range(0f, 100f);
            }
            if (!skull)
            {
                sr = gameObject.AddComponent<SpriteRenderer>();
                sr.sprite = plain ? FlintSteel.PlainFire : FlintSteel.Fire;
                // One material is shared by all fire sprites and created only on first use.
                if (FireMat == null) FireMat = new Material(Shader.Find("Sprites/Default"));
                sr.sharedMaterial = FireMat;
            }
            // Sets the full scale at once; LateUpdate shrinks it to 45% on its first run and grows
            // it back.
            transform.localScale = Vector3.one * (skull ? SkullSize : Size) * 1.25f;
            // The light it brings along - warm orange for plain fire, blue otherwise.
            glow = gameObject.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = plain ? new Color(1f, 0.55f, 0.2f) : new Color(0.25f, 0.42f, 1f);
            glow.range = 7f;
            glow.intensity = 2.2f;
            glow.shadows = LightShadows.None;
            born = Time.time;
        }

        private void LateUpdate()
        {
            var cam = Camera.main;
            // The ball grows to full size over its first moments.
            var age = Time.time - born;
            if (skull)
            {
                // The skull turns to where it is going, and its flames flicker in size.
                var flown = transform.position - lastAt;
                lastAt = transform.position;
                // Below 1e-6 squared distance the ball has not moved this frame, and LookRotation
                // would get a near-zero direction, so the last heading is kept.
                if (flown.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(flown);
                WitherStorm.SkullFire();
                var n = Mathf.PerlinNoise(seed, age * 9f);
                var m = Mathf.PerlinNoise(seed + 31f, age * 7f);
                flames.localScale = new Vector3(0.9f + 0.2f * m, 0.9f + 0.2f * m, SkullSize + 0.55f * n);
            }
            else if (cam != null) transform.rotation = cam.transform.rotation; // the sprite always faces us
            // Scale starts at 45% and reaches full size after 0.12 seconds; e.g. at 0.06 s it is
            // 72.5% of the base.
            transform.localScale = Vector3.one * (skull ? SkullSize : Size) * 1.25f
                * Mathf.Lerp(0.45f, 1f, Mathf.Clamp01(age / 0.12f));

            // The light flickers around one value, the way a flame does.
            if (glow != null) glow.intensity = 2f + Mathf.PerlinNoise(age * 9f, 0.3f) * 0.9f;

            // A ball that comes near the Nightmare bursts there.
            if (nightmare == null) nightmare = Nightmare();
            var fx = FlintSteel.BlastOf(this);
            // Without a blast prefab from BlastOf, the ball never bursts here and keeps flying
            // even next to the Nightmare.
            if (nightmare != null && fx != null && Vector3.Distance(nightmare.transform.position, transform.position) < NightmareHit)
            {
                Instantiate(fx, transform.position, Quaternion.identity).SetActive(true);
                Plugin.Log.LogInfo("[flint] the fireball burst on the Ladder's nightmare");
                // Returning right after Destroy keeps this frame from spawning trail particles for
                // a ball already being removed.
                Destroy(gameObject);
                return;
            }

            // Trail puffs are throttled to one batch per 0.05 s, about 20 per second, whatever the
            // frame rate.
            if (Time.time < next) return;
            next = Time.time + 0.05f;
            var at = transform.position;
            // A trail of smoke and of fire, drifting away.
            MCParticles.Sprite(FlintSteel.Smoke, at + Random.insideUnitSphere * 0.15f,
                Random.insideUnitSphere * 0.15f * 0.05f, -0.1f, 0.9f, Random.Range(8, 14), skull ? 0.2f : 0.14f,
                skull ? new Color(0.12f, 0.11f, 0.14f, 0.85f) :
                plain ? new Color(0.3f, 0.28f, 0.26f, 0.85f) : new Color(0.22f, 0.24f, 0.32f, 0.85f));
            MCParticles.Sprite(plain ? FlintSteel.Flame : FlintSteel.SoulFlame,
                at + Random.insideUnitSphere * 0.3f, Random.insideUnitSphere * 0.3f * 0.05f, 0f, 0.96f,
                Random.Range(5, 9), 0.07f, Color.white);
        }
    }

    /// <summary>The burst - what a hit burns with: a billow of explosion puffs, rising smoke and flying
    /// flames, then damage with falloff to everything nearby.</summary>
    public class FlintSteelBlastFX : MonoBehaviour
    {
        public bool plain;
        /// <summary>Set when the burst comes from the skull variant.</summary>
        public bool skull;

        private void Start()
        {
            var at = transform.position;
            var u = 1.25f;
            // The billow of explosion puffs, each in its own grey.
            for (int i = 0; i < 16; i++)
            {
                var c = Random.value * 0.4f + 0.6f;
                MCParticles.Sprite(FlintSteel.Explosion, at + Random.insideUnitSphere * u * 1.6f, Vector3.zero,
                    0f, 1f, 6 + Random.Range(0, 4), 2f * (1f - Random.value * 0.5f) * 0.5f,
                    new Color(c, c, c));
            }
            // The rising smoke: puffs drifting up and a little apart.
            for (int i = 0; i < 14; i++)
            {
                MCParticles.Sprite(FlintSteel.Smoke, at + Random.insideUnitSphere * u,
                    (Vector3.up * 0.8f + Random.insideUnitSphere * 1.6f) * 0.05f, -0.1f, 0.9f,
                    Random.Range(14, 26), 0.25f,
                    plain ? new Color(0.4f, 0.38f, 0.36f, 0.9f) : new Color(0.35f, 0.37f, 0.45f, 0.9f));
            }
            // Flames flying out of the burst.
            for (int i = 0; i < 22; i++)
            {
                MCParticles.Sprite(plain ? FlintSteel.Flame : FlintSteel.SoulFlame,
                    at + Random.insideUnitSphere * 0.4f,
                    Random.onUnitSphere * Random.Range(2f, 6f) * 0.05f, 0.01f, 0.86f, Random.Range(8, 16),
                    0.1f, Color.white);
            }

            // Damage to everything near by, with falloff; a target hit directly in the last few frames is spared.
            var fear = 2.5f * u;
            // Iterates a copy, so Hurt may add or remove entries from the live list without
            // breaking the loop; the same holds for MCMob.All below.
            foreach (var h in HerobrineManager.All.ToArray())
            {
                // C# binds && tighter than ||, so the recent-direct-hit skip applies only when h
                // is the direct target and it was struck under 5 frames ago; any other Herobrine
                // is always considered.
                if (h == null || h.Banished || h == FlintSteel.directHit && Time.frameCount - FlintSteel.directFrame < 5) continue;
                var near = Mathf.Clamp01(1f - Vector3.Distance(at, h.BodyCentre) / fear);
                if (near <= 0) continue;
                // Damage rises with nearness as 5·(n²+n)/2: 5 at the centre, 1.875 at half the
                // radius, 0 at the edge. With u = 1.25 the radius is 3.125.
                var hit = 5f * (near * near + near) / 2f;
                h.Hurt(hit, at, true);
                Plugin.Log.LogInfo($"[flint] the burst caught the Herobrine for {hit:0.##}");
            }
            // The Wither Storm is measured from its closest point, not its middle.
            var storm = WitherStorm.Current;
            // The direct-hit exemption mirrors the Herobrine check, but keyed on directStorm with
            // the shared directFrame.
            if (storm != null && !storm.Dead && !(storm == FlintSteel.directStorm && Time.frameCount - FlintSteel.directFrame < 5))
            {
                var near = Mathf.Clamp01(1f - Vector3.Distance(at, storm.ClosestPoint(at)) / fear);
                if (near > 0) storm.Hurt(5f * (near * near + near) / 2f, at, false, "a fireball's burst");
            }
            foreach (var h in MCMob.All.ToArray())
            {
                if (h == null || h.Dead) continue;
                var near = Mathf.Clamp01(1f - Vector3.Distance(at, h.Centre) / fear);
                if (near <= 0) continue;
                // Mobs take the same curve scaled by 17.5 plus a flat 1, so any mob inside the
                // radius takes at least 1 and one at the centre takes 18.5.
                h.HurtMC(((near * near + near) / 2f) * 7f * 2.5f + 1f, at);
            }

            KingAudience.Burned(at, fear);
            // Only the skull variant adds the skull's own burst on top of the fire.
            if (skull) WitheromeoSkull.Burst(at);
        }
    }
}
