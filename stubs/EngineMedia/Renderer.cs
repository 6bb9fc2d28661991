// Stand-in for UnityEngine's Renderer, MeshRenderer, SkinnedMeshRenderer, SpriteRenderer, LineRenderer and
// TrailRenderer: they keep their materials (with the engine's per-renderer copy on .material), property blocks and
// settings, and their bounds come from the mesh or sprite and the transform. Nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Renderers keep their materials, their property block and their settings. Reading material
    /// copies shared slot 0 once and marks it owned. Bounds come from each subclass's local box,
    /// pushed through the transform.
    /// </summary>
    public class Renderer : Component
    {
        Material[] shared = new Material[0];
        bool[] owned = new bool[0];
        MaterialPropertyBlock block;

        /// <summary>A copy shares the materials without owning them, and has its own property block.</summary>
        protected override Object CloneObject()
        {
            var r = (Renderer)base.CloneObject();
            r.owned = new bool[shared.Length];
            if (block != null) r.SetPropertyBlock(block);
            return r;
        }

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public int lightmapIndex { get; set; } = -1;
        public Vector4 lightmapScaleOffset { get; set; } = new Vector4(1, 1, 0, 0);
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        /// <summary>Seen by a camera: on, in an active object, with its bounds' centre inside an enabled camera's view.</summary>
        public bool isVisible
        {
            get
            {
                // Unity reports whether any camera rendered this renderer in the last frame,
                // shadow passes included. Here only the bounds' centre is tested against each
                // camera's viewport, so a renderer whose centre lies off-screen reads as not
                // visible even when part of it is in view.
                if (!enabled || !gameObject.activeInHierarchy) return false;
                foreach (Camera c in Camera.allCameras)
                {
                    Vector3 v = c.WorldToViewportPoint(bounds.center);
                    if (v.z > 0f && v.x >= 0f && v.x <= 1f && v.y >= 0f && v.y <= 1f) return true;
                }
                return false;
            }
        }

        public Material sharedMaterial
        {
            get { return shared.Length > 0 ? shared[0] : null; }
            set
            {
                if (shared.Length == 0) { shared = new Material[1]; owned = new bool[1]; }
                shared[0] = value;
                owned[0] = false;
            }
        }

        public void GetSharedMaterials(List<Material> m)
        {
            m.Clear();
            m.AddRange(shared);
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])shared.Clone(); }
            set
            {
                shared = value != null ? (Material[])value.Clone() : new Material[0];
                owned = new bool[shared.Length];
            }
        }

        /// <summary>The first material, copied for this renderer on first use as the engine does.</summary>
        public Material material
        {
            get { return Own(0); }
            set { sharedMaterial = value; }
        }

        Material Own(int i)
        {
            if (i >= shared.Length) return null;
            if (shared[i] != null && !owned[i])
            {
                shared[i] = new Material(shared[i]) { name = shared[i].name + " (Instance)" };
                owned[i] = true;
            }
            return shared[i];
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { block = null; return; }
            block = new MaterialPropertyBlock();
            block.values.CopyFrom(properties.values);
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.Clear();
            if (block != null) dest.values.CopyFrom(block.values);
        }

        /// <summary>The local bounds this renderer draws (none by default).</summary>
        internal virtual Bounds? LocalBounds() { return null; }

        public Bounds bounds { get { return WorldBounds(); } }

        /// <summary>World-space box around the local bounds' eight corners through the transform.</summary>
        internal virtual Bounds WorldBounds()
        {
            Bounds? local = LocalBounds();
            if (local == null) return new Bounds(transform.position, Vector3.zero);
            Vector3 c = local.Value.center, e = local.Value.extents;
            var b = new Bounds(transform.TransformPoint(c - e), Vector3.zero);
            for (int i = 1; i < 8; i++)
                b.Encapsulate(transform.TransformPoint(c + new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z)));
            return b;
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds? LocalBounds()
        {
            var f = GetComponent<MeshFilter>();
            return f != null && f.sharedMesh != null ? f.sharedMesh.bounds : (Bounds?)null;
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];

        internal override Bounds? LocalBounds() { return sharedMesh != null ? sharedMesh.bounds : (Bounds?)null; }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = new Color(1, 1, 1, 1);
        public bool flipX { get; set; }
        public bool flipY { get; set; }

        internal override Bounds? LocalBounds() { return sprite != null ? sprite.bounds : (Bounds?)null; }
    }

    public class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];

        public int positionCount
        {
            get { return points.Length; }
            set
            {
                var r = new Vector3[Math.Max(0, value)];
                Array.Copy(points, r, Math.Min(points.Length, r.Length));
                points = r;
            }
        }

        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = new Color(1, 1, 1, 1);
        public Color endColor { get; set; } = new Color(1, 1, 1, 1);
        public bool useWorldSpace { get; set; } = true;

        public void SetPosition(int index, Vector3 position) { points[index] = position; }
        public Vector3 GetPosition(int index) { return points[index]; }

        internal override Bounds? LocalBounds()
        {
            if (points.Length == 0) return null;
            var b = new Bounds(points[0], Vector3.zero);
            foreach (var p in points) b.Encapsulate(p);
            return b;
        }

        /// <summary>World-space points are boxed as they are; local ones go through the transform.</summary>
        internal override Bounds WorldBounds()
        {
            return useWorldSpace && points.Length > 0 ? LocalBounds().Value : base.WorldBounds();
        }
    }

    public class TrailRenderer : Renderer
    {
    }
}
