// Stand-in for Unity's engine (UnityEngine): Object, GameObject, Component, Behaviour, MonoBehaviour, Resources,
// with the life cycle messages (Awake, OnEnable, Start, OnDisable, OnDestroy), Destroy and Instantiate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    [AttributeUsage(AttributeTargets.Class)]
    internal class RequireComponent : Attribute
    {
        internal readonly Type type;
        internal RequireComponent(Type type) { this.type = type; }
    }

    public class Object
    {
        private static int _nextId;
        internal static readonly SortedDictionary<int, Object> Live = new SortedDictionary<int, Object>();
        private int _id;
        private string _name = "";
        internal bool destroyed;

        public Object() { _id = ++_nextId; Live[_id] = this; }

        public virtual string name { get { return _name; } set { _name = value ?? ""; } }
        public int GetInstanceID() { return _id; }
        public override string ToString() { return name + " (" + GetType().FullName + ")"; }
        public override int GetHashCode() { return _id; }
        public override bool Equals(object other) { return other is Object o ? this == o : other == null && destroyed; }

        private static bool Dead(Object o) { return (object)o == null || o.destroyed; }
        public static bool operator ==(Object a, Object b)
        {
            bool da = Dead(a), db = Dead(b);
            if (da || db) return da && db;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return !Dead(o); }

        internal static readonly List<Object> Pending = new List<Object>();

        /// <summary>
        /// A Transform is accepted and queued like anything else. Unity refuses to destroy a
        /// Transform and logs an error telling the caller to destroy its game object instead.
        /// </summary>
        public static void Destroy(Object obj) { if (!Dead(obj) && !Pending.Contains(obj)) Pending.Add(obj); }
        public static void DestroyImmediate(Object obj) { if (!Dead(obj)) obj.Kill(); }
        internal virtual void Kill() { destroyed = true; Live.Remove(_id); }

        internal static void FlushPending()
        {
            while (Pending.Count > 0)
            {
                Object o = Pending[0];
                Pending.RemoveAt(0);
                if (!Dead(o)) o.Kill();
            }
        }

        /// <summary>
        /// This climbs from a child to its root and keeps the whole root without a word. Unity
        /// expects a root object here and logs a warning when it is given a child.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            while (go.transform.parent != null) go = go.transform.parent.gameObject;
            go.keptOnLoad = true;
        }

        public static T[] FindObjectsOfType<T>() where T : Object { return FindObjectsOfType(typeof(T)).Cast<T>().ToArray(); }
        public static Object[] FindObjectsOfType(Type type)
        {
            var found = new List<Object>();
            foreach (Object o in Live.Values.ToArray())
            {
                if (!type.IsInstanceOfType(o)) continue;
                GameObject go = o as GameObject ?? (o as Component)?.gameObject;
                if (go == null || go.isAsset) continue;
                if (!go.activeInHierarchy) continue;
                found.Add(o);
            }
            return found.ToArray();
        }

        public static T Instantiate<T>(T original) where T : Object { return (T)Copy(original, null, false); }
        public static T Instantiate<T>(T original, Transform parent) where T : Object { return (T)Copy(original, parent, false); }
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object { return (T)Copy(original, parent, worldPositionStays); }

        private static Object Copy(Object original, Transform parent, bool worldPositionStays)
        {
            if (Dead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                Object plain = original.CloneAsset();
                plain.name = original.name + "(Clone)";
                return plain;
            }
            var map = new Dictionary<Object, Object>();
            GameObject root = Cloner.Shell(source, map);
            root.name = source.name + "(Clone)";
            Cloner.Fill(map);
            Transform rt = root.transform, st = source.transform;
            rt.SetParentQuiet(parent);
            if (parent == null || worldPositionStays) { rt.position = st.position; rt.rotation = st.rotation; }
            root.Refresh();
            return map[original];
        }

        internal virtual Object CloneAsset()
        {
            Object o = (Object)MemberwiseClone();
            o._id = ++_nextId;
            Live[o._id] = o;
            return o;
        }
    }

    // Instantiate's deep copy: the objects are made first, then every component's fields are copied with
    // references into the copied hierarchy pointed at their copies.
    internal static class Cloner
    {
        internal static GameObject Shell(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name, true);
            go.tag = src.tag;
            go.layer = src.layer;
            go.SetActiveQuiet(src.activeSelf);
            map[src] = go;
            Transform t = go.transform, s = src.transform;
            t.localPosition = s.localPosition; t.localRotation = s.localRotation; t.localScale = s.localScale;
            map[s] = t;
            foreach (Component c in src.components)
            {
                if (c is Transform) continue;
                Component nc = (Component)Activator.CreateInstance(c.GetType(), true);
                go.Attach(nc);
                map[c] = nc;
            }
            foreach (Transform child in s.children)
            {
                GameObject cc = Shell(child.gameObject, map);
                cc.transform.SetParentQuiet(t);
            }
            return go;
        }

        internal static void Fill(Dictionary<Object, Object> map)
        {
            foreach (var kv in map)
            {
                if (!(kv.Key is Component src) || src is Transform) continue;
                var dst = (Component)kv.Value;
                if (src is Behaviour b) ((Behaviour)dst).enabledSelf = b.enabledSelf;
                for (Type t = src.GetType(); t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
                    CopyFields(t, src, dst, map);
            }
        }

        /// <summary>
        /// Every instance field is copied, private ones included. Unity's Instantiate copies only
        /// the fields its serializer keeps (public ones or those marked for serialization), so
        /// private unmarked fields keep their constructor values in a Unity copy but are carried
        /// over here.
        /// </summary>
        private static void CopyFields(Type t, object src, object dst, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                f.SetValue(dst, Value(f.GetValue(src), f.GetValue(dst), map));
        }

        private static readonly Dictionary<Type, bool> HoldsReferences = new Dictionary<Type, bool>();
        private static bool Plain(Type t)
        {
            if (t.IsPrimitive || t.IsEnum) return true;
            if (!HoldsReferences.TryGetValue(t, out bool refs))
                HoldsReferences[t] = refs = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Any(f => !f.FieldType.IsValueType || !Plain(f.FieldType));
            return !refs;
        }

        private static object Value(object v, object fresh, Dictionary<Object, Object> map)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out Object m) ? m : o;
            Type t = v.GetType();
            if (v is string || v is Type || (t.IsValueType && Plain(t))) return v;
            if (t.IsValueType)
            {
                object n = Activator.CreateInstance(t);
                CopyFields(t, v, n, map);
                return n;
            }
            if (v is Delegate) return fresh;
            if (v is Array a)
            {
                Array n = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) n.SetValue(Value(a.GetValue(i), null, map), i);
                return n;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var n = (IList)Activator.CreateInstance(t);
                foreach (object e in (IList)v) n.Add(Value(e, null, map));
                return n;
            }
            if (t.Namespace != null && t.Namespace.StartsWith("System")) return fresh;
            if (t.IsDefined(typeof(SerializableAttribute), false) && t.GetConstructor(Type.EmptyTypes) != null)
            {
                object n = Activator.CreateInstance(t);
                for (Type b = t; b != null && b != typeof(object); b = b.BaseType) CopyFields(b, v, n, map);
                return n;
            }
            // Any other class instance is shared by reference between the original and the copy.
            // Unity does not serialize such a type, so in a Unity copy the field keeps whatever
            // the copy's constructor or initializer gave it.
            return v;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool _activeSelf = true;
        private bool _live;
        internal bool isAsset, keptOnLoad;
        private string _tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true) { Refresh(); }
        internal GameObject(string name, bool quiet)
        {
            this.name = name;
            Attach(new Transform());
        }

        public Transform transform { get { return (Transform)components[0]; } }
        public GameObject gameObject { get { return this; } }
        public int layer { get; set; }
        public string tag
        {
            get { return _tag; }
            // Any text is accepted as a tag, and null or empty becomes Untagged. Unity rejects a
            // tag that is not defined in the project with an error.
            set { _tag = string.IsNullOrEmpty(value) ? "Untagged" : value; }
        }
        public bool CompareTag(string tag) { return _tag == tag; }
        public bool activeSelf { get { return _activeSelf; } }
        public bool activeInHierarchy
        {
            get { return _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }
        public Scene scene { get { return keptOnLoad ? new Scene("DontDestroyOnLoad") : SceneManager.GetActiveScene(); } }

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            _activeSelf = value;
            Refresh();
        }
        internal void SetActiveQuiet(bool value) { _activeSelf = value; }

        internal void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
        }

        // Brings the life cycle of this object and its children in line with whether they are active now.
        internal void Refresh()
        {
            if (destroyed) return;
            bool live = activeInHierarchy && !isAsset;
            if (live != _live)
            {
                _live = live;
                foreach (Component c in components.ToArray())
                {
                    if (_live != live || destroyed) return;
                    if (c.destroyed) continue;
                    if (live) c.WakeUp(); else if (c.awoken) c.Sleep();
                }
            }
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Refresh();
        }
        internal bool live { get { return _live; } }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type componentType)
        {
            foreach (RequireComponent r in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(r.type) == null) AddComponent(r.type);
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            if (_live) c.WakeUp();
            return c;
        }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
        public Component GetComponent(Type type) { return components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c)); }
        public Component GetComponent(string type) { return components.FirstOrDefault(c => !c.destroyed && c.GetType().Name == type); }
        public T[] GetComponents<T>() { return GetComponents(typeof(T)).Cast<T>().ToArray(); }
        private Component[] GetComponents(Type type) { return components.Where(c => !c.destroyed && type.IsInstanceOfType(c)).ToArray(); }
        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive) { return (T)(object)InChildren(typeof(T), includeInactive).FirstOrDefault(); }
        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return InChildren(typeof(T), includeInactive).Cast<T>().ToArray(); }
        public T GetComponentInParent<T>() { return (T)(object)InParents(typeof(T)).FirstOrDefault(); }

        private IEnumerable<Component> InChildren(Type type, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            foreach (Component c in GetComponents(type)) yield return c;
            foreach (Transform child in transform.children.ToArray())
                foreach (Component c in child.gameObject.InChildren(type, includeInactive)) yield return c;
        }
        private IEnumerable<Component> InParents(Type type)
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (t.gameObject.activeInHierarchy)
                    foreach (Component c in t.gameObject.GetComponents(type)) yield return c;
        }

        public static GameObject Find(string name)
        {
            if (name.Contains('/'))
            {
                string path = name.TrimStart('/');
                int cut = path.IndexOf('/');
                string head = cut < 0 ? path : path.Substring(0, cut);
                foreach (GameObject root in Roots())
                {
                    if (root.name != head) continue;
                    Transform t = cut < 0 ? root.transform : root.transform.Find(path.Substring(cut + 1));
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
                return null;
            }
            return Live.Values.OfType<GameObject>().FirstOrDefault(g => !g.isAsset && g.name == name && g.activeInHierarchy);
        }
        private static IEnumerable<GameObject> Roots()
        {
            return Live.Values.OfType<GameObject>().Where(g => !g.isAsset && g.transform.parent == null).ToArray();
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString(), true);
            var mesh = Mesh.Primitive(type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            // Capsule and Cylinder fall through to a MeshCollider here, whereas Unity gives both
            // primitives a CapsuleCollider.
            if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else go.AddComponent<MeshCollider>().sharedMesh = mesh;
            go.Refresh();
            return go;
        }

        internal override void Kill()
        {
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Kill();
            transform.SetParentQuiet(null);
            for (int i = components.Count - 1; i >= 0; i--) components[i].Kill();
            _live = false;
            base.Kill();
        }
    }

    public class Component : Object
    {
        internal bool awoken;
        private GameObject _gameObject;
        public GameObject gameObject { get { return _gameObject; } internal set { _gameObject = value; } }
        public Transform transform { get { return _gameObject.transform; } }
        public override string name { get { return _gameObject.name; } set { _gameObject.name = value; } }
        public string tag { get { return _gameObject.tag; } set { _gameObject.tag = value; } }
        public bool CompareTag(string tag) { return _gameObject.CompareTag(tag); }

        public T GetComponent<T>() { return _gameObject.GetComponent<T>(); }
        public Component GetComponent(string type) { return _gameObject.GetComponent(type); }
        public T[] GetComponents<T>() { return _gameObject.GetComponents<T>(); }
        public T GetComponentInChildren<T>() { return _gameObject.GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive) { return _gameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>() { return _gameObject.GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return _gameObject.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return _gameObject.GetComponentInParent<T>(); }

        internal virtual void WakeUp() { awoken = true; }
        internal virtual void Sleep() { }
        internal override void Kill()
        {
            if (_gameObject.live && awoken) Sleep();
            if (!(this is Transform)) _gameObject.components.Remove(this);
            base.Kill();
        }
    }

    public class Behaviour : Component
    {
        internal bool enabledSelf = true;
        public bool enabled
        {
            get { return enabledSelf; }
            set
            {
                if (enabledSelf == value) return;
                enabledSelf = value;
                if (awoken && gameObject.live) { if (value) OnEnabled(); else OnDisabled(); }
            }
        }
        internal virtual void OnEnabled() { }
        internal virtual void OnDisabled() { }
        internal override void WakeUp() { base.WakeUp(); if (enabledSelf) OnEnabled(); }
        internal override void Sleep() { if (enabledSelf) OnDisabled(); }
    }

    // Unity calls a behaviour's private messages by name; so does the stand-in.
    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        internal bool started;
        internal readonly List<Coroutine> routines = new List<Coroutine>();

        internal static MethodInfo Message(Type type, string name)
        {
            if (Messages.TryGetValue((type, name), out MethodInfo m)) return m;
            for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return Messages[(type, name)] = m;
        }
        internal void Call(string name)
        {
            MethodInfo m = Message(GetType(), name);
            if (m == null) return;
            try
            {
                object r = m.Invoke(this, null);
                if (r is IEnumerator e) StartCoroutine(e);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal override void WakeUp()
        {
            if (!awoken) { awoken = true; Call("Awake"); }
            if (enabledSelf && !destroyed && gameObject.live) OnEnabled();
        }
        internal override void Sleep()
        {
            if (enabledSelf) OnDisabled();
            StopAllCoroutines();
        }
        internal override void OnEnabled() { Call("OnEnable"); }
        internal override void OnDisabled() { Call("OnDisable"); }
        internal override void Kill()
        {
            if (gameObject.live && awoken) Sleep();
            if (awoken) Call("OnDestroy");
            StopAllCoroutines();
            gameObject.components.Remove(this);
            destroyed = true;
            Live.Remove(GetInstanceID());
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!gameObject.live) { Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!"); return null; }
            var c = new Coroutine(this, routine);
            routines.Add(c);
            c.Step();
            return c;
        }
        public void StopAllCoroutines()
        {
            foreach (Coroutine c in routines) c.done = true;
            routines.Clear();
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { return Object.Live.Values.OfType<T>().ToArray(); }
    }
}
