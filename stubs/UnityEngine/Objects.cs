// Stand-in for the Unity engine: Object, GameObject, Component, Transform, Behaviour,
// MonoBehaviour and the object searches.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode
    {
        None = 0,
    }

    public class Object
    {
        private static int _nextId;
        // Every live object, for the searches and EngineLoop.Reset; compacted once a frame.
        internal static readonly List<Object> Live = new List<Object>();
        private readonly int _id;
        private string _name = "";
        internal bool Destroyed;

        public Object()
        {
            lock (Live)
            {
                _id = ++_nextId;
                Live.Add(this);
            }
        }

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public int GetInstanceID() { return _id; }

        // A destroyed object counts as null, the engine's rule.
        private static bool Gone(Object o) { return ReferenceEquals(o, null) || o.Destroyed; }
        public static bool operator ==(Object a, Object b) { return Gone(a) || Gone(b) ? Gone(a) && Gone(b) : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object other) { return (other == null || other is Object) && this == (Object)other; }
        public override int GetHashCode() { return _id; }
        public override string ToString() { return _name + " (" + GetType().Name + ")"; }

        // At once, not at the frame's end: OnDestroy runs while the object is still alive, then
        // it (and a game object's components and children) compares == null.
        public static void Destroy(Object obj)
        {
            if (!Gone(obj)) obj.DestroyNow();
        }

        internal virtual void DestroyNow() { Destroyed = true; }

        // There are no scene loads here.
        public static void DontDestroyOnLoad(Object target) { }

        internal static List<Object> Snapshot()
        {
            lock (Live) return new List<Object>(Live);
        }

        internal static void CompactLive()
        {
            lock (Live) Live.RemoveAll(o => o.Destroyed);
        }

        // Live objects of type T; components only on active objects.
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            return Snapshot().FindAll(o => o is T && !o.Destroyed && (!(o is Component c) || c.gameObject.activeInHierarchy)).ConvertAll(o => (T)o).ToArray();
        }
    }

    public static class Resources
    {
        // Every live object of type T, active or not.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return Object.Snapshot().FindAll(o => o is T && !o.Destroyed).ConvertAll(o => (T)o).ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.Attach(this);
            Components.Add(transform);
        }

        public Transform transform { get; }
        /// <summary>
        /// Any int is stored; Unity accepts only layers 0 to 31 and reports an error otherwise.
        /// </summary>
        public int layer { get; set; }
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            // Only the flag changes and the scene version moves; Unity also runs OnEnable or
            // OnDisable on the object's behaviours, which never happens here.
            _activeSelf = value;
            Transform.ActivityChanged();
        }

        // Awake runs as the component is added.
        public T AddComponent<T>() where T : Component
        {
            var c = (T)Activator.CreateInstance(typeof(T), true);
            c.Attach(this);
            Components.Add(c);
            if (c is Collider col) Collider.Register(col);
            // Awake runs at once even when the object is inactive; Unity waits until the object
            // first becomes active.
            if (c is MonoBehaviour mb) mb.Added();
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in Components)
            {
                if (!c.Destroyed && c is T t) return t;
            }
            return default;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>() { return Components.FindAll(c => !c.Destroyed && c is T).ConvertAll(c => (T)(object)c).ToArray(); }

        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            GetComponentsInChildren(includeInactive, list);
            return list.ToArray();
        }

        // Depth first: this object's components, then each child's.
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            Collect(includeInactive, result);
        }

        private void Collect<T>(bool includeInactive, List<T> into)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component c in Components)
            {
                if (!c.Destroyed && c is T t) into.Add(t);
            }
            foreach (Transform child in transform.Children) child.gameObject.Collect(includeInactive, into);
        }

        public T GetComponentInParent<T>()
        {
            // Inactive objects are searched too, whereas Unity's GetComponentInParent without
            // arguments skips components on inactive objects.
            T c = GetComponent<T>();
            return c != null || transform.parent == null ? c : transform.parent.gameObject.GetComponentInParent<T>();
        }

        internal override void DestroyNow()
        {
            foreach (MonoBehaviour mb in GetComponentsInChildren<MonoBehaviour>(true)) mb.CallOnDestroy();
            foreach (Component c in GetComponentsInChildren<Component>(true))
            {
                c.Destroyed = true;
                c.gameObject.Destroyed = true;
            }
            transform.SetParent(null, true);
            Transform.ActivityChanged();
        }
    }

    public class Component : Object
    {
        internal void Attach(GameObject go) { gameObject = go; }

        public GameObject gameObject { get; private set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public bool TryGetComponent<T>(out T component) { return gameObject.TryGetComponent(out component); }
        public T[] GetComponents<T>() { return gameObject.GetComponents<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive) { return gameObject.GetComponentInChildren<T>(includeInactive); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { gameObject.GetComponentsInChildren(includeInactive, result); }
        public T GetComponentInParent<T>() { return gameObject.GetComponentInParent<T>(); }

        // A transform goes only with its object.
        internal override void DestroyNow()
        {
            if (this is Transform) return;
            (this as MonoBehaviour)?.CallOnDestroy();
            Destroyed = true;
            if (this is Collider) Collider.SceneChanged();
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Only stores the flag; no OnEnable or OnDisable runs, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        // The engine's messages, found by name on the class or a base class, any access.
        internal sealed class Messages
        {
            /// <summary>
            /// Only these five messages are looked up, so OnEnable, LateUpdate, FixedUpdate and
            /// Unity's other messages never run here.
            /// </summary>
            public MethodInfo Awake, Start, Update, OnGUI, OnDestroy;
        }

        private static readonly Dictionary<Type, Messages> _messages = new Dictionary<Type, Messages>();
        internal static readonly List<MonoBehaviour> All = new List<MonoBehaviour>();
        internal bool Started;
        private bool _destroyCalled;

        internal Messages Calls
        {
            get
            {
                lock (_messages)
                {
                    Type type = GetType();
                    if (!_messages.TryGetValue(type, out Messages m))
                    {
                        _messages[type] = m = new Messages
                        {
                            Awake = Method(type, "Awake"),
                            Start = Method(type, "Start"),
                            Update = Method(type, "Update"),
                            OnGUI = Method(type, "OnGUI"),
                            OnDestroy = Method(type, "OnDestroy"),
                        };
                    }
                    return m;
                }
            }
        }

        private static MethodInfo Method(Type type, string name)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            MethodInfo mi = null;
            for (Type t = type; mi == null && t != typeof(MonoBehaviour); t = t.BaseType) mi = t.GetMethod(name, flags, null, Type.EmptyTypes, null);
            return mi;
        }

        internal void Added()
        {
            lock (All) All.Add(this);
            EngineLoop.Call(this, Calls.Awake);
        }

        internal void CallOnDestroy()
        {
            if (_destroyCalled) return;
            _destroyCalled = true;
            EngineLoop.Call(this, Calls.OnDestroy);
        }
    }

    public class Transform : Component
    {
        // Moves with any transform or activity change, so cached world matrices refresh.
        private static int _stamp;
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;
        internal readonly List<Transform> Children = new List<Transform>();
        private Affine _world;
        private int _worldStamp = -1;

        internal static void ActivityChanged()
        {
            _stamp++;
            Collider.SceneChanged();
        }

        // Physics hears of it only when a collider sits at or below the change.
        private void Changed()
        {
            _stamp++;
            if (gameObject.GetComponentsInChildren<Collider>(true).Length > 0) Collider.SceneChanged();
        }

        internal Affine LocalToWorld
        {
            get
            {
                if (_worldStamp != _stamp)
                {
                    // Scale is always one, so positions and collider shapes are never scaled,
                    // unlike Unity, where a transform's scale applies to both.
                    Affine local = Affine.TRS(_localPosition, _localRotation, Vector3.one);
                    _world = parent != null ? parent.LocalToWorld * local : local;
                    _worldStamp = _stamp;
                }
                return _world;
            }
        }

        public Vector3 localPosition { get => _localPosition; set { _localPosition = value; Changed(); } }

        public Vector3 position
        {
            get => LocalToWorld.T;
            set { _localPosition = parent != null ? parent.InverseTransformPoint(value) : value; Changed(); }
        }

        public Quaternion rotation
        {
            get => parent != null ? parent.rotation * _localRotation : _localRotation;
            set { _localRotation = parent != null ? Quaternion.Inverse(parent.rotation) * value : value; Changed(); }
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Transform parent { get; private set; }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            this.parent?.Children.Remove(this);
            this.parent = parent;
            parent?.Children.Add(this);
            if (worldPositionStays)
            {
                _localPosition = parent != null ? parent.InverseTransformPoint(pos) : pos;
                _localRotation = parent != null ? Quaternion.Inverse(parent.rotation) * rot : rot;
            }
            Changed();
        }

        public Vector3 TransformPoint(Vector3 position) { return LocalToWorld.Point(position); }
        public Vector3 InverseTransformPoint(Vector3 position) { return LocalToWorld.Inverse().Point(position); }
    }
}
