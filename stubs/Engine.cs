/*
 * Stand-in for the game engine's object model (UnityEngine): objects that compare equal to null
 * once destroyed, game objects with children and components, behaviours with coroutines, and
 * transforms. HostLoop is the host's frame loop: each Frame calls Update on the live behaviours,
 * resumes coroutines, calls OnGUI and then carries out the destruction that Destroy scheduled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags
    {
        HideAndDontSave = 61
    }

    public class Object
    {
        internal bool destroyed;

        public string name { get; set; }
        public HideFlags hideFlags { get; set; }

        /// <summary>A destroyed object equals null, as in the engine.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aIsNull = a is null || a.destroyed;
            bool bIsNull = b is null || b.destroyed;
            return aIsNull || bIsNull ? aIsNull && bIsNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        /// <summary>
        /// Equals compares references only, so a destroyed object does not Equals null in this
        /// stub, whereas in Unity Equals goes through the same destroyed-object check as the ==
        /// operator.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>Clones the object with its children and their components, placed as given.</summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var clones = new Dictionary<Object, Object>();
            // The clone keeps the original's name unchanged; Unity's Instantiate appends "(Clone)"
            // to the name.
            GameObject copy = original.CloneInto(clones, null);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            foreach (Component component in clones.Values.OfType<Component>())
                component.RemapReferences(clones);
            HostLoop.Wake(copy);
            return copy;
        }

        public static void Destroy(Object obj, float t = 0f) => HostLoop.ScheduleDestroy(obj, t);
        public static void DestroyImmediate(Object obj) => HostLoop.DestroyNow(obj);

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject root = (target as GameObject) ?? ((Component)target).gameObject;
            root.keptOnLoad = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool keptOnLoad;

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = new Transform(this);
            HostLoop.objects.Add(this);
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";

        /// <summary>Activating an object wakes the components that were added while it was inactive.</summary>
        public void SetActive(bool value)
        {
            // Activation here only sends the pending Awake calls; Unity also calls OnEnable when
            // an object becomes active and OnDisable when it becomes inactive.
            activeSelf = value;
            HostLoop.Wake(this);
        }

        /// <summary>The first active object of that name.</summary>
        public static GameObject Find(string name) => HostLoop.objects.FirstOrDefault(o => o.name == name && o.activeInHierarchy);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>The component's Awake runs at once when the object is active.</summary>
        public Component AddComponent(Type componentType)
        {
            // The new component receives only Awake. The messages sent in this stub are Update,
            // OnGUI, Awake and OnDestroy, so Start and OnEnable never run, while Unity calls both
            // after Awake and before the first Update.
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.gameObject = this;
            components.Add(component);
            HostLoop.Wake(this);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        /// <summary>This object's components first, then each child's, depth first.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject gameObject, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !gameObject.activeInHierarchy)
                return;
            found.AddRange(gameObject.components.OfType<T>());
            foreach (Transform child in gameObject.transform.children)
                Collect(child.gameObject, includeInactive, found);
        }

        internal GameObject CloneInto(Dictionary<Object, Object> clones, Transform parent)
        {
            var copy = new GameObject(name) { layer = layer, tag = tag, activeSelf = activeSelf };
            clones[this] = copy;
            clones[transform] = copy.transform;
            copy.transform.parent = parent;
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            foreach (Component component in components)
            {
                Component clone = component.CloneFor(copy);
                clones[component] = clone;
                copy.components.Add(clone);
            }
            foreach (Transform child in transform.children)
                child.gameObject.CloneInto(clones, copy.transform);
            return copy;
        }
    }

    public class Component : Object
    {
        internal bool awake;

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public string tag
        {
            get => gameObject.tag;
            set => gameObject.tag = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>()
        {
            for (Transform at = transform; at != null; at = at.parent)
            {
                // Every ancestor is searched whether it is active or not, while Unity's
                // GetComponentInParent without includeInactive skips components on inactive
                // objects.
                T found = at.gameObject.GetComponent<T>();
                if (found != null)
                    return found;
            }
            return default;
        }

        /// <summary>Calls the engine message of that name, private or not, when the component has one.</summary>
        internal void SendMessage(string message)
        {
            for (Type type = GetType(); type != null && type != typeof(Component); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    method.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
                    return;
                }
            }
        }

        internal virtual Component CloneFor(GameObject owner)
        {
            // MemberwiseClone copies every field, including private and unserialized ones, and
            // leaves arrays and lists shared with the original. Unity's Instantiate copies only
            // serialized fields and gives the clone its own arrays and lists.
            var copy = (Component)MemberwiseClone();
            copy.gameObject = owner;
            copy.awake = false;
            return copy;
        }

        /// <summary>Fields that point into the cloned hierarchy are pointed at the clones.</summary>
        internal void RemapReferences(Dictionary<Object, Object> clones)
        {
            for (Type type = GetType(); type != typeof(Object); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Only fields that hold an Object directly are remapped, so an array or list
                    // of references into the cloned hierarchy still points at the originals; Unity
                    // remaps those references too.
                    if (field.GetValue(this) is Object value && clones.TryGetValue(value, out Object clone))
                        field.SetValue(this, clone);
                }
            }
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Runs the coroutine at once up to its first yield; HostLoop resumes it later.</summary>
        public void StartCoroutine(IEnumerator routine) => HostLoop.StartCoroutine(this, routine);
    }

    public class Camera : Behaviour
    {
    }

    /// <summary>Position and rotation relative to the parent; world values are derived from it.</summary>
    public sealed class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> children = new List<Transform>();

        internal Transform(GameObject owner)
        {
            gameObject = owner;
        }

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;

        /// <summary>Setting a parent keeps the world position and rotation.</summary>
        public Transform parent
        {
            get => _parent;
            set
            {
                Vector3 worldPosition = position;
                Quaternion worldRotation = rotation;
                _parent?.children.Remove(this);
                _parent = value;
                _parent?.children.Add(this);
                position = worldPosition;
                rotation = worldRotation;
            }
        }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.position + _parent.rotation * localPosition;
            set => localPosition = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * (value - _parent.position);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
    }

    /// <summary>
    /// The host's frame loop. Behaviours run in the order their objects were made; objects made
    /// during a frame first run in the next one.
    /// </summary>
    public static class HostLoop
    {
        private sealed class Routine
        {
            public MonoBehaviour Owner;
            public IEnumerator Body;
            public int Frame;
            public float ResumeAt;
        }

        internal static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<Routine> Routines = new List<Routine>();
        private static readonly List<(Object Target, float At)> Doomed = new List<(Object, float)>();
        private static int _frame;

        /// <summary>Plays one frame of the given length.</summary>
        public static void Frame(float deltaTime)
        {
            _frame++;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;

            // Each frame sends only Update here and OnGUI once. Unity also runs FixedUpdate and
            // LateUpdate, and it can call OnGUI several times per frame, once for each GUI event.
            foreach (MonoBehaviour behaviour in LiveBehaviours())
            {
                if (behaviour != null)
                    behaviour.SendMessage("Update");
            }

            foreach (Routine routine in Routines.ToList())
            {
                // A routine ends early in this stub only when its owner is destroyed; in Unity,
                // deactivating the owner's game object also stops its coroutines.
                if (routine.Owner == null)
                    Routines.Remove(routine);
                else if (routine.Frame < _frame && Time.time >= routine.ResumeAt)
                    Advance(routine);
            }

            GUI.BeginFrame();
            foreach (MonoBehaviour behaviour in LiveBehaviours())
            {
                if (behaviour != null)
                    behaviour.SendMessage("OnGUI");
            }
            GUI.EndFrame();

            foreach (var doomed in Doomed.Where(d => d.At <= Time.time).ToList())
            {
                Doomed.Remove(doomed);
                DestroyNow(doomed.Target);
            }
        }

        /// <summary>Destroys every object not kept with DontDestroyOnLoad, as loading a new scene does.</summary>
        public static void UnloadScene()
        {
            foreach (GameObject gameObject in objects.Where(o => o.transform.parent == null && !o.keptOnLoad).ToList())
                DestroyNow(gameObject);
        }

        private static List<MonoBehaviour> LiveBehaviours() =>
            objects.Where(o => o.activeInHierarchy)
                .SelectMany(o => o.components.OfType<MonoBehaviour>())
                .Where(b => b.enabled)
                .ToList();

        internal static void Wake(GameObject gameObject)
        {
            if (!gameObject.activeInHierarchy)
                return;
            foreach (Component component in gameObject.components.Where(c => !c.awake).ToList())
            {
                component.awake = true;
                component.SendMessage("Awake");
            }
            foreach (Transform child in gameObject.transform.children.ToList())
                Wake(child.gameObject);
        }

        internal static void StartCoroutine(MonoBehaviour owner, IEnumerator body) =>
            Advance(new Routine { Owner = owner, Body = body });

        private static void Advance(Routine routine)
        {
            if (!routine.Body.MoveNext())
            {
                Routines.Remove(routine);
                return;
            }
            routine.Frame = _frame;
            routine.ResumeAt = routine.Body.Current is WaitForSeconds wait ? Time.time + wait.seconds : 0f;
            if (!Routines.Contains(routine))
                Routines.Add(routine);
        }

        internal static void ScheduleDestroy(Object target, float delay) => Doomed.Add((target, Time.time + delay));

        /// <summary>A game object takes its children and components with it; each component's OnDestroy runs.</summary>
        internal static void DestroyNow(Object target)
        {
            if (target == null)
                return;
            if (target is GameObject gameObject)
            {
                foreach (Transform child in gameObject.transform.children.ToList())
                    DestroyNow(child.gameObject);
                foreach (Component component in gameObject.components.ToList())
                    DestroyNow(component);
                gameObject.transform.parent = null;
                objects.Remove(gameObject);
            }
            else if (target is Component component)
            {
                component.SendMessage("OnDestroy");
                component.gameObject.components.Remove(component);
            }
            target.destroyed = true;
        }
    }
}
