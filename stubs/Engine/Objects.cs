// Stand-in for UnityEngine's object model: Object, GameObject, Component, Transform, Behaviour,
// MonoBehaviour, coroutines, Time, Resources, Debug and scenes. Plain stand-in of the engine, not
// the engine: the hierarchy and components work for real, and Engine.Tick runs the messages
// (Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy) and coroutines of live
// behaviours the way a frame does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Imitates the engine's object model in plain C#: a GameObject owns a component list whose
    /// first entry is its Transform, transforms form the hierarchy, and the == operator treats
    /// destroyed objects as null. Creating, activating and destroying objects notifies Engine,
    /// which sends Awake, OnEnable, OnDisable and OnDestroy by reflection and keeps a list of live
    /// MonoBehaviours. Engine.Tick advances Time, then sends Start and Update, steps coroutines and
    /// sends LateUpdate, in DefaultExecutionOrder order. Instantiate deep-copies a hierarchy and
    /// remaps fields that point inside it to the copies.
    /// </summary>
    public enum FindObjectsSortMode { None, InstanceID }
    public enum HideFlags { None = 0, HideAndDontSave = 61, DontSave = 52 }

    public class Object
    {
        static int nextId;
        readonly int id = ++nextId;
        internal bool destroyed;
        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;
        public override string ToString() => name;
        static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object o) => o is Object u ? this == u : o == null && destroyed;
        public override int GetHashCode() => id;

        /// <summary>
        /// Destroy takes effect at once here, unlike Unity, which destroys the object at the end of
        /// the current frame; the delay overload ignores its delay, where Unity waits that many
        /// seconds.
        /// </summary>
        public static void Destroy(Object o) => DestroyImmediate(o);
        public static void Destroy(Object o, float delay) => DestroyImmediate(o);
        public static void DestroyImmediate(Object o)
        {
            if (Dead(o)) return;
            if (o is GameObject go) go.DestroyTree();
            else if (o is Transform t) throw new InvalidOperationException("Cannot destroy Transform component of " + t.gameObject.name);
            else if (o is Component c) c.DestroyComponent();
            else o.destroyed = true;
        }
        /// <summary>
        /// Does nothing in this stub; Unity moves the object into a scene that survives scene
        /// loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }
        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            if (Dead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go) return (T)(Object)Cloning.CloneTree(go, parent, worldPositionStays);
            if (original is Component c) return (T)(Object)Cloning.CloneTree(c.gameObject, parent, worldPositionStays).GetComponent(c.GetType());
            var copy = (T)original.MemberwiseClone();
            copy.CopyFrom(original);
            copy.name = original.name + "(Clone)";
            return copy;
        }
        internal virtual void CopyFrom(Object original) { }
        internal Object CloneShallow() => (Object)MemberwiseClone();

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        /// <summary>
        /// Includes inactive objects because it reads FindObjectsOfTypeAll, unlike Unity, which
        /// leaves inactive objects out by default; FindObjectsByType also ignores its sort mode
        /// here.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object => Resources.FindObjectsOfTypeAll(typeof(T)).OfType<T>().ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>();
        internal void NewId() => typeof(Object).GetField("id", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(this, ++nextId);
    }

    static class Cloning
    {
        internal static GameObject CloneTree(GameObject source, Transform parent, bool worldPositionStays)
        {
            var map = new Dictionary<Object, Object>();
            var root = Copy(source, map);
            root.name = source.name + "(Clone)";
            foreach (var pair in map) Remap(pair.Value, map);
            if (parent != null)
            {
                var world = (source.transform.position, source.transform.rotation);
                root.transform.SetParent(parent, false);
                if (worldPositionStays) root.transform.SetPositionAndRotation(world.position, world.rotation);
            }
            foreach (var go in root.transform.SelfAndDescendants().Select(t => t.gameObject).ToList())
                foreach (var c in go.components.ToList()) if (c is Behaviour b) Engine.Created(b);
            return root;
        }

        static GameObject Copy(GameObject source, Dictionary<Object, Object> map)
        {
            var go = (GameObject)source.CloneShallow();
            go.NewId();
            go.components = new List<Component>();
            map[source] = go;
            foreach (var c in source.components)
            {
                var copy = (Component)c.CloneShallow();
                copy.NewId();
                copy.CopyFrom(c);
                copy.gameObject = go;
                if (copy is MonoBehaviour mb) { mb.awoken = mb.started = false; mb.routines = new List<Coroutine>(); }
                go.components.Add(copy);
                map[c] = copy;
            }
            go.transform.children = new List<Transform>();
            go.transform.parent_ = null;
            Engine.objects.Add(go);
            foreach (var child in source.transform.children)
            {
                var c = Copy(child.gameObject, map);
                c.transform.parent_ = go.transform;
                go.transform.children.Add(c.transform);
            }
            return go;
        }

        static void Remap(Object target, Dictionary<Object, Object> map)
        {
            if (target is GameObject || target is Transform) return;
            for (var type = target.GetType(); type != null && type != typeof(Object); type = type.BaseType)
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.Name == "<gameObject>k__BackingField") continue;
                    var value = f.GetValue(target);
                    if (value is Object o && o is not null && map.TryGetValue(o, out var m)) f.SetValue(target, m);
                    else if (value is Object[] array && array.Any(a => a is not null && map.ContainsKey(a)))
                    {
                        var copy = (Object[])array.Clone();
                        for (int i = 0; i < copy.Length; i++) if (copy[i] is not null && map.TryGetValue(copy[i], out var n)) copy[i] = n;
                        f.SetValue(target, copy);
                    }
                }
        }
    }

    public sealed class GameObject : Object
    {
        internal List<Component> components = new List<Component>();
        bool selfActive = true;
        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            components.Add(new Transform { gameObject = this });
            Engine.objects.Add(this);
            foreach (var type in types) AddComponent(type);
        }
        public Transform transform => (Transform)components[0];
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        /// <summary>
        /// Every live object reports a scene named SampleScene, and nothing in this stub loads or
        /// switches scenes.
        /// </summary>
        public Scene scene => new Scene(destroyed ? null : "SampleScene");
        public bool activeSelf => selfActive;
        public bool activeInHierarchy => !destroyed && selfActive && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public GameObject gameObject => this;
        public void SetActive(bool value)
        {
            if (value == selfActive) return;
            var before = transform.SelfAndDescendants().Where(t => t.gameObject.activeInHierarchy).ToList();
            selfActive = value;
            var after = transform.SelfAndDescendants().Where(t => t.gameObject.activeInHierarchy).ToList();
            foreach (var t in after.Except(before)) foreach (var c in t.gameObject.components.ToList()) if (c is Behaviour b) Engine.Activated(b);
            foreach (var t in before.Except(after)) foreach (var c in t.gameObject.components.ToList()) if (c is Behaviour b) Engine.Deactivated(b);
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type)) return ReplaceTransform(type);
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            // The name is copied once here; in Unity a component's name always reads and writes
            // its GameObject's name, so renaming the GameObject later leaves this component's name
            // stale in the stub (only Transform forwards it).
            c.name = name;
            components.Add(c);
            if (c is Behaviour b) Engine.Created(b);
            return c;
        }
        Transform ReplaceTransform(Type type)
        {
            var old = transform;
            if (type.IsInstanceOfType(old)) return old;
            var t = (Transform)Activator.CreateInstance(type, true);
            t.gameObject = this; t.name = name;
            t.localPosition = old.localPosition; t.localRotation = old.localRotation; t.localScale = old.localScale;
            t.parent_ = old.parent_; t.children = old.children;
            if (t.parent_ != null) t.parent_.children[t.parent_.children.IndexOf(old)] = t;
            foreach (var c in t.children) c.parent_ = t;
            components[0] = t;
            old.destroyed = true;
            return t;
        }
        public T GetComponent<T>() => transform.GetComponent<T>();
        public Component GetComponent(Type type) => transform.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => transform.TryGetComponent(out component);
        public T[] GetComponents<T>() => transform.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { result.Clear(); result.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => transform.GetComponentsInParent<T>(includeInactive);
        public static GameObject Find(string name) => Engine.objects.FirstOrDefault(o => !o.destroyed && o.activeInHierarchy && o.name == name);
        internal void DestroyTree()
        {
            foreach (var child in transform.children.ToList()) child.gameObject.DestroyTree();
            if (activeInHierarchy) foreach (var c in components.ToList()) if (c is Behaviour b) Engine.Deactivated(b);
            foreach (var c in components.ToList()) { if (c is MonoBehaviour m) Engine.Destroyed(m); c.destroyed = true; }
            transform.parent?.children.Remove(transform);
            destroyed = true;
            Engine.objects.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public string tag => gameObject.tag;
        public T GetComponent<T>() { foreach (var c in gameObject.components) if (c is T t && !c.destroyed) return t; return default; }
        public Component GetComponent(Type type) => gameObject.components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.destroyed);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => gameObject.components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { result.Clear(); result.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            transform.SelfAndDescendants(includeInactive).SelectMany(t => t.GetComponents<T>()).ToArray();
        public T GetComponentInParent<T>() => GetComponentsInParent<T>().FirstOrDefault();
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            for (var t = transform; t != null; t = t.parent) if (includeInactive || t.gameObject.activeInHierarchy) found.AddRange(t.GetComponents<T>());
            return found.ToArray();
        }
        internal void DestroyComponent()
        {
            if (this is Behaviour b && gameObject.activeInHierarchy) Engine.Deactivated(b);
            if (this is MonoBehaviour m) Engine.Destroyed(m);
            gameObject.components.Remove(this);
            destroyed = true;
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal List<Transform> children = new List<Transform>();
        internal Transform parent_;
        Vector3 localPosition_, localScale_ = Vector3.one;
        Quaternion localRotation_ = Quaternion.identity;
        public Transform parent { get => parent_; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.parent != null) t = t.parent; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        public Vector3 localPosition { get => localPosition_; set => localPosition_ = value; }
        public Quaternion localRotation { get => localRotation_; set => localRotation_ = Quaternion.Normalize(value); }
        public Vector3 localScale { get => localScale_; set => localScale_ = value; }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Matrix4x4 localToWorldMatrix => parent == null ? LocalMatrix : parent.localToWorldMatrix * LocalMatrix;
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        Matrix4x4 LocalMatrix => Matrix4x4.TRS(localPosition_, localRotation_, localScale_);
        public Vector3 position
        {
            get => parent == null ? localPosition_ : parent.TransformPoint(localPosition_);
            set => localPosition_ = parent == null ? value : parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parent == null ? localRotation_ : parent.rotation * localRotation_;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parent == null ? localScale_ : Vector3.Scale(parent.lossyScale, localScale_);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void SetLocalPositionAndRotation(Vector3 p, Quaternion r) { localPosition = p; localRotation = r; }
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);
        public Vector3 InverseTransformVector(Vector3 v) => worldToLocalMatrix.MultiplyVector(v);
        public void Rotate(Vector3 axis, float angle) => localRotation = localRotation * Quaternion.AngleAxis(angle, axis);
        public void LookAt(Vector3 target) => rotation = Quaternion.LookRotation(target - position);
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == this || (p != null && p.IsChildOf(this))) throw new InvalidOperationException("Cannot parent a transform to itself or its child.");
            Vector3 wp = position, ws = lossyScale; Quaternion wr = rotation;
            var wasActive = gameObject.activeInHierarchy;
            parent_?.children.Remove(this);
            parent_ = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                var ps = p == null ? Vector3.one : p.lossyScale;
                localScale = new Vector3(ws.x / ps.x, ws.y / ps.y, ws.z / ps.z);
            }
            if (wasActive != gameObject.activeInHierarchy)
                foreach (var t in SelfAndDescendants(true).ToList())
                    foreach (var c in t.gameObject.components.ToList())
                        if (c is Behaviour b) { if (wasActive) Engine.Deactivated(b); else Engine.Activated(b); }
        }
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.parent) if (t == p) return true; return false; }
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/')) { t = t.children.FirstOrDefault(c => c.name == part); if (t == null) return null; }
            return t;
        }
        public int GetSiblingIndex() => parent == null ? 0 : parent.children.IndexOf(this);
        public void SetSiblingIndex(int i) { if (parent == null) return; parent.children.Remove(this); parent.children.Insert(Mathf.Clamp(i, 0, parent.children.Count), this); }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        internal IEnumerable<Transform> SelfAndDescendants(bool includeInactive = true)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) yield break;
            yield return this;
            foreach (var c in children.ToList()) foreach (var d in c.SelfAndDescendants(includeInactive)) yield return d;
        }
        public new string name { get => gameObject.name; set => gameObject.name = value; }
    }

    public class Behaviour : Component
    {
        bool enabled_ = true;
        public bool enabled
        {
            get => enabled_;
            set
            {
                if (enabled_ == value) return;
                enabled_ = value;
                if (gameObject != null && gameObject.activeInHierarchy) { if (value) Engine.Activated(this); else Engine.Deactivated(this); }
            }
        }
        public bool isActiveAndEnabled => !destroyed && enabled_ && gameObject.activeInHierarchy;
    }

    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal MonoBehaviour owner;
        internal bool done;
        internal object waiting;
    }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float until; public WaitForSeconds(float s) { until = Time.time + s; } }
    public sealed class WaitForSecondsRealtime : YieldInstruction { internal readonly float until; public WaitForSecondsRealtime(float s) { until = Time.unscaledTime + s; } }
    /// <summary>
    /// Step treats this like any other yielded value, so the coroutine resumes in the next frame's
    /// coroutine pass rather than at the end of the current frame as in Unity.
    /// </summary>
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }
    public sealed class WaitUntil : CustomYieldInstruction { readonly Func<bool> p; public WaitUntil(Func<bool> p) { this.p = p; } public override bool keepWaiting => !p(); }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        internal List<Coroutine> routines = new List<Coroutine>();
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!gameObject.activeInHierarchy) throw new InvalidOperationException("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
            var co = new Coroutine { owner = this };
            co.stack.Push(routine);
            routines.Add(co);
            Engine.Step(co);
            return co;
        }
        public void StopCoroutine(Coroutine co) { if (co != null) { co.done = true; routines.Remove(co); } }
        public void StopAllCoroutines() { foreach (var co in routines) co.done = true; routines.Clear(); }
        public void print(object message) => Debug.Log(message);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute { public int order { get; } public DefaultExecutionOrder(int order) { this.order = order; } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        /// <summary>
        /// Advances only by the lengths passed to Tick, not by wall-clock time as in Unity.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
        /// <summary>
        /// Tick stores this unscaled, so deltaTime and unscaledDeltaTime match even when timeScale
        /// is not 1; in Unity deltaTime is the unscaled delta multiplied by timeScale.
        /// </summary>
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static float unscaledDeltaTime => deltaTime;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }

    public static class Application
    {
        public static bool isPlaying { get; set; } = true;
        /// <summary>
        /// Fixed value, unlike Unity, which returns the project's version.
        /// </summary>
        public static string version => "stand-in";
        /// <summary>
        /// The working directory, not the project's data folder as in Unity.
        /// </summary>
        public static string dataPath => Environment.CurrentDirectory;
    }

    public static class Resources
    {
        public static Object[] FindObjectsOfTypeAll(Type type) =>
            Engine.objects.ToList().SelectMany(o => o.components.Cast<Object>().Prepend(o)).Where(o => type.IsInstanceOfType(o) && !o.destroyed)
                .Concat(Engine.assets.Where(o => type.IsInstanceOfType(o) && !o.destroyed)).ToArray();
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => FindObjectsOfTypeAll(typeof(T)).Cast<T>().ToArray();
    }

    public static class Debug
    {
        public static event Action<string, object> Logged;
        public static void Log(object message) => Write("Log", message);
        public static void LogWarning(object message) => Write("Warning", message);
        public static void LogError(object message) => Write("Error", message);
        public static void LogException(Exception e) => Write("Exception", e);
        static void Write(string level, object message) { if (Logged != null) Logged(level, message); else Console.WriteLine("[Unity " + level + "] " + message); }
    }

    /// <summary>
    /// The stand-in frame loop. The host (example, tests) calls Tick to run one frame.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Object> assets = new List<Object>();
        static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Runs one frame of the given length: Start, Update, coroutines, LateUpdate.</summary>
        public static void Tick(float deltaTime = 1f / 60f)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime * Time.timeScale;
            Time.unscaledTime += deltaTime;
            Time.frameCount++;
            foreach (var b in Ordered()) if (!b.started && b.isActiveAndEnabled) { b.started = true; Send(b, "Start"); }
            foreach (var b in Ordered()) if (b.isActiveAndEnabled) Send(b, "Update");
            foreach (var b in Ordered()) foreach (var co in b.routines.ToList()) if (b.isActiveAndEnabled || !b.destroyed) Step(co);
            foreach (var b in Ordered()) if (b.isActiveAndEnabled) Send(b, "LateUpdate");
        }

        /// <summary>Destroys every object, so a host can start over.</summary>
        public static void Reset()
        {
            foreach (var o in objects.ToList()) if (o.transform.parent == null) Object.DestroyImmediate(o);
            objects.Clear(); live.Clear(); assets.Clear();
        }

        static List<MonoBehaviour> Ordered() => live.Where(b => !b.destroyed).OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0).ToList();

        internal static void Created(Behaviour b)
        {
            if (b is MonoBehaviour m && !live.Contains(m)) live.Add(m);
            if (b.gameObject.activeInHierarchy) Activated(b);
        }

        internal static void Activated(Behaviour b)
        {
            if (!(b is MonoBehaviour m)) return;
            if (!m.awoken) { m.awoken = true; Send(m, "Awake"); }
            if (m.isActiveAndEnabled) Send(m, "OnEnable");
        }

        internal static void Deactivated(Behaviour b)
        {
            if (!(b is MonoBehaviour m) || !m.awoken) return;
            if (m.enabled) Send(m, "OnDisable");
            if (!m.gameObject.activeInHierarchy || m.destroyed) m.StopAllCoroutines();
        }

        internal static void Destroyed(MonoBehaviour m)
        {
            m.StopAllCoroutines();
            if (m.awoken) Send(m, "OnDestroy");
            live.Remove(m);
        }

        internal static void Step(Coroutine co)
        {
            while (!co.done && co.stack.Count > 0)
            {
                if (co.waiting is WaitForSeconds s && Time.time < s.until) return;
                if (co.waiting is WaitForSecondsRealtime r && Time.unscaledTime < r.until) return;
                if (co.waiting is Coroutine inner && !inner.done) return;
                co.waiting = null;
                var top = co.stack.Peek();
                if (!top.MoveNext()) { co.stack.Pop(); continue; }
                var current = top.Current;
                if (current is IEnumerator nested) { co.stack.Push(nested); continue; }
                co.waiting = current;
                return;
            }
            co.done = true;
            co.owner.routines.Remove(co);
        }

        static void Send(MonoBehaviour b, string message)
        {
            var key = (b.GetType(), message);
            if (!messages.TryGetValue(key, out var method))
            {
                for (var t = b.GetType(); t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[key] = method;
            }
            if (method == null) return;
            try
            {
                var result = method.Invoke(b, null);
                if (result is IEnumerator routine && b.isActiveAndEnabled) b.StartCoroutine(routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        readonly string name_;
        internal Scene(string name) { name_ = name; }
        public string name => name_;
        public bool IsValid() => name_ != null;
        public bool isLoaded => name_ != null;
    }

    public static class SceneManager
    {
        /// <summary>
        /// Always the same fixed scene, whatever objects exist.
        /// </summary>
        public static Scene GetActiveScene() => new Scene("SampleScene");
    }
}
