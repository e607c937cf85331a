// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component, Behaviour,
// MonoBehaviour, Transform, ScriptableObject, Resources), for building and running WeatherOverhaul off the engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates the engine's object model in plain C#. Every Object is added to a static live list
    /// with a rising instance ID, and its equality operators treat destroyed objects as null. A
    /// GameObject owns a component list that starts with its Transform. AddComponent and activation
    /// changes send Awake, OnEnable and OnDisable through messages found by reflection. Destruction
    /// runs from the children up, sending OnDisable where OnEnable went out and OnDestroy where
    /// Awake ran, before it detaches the object. Instantiate copies GameObject trees member by
    /// member and then points fields that referred inside the original tree at their copies, while
    /// Find calls walk the live list in creation order.
    /// </summary>
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }

    public enum FindObjectsInactive { Exclude = 0, Include = 1 }

    public class Object
    {
        static readonly List<Object> s_live = new List<Object>();
        static int s_nextId = 1;

        string m_Name = "";
        int m_InstanceID;
        internal bool m_Destroyed;
        internal bool m_DestroyQueued;
        internal bool m_DontDestroyOnLoad;

        public HideFlags hideFlags { get; set; }

        public Object()
        {
            Register();
        }

        void Register()
        {
            m_InstanceID = s_nextId++;
            m_Destroyed = false;
            m_DestroyQueued = false;
            s_live.Add(this);
        }

        public virtual string name
        {
            get => m_Name;
            set => m_Name = value ?? "";
        }

        public int GetInstanceID() => m_InstanceID;

        public override int GetHashCode() => m_InstanceID;

        public override bool Equals(object other) => other is Object o && this == o;

        public override string ToString() => IsAlive(this) ? name + " (" + GetType().FullName + ")" : "null";

        internal static bool IsAlive(Object o) => (object)o != null && !o.m_Destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = !IsAlive(x), yNull = !IsAlive(y);
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object exists) => IsAlive(exists);

        // Live objects in creation order (destroyed ones are dropped as the list is walked).
        internal static List<Object> LiveSnapshot()
        {
            s_live.RemoveAll(o => o.m_Destroyed);
            return new List<Object>(s_live);
        }

        internal static void ForgetAll()
        {
            s_live.Clear();
        }

        // Called once when the object is destroyed; engine types free what they hold here.
        internal virtual void DestroyNow()
        {
            m_Destroyed = true;
        }

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (!IsAlive(obj)) return;
            if (obj is Transform)
            {
                Debug.LogError("Destroying the transform component is not allowed.");
                return;
            }
            PlayerLoop.QueueDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);

        /// <summary>
        /// allowDestroyingAssets is ignored in this stub, which has no notion of assets; Unity
        /// reports an error when an asset is destroyed unless this argument is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!IsAlive(obj)) return;
            if (obj is Transform) throw new InvalidOperationException("Destroying the transform component is not allowed.");
            obj.DestroyNow();
        }

        public static void DontDestroyOnLoad(Object target)
        {
            if (!IsAlive(target)) return;
            target.m_DontDestroyOnLoad = true;
            if (target is Component c) c.gameObject.transform.root.gameObject.m_DontDestroyOnLoad = true;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            T copy = Instantiate(original);
            Transform t = copy is GameObject g ? g.transform : (copy as Component)?.transform;
            t?.SetParent(parent, worldPositionStays);
            return copy;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = Instantiate(original);
            Transform t = copy is GameObject g ? g.transform : (copy as Component)?.transform;
            t?.SetPositionAndRotation(position, rotation);
            return copy;
        }

        public static Object Instantiate(Object original)
        {
            if (!IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go) return GameObject.CloneHierarchy(go);
            if (original is Component comp)
            {
                GameObject clone = GameObject.CloneHierarchy(comp.gameObject);
                return clone.GetComponent(comp.GetType());
            }
            Object copy = original.CloneObject();
            copy.name = original.name + "(Clone)";
            return copy;
        }

        internal Object CloneObject()
        {
            var copy = (Object)MemberwiseClone();
            copy.Register();
            copy.m_DontDestroyOnLoad = false;
            copy.OnCloned(this);
            return copy;
        }

        // Lets engine types deep-copy what a plain member copy would share (arrays, lists).
        internal virtual void OnCloned(Object original)
        {
        }

        static bool IsFindable(Object o, FindObjectsInactive inactive)
        {
            if (o.m_Destroyed) return false;
            if (o is Component c) return inactive == FindObjectsInactive.Include || c.gameObject.activeInHierarchy;
            if (o is GameObject g) return inactive == FindObjectsInactive.Include || g.activeInHierarchy;
            return true;
        }

        internal static List<T> FindAll<T>(Type type, FindObjectsInactive inactive) where T : class
        {
            var list = new List<T>();
            foreach (Object o in LiveSnapshot())
            {
                if (type.IsInstanceOfType(o) && IsFindable(o, inactive)) list.Add(o as T);
            }
            return list;
        }

        public static T[] FindObjectsOfType<T>() where T : Object => FindAll<T>(typeof(T), FindObjectsInactive.Exclude).ToArray();

        public static T FindObjectOfType<T>() where T : Object
        {
            var all = FindAll<T>(typeof(T), FindObjectsInactive.Exclude);
            return all.Count > 0 ? all[0] : null;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            var all = FindAll<T>(typeof(T), findObjectsInactive);
            if (sortMode == FindObjectsSortMode.InstanceID) all.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            return all.ToArray();
        }

        public static T FindFirstObjectByType<T>() where T : Object => FindFirstObjectByType<T>(FindObjectsInactive.Exclude);

        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            var all = FindAll<T>(typeof(T), findObjectsInactive);
            return all.Count > 0 ? all[0] : null;
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            Object.FindAll<T>(typeof(T), FindObjectsInactive.Include).ToArray();
    }

    public class ScriptableObject : Object
    {
    }

    // Finds and calls the engine's messages (Awake, OnEnable, Update...) declared at any visibility.
    internal static class Messages
    {
        static readonly Dictionary<(Type, string, int), MethodInfo> s_cache = new Dictionary<(Type, string, int), MethodInfo>();

        // A message takes `args` parameters (OnRenderImage two, the others none).
        internal static MethodInfo Find(Type type, string message, int args = 0)
        {
            if (s_cache.TryGetValue((type, message, args), out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(Object); t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name == message && m.GetParameters().Length == args)
                    {
                        found = m;
                        break;
                    }
                }
                if (found != null) break;
            }
            s_cache[(type, message, args)] = found;
            return found;
        }

        internal static bool Has(Object target, string message) => Find(target.GetType(), message) != null;

        // Returns the IEnumerator a message gave back (a coroutine Start), else null.
        internal static object Send(Object target, string message, params object[] args)
        {
            MethodInfo m = Find(target.GetType(), message, args.Length);
            if (m == null) return null;
            try
            {
                return m.Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e, target);
                return null;
            }
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        Transform m_Transform;
        bool m_ActiveSelf = true;

        /// <summary>
        /// Any int is stored here; Unity accepts only layers 0 through 31 and reports an error for
        /// other values.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is stored here; Unity throws when the tag assigned is not defined in the
        /// project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            m_Transform = new Transform();
            AttachComponent(m_Transform);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type t in components) AddComponent(t);
        }

        public Transform transform => m_Transform;

        public GameObject gameObject => this;

        /// <summary>
        /// This stub always gives the active scene; Unity gives the scene the object actually
        /// belongs to, which can differ, for example after DontDestroyOnLoad or additive loading.
        /// </summary>
        public SceneManagement.Scene scene => SceneManagement.SceneManager.GetActiveScene();

        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (m_Destroyed) return false;
                for (Transform t = m_Transform; t != null; t = t.parent)
                {
                    if (!t.gameObject.m_ActiveSelf) return false;
                }
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            bool wasActive = activeInHierarchy;
            m_ActiveSelf = value;
            bool isActive = activeInHierarchy;
            if (wasActive != isActive) HierarchyActivationChanged(isActive);
        }

        // Sends OnEnable/OnDisable (and a first Awake) down the part of the tree whose state followed.
        internal void HierarchyActivationChanged(bool active)
        {
            foreach (Component c in m_Components.ToArray())
            {
                if (!IsAlive(c)) continue;
                if (active) c.BecameActive();
                else c.BecameInactive();
            }
            if (!active) PlayerLoop.StopCoroutinesOf(this);
            for (int i = 0; i < m_Transform.childCount; i++)
            {
                GameObject child = m_Transform.GetChild(i).gameObject;
                if (child.m_ActiveSelf) child.HierarchyActivationChanged(active);
            }
        }

        void AttachComponent(Component c)
        {
            c.m_GameObject = this;
            m_Components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            {
                throw new ArgumentException("Cannot add component of type " + componentType);
            }
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType.IsInstanceOfType(m_Transform)) return m_Transform;
                var replacement = (Transform)Activator.CreateInstance(componentType, true);
                replacement.m_GameObject = this;
                replacement.TakeOver(m_Transform);
                int index = m_Components.IndexOf(m_Transform);
                m_Components[index] = replacement;
                m_Transform.m_Destroyed = true;
                m_Transform = replacement;
                return replacement;
            }
            foreach (RequireComponent req in componentType.GetCustomAttributes<RequireComponent>(true))
            {
                foreach (Type need in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                {
                    if (need != null && GetComponent(need) == null) AddComponent(need);
                }
            }
            var c = (Component)Activator.CreateInstance(componentType, true);
            AttachComponent(c);
            if (activeInHierarchy) c.BecameActive();
            return c;
        }

        internal void RemoveComponent(Component c)
        {
            m_Components.Remove(c);
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Components)
            {
                if (IsAlive(c) && type.IsInstanceOfType(c)) return c;
            }
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            GetComponents(list);
            return list.ToArray();
        }

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (Component c in m_Components)
            {
                if (IsAlive(c) && c is T t) results.Add(t);
            }
        }

        public Component[] GetComponents(Type type)
        {
            var list = new List<Component>();
            foreach (Component c in m_Components)
            {
                if (IsAlive(c) && type.IsInstanceOfType(c)) list.Add(c);
            }
            return list.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            CollectInChildren(list, includeInactive, true);
            return list.Count > 0 ? list[0] : default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            CollectInChildren(list, includeInactive, false);
            return list.ToArray();
        }

        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            CollectInChildren(results, includeInactive, false);
        }

        bool CollectInChildren<T>(List<T> results, bool includeInactive, bool firstOnly)
        {
            if (!includeInactive && !activeInHierarchy) return false;
            foreach (Component c in m_Components)
            {
                if (IsAlive(c) && c is T t)
                {
                    results.Add(t);
                    if (firstOnly) return true;
                }
            }
            for (int i = 0; i < m_Transform.childCount; i++)
            {
                if (m_Transform.GetChild(i).gameObject.CollectInChildren(results, includeInactive, firstOnly) && firstOnly) return true;
            }
            return false;
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = m_Transform; t != null; t = t.parent)
            {
                GameObject g = t.gameObject;
                if (!includeInactive && !g.activeInHierarchy) continue;
                T found = g.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            for (int i = m_Transform.childCount - 1; i >= 0; i--)
            {
                m_Transform.GetChild(i).gameObject.DestroyNow();
            }
            bool active = activeInHierarchy;
            foreach (Component c in m_Components.ToArray())
            {
                if (c is Transform) continue;
                c.DestroyComponent(active);
            }
            PlayerLoop.StopCoroutinesOf(this);
            m_Transform.DetachFromParent();
            m_Transform.m_Destroyed = true;
            base.DestroyNow();
        }

        // Copies a GameObject tree (components by member copy, references inside the tree remapped).
        internal static GameObject CloneHierarchy(GameObject original)
        {
            var map = new Dictionary<Object, Object>();
            GameObject clone = CloneNode(original, null, map);
            clone.name = original.name + "(Clone)";
            foreach (Object copy in map.Values)
            {
                if (copy is Component c && !(c is Transform)) RemapFields(c, map);
            }
            if (clone.activeInHierarchy) clone.HierarchyActivationChanged(true);
            return clone;
        }

        static GameObject CloneNode(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var g = new GameObject(source.name)
            {
                layer = source.layer,
                tag = source.tag,
                hideFlags = source.hideFlags
            };
            g.m_ActiveSelf = source.m_ActiveSelf;
            map[source] = g;
            if (source.m_Transform.GetType() != typeof(Transform)) g.AddComponent(source.m_Transform.GetType());
            g.m_Transform.CopyLocalFrom(source.m_Transform);
            map[source.m_Transform] = g.m_Transform;
            if (parent != null) g.m_Transform.SetParent(parent, false);
            foreach (Component c in source.m_Components)
            {
                if (c is Transform || !IsAlive(c)) continue;
                var copy = (Component)c.CloneObject();
                copy.m_GameObject = g;
                copy.ResetLifecycle();
                g.m_Components.Add(copy);
                map[c] = copy;
            }
            for (int i = 0; i < source.m_Transform.childCount; i++)
            {
                CloneNode(source.m_Transform.GetChild(i).gameObject, g.m_Transform, map);
            }
            return g;
        }

        static void RemapFields(Component c, Dictionary<Object, Object> map)
        {
            for (Type t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.GetValue(c) is Object o && map.TryGetValue(o, out Object copy)) f.SetValue(c, copy);
                }
            }
        }
    }

    public class Component : Object
    {
        internal GameObject m_GameObject;
        internal bool m_Awoken;

        public GameObject gameObject => m_GameObject;

        public Transform transform => m_GameObject?.transform;

        public string tag
        {
            get => m_GameObject.tag;
            set => m_GameObject.tag = value;
        }

        public override string name
        {
            get => m_GameObject != null ? m_GameObject.name : base.name;
            set
            {
                if (m_GameObject != null) m_GameObject.name = value;
                else base.name = value;
            }
        }

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();

        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);

        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);

        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();

        public void GetComponents<T>(List<T> results) => m_GameObject.GetComponents(results);

        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>();

        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);

        public void GetComponentsInChildren<T>(List<T> results) => m_GameObject.GetComponentsInChildren(results);

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_GameObject.GetComponentsInChildren(includeInactive, results);

        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>();

        public T GetComponentInParent<T>(bool includeInactive) => m_GameObject.GetComponentInParent<T>(includeInactive);

        internal virtual bool IsEnabledForMessages => true;

        internal void ResetLifecycle()
        {
            m_Awoken = false;
            if (this is MonoBehaviour mb) mb.m_Started = false;
            if (this is Behaviour b) b.m_EnabledSent = false;
        }

        // The GameObject became active in the hierarchy (or this was added to an active one).
        internal virtual void BecameActive()
        {
            if (!m_Awoken)
            {
                m_Awoken = true;
                Messages.Send(this, "Awake");
                if (!IsAlive(this)) return;
            }
        }

        internal virtual void BecameInactive()
        {
        }

        internal void DestroyComponent(bool gameObjectActive)
        {
            if (m_Destroyed) return;
            if (gameObjectActive) BecameInactive();
            if (m_Awoken) Messages.Send(this, "OnDestroy");
            if (this is MonoBehaviour mb) PlayerLoop.StopCoroutinesOf(mb);
            m_GameObject?.RemoveComponent(this);
            base.DestroyNow();
        }

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            DestroyComponent(m_GameObject != null && m_GameObject.activeInHierarchy);
        }
    }

    public class Behaviour : Component
    {
        bool m_Enabled = true;
        internal bool m_EnabledSent;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (m_GameObject == null || !m_Awoken || !m_GameObject.activeInHierarchy) return;
                if (value && !m_EnabledSent)
                {
                    m_EnabledSent = true;
                    Messages.Send(this, "OnEnable");
                }
                else if (!value && m_EnabledSent)
                {
                    m_EnabledSent = false;
                    Messages.Send(this, "OnDisable");
                }
            }
        }

        public bool isActiveAndEnabled => IsAlive(this) && m_Enabled && m_GameObject != null && m_GameObject.activeInHierarchy;

        internal override bool IsEnabledForMessages => m_Enabled;

        internal override void BecameActive()
        {
            base.BecameActive();
            if (!IsAlive(this) || !m_Enabled || m_EnabledSent || !m_GameObject.activeInHierarchy) return;
            m_EnabledSent = true;
            Messages.Send(this, "OnEnable");
        }

        internal override void BecameInactive()
        {
            if (!m_EnabledSent) return;
            m_EnabledSent = false;
            Messages.Send(this, "OnDisable");
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_Started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            // Here an inactive or destroyed object makes this throw InvalidOperationException;
            // Unity instead logs this message as an error and returns null.
            if (!IsAlive(this) || !gameObject.activeInHierarchy)
            {
                throw new InvalidOperationException("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
            }
            return PlayerLoop.StartCoroutine(this, routine);
        }

        public void StopCoroutine(Coroutine routine) => PlayerLoop.StopCoroutine(routine);

        public void StopCoroutine(IEnumerator routine) => PlayerLoop.StopCoroutine(this, routine);

        public void StopAllCoroutines() => PlayerLoop.StopCoroutinesOf(this);

    }

    public class Transform : Component, IEnumerable
    {
        Vector3 m_LocalPosition = Vector3.zero;
        Quaternion m_LocalRotation = Quaternion.identity;
        Vector3 m_LocalScale = Vector3.one;
        Transform m_Parent;
        List<Transform> m_Children = new List<Transform>();

        protected internal Transform()
        {
        }

        public Transform parent
        {
            get => m_Parent;
            set => SetParent(value, true);
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.m_Parent != null) t = t.m_Parent;
                return t;
            }
        }

        public int childCount => m_Children.Count;

        public Transform GetChild(int index) => m_Children[index];

        public IEnumerator GetEnumerator() => m_Children.ToArray().GetEnumerator();

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == m_Parent) return;
            for (Transform t = parent; t != null; t = t.m_Parent)
            {
                if (t == this) return;
            }
            bool wasActive = gameObject != null && gameObject.activeInHierarchy;
            Vector3 pos = position;
            Quaternion rot = rotation;
            Vector3 scale = lossyScale;
            m_Parent?.m_Children.Remove(this);
            m_Parent = parent;
            m_Parent?.m_Children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = m_Parent != null ? m_Parent.lossyScale : Vector3.one;
                m_LocalScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            bool isActive = gameObject != null && gameObject.activeInHierarchy;
            if (wasActive != isActive) gameObject.HierarchyActivationChanged(isActive);
        }

        static float Div(float a, float b) => b == 0f ? 0f : a / b;

        internal void DetachFromParent()
        {
            m_Parent?.m_Children.Remove(this);
            m_Parent = null;
        }

        // A replacing Transform subclass (RectTransform) takes over place, values and children.
        internal void TakeOver(Transform old)
        {
            m_LocalPosition = old.m_LocalPosition;
            m_LocalRotation = old.m_LocalRotation;
            m_LocalScale = old.m_LocalScale;
            m_Parent = old.m_Parent;
            if (m_Parent != null)
            {
                int i = m_Parent.m_Children.IndexOf(old);
                m_Parent.m_Children[i] = this;
            }
            m_Children = old.m_Children;
            foreach (Transform c in m_Children) c.m_Parent = this;
            old.m_Parent = null;
            old.m_Children = new List<Transform>();
            m_Awoken = true;
        }

        internal void CopyLocalFrom(Transform source)
        {
            m_LocalPosition = source.m_LocalPosition;
            m_LocalRotation = source.m_LocalRotation;
            m_LocalScale = source.m_LocalScale;
        }

        internal override void OnCloned(Object original)
        {
            m_Parent = null;
            m_Children = new List<Transform>();
        }

        public void SetAsLastSibling()
        {
            if (m_Parent == null) return;
            m_Parent.m_Children.Remove(this);
            m_Parent.m_Children.Add(this);
        }

        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in t.m_Children)
                {
                    if (c.name == part)
                    {
                        next = c;
                        break;
                    }
                }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public Vector3 localPosition
        {
            get => m_LocalPosition;
            set
            {
                m_LocalPosition = value;
                }
        }

        public Quaternion localRotation
        {
            get => m_LocalRotation;
            set
            {
                m_LocalRotation = value.normalized;
                }
        }

        public Vector3 localScale
        {
            get => m_LocalScale;
            set
            {
                m_LocalScale = value;
                }
        }

        public Vector3 localEulerAngles
        {
            get => m_LocalRotation.eulerAngles;
            set => localRotation = Quaternion.Euler(value);
        }

        public Vector3 position
        {
            get => m_Parent != null ? m_Parent.TransformPoint(m_LocalPosition) : m_LocalPosition;
            set => localPosition = m_Parent != null ? m_Parent.InverseTransformPoint(value) : value;
        }

        public Quaternion rotation
        {
            get => m_Parent != null ? m_Parent.rotation * m_LocalRotation : m_LocalRotation;
            set => localRotation = m_Parent != null ? Quaternion.Inverse(m_Parent.rotation) * value : value;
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
                Vector3 s = m_LocalScale;
                for (Transform t = m_Parent; t != null; t = t.m_Parent) s = Vector3.Scale(s, t.m_LocalScale);
                return s;
            }
        }

        public Vector3 forward
        {
            get => rotation * Vector3.forward;
            set => rotation = Quaternion.LookRotation(value);
        }

        public Vector3 up
        {
            get => rotation * Vector3.up;
            set => rotation = Quaternion.FromToRotation(Vector3.up, value);
        }

        public Vector3 right
        {
            get => rotation * Vector3.right;
            set => rotation = Quaternion.FromToRotation(Vector3.right, value);
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);
                return m_Parent != null ? m_Parent.localToWorldMatrix * local : local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 TransformPoint(Vector3 position) => localToWorldMatrix.MultiplyPoint3x4(position);

        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));

        public Vector3 InverseTransformPoint(Vector3 position) => worldToLocalMatrix.MultiplyPoint3x4(position);

        public Vector3 InverseTransformPoint(float x, float y, float z) => InverseTransformPoint(new Vector3(x, y, z));

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;

        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        public Vector3 TransformVector(Vector3 vector) => localToWorldMatrix.MultiplyVector(vector);

        public Vector3 InverseTransformVector(Vector3 vector) => worldToLocalMatrix.MultiplyVector(vector);
    }
}
