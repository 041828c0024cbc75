// Stand-in for Unity's physics, rendering and lighting parts (UnityEngine): plain holders of
// the data that the plugin sets and reads. Rigidbody integrates its velocity each physics step;
// Physics finds box colliders by layer.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }

    public class Rigidbody : Component
    {
        private static readonly List<Rigidbody> All = new List<Rigidbody>();
        private Vector3 _push;

        public Rigidbody() => All.Add(this);

        internal override void Copied()
        {
            All.Add(this);
            _push = Vector3.zero;
        }

        public Vector3 linearVelocity { get; set; }
        public bool isKinematic { get; set; }

        public Quaternion rotation
        {
            get => transform.rotation;
            set => transform.rotation = value;
        }

        /// <summary>Every body weighs one, so a force is its acceleration.</summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            // AddForce here also acts on a kinematic or inactive body: a push is kept until the
            // body next steps, and an impulse changes its velocity at once, while Unity's AddForce
            // has no effect on such bodies.
            switch (mode)
            {
                case ForceMode.Force:
                case ForceMode.Acceleration: _push += force; break;
                case ForceMode.Impulse:
                default: linearVelocity += force; break;
            }
        }

        /// <summary>One physics step for every live body: pushes become velocity, velocity moves it.</summary>
        internal static void StepAll()
        {
            All.RemoveAll(b => b.Destroyed);
            // No gravity, drag or collision acts in this stub, unlike a default Unity Rigidbody,
            // which falls under Physics.gravity; a body moves only by its own velocity and pushes.
            foreach (var body in All.Where(b => b.gameObject.activeInHierarchy && !b.isKinematic).ToList())
            {
                body.linearVelocity += body._push * Time.fixedDeltaTime;
                body._push = Vector3.zero;
                body.transform.position += body.linearVelocity * Time.fixedDeltaTime;
            }
        }
    }

    public class Joint : Component { }

    /// <summary>A box, centred on its object, of the given size.</summary>
    public class Collider : Component
    {
        public Vector3 size { get; set; } = Vector3.one;

        internal bool Holds(Vector3 p, float radius)
        {
            // The box stays axis-aligned and ignores the object's rotation and scale, unlike
            // Unity's BoxCollider, which turns and scales with its transform.
            var local = p - transform.position;
            var half = size / 2f;
            return Math.Abs(local.x) <= half.x + radius && Math.Abs(local.y) <= half.y + radius && Math.Abs(local.z) <= half.z + radius;
        }
    }

    public static class Physics
    {
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask)
        {
            var found = 0;
            foreach (var c in Object.FindObjectsByType<Collider>())
            {
                if (found >= results.Length) break;
                if ((layerMask & (1 << c.gameObject.layer)) != 0 && c.Holds(position, radius)) results[found++] = c;
            }
            return found;
        }
    }

    public struct LayerMask
    {
        private static readonly List<string> Names = new List<string> { "Default" };

        /// <summary>The layer of the given name; a name first asked for is given the next layer.</summary>
        public static int NameToLayer(string name)
        {
            // Unity's NameToLayer returns -1 for a name with no layer; here an unknown name is
            // added and given the next index.
            if (!Names.Contains(name)) Names.Add(name);
            return Names.IndexOf(name);
        }

        public static int GetMask(params string[] names) => names.Aggregate(0, (mask, n) => mask | 1 << NameToLayer(n));
    }

    public class Renderer : Component
    {
        private Material _own;
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }

        /// <summary>The renderer's own copy of its material, made on first use.</summary>
        public Material material
        {
            get => _own ??= sharedMaterial != null ? new Material(sharedMaterial) : new Material((Shader)null);
            set => _own = value;
        }
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] _points = Array.Empty<Vector3>();

        public int positionCount
        {
            get => _points.Length;
            set => Array.Resize(ref _points, value);
        }

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; }

        public Vector3 GetPosition(int index) => _points[index];
        public void SetPosition(int index, Vector3 position) => _points[index] = position;

        public void SetPositions(Vector3[] positions)
        {
            for (var i = 0; i < positions.Length && i < _points.Length; i++) _points[i] = positions[i];
        }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = Array.Empty<Vector3>();
        public int[] triangles { get; set; } = Array.Empty<int>();
        public Color[] colors { get; set; } = Array.Empty<Color>();
        /// <summary>
        /// Both do nothing here, unlike Unity's, which compute the bounds and normals from the
        /// vertices.
        /// </summary>
        public void RecalculateBounds() { }
        public void RecalculateNormals() { }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Find never fails here; Unity's Shader.Find returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Material(Shader shader) => this.shader = shader;
        public Material(Material source) : this(source.shader) => color = source.color;
        public Shader shader { get; }
        public Color color { get; set; } = Color.white;
    }

    public enum TextureFormat { RGBA32 = 4 }

    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture2D : Object
    {
        private readonly Color[] _pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        public int width { get; }
        public int height { get; }
        public TextureWrapMode wrapMode { get; set; }
        public void SetPixel(int x, int y, Color colour) => _pixels[y * width + x] = colour;
        public void Apply() { }
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float x, y, width, height;
    }

    public class Sprite : Object
    {
        private Texture2D _texture;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite { _texture = texture };
    }

    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public LightShadows shadows { get; set; }
        public LightRenderMode renderMode { get; set; }
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Any enabled camera counts here; Unity's Camera.main is the first enabled camera tagged
        /// MainCamera.
        /// </summary>
        public static Camera main => Object.FindObjectsByType<Camera>().FirstOrDefault(c => c.enabled);
    }

    public enum FogMode { Linear = 1, Exponential, ExponentialSquared }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static Color fogColor { get; set; } = Color.grey;
        public static float fogDensity { get; set; } = 0.01f;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f);
    }

    /// <summary>The graphics device is settable here, so a host can start as a dedicated server does.</summary>
    public static class SystemInfo
    {
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; set; } = Rendering.GraphicsDeviceType.Vulkan;
    }

    public struct GradientColorKey
    {
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
        public Color color;
        public float time;
    }

    public struct GradientAlphaKey
    {
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
        public float alpha;
        public float time;
    }

    public class Gradient
    {
        private GradientColorKey[] _colours = Array.Empty<GradientColorKey>();
        private GradientAlphaKey[] _alphas = Array.Empty<GradientAlphaKey>();

        public void SetKeys(GradientColorKey[] colours, GradientAlphaKey[] alphas)
        {
            _colours = (GradientColorKey[])colours.Clone();
            _alphas = (GradientAlphaKey[])alphas.Clone();
        }
    }

    public struct Keyframe
    {
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
        public float time, value;
    }

    public class AnimationCurve
    {
        private readonly Keyframe[] _keys;
        public AnimationCurve(params Keyframe[] keys) => _keys = keys;
        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) =>
            new AnimationCurve(new Keyframe(timeStart, value), new Keyframe(timeEnd, value));
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
    }

    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, Vulkan = 21 }
}
