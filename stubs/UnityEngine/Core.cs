// Stand-in for the engine's object model (UnityEngine): objects, game objects holding components
// and a transform, behaviours run by frames, time and coroutines. No engine, no renderer.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, HideAndDontSave = 61, DontUnloadUnusedAsset = 32 }
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public class Object
    {
        static int s_nextId;
        readonly int _id = ++s_nextId;
        internal bool m_destroyed;
        string _name = "";
        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;
        public override string ToString() => name;

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.m_destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = !a, bn = !b;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object u ? this == u : o == null && !this;
        public override int GetHashCode() => _id;

        internal virtual Object CloneShallow()
        {
            var c = (Object)MemberwiseClone();
            typeof(Object).GetField("_id", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(c, ++s_nextId);
            return c;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent);
        /// <summary>
        /// The worldStays argument is ignored, so the clone is always parented with its local
        /// values kept, unlike Unity, which keeps the world position when worldStays is true.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldStays) where T : Object => (T)Clone(original, parent);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var c = (T)Clone(original, null);
            var t = c is GameObject g ? g.transform : c is Component k ? k.transform : null;
            if (t != null) { t.position = position; t.rotation = rotation; }
            return c;
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            var c = Instantiate(original, position, rotation);
            var t = c is GameObject g ? g.transform : ((Component)(Object)c).transform;
            t.SetParent(parent, true);
            return c;
        }

        static Object Clone(Object original, Transform parent)
        {
            if (original is GameObject go) return GameObject.CloneTree(go, parent);
            if (original is Component comp)
            {
                var copy = GameObject.CloneTree(comp.gameObject, parent);
                int index = comp.gameObject.m_components.IndexOf(comp);
                return copy.m_components[index];
            }
            var c = original.CloneShallow();
            c.name = original.name + "(Clone)";
            return c;
        }

        /// <summary>As in the engine, the object goes at the end of the frame, after the updates that asked for it.</summary>
        public static void Destroy(Object o) => Destroy(o, 0f);
        public static void Destroy(Object o, float delay) => Engine.Later(delay, () => DestroyImmediate(o));
        public static void DestroyImmediate(Object o)
        {
            if (!o) return;
            if (o is GameObject g) g.DestroyTree();
            else if (o is Transform t) t.gameObject.DestroyTree();
            else if (o is Component c) c.gameObject.RemoveComponent(c);
            else o.m_destroyed = true;
        }
        /// <summary>
        /// Does nothing in this stub, where no scene is ever loaded, unlike Unity, which moves the
        /// root object into a scene that survives loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object =>
            FindObjectsByType<T>(FindObjectsInactive.Exclude, mode);
        /// <summary>
        /// The sort mode is ignored, and results come in the order the objects were created, unlike
        /// Unity, which sorts by instance ID when asked.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode mode) where T : Object =>
            Engine.AllObjects(inactive == FindObjectsInactive.Include).OfType<T>().ToArray();
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        bool _active = true;
        public int layer;
        public string tag = "Untagged";
        public Transform transform => (Transform)m_components[0];
        public GameObject gameObject => this;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            m_components.Add(new Transform { m_gameObject = this });
            Engine.Register(this);
            foreach (var type in components) AddComponent(type);
        }

        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Deactivating calls no OnDisable here, and reactivating an object whose components are
        /// already awake calls no OnEnable, since Wake skips them, unlike Unity, which sends both.
        /// </summary>
        public void SetActive(bool value)
        {
            if (_active == value) return;
            bool was = activeInHierarchy;
            _active = value;
            if (!was && activeInHierarchy) Engine.Activate(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_gameObject = this;
            m_components.Add(c);
            foreach (var req in type.GetCustomAttributes<RequireComponent>(true))
                if (GetComponent(req.m_Type) == null) AddComponent(req.m_Type);
            if (activeInHierarchy) Engine.Wake(c);
            return c;
        }

        internal void RemoveComponent(Component c)
        {
            if (!m_components.Remove(c)) return;
            Engine.Call(c, "OnDestroy");
            c.m_destroyed = true;
        }

        internal void DestroyTree()
        {
            if (m_destroyed) return;
            foreach (var child in transform.m_children.ToArray()) child.gameObject.DestroyTree();
            // OnDestroy is sent to every component here, even ones never woken, and OnDisable is
            // never sent first, unlike Unity, which disables before destroying and sends OnDestroy
            // only to objects that were once active.
            foreach (var c in m_components.ToArray()) Engine.Call(c, "OnDestroy");
            foreach (var c in m_components) c.m_destroyed = true;
            transform.SetParent(null);
            m_destroyed = true;
            Engine.Unregister(this);
        }

        public Component GetComponent(Type type) => m_components.FirstOrDefault(c => type.IsInstanceOfType(c) && c);
        public T GetComponent<T>() => (T)(object)m_components.FirstOrDefault(c => c is T && c);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => m_components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> list) { list.Clear(); Collect(this, includeInactive, list); }
        static void Collect<T>(GameObject g, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !g.activeInHierarchy) return;
            list.AddRange(g.m_components.OfType<T>());
            foreach (var child in g.transform.m_children) Collect(child.gameObject, includeInactive, list);
        }
        /// <summary>
        /// The includeInactive flag is ignored here, and inactive parents are searched too, unlike
        /// Unity, which skips them unless the flag is true.
        /// </summary>
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (var t = transform; t != null; t = t.parent) list.AddRange(t.gameObject.GetComponents<T>());
            return list.ToArray();
        }

        public static GameObject Find(string name) =>
            Engine.AllObjects(false).OfType<GameObject>().FirstOrDefault(g => g.name == name);

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            g.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            g.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            switch (type)
            {
                case PrimitiveType.Sphere: g.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: g.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cylinder: g.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Quad: case PrimitiveType.Plane: g.AddComponent<MeshCollider>(); break;
                default: g.AddComponent<BoxCollider>(); break;
            }
            return g;
        }

        /// <summary>Copies the tree: each component member-wise, with references inside the tree pointed at the copies.</summary>
        internal static GameObject CloneTree(GameObject original, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            var copy = CopyNodes(original, map);
            foreach (var pair in map)
                if (pair.Value is Component c) Remap(c, map);
            copy.name = original.name + "(Clone)";
            if (parent != null) copy.transform.SetParent(parent, false);
            if (copy.activeInHierarchy) Engine.Activate(copy);
            return copy;
        }

        static GameObject CopyNodes(GameObject g, Dictionary<Object, Object> map) => CopyNodes(g, map, new Dictionary<object, object>());

        static GameObject CopyNodes(GameObject g, Dictionary<Object, Object> map, Dictionary<object, object> data)
        {
            var copy = (GameObject)g.CloneShallow();
            typeof(GameObject).GetField("m_components", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(copy, new List<Component>());
            map[g] = copy;
            foreach (var c in g.m_components)
            {
                var cc = (Component)c.CloneShallow();
                if (!(cc is Transform)) CopyData(cc, c.GetType(), data);
                cc.m_gameObject = copy;
                cc.m_awake = false;
                cc.m_started = false;
                map[c] = cc;
                copy.m_components.Add(cc);
            }
            var t = copy.transform;
            t.m_parent = null;
            t.m_children = new List<Transform>();
            Engine.Register(copy);
            foreach (var child in g.transform.m_children)
            {
                var cg = CopyNodes(child.gameObject, map, data);
                cg.transform.m_parent = t;
                t.m_children.Add(cg.transform);
            }
            return copy;
        }

        /// <summary>
        /// The engine copies a component's data: plain objects, arrays and collections are copied, once
        /// each per clone; engine objects stay shared here and are remapped within the tree later.
        /// </summary>
        static void CopyData(object target, Type type, Dictionary<object, object> seen)
        {
            // All instance fields are copied, including private ones without SerializeField and
            // dictionaries, and shared plain objects stay shared inside one clone, unlike Unity,
            // which copies only serialized fields and copies each plain reference separately.
            for (; type != null && type != typeof(Component) && type != typeof(object); type = type.BaseType)
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(target, Copy(f.GetValue(target), seen));
        }

        static object Copy(object value, Dictionary<object, object> seen)
        {
            if (value == null || value is Object || value is string || value is Delegate || value.GetType().IsValueType) return value;
            if (seen.TryGetValue(value, out var done)) return done;
            var type = value.GetType();
            if (value is Array array)
            {
                var items = (Array)array.Clone();
                seen[value] = items;
                for (int i = 0; i < items.Length; i++) items.SetValue(Copy(items.GetValue(i), seen), i);
                return items;
            }
            if (type.Namespace != null && type.Namespace.StartsWith("System"))
            {
                if (!type.IsGenericType || !(value is IEnumerable)) return value;
                var collection = Activator.CreateInstance(type, value);
                seen[value] = collection;
                if (collection is IList list)
                    for (int i = 0; i < list.Count; i++) list[i] = Copy(list[i], seen);
                return collection;
            }
            var copy = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(value, null);
            seen[value] = copy;
            CopyData(copy, type, seen);
            return copy;
        }

        static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (var type = c.GetType(); type != typeof(Component); type = type.BaseType)
            {
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!typeof(Object).IsAssignableFrom(f.FieldType)) continue;
                    if (f.GetValue(c) is Object o && map.TryGetValue(o, out var n)) f.SetValue(c, n);
                }
            }
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        internal bool m_awake, m_started;
        public GameObject gameObject => m_gameObject;
        public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }
        public Transform transform => m_gameObject.transform;
        public string tag => m_gameObject.tag;
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => m_gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> list) => m_gameObject.GetComponentsInChildren(includeInactive, list);
        public T GetComponentInParent<T>(bool includeInactive = false) => m_gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => m_gameObject.GetComponentsInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            // OnEnable and OnDisable fire here once the behaviour is awake, even while its object
            // is inactive, unlike Unity, which sends them only on an active object.
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (m_awake) Engine.Call(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => _enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.Start(this, routine);
        public void StopAllCoroutines() => Engine.StopAll(this);
        public void Invoke(string method, float delay) => Engine.Later(delay, () => Engine.Call(this, method));
        /// <summary>
        /// Empty here, so calls scheduled with Invoke still run, unlike Unity, which cancels them.
        /// </summary>
        public void CancelInvoke() { }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// The new instance gets no Awake or OnEnable and is not added to Engine.Assets, unlike
        /// Unity, which calls both and lets FindObjectsOfTypeAll find it.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type;
        public RequireComponent(Type type) { m_Type = type; }
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

    public sealed class Coroutine
    {
        internal MonoBehaviour m_owner;
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal float m_wakeAt;
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_seconds;
        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public static class Time
    {
        public static float time;
        public static float deltaTime = 0.02f;
        public static float fixedDeltaTime = 0.02f;
        public static float unscaledTime;
        public static float unscaledDeltaTime = 0.02f;
        public static float fixedTime;
        public static float timeScale = 1f;
        public static int frameCount;
        public static float realtimeSinceStartup => unscaledTime;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("[Warning] " + message);
        public static void LogError(object message) => Console.WriteLine("[Error] " + message);
    }

    public static class Random
    {
        /// <summary>
        /// Seeded with 1, so every run gives the same sequence, unlike Unity, which seeds from the
        /// clock at startup.
        /// </summary>
        static System.Random s_random = new System.Random(1);
        public static void InitState(int seed) { s_random = new System.Random(seed); }
        /// <summary>
        /// NextDouble never reaches 1, unlike Unity, whose value can be exactly 1.
        /// </summary>
        public static float value => (float)s_random.NextDouble();
        public static float Range(float min, float max) => min + (max - min) * value;
        public static int Range(int min, int max) => max <= min ? min : s_random.Next(min, max);
        public static Vector3 insideUnitSphere
        {
            get
            {
                Vector3 v;
                do v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)); while (v.sqrMagnitude > 1);
                return v;
            }
        }
        public static Vector3 onUnitSphere => insideUnitSphere.normalized;
        public static Vector2 insideUnitCircle
        {
            get
            {
                Vector2 v;
                do v = new Vector2(Range(-1f, 1f), Range(-1f, 1f)); while (v.sqrMagnitude > 1);
                return v;
            }
        }
        public static Quaternion rotation => Quaternion.Euler(Range(0f, 360f), Range(0f, 360f), Range(0f, 360f));
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Engine.AllObjects(true).Concat(Engine.Assets).OfType<T>().Distinct().ToArray();
    }

    /// <summary>
    /// The stand-in's frame loop, which the engine itself would run: wakes, starts and updates the
    /// behaviours of live objects, advances Time and resumes coroutines. The host calls Frame.
    /// </summary>
    public static class Engine
    {
        static readonly List<GameObject> s_objects = new List<GameObject>();
        static readonly List<Coroutine> s_routines = new List<Coroutine>();
        static readonly List<(float at, Action action)> s_later = new List<(float, Action)>();
        static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();
        /// <summary>Assets that are not in the scene: shaders, materials, meshes, textures.</summary>
        public static readonly List<Object> Assets = new List<Object>();
        public static float FixedAccumulator;

        internal static void Register(GameObject g) => s_objects.Add(g);
        internal static void Unregister(GameObject g) => s_objects.Remove(g);

        internal static IEnumerable<Object> AllObjects(bool includeInactive)
        {
            foreach (var g in s_objects.ToArray())
            {
                if (!g || (!includeInactive && !g.activeInHierarchy)) continue;
                yield return g;
                foreach (var c in g.m_components) if (includeInactive || !(c is Behaviour b) || b.enabled) yield return c;
            }
        }

        internal static void Activate(GameObject g)
        {
            foreach (var c in g.m_components.ToArray()) Wake(c);
            foreach (var child in g.transform.m_children.ToArray())
                if (child.gameObject.activeSelf) Activate(child.gameObject);
        }

        internal static void Wake(Component c)
        {
            if (c.m_awake) return;
            c.m_awake = true;
            Call(c, "Awake");
            if (!(c is Behaviour b) || b.enabled) Call(c, "OnEnable");
        }

        public static void Call(Object target, string method)
        {
            var key = (target.GetType(), method);
            if (!s_methods.TryGetValue(key, out var m))
            {
                for (var t = target.GetType(); t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_methods[key] = m;
            }
            if (m == null) return;
            try { m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogError(e.InnerException); }
        }

        static IEnumerable<MonoBehaviour> Live() =>
            s_objects.ToArray().Where(g => g && g.activeInHierarchy)
                .SelectMany(g => g.m_components.ToArray()).OfType<MonoBehaviour>().Where(b => b && b.enabled && b.m_awake);

        /// <summary>One frame of dt seconds: fixed steps, Start, Update, coroutines, LateUpdate.</summary>
        public static void Frame(float dt)
        {
            Time.deltaTime = dt * Time.timeScale;
            Time.unscaledDeltaTime = dt;
            Time.unscaledTime += dt;
            Time.frameCount++;
            foreach (var b in Live()) if (!b.m_started) { b.m_started = true; Call(b, "Start"); }
            FixedAccumulator += Time.deltaTime;
            float fixedDt = Time.fixedDeltaTime;
            while (FixedAccumulator >= fixedDt)
            {
                FixedAccumulator -= fixedDt;
                Time.fixedTime += fixedDt;
                var save = Time.deltaTime;
                Time.deltaTime = fixedDt;
                foreach (var b in Live()) Call(b, "FixedUpdate");
                Physics.Step(fixedDt);
                Time.deltaTime = save;
            }
            Time.time += Time.deltaTime;
            foreach (var b in Live()) Call(b, "Update");
            foreach (var g in s_objects.ToArray().Where(g => g && g.activeInHierarchy))
                foreach (var particles in g.m_components.OfType<ParticleSystem>().ToArray()) particles.Step();
            RunRoutines();
            RunLater();
            foreach (var b in Live()) Call(b, "LateUpdate");
            RunLater();
        }

        static void RunLater()
        {
            foreach (var (at, action) in s_later.Where(l => l.at <= Time.time).ToArray())
            {
                s_later.Remove((at, action));
                action();
            }
        }

        internal static void Later(float delay, Action action) => s_later.Add((Time.time + delay, action));

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { m_owner = owner };
            c.m_stack.Push(routine);
            s_routines.Add(c);
            Step(c);
            return c;
        }

        internal static void StopAll(MonoBehaviour owner) => s_routines.RemoveAll(r => r.m_owner == owner);

        static void RunRoutines()
        {
            foreach (var c in s_routines.ToArray())
                if (c.m_owner && c.m_wakeAt <= Time.time) Step(c);
            s_routines.RemoveAll(r => r.m_stack.Count == 0 || !r.m_owner);
        }

        static void Step(Coroutine c)
        {
            while (c.m_stack.Count > 0)
            {
                var top = c.m_stack.Peek();
                if (!top.MoveNext()) { c.m_stack.Pop(); continue; }
                if (top.Current is IEnumerator inner) { c.m_stack.Push(inner); continue; }
                if (top.Current is WaitForSeconds wait) c.m_wakeAt = Time.time + wait.m_seconds;
                return;
            }
        }
    }
}
