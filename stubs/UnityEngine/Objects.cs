// Stand-in for the game engine's object model: Object, GameObject, Component, Transform, Behaviour, MonoBehaviour, coroutines, Resources.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public enum Space { World = 0, Self = 1 }

    /// <summary>Base of every engine object. A destroyed object compares equal to null and converts to false.</summary>
    public class Object
    {
        // Every live object, by instance id (Resources.FindObjectsOfTypeAll and FindObjectsOfType read it).
        internal static readonly Dictionary<int, Object> registry = new Dictionary<int, Object>();
        static int nextId;

        int m_InstanceID;
        internal bool m_Destroyed;
        string m_Name = "";

        public Object() { Register(); }

        void Register() { m_InstanceID = ++nextId; registry[m_InstanceID] = this; }

        public virtual string name { get => m_Name; set => m_Name = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_InstanceID;

        internal static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.m_Destroyed;

        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b)
        {
            bool la = Alive(a), lb = Alive(b);
            if (!la || !lb) return !la && !lb;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override int GetHashCode() => m_InstanceID;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        // ---- cloning ----
        /// <summary>A shallow copy registered as a new object; subclasses deep-copy what they own.</summary>
        internal Object CloneRaw()
        {
            var c = (Object)MemberwiseClone();
            c.m_Destroyed = false;
            c.Register();
            c.AfterClone();
            return c;
        }
        internal virtual void AfterClone() { }

        // ---- destruction ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        /// <summary>Destroys at the end of the frame (the object lives on until then); with a delay, at the first frame after it.</summary>
        public static void Destroy(Object obj, float t)
        {
            if (!Alive(obj)) return;
            if (t > 0f) { EngineLoop.ScheduleDestroy(obj, Time.time + t); return; }
            EngineLoop.DestroyAtEndOfFrame(obj);
        }
        public static void DestroyImmediate(Object obj) => DestroyNow(obj);
        /// <summary>
        /// allowDestroyingAssets is ignored, and any live object is destroyed at once, whereas
        /// Unity refuses to destroy an asset unless it is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => DestroyNow(obj);

        internal static void DestroyNow(Object obj)
        {
            if (!Alive(obj)) return;
            switch (obj)
            {
                case GameObject go: go.DestroyGameObject(); break;
                // Destroying a Transform destroys its whole GameObject here; Unity refuses and
                // logs an error telling the caller to destroy the GameObject instead.
                case Transform t: t.gameObject.DestroyGameObject(); break;
                case Component c: c.DestroyComponent(); break;
                default: obj.MarkDestroyed(); break;
            }
        }
        internal void MarkDestroyed() { m_Destroyed = true; registry.Remove(m_InstanceID); }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (!Alive(go)) return;
            go.transform.root.gameObject.m_Scene = SceneManager.dontDestroyHandle;
        }

        // ---- instantiation ----
        public static Object Instantiate(Object original) => CloneObject(original, null, false, null, null);
        public static Object Instantiate(Object original, Transform parent) => CloneObject(original, parent, false, null, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => CloneObject(original, parent, instantiateInWorldSpace, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => CloneObject(original, null, true, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => CloneObject(original, parent, true, position, rotation);
        public static T Instantiate<T>(T original) where T : Object => (T)CloneObject(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)CloneObject(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)CloneObject(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)CloneObject(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)CloneObject(original, parent, true, position, rotation);

        static Object CloneObject(Object original, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation)
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                var c = original.CloneRaw();
                c.name = original.name + "(Clone)";
                return c;
            }
            var map = new Dictionary<Object, Object>();
            var copy = srcGo.CloneTree(map);
            copy.name = srcGo.name + "(Clone)";
            foreach (var pair in map) if (pair.Value is Component comp && !(comp is Transform)) RemapFields(comp, map);
            var t = copy.transform;
            // The copy starts as a root of the active scene, with the original's world placement.
            t.m_LocalPosition = srcGo.transform.position;
            t.m_LocalRotation = srcGo.transform.rotation;
            t.m_LocalScale = srcGo.transform.lossyScale;
            copy.m_Scene = SceneManager.activeHandle;
            if (position.HasValue)
            {
                if (parent != null) t.SetParentRaw(parent);
                t.position = position.Value; t.rotation = rotation.Value;
                t.m_LocalScale = srcGo.transform.localScale;
            }
            else if (parent != null)
            {
                if (worldStays) t.SetParent(parent, true);
                else
                {
                    t.SetParentRaw(parent);
                    t.m_LocalPosition = srcGo.transform.localPosition;
                    t.m_LocalRotation = srcGo.transform.localRotation;
                    t.m_LocalScale = srcGo.transform.localScale;
                }
            }
            else
            {
                t.m_LocalScale = srcGo.transform.localScale;
            }
            if (copy.activeInHierarchy) GameObject.Activate(copy);
            return original is Component ? map[original] : copy;
        }

        // Fields of a copied component that point into the copied hierarchy are pointed at the copies, and its serialized
        // data (serializable classes, arrays and lists) is copied by value, remapped the same way (as the engine does).
        static void RemapFields(object owner, Dictionary<Object, Object> map)
        {
            for (var type = owner.GetType(); type != null && type.Assembly != typeof(Object).Assembly; type = type.BaseType)
            {
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var v = f.GetValue(owner);
                    var n = Copied(v, map, !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false) && (f.IsPublic || f.IsDefined(typeof(SerializeField), false)));
                    if (!ReferenceEquals(n, v)) f.SetValue(owner, n);
                }
            }
        }
        static readonly MethodInfo memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        static object Copied(object v, Dictionary<Object, Object> map, bool serialized)
        {
            if (v is Object o) return map.TryGetValue(o, out var n) ? n : o;
            var type = v?.GetType();
            if (v is Array arr && (serialized || typeof(Object).IsAssignableFrom(type.GetElementType())))
            {
                var na = (Array)arr.Clone();
                for (int i = 0; i < na.Length; i++) na.SetValue(Copied(na.GetValue(i), map, serialized), i);
                return na;
            }
            if (v is IList list && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)
                && (serialized || typeof(Object).IsAssignableFrom(type.GetGenericArguments()[0])))
            {
                var nl = (IList)Activator.CreateInstance(type);
                foreach (var e in list) nl.Add(Copied(e, map, serialized));
                return nl;
            }
            if (!serialized || v == null || type.IsGenericType || type.Assembly == typeof(object).Assembly || !type.IsDefined(typeof(SerializableAttribute), false)) return v;
            var c = memberwiseClone.Invoke(v, null);
            RemapFields(c, map);
            return c;
        }

        // ---- queries ----
        static bool InScene(Object o)
        {
            if (o is GameObject g) return g.activeInHierarchy && g.transform.root.gameObject.m_Scene != 0;
            if (o is Component c) return c.gameObject.activeInHierarchy && c.gameObject.transform.root.gameObject.m_Scene != 0;
            return true;
        }
        /// <summary>
        /// Objects that are neither GameObject nor Component always pass InScene, so
        /// FindObjectsOfType can return them; Unity's FindObjectsOfType returns no assets. Results
        /// here are in instance id order.
        /// </summary>
        static IEnumerable<Object> Live(Type type, bool includeInactive) =>
            registry.Values.Where(o => !o.m_Destroyed && type.IsInstanceOfType(o) && (includeInactive || InScene(o))).OrderBy(o => o.m_InstanceID).ToList();

        public static T FindObjectOfType<T>() where T : Object => (T)Live(typeof(T), false).FirstOrDefault();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => (T)Live(typeof(T), includeInactive).FirstOrDefault();
        public static Object FindObjectOfType(Type type) => Live(type, false).FirstOrDefault();
        public static Object FindObjectOfType(Type type, bool includeInactive) => Live(type, includeInactive).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => Live(typeof(T), false).Cast<T>().ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Live(typeof(T), includeInactive).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type) => Live(type, false).ToArray();
        public static Object[] FindObjectsOfType(Type type, bool includeInactive) => Live(type, includeInactive).ToArray();
        public static T FindAnyObjectByType<T>() where T : Object => FindObjectOfType<T>();
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectOfType<T>();
        internal static Object[] FindAll(Type type) => Live(type, true).ToArray();
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> builtin = new Dictionary<string, Object>();
        /// <summary>Every live object of the type, active or not, assets included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindAll(typeof(T)).Cast<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.FindAll(type);
        /// <summary>The engine's built-in resource of that path: made on first use and kept.</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (builtin.TryGetValue(path, out var o) && o && o is T t) return t;
            t = (T)Activator.CreateInstance(typeof(T), true);
            t.name = System.IO.Path.GetFileNameWithoutExtension(path);
            t.hideFlags = HideFlags.HideAndDontSave;
            builtin[path] = t;
            return t;
        }
        /// <summary>
        /// Always null in this stub; Unity loads the asset at that path from a Resources folder.
        /// </summary>
        public static T Load<T>(string path) where T : Object => null;
        internal static void Clear() => builtin.Clear();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal bool m_ActiveSelf = true;
        internal int m_Scene;
        string m_Tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true) { }
        public GameObject(string name, params Type[] components) : this(name, true)
        {
            foreach (var t in components) AddComponent(t);
        }
        GameObject(string name, bool addTransform)
        {
            this.name = name;
            m_Scene = SceneManager.activeHandle;
            if (addTransform)
            {
                var t = new Transform();
                t.m_GameObject = this;
                m_Components.Add(t);
            }
        }

        public GameObject gameObject => this;
        public Transform transform => (Transform)m_Components[0];
        public int layer { get; set; }
        public bool isStatic { get; set; }
        /// <summary>
        /// Any tag is accepted here and null becomes Untagged; Unity throws when set to a tag its
        /// tag manager does not define, and its CompareTag logs an error for such a tag.
        /// </summary>
        public string tag { get => m_Tag; set => m_Tag = value ?? "Untagged"; }
        public bool CompareTag(string tag) => m_Tag == tag;
        public Scene scene => SceneManager.FromHandle(transform.root.gameObject.m_Scene);
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy
        {
            get
            {
                for (var t = transform; t != null; t = t.m_Parent) if (!t.gameObject.m_ActiveSelf) return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (m_Destroyed || value == m_ActiveSelf) return;
            bool before = activeInHierarchy;
            m_ActiveSelf = value;
            bool after = activeInHierarchy;
            if (!before && after) Activate(this);
            else if (before && !after) Deactivate(this);
        }

        // Awake (first time) and OnEnable for the behaviours of a hierarchy that has just become active.
        internal static void Activate(GameObject go)
        {
            foreach (var c in go.m_Components.ToArray())
                if (c is MonoBehaviour b && Alive(b) && Alive(go) && go.activeInHierarchy) b.OnBecameActive();
            foreach (var child in go.transform.m_Children.ToArray())
                if (Alive(child) && child.gameObject.m_ActiveSelf && go.activeInHierarchy) Activate(child.gameObject);
        }
        internal static void Deactivate(GameObject go)
        {
            foreach (var c in go.m_Components.ToArray())
                if (c is MonoBehaviour b && Alive(b)) b.OnBecameInactive();
            foreach (var child in go.transform.m_Children.ToArray())
                if (Alive(child) && child.gameObject.m_ActiveSelf) Deactivate(child.gameObject);
        }

        internal GameObject CloneTree(Dictionary<Object, Object> map)
        {
            var copy = new GameObject(name, false) { layer = layer, m_Tag = m_Tag, m_ActiveSelf = m_ActiveSelf, isStatic = isStatic, hideFlags = hideFlags };
            map[this] = copy;
            foreach (var c in m_Components)
            {
                var cc = (Component)c.CloneRaw();
                cc.m_GameObject = copy;
                copy.m_Components.Add(cc);
                map[c] = cc;
            }
            foreach (var child in transform.m_Children)
            {
                var cg = child.gameObject.CloneTree(map);
                cg.transform.m_Parent = copy.transform;
                copy.transform.m_Children.Add(cg.transform);
            }
            return copy;
        }

        internal void DestroyGameObject()
        {
            if (m_Destroyed) return;
            if (activeInHierarchy) Deactivate(this);
            var all = new List<GameObject>();
            void Collect(GameObject g) { all.Add(g); foreach (var ch in g.transform.m_Children) Collect(ch.gameObject); }
            Collect(this);
            foreach (var g in all)
                foreach (var c in g.m_Components.ToArray())
                    if (c is MonoBehaviour b) b.OnBeingDestroyed();
            var parent = transform.m_Parent;
            if (parent != null) { parent.m_Children.Remove(transform); transform.m_Parent = null; }
            foreach (var g in all)
            {
                foreach (var c in g.m_Components) c.MarkDestroyed();
                g.MarkDestroyed();
            }
        }

        // ---- components ----
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform)) return transform;
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var rt in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (rt != null && GetComponent(rt) == null) AddComponent(rt);
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.m_GameObject = this;
            m_Components.Add(c);
            if (c is MonoBehaviour b && activeInHierarchy) b.OnBecameActive();
            return c;
        }

        internal static bool Matches(Component c, Type t) => Alive(c) && t.IsInstanceOfType(c);
        public T GetComponent<T>() { foreach (var c in m_Components) if (Alive(c) && c is T t) return t; return default; }
        public Component GetComponent(Type type) { foreach (var c in m_Components) if (Matches(c, type)) return c; return null; }
        public Component GetComponent(string type) { foreach (var c in m_Components) if (Alive(c) && c.GetType().Name == type) return c; return null; }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => m_Components.Where(c => Alive(c) && c is T).Cast<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public Component[] GetComponents(Type type) => m_Components.Where(c => Matches(c, type)).ToArray();

        internal IEnumerable<Component> InChildren(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            foreach (var c in m_Components.ToArray()) if (Alive(c)) yield return c;
            foreach (var ch in transform.m_Children.ToArray())
            {
                if (!Alive(ch) || (!includeInactive && !ch.gameObject.m_ActiveSelf)) continue;
                foreach (var c in ch.gameObject.InChildren(includeInactive)) yield return c;
            }
        }
        internal IEnumerable<Component> InParents(bool includeInactive)
        {
            for (var t = transform; t != null; t = t.m_Parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                foreach (var c in t.gameObject.m_Components.ToArray()) if (Alive(c)) yield return c;
            }
        }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) { foreach (var c in InChildren(includeInactive)) if (c is T t) return t; return default; }
        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);
        public Component GetComponentInChildren(Type type, bool includeInactive) => InChildren(includeInactive).FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => InChildren(includeInactive).OfType<T>().ToArray();
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(InChildren(includeInactive).OfType<T>()); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => InChildren(includeInactive).Where(type.IsInstanceOfType).ToArray();
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) { foreach (var c in InParents(includeInactive)) if (c is T t) return t; return default; }
        public Component GetComponentInParent(Type type) => InParents(false).FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => InParents(includeInactive).OfType<T>().ToArray();
        public Component[] GetComponentsInParent(Type type, bool includeInactive = false) => InParents(includeInactive).Where(type.IsInstanceOfType).ToArray();

        // ---- lookups ----
        static IEnumerable<GameObject> LiveActive() =>
            registry.Values.OfType<GameObject>().Where(g => !g.m_Destroyed && g.activeInHierarchy && g.transform.root.gameObject.m_Scene != 0).OrderBy(g => g.GetInstanceID()).ToList();
        /// <summary>An active object by name, or by a path from a root ("a/b/c").</summary>
        public static GameObject Find(string name)
        {
            if (name == null) return null;
            if (name.Contains('/'))
            {
                var path = name.TrimStart('/');
                int slash = path.IndexOf('/');
                string head = slash < 0 ? path : path.Substring(0, slash);
                foreach (var g in LiveActive().Where(g => g.transform.m_Parent == null && g.name == head))
                {
                    if (slash < 0) return g;
                    var t = g.transform.Find(path.Substring(slash + 1));
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
                return null;
            }
            return LiveActive().FirstOrDefault(g => g.name == name);
        }
        /// <summary>
        /// A tag nothing uses just finds nothing here; Unity throws for a tag its tag manager does
        /// not define.
        /// </summary>
        public static GameObject FindWithTag(string tag) => LiveActive().FirstOrDefault(g => g.m_Tag == tag);
        public static GameObject FindGameObjectWithTag(string tag) => FindWithTag(tag);
        public static GameObject[] FindGameObjectsWithTag(string tag) => LiveActive().Where(g => g.m_Tag == tag).ToArray();

        /// <summary>A cube, sphere, capsule, cylinder, plane or quad: mesh filter, mesh renderer and a collider of that shape.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var mesh = Mesh.Primitive(type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = mesh; break;
            }
            return go;
        }
    }

    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    public class Component : Object
    {
        internal GameObject m_GameObject;
        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.transform;
        public override string name { get => m_GameObject != null ? m_GameObject.name : base.name; set { if (m_GameObject != null) m_GameObject.name = value; else base.name = value; } }
        public string tag { get => m_GameObject.tag; set => m_GameObject.tag = value; }
        public bool CompareTag(string tag) => m_GameObject.CompareTag(tag);

        internal void DestroyComponent()
        {
            if (this is MonoBehaviour b) { b.OnBecameInactive(); b.OnBeingDestroyed(); }
            m_GameObject?.m_Components.Remove(this);
            MarkDestroyed();
        }

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public Component GetComponent(string type) => m_GameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => m_GameObject.GetComponents(results);
        public Component[] GetComponents(Type type) => m_GameObject.GetComponents(type);
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type) => m_GameObject.GetComponentInChildren(type);
        public Component GetComponentInChildren(Type type, bool includeInactive) => m_GameObject.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => m_GameObject.GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_GameObject.GetComponentsInChildren(includeInactive, results);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => m_GameObject.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_GameObject.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type type) => m_GameObject.GetComponentInParent(type);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => m_GameObject.GetComponentsInParent<T>(includeInactive);
        public Component[] GetComponentsInParent(Type type, bool includeInactive = false) => m_GameObject.GetComponentsInParent(type, includeInactive);
    }

    public class Transform : Component, IEnumerable
    {
        internal Vector3 m_LocalPosition = Vector3.zero;
        internal Quaternion m_LocalRotation = Quaternion.identity;
        internal Vector3 m_LocalScale = Vector3.one;
        internal Transform m_Parent;
        internal List<Transform> m_Children = new List<Transform>();

        internal Transform() { }

        internal override void AfterClone() { m_Children = new List<Transform>(); m_Parent = null; }

        public Vector3 localPosition { get => m_LocalPosition; set { m_LocalPosition = value; hasChanged = true; } }
        public Quaternion localRotation { get => m_LocalRotation; set { m_LocalRotation = value.normalized; hasChanged = true; } }
        public Vector3 localScale { get => m_LocalScale; set { m_LocalScale = value; hasChanged = true; } }
        public Vector3 localEulerAngles { get => m_LocalRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public bool hasChanged { get; set; }

        public Vector3 position
        {
            get => m_Parent == null ? m_LocalPosition : m_Parent.localToWorldMatrix.MultiplyPoint3x4(m_LocalPosition);
            set => localPosition = m_Parent == null ? value : m_Parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }
        public Quaternion rotation
        {
            get => m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation;
            set => localRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => m_Parent == null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale);

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);
                return m_Parent == null ? local : m_Parent.localToWorldMatrix * local;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.rotation = rotation; this.position = position; }
        public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation) { this.localPosition = localPosition; this.localRotation = localRotation; }
        public void GetPositionAndRotation(out Vector3 position, out Quaternion rotation) { position = this.position; rotation = this.rotation; }

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(float x, float y, float z) => InverseTransformPoint(new Vector3(x, y, z));
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 TransformDirection(float x, float y, float z) => TransformDirection(new Vector3(x, y, z));
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 InverseTransformDirection(float x, float y, float z) => InverseTransformDirection(new Vector3(x, y, z));
        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);
        public Vector3 TransformVector(float x, float y, float z) => TransformVector(new Vector3(x, y, z));
        public Vector3 InverseTransformVector(Vector3 v) => worldToLocalMatrix.MultiplyVector(v);
        public Vector3 InverseTransformVector(float x, float y, float z) => InverseTransformVector(new Vector3(x, y, z));

        public void Translate(Vector3 translation) => Translate(translation, Space.Self);
        public void Translate(Vector3 translation, Space relativeTo) => position += relativeTo == Space.World ? translation : TransformDirection(translation);
        public void Translate(float x, float y, float z) => Translate(new Vector3(x, y, z), Space.Self);
        public void Translate(float x, float y, float z, Space relativeTo) => Translate(new Vector3(x, y, z), relativeTo);
        public void Translate(Vector3 translation, Transform relativeTo) => position += relativeTo != null ? relativeTo.TransformDirection(translation) : translation;
        public void Rotate(Vector3 eulers) => Rotate(eulers, Space.Self);
        public void Rotate(Vector3 eulers, Space relativeTo)
        {
            var q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = m_LocalRotation * q;
            else rotation = rotation * (Quaternion.Inverse(rotation) * q * rotation);
        }
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z), Space.Self);
        public void Rotate(float x, float y, float z, Space relativeTo) => Rotate(new Vector3(x, y, z), relativeTo);
        public void Rotate(Vector3 axis, float angle) => Rotate(axis, angle, Space.Self);
        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            if (relativeTo == Space.Self) localRotation = m_LocalRotation * Quaternion.AngleAxis(angle, axis);
            else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
        }
        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            var q = Quaternion.AngleAxis(angle, axis);
            position = point + q * (position - point);
            rotation = q * rotation;
        }
        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
        public void LookAt(Transform target, Vector3 worldUp) => LookAt(target.position, worldUp);
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            var d = worldPosition - position;
            if (d.sqrMagnitude > 0f) rotation = Quaternion.LookRotation(d, worldUp);
        }

        // ---- hierarchy ----
        public Transform parent { get => m_Parent; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.m_Parent != null) t = t.m_Parent; return t; } }
        public int childCount => m_Children.Count;
        public Transform GetChild(int index) => m_Children[index];
        public int GetSiblingIndex() => m_Parent != null ? m_Parent.m_Children.IndexOf(this) : 0;
        public void SetSiblingIndex(int index)
        {
            if (m_Parent == null) return;
            var list = m_Parent.m_Children; list.Remove(this);
            list.Insert(Math.Max(0, Math.Min(index, list.Count)), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public bool IsChildOf(Transform parent)
        {
            if (parent == null) return false;
            for (var t = this; t != null; t = t.m_Parent) if (ReferenceEquals(t, parent)) return true;
            return false;
        }
        public void SetParent(Transform parent) => SetParent(parent, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, m_Parent) || m_Destroyed) return;
            if (p != null && p.IsChildOf(this)) throw new InvalidOperationException("A transform cannot be made a child of its own descendant.");
            var pos = position; var rot = rotation; var scale = lossyScale;
            bool before = gameObject.activeInHierarchy;
            SetParentRaw(p);
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                if (p == null) m_LocalScale = scale;
                else { var ps = p.lossyScale; m_LocalScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z)); }
            }
            bool after = gameObject.activeInHierarchy;
            if (!before && after) GameObject.Activate(gameObject);
            else if (before && !after) GameObject.Deactivate(gameObject);
        }
        static float Div(float a, float b) => b == 0f ? 0f : a / b;
        internal void SetParentRaw(Transform p)
        {
            int scene = root.gameObject.m_Scene;
            if (m_Parent != null) m_Parent.m_Children.Remove(this);
            m_Parent = p;
            if (p != null) p.m_Children.Add(this);
            else gameObject.m_Scene = scene;
            hasChanged = true;
        }
        public void DetachChildren() { foreach (var c in m_Children.ToArray()) c.SetParent(null, true); }
        /// <summary>A child by name, or by a path of names ("a/b/c"); direct children only at each step.</summary>
        public Transform Find(string n)
        {
            if (n == null) return null;
            var t = this;
            foreach (var part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                if (part == "..") { t = t.m_Parent; if (t == null) return null; continue; }
                Transform next = null;
                foreach (var c in t.m_Children) if (Alive(c) && c.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }
        public Transform FindChild(string n) => Find(n);
        /// <summary>Enumerates a copy of the children, so callers may reparent or destroy them while looping.</summary>
        public IEnumerator GetEnumerator() => m_Children.ToArray().GetEnumerator();
    }

    public class Behaviour : Component
    {
        internal bool m_Enabled = true;
        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (this is MonoBehaviour b && m_GameObject != null && m_GameObject.activeInHierarchy && !m_Destroyed) b.OnEnabledChanged();
            }
        }
        public bool isActiveAndEnabled => m_Enabled && !m_Destroyed && m_GameObject != null && m_GameObject.activeInHierarchy;
    }

    /// <summary>
    /// Scripts. The engine calls the messages Awake, OnEnable, Start, Update, FixedUpdate, LateUpdate, OnGUI, OnDisable and
    /// OnDestroy when a subclass declares them (public or private, no parameters); see EngineLoop for when.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool m_Awoken, m_Started, m_Live;
        internal int m_Seq;

        internal override void AfterClone() { m_Awoken = m_Started = m_Live = false; }

        public bool useGUILayout { get; set; } = true;

        internal void OnBecameActive()
        {
            if (m_Destroyed) return;
            if (!m_Awoken)
            {
                m_Awoken = true;
                EngineLoop.Register(this);
                EngineLoop.Send(this, EngineLoop.Msg.Awake);
            }
            if (m_Enabled && !m_Live && !m_Destroyed && m_GameObject.activeInHierarchy)
            {
                m_Live = true;
                EngineLoop.Send(this, EngineLoop.Msg.OnEnable);
            }
        }
        internal void OnBecameInactive()
        {
            EngineLoop.StopCoroutines(this);
            if (m_Live) { m_Live = false; EngineLoop.Send(this, EngineLoop.Msg.OnDisable); }
        }
        internal void OnEnabledChanged()
        {
            if (m_Enabled) OnBecameActive();
            else if (m_Live) { m_Live = false; EngineLoop.Send(this, EngineLoop.Msg.OnDisable); }
        }
        internal void OnBeingDestroyed()
        {
            if (m_Destroyed) return;
            if (m_Live) { m_Live = false; EngineLoop.Send(this, EngineLoop.Msg.OnDisable); }
            EngineLoop.StopCoroutines(this);
            EngineLoop.CancelInvokes(this, null);
            if (m_Awoken) EngineLoop.Send(this, EngineLoop.Msg.OnDestroy);
            EngineLoop.Unregister(this);
        }

        /// <summary>Runs the routine at once up to its first yield, then goes on in later frames (see EngineLoop).</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_GameObject == null || !m_GameObject.activeInHierarchy)
            {
                Console.Error.WriteLine("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            return EngineLoop.Start(this, routine);
        }
        public Coroutine StartCoroutine(string methodName)
        {
            var m = EngineLoop.FindMethod(GetType(), methodName);
            return m != null ? StartCoroutine((IEnumerator)m.Invoke(this, null)) : null;
        }
        public void StopCoroutine(Coroutine routine) => EngineLoop.Stop(routine);
        public void StopCoroutine(IEnumerator routine) => EngineLoop.Stop(this, routine);
        public void StopAllCoroutines() => EngineLoop.StopCoroutines(this);

        public void Invoke(string methodName, float time) => EngineLoop.AddInvoke(this, methodName, time, -1f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) => EngineLoop.AddInvoke(this, methodName, time, repeatRate);
        public void CancelInvoke() => EngineLoop.CancelInvokes(this, null);
        public void CancelInvoke(string methodName) => EngineLoop.CancelInvokes(this, methodName);
        public bool IsInvoking() => EngineLoop.IsInvoking(this, null);
        public bool IsInvoking(string methodName) => EngineLoop.IsInvoking(this, methodName);

        public static void print(object message) => Console.WriteLine(message);
    }

    // ---- yield instructions ----
    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal IEnumerator root;
        internal bool done;
        internal EngineLoop.Wait wait;
        internal double until;
        internal int readyFrame;
        internal Coroutine waitFor;
    }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float m_WaitUntil = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_WaitUntil < 0f) m_WaitUntil = Time.realtimeSinceStartup + waitTime;
                bool wait = Time.realtimeSinceStartup < m_WaitUntil;
                if (!wait) m_WaitUntil = -1f;
                return wait;
            }
        }
        public override void Reset() { m_WaitUntil = -1f; }
    }

    // ---- attributes ----
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; m_Type2 = requiredComponent3; }
    }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public int order { get; }
        public DefaultExecutionOrder(int order) { this.order = order; }
    }
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HeaderAttribute : Attribute { public readonly string header; public HeaderAttribute(string header) { this.header = header; } }
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class TooltipAttribute : Attribute { public readonly string tooltip; public TooltipAttribute(string tooltip) { this.tooltip = tooltip; } }
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RangeAttribute : Attribute { public readonly float min, max; public RangeAttribute(float min, float max) { this.min = min; this.max = max; } }
}
