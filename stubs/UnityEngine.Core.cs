// Stand-in for Unity's object model (UnityEngine): objects that compare equal to null once
// destroyed, game objects with components and a transform hierarchy, behaviours that receive
// Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnDisable and OnDestroy, and Time.
// Host.PlayFrame plays one frame through the player loop (see UnityEngine.LowLevel.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;
        internal bool Destroyed;

        public string name { get; set; } = "";

        public int GetInstanceID() => _id;

        private static bool Alive(Object o) => o is not null && !o.Destroyed;

        public static bool operator ==(Object a, Object b) =>
            !Alive(a) && !Alive(b) || ReferenceEquals(a, b) && Alive(a);

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => Alive(o);

        /// <summary>
        /// This compares references only, so a destroyed object's Equals(null) is false here.
        /// Unity's Equals treats a destroyed object as equal to null, as its == operator does.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => _id;

        /// <summary>
        /// This gives the bare name, while Unity's ToString adds the object's type in parentheses
        /// after the name.
        /// </summary>
        public override string ToString() => name;

        /// <summary>Destroyed at the end of the frame, as in Unity.</summary>
        public static void Destroy(Object o)
        {
            if (Alive(o)) Host.Pending.Add(o);
        }

        public static void DestroyImmediate(Object o)
        {
            if (!Alive(o)) return;
            switch (o)
            {
                case GameObject go:
                    go.Wipe();
                    break;
                // A Transform is removed here like any other component, whereas Unity refuses to
                // destroy a Transform on its own.
                case Component c:
                    c.gameObject.RemoveComponent(c);
                    break;
                default:
                    o.Destroyed = true;
                    break;
            }
        }

        /// <summary>
        /// Unlike Unity's FindObjectsByType, this takes no sort-mode argument and collects only
        /// components. Asking for GameObject therefore gives an empty array, where Unity returns
        /// the active game objects.
        /// </summary>
        public static T[] FindObjectsByType<T>() where T : Object =>
            Host.Objects.Where(go => !go.Destroyed && go.activeInHierarchy).SelectMany(go => go.GetComponents<T>()).ToArray();

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            // A null original ends in a NullReferenceException here, while Unity throws an
            // ArgumentException for a null original.
            var source = original as GameObject ?? (original as Component)?.gameObject;
            var copy = source.CloneTree(parent);
            copy.WakeTree();
            return original is GameObject ? copy as T : copy.GetComponent(original.GetType()) as T;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var source = original as GameObject ?? (original as Component)?.gameObject;
            var copy = source.CloneTree(null);
            copy.transform.localPosition = position;
            copy.transform.localRotation = rotation;
            copy.WakeTree();
            return original is GameObject ? copy as T : copy.GetComponent(original.GetType()) as T;
        }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private bool _active = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Host.Objects.Add(this);
            transform = Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            transform.Attach(this);
            _components.Add(transform);
            foreach (var type in components.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(type);
        }

        public Transform transform { get; }

        public GameObject gameObject => this;

        public bool activeSelf => _active;

        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public int layer { get; set; }

        public void SetActive(bool on)
        {
            if (_active == on) return;
            var before = Behaviours().Where(b => b.Live).ToList();
            _active = on;
            if (on) WakeTree();
            else foreach (var b in before) b.Send("OnDisable");
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            // Attributes such as RequireComponent and DisallowMultipleComponent are never looked
            // at here, whereas Unity adds the required components and refuses a second one.
            var c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            _components.Add(c);
            if (c is Behaviour b) Host.Behaviours.Add(b);
            if (activeInHierarchy) c.Wake();
            return c;
        }

        public T GetComponent<T>() => GetComponents<T>().FirstOrDefault();

        public T[] GetComponents<T>() => _components.Where(c => !c.Destroyed).OfType<T>().ToArray();

        public Component GetComponent(Type type) => _components.FirstOrDefault(c => !c.Destroyed && type.IsInstanceOfType(c));

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            Tree().Where(go => includeInactive || go.activeInHierarchy).SelectMany(go => go._components.Where(c => !c.Destroyed).OfType<T>()).ToArray();

        public T GetComponentInParent<T>()
        {
            // Inactive parents are searched as well, while Unity's GetComponentInParent without
            // includeInactive skips components on inactive game objects.
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        internal IEnumerable<GameObject> Tree() =>
            new[] { this }.Concat(transform.Children.SelectMany(c => c.gameObject.Tree()));

        internal IEnumerable<Behaviour> Behaviours() => Tree().SelectMany(go => go._components.OfType<Behaviour>());

        internal void WakeTree()
        {
            foreach (var go in Tree().Where(g => g.activeInHierarchy).ToList())
            {
                foreach (var c in go._components.ToList()) c.Wake();
            }
        }

        internal void RemoveComponent(Component c)
        {
            c.Unwake();
            _components.Remove(c);
        }

        internal void Wipe()
        {
            foreach (var child in transform.Children.ToList()) child.gameObject.Wipe();
            foreach (var c in _components.ToList()) c.Unwake();
            transform.SetParent(null);
            Destroyed = true;
        }

        internal GameObject CloneTree(Transform parent)
        {
            var copy = new GameObject(name + "(Clone)", transform.GetType()) { _active = _active, layer = layer };
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            copy.transform.SetParent(parent, false);
            foreach (var c in _components.Where(c => c is not Transform && !c.Destroyed))
            {
                var twin = c.Twin();
                twin.Attach(copy);
                copy._components.Add(twin);
                if (twin is Behaviour b) Host.Behaviours.Add(b);
            }
            foreach (var child in transform.Children.ToList())
            {
                var childCopy = child.gameObject.CloneTree(copy.transform);
                childCopy.name = child.gameObject.name;
            }
            return copy;
        }
    }

    public class Component : Object
    {
        private bool _awake;

        public GameObject gameObject { get; private set; }

        public Transform transform => gameObject.transform;

        public new string name { get => gameObject.name; set => gameObject.name = value; }

        internal void Attach(GameObject go) => gameObject = go;

        internal Component Twin()
        {
            // MemberwiseClone copies every field, including private and non-serialized ones, and
            // shares referenced lists and objects with the original. Unity copies only serialized
            // fields and points references that lead into the cloned hierarchy at the copies,
            // which this never does.
            var twin = (Component)MemberwiseClone();
            twin._awake = false;
            twin.Copied();
            return twin;
        }

        /// <summary>Lets a copied component take fresh state of its own, as Unity's copy does.</summary>
        internal virtual void Copied() { }

        internal void Wake()
        {
            if (Destroyed) return;
            if (!_awake)
            {
                _awake = true;
                Send("Awake");
            }
            if (this is Behaviour b && b.enabled) Send("OnEnable");
        }

        internal void Unwake()
        {
            if (Destroyed) return;
            if (this is Behaviour { enabled: true } && gameObject.activeInHierarchy) Send("OnDisable");
            if (_awake) Send("OnDestroy");
            Destroyed = true;
        }

        internal void Send(string method)
        {
            var found = Host.Find(GetType(), method);
            if (found == null) return;
            try
            {
                // A Start written as an IEnumerator is called here, but its enumerator is dropped,
                // so its body never runs. Unity runs such a Start as a coroutine.
                found.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                // Here the exception is rethrown and ends the frame, while Unity logs an exception
                // thrown from a message and goes on with the other behaviours.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        internal bool Started;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (gameObject != null && gameObject.activeInHierarchy) Send(value ? "OnEnable" : "OnDisable");
            }
        }

        internal bool Live => !Destroyed && _enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> Children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get => _parent;
            set => SetParent(value);
        }

        public int childCount => Children.Count;

        public Transform GetChild(int index) => Children[index];

        public void SetParent(Transform to) => SetParent(to, true);

        public void SetParent(Transform to, bool worldPositionStays)
        {
            var position = this.position;
            var rotation = this.rotation;
            _parent?.Children.Remove(this);
            _parent = to;
            to?.Children.Add(this);
            if (worldPositionStays)
            {
                this.position = position;
                this.rotation = rotation;
            }
        }

        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.Children.FirstOrDefault(c => c.gameObject.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        public Vector3 lossyScale
        {
            get
            {
                var s = localScale;
                for (var p = _parent; p != null; p = p._parent) s = Scale(s, p.localScale);
                return s;
            }
        }

        public Vector3 forward
        {
            get => rotation * Vector3.forward;
            set => rotation = Quaternion.LookRotation(value);
        }

        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            var local = localPosition + localRotation * Scale(localScale, p);
            return _parent == null ? local : _parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var local = (_parent == null ? p : _parent.InverseTransformPoint(p)) - localPosition;
            var turned = Quaternion.Inverse(localRotation) * local;
            return new Vector3(turned.x / localScale.x, turned.y / localScale.y, turned.z / localScale.z);
        }

        public Vector3 TransformVector(Vector3 v) => rotation * Scale(lossyScale, v);

        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        private static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
    }

    /// <summary>
    /// The engine's side that the host drives: plays frames through the player loop, runs the
    /// behaviours' messages and destroys what was destroyed during the frame.
    /// </summary>
    public static class Host
    {
        internal static readonly List<Behaviour> Behaviours = new List<Behaviour>();
        internal static readonly List<Object> Pending = new List<Object>();
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();
        private static float _fixedDue;

        internal static MethodInfo Find(Type type, string method)
        {
            if (Methods.TryGetValue((type, method), out var found)) return found;
            for (var t = type; t != null && found == null; t = t.BaseType)
            {
                found = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            }
            return Methods[(type, method)] = found;
        }

        /// <summary>Plays one frame of the given length: fixed steps, Update, animation, LateUpdate.</summary>
        public static void PlayFrame(float seconds = 0.02f)
        {
            Time.deltaTime = seconds;
            Time.time += seconds;
            _fixedDue += seconds;
            foreach (var b in Live().Where(b => !b.Started).ToList())
            {
                b.Started = true;
                b.Send("Start");
            }
            LowLevel.PlayerLoop.Run();
            foreach (var o in Pending.ToList()) DestroyNow(o);
            Pending.Clear();
            Behaviours.RemoveAll(b => b.Destroyed);
            Objects.RemoveAll(go => go.Destroyed);
        }

        /// <summary>Plays frames until the given seconds have passed.</summary>
        public static void Play(float seconds, float frame = 0.02f)
        {
            for (var t = 0f; t < seconds - 1e-4f; t += frame) PlayFrame(frame);
        }

        internal static void FixedSteps(Action step)
        {
            while (_fixedDue >= Time.fixedDeltaTime - 1e-6f)
            {
                _fixedDue -= Time.fixedDeltaTime;
                step();
            }
        }

        internal static IEnumerable<Behaviour> Live() => Behaviours.Where(b => b.Live).ToList();

        internal static void Run(string message)
        {
            foreach (var b in Live())
            {
                if (b.Live) b.Send(message);
            }
        }

        private static void DestroyNow(Object o) => Object.DestroyImmediate(o);
    }
}
