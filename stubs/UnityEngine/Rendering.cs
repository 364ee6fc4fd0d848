// Stand-in for the Unity engine: cameras, meshes, renderers, materials and textures as data. Nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Keeps camera, mesh, renderer, material and texture state as plain fields and dictionaries,
    /// and works out camera rays, viewport points, frustum plane tests and renderer bounds on the
    /// CPU from transforms.
    /// </summary>
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        internal float nearClipPlane = 0.3f;
        public float farClipPlane = 1000f;
        public bool orthographic;
        public float orthographicSize = 5f;
        public Color backgroundColor = new Color(0.19f, 0.3f, 0.47f, 0f);
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public int cullingMask = -1;
        public Rect rect = new Rect(0f, 0f, 1f, 1f);

        public Rect pixelRect => new Rect(rect.x * Screen.width, rect.y * Screen.height, rect.width * Screen.width, rect.height * Screen.height);
        public float aspect => pixelRect.height <= 0f ? 1f : pixelRect.width / pixelRect.height;

        /// <summary>Screen pixels, origin bottom-left, as Input.mousePosition.</summary>
        public Ray ScreenPointToRay(Vector3 pos)
        {
            Rect pixels = pixelRect;
            float nx = (pos.x - pixels.x) / pixels.width * 2f - 1f, ny = (pos.y - pixels.y) / pixels.height * 2f - 1f;
            if (orthographic)
            {
                Vector3 origin = transform.position + transform.right * (nx * orthographicSize * aspect) + transform.up * (ny * orthographicSize);
                return new Ray(origin + transform.forward * nearClipPlane, transform.forward);
            }
            float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            Vector3 local = new Vector3(nx * tan * aspect, ny * tan, 1f);
            // In the perspective case the ray starts at the camera position, while Unity starts it
            // on the near plane.
            return new Ray(transform.position, transform.rotation * local);
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            if (orthographic)
                return new Vector3(local.x / (orthographicSize * aspect) * 0.5f + 0.5f, local.y / orthographicSize * 0.5f + 0.5f, local.z);
            float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float depth = Math.Abs(local.z) < 1E-06f ? 1E-06f : local.z;
            return new Vector3(local.x / (depth * tan * aspect) * 0.5f + 0.5f, local.y / (depth * tan) * 0.5f + 0.5f, local.z);
        }
    }

    public static class GeometryUtility
    {
        /// <summary>Left, right, bottom, top, near and far planes, normals pointing inward.</summary>
        public static Plane[] CalculateFrustumPlanes(Camera camera)
        {
            Transform t = camera.transform;
            Vector3 p = t.position, f = t.forward, r = t.right, u = t.up;
            // The planes always come from the perspective field of view, even for an orthographic
            // camera, which Unity handles through its projection.
            float tanV = Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad), tanH = tanV * camera.aspect;
            return new[]
            {
                new Plane(Vector3.Cross(u, f + r * tanH).normalized * -1f, p),
                new Plane(Vector3.Cross(u, f - r * tanH).normalized, p),
                new Plane(Vector3.Cross(r, f - u * tanV).normalized * -1f, p),
                new Plane(Vector3.Cross(r, f + u * tanV).normalized, p),
                new Plane(f, p + f * camera.nearClipPlane),
                new Plane(-f, p + f * camera.farClipPlane),
            };
        }

        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            foreach (Plane plane in planes)
            {
                Vector3 n = plane.normal, e = bounds.extents;
                float reach = Math.Abs(n.x) * e.x + Math.Abs(n.y) * e.y + Math.Abs(n.z) * e.z;
                if (plane.GetDistanceToPoint(bounds.center) + reach < 0f) return false;
            }
            return true;
        }
    }

    public sealed class Mesh : Object
    {
        static readonly Dictionary<PrimitiveType, Mesh> primitives = new Dictionary<PrimitiveType, Mesh>();
        Vector3[] m_Vertices = new Vector3[0];

        public Bounds bounds { get; set; }
        public Vector2[] uv { get; set; }
        public int[] triangles { get; set; }
        public Vector3[] vertices { get => m_Vertices; set => m_Vertices = value ?? new Vector3[0]; }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { bounds = new Bounds(); return; }
            Bounds b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (Vector3 v in m_Vertices) b.Encapsulate(v);
            bounds = b;
        }

        internal static Mesh Primitive(PrimitiveType type)
        {
            if (primitives.TryGetValue(type, out Mesh mesh)) return mesh;
            Vector3 size = type switch
            {
                PrimitiveType.Capsule => new Vector3(1f, 2f, 1f),
                PrimitiveType.Cylinder => new Vector3(1f, 2f, 1f),
                PrimitiveType.Plane => new Vector3(10f, 0f, 10f),
                PrimitiveType.Quad => new Vector3(1f, 1f, 0f),
                _ => Vector3.one,
            };
            // Built-in primitives here carry only bounds, with no vertices, uv or triangles,
            // unlike Unity's primitive meshes.
            mesh = new Mesh { name = type.ToString(), bounds = new Bounds(Vector3.zero, size) };
            primitives[type] = mesh;
            return mesh;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        bool m_Enabled = true;
        Material[] m_Materials = { null };
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public bool receiveShadows = true;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public Material sharedMaterial { get => m_Materials.Length > 0 ? m_Materials[0] : null; set => m_Materials = new[] { value }; }
        /// <summary>
        /// This property has only a setter here, while Unity also lets it be read and returns a
        /// copy owned by the renderer.
        /// </summary>
        public Material material { set => m_Materials = new[] { value }; }
        public Material[] materials
        {
            get
            {
                for (int i = 0; i < m_Materials.Length; i++)
                    if (m_Materials[i] != null && !m_Materials[i].instanceOf(this)) m_Materials[i] = new Material(m_Materials[i]) { owner = this };
                return (Material[])m_Materials.Clone();
            }
            set => m_Materials = (Material[])value.Clone();
        }

        /// <summary>The mesh's bounds in world space: the AABB of its box after the transform.</summary>
        public virtual Bounds bounds
        {
            get
            {
                MeshFilter filter = GetComponent<MeshFilter>();
                if (filter == null || filter.sharedMesh == null) return new Bounds(transform.position, Vector3.zero);
                return Physics.WorldBox(transform, filter.sharedMesh.bounds.center, filter.sharedMesh.bounds.size);
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] positions = new Vector3[0];
        public Color startColor = Color.white, endColor = Color.white;
        public float startWidth = 1f, endWidth = 1f;
        public int numCapVertices;
        public bool useWorldSpace = true;

        public int positionCount
        {
            get => positions.Length;
            set => Array.Resize(ref positions, Math.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position) => positions[index] = position;

        public override Bounds bounds
        {
            get
            {
                if (positions.Length == 0) return new Bounds(transform.position, Vector3.zero);
                Bounds b = new Bounds(useWorldSpace ? positions[0] : transform.TransformPoint(positions[0]), Vector3.zero);
                foreach (Vector3 p in positions) b.Encapsulate(useWorldSpace ? p : transform.TransformPoint(p));
                return b;
            }
        }
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// This always returns a new shader for any name, where Unity returns null for a shader it
        /// cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        internal Renderer owner;

        internal Shader shader { get; set; }

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "Default-Material";
            properties["_Color"] = Color.white;
            properties["_MainTex"] = null;
        }

        internal Material(Material source)
        {
            shader = source.shader;
            name = source.name + " (Instance)";
            foreach (KeyValuePair<string, object> pair in source.properties) properties[pair.Key] = pair.Value;
        }

        internal bool instanceOf(Renderer renderer) => ReferenceEquals(owner, renderer);

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => properties.TryGetValue("_MainTex", out object t) ? t as Texture : null; set => properties["_MainTex"] = value; }

        public bool HasProperty(string name) => properties.ContainsKey(name);
        public Color GetColor(string name) => properties.TryGetValue(name, out object v) && v is Color c ? c : Color.clear;
        public float GetFloat(string name) => properties.TryGetValue(name, out object v) ? Convert.ToSingle(v) : 0f;
        void SetColor(string name, Color value) => properties[name] = value;
        public void SetFloat(string name, float value) => properties[name] = value;
        public void SetInt(string name, int value) => properties[name] = (float)value;
    }

    public class Texture : Object
    {
        protected int m_Width, m_Height;
        public virtual int width => m_Width;
        public virtual int height => m_Height;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public sealed class Texture2D : Texture
    {
        static Texture2D white;
        Color[] pixels;

        public Texture2D(int width, int height)
        {
            m_Width = width;
            m_Height = height;
            pixels = new Color[Math.Max(0, width * height)];
        }

        public static Texture2D whiteTexture => white ??= Filled(4, 4, Color.white, "UnityWhite");

        static Texture2D Filled(int width, int height, Color color, string name)
        {
            Texture2D texture = new Texture2D(width, height) { name = name };
            for (int i = 0; i < texture.pixels.Length; i++) texture.pixels[i] = color;
            return texture;
        }

        public void SetPixel(int x, int y, Color color)
        {
            // Coordinates outside the texture are ignored here, while Unity clamps or repeats them
            // according to the wrap mode.
            if (x >= 0 && y >= 0 && x < m_Width && y < m_Height) pixels[y * m_Width + x] = color;
        }

        /// <summary>
        /// This does nothing, while in Unity it uploads pixel changes to the GPU.
        /// </summary>
        public void Apply() { }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }

    /// <summary>Unity's own splash card: shown for about two seconds of unscaled time after Begin.</summary>
    public static class SplashScreen
    {
        const float Duration = 2f;
        static float startedAt = -1f;

        public static bool isFinished => startedAt < 0f || Time.unscaledTime - startedAt >= Duration;
        public static void Begin() => startedAt = Time.unscaledTime;

        public static void Draw()
        {
            if (!isFinished) GUI.Record("label", new Rect(Screen.width * 0.5f - 150f, Screen.height * 0.5f - 20f, 300f, 40f), "Made with Unity");
        }

        internal static void Reset() => startedAt = -1f;
    }
}
