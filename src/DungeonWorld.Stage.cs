/*
 * Builds and runs the stage for a small dungeon room used as a menu background. Build takes a free
 * layer, creates the stage, hub, climber rig, shadow and a camera that sees only that layer,
 * starts the sound loaders and leaves the stage switched off. Geometry goes through Box and Quad
 * into one vertex sheet per material, and materials are cached per texture in static dictionaries.
 * The climber's see-through outline is a pair of stencil meshes added by Hull; ShowOutline fades
 * them in or out from HiddenShare, which casts rays through the cell grid with Hides and Crossed.
 * Sounds play through one shared source (Play) or a pool of sources that are reused once their
 * sound has finished (PlayLoose).
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace HerobrineNotRemoved
{
    // A menu background: a small dungeon room built far from everything else, on a layer of its own and
    // seen through its own camera. Any failure downgrades to the plain backdrop instead of throwing.
    public partial class DungeonWorld : MonoBehaviour
    {
        internal bool Build()
        {
            // FreeLayer gives -1 when every user layer is named, and the check below then returns
            // false before any object is created.
            layer = FreeLayer();
            if (layer < 0 || EndPortalFX.Materials() == null)
            {
                Plugin.Log.LogWarning("[dungeon] nothing to build it with (layer " + layer + ")");
                return false;
            }
            stage = new GameObject("Stage").transform;
            stage.SetParent(transform, false);
            // The stage is parented with worldPositionStays false, so the whole room moves with
            // this root to Origin.
            transform.position = Origin;
            BuildHub();
            rig = new GameObject("Climber").transform;
            rig.SetParent(stage, false);
            BuildShadow();

            GameObject c = new GameObject("DungeonCamera");
            c.transform.SetParent(stage, false);
            cam = c.AddComponent<Camera>();
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0.03f, 0.02f, 0.05f);
            // Only the stage's own layer is rendered, so this camera shows the room and nothing of
            // the rest of the scene.
            cam.cullingMask = 1 << layer;
            cam.fieldOfView = Fov;
            cam.nearClipPlane = 0.3f;
            cam.farClipPlane = 80f;
            // A depth of 100 draws this camera after any camera with a lower depth.
            cam.depth = 100f;
            c.AddComponent<DungeonPixels>();
            // The layer is set only once the hub, rig, shadow and camera exist; anything added
            // later must set its own layer, as Hull does.
            foreach (Transform f in stage.GetComponentsInChildren<Transform>(true))
                f.gameObject.layer = layer;

            sfx = gameObject.AddComponent<AudioSource>();
            sfx.playOnAwake = false;
            sfx.spatialBlend = 0f;
            sfx.ignoreListenerPause = true;
            // The loaders run side by side and fill their clips whenever each file arrives; until
            // then the fields stay null, and Play and PlayLoose return without sound.
            StartCoroutine(LoadSounds());
            StartCoroutine(LoadHubSounds());
            StartCoroutine(LoadSpearSounds());
            StartCoroutine(LoadFurnaceSounds());
            StartCoroutine(LoadBlockSounds());
            StartCoroutine(LoadMCBlockSounds());
            StartCoroutine(LoadHurtSounds());
            StartCoroutine(LoadFluidSounds());
            StartCoroutine(LoadMobSounds());
            StartCoroutine(LoadFlintSounds());
            StartCoroutine(LoadGravelSounds());
            StartCoroutine(LoadAnvilSounds());
            StartCoroutine(LoadRingSounds());

            // Leaving the scene takes the player out of the room and silences anything still ringing.
            SceneManager.activeSceneChanged += (a, b) =>
            {
                if (inside) Out(true);
                ClearLoose();
            };
            // The camera is a child of the stage, so switching the stage off also stops the camera
            // rendering. The coroutines keep running because they belong to this component.
            stage.gameObject.SetActive(false);
            Plugin.Log.LogInfo("[dungeon] built on layer " + layer);
            return true;
        }

        // The highest unnamed user layer, leaving 31 alone.
        static int FreeLayer()
        {
            // The loop checks layers 30 down to 8, since 0 to 7 are Unity's built-in layers, and
            // takes the first one with no name.
            for (int l = 30; l >= 8; l--)
                if (l != 31 && string.IsNullOrEmpty(LayerMask.LayerToName(l)))
                    return l;
            return -1;
        }

        IEnumerator LoadSounds()
        {
            // Steps load one after another, so steps fills in file order, step_stone1 to
            // step_stone6.
            for (int i = 1; i <= 6; i++)
                yield return Clip("step_stone" + i + ".ogg", c => steps.Add(c));
            yield return Clip("endportal.ogg", c => through = c);
            yield return Clip("drink.ogg", c => drink = c);
            yield return ClipAt(MCData.SoundPath("random_pop"), c => pop = c, false);
        }

        static IEnumerator Clip(string file, Action<AudioClip> done)
        {
            // Bare file names resolve under EndPortalFX.Dir; ClipAt takes full paths such as the
            // one MCData.SoundPath gives.
            return ClipAt(Path.Combine(EndPortalFX.Dir, file), done, false);
        }

        void Play(AudioClip c, float vol, float pitch = 1f)
        {
            if (c == null) return;
            // The mixer group is set the first time a sound plays while AudioManager.instance
            // exists, and then kept.
            if (sfx.outputAudioMixerGroup == null && AudioManager.instance != null)
                sfx.outputAudioMixerGroup = AudioManager.instance.gameMixer;
            sfx.pitch = pitch;
            SafeAudio.OneShot(sfx, c, vol);
        }

        // A sound on a source of its own, reusing one whose last sound has finished, so sounds with their
        // own pitch do not bend each other.
        void PlayLoose(AudioClip c, float vol = 1f, float pitch = 1f)
        {
            if (c == null) return;
            float now = Time.unscaledTime;
            // Pooled sources that Unity has destroyed compare equal to null and are dropped before
            // a free one is looked up.
            looseSources.RemoveAll(s => s.Item1 == null);
            // Item2 is the time the source stays busy until; a source is free once that time has
            // passed.
            int free = looseSources.FindIndex(s => s.Item2 <= now);
            AudioSource source;
            if (free >= 0)
                source = looseSources[free].Item1;
            else
            {
                GameObject g = new GameObject("DungeonSound");
                g.transform.SetParent(transform, false);
                source = g.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.spatialBlend = 0f;
                source.ignoreListenerPause = true;
                // The busy time of 0 is a placeholder, written over at the end of this method.
                looseSources.Add((source, 0f));
                free = looseSources.Count - 1;
            }
            source.pitch = pitch;
            if (AudioManager.instance != null)
                source.outputAudioMixerGroup = AudioManager.instance.gameMixer;
            SafeAudio.OneShot(source, c, vol);
            // The busy time grows as pitch falls, and pitch is floored at 0.1 so the division
            // stays finite. For example, a 1 s clip at pitch 2 keeps its source busy for 0.5 + 0.2
            // = 0.7 s.
            looseSources[free] = (source, now + c.length / Mathf.Max(0.1f, pitch) + 0.2f);
        }

        // The dungeon's lit material for a texture, built once: matte, and glowing where the atlas has a glow map.
        static Material Mat(Texture2D tex)
        {
            if (tex == null) return null;
            // A cached material that has been destroyed counts as missing and is built again.
            if (mats.TryGetValue(tex, out Material m) && m != null) return m;
            m = new Material(MCItems.StageMat(tex)) { name = "hnr_dungeon_" + tex.name };
            // Gloss and metal are set only where the shader has them; the specular and reflection
            // switches are set whatever the shader.
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0f);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
            m.SetFloat("_SpecularHighlights", 0f);
            m.EnableKeyword("_SPECULARHIGHLIGHTS_OFF");
            m.SetFloat("_GlossyReflections", 0f);
            m.EnableKeyword("_GLOSSYREFLECTIONS_OFF");
            // Emission is added only for the block atlas, and only when the glow map is loaded.
            if (tex == MCData.Atlas && MCData.Glow != null && m.HasProperty("_EmissionColor"))
            {
                m.EnableKeyword("_EMISSION");
                m.SetTexture("_EmissionMap", MCData.Glow);
                m.SetColor("_EmissionColor", Color.white);
                m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
            }
            mats[tex] = m;
            return m;
        }

        // The glowing body and eyes: copies of the climber's material carrying the glow texture as emission.
        static bool StormMats(Material climber)
        {
            // Each copy keeps everything from the climber's material and adds the glow texture as
            // emission, scaled by k.
            Material Lit(string name, float k)
            {
                Material m = new Material(climber) { name = name };
                m.EnableKeyword("_EMISSION");
                m.SetTexture("_EmissionMap", stormGlow);
                m.SetColor("_EmissionColor", Color.white * k);
                m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
                return m;
            }

            // Materials already built for the same main texture are reused, so a change of climber
            // texture rebuilds them.
            if (stormBody != null && stormEyes != null && climber != null && stormBody.mainTexture == climber.mainTexture)
                return true;
            if (stormGlow == null)
                stormGlow = MinerPickaxe.Load(Path.Combine(HNRMenu.Dir, "characters", "witheromeo", "glow.png"));
            // Without a glow texture, a climber material or an emission property on it, the method
            // reports false and leaves any earlier materials as they are.
            if (stormGlow == null || climber == null || !climber.HasProperty("_EmissionColor"))
                return false;
            stormBody = Lit("hnr_dungeon_witheromeo_body", 0.6f);
            stormEyes = Lit("hnr_dungeon_witheromeo_eyes", 1.15f);
            return true;
        }

        // The climber: the dungeon's material again, but in its own place in the queue.
        static Material ClimberMat(Texture2D tex)
        {
            if (tex == null) return null;
            if (climberMats.TryGetValue(tex, out Material m) && m != null) return m;
            // Built from Mat's material for the same texture, so it matches the room's look; only
            // the name and render queue differ.
            m = new Material(Mat(tex)) { name = "hnr_dungeon_climber_" + tex.name, renderQueue = ClimberQueue };
            climberMats[tex] = m;
            return m;
        }

        static bool OutlineMats()
        {
            // Both stencil materials are built together, so having one means having the other.
            if (outlineMat != null && hiddenMat != null) return true;
            if (outlineTried) return false;   // one refusal is the answer for this play session
            outlineTried = true;
            Shader sh = Shader.Find("UI/Default");
            if (sh == null) { Plugin.Log.LogWarning("[dungeon] no UI shader: no outline"); return false; }
            // The mark pins the stencil to 1 where the climber is and writes no colour; the outline draws
            // only where the stencil is not 1 and only behind what is already there.
            hiddenMat = Stencil(sh, "hnr_dungeon_mark", HiddenQueue,
                CompareFunction.Always, StencilOp.Replace, 0, CompareFunction.Always);
            outlineMat = Stencil(sh, "hnr_dungeon_outline", OutlineQueue,
                CompareFunction.NotEqual, StencilOp.Keep, 0x0F, CompareFunction.Greater);
            return true;
        }

        /// <summary>
        /// UI/Default exposes its stencil, colour mask and depth test as material properties, and
        /// this sets them all with a stencil reference of 1.
        /// </summary>
        static Material Stencil(Shader sh, string name, int queue, CompareFunction comp, StencilOp op,
            int colorMask, CompareFunction zTest)
        {
            // The outline's alpha is later driven through this white colour by ShowOutline.
            Material m = new Material(sh) { name = name, renderQueue = queue, color = Color.white };
            m.SetFloat("_Stencil", 1f);
            m.SetFloat("_StencilComp", (float)comp);
            m.SetFloat("_StencilOp", (float)op);
            m.SetFloat("_StencilReadMask", 0xFF);
            m.SetFloat("_StencilWriteMask", 0xFF);
            // A colour mask of 0 writes no colour and 0x0F writes all four channels.
            m.SetFloat("_ColorMask", colorMask);
            m.SetFloat("unity_GUIZTestMode", (float)zTest);
            return m;
        }

        // The two passes' meshes: the mark exactly over the mesh, and the outline grown around it.
        void Hull(Transform of, Mesh mesh, float thick, bool lift = false)
        {
            // Hulls are skipped silently when the stencil materials cannot be made.
            if (mesh == null || !OutlineMats()) return;
            outlines.RemoveAll(r => r == null);
            // How much the scaled mesh grows on each local axis, so the ring is the same width all the way round.
            Bounds b = mesh.bounds;
            Vector3 grow = Vector3.one;
            for (int i = 0; i < 3; i++)
                if (b.size[i] > 0.0001f) grow[i] = (b.size[i] + 2f * thick) / b.size[i];
            for (int pass = 0; pass < 2; pass++)
            {
                GameObject h = new GameObject(pass == 0 ? "Hidden" : "Outline") { layer = layer };
                h.transform.SetParent(of, false);
                if (pass == 1)
                {
                    // Scaling about the pivot moves the bounds centre from c to c*grow, and this
                    // offset moves it back. For example, a centre y of 0.9 with grow 1.1 gives an
                    // offset of -0.09. lift also raises the ring by thick.
                    h.transform.localPosition = b.center - Vector3.Scale(b.center, grow) + (lift ? Vector3.up * thick : Vector3.zero);
                    h.transform.localScale = grow;
                }
                h.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer mr = h.AddComponent<MeshRenderer>();
                mr.sharedMaterial = pass == 0 ? hiddenMat : outlineMat;
                mr.shadowCastingMode = ShadowCastingMode.Off;
                mr.receiveShadows = false;
                // New hulls start in the current shown or hidden state and are listed so
                // ShowOutline can switch them together.
                mr.enabled = outlineOn;
                outlines.Add(mr);
            }
        }

        // How much of the climber is behind the stone as seen from the camera: five rays across the
        // width and seven up it.
        float HiddenShare()
        {
            // The camera is taken into the root's local space, the same space as pos and the cell
            // keys.
            Vector3 eye = transform.InverseTransformPoint(cam.transform.position);
            Vector3 flat = eye - pos;
            flat.y = 0f;
            // side is horizontal and square to the view. When the camera is straight above, there
            // is no horizontal view, so the x axis is used instead.
            Vector3 side = flat.sqrMagnitude > 0.0001f ? Vector3.Cross(Vector3.up, flat.normalized) : Vector3.right;
            float half = Half * 0.85f, h = Height;
            int hit = 0;
            for (int a = 0; a < ShareCols; a++)
            {
                // The divisors 4 and 6 and the total of 35 spread the samples evenly over five
                // columns and seven rows.
                float s = Mathf.Lerp(-half, half, a / 4f);
                for (int b = 0; b < ShareRows; b++)
                {
                    Vector3 o = pos + side * s + Vector3.up * Mathf.Lerp(0.1f, h - 0.1f, b / 6f);
                    Vector3 v = eye - o;
                    float len = v.magnitude;
                    if (len < 0.001f) continue;
                    v /= len;
                    // Each ray starts 0.1 out from its sample point and stops at the camera.
                    if (Hides(o, v, 0.1f, len)) hit++;
                }
            }
            return hit / 35f;
        }

        // Walks the cells along the ray; a ray climbing past the top row meets nothing more.
        bool Hides(Vector3 o, Vector3 d, float t, float lim)
        {
            // This is a grid walk: tx, ty and tz are the ray distances to the next cell boundary
            // on each axis, and ix, iy and iz are the distances to cross one whole cell.
            Vector3 p = o + d * t;
            Vector3Int c = Vector3Int.FloorToInt(p);
            int sx = d.x > 0 ? 1 : -1, sy = d.y > 0 ? 1 : -1, sz = d.z > 0 ? 1 : -1;
            float ix = Mathf.Abs(d.x) > 0.0000001f ? Mathf.Abs(1f / d.x) : float.MaxValue;
            float iy = Mathf.Abs(d.y) > 0.0000001f ? Mathf.Abs(1f / d.y) : float.MaxValue;
            float iz = Mathf.Abs(d.z) > 0.0000001f ? Mathf.Abs(1f / d.z) : float.MaxValue;
            // For example, p.x = 2.3 moving in +x with d.x = 0.5 gives ix = 2, so the x boundary
            // is reached at t + 0.7 * 2 = t + 1.4.
            float tx = ix == float.MaxValue ? float.MaxValue : t + (sx > 0 ? c.x + 1 - p.x : p.x - c.x) * ix;
            float ty = iy == float.MaxValue ? float.MaxValue : t + (sy > 0 ? c.y + 1 - p.y : p.y - c.y) * iy;
            float tz = iz == float.MaxValue ? float.MaxValue : t + (sz > 0 ? c.z + 1 - p.z : p.z - c.z) * iz;
            float from = t;
            while (from < lim)
            {
                // Each cell is tested only over the stretch of ray from entering it to the next
                // boundary or the limit.
                float to = Mathf.Min(new[] { tx, ty, tz, lim });
                if (c.y >= topY && sy > 0) return false;
                // Cells in cut are walked through as if empty. The box test works in the cell's
                // own coordinates, where its corner is 0.
                if (c.y < topY && cells.TryGetValue(c, out Cell cell) && !cut.Contains(c)
                    && Crossed(cell, o - (Vector3)c, d, from, to)) return true;
                from = to;
                // On ties, the x step wins over y and y wins over z.
                if (tx <= ty && tx <= tz) { c.x += sx; tx += ix; }
                else if (ty <= tz) { c.y += sy; ty += iy; }
                else { c.z += sz; tz += iz; }
            }
            return false;
        }

        // A full block stops every ray and any other stops only the rays that cross one of its boxes.
        static bool Crossed(Cell c, Vector3 o, Vector3 d, float t0, float t1)
        {
            // A cell's boxes are worked out again only when its id or state object is replaced;
            // edits in place to those objects are not seen.
            if (!ReferenceEquals(c.boxesId, c.id) || !ReferenceEquals(c.boxesState, c.state) || c.boxes == null)
            {
                c.boxes = OutlineOf(c);
                c.boxesId = c.id;
                c.boxesState = c.state;
            }

            Aabb[] boxes = c.boxes;
            // FullBox is recognised by reference, not by its contents.
            if (ReferenceEquals(boxes, FullBox)) return true;
            for (int b = 0; b < boxes.Length; b++)
            {
                // A slab test: each axis narrows [lo, hi], and the box is missed once the range is
                // empty.
                float lo = t0, hi = t1;
                bool miss = false;
                for (int ax = 0; ax < 3 && !miss; ax++)
                {
                    float a = boxes[b].min[ax], z = boxes[b].max[ax];
                    // A ray parallel to an axis meets the box only if it already lies between that
                    // axis's faces.
                    if (Mathf.Abs(d[ax]) < 0.0000001f) { if (o[ax] < a || o[ax] > z) miss = true; continue; }
                    float t1a = (a - o[ax]) / d[ax], t2 = (z - o[ax]) / d[ax];
                    if (t1a > t2) { float s = t2; t2 = t1a; t1a = s; }
                    lo = Mathf.Max(lo, t1a);
                    hi = Mathf.Min(hi, t2);
                    miss = lo > hi;
                }
                if (!miss) return true;
            }
            // A cell with no boxes never hides anything.
            return false;
        }

        void ShowOutline(float dt)
        {
            float share = HiddenShare();
            // Once shown, a smaller hidden share keeps it, so it does not flicker on and off.
            bool want = outlineFade > 0f ? share >= OutlineOffAt : share >= OutlineOnAt;
            // The outline fades in over 1/8 s and out over 1/5 s. Because the alpha is set on the
            // shared material, every hull fades together.
            outlineFade = Mathf.MoveTowards(outlineFade, want ? 1f : 0f, dt * (want ? 8f : 5f));
            if (outlineMat != null) outlineMat.color = new Color(1f, 1f, 1f, outlineFade);
            bool on = outlineFade > 0f;
            // Renderers are switched only when the state changes, and they stay on while fading
            // out until the fade reaches 0.
            if (on == outlineOn) return;
            outlineOn = on;
            outlines.RemoveAll(r => r == null);
            foreach (Renderer r in outlines) r.enabled = on;
        }

        static Texture2D Tex(string name)
        {
            // A failed load is stored as null and tried again on the next call.
            if (!texs.TryGetValue(name, out Texture2D t) || t == null)
                texs[name] = t = MinerPickaxe.Load(Path.Combine(EndPortalFX.Dir, name + ".png"));
            return t;
        }

        // One quad with the atlas cell's UV rectangle. Quads with the same material are gathered together,
        // so the room makes a handful of draw calls instead of hundreds.
        void Quad(Material m, Vector3 c, Vector3 n, Vector3 up, float w, float h, Rect uvr)
        {
            if (m == null) return;
            if (!sheets.TryGetValue(m, out Sheet g)) sheets[m] = g = new Sheet();
            // c is the centre; w and h are half-sizes along cross(n, up) and up.
            Vector3 right = Vector3.Cross(n, up) * w, side = up * h;
            int i = g.v.Count;
            g.v.Add(c - right - side); g.v.Add(c + right - side); g.v.Add(c + right + side); g.v.Add(c - right + side);
            g.uv.Add(new Vector2(uvr.xMin, uvr.yMin)); g.uv.Add(new Vector2(uvr.xMax, uvr.yMin));
            g.uv.Add(new Vector2(uvr.xMax, uvr.yMax)); g.uv.Add(new Vector2(uvr.xMin, uvr.yMax));
            for (int k = 0; k < 4; k++) g.n.Add(n);
            // The triangle order is chosen from the corners' winding compared with n, so every
            // quad faces the same way relative to its normal whichever way right points.
            if (Vector3.Dot(Vector3.Cross(g.v[i + 1] - g.v[i], g.v[i + 2] - g.v[i]), n) >= 0f)
                g.t.AddRange(new[] { i, i + 1, i + 2, i, i + 2, i + 3 });
            else
                g.t.AddRange(new[] { i, i + 2, i + 1, i, i + 3, i + 2 });
        }

        // A box's six faces in the order of Dirs; a face the callback gives no material for is left out.
        void Box(Vector3 min, Vector3 max, Func<int, (Material, Rect)?> face)
        {
            Vector3 mid = (min + max) * 0.5f, ext = (max - min) * 0.5f;
            for (int i = 0; i < 6; i++)
            {
                (Material, Rect)? f = face(i);
                if (!f.HasValue) continue;
                Vector3 n = Dirs[i];
                // Faces 2 and 3 span x and z with forward as their up. Faces 0 and 1 span z and y,
                // and faces 4 and 5 span x and y.
                bool flat = i == 2 || i == 3;
                Vector3 up = flat ? Vector3.forward : Vector3.up;
                float w = flat ? ext.x : i < 2 ? ext.z : ext.x;
                float h = flat ? ext.z : ext.y;
                // Scaling n by the half-extents puts the quad on the box's surface on that side.
                Quad(f.Value.Item1, mid + Vector3.Scale(n, ext), n, up, w, h, f.Value.Item2);
            }
        }

        static Rect Px16(float u, float v, float w, float h)
        {
            // Converts a rectangle on a 16-pixel grid measured from the top left into UVs measured
            // from the bottom. For example, (4, 2, 8, 4) gives x 0.25, y 1 - 6/16 = 0.625, width
            // 0.5 and height 0.25.
            return new Rect(u / 16f, 1f - (v + h) / 16f, w / 16f, h / 16f);
        }

        // The climber's dark floor disc.
        void BuildShadow()
        {
            Texture2D tex = Tex("shadow");
            shadowMat = new Material(Shader.Find("Sprites/Default"))
            {
                name = "hnr_dungeon_shadow", mainTexture = tex, renderQueue = 2990,
            };
            Mesh mesh = new Mesh { name = "hnr_dungeon_shadow" };
            mesh.vertices = new[]
            {
                new Vector3(-0.5f, 0f, -0.5f), new Vector3(0.5f, 0f, -0.5f),
                new Vector3(0.5f, 0f, 0.5f), new Vector3(-0.5f, 0f, 0.5f),
            };
            mesh.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) };
            mesh.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            mesh.RecalculateBounds();
            GameObject g = new GameObject("Shadow");
            g.transform.SetParent(stage, false);
            // The unit square is scaled to 0.9 on each side.
            g.transform.localScale = Vector3.one * 0.9f;
            g.AddComponent<MeshFilter>().sharedMesh = mesh;
            g.AddComponent<MeshRenderer>().sharedMaterial = shadowMat;
            shadow = g.transform;
        }
    }
}
