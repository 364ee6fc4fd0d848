// Stand-in for the Unity engine: Object, GameObject, Component, Behaviour and MonoBehaviour with their lifecycle.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    public class Object
    {
        internal bool destroyed;
        string objectName = "";
        static int lastInstanceId;
        readonly int instanceId = --lastInstanceId;

        internal static void ResetInstanceIds() => lastInstanceId = 0;

        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public HideFlags hideFlags { get; set; }

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = ReferenceEquals(x, null) || x.destroyed, yNull = ReferenceEquals(y, null) || y.destroyed;
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object exists) => !ReferenceEquals(exists, null) && !exists.destroyed;
        /// <summary>
        /// Equals compares references only, so a destroyed object never equals null through it; in
        /// Unity, Equals treats a destroyed object as equal to null, just as the == operator above
        /// does.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => instanceId;
        public override string ToString() => name + " (" + GetType().Name + ")";

        public static void Destroy(Object obj)
        {
            if (obj) StandInEngine.QueueDestroy(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.dontDestroyOnLoad = true;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false, default, default);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false, default, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Clone(original, null, true, position, rotation);

        /// <summary>
        /// The sort mode is ignored and results come in the stub's own registration order; Unity
        /// sorts them by instance ID when InstanceID is asked for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => StandInEngine.FindAll<T>(false).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive) where T : Object =>
            StandInEngine.FindAll<T>(findObjectsInactive == FindObjectsInactive.Include).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object =>
            FindObjectsByType<T>(findObjectsInactive);
        public static T FindAnyObjectByType<T>() where T : Object => StandInEngine.FindAll<T>(false).FirstOrDefault();
        public static T FindFirstObjectByType<T>() where T : Object => StandInEngine.FindAll<T>(false).FirstOrDefault();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelf = true;
        internal bool dontDestroyOnLoad;
        internal bool isAsset;
        internal bool constructing;
        readonly Transform m_Transform;

        public GameObject(string name)
        {
            this.name = name;
            isAsset = StandInEngine.BuildingAsset;
            m_Transform = new Transform();
            m_Transform.Attach(this);
            components.Add(m_Transform);
            StandInEngine.Register(this);
        }

        public Transform transform => m_Transform;
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeInHierarchy => activeSelf && !isAsset && !destroyed && !constructing && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            List<GameObject> affected = transform.GetComponentsInChildren<Transform>(true).Select(t => t.gameObject).ToList();
            Dictionary<GameObject, bool> before = affected.ToDictionary(g => g, g => g.activeInHierarchy);
            activeSelf = value;
            foreach (GameObject go in affected)
            {
                bool now = go.activeInHierarchy;
                if (now == before[go]) continue;
                if (now) go.WakeComponents();
                else go.SleepComponents();
            }
        }

        internal void WakeComponents()
        {
            foreach (Component component in components.ToArray())
                if (component is Behaviour behaviour && !component.destroyed) behaviour.Activate();
        }

        internal void SleepComponents()
        {
            foreach (Component component in components.ToArray())
                if (component is Behaviour behaviour && !component.destroyed) behaviour.Deactivate();
            StandInEngine.StopCoroutinesOf(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent require in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type needed in require.Types)
                    if (needed != null && GetComponent(needed) == null) AddComponent(needed);
            Component component = (Component)Activator.CreateInstance(type, true);
            component.Attach(this);
            components.Add(component);
            component.OnAttached();
            if (component is Behaviour behaviour && activeInHierarchy) behaviour.Activate();
            return component;
        }

        internal Component GetComponent(Type type)
        {
            foreach (Component component in components)
                if (!component.destroyed && type.IsInstanceOfType(component)) return component;
            return null;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public T GetComponentInChildren<T>() => transform.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => transform.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();

        /// <summary>
        /// Only an exact name match is tried; Unity's GameObject.Find also accepts a hierarchy path
        /// with slashes, which here matches only an object literally named that way.
        /// </summary>
        public static GameObject Find(string name)
        {
            foreach (GameObject go in StandInEngine.SceneObjects)
                if (go.name == name && go.activeInHierarchy) return go;
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder:
                    go.AddComponent<CapsuleCollider>();
                    break;
                // A sphere gets a capsule collider one unit tall, so with radius 0.5 its box is a
                // unit cube; Unity gives a sphere a SphereCollider instead.
                case PrimitiveType.Sphere:
                    CapsuleCollider sphere = go.AddComponent<CapsuleCollider>();
                    sphere.height = 1f;
                    break;
                // Cube, Plane and Quad all get a box collider sized to the mesh bounds; Unity
                // gives a Plane or a Quad a MeshCollider instead.
                default:
                    BoxCollider box = go.AddComponent<BoxCollider>();
                    box.size = Mesh.Primitive(type).bounds.size;
                    break;
            }
            return go;
        }
    }

    public class Component : Object
    {
        [NonSerialized] GameObject m_GameObject;

        internal void Attach(GameObject owner) => m_GameObject = owner;
        internal virtual void OnAttached() { }
        internal virtual void OnRemoved() { }

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject.transform;
        public override string name { get => m_GameObject.name; set => m_GameObject.name = value; }
        public string tag { get => m_GameObject.tag; set => m_GameObject.tag = value; }

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => transform.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => transform.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!t.gameObject.activeInHierarchy && !t.gameObject.isAsset) continue;
                foreach (Component component in t.gameObject.components)
                    if (!component.destroyed && component is T found) return found;
            }
            return default;
        }
    }

    public class Behaviour : Component
    {
        [NonSerialized] internal bool m_Enabled = true;
        [NonSerialized] internal bool awoken, started, onEnabledCalled;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (!gameObject.activeInHierarchy || !awoken) return;
                if (value) CallEnable();
                else CallDisable();
            }
        }

        public bool isActiveAndEnabled => m_Enabled && gameObject.activeInHierarchy;

        internal void Activate()
        {
            if (destroyed) return;
            if (!awoken)
            {
                awoken = true;
                StandInEngine.Track(this);
                StandInEngine.Call(this, "Awake");
            }
            if (m_Enabled && gameObject.activeInHierarchy && !destroyed) CallEnable();
        }

        internal void Deactivate()
        {
            if (onEnabledCalled) CallDisable();
        }

        void CallEnable()
        {
            if (onEnabledCalled) return;
            onEnabledCalled = true;
            StandInEngine.Call(this, "OnEnable");
        }

        void CallDisable()
        {
            if (!onEnabledCalled) return;
            onEnabledCalled = false;
            StandInEngine.Call(this, "OnDisable");
        }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => StandInEngine.StartCoroutine(this, routine);
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.stopped = true; }
        public void StopAllCoroutines() => StandInEngine.StopCoroutinesOf(this);
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        internal readonly Type[] Types;
        public RequireComponent(Type requiredComponent) { Types = new[] { requiredComponent }; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { Types = new[] { requiredComponent, requiredComponent2 }; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ExecuteAlways : Attribute { }

    public class PropertyAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class HeaderAttribute : PropertyAttribute { public HeaderAttribute(string header) { } }

    [AttributeUsage(AttributeTargets.Field)]
    public class TooltipAttribute : PropertyAttribute { public TooltipAttribute(string tooltip) { } }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class MinAttribute : PropertyAttribute { public MinAttribute(float min) { } }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class MissingReferenceException : SystemException
    {
        public MissingReferenceException(string message) : base(message) { }
    }
}
