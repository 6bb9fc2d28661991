/*
 * Handles everything that reaches the storm from outside or from the console, plus the storm's
 * model and its death dissolve. Projectile and melee hits are turned into a call to Hurt with a
 * damage amount, a source position, a flag and a label. The hnr-storm command either changes the
 * current storm or spawns a new one, which Rise brings up through the arena floor with the
 * "emerge" attack. On death, OrderBits resets the shared texel state and Dissolve slices every
 * bone mesh into small squares over several frames, then collapses a growing share of them.
 * BuildModel builds the bone hierarchy and the per-texture materials that TryMat later edits.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;

namespace HerobrineNotRemoved
{
    public partial class WitherStorm : MonoBehaviour
    {
        // Every shell fired at the storm hits it once per storm.
        internal static bool Shot(Projectile p, RaycastHit hit, WitherStorm ws)
        {
            // A dead storm takes nothing. Only the explosive-rebar path returns true; every other
            // path returns false once its effect is done.
            if (ws.Dead) return false;
            var done = p.GetComponent<WitherStormPassed>();
            // The marker component records which storm this projectile has already hit, so a
            // second collider of the same storm is ignored.
            if (done != null && done.who == ws) return false;   // a second collider of this storm
            p.gameObject.AddComponent<WitherStormPassed>().who = ws;
            // The damage point is pulled back 2 units along the projectile's flight, toward where
            // it came from, rather than using the exact surface point.
            Vector3 at = hit.point - p.transform.forward * 2f;
            // A fireball burns it, flashes where it lands and goes.
            if (p.GetComponentInChildren<FlintSteelFireball>(true) != null)
            {
                // The storm and frame of this direct hit are stored on FlintSteel before Hurt
                // runs, so anything Hurt triggers in the same frame can read them.
                FlintSteel.directStorm = ws;
                FlintSteel.directFrame = Time.frameCount;
                var ball = p.GetComponentInChildren<FlintSteelFireball>(true);
                // A fireball always deals a flat 5 with the third flag set; the label depends only
                // on whether the fireball is a skull.
                ws.Hurt(5f,
                        at,
                        true,
                        ball != null && ball.skull ? "Witheromeo's skull" : "Jesse's fireball");
                // BlastOf can return null, in which case no flash is made; when it exists, the
                // copy goes to the exact hit point, not the pulled-back one.
                GameObject flash = FlintSteel.BlastOf(ball);
                if (flash != null)
                    UnityEngine.Object.Instantiate(flash, hit.point, Quaternion.identity).SetActive(true);
                UnityEngine.Object.Destroy(p.gameObject);
                return false;
            }
            var ban = p.GetComponent<HerobrineBane>();
            // The storm killer: the one thing the storm does not come back from.
            if (ban != null && ban.stormKill)
            {
                // Slay ends the storm whatever its remaining life; a returning rebar is left alive
                // so it can come back.
                ws.Slay("storm_killer");
                if (!(p is Projectile_ReturnRebar))
                    UnityEngine.Object.Destroy(p.gameObject);
                return false;
            }
            bool pierce = ban != null && ban.pierce;
            bool boom = ban != null && ban.explosive;
            // Worked values: explosive gives 2.5 × 2 = 5, pierce alone gives 2.5, both set still
            // gives 5 because boom wins, and neither uses the projectile's own damage.
            float dmg = (pierce || boom) ? 2.5f * (boom ? 2f : 1f) : p.damage;
            // The label also prefers boom over pierce, and the flag is set for either.
            ws.Hurt(dmg, at, pierce || boom, boom ? "an explosive rebar" : pierce ? "a spear or rebar" : p.name);
            // An explosive shot is neither destroyed nor worn here.
            if (boom) return true;
            if (pierce)
            {
                // A piercing projectile is worn down at its current position and heading instead
                // of destroyed.
                var flight = p.GetComponent<SpearFlight>();
                if (flight != null)
                    flight.WearOnHit(p.transform.position, p.transform.forward);
                return false;                                  // one spear, one return — not two
            }
            // Plain shots are destroyed, except a returning rebar.
            if (!(p is Projectile_ReturnRebar))
            {
                UnityEngine.Object.Destroy(p.gameObject);
            }
            return false;
        }

        /// <summary>
        /// Turns one melee swing into a Hurt call, with the flag raised only for a charged,
        /// full-strength axe blow.
        /// </summary>
        internal static void Blow(HandItem_Melee melee, WitherStorm ws, bool charged, float damage)
        {
            MinerPickaxe.Tier t = MinerPickaxe.TierOf(melee.item);
            bool axe = t != null && t.kind == MinerPickaxe.Kind.Axe;
            // Anything that is not an MCToolMelee counts as full strength; a tool needs
            // swingStrength of at least 0.999.
            bool full = !(melee is MCToolMelee swing) || swing.swingStrength >= 0.999f;
            var pl = ENT_Player.playerObject;
            // The source position is the player's when there is a player object, else the
            // weapon's. The label is the tier title, else the item name, else "a blow", with ",
            // charged" and ", not at full strength" appended as they apply.
            ws.Hurt(damage,
                    pl != null ? pl.transform.position : melee.transform.position,
                    axe && charged && full,
                    (t?.title ?? melee.item?.itemName ?? "a blow")
                    + (charged ? ", charged" : "") + (full ? "" : ", not at full strength"));
        }

        // ===== the console command — hnr-storm =====

        private void TryMat(string[] args)
        {
            // "lava" edits the single lava material, "storm" edits every material MatFor has made,
            // and anything else yields null and the usage line. The caller guarantees at least
            // three arguments.
            List<Material> set = args[1] == "lava" ? new List<Material> { EndDimension.LavaMat }
                               : args[1] == "storm" ? mats : null;
            string prop = args[2];
            // Only the first material is checked for the property and read from; the write below
            // goes to every non-null one.
            if (set == null || set.Count == 0 || set[0] == null || !set[0].HasProperty(prop))
            {
                CommandConsole.Log("hnr-storm mat storm|lava <property> [value] (no such material or property)");
                return;
            }
            // A missing or unparsable value just prints the current value; parsing uses the
            // invariant culture, so the decimal point is always ".".
            if (args.Length > 3 && float.TryParse(args[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
            {
                float was = set[0].GetFloat(prop);
                foreach (var m in set)
                    if (m != null) m.SetFloat(prop, v);
                CommandConsole.Log($"{args[1]} {prop}: {was} -> {v}");
                Plugin.Log.LogInfo($"[storm] mat {args[1]} {prop}: {was} -> {v}");
            }
            else CommandConsole.Log($"{args[1]} {prop} = {set[0].GetFloat(prop)}");
        }

        /// <summary>
        /// With arguments, changes the existing storm; with none, spawns one. Every subcommand
        /// needs a storm to exist.
        /// </summary>
        internal static void Command(string[] args)
        {
            var pl = ENT_Player.playerObject;
            if (args != null && args.Length > 0)
            {
                var ws = Current;
                if (ws == null) { CommandConsole.Log("hnr-storm: there is no storm (hnr-storm first)"); return; }
                switch (args[0])
                {
                    case "kill": ws.Die(); return;
                    // The attack must resolve to a known name, and "stun" is refused here even
                    // though AttackNamed knows it.
                    case "attack" when args.Length > 1 && AttackNamed(args[1]) != null && args[1] != "stun":
                        // A test of one attack is the attack, not the attack cut short: the choice
                        // stands, and only the wind-up and the release wait.
                        ws.attack = null;
                        ws.Release();
                        ws.StartAttack(args[1]);
                        return;
                    case "mat" when args.Length > 2: ws.TryMat(args); return;
                    // Life is clamped to between 1 and MaxLife, so this command can never set it
                    // to zero; use kill for that.
                    case "life" when args.Length > 1 && float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float l):
                        ws.life = Mathf.Clamp(l, 1f, MaxLife); return;
                }
                // Reached by any unknown subcommand or one missing its argument.
                CommandConsole.Log("hnr-storm [attack biteA|biteB|slam|slam3|skulls|beam] [life <n>] [kill] [mat storm|lava <property> [value]]");
                return;
            }
            // Spawning needs a living player and the plugin instance, which hosts the coroutine
            // because no storm exists yet to run it.
            if (pl == null || pl.dead || Plugin.Instance == null)
                { CommandConsole.Log("hnr-storm: not in a run"); return; }
            if (Current != null)
                { CommandConsole.Log("hnr-storm: the storm is here already"); return; }
            Plugin.Instance.StartCoroutine(Spawned());

            System.Collections.IEnumerator Spawned()
            {
                Herobrine.BringAdminInstead();
                Herobrine.AdminCheck.Invoke();
                yield return new WaitForSeconds(0.8f);
                // Checked again after the 0.8 s wait, since a storm may have appeared meanwhile;
                // the calls above it have already run by then.
                if (Current != null) yield break;
                PlayLoose("unableToAffect", Pivot * U, 1f, 0.9f);
                Puff(FlintSteel.Smoke, Pivot * U, Ash);
                Puff(FlintSteel.Flame, Pivot * U, Color.white);
#pragma warning disable CS0618
                // Inactive skyboxes are included, and only the first one found is used.
                var puff = FindObjectsOfType<DimensionSkybox>(true);
#pragma warning restore CS0618
                if (puff.Length > 0) puff[0].BlockWisps(Pivot * U, 0f);
                EndDimension.SunFlash();
                // Rise uses the player captured when the command ran, at that player's position
                // after the wait.
                Rise(pl, pl.transform.position);
            }
        }

        /// <summary>
        /// Offsets from the player: along units in dirP, side units across it, then the height is
        /// replaced outright by y.
        /// </summary>
        private Vector3 Strike(Vector3 dirP, float along, float side, float y)
        {
            Vector3 at = player + dirP * along + RightOf(dirP) * side;
            at.y = y; return at;
        }

        /// <summary>
        /// A horizontal quarter turn with y dropped, for example (0,0,1) gives (-1,0,0).
        /// </summary>
        private static Vector3 RightOf(Vector3 dirP) => new Vector3(-dirP.z, 0f, dirP.x);

        private void Reaim(AtkState a, Vector3 at)
        {
            // Only the horizontal direction from the player is kept; a target within 0.01 units of
            // the player, horizontally, leaves dirP unchanged rather than normalising a near-zero
            // vector.
            Vector3 to = at - player; to.y = 0f;
            if (to.sqrMagnitude > 0.0001f) a.dirP = to.normalized;
        }

        private static WitherStorm Me => Current;

        /// <summary>
        /// Unknown names fall through to TurnNamed, which can return null; Command treats null as
        /// no such attack.
        /// </summary>
        private static Atk AttackNamed(string n)
        {
            switch (n)
            {
                case "biteA": return BiteA;
                case "biteB": return BiteB;
                case "slam": return Slam;
                case "slam3": return Slam3;
                case "skulls": return Skulls;
                case "beam": return Beam;
                case "stun": return Stun;
                case "emerge": return Emerge;
                default: return TurnNamed(n);
            }
        }

        /// <summary>
        /// Returns null when Spawn fails; otherwise the storm starts 5.2·K below the given centre
        /// and begins the emerge attack.
        /// </summary>
        internal static WitherStorm Rise(ENT_Player pl, Vector3 centre)
        {
            var top = EndDimension.TopCentre;
            // He comes up out of the arena's floor, not down from the sky.
            var ws = Spawn(pl, top, centre + Vector3.down * (5.2f * K));
            if (ws == null) return null;

            ws.awake = false;
            // Pushing the next-attack time this far off keeps the regular attack timer from firing
            // while the emerge attack runs.
            ws.nextAttack = 1e6f;                   // up from the ground, do nothing until he is up
            ws.SetSolid(false);                     // up out of the floor: nothing in him yet to hit the player
            ws.turning = LorladorTurns;
            // True only when the player's character id is "admin".
            ws.lorladorHere = HNRCharacters.IdOf(pl) == "admin";   // Lorlador (the admin) is here
            if (ws.turning)
            {
                // When turning, the turned load runs and the shout line is not preloaded; the
                // shout line is preloaded only when not turning and the admin is here.
                ws.StartCoroutine(ws.LoadTurned());
            }
            else if (ws.lorladorHere) ws.StartCoroutine(VoiceLines.Preload(ShoutLine));
            ws.StartAttack("emerge");
            Plugin.Log.LogInfo("[storm] rising out of the arena" + (ws.turning ? " (Lorlador's block in it)" : ""));
            return ws;
        }

        // The emerge attack's events: the rumble underneath it all, the growl, the notice, then the
        // roar and the shake.
        private bool EmergeEvent(string kind)
        {
            // Returns true for the four emerge kinds and false for any other, leaving it
            // unhandled. The rise shakes the camera at 0.03 and the roar at 0.06.
            switch (kind)
            {
                case "emergeRise": Play("spawn", EyeWorld(), 1.0f, 0.92f);                                       CL_CameraControl.Shake.Invoke(0.03f); return true;
                case "emergeGrowl": Play("idle", MouthMain(-16f), 0.9f, 0.95f); return true;
                case "emergeNotice": Play("growl", MouthMain(-16f), 1.0f, 0.9f); return true;
                case "emergeRoar": Play("roar", MouthMain(-16f), 1.0f, 0.95f); Play("scream", EyeWorld(), 0.6f, 0.85f); CL_CameraControl.Shake.Invoke(0.06f); return true;
            }
            return false;
        }

        /// <summary>
        /// True only once the texel list is fully built and every texel has collapsed; Dissolve's
        /// loop keeps dissolved from passing the count.
        /// </summary>
        private bool AllGone => texelsReady && dissolved >= texels.Count;

        /// <summary>
        /// Resets the dissolve state so Dissolve starts slicing again from the first bone, and
        /// disables both sets of colliders.
        /// </summary>
        private void OrderBits()
        {
            texels.Clear();
            dissolved = texelised = 0;
            texelsReady = false;
            foreach (var c in colliders)                 // the small cubes
                if (c != null) c.enabled = false;
            foreach (var c in bodyColliders)             // the body cubes of the storm proper
                if (c != null) c.enabled = false;
        }

        /// <summary>
        /// Cuts each face into nS × nT squares, each with its own four vertices so it can collapse
        /// alone. For example, nS = 4 and nT = 2 gives 8 squares, 32 vertices and 48 indices.
        /// </summary>
        private void Texelise(Bone b, Vector3 core, float far)
        {
            if (b == null || b.faces.Count == 0 || b.filter == null) return;
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var subs = new List<List<int>>();
            for (int i = 0; i < Mathf.Max(1, b.subCount); i++) subs.Add(new List<int>());
            Transform bt = b.filter.transform;
            foreach (var f in b.faces)
            {
                // An out-of-range sub-mesh index is clamped into range instead of failing.
                var tris = subs[Mathf.Clamp(f.sub, 0, subs.Count - 1)];
                for (int T = 0; T < f.nT; T++)
                {
                    float t0 = (float)T / f.nT, t1 = (float)(T + 1) / f.nT;
                    for (int S = 0; S < f.nS; S++)
                    {
                        float s0 = (float)S / f.nS, s1 = (float)(S + 1) / f.nS;
                        int k = verts.Count;
                        verts.Add(FP(f, s0, t0)); verts.Add(FP(f, s1, t0));
                        verts.Add(FP(f, s0, t1)); verts.Add(FP(f, s1, t1));
                        uvs.Add(FT(f, s0, t0)); uvs.Add(FT(f, s1, t0)); uvs.Add(FT(f, s0, t1)); uvs.Add(FT(f, s1, t1));
                        // The winding is flipped for faces that are not front, so both kinds keep
                        // their visible side.
                        if (f.front) tris.AddRange(new[] { k, k + 1, k + 3, k, k + 3, k + 2 });
                        else tris.AddRange(new[] { k, k + 3, k + 1, k, k + 2, k + 3 });
                        Vector3 c = FP(f, (s0 + s1) * 0.5f, (t0 + t1) * 0.5f);
                        Vector3 off = bt.TransformPoint(c) - core;
                        float dist = Mathf.Clamp01(off.magnitude / far);
                        // The order is a random value below 0.78 plus up to 0.22 for distance from
                        // the core. Squares at least far away get the full 0.22, so after the
                        // descending sort the outer squares tend to go first.
                        texels.Add(new Texel { b = b, v0 = k, c = c, order = Random.value * 0.78f + dist * 0.22f });
                    }
                }
            }
            // Same vertex layout, re-indexed per face — the same sub-meshes, the same materials.
            var m = new Mesh { name = (b.meshObj != null ? b.meshObj.name : "WitherStorm") + "_texels" };
            // Beyond 16-bit index range the mesh switches to 32-bit indices.
            if (verts.Count > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            m.SetVertices(verts);
            m.SetUVs(0, uvs);
            m.subMeshCount = subs.Count;
            for (int i = 0; i < subs.Count; i++) m.SetTriangles(subs[i], i);
            m.RecalculateNormals(); m.RecalculateBounds();
            m.MarkDynamic();
            var original = b.meshObj;
            // The bone now renders the sliced mesh, and b.verts keeps the list that Dissolve
            // edits. The old mesh is destroyed only after the swap.
            b.filter.sharedMesh = m;
            b.meshObj = m;
            b.verts = verts;
            if (original != null) Destroy(original);
        }

        /// <summary>
        /// Bilinear point on the face: s runs p0→p1 and p2→p3, t blends between those edges. (0,0)
        /// gives p0 and (1,1) gives p3; FT does the same for texture coordinates.
        /// </summary>
        private static Vector3 FP(FaceRec f, float s, float t)
            => Vector3.Lerp(Vector3.Lerp(f.p0, f.p1, s), Vector3.Lerp(f.p2, f.p3, s), t);
        private static Vector2 FT(FaceRec f, float s, float t)
            => Vector2.Lerp(Vector2.Lerp(f.t0, f.t1, s), Vector2.Lerp(f.t2, f.t3, s), t);

        // The dissolution: a growing share of the texels collapsed each frame, with smoke off some.
        private void Dissolve()
        {
            // Collapse runs from deathT 0.6 to 7.5 seconds.
            const float beginT = 0.6f, span = 6.9f;
            if (!texelsReady)
            {
                // Within a frame's budget each: the storm's faces, cut into squares and cut apart.
                var core = transform.position + Vector3.up * (1.8f * K);
                float far = 6f * K;   // from the core — the underside hangs below it
                var sw = Stopwatch.StartNew();
                // At most about 4 ms of slicing per frame; the frame returns early until every
                // bone is done, then sorts once.
                while (texelised < bones.Length && sw.Elapsed.TotalMilliseconds < 4.0)
                    Texelise(bones[texelised++], core, far);
                if (texelised < bones.Length) return;
                texels.Sort((x, y) => y.order.CompareTo(x.order));
                texelsReady = true;
                Plugin.Log.LogInfo($"[storm] {texels.Count} texels to come apart");
            }
            float u = Mathf.Clamp01((deathT - beginT) / span);
            // The quota follows u^1.2. For example, 10000 texels at deathT 4.05 gives u = 0.5 and
            // a quota of ceil(4352.7) = 4353.
            int quota = Mathf.CeilToInt(texels.Count * Mathf.Pow(u, 1.2f));
            int fresh = quota - dissolved;
            int smoked = 0;
            while (dissolved < quota && dissolved < texels.Count)
            {
                var t = texels[dissolved++];
                if (t.b.verts == null) continue;
                // All four corners move to the square's centre, leaving it zero-sized.
                for (int k = t.v0; k < t.v0 + 4 && k < t.b.verts.Count; k++) t.b.verts[k] = t.c;
                t.b.dirty = true;
                // At most 6 puffs a frame, each fresh texel having a 6/fresh chance, so about six
                // are tried when many collapse at once. A puff is ash-coloured, or ember-coloured
                // 30% of the time with a smaller size range.
                if (smoked < 6 && Random.value < 6f / Mathf.Max(6, fresh)
                        && t.b.filter != null && FlintSteel.Smoke != null && FlintSteel.Smoke.Length > 0)
                {
                    smoked++;
                    Vector3 pos = t.b.filter.transform.TransformPoint(t.c);
                    bool ashful = Random.value < 0.3f;
                    MCParticles.Sprite(FlintSteel.Smoke, pos,
                        (Vector3.up * 0.5f + Random.insideUnitSphere * 0.3f) * 0.05f,
                        -0.07f, 0.92f, Random.Range(14, 30),
                        Random.Range(0.12f, ashful ? 0.2f : 0.34f),
                        ashful ? Ember : Ash);
                }
            }
            // Vertices are uploaded once per changed bone per frame, not once per texel.
            foreach (var b in bones)
                if (b != null && b.dirty && b.meshObj != null)
                {
                    b.dirty = false;
                    b.meshObj.SetVertices(b.verts);
                }
        }

        internal void Slay(string what)
        {
            // A second call on a dead storm does nothing and logs nothing.
            if (Dead) return;
            Plugin.Log.LogInfo("[storm] slain by " + what);
            Die();
        }

        /// <summary>
        /// Mirrors z, converting the model data's coordinates into Unity's.
        /// </summary>
        internal static Vector3 V(float x, float y, float z) => new Vector3(x, y, -z);
        private static Vector3 V(float[] a) => new Vector3(a[0], a[1], -a[2]);

        /// <summary>
        /// Negating the x and y angles matches the z mirror in V, while z stays the same; the two
        /// functions differ only in the order of the axes.
        /// </summary>
        internal static Quaternion RotZYX(float x, float y, float z)
            => Quaternion.AngleAxis(z, Vector3.forward) * Quaternion.AngleAxis(-y, Vector3.up) * Quaternion.AngleAxis(-x, Vector3.right);
        private static Quaternion RotYXZ(float x, float y, float z)
            => Quaternion.AngleAxis(-y, Vector3.up) * Quaternion.AngleAxis(-x, Vector3.right) * Quaternion.AngleAxis(z, Vector3.forward);

        /// <summary>
        /// Codes come from Parse: 0 linear, 1 cubic in, 2 cubic out, 4 sixth-power out, 5
        /// overshoot, and 3 or anything else cubic in-out. Code 5 runs from 0 to 1 but passes above
        /// 1, for example about 1.053 at u = 0.8.
        /// </summary>
        private static float Ease(int e, float u)
        {
            switch (e)
            {
                case 0: return u;
                case 1: return u * u * u;
                case 2: return 1f - Mathf.Pow(1f - u, 3f);
                case 4: return 1f - Mathf.Pow(1f - u, 6f);
                case 5: { const float s = 1.9f; return 1f + (s + 1f) * Mathf.Pow(u - 1f, 3f) + s * (u - 1f) * (u - 1f); }
                default: return u < 0.5f ? 4f * u * u * u : 1f - Mathf.Pow(-2f * u + 2f, 3f) / 2f;
            }
        }

        /// <summary>
        /// Keys are written as "t,v[,ease]" and separated by ";", with ease letters l, i, o, s, b;
        /// any other letter, or none, gives in-out. Malformed text throws.
        /// </summary>
        private static Key[] Parse(string s)
        {
            var ci = CultureInfo.InvariantCulture;
            string[] parts = s.Split(';');
            var ks = new Key[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                string[] f = parts[i].Split(',');
                ks[i].t = float.Parse(f[0].Trim(), ci);
                ks[i].v = float.Parse(f[1].Trim(), ci);
                string e = f.Length > 2 ? f[2].Trim() : "io";
                ks[i].e = e == "l" ? 0 : e == "i" ? 1 : e == "o" ? 2 : e == "s" ? 4 : e == "b" ? 5 : 3;
            }
            return ks;
        }

        private static float KF(float t, string s)
        {
            // Each key string is parsed once and cached. Its keys are read as ascending in t.
            if (!kfCache.TryGetValue(s, out Key[] ks)) kfCache[s] = ks = Parse(s);
            // Before the first key holds its value and after the last key holds that value. Each
            // segment uses the later key's ease, for example "0,0;1,10,l" gives 5 at t = 0.5.
            if (t <= ks[0].t) return ks[0].v;
            for (int i = 1; i < ks.Length; i++)
                if (t <= ks[i].t)
                {
                    float u = (t - ks[i - 1].t) / Mathf.Max(1e-6f, ks[i].t - ks[i - 1].t);
                    // Unclamped, so an overshooting ease can carry the value past the keys.
                    return Mathf.LerpUnclamped(ks[i - 1].v, ks[i].v, Ease(ks[i].e, u));
                }
            return ks[ks.Length - 1].v;
        }

        /// <summary>
        /// A trapezoid, 0 at a, rising to 1 over fade and falling back to 0 at b. For example, a =
        /// 1 and b = 2 give 0.5 at t = 1.06.
        /// </summary>
        private static float Env(float t, float a, float b, float fade = 0.12f)
            => Mathf.Clamp01(Mathf.Min((t - a) / fade, (b - t) / fade));
        private static Vector3 Lerp(Vector3 a, Vector3 b, float u) => Vector3.LerpUnclamped(a, b, u);

        /// <summary>
        /// Returns null for an unknown bone name.
        /// </summary>
        private Bone B(string n) => byName.TryGetValue(n, out Bone v) ? v : null;

        private void BuildModel(WSModelData d, Texture2D[] tex)
        {
            lean = new GameObject("lean").transform;
            lean.SetParent(transform, false);
            // The lean sits at the pivot and the model is offset back by it, so turning the lean
            // turns the whole model about the pivot; U scales the model.
            lean.localPosition = Pivot * U;
            model = new GameObject("model").transform;
            model.SetParent(lean, false);
            model.localScale = Vector3.one * U;
            model.localPosition = -Pivot * U;

            bones = new Bone[d.groups.Length];
            for (int i = 0; i < d.groups.Length; i++)
            {
                var gd = d.groups[i];
                var b = new Bone { name = gd.name };
                // A parent index must be lower than its child's, since bones[gd.parent] has to
                // exist already. Group origins are absolute, so each local position is made
                // relative to the parent's origin.
                Transform parent = gd.parent < 0 ? model : bones[gd.parent].t;
                Vector3 parentO = gd.parent < 0 ? Vector3.zero : V(d.groups[gd.parent].origin);
                var go = new GameObject(gd.name);
                go.layer = 0; // Default
                b.t = go.transform;
                b.t.SetParent(parent, false);
                b.t.localPosition = V(gd.origin) - parentO;
                b.t.localRotation = RotZYX(gd.rotation[0], gd.rotation[1], gd.rotation[2]);
                // The starting rotation and position are kept as the rest pose.
                b.q0 = b.t.localRotation;
                b.p0 = b.t.localPosition;
                if (!gd.visible) go.SetActive(false);
                if (gd.parent >= 0)
                {
                    b.parent = bones[gd.parent];
                    b.parent.kids.Add(b);
                }
                bones[i] = b;
                byName[gd.name] = b;
            }

            // Cubes per group, then one mesh per group.
            var byGroup = new List<WSCubeData>[d.groups.Length];
            // Groups with no cubes get no mesh. The material cache is shared by every group, so a
            // texture keeps one material per glow setting.
            foreach (var cb in d.cubes)
                (byGroup[cb.group] ?? (byGroup[cb.group] = new List<WSCubeData>())).Add(cb);
            var matCache = new Dictionary<int, Material>();
            for (int gi = 0; gi < d.groups.Length; gi++)
                if (byGroup[gi] != null)
                    BuildMesh(bones[gi], d.groups[gi], byGroup[gi], tex, matCache);
        }

        private Material MatFor(int texIndex, bool glow, Texture2D[] tex, Dictionary<int, Material> cache)
        {
            // Each texture has two slots, for example texture 3 with glow uses key 7.
            int key = texIndex * 2 + (glow ? 1 : 0);
            if (cache.TryGetValue(key, out Material m)) return m;
            m = new Material(MCItems.WorldMat) { name = "WitherStorm_" + key };
            m.mainTexture = tex[texIndex];
            m.mainTextureScale = Vector2.one;
            m.mainTextureOffset = Vector2.zero;
            if (m.HasProperty("_Color")) m.color = SkinTint;
            if (m.HasProperty("_Emission"))
            {
                if (!loggedEmission)
                {
                    loggedEmission = true;
                    int idx = m.shader.FindPropertyIndex("_Emission");
                    Plugin.Log.LogInfo($"[storm] the world shader's empty emission is {(idx >= 0 ? m.shader.GetPropertyTextureDefaultName(idx) : "?")}");
                }
                // A glowing material emits its own texture; the others get black.
                m.SetTexture("_Emission", glow ? tex[texIndex] : (Texture)Texture2D.blackTexture);
            }
            if (m.HasProperty("_DitherAmount")) m.SetFloat("_DitherAmount", 0.12f);
            cache[key] = m;
            // Every material made here joins mats, which the storm mat console command edits, and
            // glowing ones also join glowMats.
            mats.Add(m);
            if (glow) glowMats.Add(m);
            return m;
        }
    }
}
