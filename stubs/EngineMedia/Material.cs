// Stand-in for UnityEngine's Shader, Material, MaterialPropertyBlock and MaterialGlobalIlluminationFlags:
// shaders are a name and a property list (the built-in ones the code asks for by name, plus any the game registers),
// materials keep the values set on them and read them back. Nothing is compiled or drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly Dictionary<string, (string name, ShaderPropertyType type)[]> known = new Dictionary<string, (string, ShaderPropertyType)[]>();
        static readonly Dictionary<string, Shader> live = new Dictionary<string, Shader>();
        static readonly Dictionary<int, float> globalFloats = new Dictionary<int, float>();
        static readonly Dictionary<int, Texture> globalTextures = new Dictionary<int, Texture>();

        readonly List<KeyValuePair<string, ShaderPropertyType>> props = new List<KeyValuePair<string, ShaderPropertyType>>();

        static Shader()
        {
            const ShaderPropertyType C = ShaderPropertyType.Color, F = ShaderPropertyType.Float, R = ShaderPropertyType.Range,
                T = ShaderPropertyType.Texture;
            Define("Sprites/Default", ("_MainTex", T), ("_Color", C), ("_RendererColor", C), ("_Flip", ShaderPropertyType.Vector),
                ("_AlphaTex", T), ("_EnableExternalAlpha", F));
            Define("Standard", ("_Color", C), ("_MainTex", T), ("_Cutoff", R), ("_Glossiness", R), ("_GlossMapScale", R),
                ("_SmoothnessTextureChannel", F), ("_Metallic", R), ("_MetallicGlossMap", T), ("_SpecularHighlights", F),
                ("_GlossyReflections", F), ("_BumpScale", F), ("_BumpMap", T), ("_Parallax", R), ("_ParallaxMap", T),
                ("_OcclusionStrength", R), ("_OcclusionMap", T), ("_EmissionColor", C), ("_EmissionMap", T),
                ("_DetailMask", T), ("_DetailAlbedoMap", T), ("_DetailNormalMapScale", F), ("_DetailNormalMap", T),
                ("_UVSec", F), ("_Mode", F), ("_SrcBlend", F), ("_DstBlend", F), ("_ZWrite", F));
            Define("UI/Default", ("_MainTex", T), ("_Color", C), ("_StencilComp", F), ("_Stencil", F), ("_StencilOp", F),
                ("_StencilWriteMask", F), ("_StencilReadMask", F), ("_ColorMask", F), ("_UseUIAlphaClip", F));
            Define("GUI/Text Shader", ("_MainTex", T), ("_Color", C));
        }

        Shader(string name) { this.name = name; }

        /// <summary>Host API: makes a shader findable by name with these properties (the game's own shaders).</summary>
        public static Shader Define(string name, params (string name, ShaderPropertyType type)[] properties)
        {
            known[name] = properties;
            live.Remove(name);
            return Find(name);
        }

        /// <summary>The shader of that name, made from its definition (again, after the host destroyed every object).</summary>
        public static Shader Find(string name)
        {
            // Only names registered through Define are found here, so any other built-in shader
            // name gives null, whereas Unity finds every shader included in the build.
            if (name == null || !known.ContainsKey(name)) return null;
            Shader s;
            if (live.TryGetValue(name, out s) && s != null) return s;
            s = new Shader(name);
            foreach (var p in known[name]) s.props.Add(new KeyValuePair<string, ShaderPropertyType>(p.name, p.type));
            live[name] = s;
            return s;
        }

        public static int PropertyToID(string name)
        {
            int id;
            if (!ids.TryGetValue(name, out id)) { id = ids.Count + 1; ids[name] = id; }
            return id;
        }

        internal static string NameOf(int nameID)
        {
            foreach (var kv in ids) if (kv.Value == nameID) return kv.Key;
            return null;
        }

        public int GetPropertyCount() { return props.Count; }
        public string GetPropertyName(int propertyIndex) { return props[propertyIndex].Key; }
        public ShaderPropertyType GetPropertyType(int propertyIndex) { return props[propertyIndex].Value; }
        public int FindPropertyIndex(string propertyName) { return props.FindIndex(p => p.Key == propertyName); }

        public string GetPropertyTextureDefaultName(int propertyIndex)
        {
            if (props[propertyIndex].Value != ShaderPropertyType.Texture) throw new ArgumentException("Property is not a texture");
            // Unity returns the default texture the shader itself declares; this stub answers bump
            // only for _BumpMap and white for everything else, so Standard's _DetailNormalMap,
            // declared as bump in Unity, reads white here.
            return props[propertyIndex].Key == "_BumpMap" ? "bump" : "white";
        }

        internal bool Declares(string propertyName) { return props.Any(p => p.Key == propertyName); }

        internal IEnumerable<string> TextureProperties()
        {
            return props.Where(p => p.Value == ShaderPropertyType.Texture).Select(p => p.Key);
        }

        public static void SetGlobalFloat(int nameID, float value) { globalFloats[nameID] = value; }
        public static void SetGlobalFloat(string name, float value) { SetGlobalFloat(PropertyToID(name), value); }
        public static float GetGlobalFloat(int nameID) { float v; return globalFloats.TryGetValue(nameID, out v) ? v : 0f; }
        public static float GetGlobalFloat(string name) { return GetGlobalFloat(PropertyToID(name)); }
        public static void SetGlobalTexture(int nameID, Texture value) { globalTextures[nameID] = value; }
        public static void SetGlobalTexture(string name, Texture value) { SetGlobalTexture(PropertyToID(name), value); }
        public static Texture GetGlobalTexture(int nameID) { Texture v; return globalTextures.TryGetValue(nameID, out v) ? v : null; }
        public static Texture GetGlobalTexture(string name) { return GetGlobalTexture(PropertyToID(name)); }
    }

    public enum MaterialGlobalIlluminationFlags
    {
        None = 0,
        RealtimeEmissive = 1,
        BakedEmissive = 2,
        EmissiveIsBlack = 4,
        AnyEmissive = 3,
    }

    /// <summary>Values set by id: floats (ints too), vectors (colours too) and textures.</summary>
    internal class PropertyValues
    {
        internal readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        internal readonly Dictionary<int, Vector4> vectors = new Dictionary<int, Vector4>();
        internal readonly Dictionary<int, Texture> textures = new Dictionary<int, Texture>();

        internal void CopyFrom(PropertyValues o)
        {
            foreach (var kv in o.floats) floats[kv.Key] = kv.Value;
            foreach (var kv in o.vectors) vectors[kv.Key] = kv.Value;
            foreach (var kv in o.textures) textures[kv.Key] = kv.Value;
        }

        internal static Vector4 V(Color c) { return new Vector4(c.r, c.g, c.b, c.a); }
        internal static Color C(Vector4 v) { return new Color(v.x, v.y, v.z, v.w); }
    }

    public class Material : Object
    {
        static readonly int MainTex = Shader.PropertyToID("_MainTex"), ColorId = Shader.PropertyToID("_Color"),
            MainTexST = Shader.PropertyToID("_MainTex_ST");

        internal readonly PropertyValues values = new PropertyValues();
        readonly HashSet<string> keywords = new HashSet<string>();
        readonly Dictionary<string, string> tags = new Dictionary<string, string>();
        Shader shaderValue;
        int queue = -1;

        public Material(Shader shader)
        {
            if (shader == null) throw new ArgumentNullException(nameof(shader), "Material needs a shader");
            shaderValue = shader;
            name = "";
        }

        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            name = source.name;
            shaderValue = source.shaderValue;
            values.CopyFrom(source.values);
            keywords.UnionWith(source.keywords);
            foreach (var kv in source.tags) tags[kv.Key] = kv.Value;
            queue = source.queue;
            globalIlluminationFlags = source.globalIlluminationFlags;
        }

        protected override Object CloneObject() { return new Material(this); }

        public Shader shader { get { return shaderValue; } set { shaderValue = value; } }

        public Color color { get { return GetColor(ColorId); } set { SetColor(ColorId, value); } }

        public Texture mainTexture { get { return GetTexture(MainTex); } set { SetTexture(MainTex, value); } }

        public Vector2 mainTextureScale { get { return GetTextureScale("_MainTex"); } set { SetTextureScale("_MainTex", value); } }

        public Vector2 mainTextureOffset { get { return GetTextureOffset("_MainTex"); } set { SetTextureOffset("_MainTex", value); } }

        /// <summary>The queue set on the material, else the shader's (Geometry, 2000; Transparent, 3000 for sprites/UI).</summary>
        public int renderQueue
        {
            get
            {
                if (queue >= 0) return queue;
                string n = shaderValue != null ? shaderValue.name : "";
                // Unity takes an unset queue from the shader's own Queue tag; here only the name
                // prefix decides, so a shader registered through Define under any other name reads
                // 2000 even if it is meant to be transparent.
                return n.StartsWith("Sprites/") || n.StartsWith("UI/") || n.StartsWith("GUI/") ? 3000 : 2000;
            }
            set { queue = value; }
        }

        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;

        public bool HasProperty(string name)
        {
            return shaderValue != null && shaderValue.Declares(name);
        }

        public bool HasProperty(int nameID)
        {
            return shaderValue != null && shaderValue.Declares(Shader.NameOf(nameID));
        }

        public void SetFloat(string name, float value) { SetFloat(Shader.PropertyToID(name), value); }
        public void SetFloat(int nameID, float value) { values.floats[nameID] = value; }
        public float GetFloat(string name) { return GetFloat(Shader.PropertyToID(name)); }
        /// <summary>
        /// An unset float reads 0 here, whereas Unity returns the default the shader declares, for
        /// example 1 for Standard's _BumpScale.
        /// </summary>
        public float GetFloat(int nameID) { float v; return values.floats.TryGetValue(nameID, out v) ? v : 0f; }
        public void SetInt(string name, int value) { SetFloat(name, value); }
        public void SetInt(int nameID, int value) { SetFloat(nameID, value); }
        public int GetInt(string name) { return (int)GetFloat(name); }

        public void SetColor(string name, Color value) { SetColor(Shader.PropertyToID(name), value); }
        public void SetColor(int nameID, Color value) { values.vectors[nameID] = PropertyValues.V(value); }
        public Color GetColor(string name) { return GetColor(Shader.PropertyToID(name)); }

        /// <summary>
        /// The white fallback applies to every declared colour in this stub, so Standard's
        /// _EmissionColor reads white when unset, while Unity gives its declared default of black.
        /// </summary>
        public Color GetColor(int nameID)
        {
            Vector4 v;
            if (values.vectors.TryGetValue(nameID, out v)) return PropertyValues.C(v);
            // A colour the shader declares and nobody set is white, as the engine's defaults mostly are.
            return HasProperty(nameID) ? new Color(1, 1, 1, 1) : new Color(0, 0, 0, 0);
        }

        public void SetVector(string name, Vector4 value) { values.vectors[Shader.PropertyToID(name)] = value; }
        public Vector4 GetVector(string name) { Vector4 v; return values.vectors.TryGetValue(Shader.PropertyToID(name), out v) ? v : new Vector4(0, 0, 0, 0); }

        public void SetTexture(string name, Texture value) { SetTexture(Shader.PropertyToID(name), value); }
        public void SetTexture(int nameID, Texture value) { values.textures[nameID] = value; }
        public Texture GetTexture(string name) { return GetTexture(Shader.PropertyToID(name)); }
        public Texture GetTexture(int nameID) { Texture t; return values.textures.TryGetValue(nameID, out t) ? t : null; }

        Vector4 ST(string name)
        {
            Vector4 v;
            return values.vectors.TryGetValue(Shader.PropertyToID(name + "_ST"), out v) ? v : new Vector4(1, 1, 0, 0);
        }

        public void SetTextureScale(string name, Vector2 value)
        {
            Vector4 st = ST(name);
            values.vectors[Shader.PropertyToID(name + "_ST")] = new Vector4(value.x, value.y, st.z, st.w);
        }

        public void SetTextureOffset(string name, Vector2 value)
        {
            Vector4 st = ST(name);
            values.vectors[Shader.PropertyToID(name + "_ST")] = new Vector4(st.x, st.y, value.x, value.y);
        }

        Vector2 GetTextureScale(string name) { Vector4 st = ST(name); return new Vector2(st.x, st.y); }
        Vector2 GetTextureOffset(string name) { Vector4 st = ST(name); return new Vector2(st.z, st.w); }

        public string[] GetTexturePropertyNames()
        {
            return shaderValue != null ? shaderValue.TextureProperties().ToArray() : new string[0];
        }

        public void EnableKeyword(string keyword) { keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { keywords.Remove(keyword); }

        public void SetOverrideTag(string tag, string val) { tags[tag] = val; }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly PropertyValues values = new PropertyValues();

        public void Clear()
        {
            values.floats.Clear();
            values.vectors.Clear();
            values.textures.Clear();
        }

        public void SetColor(string name, Color value) { values.vectors[Shader.PropertyToID(name)] = PropertyValues.V(value); }
        public void SetColor(int nameID, Color value) { values.vectors[nameID] = PropertyValues.V(value); }
        public void SetTexture(string name, Texture value) { values.textures[Shader.PropertyToID(name)] = value; }
        public void SetTexture(int nameID, Texture value) { values.textures[nameID] = value; }
    }
}
