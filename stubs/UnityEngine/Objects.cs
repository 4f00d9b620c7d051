// Stand-in for the Unity engine (assembly UnityEngine), not Unity itself: only the members that
// CyteNo, the example and the tests call, written from those calls. Objects live in one list
// until destroyed; GameObjects made with new are in the scene, those that bundles hold are not.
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
        static int lastId;
        readonly int id = ++lastId;
        bool destroyed;

        public Object() { Live.Add(this); }

        public virtual string name { get; set; } = "";

        public int GetInstanceID() => id;

        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            obj.destroyed = true;
            Live.Remove(obj);
        }

        // A destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || (Gone(a) && Gone(b));
        public static bool operator !=(Object a, Object b) => !(a == b);
        static bool Gone(Object o) => o is null || o.destroyed;
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => id;

        // Components of active GameObjects in the scene; the prefabs that bundles hold are left out.
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            Live.OfType<T>().Where(o => o is Component c && c.gameObject.inScene && c.gameObject.activeInHierarchy).ToArray();

        // Copies a prefab into the scene; the copy's renderers share the prefab's materials.
        public static GameObject Instantiate(GameObject original) => original.Copy(null);
    }

    public enum FindObjectsSortMode { None }

    public static class Resources
    {
        // Every live object of the type, assets and prefabs included.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        readonly List<Component> components = new List<Component>();
        internal bool inScene = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }
        public bool activeSelf { get; internal set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // Awake runs as the component is added.
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            (component as MonoBehaviour)?.Send("Awake");
            return component;
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component =>
            Tree(includeInactive).SelectMany(g => g.components.OfType<T>()).ToArray();

        IEnumerable<GameObject> Tree(bool includeInactive) =>
            new[] { this }.Concat(transform.children.Where(t => includeInactive || t.gameObject.activeSelf)
                                                    .SelectMany(t => t.gameObject.Tree(includeInactive)));

        internal GameObject Copy(Transform parent)
        {
            var copy = new GameObject(parent == null ? name + "(Clone)" : name) { activeSelf = activeSelf };
            copy.transform.parent = parent;
            copy.transform.position = transform.position;
            foreach (var c in components.Where(c => !(c is Transform))) c.CopyTo(copy.AddComponent(c.GetType()));
            foreach (var child in transform.children.ToList()) child.gameObject.Copy(copy.transform);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
        internal virtual void CopyTo(Component copy) { }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;
        Vector3 local;

        public Transform parent
        {
            get => parentTransform;
            internal set { parentTransform?.children.Remove(this); parentTransform = value; value?.children.Add(this); }
        }

        public Vector3 position
        {
            get => parent == null ? local : parent.position + local;
            set => local = parent == null ? value : value - parent.position;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        // Runs the routine up to its first yield now, then a step a frame (Host.Run).
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine { routine = routine };
            Host.Coroutines.Add(coroutine);
            Host.Step(coroutine);
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine) => Host.Coroutines.Remove(routine);

        internal void Send(string message) =>
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
    }

    public sealed class Coroutine
    {
        internal IEnumerator routine;
        internal int frame;
    }

    public class Renderer : Component
    {
        public Material[] sharedMaterials { get; internal set; } = new Material[0];
        public bool enabled { get; set; } = true;
        public Bounds bounds => new Bounds { center = transform.position };

        // The stand-in camera sees all round, up to its far plane.
        public bool isVisible => enabled && gameObject.inScene && gameObject.activeInHierarchy && Camera.main != null
            && Vector3.Distance(Camera.main.transform.position, bounds.center) <= Camera.FarPlane;

        internal override void CopyTo(Component copy)
        {
            var renderer = (Renderer)copy;
            renderer.sharedMaterials = (Material[])sharedMaterials.Clone();
            renderer.enabled = enabled;
        }
    }

    public class MeshRenderer : Renderer { }

    public class ParticleSystemRenderer : Renderer { }

    public struct Bounds
    {
        public Vector3 center;
    }

    // Emits ten particles a second, each living a second, while its object is active in the scene.
    public class ParticleSystem : Component
    {
        readonly float started = Time.realtimeSinceStartup;
        public bool isPlaying => gameObject.inScene && gameObject.activeInHierarchy;
        public int particleCount => isPlaying ? Math.Min(10, (int)((Time.realtimeSinceStartup - started) * 10)) : 0;
    }

    public class Camera : Behaviour
    {
        internal const float FarPlane = 1000f;
        public static Camera main => Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault();
    }
}
