// Stand-in for the Unity engine (UnityEngine) and TextMesh Pro (TMPro): just the members this plug-in and its host
// example use. Live objects are kept in one list until destroyed; the host runs a frame by advancing Time and
// sending a message to an object.
using System.Reflection;
using Il2CppInterop.Runtime.Injection;

namespace UnityEngine
{
    public enum HideFlags { None, HideAndDontSave }

    public class Object : Il2CppSystem.Object
    {
        internal static readonly List<Object> Live = new();
        private string _name = string.Empty;
        public Object() => Live.Add(this);
        public Object(IntPtr pointer) : base(pointer) => Live.Add(this);
        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }
        /// <summary>Set by DontDestroyOnLoad: the object outlives scene loads.</summary>
        public bool KeptOnLoad { get; private set; }
        /// <summary>
        /// Only sets the flag here; Unity also moves the object into its separate DontDestroyOnLoad
        /// scene.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) => target.KeptOnLoad = true;
        /// <summary>
        /// Destroys at once, taking the object out of Live before the call returns, whereas Unity's
        /// Destroy waits until after the current frame's update loop.
        /// </summary>
        public static void Destroy(Object target) => target.OnDestroy();
        public static GameObject Instantiate(GameObject original, Transform parent) => original.Clone(parent);
        private protected virtual void OnDestroy() => Live.Remove(this);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new();

        public GameObject(string name)
        {
            this.name = name;
            transform = Attach(new Transform());
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        /// <summary>
        /// Only stores the flag; Unity also calls OnEnable or OnDisable on the object's behaviours.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        /// <summary>Builds the component through its (IntPtr) constructor, as IL2CPP does, then runs its Awake.</summary>
        public T AddComponent<T>() where T : Component
        {
            // A type from outside the game must have been registered with IL2CPP first.
            if (typeof(T).Assembly != typeof(Object).Assembly && !ClassInjector.Registered.Contains(typeof(T)))
                throw new InvalidOperationException($"{typeof(T)} is not registered in IL2CPP.");
            var constructor = typeof(T).GetConstructor(new[] { typeof(IntPtr) });
            var component = Attach(constructor != null ? (T)constructor.Invoke(new object[] { IntPtr.Zero }) : Activator.CreateInstance<T>());
            component.Call("Awake");
            return component;
        }

        public T GetComponent<T>() where T : class => Components.OfType<T>().FirstOrDefault();

        public static GameObject Find(string name) => Live.OfType<GameObject>().FirstOrDefault(item => item.activeSelf && item.name == name);

        /// <summary>Calls the named method on every component of this object.</summary>
        public void SendMessage(string methodName)
        {
            foreach (var component in Components.ToArray())
                component.Call(methodName);
        }

        internal T Attach<T>(T component) where T : Component
        {
            component.gameObject = this;
            Components.Add(component);
            return component;
        }

        /// <summary>
        /// The copy keeps the original's name, where Unity appends "(Clone)", and its copied
        /// components get no Awake call, which Unity's Instantiate makes.
        /// </summary>
        internal GameObject Clone(Transform parent)
        {
            var copy = new GameObject(name);
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localScale = transform.localScale;
            foreach (var component in Components.Where(item => item is not Transform))
                component.CopyTo(copy);
            foreach (var child in transform.Children.ToArray())
                child.gameObject.Clone(copy.transform);
            copy.transform.SetParent(parent);
            return copy;
        }

        private protected override void OnDestroy()
        {
            base.OnDestroy();
            foreach (var component in Components)
                Live.Remove(component);
            foreach (var child in transform.Children.ToArray())
                Destroy(child.gameObject);
            transform.SetParent(null);
        }
    }

    public class Component : Object
    {
        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            var found = new List<T>();
            transform.Collect(found, includeInactive);
            return found.ToArray();
        }

        internal void Call(string methodName)
            => GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)
                ?.Invoke(this, null);

        internal void CopyTo(GameObject target)
        {
            // A shallow field-by-field copy that shares references with the original, while
            // Unity's Instantiate points references inside the copied hierarchy at the new copies.
            var copy = (Component)MemberwiseClone();
            Live.Add(copy);
            target.Attach(copy);
        }
    }

    public class MonoBehaviour : Component
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> Children = new();
        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = new(1f, 1f, 1f);

        public void SetParent(Transform newParent)
        {
            parent?.Children.Remove(this);
            parent = newParent;
            newParent?.Children.Add(this);
        }

        internal void Collect<T>(List<T> found, bool includeInactive) where T : class
        {
            if (!includeInactive && !gameObject.activeSelf)
                return;
            found.AddRange(gameObject.Components.OfType<T>());
            foreach (var child in Children)
                child.Collect(found, includeInactive);
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) => (this.x, this.y) = (x, y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) => (this.x, this.y, this.z) = (x, y, z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    }

    public static class Mathf
    {
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
        public static float Max(float a, float b) => Math.Max(a, b);
    }

    public static class Time
    {
        /// <summary>Advanced by the host as frames run.</summary>
        public static float realtimeSinceStartup { get; set; }
    }

    public static class Resources
    {
        public static Object[] FindObjectsOfTypeAll(Il2CppSystem.Type type)
            => Object.Live.Where(type.SystemType.IsInstanceOfType).ToArray();
    }
}

namespace TMPro
{
    public sealed class TextMeshPro : UnityEngine.Component
    {
        public string text { get; set; } = string.Empty;
    }
}
