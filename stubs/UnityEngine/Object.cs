// Stand-in for the Unity engine (UnityEngine): Object, GameObject, Component, Behaviour, MonoBehaviour, Resources.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }

    public class Object : Il2CppSystem.Object
    {
        // Every live object (scene objects and assets) in creation order.
        internal static readonly List<Object> All = new();
        static int nextId;

        readonly int instanceId;
        string objName = "";
        internal bool isDestroyed;

        public Object() { instanceId = ++nextId; All.Add(this); }
        public Object(IntPtr ptr) : base(ptr) { instanceId = ++nextId; All.Add(this); }

        public string name
        {
            get => this is Component c && c.gameObject is not null ? c.gameObject.name : objName;
            set { if (this is Component c && c.gameObject is not null) c.gameObject.name = value; else objName = value ?? ""; }
        }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => instanceId;
        public override string ToString() => $"{name} ({GetType().FullName})";

        // A destroyed object compares equal to null, as in the engine.
        static bool Same(Object a, Object b)
        {
            if (a is null && b is null) return true;
            if (b is null) return a.isDestroyed;
            if (a is null) return b.isDestroyed;
            return ReferenceEquals(a, b);
        }
        public static bool operator ==(Object a, Object b) => Same(a, b);
        public static bool operator !=(Object a, Object b) => !Same(a, b);
        public static implicit operator bool(Object o) => o is not null && !o.isDestroyed;
        public override bool Equals(object o) => o is null ? isDestroyed : o is Object ob && Same(this, ob);
        public override int GetHashCode() => instanceId;

        // ---- Destroy ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (obj is null || obj.isDestroyed) return;
            if (t > 0f || EngineLoop.InFrame) EngineLoop.DestroyLater(obj, t);  // takes effect at the end of the frame
            else DestroyNow(obj);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// The allowDestroyingAssets flag is ignored here, so an asset is destroyed at once; Unity
        /// refuses to destroy an asset unless that flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) { if (obj is not null && !obj.isDestroyed) DestroyNow(obj); }

        internal static void DestroyNow(Object obj)
        {
            if (obj.isDestroyed) return;
            switch (obj)
            {
                case GameObject go: go.DestroyTree(); return;
                case Transform t when t.gameObject is not null && !t.gameObject.isDestroyed:
                    Debug.LogError("Can't destroy Transform component of '" + t.name + "'. If you want to destroy the game object, please call 'Destroy' on the game object instead.");
                    return;
                case Component c:
                    c.gameObject?.componentList.Remove(c);
                    c.EngineTeardown();
                    return;
                default: obj.MarkDestroyed(); return;
            }
        }
        internal void MarkDestroyed() { isDestroyed = true; All.Remove(this); }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            // Here the root of the hierarchy is kept even when target sits under a parent; Unity
            // only logs a warning for an object that is not a root.
            if (go is not null) go.transform.root.gameObject.keptOnLoad = true;
        }

        // ---- Find ----
        internal static IEnumerable<T> Live<T>() => All.Where(o => !o.isDestroyed).OfType<T>().ToList();
        internal static bool InScene(Object o, bool includeInactive) => o switch
        {
            GameObject g => includeInactive || g.activeInHierarchy,
            Component c => c.gameObject is not null && (includeInactive || c.gameObject.activeInHierarchy),
            _ => false,
        };
        public static Il2CppArrayBase<T> FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static Il2CppArrayBase<T> FindObjectsOfType<T>(bool includeInactive) where T : Object
            => new Il2CppReferenceArray<T>(Live<T>().Where(o => InScene(o, includeInactive)).ToArray());
        public static T FindObjectOfType<T>() where T : Object => FindObjectOfType<T>(false);
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object
            => Live<T>().FirstOrDefault(o => InScene(o, includeInactive));

        // ---- Instantiate: a copy of the whole GameObject (children and components) ----
        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, true, false, default, default);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)Clone(original, parent, worldPositionStays, false, default, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Clone(original, null, true, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)Clone(original, parent, true, true, position, rotation);

        static Object Clone(Object original, Transform parent, bool worldStays, bool placed, Vector3 pos, Quaternion rot)
        {
            if (original is null || original.isDestroyed) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            if (srcGo is null)
            {
                // An asset (material, texture...): a new instance with the same fields.
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                map[original] = copy;
                CopyFields(original, copy, map);
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var pairs = new List<(Component src, Component dst)>();
            GameObject root = CloneTree(srcGo, map, pairs);
            root.name = srcGo.name + "(Clone)";
            // Every instance field below the engine base types is copied here, private and
            // non-serialized fields included. Plain class instances in those fields stay shared
            // between the original and the copy. Unity's Instantiate copies only serialized
            // fields, and copies them by value.
            foreach (var (s, d) in pairs) CopyFields(s, d, map);
            Transform st = srcGo.transform, rt = root.transform;
            Vector3 wp = st.position; Quaternion wr = st.rotation;
            rt.SetParentCore(parent);
            if (placed) rt.SetPositionAndRotation(pos, rot);
            else if (worldStays) rt.SetPositionAndRotation(wp, wr);
            root.SyncTree();
            return map[original];
        }

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var go = new GameObject(src.name, src.transform is RectTransform);
            go.layer = src.layer; go.tag = src.tag; go.hideFlags = src.hideFlags; go.activeFlag = src.activeSelf;
            map[src] = go;
            Transform s = src.transform, d = go.transform;
            map[s] = d;
            if (s is RectTransform sr && d is RectTransform dr) dr.CopyRect(sr); else d.lpos = s.lpos;
            d.lrot = s.lrot; d.lscale = s.lscale;
            foreach (Component c in src.componentList.ToArray())
            {
                if (c is Transform || c.isDestroyed) continue;
                Component n = GameObject.CreateComponent(c.GetType());
                go.Attach(n);
                map[c] = n;
                pairs.Add((c, n));
                if (c is Behaviour sb) ((Behaviour)n).enabledFlag = sb.enabledFlag;
            }
            foreach (Transform child in s.childList.ToArray())
            {
                GameObject cc = CloneTree(child.gameObject, map, pairs);
                cc.transform.SetParentCore(d);
            }
            return go;
        }

        static bool IsCoreBase(Type t) => t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour)
            || t == typeof(MonoBehaviour) || t == typeof(Transform) || t == typeof(RectTransform) || t == typeof(GameObject)
            || t == typeof(Il2CppSystem.Object) || t == typeof(Il2CppObjectBase) || t == typeof(object);

        // Shallow field copy; references into the copied hierarchy point at the copies.
        static void CopyFields(object src, object dst, Dictionary<Object, Object> map)
        {
            for (Type t = src.GetType(); t != null && !IsCoreBase(t); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(dst, Remap(f.GetValue(src), map));
        }

        static object Remap(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case Object o: return map.TryGetValue(o, out Object n) ? n : o;
                case Array a:
                    var arr = (Array)a.Clone();
                    if (!a.GetType().GetElementType().IsValueType)
                        for (int i = 0; i < arr.Length; i++) arr.SetValue(Remap(arr.GetValue(i), map), i);
                    return arr;
                case IList l when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var list = (IList)Activator.CreateInstance(v.GetType());
                    foreach (object e in l) list.Add(e is Object ? Remap(e, map) : e);
                    return list;
                default: return v;
            }
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> componentList = new();
        internal bool activeFlag = true, keptOnLoad;

        public GameObject() : this("New Game Object") { }
        public GameObject(IntPtr ptr) : base(ptr) { Init("New Game Object", false); }
        public GameObject(string name) { Init(name, false); }
        public GameObject(string name, params Type[] components)
        {
            Init(name, false);
            foreach (Type t in components) AddComponent(t);
        }
        internal GameObject(string name, bool rect) { Init(name, rect); }

        void Init(string n, bool rect)
        {
            name = n;
            Attach(rect ? new RectTransform() : new Transform());
        }
        internal void Attach(Component c) { c.gameObject = this; componentList.Add(c); }

        public Transform transform => componentList.Count > 0 ? componentList[0] as Transform : null;
        public GameObject gameObject => this;
        /// <summary>
        /// Any value is stored here; Unity logs an error for a layer outside 0 to 31.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag here, and CompareTag only compares strings. Unity throws
        /// when the tag being set is not defined in its tag list, and logs an error when CompareTag
        /// is given such a tag.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string t) => tag == t;
        public bool activeSelf => activeFlag;
        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = transform; t is not null; t = t.parentT)
                    if (!t.gameObject.activeFlag) return false;
                return !isDestroyed;
            }
        }
        public void SetActive(bool value)
        {
            if (activeFlag == value) return;
            activeFlag = value;
            SyncTree();
        }

        // Sends Awake/OnEnable/OnDisable to behaviours whose active state changed, children included.
        internal void SyncTree()
        {
            foreach (Component c in componentList.ToArray()) if (c is MonoBehaviour mb) mb.SyncMessages();
            Transform t = transform;
            if (t is not null) foreach (Transform ch in t.childList.ToArray()) ch.gameObject.SyncTree();
        }

        internal void DestroyTree()
        {
            Transform t = transform;
            t.SetParentCore(null, false);
            foreach (Transform ch in t.childList.ToArray()) ch.gameObject.DestroyTree();
            foreach (Component c in componentList.ToArray()) c.EngineTeardown();
            componentList.Clear();
            MarkDestroyed();
        }

        // ---- components ----
        internal static Component CreateComponent(Type t)
        {
            // Il2CppInterop wraps injected types through their (IntPtr) constructor.
            ConstructorInfo ptrCtor = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(IntPtr) }, null);
            if (ptrCtor != null) return (Component)ptrCtor.Invoke(new object[] { Il2CppObjectBase.NewHandle() });
            return (Component)Activator.CreateInstance(t, true);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            {
                Debug.LogError($"AddComponent asking for invalid type '{componentType}'");
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform) && transform is not RectTransform) ReplaceTransform(new RectTransform());
                return transform;
            }
            Component c = CreateComponent(componentType);
            Attach(c);
            if (c is MonoBehaviour mb) mb.SyncMessages();
            return c;
        }

        void ReplaceTransform(RectTransform rt)
        {
            Transform old = transform;
            rt.gameObject = this;
            componentList[0] = rt;
            Transform p = old.parentT;
            if (p is not null) { p.childList[p.childList.IndexOf(old)] = rt; rt.parentT = p; }
            foreach (Transform ch in old.childList) { ch.parentT = rt; rt.childList.Add(ch); }
            rt.lrot = old.lrot; rt.lscale = old.lscale; rt.LocalPos = old.lpos;
            old.gameObject = null;
            old.MarkDestroyed();
        }

        public T GetComponent<T>() { foreach (Component c in componentList) if (c is T t && !c.isDestroyed) return t; return default; }
        public Component GetComponent(Type type) => componentList.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.isDestroyed);
        public Il2CppArrayBase<T> GetComponents<T>() => new(componentList.Where(c => !c.isDestroyed).OfType<T>().ToArray());

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => InChildren<T>(includeInactive).FirstOrDefault();
        public Component GetComponentInChildren(Type type, bool includeInactive = false)
            => InChildren<Component>(includeInactive).FirstOrDefault(type.IsInstanceOfType);
        public Il2CppArrayBase<T> GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) => new(InChildren<T>(includeInactive).ToArray());

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => InParents<T>(includeInactive).FirstOrDefault();
        public Il2CppArrayBase<T> GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
        public Il2CppArrayBase<T> GetComponentsInParent<T>(bool includeInactive) => new(InParents<T>(includeInactive).ToArray());

        // Depth first, this object first; inactive objects only when asked.
        internal IEnumerable<T> InChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            foreach (Component c in componentList.ToArray()) if (c is T t && !c.isDestroyed) yield return t;
            foreach (Transform ch in transform.childList.ToArray())
                foreach (T t in ch.gameObject.InChildren<T>(includeInactive)) yield return t;
        }
        internal IEnumerable<T> InParents<T>(bool includeInactive)
        {
            for (Transform t = transform; t is not null; t = t.parentT)
            {
                GameObject g = t.gameObject;
                if (!includeInactive && !g.activeInHierarchy) continue;
                foreach (Component c in g.componentList.ToArray()) if (c is T r && !c.isDestroyed) yield return r;
            }
        }

        // ---- lookup ----
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            bool rooted = name.StartsWith("/");
            string[] parts = name.Trim('/').Split('/');
            foreach (GameObject g in Live<GameObject>())
            {
                if (!g.activeInHierarchy) continue;
                Transform t = g.transform; int i = parts.Length - 1;
                while (i >= 0 && t is not null && t.name == parts[i]) { t = t.parentT; i--; }
                if (i < 0 && (!rooted || t is null)) return g;
            }
            return null;
        }
    }

    public class Component : Object
    {
        public Component() { }
        public Component(IntPtr ptr) : base(ptr) { }

        GameObject go;
        public GameObject gameObject { get => go; internal set => go = value; }
        public Transform transform => go?.transform;
        public string tag { get => go?.tag; set { if (go is not null) go.tag = value; } }
        public bool CompareTag(string t) => go is not null && go.tag == t;

        /// <summary>
        /// A destroyed component keeps its gameObject here, so these lookups still search the
        /// object it was on; Unity throws MissingReferenceException when they are called on a
        /// destroyed component.
        /// </summary>
        public T GetComponent<T>() => go is null ? default : go.GetComponent<T>();
        public Component GetComponent(Type type) => go?.GetComponent(type);
        public Il2CppArrayBase<T> GetComponents<T>() => go?.GetComponents<T>();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => go is null ? default : go.GetComponentInChildren<T>(includeInactive);
        public Il2CppArrayBase<T> GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) => go?.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => go is null ? default : go.GetComponentInParent<T>(includeInactive);
        public Il2CppArrayBase<T> GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
        public Il2CppArrayBase<T> GetComponentsInParent<T>(bool includeInactive) => go?.GetComponentsInParent<T>(includeInactive);

        // Called when the component (or its object) is destroyed.
        internal virtual void EngineTeardown() { MarkDestroyed(); }
    }

    public class Behaviour : Component
    {
        public Behaviour() { }
        public Behaviour(IntPtr ptr) : base(ptr) { }

        internal bool enabledFlag = true;
        public bool enabled
        {
            get => enabledFlag;
            set { if (enabledFlag == value) return; enabledFlag = value; (this as MonoBehaviour)?.SyncMessages(); }
        }
        public bool isActiveAndEnabled => enabledFlag && gameObject is not null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { EngineLoop.Behaviours.Add(this); }
        public MonoBehaviour(IntPtr ptr) : base(ptr) { EngineLoop.Behaviours.Add(this); }

        internal bool awakeSent, startSent, enableSent;

        // Brings the messages up to date with the object's state: Awake once the object is active,
        // OnEnable/OnDisable when active-and-enabled changes; an inactive object's coroutines stop.
        internal void SyncMessages()
        {
            if (isDestroyed || gameObject is null) return;
            bool active = gameObject.activeInHierarchy;
            if (active && !awakeSent) { awakeSent = true; EngineLoop.Send(this, "Awake"); if (isDestroyed) return; }
            bool want = active && enabledFlag;
            if (want != enableSent) { enableSent = want; EngineLoop.Send(this, want ? "OnEnable" : "OnDisable"); }
            if (!active) StopAllCoroutines();
        }

        internal override void EngineTeardown()
        {
            if (enableSent) { enableSent = false; EngineLoop.Send(this, "OnDisable"); }
            StopAllCoroutines();
            if (awakeSent) EngineLoop.Send(this, "OnDestroy");
            EngineLoop.Behaviours.Remove(this);
            base.EngineTeardown();
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (gameObject is null || !gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive!");
                return null;
            }
            return EngineLoop.StartRoutine(this, routine);
        }
        public void StopCoroutine(Coroutine routine) => EngineLoop.StopRoutines(r => r == routine);
        public void StopCoroutine(IEnumerator routine) => EngineLoop.StopRoutines(r => r.owner == this && r.root == routine);
        public void StopAllCoroutines() => EngineLoop.StopRoutines(r => r.owner == this);
    }

    public static class Resources
    {
        // Every live object of the type, inactive objects and assets included.
        public static Il2CppArrayBase<T> FindObjectsOfTypeAll<T>() where T : Object => new Il2CppReferenceArray<T>(Object.Live<T>().ToArray());
    }
}
