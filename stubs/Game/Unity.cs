// Stand-in for the Unity engine: objects, components, prefabs and instances, a simulated frame clock
// with Start, Update and coroutines. No renderer and no physics.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>
    /// Frames keeps every object, component and transform in plain lists and plays the engine's
    /// part. AddComponent, SetActive, SetParent and Instantiate send Awake at once to behaviours
    /// that have just become active. Next advances a fixed clock, sends Start and Update, steps
    /// coroutines and then removes what Destroy queued. Instantiate copies a tree by reflection,
    /// pointing references inside the tree at their copies.
    /// </summary>
    public enum LogType { Error, Assert, Warning, Log, Exception }
    public enum FindObjectsSortMode { None, InstanceID }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

    public class Object
    {
        private string _name = "";
        internal bool m_destroyed;
        public virtual string name { get => _name; set => _name = value; }

        private static bool Gone(Object o) => o is null || o.m_destroyed;
        public static bool operator ==(Object a, Object b) => Gone(a) || Gone(b) ? Gone(a) && Gone(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Gone(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && m_destroyed;
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
        public override string ToString() => $"{name} ({GetType().Name})";

        /// <summary>Removed at the end of the frame, as the engine does.</summary>
        public static void Destroy(Object obj) => Frames.Destroy(obj);
        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Copy(original, parent, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            Copy(original, null, new Pose(position, rotation));

        private static T Copy<T>(T original, Transform parent, Pose? pose) where T : Object
        {
            var go = original as GameObject ?? (original as Component)?.gameObject;
            Frames.Clone(go, parent, pose, out var map);
            return (T)map[original];
        }
        /// <summary>
        /// The sort mode is ignored, so results come in creation order even when InstanceID is
        /// asked, unlike Unity, which then sorts by instance id.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object => Frames.Find<T>(false);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_active = true;
        public Transform transform { get; }
        public GameObject gameObject => this;

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = new Transform();
            transform.Attach(this);
            m_components.Add(transform);
            Frames.s_objects.Add(this);
        }

        public bool activeInHierarchy => m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            // Activating sends Awake to components not yet awoken but never OnEnable, and neither
            // deactivating nor Behaviour.enabled sends OnDisable, unlike Unity, which sends both.
            m_active = value;
            if (activeInHierarchy) Frames.Wake(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = Add(type);
            if (activeInHierarchy) Frames.Awake(c);
            return c;
        }
        internal Component Add(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            m_components.Add(c);
            return c;
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => m_components.OfType<T>().ToArray();
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.gameObject.GetComponent<T>() is T c) return c;
            return default;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; private set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        internal void Attach(GameObject go) => gameObject = go;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken, m_started;
        public Coroutine StartCoroutine(IEnumerator routine) => Frames.Start(this, routine);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            // No Awake or OnEnable is sent to the new instance, unlike Unity, which sends them on
            // CreateInstance.
            var so = (T)Activator.CreateInstance(typeof(T), true);
            Frames.s_assets.Add(so);
            return so;
        }
    }

    public class Transform : Component, IEnumerable
    {
        private Transform _parent;
        private readonly List<Transform> _children = new List<Transform>();
        internal Transform() { }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value); }
        public Transform root => _parent == null ? this : _parent.root;
        /// <summary>
        /// Only a direct child's name is matched, so a path with slashes finds nothing, unlike
        /// Unity, which walks the path.
        /// </summary>
        public Transform Find(string n) => _children.FirstOrDefault(c => c.name == n);
        public IEnumerator GetEnumerator() => _children.ToList().GetEnumerator();
        internal IEnumerable<Transform> Tree() => new[] { this }.Concat(_children.SelectMany(c => c.Tree()));

        public Vector3 position
        {
            // Parent scale is not applied: a child at local (1,0,0) under a parent scaled by 2
            // sits 1 unit away here, where Unity puts it 2 units away.
            get => _parent == null ? localPosition : _parent.position + _parent.rotation * localPosition;
            set => localPosition = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * (value - _parent.position);
        }
        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            Vector3 at = position;
            Quaternion turn = rotation;
            _parent?._children.Remove(this);
            _parent = p;
            p?._children.Add(this);
            if (worldPositionStays) { position = at; rotation = turn; }
            if (gameObject.activeInHierarchy) Frames.Wake(gameObject);
        }
    }

    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_until;
        /// <summary>
        /// The end time is fixed when the instruction is made, not when it is yielded, so an
        /// instance kept and yielded again does not wait, unlike Unity.
        /// </summary>
        public WaitForSeconds(float seconds) { m_until = Time.time + seconds; }
    }
    public class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float m_until;
        public WaitForSecondsRealtime(float time) { m_until = Time.realtimeSinceStartup + time; }
    }
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_owner;
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal object m_wait;
        internal bool m_done;
    }

    public static class Time
    {
        internal static double s_time;
        public static float time => (float)s_time;
        /// <summary>
        /// Equal to game time here, which moves only when frames are run, unlike Unity, where it
        /// follows the wall clock.
        /// </summary>
        public static float realtimeSinceStartup => (float)s_time;
        public static int frameCount { get; internal set; }
    }

    /// <summary>The host's frame loop: a fixed step of simulated time per frame. Each frame runs Start
    /// once and then Update on every live, enabled behaviour, steps coroutines, and at its end removes
    /// what was destroyed.</summary>
    public static class Frames
    {
        public const float Delta = 0.05f;
        internal static readonly List<GameObject> s_objects = new List<GameObject>();
        internal static readonly List<Object> s_assets = new List<Object>();
        internal static readonly List<Coroutine> s_routines = new List<Coroutine>();
        private static readonly List<Object> s_doomed = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Lets the given seconds of game time pass, frame by frame.</summary>
        public static void Run(float seconds)
        {
            for (double end = Time.s_time + seconds - 1e-6; Time.s_time < end;) Next();
        }

        public static void Next()
        {
            Time.s_time += Delta;
            Time.frameCount++;
            var live = s_objects.Where(g => !g.m_destroyed && g.activeInHierarchy)
                .SelectMany(g => g.m_components.OfType<MonoBehaviour>()).Where(b => b.m_awoken).ToList();
            foreach (var b in live.Where(b => !b.m_started && b.enabled && !b.m_destroyed))
            {
                b.m_started = true;
                // A Start that returns IEnumerator is invoked, but its result is dropped, so its
                // body never runs, unlike Unity, which runs it as a coroutine.
                Call(b, "Start");
            }
            foreach (var b in live.Where(b => b.m_started && b.enabled && !b.m_destroyed))
                Call(b, "Update");
            Step(false);
            Step(true);
            var doomed = s_doomed.ToList();
            s_doomed.Clear();
            foreach (var o in doomed) Remove(o);
        }

        private static void Call(MonoBehaviour b, string message)
        {
            var key = (b.GetType(), message);
            if (!s_methods.TryGetValue(key, out var m))
            {
                for (var t = b.GetType(); m == null && t != null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_methods[key] = m;
            }
            try { m?.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal static void Awake(Component c)
        {
            if (c is MonoBehaviour b && !b.m_awoken)
            {
                b.m_awoken = true;
                Call(b, "Awake");
            }
        }

        internal static void Wake(GameObject go)
        {
            foreach (var t in go.transform.Tree().ToList())
                if (t.gameObject.activeInHierarchy)
                    foreach (var c in t.gameObject.m_components.ToList()) Awake(c);
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { m_owner = owner };
            co.m_stack.Push(routine);
            s_routines.Add(co);
            Advance(co);
            return co;
        }

        private static void Advance(Coroutine co)
        {
            try
            {
                while (co.m_stack.Count > 0)
                {
                    var top = co.m_stack.Peek();
                    if (!top.MoveNext()) { co.m_stack.Pop(); continue; }
                    if (top.Current is IEnumerator inner) { co.m_stack.Push(inner); continue; }
                    co.m_wait = top.Current;
                    return;
                }
            }
            catch (Exception e) { Debug.LogException(e); }
            co.m_done = true;
            s_routines.Remove(co);
        }

        private static void Step(bool endOfFrame)
        {
            foreach (var co in s_routines.ToList())
            {
                // A coroutine stops only when its owner is destroyed, so deactivating the owner's
                // GameObject leaves it running, unlike Unity, which stops it.
                if (co.m_owner == null) { s_routines.Remove(co); continue; }
                bool ready = co.m_wait switch
                {
                    WaitForEndOfFrame _ => endOfFrame,
                    WaitForSecondsRealtime w => !endOfFrame && Time.realtimeSinceStartup >= w.m_until,
                    WaitForSeconds w => !endOfFrame && Time.time >= w.m_until,
                    Coroutine c => !endOfFrame && c.m_done,
                    _ => !endOfFrame
                };
                if (ready) Advance(co);
            }
        }

        internal static void Destroy(Object obj)
        {
            if (obj is object && !obj.m_destroyed && !s_doomed.Contains(obj)) s_doomed.Add(obj);
        }

        private static void Remove(Object obj)
        {
            if (obj.m_destroyed) return;
            if (obj is GameObject go)
            {
                foreach (var t in go.transform.Tree().Reverse().ToList())
                {
                    foreach (var c in t.gameObject.m_components.ToList()) Remove(c);
                    t.gameObject.m_destroyed = true;
                    s_objects.Remove(t.gameObject);
                }
                go.transform.SetParent(null);
                return;
            }
            obj.m_destroyed = true;
            s_assets.Remove(obj);
            if (obj is Component comp)
            {
                comp.gameObject.m_components.Remove(comp);
                if (comp is MonoBehaviour b && b.m_awoken) Call(b, "OnDestroy");
            }
        }

        internal static T[] Find<T>(bool all)
        {
            var found = s_objects.Where(g => !g.m_destroyed && (all || g.activeInHierarchy)).SelectMany(g => g.GetComponents<T>());
            return (all ? found.Concat(s_assets.OfType<T>()) : found).ToArray();
        }

        /// <summary>A copy of an object tree, as Instantiate makes it: every component with its public
        /// and serialized fields; references inside the tree point into the copy.</summary>
        internal static GameObject Clone(GameObject src, Transform parent, Pose? pose, out Dictionary<object, object> map)
        {
            map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var copy = CloneTree(src, map);
            foreach (var pair in map.ToList())
                if (pair.Key is Component from && !(from is Transform)) CopyFields(from, pair.Value, map);
            copy.name = src.name + "(Clone)";
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = pose?.position ?? src.transform.localPosition;
            copy.transform.localRotation = pose?.rotation ?? src.transform.localRotation;
            copy.m_active = src.m_active;
            if (copy.activeInHierarchy) Wake(copy);
            return copy;
        }

        private static GameObject CloneTree(GameObject src, Dictionary<object, object> map)
        {
            var copy = new GameObject(src.name) { m_active = false };
            map[src] = copy;
            map[src.transform] = copy.transform;
            copy.transform.localScale = src.transform.localScale;
            foreach (var c in src.m_components.Where(c => !(c is Transform)))
            {
                var d = copy.Add(c.GetType());
                map[c] = d;
                if (c is Behaviour b) ((Behaviour)d).enabled = b.enabled;
            }
            foreach (Transform child in src.transform)
            {
                var cc = CloneTree(child.gameObject, map);
                cc.transform.SetParent(copy.transform, false);
                cc.transform.localPosition = child.localPosition;
                cc.transform.localRotation = child.localRotation;
                cc.m_active = child.gameObject.m_active;
            }
            return copy;
        }

        private static IEnumerable<FieldInfo> Serialized(Type type, Type stop)
        {
            for (var t = type; t != null && t != stop; t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if ((f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsDefined(typeof(NonSerializedAttribute)) && !f.IsInitOnly)
                        yield return f;
        }

        private static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            // Only fields are copied, so property state such as Rigidbody.isKinematic, useGravity
            // or Camera.fieldOfView starts at its default in the copy, unlike Unity, which copies
            // a built-in component's settings.
            foreach (var f in Serialized(from.GetType(), from is Component ? typeof(MonoBehaviour) : typeof(object)))
                if (CopyValue(f.GetValue(from), map, out var v)) f.SetValue(to, v);
        }

        private static bool CopyValue(object value, Dictionary<object, object> map, out object copy)
        {
            copy = value;
            switch (value)
            {
                case null: case string _: case ValueType _: return true;
                case Object o: copy = map.TryGetValue(o, out var mine) ? mine : o; return true;
                case Array a:
                    var arr = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) if (CopyValue(a.GetValue(i), map, out var e)) arr.SetValue(e, i);
                    copy = arr;
                    return true;
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var l = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) l.Add(CopyValue(item, map, out var e2) ? e2 : null);
                    copy = l;
                    return true;
            }
            if (!value.GetType().IsDefined(typeof(SerializableAttribute), false) || value is Delegate) return false;
            copy = Activator.CreateInstance(value.GetType(), true);
            CopyFields(value, copy, map);
            return true;
        }
    }

    public static class Resources
    {
        /// <summary>Every object of the type, prefabs and inactive ones included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Frames.Find<T>(true);
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event Action quitting;
        public static bool runInBackground { get; set; }
        public static bool isQuitting { get; private set; }
        public static void Quit() { isQuitting = true; quitting?.Invoke(); }
        internal static void Log(string text, string stack, LogType type) => logMessageReceived?.Invoke(text, stack, type);
    }

    public static class Debug
    {
        public static void LogException(Exception e)
        {
            Console.WriteLine(e);
            Application.Log(e.GetType().Name + ": " + e.Message, e.StackTrace, LogType.Exception);
        }    }

    public static class Random
    {
        private static readonly System.Random s_random = new System.Random();
        public static float value => (float)s_random.NextDouble();
        public static float Range(float min, float max) => min + (max - min) * value;
        public static int Range(int min, int max) => max <= min ? min : s_random.Next(min, max);
    }

    public static class QualitySettings
    {
        public static int globalTextureMipmapLimit { get; set; }
    }

    /// <summary>No screen here: nothing is captured.</summary>
    public static class ScreenCapture
    {
        public static void CaptureScreenshot(string filename) { }
    }

    public class Rigidbody : Component
    {
        public float mass = 1f;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Vector3 linearVelocity { get; set; }
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
    }

    public class Collider : Component { }
    public class CapsuleCollider : Collider
    {
        public float radius = 0.5f;
        public float height = 2f;
    }

    /// <summary>No renderer here: there is no main camera.</summary>
    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public static Camera main => null;
    }

    public class Shader : Object
    {
        /// <summary>
        /// Any name gives a new shader, unlike Unity, which returns null for a shader it cannot
        /// find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Color color { get; set; } = Color.white;
        public Material(Shader shader) { name = shader?.name ?? ""; }
    }

    /// <summary>No renderer here: textures and sprites hold no pixels.</summary>
    public class Texture2D : Object
    {
        public Texture2D(int width, int height) { }
    }

    public sealed class Sprite : Object
    {
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite();
    }

    public class Mesh : Object
    {
        private readonly List<int[]> _subMeshes = new List<int[]> { new int[0] };
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public int subMeshCount
        {
            get => _subMeshes.Count;
            set { while (_subMeshes.Count < value) _subMeshes.Add(new int[0]); _subMeshes.RemoveRange(value, _subMeshes.Count - value); }
        }
        public int[] triangles => _subMeshes.SelectMany(t => t).ToArray();
        public void SetTriangles(List<int> triangles, int submesh) => _subMeshes[submesh] = triangles.ToArray();
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public Material[] sharedMaterials = new Material[0];
    }
    public class MeshRenderer : Renderer { }
}
