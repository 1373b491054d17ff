// A plain stand-in of Unity's cameras, renderers, meshes, materials and shaders (UnityEngine,
// UnityEngine.Rendering). Nothing is drawn: each keeps what is set on it.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        /// <summary>The first enabled camera on an active object, or null.</summary>
        public static Camera main => Resources.FindObjectsOfTypeAll<Camera>().FirstOrDefault(c => c.enabled && c.gameObject.activeInHierarchy);
        public int cullingMask { get; set; } = ~0;
    }

    public class Renderer : Component
    {
        internal readonly MaterialPropertyBlock properties = new MaterialPropertyBlock();
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public Bounds bounds { get; set; }
        /// <summary>Nothing is drawn, so no renderer is ever seen by a camera.</summary>
        public bool isVisible => false;

        public void SetPropertyBlock(MaterialPropertyBlock block)
        {
            properties.Clear();
            foreach (KeyValuePair<string, Color> pair in block.colors) properties.SetColor(pair.Key, pair.Value);
        }
    }

    public sealed class MeshRenderer : Renderer { }
    public sealed class SkinnedMeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class Mesh : Object
    {
        private Vector3[] vertices = new Vector3[0], normals = new Vector3[0];
        private int[] triangles = new int[0];
        private Bounds bounds;
        public Vector2[] uv { get; set; } = new Vector2[0];

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs.ToArray(); }
        public void SetTriangles(List<int> inTriangles, int submesh) => triangles = inTriangles.ToArray();

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = new Bounds(); return; }
            Vector3 lo = vertices.Aggregate(Vector3.Min), hi = vertices.Aggregate(Vector3.Max);
            bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        public void Clear() => colors.Clear();
        public void SetColor(string name, Color value) => colors[name] = value;
    }

    public sealed class Shader : Object
    {
        /// <summary>The few built-in shaders this stand-in knows, with the properties each declares.</summary>
        private static readonly Dictionary<string, string[]> BuiltIn = new Dictionary<string, string[]>
        {
            { "Sprites/Default", new[] { "_Color", "_MainTex" } },
            { "Standard", new[] { "_Color", "_MainTex", "_Glossiness", "_Metallic" } },
            { "Unlit/Color", new[] { "_Color" } },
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
