// Stand-in for the Unity engine (assembly UnityEngine), not Unity itself: shaders, materials and a
// drawing model that is no renderer. Every texture and target is one colour, and drawing works out
// the colour that a material gives over the whole target.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        // Unity's placeholder for a shader that could not be found.
        internal static readonly Shader Error = new Shader { name = "Hidden/InternalErrorShader" };

        internal readonly HashSet<GraphicsDeviceType> apis = new HashSet<GraphicsDeviceType>();
        // Property defaults by name: a float, a Color, or null for a texture.
        internal readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        internal readonly HashSet<string> keywords = new HashSet<string>();
        internal readonly List<(string name, string lightMode)> passes = new List<(string, string)>();
        // Source and destination factor, each a name or a [_Property]; null draws opaque.
        internal string[] blend;
        internal int queue = 2000;

        // The stand-in's device runs every shader; one with no code for the graphics API in use
        // draws magenta instead.
        public bool isSupported => true;

        public LocalKeywordSpace keywordSpace => new LocalKeywordSpace(keywords);

        public ShaderTagId FindPassTagValue(int passIndex, ShaderTagId tagName) =>
            new ShaderTagId(tagName.name == "LightMode" ? passes[passIndex].lightMode : null);
    }

    public class Material : Object
    {
        // Values are kept by name across shader changes; the shader says which properties there are.
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        HashSet<string> keywords = new HashSet<string>();
        int queue = -1;

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            CopyPropertiesFromMaterial(source);
        }

        public Shader shader { get; set; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public int renderQueue { get => queue >= 0 ? queue : shader.queue; set => queue = value; }
        public string[] shaderKeywords { get => keywords.ToArray(); set => keywords = new HashSet<string>(value); }
        public int passCount => shader.passes.Count;

        public bool HasProperty(string property) => shader.properties.ContainsKey(property);
        public float GetFloat(string property) => Value(property) is float f ? f : 0f;
        public Color GetColor(string property) => Value(property) is Color c ? c : new Color();
        public Texture GetTexture(string property) => Value(property) as Texture;
        public void SetFloat(string property, float value) => values[property] = value;
        public void SetColor(string property, Color value) => values[property] = value;
        public void SetTexture(string property, Texture value) => values[property] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public string[] GetTexturePropertyNames() => shader.properties.Where(p => p.Value == null).Select(p => p.Key).ToArray();
        public string GetPassName(int pass) => shader.passes[pass].name;
        public bool SetPass(int pass) => Graphics.Use(this, pass);

        public void CopyPropertiesFromMaterial(Material mat)
        {
            foreach (var value in mat.values) values[value.Key] = value.Value;
            keywords = new HashSet<string>(mat.keywords);
            queue = mat.queue;
        }

        object Value(string property) =>
            values.TryGetValue(property, out var value) || shader.properties.TryGetValue(property, out value) ? value : null;
    }

    public class Texture : Object
    {
        internal Color color = Color.white;
    }

    public class Texture2D : Texture
    {
        static Texture2D white;

        /// <summary>
        /// This stub ignores every argument and keeps only one colour, while Unity's constructor
        /// makes a texture of the given size, format and mip chain.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { }

        public static Texture2D whiteTexture => white ??= new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "white" };

        // The texture takes the mean of the pixels.
        public void SetPixels(Color[] colors) =>
            color = new Color(colors.Average(c => c.r), colors.Average(c => c.g), colors.Average(c => c.b), colors.Average(c => c.a));

        /// <summary>
        /// Empty in this stub, since the colour is already set; Unity's Apply uploads changed
        /// pixels to the GPU.
        /// </summary>
        public void Apply() { }
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps) => color = RenderTexture.active.color;
        public Color GetPixel(int x, int y) => color;
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { color = Color.clear; }
        public static RenderTexture active { get; set; }
    }

    public enum TextureFormat { RGBA32 }

    public enum RenderTextureFormat { ARGB32 }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; }
        public Vector2[] uv { get; set; }
        public Vector3[] normals { get; set; }
        public Vector4[] tangents { get; set; }
        public Color[] colors { get; set; }
        public int[] triangles { get; set; }
    }

    public static class Graphics
    {
        // BlendMode numbers of the factors that the stand-in draws with.
        static readonly Dictionary<string, int> Factors = new Dictionary<string, int>
        {
            ["Zero"] = 0, ["One"] = 1, ["SrcAlpha"] = 5, ["OneMinusSrcAlpha"] = 10,
        };

        static Material current;

        internal static bool Use(Material material, int pass)
        {
            current = pass >= 0 && pass < material.passCount ? material : null;
            return current != null;
        }

        /// <summary>
        /// This stub ignores the mesh and the matrix and draws over the whole active target, while
        /// Unity draws the mesh's triangles where the matrix puts them.
        /// </summary>
        public static void DrawMeshNow(Mesh mesh, Matrix4x4 matrix) => Draw(current, current.GetTexture("_MainTex"), RenderTexture.active);

        /// <summary>
        /// This stub ignores the pass and draws only as one blend, while Unity uses the given pass,
        /// or every pass when it is -1.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass)
        {
            RenderTexture.active = dest;
            Draw(mat, source, dest);
        }

        // _Color (white without one) times the texture times _TintColor where the shader has one,
        // blended over the target with the shader's factors; magenta with no code for this API.
        static void Draw(Material mat, Texture main, RenderTexture target)
        {
            var shader = mat.shader;
            if (!shader.apis.Contains(SystemInfo.graphicsDeviceType)) { target.color = new Color(1f, 0f, 1f, 1f); return; }
            var c = (mat.HasProperty("_Color") ? mat.color : Color.white) * (main != null ? main.color : Color.white);
            if (mat.HasProperty("_TintColor")) c = c * mat.GetColor("_TintColor");
            if (shader.blend == null) { target.color = c; return; }
            float s = Factor(mat, shader.blend[0], c), d = Factor(mat, shader.blend[1], c);
            var t = target.color;
            target.color = new Color(Math.Clamp(c.r * s + t.r * d, 0f, 1f), Math.Clamp(c.g * s + t.g * d, 0f, 1f),
                                     Math.Clamp(c.b * s + t.b * d, 0f, 1f), Math.Clamp(c.a * s + t.a * d, 0f, 1f));
        }

        static float Factor(Material mat, string factor, Color source)
        {
            int f = factor.StartsWith("[") ? Mathf.RoundToInt(mat.GetFloat(factor.Trim('[', ']'))) : Factors[factor];
            return f switch
            {
                0 => 0f,
                1 => 1f,
                5 => source.a,
                10 => 1f - source.a,
                _ => throw new NotSupportedException("The stand-in does not draw with blend factor " + f),
            };
        }
    }

    public static class GL
    {
        /// <summary>
        /// This stub ignores clearDepth, as it keeps no depth, while Unity also clears the depth
        /// buffer when it is true.
        /// </summary>
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor)
        {
            if (clearColor) RenderTexture.active.color = backgroundColor;
        }

        /// <summary>
        /// These three are empty in this stub, while Unity saves, sets to orthographic and restores
        /// the matrices.
        /// </summary>
        public static void PushMatrix() { }
        public static void LoadOrtho() { }
        public static void PopMatrix() { }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11, OpenGLCore, Metal, Direct3D12, Vulkan }

    public struct LocalKeywordSpace
    {
        readonly HashSet<string> keywords;
        internal LocalKeywordSpace(HashSet<string> keywords) { this.keywords = keywords; }
        public LocalKeyword FindKeyword(string name) => new LocalKeyword { isValid = keywords.Contains(name) };
    }

    public struct LocalKeyword
    {
        public bool isValid { get; internal set; }
    }

    public struct ShaderTagId
    {
        public ShaderTagId(string name) { this.name = name; }
        public string name { get; }
    }
}
