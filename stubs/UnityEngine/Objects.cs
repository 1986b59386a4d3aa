// Stand-in for the Unity engine (UnityEngine): Object with Unity's null rule, GameObject, Component,
// Transform, Behaviour and MonoBehaviour, with creating, cloning, finding and destroying.
//
// Awake runs when a component is added to a GameObject that is active in the hierarchy, or else
// when the object first becomes active. So prefabs kept under an inactive GameObject are never
// woken, take no part in the frame loop and are not found by FindObjectsByType; their clones are.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's object model: a registry of live objects with the destroyed-equals-null
    /// rule, GameObjects holding a Transform and components, Awake on activation, destruction that
    /// happens at once, and cloning that points copied references at the copies before waking them.
    /// </summary>
    public enum FindObjectsSortMode
    {
        None,
        InstanceID,
    }

    public enum FindObjectsInactive
    {
        Exclude,
        Include,
    }

    public class Object
    {
        private static readonly object registryLock = new object();

        // Every live object by instance id, in the order they were made.
        private static readonly SortedDictionary<int, Object> live = new SortedDictionary<int, Object>();
        private static int lastId;

        private int instanceId;
        private string objectName = "";
        private bool destroyed;
        internal bool destroying;

        public Object()
        {
            Register(this);
        }

        public virtual string name
        {
            get => objectName;
            set => objectName = value ?? "";
        }

        public int GetInstanceID() => instanceId;

        public override string ToString() => name + " (" + GetType().FullName + ")";

        // ----- The null rule: a destroyed object equals null -----

        private static bool IsAlive(Object obj) => !ReferenceEquals(obj, null) && !obj.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null);
            bool bNull = ReferenceEquals(b, null);
            if (aNull && bNull)
            {
                return true;
            }
            if (bNull)
            {
                return !IsAlive(a);
            }
            if (aNull)
            {
                return !IsAlive(b);
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object obj) => IsAlive(obj);

        public override bool Equals(object other) => other is Object obj ? this == obj : other == null && !IsAlive(this);

        public override int GetHashCode() => instanceId;

        // ----- The registry of live objects -----

        private static void Register(Object obj)
        {
            lock (registryLock)
            {
                obj.instanceId = ++lastId;
                live[obj.instanceId] = obj;
            }
        }

        internal static List<Object> LiveObjects()
        {
            lock (registryLock)
            {
                return new List<Object>(live.Values);
            }
        }

        // Forgets every object and counts them all as destroyed, without running OnDestroy.
        internal static void ForgetAll()
        {
            lock (registryLock)
            {
                foreach (Object obj in live.Values)
                {
                    obj.destroyed = true;
                }
                live.Clear();
            }
        }

        internal void MarkDestroyed()
        {
            lock (registryLock)
            {
                destroyed = true;
                live.Remove(instanceId);
            }
        }

        // ----- Finding -----

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);

        // Live objects of the type; components and game objects that are inactive in the
        // hierarchy are left out unless asked for.
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode)
            where T : Object
        {
            // The sortMode argument is never read, unlike Unity, which can sort by instance id on
            // request; here the result always follows ascending instance id, because the registry
            // is a SortedDictionary keyed by id.
            var found = new List<T>();
            foreach (Object obj in LiveObjects())
            {
                if (!(obj is T match))
                {
                    continue;
                }
                GameObject owner = obj is Component component ? component.gameObject : obj as GameObject;
                if (findObjectsInactive == FindObjectsInactive.Exclude && !ReferenceEquals(owner, null) &&
                    !owner.activeInHierarchy)
                {
                    continue;
                }
                found.Add(match);
            }
            return found.ToArray();
        }

        // ----- Destroying -----

        // Destroys at once: OnDestroy runs, then the object counts as null. A GameObject takes its
        // components and children with it.
        public static void Destroy(Object obj)
        {
            if (!IsAlive(obj) || obj.destroying)
            {
                return;
            }
            obj.DestroyNow();
        }

        /// <summary>
        /// The delay t is ignored and the object is destroyed at once, unlike Unity, which destroys
        /// it after t seconds.
        /// </summary>
        public static void Destroy(Object obj, float t) => Destroy(obj);

        internal virtual void DestroyNow()
        {
            MarkDestroyed();
        }

        // ----- Cloning -----

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            Instantiate(original, position, rotation, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent)
            where T : Object =>
            (T)CloneOf(original, clone =>
            {
                clone.SetParent(parent, false);
                clone.position = position;
                clone.rotation = rotation;
            });

        // A GameObject (or a component's whole GameObject) is cloned with its components and
        // children, references inside the copied hierarchy are pointed at the copies, the root is
        // named "<name>(Clone)", placed, and then its components are woken.
        private static Object CloneOf(Object original, Action<Transform> place)
        {
            if (!IsAlive(original))
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            GameObject sourceRoot = original as GameObject ?? (original as Component)?.gameObject;
            var copies = new Dictionary<Object, Object>();
            GameObject rootCopy = GameObject.CloneTree(sourceRoot, copies);
            rootCopy.name = sourceRoot.name + "(Clone)";
            foreach (Object copy in copies.Values)
            {
                if (copy is Component component && !(copy is Transform))
                {
                    component.RemapReferences(copies);
                }
            }
            GameObject.wakeSuspended++;
            try
            {
                place(rootCopy.transform);
            }
            finally
            {
                GameObject.wakeSuspended--;
            }
            rootCopy.WakeUp();
            return copies[original];
        }

        // A field by field copy under a new instance id. Arrays and lists are copied too, so the
        // copy doesn't share them with the original.
        internal Object ShallowCopy()
        {
            var copy = (Object)MemberwiseClone();
            Register(copy);
            copy.destroyed = false;
            copy.destroying = false;
            foreach (FieldInfo field in CopiedFields(GetType()))
            {
                object value = field.GetValue(copy);
                if (value is Array array)
                {
                    field.SetValue(copy, array.Clone());
                }
                else if (value != null && value.GetType().IsGenericType &&
                    value.GetType().GetGenericTypeDefinition() == typeof(List<>))
                {
                    field.SetValue(copy, Activator.CreateInstance(value.GetType(), value));
                }
            }
            return copy;
        }

        private static readonly Dictionary<Type, List<FieldInfo>> fieldsByType = new Dictionary<Type, List<FieldInfo>>();

        // The instance fields of the type and its bases, down to but not including Object and Component.
        internal static List<FieldInfo> CopiedFields(Type type)
        {
            lock (fieldsByType)
            {
                if (fieldsByType.TryGetValue(type, out List<FieldInfo> fields))
                {
                    return fields;
                }
                fields = new List<FieldInfo>();
                for (Type t = type; t != null && t != typeof(Object) && t != typeof(Component); t = t.BaseType)
                {
                    fields.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                        BindingFlags.DeclaredOnly));
                }
                fieldsByType[type] = fields;
                return fields;
            }
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;

        // Above zero while a clone is put together and placed, so nothing wakes half made.
        internal static int wakeSuspended;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            var own = new Transform();
            own.Attach(this);
            components.Add(own);
            transform = own;
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type type in components)
            {
                AddComponent(type);
            }
        }

        public Transform transform { get; }

        public GameObject gameObject => this;

        public int layer { get; set; }

        /// <summary>
        /// Any string is accepted and stored, unlike Unity, which throws when the tag is not
        /// defined in the project.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public bool CompareTag(string other) => tag == other;

        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only stores the flag and wakes components not yet woken; unlike Unity, no OnEnable or
        /// OnDisable is ever called here, and turning an object off runs nothing.
        /// </summary>
        public void SetActive(bool value)
        {
            active = value;
            WakeUp();
        }

        // ----- Components -----

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform))
            {
                return transform;
            }
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.Attach(this);
            components.Add(component);
            if (activeInHierarchy)
            {
                component.Wake();
            }
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in components)
            {
                if (component is T match)
                {
                    return match;
                }
            }
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component component in components)
            {
                if (type.IsInstanceOfType(component))
                {
                    return component;
                }
            }
            return null;
        }

        // Searches this object and its children, depth first. Objects switched off (activeSelf
        // false) are left out with their children unless includeInactive.
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            CollectInChildren(found, includeInactive);
            return found.ToArray();
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] found = GetComponentsInChildren<T>(includeInactive);
            return found.Length > 0 ? found[0] : default;
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        private void CollectInChildren<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !active)
            {
                return;
            }
            foreach (Component component in components)
            {
                if (component is T match)
                {
                    found.Add(match);
                }
            }
            foreach (Transform child in transform.children)
            {
                child.gameObject.CollectInChildren(found, includeInactive);
            }
        }

        // ----- Waking, destroying, cloning -----

        // Runs Awake on the components not yet woken, here and below, while active in the hierarchy.
        internal void WakeUp()
        {
            if (wakeSuspended > 0 || !activeInHierarchy)
            {
                return;
            }
            foreach (Component component in components.ToArray())
            {
                if (!component.awoken && component.gameObject == this)
                {
                    component.Wake();
                }
            }
            foreach (Transform child in transform.children.ToArray())
            {
                child.gameObject.WakeUp();
            }
        }

        internal override void DestroyNow()
        {
            destroying = true;
            foreach (Component component in components.ToArray())
            {
                if (!(component is Transform))
                {
                    component.RunOnDestroy();
                }
            }
            foreach (Transform child in transform.children.ToArray())
            {
                if (!child.gameObject.destroying)
                {
                    child.gameObject.DestroyNow();
                }
            }
            transform.Detach();
            foreach (Component component in components.ToArray())
            {
                component.MarkDestroyed();
            }
            components.Clear();
            MarkDestroyed();
        }

        internal static GameObject CloneTree(GameObject source, Dictionary<Object, Object> copies)
        {
            var copy = new GameObject(source.name) { active = source.active, layer = source.layer, tag = source.tag };
            copies[source] = copy;
            copies[source.transform] = copy.transform;
            copy.transform.CopyLocalPlacement(source.transform);
            foreach (Component component in source.components)
            {
                if (component is Transform)
                {
                    continue;
                }
                var componentCopy = (Component)component.ShallowCopy();
                componentCopy.Attach(copy);
                componentCopy.awoken = false;
                componentCopy.started = false;
                copy.components.Add(componentCopy);
                copies[component] = componentCopy;
            }
            foreach (Transform child in source.transform.children)
            {
                GameObject childCopy = CloneTree(child.gameObject, copies);
                childCopy.transform.AttachTo(copy.transform);
            }
            return copy;
        }
    }

    public class Component : Object
    {
        private GameObject owner;
        internal bool awoken;
        internal bool started;

        public GameObject gameObject => owner;

        public Transform transform => owner.transform;

        public override string name
        {
            get => !ReferenceEquals(owner, null) ? owner.name : base.name;
            set
            {
                if (!ReferenceEquals(owner, null))
                {
                    owner.name = value;
                }
                else
                {
                    base.name = value;
                }
            }
        }

        public string tag
        {
            get => owner.tag;
            set => owner.tag = value;
        }

        public bool CompareTag(string other) => owner.CompareTag(other);

        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type type) => owner.GetComponent(type);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => owner.GetComponentsInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => owner.GetComponentsInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => owner.GetComponentInChildren<T>(includeInactive);
        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>(false);

        internal void Attach(GameObject gameObject)
        {
            owner = gameObject;
        }

        internal void Wake()
        {
            awoken = true;
            EngineLoop.CallMessage(this, "Awake");
        }

        internal void RunOnDestroy()
        {
            destroying = true;
            if (awoken)
            {
                EngineLoop.CallMessage(this, "OnDestroy");
            }
        }

        // A component is removed from its GameObject; the Transform can't be.
        internal override void DestroyNow()
        {
            if (this is Transform)
            {
                return;
            }
            RunOnDestroy();
            owner?.components.Remove(this);
            MarkDestroyed();
        }

        // After cloning: fields pointing into the copied hierarchy point at the copies.
        internal virtual void RemapReferences(Dictionary<Object, Object> copies)
        {
            foreach (FieldInfo field in CopiedFields(GetType()))
            {
                object value = field.GetValue(this);
                if (value is Object obj)
                {
                    if (copies.TryGetValue(obj, out Object copy))
                    {
                        field.SetValue(this, copy);
                    }
                }
                else if (value is IList list && !list.IsReadOnly && IsListOfObjects(value.GetType()))
                {
                    for (int i = 0; i < list.Count; i++)
                    {
                        if (list[i] is Object element && copies.TryGetValue(element, out Object copy))
                        {
                            list[i] = copy;
                        }
                    }
                }
            }
        }

        private static bool IsListOfObjects(Type type)
        {
            if (type.IsArray)
            {
                return typeof(Object).IsAssignableFrom(type.GetElementType());
            }
            return type.IsGenericType && typeof(Object).IsAssignableFrom(type.GetGenericArguments()[0]);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain flag: setting it runs no OnEnable or OnDisable, unlike Unity, where changing
        /// enabled calls those messages.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    // Awake, Start, Update, LateUpdate, OnGUI and OnDestroy are found by name on the concrete type
    // and its bases, whatever their access, and called by the engine (see EngineLoop).
    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get => parentTransform;
            set => SetParent(value, true);
        }

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        // worldPositionStays keeps the world placement; otherwise the local placement is kept.
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (newParent == this || (newParent != null && newParent.IsChildOf(this)))
            {
                return;
            }
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;
            Detach();
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                localScale = newParent == null ? worldScale : Divide(worldScale, newParent.lossyScale);
            }
            gameObject?.WakeUp();
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform current = this; current != null; current = current.parentTransform)
            {
                if (current == other)
                {
                    return true;
                }
            }
            return false;
        }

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

        public Vector3 lossyScale =>
            parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 own = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parentTransform == null ? own : parentTransform.localToWorldMatrix * own;
            }
        }

        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                Matrix4x4 own = Matrix4x4.Scale(Divide(Vector3.one, localScale)) *
                    Matrix4x4.Rotate(Quaternion.Inverse(localRotation)) * Matrix4x4.Translate(-localPosition);
                return parentTransform == null ? own : own * parentTransform.worldToLocalMatrix;
            }
        }

        public Vector3 TransformPoint(Vector3 point) => localToWorldMatrix.MultiplyPoint3x4(point);

        public Vector3 InverseTransformPoint(Vector3 point) => worldToLocalMatrix.MultiplyPoint3x4(point);

        // Parents without moving anything or waking anyone, for cloning.
        internal void AttachTo(Transform newParent)
        {
            Detach();
            parentTransform = newParent;
            newParent.children.Add(this);
        }

        internal void Detach()
        {
            parentTransform?.children.Remove(this);
            parentTransform = null;
        }

        internal void CopyLocalPlacement(Transform source)
        {
            localPosition = source.localPosition;
            localRotation = source.localRotation;
            localScale = source.localScale;
        }

        private static Vector3 Divide(Vector3 a, Vector3 b) => new Vector3(
            b.x != 0f ? a.x / b.x : 0f, b.y != 0f ? a.y / b.y : 0f, b.z != 0f ? a.z / b.z : 0f);
    }
}
