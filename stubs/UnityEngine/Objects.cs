// Stand-in for Unity's object model (UnityEngine): objects that compare equal to null once
// destroyed, game objects with components, the transform tree with RectTransform's layout maths,
// copying a hierarchy, and the frame loop that calls Awake, Start, Update and LateUpdate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; } = "";
        internal bool destroyed;

        private static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object u ? this == u : o == null && Dead(this);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>Takes effect at the end of the frame.</summary>
        public static void Destroy(Object o)
        {
            if (!Dead(o)) Engine.ToDestroy.Add(o);
        }

        /// <summary>
        /// Every MonoBehaviour in the copy gets Awake here, inactive ones included, whereas Unity
        /// awakens a cloned behaviour only once its game object is active in the hierarchy.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<object, object>();
            GameObject copy = Copier.Shell(source, map);
            Copier.Fill(map);
            copy.transform.SetParent(parent, false);
            foreach (var c in copy.GetComponentsInChildren<MonoBehaviour>(true)) Engine.Added(c);
            return (T)map[original];
        }

        public override string ToString() => name;
    }

    /// <summary>Copies a hierarchy: references that point inside the original point into the copy.</summary>
    internal static class Copier
    {
        internal static GameObject Shell(GameObject source, Dictionary<object, object> map)
        {
            var go = new GameObject(source.name);
            go.components.Clear();
            go._active = source._active;
            map[source] = go;
            foreach (var c in source.components)
            {
                var clone = (Component)Activator.CreateInstance(c.GetType(), true);
                clone.gameObject = go;
                go.components.Add(clone);
                map[c] = clone;
            }
            foreach (Transform child in source.transform)
                Shell(child.gameObject, map).transform.SetParent(go.transform, false);
            return go;
        }

        /// <summary>
        /// Copies every instance field, private ones included, while Unity's Instantiate copies
        /// only serialized fields and leaves the others as a fresh instance has them.
        /// </summary>
        internal static void Fill(Dictionary<object, object> map)
        {
            foreach (var pair in map)
            {
                if (!(pair.Key is Component from)) continue;
                for (Type t = from.GetType(); t != typeof(Object); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.Name == "_parent" || f.Name == "_children" || f.Name.Contains("gameObject") || f.Name == "started") continue;
                        f.SetValue(pair.Value, Map(f.GetValue(from), map));
                    }
            }
        }

        private static object Map(object value, Dictionary<object, object> map)
        {
            if (value == null) return null;
            if (map.TryGetValue(value, out object mapped)) return mapped;
            if (value is IList list && value.GetType().IsGenericType)
            {
                var copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (var v in list) copy.Add(Map(v, map));
                return copy;
            }
            if (value is Array array && !(value is byte[]))
            {
                var copy = (Array)array.Clone();
                for (int i = 0; i < copy.Length; i++) copy.SetValue(Map(array.GetValue(i), map), i);
                return copy;
            }
            return value;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool _active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = Array.IndexOf(components, typeof(RectTransform)) >= 0;
            this.components.Add(rect ? new RectTransform { gameObject = this } : new Transform { gameObject = this });
            foreach (var t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public GameObject gameObject => this;
        public Transform transform => (Transform)components[0];
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only flips the flag: unlike Unity, activating or deactivating an object here calls no
        /// Awake, OnEnable or OnDisable.
        /// </summary>
        public void SetActive(bool value) { _active = value; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// Awake runs at once even on an inactive game object, unlike Unity, which waits until the
        /// object becomes active.
        /// </summary>
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour mb) Engine.Added(mb);
            return c;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (var c in components) if (c is T t && !c.destroyed) return t;
            return null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found) where T : class
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (var c in go.components) if (c is T t && !c.destroyed) found.Add(t);
            foreach (Transform child in go.transform) Collect(child.gameObject, includeInactive, found);
        }

        public T GetComponentInParent<T>(bool includeInactive = false) where T : class
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    var c = t.gameObject.GetComponent<T>();
                    if (c != null) return c;
                }
            return null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        /// <summary>A component's name is its game object's.</summary>
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) where T : class => gameObject.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain field here, so changing it calls no OnEnable or OnDisable, as Unity's enabled
        /// property does.
        /// </summary>
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();
        private Vector3 _localPosition;
        public Vector3 localScale = Vector3.one;

        public virtual Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Transform parent => _parent;
        public IEnumerator GetEnumerator() => new List<Transform>(_children).GetEnumerator();

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            Vector3 world = position;
            if (_parent != null) _parent._children.Remove(this);
            _parent = p;
            if (p != null) p._children.Add(this);
            if (worldPositionStays) position = world;
        }

        /// <summary>A child by name, or by a path of names such as "a/b".</summary>
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/'))
            {
                Transform next = null;
                foreach (var c in t._children) if (c.gameObject.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public void SetAsFirstSibling() { if (_parent != null) { _parent._children.Remove(this); _parent._children.Insert(0, this); } }
        public void SetAsLastSibling() { if (_parent != null) { _parent._children.Remove(this); _parent._children.Add(this); } }

        public bool IsChildOf(Transform t)
        {
            for (Transform p = this; p != null; p = p._parent) if (p == t) return true;
            return false;
        }

        /// <summary>
        /// Applies only position and scale, because these transforms have no rotation, while
        /// Unity's transforms also apply the rotation.
        /// </summary>
        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 inParent = localPosition + Vector3.Scale(localScale, p);
            return _parent == null ? inParent : _parent.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 world)
        {
            Vector3 inParent = _parent == null ? world : _parent.InverseTransformPoint(world);
            Vector3 d = inParent - localPosition;
            return new Vector3(d.x / localScale.x, d.y / localScale.y, d.z / (localScale.z == 0f ? 1f : localScale.z));
        }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
    }

    /// <summary>
    /// Unity's layout: the rect's size is sizeDelta plus the anchors' share of the parent's rect,
    /// and the pivot sits at anchoredPosition from the anchor point the pivot picks.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta = new Vector2(100f, 100f);
        public Vector2 anchoredPosition;
        private float _z;

        private Rect ParentRect => parent is RectTransform p ? p.rect : Rect.zero;

        private Vector2 AnchorPoint
        {
            get
            {
                Rect pr = ParentRect;
                return new Vector2(pr.x + pr.width * (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x),
                                   pr.y + pr.height * (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y));
            }
        }

        public override Vector3 localPosition
        {
            get { Vector2 a = AnchorPoint; return new Vector3(a.x + anchoredPosition.x, a.y + anchoredPosition.y, _z); }
            set { Vector2 a = AnchorPoint; anchoredPosition = new Vector2(value.x - a.x, value.y - a.y); _z = value.z; }
        }

        public Rect rect
        {
            get
            {
                Rect pr = ParentRect;
                float w = sizeDelta.x + pr.width * (anchorMax.x - anchorMin.x);
                float h = sizeDelta.y + pr.height * (anchorMax.y - anchorMin.y);
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { Vector2 max = offsetMax; SetOffsets(value, max); }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { Vector2 min = offsetMin; SetOffsets(min, value); }
        }

        private void SetOffsets(Vector2 min, Vector2 max)
        {
            sizeDelta = max - min;
            anchoredPosition = min + Vector2.Scale(sizeDelta, pivot);
        }

        /// <summary>Bottom-left, top-left, top-right, bottom-right, in world space.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }
    }

    /// <summary>
    /// The player loop: Awake when a behaviour is added, Start before its first Update, then
    /// Update and LateUpdate on every active, enabled behaviour, then the frame's destroys.
    /// </summary>
    public static class Engine
    {
        private static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<Object> ToDestroy = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        internal static void Added(MonoBehaviour b)
        {
            Behaviours.Add(b);
            Call(b, "Awake");
        }

        private static void Call(MonoBehaviour b, string method)
        {
            var key = (b.GetType(), method);
            if (!Methods.TryGetValue(key, out MethodInfo m))
            {
                for (Type t = b.GetType(); m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[key] = m;
            }
            if (m == null) return;
            try { m.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        private static bool Live(MonoBehaviour b) => !b.destroyed && b.enabled && b.gameObject.activeInHierarchy;

        /// <summary>Runs one frame.</summary>
        public static void RunFrame()
        {
            // Time advances a fixed sixtieth of a second per frame, while Unity's Time.time
            // follows the real frame times.
            Time.frameCount++;
            Time.time += 1f / 60f;
            foreach (var b in Behaviours.ToArray())
            {
                if (!Live(b)) continue;
                if (!b.started) { b.started = true; Call(b, "Start"); }
                if (Live(b)) Call(b, "Update");
            }
            foreach (var b in Behaviours.ToArray())
                if (b.started && Live(b)) Call(b, "LateUpdate");
            Input.EndFrame();
            foreach (var o in ToDestroy.ToArray()) Kill(o);
            ToDestroy.Clear();
        }

        /// <summary>
        /// A Transform passed to Destroy falls to the last branch and is only marked destroyed,
        /// while Unity refuses to destroy a transform and logs an error.
        /// </summary>
        private static void Kill(Object o)
        {
            if (o.destroyed) return;
            if (o is GameObject go)
            {
                foreach (Transform child in go.transform) Kill(child.gameObject);
                foreach (var c in go.components) Gone(c);
                go.transform.SetParent(null, false);
                go.destroyed = true;
            }
            else if (o is Component c && !(o is Transform))
            {
                Gone(c);
                c.gameObject.components.Remove(c);
            }
            else o.destroyed = true;
        }

        private static void Gone(Component c)
        {
            if (c is MonoBehaviour b && Behaviours.Remove(b)) Call(b, "OnDestroy");
            c.destroyed = true;
        }
    }

    /// <summary>The keys: pressed this frame, or held across frames.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool GetKey(KeyCode key) => Held.Contains(key) || Down.Contains(key);

        /// <summary>The key goes down for the next frame only.</summary>
        public static void Press(KeyCode key) { Down.Add(key); }
        public static void Hold(KeyCode key, bool held) { if (held) Held.Add(key); else Held.Remove(key); }
        internal static void EndFrame() { Down.Clear(); }
    }

    public static class Time
    {
        public static float time;
        public static int frameCount;
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed size, while Unity reports the real screen or window size.
        /// </summary>
        public static int width = 1920;
        public static int height = 1080;
    }

    public static class Application
    {
        public static bool isBatchMode;
    }

    public static class SystemInfo
    {
        /// <summary>A server build draws nothing, so it has no graphics device.</summary>
        public static Rendering.GraphicsDeviceType graphicsDeviceType =>
            Application.isBatchMode ? Rendering.GraphicsDeviceType.Null : Rendering.GraphicsDeviceType.OpenGLCore;
    }

    /// <summary>The engine's own log: exceptions thrown out of a behaviour land here.</summary>
    public static class Debug
    {
        public static readonly List<string> Lines = new List<string>();
        public static void LogException(Exception e) { Lines.Add(e.ToString()); Console.Error.WriteLine(e); }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null, OpenGLCore }
}
