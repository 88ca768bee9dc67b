// Stand-in for the Unity engine: objects, game objects, components, behaviours and their messages.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { }

    public enum FindObjectsSortMode { None }

    public class Object
    {
        static int s_nextId;
        internal static readonly HashSet<Object> s_live = new HashSet<Object>(ReferenceEqualityComparer.Instance);
        int m_id = ++s_nextId;
        internal bool m_destroyed;
        string m_name = "";
        public HideFlags hideFlags;

        public Object() { s_live.Add(this); }

        public virtual string name { get => m_name; set => m_name = value ?? ""; }
        public int GetInstanceID() => m_id;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        static bool Dead(Object o) => o is null || o.m_destroyed;
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || (Dead(a) && Dead(b));
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && Dead(this);
        public override int GetHashCode() => m_id;

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!Dead(obj)) PlayerLoopStandIn.s_doomed.Add((obj, Time.time + t));
        }
        public static void DestroyImmediate(Object obj) { if (!Dead(obj)) obj.DestroyNow(); }

        internal virtual void DestroyNow()
        {
            m_destroyed = true;
            s_live.Remove(this);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.m_dontDestroy = true;
        }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            List<T> list = new List<T>();
            foreach (Object o in s_live)
                if (o is T t && Found(o, includeInactive)) list.Add(t);
            list.Sort((a, b) => a.m_id.CompareTo(b.m_id));
            return list.ToArray();
        }
        /// <summary>
        /// sortMode is ignored, so results always come sorted by instance id, that is in creation
        /// order, as FindObjectsOfType gives them here.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>(false);

        static bool Found(Object o, bool includeInactive)
        {
            if (o is GameObject go) return includeInactive || go.activeInHierarchy;
            if (o is Component c) return c.gameObject != null && (includeInactive || c.gameObject.activeInHierarchy);
            return includeInactive;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Clone(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Clone(original, null, false, (position, rotation));

        static Object Clone(Object original, Transform parent, bool worldPositionStays, (Vector3, Quaternion)? place)
        {
            if (Dead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                // A non-hierarchy object is copied shallowly, so arrays, lists and class-typed
                // fields are shared between the copy and the original, whereas Unity copies an
                // object's serialized data into separate instances.
                Object copy = (Object)original.MemberwiseClone();
                copy.Reborn();
                copy.name = original.name + "(Clone)";
                return copy;
            }
            Dictionary<Object, Object> map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject root = CloneTree.Copy(source, map);
            root.name = source.name + "(Clone)";
            root.m_activeSelf = false;
            Transform t = root.transform;
            if (place != null)
            {
                t.SetParent(parent, false);
                t.position = place.Value.Item1;
                t.rotation = place.Value.Item2;
            }
            else if (parent != null)
            {
                if (worldPositionStays) { t.localPosition = source.transform.position; t.localRotation = source.transform.rotation; }
                t.SetParent(parent, worldPositionStays);
            }
            CloneTree.Fill(map);
            root.m_activeSelf = source.m_activeSelf;
            if (root.activeInHierarchy) root.Activation();
            return map[original];
        }

        internal void Reborn()
        {
            m_destroyed = false;
            m_id = ++s_nextId;
            s_live.Add(this);
        }
    }

    // Copies a hierarchy the way the engine copies serialized data: public fields, and the private fields of
    // the engine's own types (its serialized state), are copied: arrays, lists and plain classes deep,
    // references into the copied hierarchy remapped. Other fields keep the new instance's initial values.
    static class CloneTree
    {
        static readonly List<(Component from, Component to)> s_pending = new List<(Component, Component)>();

        public static GameObject Copy(GameObject source, Dictionary<Object, Object> map)
        {
            GameObject go = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            go.m_activeSelf = source.m_activeSelf;
            go.layer = source.layer;
            go.tag = source.tag;
            go.hideFlags = source.hideFlags;
            map[source] = go;
            go.transform.CopyFrom(source.transform);
            map[source.transform] = go.transform;
            foreach (Component c in source.m_components)
            {
                if (c is Transform || c.m_destroyed) continue;
                Component n = (Component)Activator.CreateInstance(c.GetType(), true);
                n.gameObject = go;
                go.m_components.Add(n);
                if (n is Behaviour b) b.m_enabled = ((Behaviour)c).m_enabled;
                map[c] = n;
                s_pending.Add((c, n));
            }
            foreach (Transform child in source.transform.m_children.ToArray())
                Copy(child.gameObject, map).transform.SetParent(go.transform, false);
            return go;
        }

        public static void Fill(Dictionary<Object, Object> map)
        {
            foreach ((Component from, Component to) in s_pending.ToArray())
                foreach (FieldInfo f in Fields(from.GetType()))
                    f.SetValue(to, Value(f.GetValue(from), map, 0));
            s_pending.Clear();
            foreach (Object o in map.Values)
                if (o is MonoBehaviour b) MonoBehaviour.s_all.Add(b);
        }

        static readonly Dictionary<Type, List<FieldInfo>> s_fields = new Dictionary<Type, List<FieldInfo>>();
        static List<FieldInfo> Fields(Type type)
        {
            if (s_fields.TryGetValue(type, out List<FieldInfo> list)) return list;
            list = new List<FieldInfo>();
            // Fields of game types are copied only when public, so a private field marked
            // [SerializeField] keeps its initial value in the clone, whereas Unity copies it;
            // plain classes are also copied without needing [Serializable], which Unity requires.
            for (Type t = type; t != null && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false) && (f.IsPublic || t.Assembly == typeof(Object).Assembly) && Serializable(f.FieldType))
                        list.Add(f);
            s_fields[type] = list;
            return list;
        }

        static bool Serializable(Type t)
        {
            if (t.IsArray) return Serializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
            return t.IsValueType || t == typeof(string) || typeof(Object).IsAssignableFrom(t) ||
                (t.IsClass && !typeof(Delegate).IsAssignableFrom(t) && !t.IsAbstract && t.Namespace?.StartsWith("System") != true);
        }

        static object Value(object v, Dictionary<Object, Object> map, int depth)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out Object m) ? m : o;
                case string _: return v;
                case Array a:
                    Array arr = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) arr.SetValue(Value(a.GetValue(i), map, depth + 1), i);
                    return arr;
                case IList l when v.GetType().IsGenericType:
                    IList copy = (IList)Activator.CreateInstance(v.GetType());
                    foreach (object e in l) copy.Add(Value(e, map, depth + 1));
                    return copy;
            }
            Type type = v.GetType();
            if (type.IsValueType) return v;
            if (depth > 10) return null;
            object n = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(type, true) : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
            foreach (FieldInfo f in Fields(type)) f.SetValue(n, Value(f.GetValue(v), map, depth + 1));
            return n;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal Transform m_transform;
        internal bool m_activeSelf = true;
        internal bool m_dontDestroy;
        internal bool m_dying;
        public int layer;
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Type first = Array.IndexOf(components, typeof(RectTransform)) >= 0 ? typeof(RectTransform) : typeof(Transform);
            m_transform = (Transform)Activator.CreateInstance(first, true);
            m_transform.gameObject = this;
            m_components.Add(m_transform);
            foreach (Type t in components)
                if (t != typeof(RectTransform)) AddComponent(t);
        }

        public Transform transform => m_transform;
        public GameObject gameObject => this;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => !m_dying && m_activeSelf && (m_transform.m_parent == null || m_transform.m_parent.gameObject.activeInHierarchy);
        public SceneManagement.Scene scene => SceneManagement.SceneManager.SceneOf(this);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform)) return m_transform;
            if (componentType == typeof(RectTransform))
            {
                if (m_transform is RectTransform rt) return rt;
                return Transform.Upgrade(this);
            }
            foreach (RequireComponent r in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(r.m_Type0) == null) AddComponent(r.m_Type0);
            Component c = (Component)Activator.CreateInstance(componentType, true);
            c.gameObject = this;
            m_components.Add(c);
            if (c is MonoBehaviour mb) MonoBehaviour.s_all.Add(mb);
            if (activeInHierarchy) c.Wake();
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (Component c in m_components)
                if (!c.m_destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T[] GetComponents<T>() { List<T> l = new List<T>(); Collect(l, false, false); return l.ToArray(); }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return null;
            Component c = GetComponent(type);
            for (int i = 0; c == null && i < m_transform.m_children.Count; i++)
                c = m_transform.m_children[i].gameObject.GetComponentInChildren(type, includeInactive);
            return c;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) { List<T> l = new List<T>(); Collect(l, true, includeInactive); return l.ToArray(); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); Collect(results, true, includeInactive); }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)GetComponentInParent(typeof(T), includeInactive);
        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            for (Transform t = m_transform; t != null; t = t.m_parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    Component c = t.gameObject.GetComponent(type);
                    if (c != null) return c;
                }
            return null;
        }
        public void GetComponentsInParent<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            for (Transform t = m_transform; t != null; t = t.m_parent)
                if (includeInactive || t.gameObject.activeInHierarchy) t.gameObject.Collect(results, false, true);
        }

        void Collect<T>(List<T> list, bool children, bool includeInactive)
        {
            if (children && !includeInactive && !activeInHierarchy) return;
            foreach (Component c in m_components)
                if (!c.m_destroyed && c is T t) list.Add(t);
            if (children)
                foreach (Transform child in m_transform.m_children)
                    child.gameObject.Collect(list, true, includeInactive);
        }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value || m_destroyed) return;
            bool was = activeInHierarchy;
            m_activeSelf = value;
            if (was == activeInHierarchy) return;
            if (value) Activation();
            else Deactivation();
        }

        // Awake (once) and OnEnable for this now-active object and its active children.
        internal void Activation()
        {
            foreach (Component c in m_components.ToArray())
            {
                if (!activeInHierarchy) return;
                c.Wake();
            }
            foreach (Transform child in m_transform.m_children.ToArray())
                if (child.gameObject.m_activeSelf && activeInHierarchy) child.gameObject.Activation();
        }

        internal void Deactivation()
        {
            foreach (Component c in m_components.ToArray())
                if (c is Behaviour b)
                {
                    if (b is MonoBehaviour mb) mb.StopAllCoroutines();
                    b.Refresh();
                }
            foreach (Transform child in m_transform.m_children.ToArray())
                if (child.gameObject.m_activeSelf) child.gameObject.Deactivation();
        }

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            bool active = activeInHierarchy;
            m_dying = true;
            if (active) Deactivation();
            Teardown();
            Transform parent = m_transform.m_parent;
            m_transform.DetachFromParent();
            if (parent != null) Messages.SendAll(parent.gameObject, "OnTransformChildrenChanged");
        }

        void Teardown()
        {
            foreach (Transform child in m_transform.m_children.ToArray())
                child.gameObject.Teardown();
            foreach (Component c in m_components.ToArray())
                if (!c.m_destroyed) c.Dispose();
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        internal bool m_awoken;
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.m_transform;
        public override string name { get => gameObject?.name ?? ""; set { if (gameObject != null) gameObject.name = value; } }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => gameObject.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);
        public void GetComponentsInParent<T>(bool includeInactive, List<T> results) => gameObject.GetComponentsInParent(includeInactive, results);

        // Awake once, then OnEnable when a behaviour is enabled.
        internal void Wake()
        {
            if (!m_awoken)
            {
                m_awoken = true;
                Messages.Send(this, "Awake");
            }
            if (this is Behaviour b && !m_destroyed) b.Refresh();
        }

        internal override void DestroyNow()
        {
            // Destroying a Transform is silently ignored here, whereas Unity refuses it and logs
            // an error.
            if (m_destroyed || this is Transform) return;
            Dispose();
            gameObject.m_components.Remove(this);
        }

        internal void Dispose()
        {
            if (this is MonoBehaviour mb) mb.StopAllCoroutines();
            if (this is Behaviour b && b.m_live) { b.m_live = false; Messages.Send(this, "OnDisable"); }
            if (m_awoken) Messages.Send(this, "OnDestroy");
            base.DestroyNow();
            if (this is MonoBehaviour m) MonoBehaviour.s_all.Remove(m);
        }
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;
        internal bool m_live;

        public bool enabled
        {
            get => m_enabled;
            set { if (m_enabled == value) return; m_enabled = value; if (gameObject != null && gameObject.activeInHierarchy) Wake(); }
        }
        public bool isActiveAndEnabled => m_live;

        // Sends OnEnable or OnDisable when the enabled-and-active state changed.
        internal void Refresh()
        {
            bool live = m_enabled && !m_destroyed && gameObject.activeInHierarchy;
            if (live == m_live) return;
            m_live = live;
            Messages.Send(this, live ? "OnEnable" : "OnDisable");
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly HashSet<MonoBehaviour> s_all = new HashSet<MonoBehaviour>(ReferenceEqualityComparer.Instance);
        internal bool m_started;
        internal readonly int m_order;
        readonly List<Coroutine> m_coroutines = new List<Coroutine>();

        public MonoBehaviour() { m_order = PlayerLoopStandIn.Order(GetType()); }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            Coroutine c = new Coroutine(this, routine);
            m_coroutines.Add(c);
            PlayerLoopStandIn.s_coroutines.Add(c);
            c.Advance();
            return c;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null || !m_coroutines.Remove(routine)) return;
            routine.m_done = true;
        }
        public void StopAllCoroutines()
        {
            foreach (Coroutine c in m_coroutines) c.m_done = true;
            m_coroutines.Clear();
        }
        internal void Forget(Coroutine c) => m_coroutines.Remove(c);

        public void Invoke(string methodName, float time) => PlayerLoopStandIn.s_invokes.Add(new PlayerLoopStandIn.Pending(this, methodName, Time.time + time));
        public bool IsInvoking(string methodName) => PlayerLoopStandIn.s_invokes.Exists(p => p.owner == this && p.method == methodName);
    }

    // Finds the engine's messages (Awake, OnEnable, Update, ...) by name on each type, once, and calls them.
    internal static class Messages
    {
        static readonly Dictionary<(Type, string, int), MethodInfo> s_cache = new Dictionary<(Type, string, int), MethodInfo>();

        static MethodInfo Find(Type type, string name, int argc)
        {
            if (s_cache.TryGetValue((type, name, argc), out MethodInfo m)) return m;
            for (Type t = type; t != null && m == null; t = t.BaseType)
                foreach (MethodInfo c in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (c.Name == name && c.GetParameters().Length == argc && !c.IsGenericMethodDefinition) { m = c; break; }
            return s_cache[(type, name, argc)] = m;
        }

        // Calls the message; an exception is logged, not thrown, as the engine does.
        public static void Send(Object c, string name, params object[] args)
        {
            MethodInfo m = Find(c.GetType(), name, args.Length);
            if (m == null) return;
            try { m.Invoke(c, args.Length == 0 ? null : args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
        }

        public static void SendAll(GameObject go, string name, params object[] args)
        {
            foreach (Component c in go.m_components.ToArray())
                if (!c.m_destroyed && (!(c is Behaviour b) || b.m_live)) Send(c, name, args);
        }
    }
}
