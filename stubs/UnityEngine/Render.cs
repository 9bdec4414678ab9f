// Stand-in for the engine's rendering, particle, light, audio and animation types (UnityEngine):
// plain data holders; nothing is drawn or played.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }

    public class Shader : Object
    {
        public bool isSupported => true;
        static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        /// <summary>Finds a loaded shader by name; the stand-in makes one on first ask.</summary>
        public static Shader Find(string name)
        {
            var found = Engine.Assets.OfType<Shader>().FirstOrDefault(s => s.name == name);
            if (found == null) { found = new Shader { name = name }; Engine.Assets.Add(found); }
            return found;
        }
        public static int PropertyToID(string name)
        {
            if (!s_ids.TryGetValue(name, out int id)) s_ids[name] = id = s_ids.Count + 1;
            return id;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        readonly HashSet<string> _keywords = new HashSet<string>();
        public Shader shader;
        public int renderQueue = 2000;
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader; renderQueue = source.renderQueue; name = source.name;
            _values = new Dictionary<string, object>(source._values);
            _keywords = new HashSet<string>(source._keywords);
        }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public string[] shaderKeywords { get => _keywords.ToArray(); set { _keywords.Clear(); foreach (var k in value) _keywords.Add(k); } }
        /// <summary>A property by name is the same property as by its id.</summary>
        static string K(string name) => "#" + Shader.PropertyToID(name);
        public void SetFloat(string n, float v) => _values[K(n)] = v;
        public void SetFloat(int id, float v) => _values["#" + id] = v;
        public void SetInt(string n, int v) => _values[K(n)] = (float)v;
        public void SetColor(string n, Color v) => _values[K(n)] = v;
        public void SetColor(int id, Color v) => _values["#" + id] = v;
        public void SetVector(string n, Vector4 v) => _values[K(n)] = v;
        public void SetVector(int id, Vector4 v) => _values["#" + id] = v;
        public void SetTexture(string n, Texture v) => _values[K(n)] = v;
        public void SetTexture(int id, Texture v) => _values["#" + id] = v;
        public float GetFloat(string n) => _values.TryGetValue(K(n), out var v) && v is float f ? f : 0f;
        public Color GetColor(string n) => _values.TryGetValue(K(n), out var v) && v is Color c ? c : Color.white;
        public Texture GetTexture(string n) => _values.TryGetValue(K(n), out var v) ? v as Texture : null;
        /// <summary>
        /// This is true only for properties that have been set here; Unity checks whether the
        /// material's shader has the property.
        /// </summary>
        public bool HasProperty(string n) => _values.ContainsKey(K(n));
        public void EnableKeyword(string k) => _keywords.Add(k);
        public void DisableKeyword(string k) => _keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => _keywords.Contains(k);
    }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
        public int width, height;
    }

    public class Texture2D : Texture
    {
        Color32[] _pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height;
            _pixels = new Color32[width * height];
        }
        /// <summary>
        /// Any length is accepted here; Unity throws when the array holds fewer than width times
        /// height colours.
        /// </summary>
        public void SetPixels32(Color32[] colors) => _pixels = (Color32[])colors.Clone();
        public void SetPixel(int x, int y, Color c) => _pixels[y * width + x] = c;
        /// <summary>
        /// Coordinates outside the texture throw here; Unity clamps or repeats them according to
        /// wrapMode.
        /// </summary>
        public Color GetPixel(int x, int y) => _pixels[y * width + x];
        public Color32[] GetPixels32() => (Color32[])_pixels.Clone();
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        public Rect rect;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new Sprite { texture = texture, rect = rect, name = texture.name };
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot);
    }

    public class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0];
        public Vector3[] normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public int[] triangles = new int[0];
        public Bounds bounds;
        public int blendShapeCount;
        public int vertexCount => vertices.Length;
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetNormals(List<Vector3> v) => normals = v.ToArray();
        public void SetUVs(int channel, List<Vector2> v) => uv = v.ToArray();
        public void SetTriangles(List<int> t, int submesh) => triangles = t.ToArray();
        /// <summary>
        /// Normals are left as they are; Unity computes them from the triangles.
        /// </summary>
        public void RecalculateNormals() { }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
        /// <summary>
        /// The shared mesh is given here; Unity's mesh getter makes and keeps a copy for this
        /// filter.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Renderer : Component
    {
        public bool enabled = true, forceRenderingOff;
        public Material[] sharedMaterials = new Material[0];
        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }
        /// <summary>
        /// This stub gives the shared material itself, and the array below is the same array; Unity
        /// makes copies for this renderer.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
        public Rendering.ShadowCastingMode shadowCastingMode;
        public bool receiveShadows = true;
        public Rendering.LightProbeUsage lightProbeUsage;
        public Rendering.ReflectionProbeUsage reflectionProbeUsage;
        public int sortingOrder;
        public virtual Bounds bounds
        {
            get
            {
                var mf = GetComponent<MeshFilter>();
                // The box is centred on the transform and ignores the mesh's own centre and the
                // rotation; Unity's bounds enclose the transformed mesh.
                var size = mf != null && mf.sharedMesh != null ? Vector3.Scale(mf.sharedMesh.bounds.size, transform.lossyScale) : Vector3.zero;
                return new Bounds(transform.position, size);
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
        public Transform rootBone;
        public Bounds localBounds;
        public bool updateWhenOffscreen;
        public SkinQuality quality;
        readonly Dictionary<int, float> _weights = new Dictionary<int, float>();
        public float GetBlendShapeWeight(int index) => _weights.TryGetValue(index, out float w) ? w : 0f;
        public void SetBlendShapeWeight(int index, float weight) => _weights[index] = weight;
    }

    public enum SkinQuality { Auto, Bone1, Bone2, Bone4 = 4 }

    public class Camera : Behaviour
    {
        public float fieldOfView = 65f;
    }

    public static class SystemInfo
    {
        /// <summary>The host draws nothing, so it reports no graphics device, as a dedicated server does.</summary>
        public static Rendering.GraphicsDeviceType graphicsDeviceType = Rendering.GraphicsDeviceType.Null;
    }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f, range = 10f;
        public LightShadows shadows;
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
        public LOD(float height, Renderer[] renderers) { screenRelativeTransitionHeight = height; this.renderers = renderers; }
    }

    public class LODGroup : Component
    {
        LOD[] _lods = new LOD[0];
        public LOD[] GetLODs() => (LOD[])_lods.Clone();
        public void SetLODs(LOD[] lods) => _lods = (LOD[])lods.Clone();
        public void RecalculateBounds() { }
    }

    public class AudioClip : Object { }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f, pitch = 1f, spatialBlend;
        public bool loop, isPlaying;
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
        public void Pause() => isPlaying = false;
        public void UnPause() => isPlaying = true;
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
        public float speed = 1f;
        /// <summary>
        /// string.GetHashCode can differ from one process to the next in .NET, so these ids are not
        /// stable across runs as Unity's are.
        /// </summary>
        public static int StringToHash(string name) => name.GetHashCode();
        public void SetFloat(int id, float value) => _floats[id] = value;
        public void SetFloat(string name, float value) => _floats[StringToHash(name)] = value;
        public float GetFloat(int id) => _floats.TryGetValue(id, out var v) ? v : 0f;
        /// <summary>
        /// This always gives null; Unity gives the bone for a humanoid avatar.
        /// </summary>
        public Transform GetBoneTransform(HumanBodyBones bone) => null;
    }

    public enum HumanBodyBones { Hips, Spine, Chest, Head, LeftHand, RightHand }

    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    public class AnimationCurve
    {
        readonly List<Keyframe> _keys = new List<Keyframe>();
        public AnimationCurve(params Keyframe[] keys) { _keys.AddRange(keys); }
        public int length => _keys.Count;
        public Keyframe[] keys => _keys.ToArray();
        public int AddKey(float time, float value)
        {
            _keys.Add(new Keyframe(time, value));
            _keys.Sort((a, b) => a.time.CompareTo(b.time));
            // A key whose time already exists is added again here; Unity adds none and returns -1.
            return _keys.FindIndex(k => k.time == time);
        }
        public void SmoothTangents(int index, float weight) { }
        /// <summary>
        /// Keys are joined by straight lines; Unity interpolates with each key's tangents.
        /// </summary>
        public float Evaluate(float t)
        {
            if (_keys.Count == 0) return 0;
            if (t <= _keys[0].time) return _keys[0].value;
            for (int i = 1; i < _keys.Count; i++)
                if (t <= _keys[i].time)
                    return Mathf.Lerp(_keys[i - 1].value, _keys[i].value, Mathf.InverseLerp(_keys[i - 1].time, _keys[i].time, t));
            return _keys[_keys.Count - 1].value;
        }
        public static AnimationCurve Linear(float t0, float v0, float t1, float v1) => new AnimationCurve(new Keyframe(t0, v0), new Keyframe(t1, v1));
        public static AnimationCurve Constant(float t0, float t1, float v) => Linear(t0, v, t1, v);
    }

    public struct GradientColorKey
    {
        public Color color; public float time;
        public GradientColorKey(Color color, float time) { this.color = color; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        public GradientColorKey[] colorKeys = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys = new GradientAlphaKey[0];
        public void SetKeys(GradientColorKey[] colors, GradientAlphaKey[] alphas) { colorKeys = colors; alphaKeys = alphas; }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum ReflectionProbeUsage { Off, BlendProbes }
    public enum GraphicsDeviceType { Null = 4, Vulkan = 21 }
    public enum BlendMode { One = 1, OneMinusSrcAlpha = 10 }
}
