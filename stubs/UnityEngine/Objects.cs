// Stand-in for Unity's object model (not Unity): objects, game objects, components and a real
// transform hierarchy. Destroyed objects compare equal to null, as the engine's do.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public string name { get; set; } = "";
        /// <summary>
        /// Destroys at once here, where Unity destroys at the end of the frame; the overload with a
        /// delay ignores the delay.
        /// </summary>
        public static void Destroy(Object target) => DestroyImmediate(target);
        public static void Destroy(Object target, float delay) => DestroyImmediate(target);
        public static void DestroyImmediate(Object target)
        {
            if (target is null || target.destroyed) return;
            target.OnDestroyed();
        }
        internal virtual void OnDestroyed() => destroyed = true;
        /// <summary>
        /// Inactive objects are searched too, unlike Unity, which skips them by default.
        /// </summary>
        public static T FindAnyObjectByType<T>() where T : Object { foreach (GameObject go in GameObject.All) if (go.GetComponent<T>() is T found) return found; return null; }
        static bool Alive(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class GameObject : Object
    {
        /// <summary>Every live game object, in creation order; the host walks it each frame.</summary>
        public static readonly List<GameObject> All = new List<GameObject>();
        readonly List<Component> components = new List<Component>();
        bool active = true;
        public Transform transform { get; }
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public GameObject gameObject => this;
        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name; transform = new Transform(); Attach(transform); All.Add(this);
            foreach (Type type in types) AddComponent(type);
        }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only sets the flag; Unity also calls OnEnable or OnDisable.
        /// </summary>
        public void SetActive(bool value) => active = value;
        void Attach(Component component) { component.gameObject = this; component.name = name; components.Add(component); }
        public Component AddComponent(Type type)
        {
            // Awake runs even on an inactive object and OnEnable never follows, unlike Unity,
            // which waits until the object is active.
            Component component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            // Awake runs inside AddComponent, as in the engine.
            if (component is MonoBehaviour behaviour) behaviour.RunAwake();
            return component;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() where T : class { foreach (Component c in components) if (c is T t && !c.destroyed) return t; return null; }
        public Component GetComponent(Type type) { foreach (Component c in components) if (type.IsInstanceOfType(c) && !c.destroyed) return c; return null; }
        /// <summary>
        /// Inactive children are searched too, here and in GetComponentsInChildren, where Unity
        /// skips them by default.
        /// </summary>
        public T GetComponentInChildren<T>() where T : class
        {
            T own = GetComponent<T>(); if (own != null) return own;
            foreach (Transform child in transform) { T found = child.gameObject.GetComponentInChildren<T>(); if (found != null) return found; }
            return null;
        }
        public T[] GetComponentsInChildren<T>() where T : class
        {
            List<T> found = new List<T>();
            void Walk(GameObject go) { foreach (Component c in go.components) if (c is T t && !c.destroyed) found.Add(t); foreach (Transform child in go.transform) Walk(child.gameObject); }
            Walk(this); return found.ToArray();
        }
        public IReadOnlyList<Component> Components => components;
        /// <summary>
        /// Matches whole names only; Unity also accepts a slash-separated path.
        /// </summary>
        public static GameObject Find(string name) { foreach (GameObject go in All) if (go.name == name && go.activeInHierarchy) return go; return null; }
        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            for (int i = transform.childCount - 1; i >= 0; i--) DestroyImmediate(transform.GetChild(i).gameObject);
            foreach (Component c in components.ToArray()) if (!c.destroyed) { if (c is MonoBehaviour b) b.RunOnDestroy(); c.destroyed = true; }
            transform.SetParent(null);
            All.Remove(this);
        }
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Primitives.Create(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            // Unity gives capsules and cylinders a CapsuleCollider and planes and quads a
            // MeshCollider; here every shape but the sphere gets a BoxCollider.
            go.AddComponent(type == PrimitiveType.Sphere ? typeof(SphereCollider) : typeof(BoxCollider));
            return go;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() where T : class => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() where T : class => gameObject.GetComponentsInChildren<T>();
        internal override void OnDestroyed() { base.OnDestroyed(); if (this is MonoBehaviour b) b.RunOnDestroy(); }
    }

    public class Transform : Component, IEnumerable
    {
        readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get => parentTransform; set => SetParent(value); }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.GetEnumerator();
        public void SetParent(Transform newParent) => SetParent(newParent, true);
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 p = position, s = lossyScale; Quaternion r = rotation;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays) { position = p; rotation = r; Vector3 ps = newParent == null ? Vector3.one : newParent.lossyScale; localScale = new Vector3(Div(s.x, ps.x), Div(s.y, ps.y), Div(s.z, ps.z)); }
        }
        static float Div(float a, float b) => b == 0 ? a : a / b;
        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }
        public Vector3 lossyScale => parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (p - position), s = lossyScale;
            return new Vector3(Div(local.x, s.x), Div(local.y, s.y), Div(local.z, s.z));
        }
        public void LookAt(Vector3 target) => rotation = Quaternion.LookRotation(target - position);
        public void LookAt(Transform target) => LookAt(target.position);
        /// <summary>
        /// Searches direct children only, by exact name; Unity also follows slash-separated paths.
        /// </summary>
        public Transform Find(string childName) { foreach (Transform child in children) if (child.gameObject.name == childName) return child; return null; }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class Coroutine
    {
        internal readonly Stack<IEnumerator> Frames = new Stack<IEnumerator>();
        internal object Waiting;
        internal float Due;
    }

    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { public readonly float Seconds; public WaitForSeconds(float seconds) { Seconds = seconds; } }

    /// <summary>
    /// The host calls Update, LateUpdate and OnGUI through reflection each frame and advances
    /// coroutines and Invoke timers with Tick.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        readonly List<Coroutine> coroutines = new List<Coroutine>();
        readonly List<(string method, float due)> invokes = new List<(string, float)>();
        internal void RunAwake() => Call("Awake");
        internal void RunOnDestroy() => Call("OnDestroy");
        public void Call(string method) => GetType().GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.Invoke(this, null);
        public Coroutine StartCoroutine(IEnumerator routine) { Coroutine c = new Coroutine(); c.Frames.Push(routine); coroutines.Add(c); Advance(c, Time.time); return c; }
        public void Invoke(string method, float delay) => invokes.Add((method, Time.time + delay));

        /// <summary>Runs due Invoke calls, then resumes coroutines; endOfFrame resumes only those waiting for the frame's end.</summary>
        public void Tick(bool endOfFrame)
        {
            if (!endOfFrame)
                foreach (var invoke in invokes.ToArray()) if (invoke.due <= Time.time && invokes.Remove(invoke)) Call(invoke.method);
            foreach (Coroutine c in coroutines.ToArray())
                if ((c.Waiting is WaitForEndOfFrame) == endOfFrame && (c.Waiting is not WaitForSeconds || Time.time >= c.Due)) Advance(c, Time.time);
        }

        void Advance(Coroutine c, float now)
        {
            while (c.Frames.Count > 0)
            {
                IEnumerator top = c.Frames.Peek();
                if (!top.MoveNext()) { c.Frames.Pop(); continue; }
                c.Waiting = top.Current;
                if (top.Current is IEnumerator nested) { c.Frames.Push(nested); continue; }
                if (top.Current is WaitForSeconds wait) c.Due = now + wait.Seconds;
                return;
            }
            coroutines.Remove(c);
        }
    }
}
