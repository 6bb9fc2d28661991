// Stand-in for UnityEngine's Camera (+ CameraClearFlags): the cameras that exist, Camera.main (the first enabled
// camera tagged MainCamera), and the projections worked out for real from the transform, the perspective or
// orthographic settings and the screen (or target texture) size. Render() clears the target; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CameraClearFlags
    {
        Skybox = 1,
        Color = 2,
        SolidColor = 2,
        Depth = 3,
        Nothing = 4,
    }

    public class Camera : Behaviour
    {
        static readonly List<Camera> all = new List<Camera>();

        public delegate void CameraCallback(Camera cam);

        /// <summary>Called for each camera before it renders (Render(), and every camera each frame through the host).</summary>
        public static CameraCallback onPreCull;

        Matrix4x4? customView, customProjection;

        public Camera() { all.Add(this); }

        protected override Object CloneObject()
        {
            var c = (Camera)base.CloneObject();
            all.Add(c);
            return c;
        }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public RenderTexture targetTexture { get; set; }
        public Rect rect { get; set; } = new Rect(0, 0, 1, 1);
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;

        /// <summary>The first enabled camera tagged MainCamera, or null.</summary>
        public static Camera main
        {
            get
            {
                foreach (var c in Live())
                    if (c.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        public static Camera[] allCameras { get { return Live().ToArray(); } }

        static List<Camera> Live()
        {
            all.RemoveAll(c => c == null);
            return all.FindAll(c => c.isActiveAndEnabled);
        }

        /// <summary>Host hook: fires onPreCull for every enabled camera, as rendering a frame would.</summary>
        internal static void PreCullAll()
        {
            foreach (var c in Live()) onPreCull?.Invoke(c);
        }

        float TargetWidth { get { return targetTexture != null ? targetTexture.width : Screen.width; } }
        float TargetHeight { get { return targetTexture != null ? targetTexture.height : Screen.height; } }

        /// <summary>The viewport rect in pixels of the screen (or target texture).</summary>
        public Rect pixelRect
        {
            get
            {
                float w = TargetWidth, h = TargetHeight;
                Rect r = rect;
                float x0 = Mathf.Clamp01(r.x), y0 = Mathf.Clamp01(r.y), x1 = Mathf.Clamp01(r.xMax), y1 = Mathf.Clamp01(r.yMax);
                return new Rect(x0 * w, y0 * h, (x1 - x0) * w, (y1 - y0) * h);
            }
            set
            {
                float w = TargetWidth, h = TargetHeight;
                rect = new Rect(value.x / w, value.y / h, value.width / w, value.height / h);
            }
        }

        public int pixelWidth { get { return (int)pixelRect.width; } }
        public int pixelHeight { get { return (int)pixelRect.height; } }

        public float aspect
        {
            get { Rect p = pixelRect; return p.height > 0 ? p.width / p.height : 1f; }
        }

        /// <summary>World to camera space: the camera looks down its -z, as the engine's convention.</summary>
        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                if (customView != null) return customView.Value;
                return Matrix4x4.Scale(new Vector3(1, 1, -1)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            }
            set { customView = value; }
        }

        Matrix4x4 CameraToWorld { get { return worldToCameraMatrix.inverse; } }

        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (customProjection != null) return customProjection.Value;
                if (orthographic)
                {
                    float s = orthographicSize, a = aspect;
                    return Matrix4x4.Ortho(-s * a, s * a, -s, s, nearClipPlane, farClipPlane);
                }
                return Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
            }
            set { customProjection = value; }
        }

        public void ResetWorldToCameraMatrix() { customView = null; }
        public void ResetProjectionMatrix() { customProjection = null; }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 view = worldToCameraMatrix.MultiplyPoint3x4(position);
            Vector4 clip = projectionMatrix * new Vector4(view.x, view.y, view.z, 1f);
            float w = Math.Abs(clip.w) < 1e-7f ? 1e-7f : clip.w;
            return new Vector3(clip.x / w * 0.5f + 0.5f, clip.y / w * 0.5f + 0.5f, -view.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            Rect p = pixelRect;
            return new Vector3(p.x + v.x * p.width, p.y + v.y * p.height, v.z);
        }

        Vector3 ScreenToViewport(Vector3 position)
        {
            Rect p = pixelRect;
            return new Vector3((position.x - p.x) / p.width, (position.y - p.y) / p.height, position.z);
        }

        /// <summary>The view-space points at the near and far planes under a viewport point.</summary>
        void Unproject(Vector3 viewport, out Vector3 near, out Vector3 far)
        {
            Matrix4x4 inv = projectionMatrix.inverse;
            float x = viewport.x * 2f - 1f, y = viewport.y * 2f - 1f;
            Vector4 n = inv * new Vector4(x, y, -1f, 1f), f = inv * new Vector4(x, y, 1f, 1f);
            near = new Vector3(n.x / n.w, n.y / n.w, n.z / n.w);
            far = new Vector3(f.x / f.w, f.y / f.w, f.z / f.w);
        }

        /// <summary>The world point under a viewport point, position.z units in front of the camera.</summary>
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            Vector3 near, far;
            Unproject(position, out near, out far);
            float t = Math.Abs(far.z - near.z) < 1e-7f ? 0f : (-position.z - near.z) / (far.z - near.z);
            Vector3 view = near + (far - near) * t;
            return CameraToWorld.MultiplyPoint3x4(view);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position) { return ViewportToWorldPoint(ScreenToViewport(position)); }

        /// <summary>A ray from the near plane through a viewport point.</summary>
        public Ray ViewportPointToRay(Vector3 position)
        {
            Vector3 near, far;
            Unproject(position, out near, out far);
            Matrix4x4 c2w = CameraToWorld;
            Vector3 a = c2w.MultiplyPoint3x4(near), b = c2w.MultiplyPoint3x4(far);
            return new Ray(a, (b - a).normalized);
        }

        public Ray ScreenPointToRay(Vector3 position) { return ViewportPointToRay(ScreenToViewport(position)); }

        /// <summary>Renders into the target: the culling callbacks run and the target is cleared; nothing else is drawn.</summary>
        public void Render()
        {
            onPreCull?.Invoke(this);
            RenderTexture t = targetTexture;
            if (t == null) return;
            t.Touch();
            if (clearFlags == CameraClearFlags.SolidColor || clearFlags == CameraClearFlags.Skybox)
                for (int i = 0; i < t.pixels.Length; i++) t.pixels[i] = backgroundColor;
        }
    }
}
