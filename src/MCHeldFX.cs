/*
 * Shows a rendered 3D model in place of a sprite found under this object. Start finds the sprite
 * by a stored child path and hides it. It then builds the model on a far-away stage on layer 31,
 * with a disabled orthographic camera and a light that sees only that layer, and parents to the
 * sprite a quad textured with the camera's render texture. Each LateUpdate places, scales and bobs
 * the quad, turns the model, and renders the camera by hand at most 30 times a second. The values
 * it reads each frame are grow, squeeze, shake and hidden. Custom bodies are built once into
 * hidden shared moulds and cloned for each instance.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HerobrineNotRemoved
{
    // Held item as a 3D body: the body sits on an off-screen stage with its
    // own camera, is rendered into a texture and drawn as a quad in place of
    // the buddy's hidden item sprite. Per-id poses live in Poses.
    public class MCHeldFX : MonoBehaviour
    {
        /// <summary>
        /// id selects the item definition, custom body and pose; itemPath is a PathOf-style path
        /// from this transform to the sprite being replaced.
        /// </summary>
        public string id, itemPath;

        /// <summary>
        /// Multiplies the quad's scale each frame; at 0 or below the quad shrinks to nothing and
        /// rendering stops.
        /// </summary>
        internal float grow = 1f;      // equip scale; 1 = full size

        /// <summary>
        /// Shared by every instance and created once by EnsureStageLight.
        /// </summary>
        static Light stageLight;
        internal const int StageLayer = 31;
        /// <summary>
        /// The render texture is Res×Res pixels whatever size the quad is.
        /// </summary>
        const int Res = 128;
        const float Fill = 1.0f;   // sprite long side x this
        const float Lift = 0.55f;  // quad height above the sprite without a pose
        internal const float Shift = 0.16f;  // x offset, in quad sides
        internal struct Pose { internal Vector3 turn; internal float size, lift; }
        /// <summary>
        /// Keyed by item id; an entry replaces the default spin with a fixed rotation, a size
        /// factor and its own lift.
        /// </summary>
        internal static readonly Dictionary<string, Pose> Poses = new Dictionary<string, Pose>();

        bool posed;
        Pose pose;
        float LiftOf { get { return posed ? pose.lift : Lift; } }
        SpriteRenderer target;
        GameObject stage, quad;
        Transform model;
        Camera cam;
        RenderTexture rt;
        Material quadMat;
        /// <summary>
        /// phase offsets each instance's bobbing and wobbling so they don't move in sync; side is
        /// the quad's edge length in sprite-local units.
        /// </summary>
        float phase, side;
        float nextRender;

        // -1 when the transform's local +x points screen-left, else +1.
        internal static float ScreenSide(Transform t)
        {
            Camera cam = Camera.main;
            if (cam == null || t == null) return 1f;
            // Compares the world direction of local +x, scale included, with the camera's right; a
            // negative dot means the transform is mirrored on screen.
            return Vector3.Dot(t.TransformVector(Vector3.right), cam.transform.right) < 0f ? -1f : 1f;
        }

        // Sign of the local x direction that points from the transform
        // toward the camera's centre line.
        internal static float InwardX(Transform t)
        {
            Camera cam = Camera.main;
            if (cam == null || t == null) return -1f;
            // For a transform right of the camera (dot ≥ 0) that is not mirrored, the result is
            // -(1)·1 = -1, so local -x points toward the centre; if it is mirrored, the result is
            // +1.
            return -(Vector3.Dot(t.position - cam.transform.position, cam.transform.right) >= 0f
                ? 1f : -1f) * ScreenSide(t);
        }

        // held body stage
        internal Renderer Body { get { return bodyRenderer; } }
        internal Transform QuadT { get { return quad != null ? quad.transform : null; } }
        internal float Side { get { return side; } }

        internal static void EnsureStageLight()
        {
            if (stageLight != null) return;
            GameObject go = new GameObject("MCFloatLight");
            // Survives scene loads so the static reference stays valid.
            DontDestroyOnLoad(go);
            stageLight = go.AddComponent<Light>();
            stageLight.type = LightType.Directional;
            stageLight.cullingMask = unchecked((int)0x80000000);    // layer 31 only
            stageLight.intensity = 1.1f;
            go.transform.rotation = Quaternion.LookRotation(new Vector3(0.4f, -0.6f, 1f));
        }

        internal static string PathOf(Transform t, Transform root)
        {
            List<string> parts = new List<string>();
            // "name#index": siblings may share a name.
            for (; t != null && t != root; t = t.parent)
                parts.Insert(0, t.name + "#" + t.GetSiblingIndex());
            // Yields a path such as "Arm#0/Hand#2" relative to root; root itself is excluded.
            return string.Join("/", parts.ToArray());
        }

        Transform Find(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            Transform t = transform;
            foreach (string s in path.Split('/'))
            {
                // Splitting at the last '#' lets names that contain '#' parse; a segment without a
                // numeric index makes int.Parse throw.
                int hash = s.LastIndexOf('#');
                int i = int.Parse(s.Substring(hash + 1));
                string name = s.Substring(0, hash);
                // Prefers the child at the recorded index if its name still matches, and otherwise
                // falls back to the first child with that name; a missing segment returns null.
                Transform c = i < t.childCount && t.GetChild(i).name == name ? t.GetChild(i) : t.Find(name);
                if (c == null) return null;
                t = c;
            }
            return t;
        }

        static Mesh quadMesh;
        static Mesh Quad()
        {
            // Built once and shared; a unit square centred on the origin, so localScale alone sets
            // its size in sprite units.
            if (quadMesh != null) return quadMesh;
            quadMesh = new Mesh { name = "mc_float_quad" };
            quadMesh.SetVertices(new List<Vector3>
            {
                new Vector3(-0.5f, -0.5f, 0), new Vector3(-0.5f, 0.5f, 0),
                new Vector3(0.5f, 0.5f, 0), new Vector3(0.5f, -0.5f, 0),
            });
            // UV (0,0) is on the bottom-left vertex, so the render texture appears upright.
            quadMesh.SetUVs(0, new List<Vector2>
            {
                new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0),
            });
            quadMesh.SetTriangles(new int[] { 0, 1, 2, 0, 2, 3 }, 0);
            quadMesh.RecalculateBounds();
            return quadMesh;
        }

        Bounds SpriteBounds()
        {
            // Falls back to a half-unit box when there is no sprite, so the placement maths in
            // LateUpdate still has a centre.
            return target != null && target.sprite != null
                ? target.sprite.bounds
                : new Bounds(Vector3.zero, Vector3.one * 0.5f);
        }

        Renderer bodyRenderer;  // held body
        Mesh bodyMesh;        // builder-made, destroyed with the fx
        // One built body per item, cloned once per fx: new buddies cost a
        // clone instead of another build of the same body.
        static readonly Dictionary<string, GameObject> moulds = new Dictionary<string, GameObject>();
        /// <summary>
        /// On a first request, or after the stored mould has been destroyed, builds the body
        /// through custom, deactivates it, keeps it across scenes and swaps its material once;
        /// clones made from it inherit the swapped material.
        /// </summary>
        static GameObject Mould(string id, System.Func<GameObject> custom)
        {
            GameObject m;
            if (moulds.TryGetValue(id, out m) && m != null) return m;
            m = custom();
            m.SetActive(false);
            m.name += "_Mould";
            DontDestroyOnLoad(m);                   // outlives its scene
            Renderer r = m.GetComponent<Renderer>();
            if (r != null && r.sharedMaterial != null)
            {
                Material old = r.sharedMaterial;
                r.sharedMaterial = MCItems.StageMat(old.mainTexture);
                MCItems.DropLoose(old);
            }
            moulds[id] = m;
            return m;
        }

        void Start()
        {
            // Null if the path is not found or the object there has no SpriteRenderer.
            target = (Find(itemPath))?.GetComponent<SpriteRenderer>();
            MCItemDef def = MCData.Def(id);
            System.Func<GameObject> custom;
            MCItems.CustomBodies.TryGetValue(id ?? "", out custom);
            // Bails out before creating anything, leaving the sprite visible; LateUpdate then
            // returns early because cam is null.
            if ((def == null && custom == null) || target == null)
            {
                Plugin.Log.LogWarning("[mcfloat] " + id + ": no buddy sprite at '" + itemPath + "'");
                return;
            }
            target.enabled = false;
            phase = Random.value * 10f;
            posed = Poses.TryGetValue(id ?? "", out pose);

            // staged body
            stage = new GameObject("MCFloatStage");
            // Spreads stages apart by instance id: the low 10 bits times 8 give x from 5000 to
            // 5000 + 1023×8 = 13184, so up to 1024 stages sit 8 units apart.
            stage.transform.position = new Vector3(5000f + (GetInstanceID() & 1023) * 8, -10000f, 0f);
            Transform pivot = new GameObject("pivot").transform;
            pivot.SetParent(stage.transform, false);
            GameObject body = custom != null
                ? UnityEngine.Object.Instantiate(Mould(id, custom)) : MCItems.Body(def);
            body.transform.SetParent(pivot, false);
            body.SetActive(true);                            // the mould is parked
            Renderer rend = body.GetComponent<Renderer>();
            // Only freshly built bodies own their mesh, which OnDestroy frees, and need their
            // material swapped here; mould clones already carry a swapped one.
            if (custom == null)
            {
                bodyMesh = body.GetComponent<MeshFilter>()?.sharedMesh;
                if (rend != null && rend.sharedMaterial != null)
                {
                    Material borrowed = rend.sharedMaterial;
                    rend.sharedMaterial = MCItems.StageMat(borrowed.mainTexture);
                    MCItems.DropLoose(borrowed);
                }
            }
            bodyRenderer = rend;
            // Every descendant moves to layer 31 so only the stage camera and the stage light see
            // it.
            foreach (Transform t in body.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = StageLayer;
            float extent = 0.3f;
            if (rend != null)
            {
                body.transform.position += pivot.position - rend.bounds.center;     // centre it on the pivot
                // extent is the half-diagonal of the body's bounds, at least 0.01, or 0.3 when
                // there is no renderer.
                extent = Mathf.Max(rend.bounds.extents.magnitude, 0.01f);
            }
            model = pivot;

            GameObject camGo = new GameObject("MCFloatCam");
            camGo.transform.SetParent(stage.transform, false);
            // The camera sits 4×extent in front and its far plane is 8×extent, so the body lies
            // mid-depth; an orthographic size of 1.05×extent leaves a 5% margin around it.
            camGo.transform.localPosition = new Vector3(0, 0, -extent * 4f);
            cam = camGo.AddComponent<Camera>();
            cam.enabled = false;
            cam.orthographic = true;
            cam.orthographicSize = extent * 1.05f;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0, 0, 0, 0);
            cam.cullingMask = unchecked((int)0x80000000);
            cam.nearClipPlane = 0.01f;
            cam.farClipPlane = extent * 8f;
            // 24-bit depth buffer; point filtering keeps the render blocky when stretched over the
            // quad.
            rt = new RenderTexture(Res, Res, 24, RenderTextureFormat.ARGB32) { filterMode = FilterMode.Point, name = "mc_float_" + id };
            cam.targetTexture = rt;

            // photo of the body, drawn over the sprite it stands for
            EnsureStageLight();

            quad = new GameObject("MCFloat");
            // Copies the sprite's layer and sorting values so the quad draws where the sprite
            // would.
            quad.layer = target.gameObject.layer;
            quad.transform.SetParent(target.transform, false);
            Bounds b = SpriteBounds();
            // A 0.6×0.4 sprite with no pose gives side 0.6; a pose with size 1.5 gives 0.9.
            side = Mathf.Max(b.size.x, b.size.y) * Fill * (posed ? pose.size : 1f);
            quad.transform.localPosition = b.center + new Vector3(0f, LiftOf * side, 0f);
            quad.transform.localScale = new Vector3(side, side, 1f);
            quad.AddComponent<MeshFilter>().sharedMesh = Quad();
            Renderer rd = quad.AddComponent<MeshRenderer>();
            // Sprites/Default blends SrcAlpha OneMinusSrcAlpha, so the clear
            // colour's zero alpha leaves everything but the body transparent.
            quadMat = new Material(Shader.Find("Sprites/Default")) { mainTexture = rt, name = "mc_float" };
            rd.sharedMaterial = quadMat;
            rd.sortingLayerID = target.sortingLayerID;
            rd.sortingOrder = target.sortingOrder;
            rd.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rd.receiveShadows = false;
            Plugin.Log.LogInfo("[mcfloat] " + id + ": on '" + target.name + "' (" + (target.sprite?.name) + "), size " + side.ToString("0.###"));
        }

        internal float squeeze, shake;
        internal bool hidden;

        void LateUpdate()
        {
            if (target != null) target.enabled = false;   // restored sprites stay off
            if (cam == null || model == null || quad == null) return;
            // With side 0.6, no pose and no squeeze, the quad's centre bobs between
            // (0.55±0.04)×0.6 = 0.306..0.354 above the sprite centre and shifts 0.16×0.6 = 0.096
            // toward the screen centre.
            float t = Time.time + phase;
            // raised above the sprite, shifted toward the screen's centre and
            // bobbing; squeeze flattens and widens it, shake jitters it
            quad.transform.localPosition =
                SpriteBounds().center + new Vector3(
                    Shift * InwardX(target.transform) * side,
                    (LiftOf + Mathf.Sin(t * 2f) * (posed ? 0.02f : 0.04f) - 0.15f * squeeze) * side, 0f)
                + (Vector3)(UnityEngine.Random.insideUnitCircle * shake * side);
            // A squeeze of 1 widens the quad by 12% and shortens it by 30%; grow below 0 is
            // clamped to 0.
            quad.transform.localScale = new Vector3(side * (1f + 0.12f * squeeze),
                side * (1f - 0.3f * squeeze), 1f) * Mathf.Max(0f, grow);
            // Calls SetActive only when the state actually changes.
            if (quad.activeSelf == hidden) quad.SetActive(!hidden);
            // Posed items hold pose.turn with small wobbles of ±2°, ±3° and ±1.5°; unposed items
            // tilt 22°±6° and spin about y at 55° per second.
            model.localRotation = posed
                ? Quaternion.Euler(pose.turn + new Vector3(Mathf.Sin(t * 0.9f) * 2.0f,
                    Mathf.Sin(t * 0.6f) * 3f, Mathf.Sin(t * 1.3f) * 1.5f))
                : Quaternion.Euler(22f + Mathf.Sin(t * 0.9f) * 6f, t * 55f, Mathf.Sin(t * 1.3f) * 5f);
            // Resetting nextRender makes the first visible frame after unhiding render at once.
            if (hidden || grow <= 0f) { nextRender = 0; return; }
            if (Time.unscaledTime < nextRender) return;                // cap at 30fps
            // Uses unscaled time, so the cap does not depend on Time.timeScale.
            nextRender = Time.unscaledTime + 1f / 30f;
            // Ambient light and fog are global settings, so they are changed only around the
            // manual render and restored in finally even if Render throws.
            Color prevAmb = RenderSettings.ambientLight;
            bool prevFog = RenderSettings.fog;
            RenderSettings.ambientLight = new Color(0.6f, 0.6f, 0.6f);  // flat ambient for the stage
            RenderSettings.fog = false;
            try { cam.Render(); }
            finally { RenderSettings.ambientLight = prevAmb; RenderSettings.fog = prevFog; }
        }

        void OnDestroy()
        {
            // Destroying the stage also removes the pivot, the body and the camera; the shared
            // mould, the light and the quad mesh remain.
            if (stage != null) Destroy(stage);
            if (quad != null) Destroy(quad);
            if (quadMat != null) Destroy(quadMat);
            if (bodyMesh != null) Destroy(bodyMesh);
            // Release frees the texture's GPU memory before the asset itself is destroyed.
            if (rt != null) { rt.Release(); Destroy(rt); }
        }
    }
}
