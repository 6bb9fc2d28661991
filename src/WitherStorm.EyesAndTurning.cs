/*
 * Builds and drives the storm's turned, "lorlador" look: box-shaped eye overlays with a sliding
 * pupil, glow textures recoloured red, and the gaze and attack steps that run while it is turning
 * or tame. TurnTick is the per-frame entry. It runs the zap flicker, sets the faceAt, headAt,
 * pupilAt and beamAt target delegates for the current attack, switches stun to lunge, triggers
 * Devour, and ends with PupilsLook. That order matters because PupilsLook reads the pupilAt or
 * headAt that the earlier steps just assigned. Tame moves the storm onto the island rim, keeps the
 * eyes on and adds a touch collider that Acknowledge answers with a nod.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace HerobrineNotRemoved
{
    public partial class WitherStorm : MonoBehaviour
    {
        private void BuildEyes()
        {
            // Returns early once any eye exists, so repeated calls never duplicate overlays or
            // textures.
            if (eyes.Count > 0) return;
            // A four-texel strip gives every eye face one solid colour, picked by UV column: 0 is
            // iris red, 1 is 55% red, 2 is 40% red and 3 is pupil yellow.
            var eyeTex = new Texture2D(4, 1, TextureFormat.RGBA32, false) { name = "hnr_storm_lorlador_eye", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            var dim = IrisRed * 0.55f;
            var deep = IrisRed * 0.4f;
            // Scaling the colour also scaled alpha, so alpha is set back to opaque here.
            dim.a = deep.a = 1f;
            eyeTex.SetPixels(new[] { IrisRed, dim, deep, PupilYellow });
            eyeTex.Apply(false, false);
            var eyeMat = GlowEyeMat(eyeTex, "hnr_storm_lorlador_eye", 0.85f);
            var pupilTex = new Texture2D(1, 1, TextureFormat.RGBA32, false) { name = "hnr_storm_lorlador_pupil", filterMode = FilterMode.Point };
            pupilTex.SetPixel(0, 0, PupilYellow);
            pupilTex.Apply(false, false);
            var pupilMat = GlowEyeMat(pupilTex, "hnr_storm_lorlador_pupil", 1f);
            foreach (string wall in new[] { "main", "side" })
            {
                var eb = B(wall + "_eye");
                // A wall with no bone or no mesh simply gets no eye.
                if (eb?.filter == null || eb.filter.sharedMesh == null) continue;
                var mb = eb.filter.sharedMesh.bounds;
                // The overlay is square, 4% larger than the bone mesh's bigger side, and divided
                // into six texels. For example, a 0.5 by 0.4 mesh gives quad 0.52 and texel about
                // 0.087.
                float quad = Mathf.Max(mb.size.x, mb.size.y) * 1.04f;
                var e = new Eye { bone = eb, size = quad, texel = quad / 6f, cx = mb.center.x, cy = mb.center.y, front = mb.max.z };
                e.root = new GameObject("lorlador_eye");
                e.root.transform.SetParent(eb.t, false);
                var rm = new Mesh { name = "hnr_storm_lorlador_eye" };
                var rv = new List<Vector3>(); var ruv = new List<Vector2>(); var rt = new List<int>();
                float hx = quad / 2f, hy = quad / 2f;
                // The box runs from the mesh's back face to 0.02 in front of its front face, so
                // the front face draws over the original.
                float rzF = mb.max.z + 0.02f, rzB = mb.min.z;
                Vector3 rc = new Vector3(mb.center.x, mb.center.y, 0f);
                // Adds one face as two triangles of four corners offset to the mesh centre. All
                // four corners share the UV at the centre of column col, so the face takes that
                // texel's flat colour.
                void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, int col)
                {
                    int v0 = rv.Count;
                    rv.AddRange(new[] { rc + a, rc + b, rc + c, rc + d });
                    var uv = new Vector2((col + 0.5f) / 4f, 0.5f);
                    ruv.AddRange(new[] { uv, uv, uv, uv });
                    rt.AddRange(new[] { v0, v0 + 2, v0 + 1, v0, v0 + 3, v0 + 2 });
                }
                // Faces are the top (col 1), bottom (col 2, darker), right and left (col 1), and
                // the front (col 0, full iris red).
                Quad(new Vector3(-hx, hy, rzB), new Vector3(hx, hy, rzB), new Vector3(hx, hy, rzF), new Vector3(-hx, hy, rzF), 1);
                Quad(new Vector3(-hx, -hy, rzF), new Vector3(hx, -hy, rzF), new Vector3(hx, -hy, rzB), new Vector3(-hx, -hy, rzB), 2);
                Quad(new Vector3(hx, -hy, rzF), new Vector3(hx, hy, rzF), new Vector3(hx, hy, rzB), new Vector3(hx, -hy, rzB), 1);
                Quad(new Vector3(-hx, -hy, rzB), new Vector3(-hx, hy, rzB), new Vector3(-hx, hy, rzF), new Vector3(-hx, -hy, rzF), 1);
                Quad(new Vector3(-hx, -hy, rzF), new Vector3(-hx, hy, rzF), new Vector3(hx, hy, rzF), new Vector3(hx, -hy, rzF), 0);
                rm.SetVertices(rv);
                rm.SetUVs(0, ruv);
                rm.SetTriangles(rt, 0);
                rm.RecalculateBounds();
                e.root.AddComponent<MeshFilter>().sharedMesh = rm;
                var mr = e.root.AddComponent<MeshRenderer>();
                mr.sharedMaterial = eyeMat;
                mr.shadowCastingMode = ShadowCastingMode.Off;
                var p = GameObject.CreatePrimitive(PrimitiveType.Quad);
                UnityEngine.Object.Destroy(p.GetComponent<Collider>());
                p.name = "lorlador_pupil";
                p.transform.SetParent(e.root.transform, false);
                // The pupil is two texels square. The 180° turn about Y flips the primitive quad
                // to face +Z, the side where the front face sits.
                p.transform.localScale = new Vector3(e.texel * 2f, e.texel * 2f, 1f);
                p.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
                var pr = p.GetComponent<MeshRenderer>();
                pr.sharedMaterial = pupilMat;
                pr.shadowCastingMode = ShadowCastingMode.Off;
                e.pupil = p.transform;
                // This overwrites the earlier front value, so the pupil floats 0.02 ahead of the
                // overlay's front face and never z-fights it.
                e.front = rzF + 0.02f;
                e.pupil.localPosition = new Vector3(e.cx, e.cy, e.front);
                // Eyes are built hidden; ShowLorladorEyes turns them on and hides the bone's own
                // mesh.
                e.root.SetActive(false);
                eyes.Add(e);
            }
        }

        private static Texture2D RedOf(Texture t)
        {
            // Textures that are not Texture2D return null and are not cached.
            if (!(t is Texture2D src)) return null;
            if (redOf.TryGetValue(t, out var made)) return made;
            try
            {
                var px = src.GetPixels32();
                for (int i = 0; i < px.Length; i++)
                {
                    var c = px[i];
                    // Only visible pixels that are bluer than red are recoloured. Red channel
                    // becomes the brightest channel, green is halved and blue is 0.3 of the old
                    // green. For example, (40,100,200) becomes (200,50,30).
                    if (c.a == 0 || c.b <= c.r) continue;
                    byte v = (byte)Mathf.Max(c.r, Mathf.Max(c.g, c.b));
                    px[i] = new Color32(v, (byte)(c.g * 0.5f), (byte)(c.g * 0.3f), c.a);
                }
                made = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false) { name = src.name + "_lorlador", filterMode = src.filterMode, wrapMode = src.wrapMode };
                made.SetPixels32(px);
                // The second argument drops the CPU copy of the new texture after upload.
                made.Apply(false, true);
            }
            catch (Exception e)
            {
                // Reading pixels can throw, for example on a texture that is not readable. The
                // null result is cached below, so a failing texture is tried only once.
                Plugin.Log.LogWarning("[storm] its wounds red: " + e.Message);
                made = null;
            }
            redOf[t] = made;
            return made;
        }

        /// <summary>
        /// Swaps every glow material between its first-seen texture and the red copy from RedOf.
        /// </summary>
        private void RedWounds(bool on)
        {
            // The guard makes repeated calls with the same state free.
            if (woundsRed == on) return;
            woundsRed = on;
            foreach (var m in glowMats)
            {
                if (m == null) continue;
                // The original texture is recorded the first time each material is seen. That way
                // RedOf always gets the original, never an already red copy, and turning off
                // restores it.
                if (!woundWas.TryGetValue(m, out var was)) woundWas[m] = was = m.mainTexture;
                var red = RedOf(was);
                // If no red copy could be made, the material keeps its original texture.
                var use = on && red != null ? (Texture)red : was;
                m.mainTexture = use;
                if (m.HasProperty("_Emission")) m.SetTexture("_Emission", use);
            }
        }

        /// <summary>
        /// Eyes are built lazily on the first call. Showing an eye hides the bone's own mesh, and
        /// hiding it shows the mesh again.
        /// </summary>
        private void ShowLorladorEyes(bool on)
        {
            RedWounds(on);
            if (eyes.Count == 0) BuildEyes();
            foreach (var e in eyes)
            {
                // Eyes already in the requested state are skipped.
                if (e.root == null || e.root.activeSelf == on) continue;
                e.root.SetActive(on);
                if (e.bone.mesh != null) e.bone.mesh.enabled = !on;
            }
        }

        private void PupilsLook(float dt)
        {
            if (!lorladorEyes) return;
            // The pupil target falls back from pupilAt to headAt to the climber's head.
            Vector3 toward = pupilAt != null ? pupilAt() : headAt != null ? headAt() : ClimberHead;
            foreach (var e in eyes)
            {
                if (e.pupil == null) continue;
                // The target is taken into the bone's space relative to the eye centre, so +z is
                // straight out of the eye.
                var local = e.bone.t.InverseTransformPoint(toward) - new Vector3(e.cx, e.cy, 0f);
                // Horizontal and vertical angles to the target. z is floored at 0.01 to keep the
                // ratio defined near and behind the eye plane.
                float px = Mathf.Atan2(local.x, Mathf.Max(0.01f, local.z)) * Mathf.Rad2Deg;
                float py = Mathf.Atan2(local.y, Mathf.Max(0.01f, new Vector2(local.x, local.z).magnitude)) * Mathf.Rad2Deg;
                // Behind the eye, the pupil is pinned to the far edge on the target's side.
                if (local.z < 0f) px = Mathf.Sign(local.x) * 90f;
                // 28° of angle gives full deflection.
                var aim = new Vector2(Mathf.Clamp(px / 28f, -1f, 1f), Mathf.Clamp(py / 28f, -1f, 1f));
                // A damped spring moves the current offset toward the aim with stiffness 420 and
                // damping 34 per second. The damping factor is capped at 1 so a long frame cannot
                // reverse the velocity.
                e.vel += (aim - e.at) * (420f * dt) - e.vel * Mathf.Min(1f, 34f * dt);
                e.at += e.vel * dt;
                const float reach = 2f;
                // The offset snaps to whole texels, at most two each way. With a two-texel pupil
                // in a six-texel eye, that keeps the pupil inside the front face. For example,
                // at.x 0.6 gives round(1.2) = 1 texel.
                float x = Mathf.Round(Mathf.Clamp(e.at.x, -1f, 1f) * reach) * e.texel;
                float y = Mathf.Round(Mathf.Clamp(e.at.y, -1f, 1f) * reach) * e.texel;
                e.pupil.localPosition = new Vector3(e.cx + x, e.cy + y, e.front);
            }
        }

        private void TurnTick(float dt)
        {
            // Arcs tick every frame, even when neither turning nor tame.
            TickArcs();
            if (!turning && !tame) return;
            // A one-shot request flag, cleared before the stun runs.
            if (stunSoon)
            {
                stunSoon = false;
                StunByFireball();
            }
            var def = attack?.def;
            float az = attackT;
            // The zap effect starts 0.30 s into the attack and runs a 1.78 s crackle window.
            if (def == WitherStorm.Zap && az >= 0.30f)
            {
                float zt2 = az - 0.30f;
                if (zt2 < 1.78f)
                {
                    if (Time.time >= nextArcs)
                    {
                        nextArcs = Time.time + 0.08f;
                        flash = UnityEngine.Random.value < 0.5f ? 0.04f : 0f;
                        // Every 0.08 s this spawns two or three arcs (the integer Range excludes
                        // 4), four sparks, and a flash half of the time.
                        Arcs(UnityEngine.Random.Range(2, 4), 0.07f, true);
                        if (HerobrineFireballArt.Spark != null)
                            for (int i = 0; i < 4; i++)
                            {
                                Vector3 o = BodyPoint();
                                MCParticles.Sprite(HerobrineFireballArt.Spark, o,
                                    UnityEngine.Random.insideUnitSphere * 0.12f * K,
                                    0.75f, 0.96f, UnityEngine.Random.Range(6, 12), 0.08f,
                                    UnityEngine.Random.value < 0.5f ? new Color(1f, 0.95f, 0.5f) : new Color(1f, 0.30f, 0.15f));
                            }
                    }
                    if (Time.time >= nextFlick)
                    {
                        nextFlick = Time.time + UnityEngine.Random.Range(0.03f, 0.11f);
                        // Eyes flicker at random intervals of 0.03 to 0.11 s. The chance they are
                        // on ramps smoothly from 0 at 0.15 s into the window to 1 at 1.55 s.
                        float t = Mathf.SmoothStep(0f, 1f, (zt2 - 0.15f) / 1.4f);
                        lorladorEyes = UnityEngine.Random.value < t;
                        ShowLorladorEyes(lorladorEyes);
                    }
                }
                else if (!lorladorEyes)
                {
                    lorladorEyes = true;
                    ShowLorladorEyes(true);
                }
                // Smoke appears for two seconds after the window, about six puffs per second,
                // since the chance per frame scales with dt.
                if (zt2 > 1.78f && zt2 < 3.78f && UnityEngine.Random.value < dt * 6f) Smoke(1, 0.25f);
            }
            if (def == WitherStorm.Regard) SearchLook(az, dt);
            if (def == WitherStorm.BeamH || def == WitherStorm.Lunge || (def == WitherStorm.Stun && turning))
            {
                // Face, head, pupils and beam all track the prey during these attacks.
                faceAt = headAt = pupilAt = PreyFn;
                beamAt = PreyFn;
            }
            // After 2.72 s of a stun while turning with prey, the attack becomes a lunge. The
            // local def and az are updated, so the lunge check below sees a lunge at time 0 and
            // does not devour this tick.
            if (def == WitherStorm.Stun && turning && az >= 2.72f && prey != null)
            {
                StartAttack("lunge");
                def = WitherStorm.Lunge;
                az = 0f;
            }
            if (def == WitherStorm.Lunge && !devoured && prey != null && az >= 0.6f)
            {
                // From 0.6 s into the lunge, the prey is devoured when the mouth is within 1.25
                // K-units of the prey's body centre, or at 1.55 s regardless of distance.
                if (Vector3.Distance(MouthMain(-22f), prey.BodyCentre) / WitherStorm.K <= 1.25f || az >= 1.55f) Devour();
            }
            if (tame) TameLook();
            PupilsLook(dt);
        }

        /// <summary>
        /// The head position is a fixed model offset turned by the storm's rotation.
        /// </summary>
        private Vector3 HeadWorld => transform.position + transform.rotation * (V(-2f, 44f, -16f) * WitherStorm.U);

        /// <summary>
        /// Yaw in degrees about Y from the head, 0 along +Z.
        /// </summary>
        private float YawTo(Vector3 world)
        {
            var d = world - HeadWorld;
            return Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
        }

        private float ElevationTo(Vector3 world)
        {
            var d = world - HeadWorld;
            return Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// The prey's yaw relative to the search's base yaw, wrapped to -180..180.
        /// </summary>
        private float PreyAngle() => Mathf.DeltaAngle(searchYaw0, YawTo(PreyPoint));

        /// <summary>
        /// Keyframes of the search gaze as (yaw offset from searchYaw0, elevation). Key 0 is the
        /// climber's head. Keys 1 to 4 sweep one side then the other, mirrored by searchSide. Keys
        /// 5 to 7 close in on the prey's angle hA, and the last is the prey itself.
        /// </summary>
        private Vector2 SearchKey(int i, float hA, float hE)
        {
            float side = searchSide;
            switch (i)
            {
                case 0: return new Vector2(Mathf.DeltaAngle(searchYaw0, YawTo(ClimberHead)), ElevationTo(ClimberHead));
                case 1: return new Vector2(-side * 52f, -6f);
                case 2: return new Vector2(-side * 58f, -3f);
                case 3: return new Vector2(side * 26f, -14f);
                case 4: return new Vector2(side * 33f, -10f);
                case 5: return new Vector2(hA - side * 36f, 3f);
                case 6: return new Vector2(hA - side * 31f, 6f);
                case 7: return new Vector2(hA - side * 12f, hE * 0.6f);
                default: return new Vector2(hA, hE);
            }
        }
        /// <summary>
        /// Samples the search path at time u. Before 0 it gives the first key, and from 3 on it
        /// gives the last key.
        /// </summary>
        private Vector2 SearchAt(float u)
        {
            float hA = PreyAngle(), hE = ElevationTo(PreyPoint);
            if (u <= 0f) return SearchKey(0, hA, hE);
            if (u >= 3f) return SearchKey(WitherStorm.SearchT.Length - 1, hA, hE);
            int i = 0;
            while (i < WitherStorm.SearchT.Length - 2 && u >= WitherStorm.SearchT[i + 1]) i++;

            float f = Mathf.Clamp01((u - WitherStorm.SearchT[i]) / (WitherStorm.SearchT[i + 1] - WitherStorm.SearchT[i]));
            // Smoothstep easing gives each segment a slow start and end.
            f = f * f * (3f - 2f * f);
            return Vector2.Lerp(SearchKey(i, hA, hE), SearchKey(i + 1, hA, hE), f);
        }

        private float searchSide = 1f;
        /// <summary>
        /// Turns a (yaw, elevation) pair into a point 20 K ahead of the head. Pitch is negated
        /// because a positive Euler X tilts forward downward.
        /// </summary>
        private Vector3 SearchPoint(Vector2 g) => HeadWorld + Quaternion.Euler(-g.y, searchYaw0 + g.x, 0f) * Vector3.forward * (20f * WitherStorm.K);
        private void SearchLook(float t, float dt)
        {
            // The search starts 1.5 s into the regard attack. Until just before that, the head and
            // pupils watch the climber.
            float u = t - 1.5f;
            if (u < -0.1f)
            {
                pupilAt = headAt = (() => ClimberHead);
                faceAt = null;
            }
            else
            {
                // Pupils sample the path 0.1 s ahead of the head, so the eyes lead the turn. Each
                // switches to the prey once its own time passes 3.
                pupilAt = u + 0.1f >= 3f ? PreyFn : (() => SearchPoint(SearchAt(u + 0.1f)));
                headAt = u >= 3f ? PreyFn : (() => SearchPoint(SearchAt(u)));
                if (u >= 3.12f) faceAt = PreyFn;
                else if (u > 0f) { var g0 = SearchAt(u - 0.30f); faceAt = () => SearchPoint(new Vector2(g0.x * 0.6f, 0f)); }
                else faceAt = null;
            }
            float lag = 0f;
            if (headAt != null && u < 3.6f)
            {
                float turn = -Mathf.DeltaAngle(yaw, YawTo(headAt()));
                // The twist leans against the remaining turn at 25%, capped at ±12°. For example,
                // 30° left to turn gives 7.5°. Exponential easing at rate 5 keeps it frame-rate
                // independent.
                lag = Mathf.Clamp(turn * 0.25f, -12f, 12f);
            }
            searchTwist = Mathf.Lerp(searchTwist, lag, 1f - Mathf.Exp(-dt * 5f));
        }

        private void Devour()
        {
            devoured = true;
            var v = prey;
            // Prey is cleared at once, so the lunge and attack checks stop targeting it.
            prey = null;
            Play("consume", MouthMain(-16f), 1.2f, 0.9f);
            Play("bite", MouthMain(-16f), 1.1f, 0.85f);
            CL_CameraControl.Shake(0.07f);
            // Gaze is frozen on the prey's last body centre, or on the mouth if there was no prey.
            var last = v != null ? v.BodyCentre : MouthMain(-16f);
            faceAt = headAt = pupilAt = (() => last);
            beamAt = null;
            Plugin.Log.LogInfo("[storm] turned: it has him");
            v?.StormDevours();
        }

        internal float life = MaxLife;

        internal void Tame(Vector3 feet)
        {
            // Clears attack, beam and prey state, then places the storm beyond the edge of the
            // ground around the island's centre, on the side away from the climber's feet.
            var src = EndDimension.AfterCentre;
            attack = null;
            Release();
            awake = false;
            turning = false;
            tame = true;
            devoured = true;
            prey = null;
            beamAt = null;
            redBeam = true;
            if (beamRoot != null) beamRoot.SetActive(false);
            DropSky();
            G = src;
            var dir = src - feet;
            dir.y = 0f;
            // If the feet are on the centre, the direction falls back to +Z.
            dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.forward;
            float go = 4f;
            // Steps outward in quarter blocks from 3 to under 18 while ground exists. go keeps the
            // last grounded distance, or 4 if the first step has no ground.
            for (float d = 3f; d < 18f; d += 0.25f)
            {
                if (EndDimension.AfterGround(src + dir * (d * K))) go = d;
                else break;
            }
            tameOut = dir;
            // The resting spot sits 2.3 past a quarter beyond the rim and 0.85 lower.
            tameSpot = dir * (go * 1.25f / K + 2.3f) + new Vector3(0f, -0.85f, 0f);
            pos = tameSpot;
            vel = acc = Vector3.zero;
            yaw = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
            transform.position = W(pos);
            transform.rotation = Quaternion.Euler(0f, yaw, 0f);

            lorladorEyes = true;
            ShowLorladorEyes(true);

            foreach (var a in arcs) a.enabled = false;
            // The gaze looks 40 out and 9 down from the resting spot.
            Vector3 Out() => W(tameSpot + tameOut * 40f + new Vector3(0f, -9f, 0f));
            faceAt = Out;
            headAt = Out;
            pupilAt = Out;
            BuildTouch();
            Plugin.Log.LogInfo($"[storm] turned: on the island, off its rim ({go:0.#} blocks out), looking into the dark");
        }

        private Vector3 TameVelocity(float t)
        {
            // Slow, incommensurate sine drifts make the hover wander. The returned velocity pulls
            // back toward the spot at 0.9 per unit of offset.
            var drift = new Vector3(Mathf.Sin(t * 0.31f) * 0.12f, Mathf.Sin(t * 0.47f) * 0.08f, Mathf.Sin(t * 0.23f) * 0.12f);
            return (tameSpot + drift - pos) * 0.9f;
        }

        private void TameLook()
        {
            if (attack != null && attack.def == WitherStorm.Nod)
            {
                float t = attackT;
                // During the nod, the pupils turn to the climber from 0.02 s to 2.95 s and the
                // head from 0.14 s to 3.08 s. The eyes move first and return first, otherwise both
                // gaze back out.
                pupilAt = t >= 0.02f && t < 2.95f ? () => ClimberHead : () => W(tameSpot + tameOut * 40f + new Vector3(0f, -9f, 0f));
                headAt = t >= 0.14f && t < 3.08f ? () => ClimberHead : () => W(tameSpot + tameOut * 40f + new Vector3(0f, -9f, 0f));
            }
        }

        internal void Acknowledge()
        {
            // A nod starts only when tame, idle and alive.
            if (!tame || attack != null || Dead) return;
            StartAttack("nod");
        }

        private void BuildTouch()
        {
            // The name check keeps this to one touch child.
            if (transform.Find("storm_touch") != null) return;
            var t = new GameObject("storm_touch");
            t.transform.SetParent(transform, false);
            int interact = LayerMask.NameToLayer("Interactable No Collide");
            // Uses the named layer when it exists, else the bazaar button layer.
            t.layer = interact >= 0 ? interact : HnrBazaar.buttonLayer;
            var box = t.AddComponent<BoxCollider>();
            // The collider is solid, tagged "Button", and given a StormTouch that points back to
            // this storm.
            box.isTrigger = false;
            box.center = new Vector3(0f, 2.1f, 0.1f) * K;
            box.size = new Vector3(2.6f, 3.4f, 2.6f) * K;
            t.AddComponent<ObjectTagger>().tags = new List<string> { "Button" };
            t.AddComponent<StormTouch>().storm = this;
        }

        /// <summary>
        /// Unknown names give null.
        /// </summary>
        private static WitherStorm.Atk TurnNamed(string n)
        {
            switch (n)
            {
                case "zap": return WitherStorm.Zap;
                case "regard": return WitherStorm.Regard;
                case "beamH": return WitherStorm.BeamH;
                case "lunge": return WitherStorm.Lunge;
                case "nod": return WitherStorm.Nod;
                default: return null;
            }
        }

        private readonly WitherStorm.Spr lPitch = new WitherStorm.Spr(28f, 8f), lRoll = new WitherStorm.Spr(28f, 8f), lTwist = new WitherStorm.Spr(30f, 9f);
        private readonly WitherStorm.Spr legR = new WitherStorm.Spr(85f, 14f), legL = new WitherStorm.Spr(52f, 10.5f), legRz = new WitherStorm.Spr(90f, 15f), legLz = new WitherStorm.Spr(58f, 11f);
        private readonly WitherStorm.Spr armS = new WitherStorm.Spr(90f, 14f), armZS = new WitherStorm.Spr(90f, 15f);
        private float lastBeam = -99f, circleDir = 1f, calm = 1f;
        private bool bodySolid = true;
        private readonly float[] profAt = new float[5];
        /// <summary>
        /// Each mote keeps its transform with four tuned floats.
        /// </summary>
        private readonly List<(Transform tf, float r, float ph, float rad, float spd)> motes = new List<(Transform, float, float, float, float)>();
        private readonly List<WitherStorm.Debris> debris = new List<WitherStorm.Debris>();
        private float shown = -1f;
        internal bool awake = true;
        private readonly List<WitherStorm.Texel> texels = new List<WitherStorm.Texel>();
        private readonly Dictionary<string, WitherStorm.Bone> byName = new Dictionary<string, WitherStorm.Bone>();
        private readonly List<Material> mats = new List<Material>(), glowMats = new List<Material>();
        private readonly List<BoxCollider> colliders = new List<BoxCollider>(), bodyColliders = new List<BoxCollider>(), limbColliders = new List<BoxCollider>();
        private readonly List<WitherStorm.Chain> chains = new List<WitherStorm.Chain>();
        private readonly List<WitherStorm.Bone> solid = new List<WitherStorm.Bone>();
        private readonly List<(float t, Vector3 vel)> velHist = new List<(float, Vector3)>();
        private float nextWingSpit = 4f, zapAt = -1f;
        private readonly List<LineRenderer> arcs = new List<LineRenderer>();
        private readonly List<float> arcUntil = new List<float>();
        private readonly List<WitherStorm.Eye> eyes = new List<WitherStorm.Eye>();
        /// <summary>
        /// The original texture of each glow material, recorded by RedWounds.
        /// </summary>
        private readonly Dictionary<Material, Texture> woundWas = new Dictionary<Material, Texture>();
    }
}
