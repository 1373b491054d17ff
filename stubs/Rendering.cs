// A plain stand-in of Unity's cameras, renderers, meshes, materials and shaders (UnityEngine,
// UnityEngine.Rendering). Nothing is drawn: each keeps what is set on it.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Property checks rest on a two-entry shader table, and renderers keep only the colours of a
    /// property block.
    /// </summary>
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        /// <summary>The first enabled camera on an active object, or null.</summary>
        public static Camera main => Resources.FindObjectsOfTypeAll<Camera>().FirstOrDefault(c => c.gameObject.activeInHierarchy);
        /// <summary>
        /// Read-only here and fixed at every layer, while in Unity it can be set.
        /// </summary>
        public int cullingMask { get; } = ~0;
    }

    public class Renderer : Component
    {
        internal readonly MaterialPropertyBlock properties = new MaterialPropertyBlock();
        /// <summary>
        /// Always true and read-only here, while Unity lets a renderer be switched off.
        /// </summary>
        public bool enabled { get; } = true;
        public Material sharedMaterial { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public Bounds bounds { get; }
        /// <summary>Nothing is drawn, so no renderer is ever seen by a camera.</summary>
        public bool isVisible => false;

        public void SetPropertyBlock(MaterialPropertyBlock block)
        {
            properties.Clear();
            // Only colours are copied, while Unity's blocks also hold floats, vectors and
            // textures.
            foreach (KeyValuePair<string, Color> pair in block.colors) properties.SetColor(pair.Key, pair.Value);
        }
    }

    public sealed class MeshRenderer : Renderer { }
    public sealed class SkinnedMeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    /// <summary>Nothing is drawn, so the geometry handed to a mesh is not kept.</summary>
    public sealed class Mesh : Object
    {
        public Vector2[] uv { set { } }
        public void SetVertices(List<Vector3> inVertices) { }
        public void SetNormals(List<Vector3> inNormals) { }
        public void SetUVs(int channel, List<Vector2> uvs) { }
        public void SetTriangles(List<int> inTriangles, int submesh) { }
        public void RecalculateBounds() { }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        public void Clear() => colors.Clear();
        public void SetColor(string name, Color value) => colors[name] = value;
    }

    public sealed class Shader : Object
    {
        /// <summary>The two built-in shaders this stand-in knows, with those of their properties that the plugin sets.</summary>
        private static readonly Dictionary<string, string[]> BuiltIn = new Dictionary<string, string[]>
        {
            { "Sprites/Default", new[] { "_Color" } },
            { "Standard", new[] { "_Color", "_Metallic" } },
        };
        private static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        internal string[] properties;

        public bool isSupported => true;

        public static Shader Find(string name)
        {
            if (!BuiltIn.TryGetValue(name, out string[] properties)) return null;
            if (!found.TryGetValue(name, out Shader shader)) found[name] = shader = new Shader { name = name, properties = properties };
            return shader;
        }
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            colors = new Dictionary<string, Color>(source.colors);
            floats = new Dictionary<string, float>(source.floats);
        }

        public Shader shader { get; }
        public bool HasProperty(string name) => shader.properties.Contains(name);
        public void SetColor(string name, Color value) => colors[name] = value;
        public void SetFloat(string name, float value) => floats[name] = value;
    }
}
