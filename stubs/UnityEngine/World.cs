// A plain stand-in for the Unity engine: the 3D world — cameras, ray picking against box colliders, meshes, renderers, materials, text meshes, lights and render settings.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine.Rendering;
using UnityEngine.StandIn;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
}

namespace UnityEngine
{
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum ShadowQuality { Disable = 0, HardOnly = 1, All = 2 }
    public enum TextAlignment { Left = 0, Center = 1, Right = 2 }

    public partial class GameObject
    {
        static Material defaultMaterial;

        // A primitive gets a plain box (or flat) mesh of the primitive's size, a renderer with the default
        // material and a box collider around the mesh (Unity gives spheres and capsules rounder colliders).
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var mesh = Mesh.Primitive(type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            if (!defaultMaterial) defaultMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            go.AddComponent<MeshRenderer>().sharedMaterial = defaultMaterial;
            go.AddComponent<BoxCollider>().size = mesh.bounds.size;
            return go;
        }
    }

    public sealed class Camera : Behaviour
    {
        float? fixedAspect;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5;
        public float fieldOfView { get; set; } = 60;
        public float nearClipPlane { get; set; } = .3f;
        public float farClipPlane { get; set; } = 1000;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(.19f, .3f, .47f, 0);
        public int cullingMask { get; set; } = -1;
        public bool allowHDR { get; set; } = true;
        public RenderTexture targetTexture { get; set; }
        // Width over height: the target texture's or the screen's, unless set.
        public float aspect
        {
            get => fixedAspect ?? (targetTexture ? (float)targetTexture.width / Mathf.Max(1, targetTexture.height) : (float)Screen.width / Mathf.Max(1, Screen.height));
            set => fixedAspect = value;
        }

        // Half the view's height (and width) at distance 1 along forward, or in world units when orthographic.
        Vector2 HalfView(float depth)
        {
            float h = orthographic ? orthographicSize : depth * (float)Math.Tan(fieldOfView * .5f * Mathf.Deg2Rad);
            return new Vector2(h * aspect, h);
        }

        public Ray ViewportPointToRay(Vector3 position)
        {
            var t = transform; var half = HalfView(1);
            var offset = t.right * ((position.x * 2 - 1) * half.x) + t.up * ((position.y * 2 - 1) * half.y);
            if (orthographic) return new Ray(t.position + offset + t.forward * nearClipPlane, t.forward);
            var direction = (t.forward + offset).normalized;
            return new Ray(t.position + direction * (nearClipPlane / Vector3.Dot(direction, t.forward)), direction);
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var t = transform; var d = position - t.position;
            float z = Vector3.Dot(d, t.forward); var half = HalfView(z);
            return new Vector3(Vector3.Dot(d, t.right) / half.x * .5f + .5f, Vector3.Dot(d, t.up) / half.y * .5f + .5f, z);
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        public Transform transform => collider ? collider.transform : null;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;

        // The nearest enabled box collider of an active object on a layer in layerMask that the ray enters within maxDistance.
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
        {
            hitInfo = default; bool found = false;
            foreach (var g in Engine.GameObjects)
            {
                if (!g || !g.activeInHierarchy || (layerMask & (1 << g.layer)) == 0) continue;
                foreach (var box in g.GetComponents<BoxCollider>())
                    if (box.enabled && box.Enter(ray, out float distance) && distance <= maxDistance)
                    {
                        maxDistance = distance; found = true;
                        hitInfo = new RaycastHit { point = ray.GetPoint(distance), distance = distance, collider = box };
                    }
            }
            return found;
        }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        // Slab test in the collider's local space, where the ray's parameter is still the world distance.
        // A ray that starts inside the box does not hit it, as in Unity.
        internal bool Enter(Ray ray, out float distance)
        {
            distance = 0;
            var s = transform.lossyScale;
            if (s.x == 0 || s.y == 0 || s.z == 0) return false;
            Vector3 o = transform.InverseTransformPoint(ray.origin), d = transform.InverseTransformPoint(ray.origin + ray.direction) - o;
            float[] origin = { o.x - center.x, o.y - center.y, o.z - center.z }, dir = { d.x, d.y, d.z }, half = { Mathf.Abs(size.x) * .5f, Mathf.Abs(size.y) * .5f, Mathf.Abs(size.z) * .5f };
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                if (dir[i] == 0) { if (Math.Abs(origin[i]) > half[i]) return false; continue; }
                float a = (-half[i] - origin[i]) / dir[i], b = (half[i] - origin[i]) / dir[i];
                near = Math.Max(near, Math.Min(a, b)); far = Math.Min(far, Math.Max(a, b));
            }
            if (near > far || near < 0) return false;
            distance = near;
            return true;
        }
    }

    public sealed class Mesh : Object
    {
        int[] triangleList = new int[0];
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Color[] colors { get; set; } = new Color[0];
        // Setting the triangles recalculates the bounds, as in Unity.
        public int[] triangles { get => triangleList; set { triangleList = value ?? new int[0]; RecalculateBounds(); } }
        public Bounds bounds { get; set; }
        public int vertexCount => vertices.Length;

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        /// <summary>
        /// Only channel 0 is kept in this stub. Any other channel's UVs are dropped, whereas Unity
        /// stores them in the mesh's further UV sets.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs.ToArray(); }
        /// <summary>
        /// The submesh index is ignored here: the list always replaces the whole triangle list.
        /// Unity writes it to that submesh only.
        /// </summary>
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true)
        {
            triangleList = triangles.ToArray();
            if (calculateBounds) RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }

        // Each vertex gets the normalised sum of the normals of the triangles that use it.
        public void RecalculateNormals()
        {
            var sum = new Vector3[vertices.Length];
            for (int i = 0; i + 2 < triangleList.Length; i += 3)
            {
                int a = triangleList[i], b = triangleList[i + 1], c = triangleList[i + 2];
                var n = Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]);
                sum[a] += n; sum[b] += n; sum[c] += n;
            }
            for (int i = 0; i < sum.Length; i++) sum[i] = sum[i].normalized;
            normals = sum;
        }

        // A box of the primitive's size (Unity's sphere 1, capsule and cylinder 1x2x1), a quad 1x1 facing -z, a plane 10x10 facing up.
        internal static Mesh Primitive(PrimitiveType type)
        {
            var mesh = new Mesh { name = type.ToString() };
            if (type == PrimitiveType.Quad || type == PrimitiveType.Plane)
            {
                float h = type == PrimitiveType.Quad ? .5f : 5;
                mesh.vertices = type == PrimitiveType.Quad
                    ? new[] { new Vector3(-h, -h, 0), new Vector3(h, -h, 0), new Vector3(-h, h, 0), new Vector3(h, h, 0) }
                    : new[] { new Vector3(-h, 0, -h), new Vector3(h, 0, -h), new Vector3(-h, 0, h), new Vector3(h, 0, h) };
                mesh.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
                mesh.triangles = new[] { 0, 3, 1, 3, 0, 2 };
            }
            else
            {
                float y = type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder ? 1 : .5f;
                // The eight shared corners give each corner one averaged, diagonal normal and the
                // box no UVs. Unity's cube has 24 vertices, so each face has flat normals and its
                // own UVs.
                var corners = new Vector3[8];
                for (int i = 0; i < 8; i++) corners[i] = new Vector3((i & 1) == 0 ? -.5f : .5f, (i & 2) == 0 ? -y : y, (i & 4) == 0 ? -.5f : .5f);
                mesh.vertices = corners;
                mesh.triangles = new[] { 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3 };
            }
            mesh.RecalculateNormals();
            return mesh;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Reading mesh here gives the shared mesh itself. Unity's mesh getter instead gives this
        /// filter its own copy of the shared mesh.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Renderer : Component
    {
        Material[] shared = new Material[0];
        readonly HashSet<Material> instances = new HashSet<Material>();
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial { get => shared.Length > 0 ? shared[0] : null; set => shared = new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])shared.Clone(); set => shared = value ?? new Material[0]; }
        // As in Unity, reading material (or materials) gives this renderer its own copy of a shared material.
        public Material material
        {
            get { var m = materials; return m.Length > 0 ? m[0] : null; }
            set { sharedMaterial = value; instances.Add(value); }
        }
        public Material[] materials
        {
            get
            {
                for (int i = 0; i < shared.Length; i++)
                    if (shared[i] && !instances.Contains(shared[i])) { shared[i] = new Material(shared[i]) { name = shared[i].name + " (Instance)" }; instances.Add(shared[i]); }
                return (Material[])shared.Clone();
            }
            set { shared = value ?? new Material[0]; instances.UnionWith(shared); }
        }

        // From the object's TextMesh when it has one, else from its MeshFilter's mesh.
        public Bounds localBounds
        {
            get
            {
                var text = GetComponent<TextMesh>();
                if (text) return text.Measure();
                var filter = GetComponent<MeshFilter>();
                return filter && filter.sharedMesh ? filter.sharedMesh.bounds : default;
            }
        }

        // The local bounds' corners carried through the transform, as an axis-aligned box in world space.
        public Bounds bounds
        {
            get
            {
                var local = localBounds; var b = new Bounds(transform.TransformPoint(local.min), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    Vector3 lo = local.min, hi = local.max;
                    b.Encapsulate(transform.TransformPoint(new Vector3((i & 1) == 0 ? lo.x : hi.x, (i & 2) == 0 ? lo.y : hi.y, (i & 4) == 0 ? lo.z : hi.z)));
                }
                return b;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class Material : Object
    {
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            name = source.name; shader = source.shader; enableInstancing = source.enableInstancing; renderQueue = source.renderQueue; mainTextureScale = source.mainTextureScale;
            foreach (var p in source.floats) floats[p.Key] = p.Value;
            foreach (var p in source.colors) colors[p.Key] = p.Value;
            foreach (var p in source.textures) textures[p.Key] = p.Value;
        }

        public Shader shader { get; set; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get; set; } = Vector2.one;
        public bool enableInstancing { get; set; }
        public int renderQueue { get; set; } = 2000;

        public void SetFloat(string name, float value) => floats[name] = value;
        public float GetFloat(string name) => floats.TryGetValue(name, out var v) ? v : 0;
        public void SetColor(string name, Color value) => colors[name] = value;
        public Color GetColor(string name) => colors.TryGetValue(name, out var v) ? v : name == "_Color" ? Color.white : Color.clear;
        public void SetTexture(string name, Texture value) => textures[name] = value;
        public Texture GetTexture(string name) => textures.TryGetValue(name, out var v) ? v : null;
    }

    public sealed class Shader : Object
    {
        // Every name is found: the stand-in has no shader list to miss.
        public static Shader Find(string name) => new Shader { name = name };
    }

    [RequireComponent(typeof(MeshRenderer))]
    public sealed class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public float characterSize { get; set; } = 1;
        public float lineSpacing { get; set; } = 1;
        public TextAnchor anchor { get; set; } = TextAnchor.UpperLeft;
        public TextAlignment alignment { get; set; } = TextAlignment.Left;
        public Color color { get; set; } = Color.white;

        // A plain measure: a line is fontSize / 10 units high (13 when fontSize is 0) times characterSize,
        // a character half that wide; the anchor places the box around the origin.
        internal Bounds Measure()
        {
            var lines = (text ?? "").Split('\n'); int longest = 0;
            foreach (var l in lines) longest = Math.Max(longest, l.Length);
            float line = (fontSize > 0 ? fontSize : 13) * .1f * characterSize;
            float w = longest * line * .5f, h = line * (1 + (lines.Length - 1) * lineSpacing);
            int a = (int)anchor;
            return new Bounds(new Vector3((1 - a % 3) * w * .5f, (a / 3 - 1) * h * .5f, 0), new Vector3(w, h, 0));
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1;
        public LightShadows shadows { get; set; }
        public int cullingMask { get; set; } = -1;
    }

    public static class RenderSettings
    {
        public static Color ambientLight { get; set; } = new Color(.212f, .227f, .259f, 1);
    }

    public static class QualitySettings
    {
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static float shadowDistance { get; set; } = 150;
    }

    public static class ColorUtility
    {
        // #RGB, #RGBA, #RRGGBB and #RRGGBBAA (Unity also knows colour names; the scripts use none).
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = default;
            if (string.IsNullOrEmpty(htmlString) || htmlString[0] != '#') return false;
            var hex = htmlString.Substring(1);
            if (hex.Length == 3 || hex.Length == 4)
            {
                var wide = "";
                foreach (var c in hex) wide += new string(c, 2);
                hex = wide;
            }
            if ((hex.Length != 6 && hex.Length != 8) || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v)) return false;
            if (hex.Length == 6) v = (v << 8) | 0xFF;
            color = new Color((v >> 24) / 255f, ((v >> 16) & 0xFF) / 255f, ((v >> 8) & 0xFF) / 255f, (v & 0xFF) / 255f);
            return true;
        }

        public static string ToHtmlStringRGB(Color color) => Byte(color.r) + Byte(color.g) + Byte(color.b);
        static string Byte(float f) => ((int)Math.Round(Mathf.Clamp01(f) * 255)).ToString("X2", CultureInfo.InvariantCulture);
    }
}
