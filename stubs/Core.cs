// A plain stand-in of Unity's object model (UnityEngine): objects, game objects, components, transforms and
// the engine's frame loop. It draws nothing; it only keeps and runs what the plugin and its host use.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        internal static readonly HashSet<GameObject> Kept = new HashSet<GameObject>();
        private static int nextId;
        private readonly int id = ++nextId;
        internal bool destroyed;

        public Object() { Live.Add(this); }

        public virtual string name { get; set; }
        public int GetInstanceID() => id;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.destroyed, bNull = (object)b == null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && this == null;
        public override int GetHashCode() => id;

        /// <summary>
        /// Destruction takes effect at once here, whereas Unity waits until the end of the current
        /// frame, so in Unity a destroyed object still compares unequal to null for the rest of
        /// that frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray()) Destroy(child.gameObject);
                go.transform.SetParent(null, false);
                foreach (Component c in go.components.ToArray()) Destroy(c);
                Kept.Remove(go);
            }
            else if (obj is Component component)
            {
                component.gameObject.components.Remove(component);
                if (component is MonoBehaviour)
                    component.GetType().GetMethod("OnDestroy", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
            }
            obj.destroyed = true;
            Live.Remove(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            // A component passed in is ignored and a child object has its root kept here, whereas
            // Unity keeps a component's game object and only warns for a non-root object.
            if (target is GameObject go) Kept.Add(go.transform.root.gameObject);
        }

        public static Object[] FindObjectsOfType(Type type) =>
            Live.Where(o => type.IsInstanceOfType(o) && (o as Component)?.gameObject.activeInHierarchy != false).ToArray();
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = (Transform)AddComponent(typeof(Transform));
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Like Unity, a new ParticleSystem brings its renderer, and a MonoBehaviour gets Awake.</summary>
        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            if (component is ParticleSystem) AddComponent(typeof(ParticleSystemRenderer));
            // Only Awake is called here, whereas Unity also calls OnEnable at this point and Start
            // before the first Update; this stub never calls either.
            if (component is MonoBehaviour)
                type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
            return component;
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

        public T[] GetComponentsInChildren<T>() where T : Component
        {
            List<T> found = new List<T>();
            Collect(transform, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform t, List<T> found) where T : Component
        {
            if (!t.gameObject.activeInHierarchy) return;
            found.AddRange(t.gameObject.components.OfType<T>());
            foreach (Transform child in t.children) Collect(child, found);
        }
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Runs the routine up to its first yield now; Engine.Frame resumes it later.</summary>
        public void StartCoroutine(IEnumerator routine) => Engine.Resume(this, routine);
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Vector3 localPosition;
        private Quaternion localRotation = Quaternion.identity;

        public Transform parent { get; private set; }
        public Transform root => parent == null ? this : parent.root;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        /// <summary>Every caller passes worldPositionStays = false: the local values are kept.</summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }

        private Vector3 TransformPoint(Vector3 point)
        {
            Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, point);
            return parent == null ? local : parent.TransformPoint(local);
        }

        private Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 inParent = parent == null ? point : parent.InverseTransformPoint(point);
            Vector3 unrotated = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(unrotated.x / localScale.x, unrotated.y / localScale.y, unrotated.z / localScale.z);
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    public enum KeyCode { F8 = 289 }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
    }

    /// <summary>
    /// Not Unity API: the engine's own loop, which the host (the example or a test) drives. Each
    /// frame advances the clocks, ages particles, calls Update on behaviours of active
    /// objects and resumes coroutines that are due. A pressed key is down during the next frame only.
    /// </summary>
    public static class Engine
    {
        private sealed class Routine { public MonoBehaviour owner; public IEnumerator body; public float due; }
        private static readonly List<Routine> routines = new List<Routine>();
        private static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();

        public static void Press(KeyCode key) => pressed.Add(key);

        public static void Frame(float deltaTime)
        {
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            Input.Down.UnionWith(pressed);
            pressed.Clear();
            foreach (ParticleSystem system in Resources.FindObjectsOfTypeAll<ParticleSystem>())
                system.Age();
            foreach (MonoBehaviour behaviour in Resources.FindObjectsOfTypeAll<MonoBehaviour>())
            {
                // With no enabled flag, only the object's active state decides here, whereas Unity
                // also skips a behaviour whose enabled is false.
                if (behaviour == null || !behaviour.gameObject.activeInHierarchy) continue;
                behaviour.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(behaviour, null);
            }
            foreach (Routine routine in routines.ToArray())
            {
                routines.Remove(routine);
                // A routine stops only when its owner is destroyed, whereas Unity also stops a
                // behaviour's coroutines when its game object is deactivated.
                if (routine.owner == null) continue;
                if (Time.time < routine.due) routines.Add(routine);
                else Resume(routine.owner, routine.body);
            }
            Input.Down.Clear();
        }

        internal static void Resume(MonoBehaviour owner, IEnumerator body)
        {
            if (!body.MoveNext()) return;
            float wait = body.Current is WaitForSeconds w ? w.seconds : 0f;
            routines.Add(new Routine { owner = owner, body = body, due = Time.time + wait });
        }
    }
}
