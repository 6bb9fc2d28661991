// Stand-in for UnityEngine's Mesh, MeshTopology and MeshFilter: a mesh keeps its real vertex, normal, colour and
// uv arrays and its sub-meshes' indices (also when written through SetVertexBufferParams/SetVertexBufferData), and
// RecalculateNormals/RecalculateBounds compute them. Nothing is uploaded or drawn.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Mesh data lives in plain managed arrays that getters and setters copy; SetVertexBufferParams
    /// resizes them by the declared attributes, and SetVertexBufferData decodes each interleaved
    /// struct into them, so data written that way reads back through vertices, normals, colors and
    /// uv.
    /// </summary>
    public enum MeshTopology
    {
        Triangles = 0,
        Quads = 2,
        Lines = 3,
        LineStrip = 4,
        Points = 5,
    }

    public sealed class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        Vector3[] norms = new Vector3[0];
        Color[] cols = new Color[0];
        readonly Vector4[][] uvs = new Vector4[8][];
        readonly List<int[]> subIndices = new List<int[]> { new int[0] };
        readonly List<MeshTopology> subTopology = new List<MeshTopology> { MeshTopology.Triangles };
        VertexAttributeDescriptor[] layout = new VertexAttributeDescriptor[0];

        protected override Object CloneObject() { return Copy(); }

        /// <summary>A deep copy (what Instantiate makes).</summary>
        internal Mesh Copy()
        {
            var m = new Mesh { name = name, indexFormat = indexFormat, bounds = bounds };
            m.verts = (Vector3[])verts.Clone();
            m.norms = (Vector3[])norms.Clone();
            m.cols = (Color[])cols.Clone();
            for (int i = 0; i < uvs.Length; i++) m.uvs[i] = (Vector4[])uvs[i]?.Clone();
            m.subIndices.Clear(); m.subTopology.Clear();
            foreach (var t in subIndices) m.subIndices.Add((int[])t.Clone());
            m.subTopology.AddRange(subTopology);
            m.layout = (VertexAttributeDescriptor[])layout.Clone();
            return m;
        }

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public Bounds bounds { get; set; }
        /// <summary>
        /// Always true in this stub, unlike Unity, where a mesh imported without Read/Write enabled
        /// reports false.
        /// </summary>
        public bool isReadable { get { return true; } }
        public int vertexCount { get { return verts.Length; } }

        public Vector3[] vertices
        {
            get { return (Vector3[])verts.Clone(); }
            set { SetVertices(value); }
        }

        public Vector3[] normals
        {
            get { return (Vector3[])norms.Clone(); }
            set { norms = Checked(value); }
        }

        public Color[] colors
        {
            get { return (Color[])cols.Clone(); }
            set { cols = Checked(value); }
        }

        public Color32[] colors32
        {
            get
            {
                var r = new Color32[cols.Length];
                for (int i = 0; i < r.Length; i++) r[i] = Texture2D.ToColor32(cols[i]);
                return r;
            }
            set
            {
                var r = new Color[value != null ? value.Length : 0];
                for (int i = 0; i < r.Length; i++) r[i] = Texture2D.ToColor(value[i]);
                cols = Checked(r);
            }
        }

        public Vector2[] uv { get { return UV2(0); } set { SetUVs(0, value); } }
        public Vector2[] uv2 { get { return UV2(1); } set { SetUVs(1, value); } }

        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                for (int i = 0; i < subIndices.Count; i++)
                    if (subTopology[i] == MeshTopology.Triangles) all.AddRange(subIndices[i]);
                return all.ToArray();
            }
            set
            {
                subMeshCount = 1;
                SetTriangles(value, 0);
            }
        }

        public int subMeshCount
        {
            get { return subIndices.Count; }
            set
            {
                if (value < 0) throw new ArgumentException("subMeshCount can't be negative");
                while (subIndices.Count > value) { subIndices.RemoveAt(subIndices.Count - 1); subTopology.RemoveAt(subTopology.Count - 1); }
                while (subIndices.Count < value) { subIndices.Add(new int[0]); subTopology.Add(MeshTopology.Triangles); }
            }
        }

        /// <summary>An array for a per-vertex attribute: its length must match the vertex count (or be empty).</summary>
        T[] Checked<T>(T[] value)
        {
            if (value == null) return new T[0];
            if (value.Length != 0 && value.Length != verts.Length)
            {
                Debug.LogError("Mesh.SetAttribute: the array's length (" + value.Length + ") differs from the vertex count (" + verts.Length + ")");
                return new T[0];
            }
            return (T[])value.Clone();
        }

        Vector2[] UV2(int channel)
        {
            var src = uvs[channel];
            if (src == null) return new Vector2[0];
            var r = new Vector2[src.Length];
            for (int i = 0; i < r.Length; i++) r[i] = new Vector2(src[i].x, src[i].y);
            return r;
        }

        public void Clear() { Clear(true); }

        public void Clear(bool keepVertexLayout)
        {
            verts = new Vector3[0];
            norms = new Vector3[0];
            cols = new Color[0];
            for (int i = 0; i < uvs.Length; i++) uvs[i] = null;
            for (int i = 0; i < subIndices.Count; i++) subIndices[i] = new int[0];
            if (!keepVertexLayout) layout = new VertexAttributeDescriptor[0];
            bounds = new Bounds();
        }

        public void MarkDynamic() { }

        public void SetVertices(Vector3[] inVertices)
        {
            verts = inVertices != null ? (Vector3[])inVertices.Clone() : new Vector3[0];
            Fit();
            RecalculateBounds();
        }

        public void SetVertices(List<Vector3> inVertices) { SetVertices(inVertices != null ? inVertices.ToArray() : null); }

        /// <summary>Per-vertex arrays that no longer match the vertex count are dropped, as the engine does.</summary>
        void Fit()
        {
            if (norms.Length != verts.Length) norms = new Vector3[0];
            if (cols.Length != verts.Length) cols = new Color[0];
            for (int i = 0; i < uvs.Length; i++)
                if (uvs[i] != null && uvs[i].Length != verts.Length) uvs[i] = null;
        }

        public void SetNormals(List<Vector3> inNormals) { normals = inNormals != null ? inNormals.ToArray() : null; }
        public void SetColors(List<Color> inColors) { colors = inColors != null ? inColors.ToArray() : null; }

        public void SetUVs(int channel, Vector2[] uvs) { SetUV(channel, uvs, v => new Vector4(v.x, v.y, 0, 0)); }
        public void SetUVs(int channel, List<Vector2> uvs) { SetUVs(channel, uvs != null ? uvs.ToArray() : null); }

        void SetUV<T>(int channel, T[] values, Func<T, Vector4> widen)
        {
            if (channel < 0 || channel > 7) throw new ArgumentException("The uv channel is out of range (0..7)");
            if (values == null || values.Length == 0) { uvs[channel] = null; return; }
            if (values.Length != verts.Length)
            {
                Debug.LogError("Mesh.SetUVs: the array's length (" + values.Length + ") differs from the vertex count (" + verts.Length + ")");
                return;
            }
            var r = new Vector4[values.Length];
            for (int i = 0; i < r.Length; i++) r[i] = widen(values[i]);
            uvs[channel] = r;
        }

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            SetIndices(triangles, MeshTopology.Triangles, submesh, calculateBounds, baseVertex);
        }

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            SetTriangles(triangles != null ? triangles.ToArray() : null, submesh, calculateBounds, baseVertex);
        }

        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            if (submesh < 0 || submesh >= subIndices.Count)
            {
                Debug.LogError("Failed setting triangles. Submesh index is out of bounds.");
                return;
            }
            indices = indices ?? new int[0];
            if (topology == MeshTopology.Triangles && indices.Length % 3 != 0)
            {
                Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
                return;
            }
            var r = new int[indices.Length];
            for (int i = 0; i < r.Length; i++)
            {
                r[i] = indices[i] + baseVertex;
                if (r[i] < 0 || r[i] >= verts.Length)
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices.");
                    return;
                }
            }
            subIndices[submesh] = r;
            subTopology[submesh] = topology;
            if (calculateBounds) RecalculateBounds();
        }

        public void SetIndices(List<int> indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            SetIndices(indices != null ? indices.ToArray() : null, topology, submesh, calculateBounds, baseVertex);
        }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = new Bounds(); return; }
            Vector3 min = verts[0], max = verts[0];
            foreach (var v in verts)
            {
                min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        /// <summary>Each vertex's normal is the normalized sum of its triangles' (area-weighted) face normals.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            for (int s = 0; s < subIndices.Count; s++)
            {
                if (subTopology[s] != MeshTopology.Triangles) continue;
                var t = subIndices[s];
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 a = verts[t[i]], b = verts[t[i + 1]], c = verts[t[i + 2]];
                    Vector3 f = Vector3.Cross(b - a, c - a);
                    n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f;
                }
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            norms = n;
        }

        public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes)
        {
            layout = attributes != null ? (VertexAttributeDescriptor[])attributes.Clone() : new VertexAttributeDescriptor[0];
            verts = Resize(verts, vertexCount, true);
            norms = Resize(norms, vertexCount, Has(VertexAttribute.Normal));
            cols = Resize(cols, vertexCount, Has(VertexAttribute.Color));
            for (int c = 0; c < 8; c++)
                uvs[c] = Has(VertexAttribute.TexCoord0 + c) ? Resize(uvs[c] ?? new Vector4[0], vertexCount, true) : null;
        }

        bool Has(VertexAttribute a)
        {
            foreach (var d in layout) if (d.attribute == a) return true;
            return false;
        }

        static T[] Resize<T>(T[] a, int n, bool keep)
        {
            if (!keep) return new T[0];
            var r = new T[n];
            Array.Copy(a, r, Math.Min(a.Length, n));
            return r;
        }

        public void SetVertexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, int stream = 0,
            MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
            WriteStream(MemoryMarshal.AsBytes(new ReadOnlySpan<T>(data, dataStart, count)), Marshal.SizeOf<T>(), meshBufferStart, count, stream);
        }

        public void SetVertexBufferData<T>(List<T> data, int dataStart, int meshBufferStart, int count, int stream = 0,
            MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
            SetVertexBufferData(data.GetRange(dataStart, count).ToArray(), 0, meshBufferStart, count, stream, flags);
        }

        /// <summary>Unpacks interleaved vertex structs into the mesh's arrays, by the layout's attributes in this stream.</summary>
        void WriteStream(ReadOnlySpan<byte> bytes, int stride, int start, int count, int stream)
        {
            if (start < 0 || start + count > verts.Length)
                throw new ArgumentException("SetVertexBufferData: the range is outside the vertex buffer");
            int offset = 0;
            foreach (var d in layout)
            {
                if (d.stream != stream) continue;
                int size = d.dimension * (d.format == VertexAttributeFormat.Float16 ? 2 : d.format == VertexAttributeFormat.Float32 ? 4 : 1);
                for (int i = 0; i < count; i++)
                {
                    var f = new float[4];
                    for (int k = 0; k < d.dimension; k++)
                        f[k] = Read(bytes, i * stride + offset, k, d.format);
                    int v = start + i;
                    var v4 = new Vector4(f[0], f[1], f[2], f[3]);
                    switch (d.attribute)
                    {
                        case VertexAttribute.Position: verts[v] = new Vector3(f[0], f[1], f[2]); break;
                        case VertexAttribute.Normal: norms[v] = new Vector3(f[0], f[1], f[2]); break;
                        case VertexAttribute.Color: cols[v] = new Color(f[0], f[1], f[2], d.dimension > 3 ? f[3] : 1f); break;
                        default:
                            int c = d.attribute - VertexAttribute.TexCoord0;
                            if (c >= 0 && c < 8) uvs[c][v] = v4;
                            break;
                    }
                }
                offset += size;
            }
        }

        static float Read(ReadOnlySpan<byte> b, int at, int k, VertexAttributeFormat format)
        {
            switch (format)
            {
                case VertexAttributeFormat.Float32: return BitConverter.ToSingle(b.Slice(at + k * 4, 4).ToArray(), 0);
                case VertexAttributeFormat.UNorm8: return b[at + k] / 255f;
                // Only Float32 and UNorm8 are decoded here; Float16 and the other formats that
                // Unity accepts throw NotSupportedException in this stub.
                default: throw new NotSupportedException("vertex format " + format);
            }
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}
