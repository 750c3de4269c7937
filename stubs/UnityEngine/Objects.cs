// Stand-in for Unity's object model: UnityEngine.Object, GameObject, Component, Behaviour, MonoBehaviour,
// Transform and RectTransform (hierarchy, active state, components, Unity's null semantics).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>Base of everything the engine owns; compares equal to null once destroyed.</summary>
    public class Object
    {
        /// <summary>
        /// Unity's null semantics rest on the destroyed flag, so a destroyed object equals null and
        /// converts to false. A GameObject owns its component list, and its Transform links it into
        /// the hierarchy or into Engine.roots. Creating, reparenting or activating objects reports
        /// to Engine, so awakening and coroutine stopping follow the active state. A Component
        /// takes its name from the object that owns it.
        /// </summary>
        private string objectName = "";
        internal bool destroyed;

        public string name
        {
            get { return this.NameHolder.objectName; }
            set { this.NameHolder.objectName = value ?? ""; }
        }

        internal virtual Object NameHolder => this;

        internal Object CloneShallow() => (Object)this.MemberwiseClone();

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.destroyed, bNull = ReferenceEquals(b, null) || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o == null);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && this.destroyed;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => this.name + " (" + this.GetType().FullName + ")";

        /// <summary>Destroys the object at the end of the frame (a GameObject with its children).</summary>
        public static void Destroy(Object obj) => Engine.Destroy(obj);

        /// <summary>Keeps the root object of obj alive when a scene is loaded.</summary>
        public static void DontDestroyOnLoad(Object obj)
        {
            GameObject go = obj as GameObject ?? (obj as Component)?.gameObject;
            if (go != null)
            {
                go.transform.root.gameObject.keepOnLoad = true;
            }
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Instantiate(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Instantiate(original, parent);
        public static Object Instantiate(Object original) => Cloner.Instantiate(original, null);
        public static Object Instantiate(Object original, Transform parent) => Cloner.Instantiate(original, parent);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool isAsset;
        internal bool keepOnLoad;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name) : this(name, new Type[0])
        {
        }

        /// <summary>A new root object of the current scene; RectTransform in the list replaces the Transform.</summary>
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = Array.IndexOf(components, typeof(RectTransform)) >= 0;
            this.transform = (Transform)this.Attach(rect ? typeof(RectTransform) : typeof(Transform));
            Engine.roots.Add(this);
            components.Where(type => !typeof(Transform).IsAssignableFrom(type)).ToList().ForEach(type => this.AddComponent(type));
        }

        public Transform transform { get; }
        public GameObject gameObject => this;
        public bool activeSelf { get; private set; } = true;
        /// <summary>
        /// Any string is accepted as a tag here, while Unity throws when the tag is not defined in
        /// its tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        /// <summary>Active itself and all its parents, and in a scene (prefab assets never are).</summary>
        public bool activeInHierarchy
        {
            get
            {
                Transform parent = this.transform.parent;
                return !this.destroyed && this.activeSelf && (parent == null ? !this.isAsset : parent.gameObject.activeInHierarchy);
            }
        }

        /// <summary>Activation awakens what was never awoken; deactivation stops the coroutines below.</summary>
        public void SetActive(bool value)
        {
            // Only awakening and coroutine stopping follow a change, and no OnEnable or OnDisable
            // message is sent here, unlike Unity.
            if (value != this.activeSelf)
            {
                bool was = this.activeInHierarchy;
                this.activeSelf = value;
                Engine.ActiveChanged(this, was);
            }
        }


        public T AddComponent<T>() where T : Component => (T)this.AddComponent(typeof(T));

        /// <summary>Adds a component; Awake runs at once when the object is active in hierarchy.</summary>
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                return this.transform;
            }

            Component component = this.Attach(type);
            Engine.AwakeNew(component);
            return component;
        }

        /// <summary>The first component that is a T (interfaces too), or null.</summary>
        public T GetComponent<T>() => this.components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => this.components.Find(type.IsInstanceOfType);
        public T[] GetComponents<T>() => this.components.OfType<T>().ToArray();

        /// <summary>The first active object with the tag, in hierarchy order.</summary>
        public static GameObject FindGameObjectWithTag(string tag) => Engine.AllObjects().Find(go => go.tag == tag && go.activeInHierarchy);

        internal Component Attach(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.owner = this;
            this.components.Add(component);
            return component;
        }
    }

    public class Component : Object
    {
        internal GameObject owner;
        internal bool awoken;

        internal override Object NameHolder => (Object)this.owner ?? this;

        public GameObject gameObject => this.owner;
        public Transform transform => this.owner?.transform;

        /// <summary>
        /// Read-only here, while Unity lets a component set its object's tag.
        /// </summary>
        public string tag => this.owner.tag;
        public T GetComponent<T>() => this.owner.GetComponent<T>();
        public Component GetComponent(Type type) => this.owner.GetComponent(type);
        public T[] GetComponents<T>() => this.owner.GetComponents<T>();

        internal virtual void OnBecameActive()
        {
        }
    }

    public class Behaviour : Component
    {
        [field: SerializeField]
        public bool enabled { get; set; } = true;

        public bool isActiveAndEnabled => this.enabled && this.owner != null && this.owner.activeInHierarchy;
    }

    /// <summary>Base of scripts: messages by reflection, coroutines.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        /// <summary>Runs the routine's first step now, then resumes it once a frame after Update.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (this.owner == null || !this.owner.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + this.name + "' is inactive!");
                return null;
            }

            Coroutine coroutine = new Coroutine(this, routine);
            Engine.coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null)
            {
                routine.done = true;
            }
        }
    }

    /// <summary>Position, z rotation and scale of an object, and its place in the hierarchy.</summary>
    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;

        [SerializeField]
        private Vector3 euler;

        internal Transform()
        {
        }

        [field: SerializeField]
        public Vector3 localPosition { get; set; }

        [field: SerializeField]
        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 localEulerAngles
        {
            get { return this.euler; }
            set { this.euler = new Vector3(value.x, value.y, (value.z % 360f + 360f) % 360f); }
        }

        /// <summary>World angles: z is the sum of the z angles up the chain.</summary>
        public Vector3 eulerAngles
        {
            get { return new Vector3(this.euler.x, this.euler.y, (this.WorldAngle % 360f + 360f) % 360f); }
            set { this.localEulerAngles = new Vector3(value.x, value.y, value.z - (this.parentTransform?.WorldAngle ?? 0f)); }
        }

        public Vector3 position
        {
            get { return this.parentTransform == null ? this.localPosition : this.parentTransform.TransformPoint(this.localPosition); }
            set { this.localPosition = this.parentTransform == null ? value : this.parentTransform.InverseTransformPoint(value); }
        }

        public Vector3 lossyScale => this.parentTransform == null ? this.localScale : Vector3.Scale(this.parentTransform.lossyScale, this.localScale);

        public Transform parent
        {
            get { return this.parentTransform; }
            set { this.SetParent(value, true); }
        }

        public Transform root => this.parentTransform == null ? this : this.parentTransform.root;
        public int childCount => this.children.Count;

        internal float WorldAngle => this.euler.z + (this.parentTransform?.WorldAngle ?? 0f);

        public Transform GetChild(int index) => this.children[index];
        public void SetParent(Transform parent) => this.SetParent(parent, true);

        /// <summary>worldPositionStays keeps world position, angle and scale.</summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (this.IsAbove(parent))
            {
                return;
            }

            GameObject go = this.gameObject;
            bool was = go.activeInHierarchy;
            Vector3 pos = this.position, scale = this.lossyScale;
            float angle = this.WorldAngle;
            this.parentTransform?.children.Remove(this);
            Engine.roots.Remove(go);
            this.parentTransform = parent;
            if (parent != null)
            {
                parent.children.Add(this);
                go.keepOnLoad = go.isAsset = false;
            }
            else
            {
                Engine.roots.Add(go);
            }

            if (worldPositionStays)
            {
                this.localScale = Div(scale, parent == null ? Vector3.one : parent.lossyScale);
                this.eulerAngles = new Vector3(this.euler.x, this.euler.y, angle);
                this.position = pos;
            }

            Engine.ActiveChanged(go, was);
        }

        public void SetAsFirstSibling() => this.SetSiblingIndex(0);
        public void SetAsLastSibling() => this.SetSiblingIndex(int.MaxValue);
        public int GetSiblingIndex() => this.parentTransform == null ? Engine.roots.IndexOf(this.gameObject) : this.parentTransform.children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (this.parentTransform == null)
            {
                Move(Engine.roots, this.gameObject, index);
            }
            else
            {
                Move(this.parentTransform.children, this, index);
            }
        }

        public void Rotate(Vector3 eulers) => this.localEulerAngles = this.euler + eulers;

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 p = Rotate2D(Vector3.Scale(this.localScale, point), this.euler.z) + this.localPosition;
            return this.parentTransform == null ? p : this.parentTransform.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 p = (this.parentTransform == null ? point : this.parentTransform.InverseTransformPoint(point)) - this.localPosition;
            return Div(Rotate2D(p, -this.euler.z), this.localScale);
        }

        internal static Vector3 Rotate2D(Vector3 v, float degrees)
        {
            double r = degrees * Math.PI / 180.0;
            float c = (float)Math.Cos(r), s = (float)Math.Sin(r);
            return new Vector3(v.x * c - v.y * s, v.x * s + v.y * c, v.z);
        }

        private static Vector3 Div(Vector3 a, Vector3 b) => new Vector3(b.x == 0f ? 0f : a.x / b.x, b.y == 0f ? 0f : a.y / b.y, b.z == 0f ? 0f : a.z / b.z);

        private bool IsAbove(Transform t) => t != null && (t == this || this.IsAbove(t.parentTransform));

        private static void Move<T>(List<T> list, T item, int index)
        {
            list.Remove(item);
            list.Insert(Math.Max(0, Math.Min(index, list.Count)), item);
        }
    }

    public sealed class RectTransform : Transform
    {
        [field: SerializeField]
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
    }

    /// <summary>Marks a non-public field as serialized (copied by Instantiate).</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class HeaderAttribute : Attribute
    {
        /// <summary>
        /// The header text is dropped, while Unity keeps it in the attribute's header field.
        /// </summary>
        public HeaderAttribute(string header)
        {
        }
    }
}
