// Stand-in for Unity's object model (UnityEngine.Object, GameObject, Component, Transform,
// MonoBehaviour): a plain scene of game objects whose behaviours get Awake, Update and OnDestroy
// from the frame loop in Engine. Nothing is rendered.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int s_nextId;
        private int m_id = ++s_nextId;
        internal bool m_destroyed;
        private string m_name = "";

        public virtual string name { get => m_name; set => m_name = value; }

        public int GetInstanceID() => m_id;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.m_destroyed, bNull = b is null || b.m_destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && m_destroyed;
        public override int GetHashCode() => m_id;
        public static implicit operator bool(Object o) => o != null;

        /// <summary>
        /// Destroys at once, whereas Unity's Destroy waits until after the current frame's Update
        /// loop, so code here sees the object gone on the very next line.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);

        public static void DestroyImmediate(Object obj)
        {
            if (obj is null || obj.m_destroyed) return;
            if (obj is GameObject go) go.DestroyObject();
            else if (obj is Component component) component.DestroyComponent();
            else obj.m_destroyed = true;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            Instantiate(original, position, rotation, null);

        /// <summary>A copy made inside the parent: under an inactive parent nothing of it wakes.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            var source = original is Component c ? c.gameObject : (GameObject)(Object)original;
            // Parent scale is left out of the placement, unlike Unity, which scales the local
            // position by the parent.
            return Instantiate(original, parent.position + parent.rotation * source.transform.localPosition,
                parent.rotation * source.transform.localRotation, parent);
        }

        private static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            var source = original is Component c ? c.gameObject : (GameObject)(Object)original;
            var copy = GameObject.Clone(source, position, rotation, parent);
            return original is Component ? (T)(Object)copy.GetComponent(original.GetType()) : (T)(Object)copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        private bool m_active = true;

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = new Transform();
            transform.Attach(this);
            m_components.Add(transform);
            s_all.Add(this);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public static GameObject Find(string name) => s_all.FirstOrDefault(go => go.name == name && go.activeInHierarchy);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.Attach(this);
            m_components.Add(component);
            if (activeInHierarchy) component.Wake();
            return component;
        }

        public Component GetComponent(Type type) => m_components.FirstOrDefault(c => !c.m_destroyed && type.IsInstanceOfType(c));
        public T GetComponent<T>() => m_components.Where(c => !c.m_destroyed).OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(m_components.Where(c => !c.m_destroyed).OfType<T>());
            foreach (Transform child in transform) child.gameObject.Collect(found, includeInactive);
        }

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public void SetActive(bool value)
        {
            if (m_active == value) return;
            m_active = value;
            if (activeInHierarchy) WakeAll();
        }

        internal void WakeAll()
        {
            foreach (var component in m_components.ToArray()) component.Wake();
            foreach (Transform child in transform)
                if (child.gameObject.activeInHierarchy) child.gameObject.WakeAll();
        }

        internal void DestroyObject()
        {
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.DestroyObject();
            foreach (var component in m_components.ToArray()) component.DestroyComponent();
            transform.SetParent(null, true);
            m_destroyed = true;
            s_all.Remove(this);
        }

        /// <summary>Copies the hierarchy; references among the copied objects point at the copies.</summary>
        internal static GameObject Clone(GameObject source, Vector3 position, Quaternion rotation, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            var copy = CloneTree(source, map);
            copy.name = source.name + "(Clone)";
            copy.transform.SetParent(parent, false);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            foreach (var pair in map)
                if (pair.Value is Component component) Remap(component, map);
            if (copy.activeInHierarchy) copy.WakeAll();
            return copy;
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name) { layer = source.layer, tag = source.tag, m_active = source.m_active };
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (var component in source.m_components.Where(c => !(c is Transform) && !c.m_destroyed))
            {
                var clone = (Component)Activator.CreateInstance(component.GetType(), true);
                CopySerialized(component, clone);
                clone.Attach(copy);
                copy.m_components.Add(clone);
                map[component] = clone;
            }
            foreach (Transform child in source.transform)
                CloneTree(child.gameObject, map).transform.SetParent(copy.transform, false);
            return copy;
        }

        /// <summary>
        /// Copies what Unity serialises: public fields, and the engine's own properties (the
        /// stand-in's auto-properties). Other fields keep the values a new instance starts with.
        /// </summary>
        private static void CopySerialized(Component source, Component copy)
        {
            for (var type = source.GetType(); type != typeof(Component); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (field.IsPublic || field.IsDefined(typeof(System.Runtime.CompilerServices.CompilerGeneratedAttribute)))
                        field.SetValue(copy, field.GetValue(source));
        }

        private static void Remap(Component component, Dictionary<Object, Object> map)
        {
            for (var type = component.GetType(); type != typeof(Component); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (typeof(Object).IsAssignableFrom(field.FieldType) &&
                        field.GetValue(component) is Object value && map.TryGetValue(value, out var mapped))
                        field.SetValue(component, mapped);
                    else if (field.FieldType.IsArray && typeof(Object).IsAssignableFrom(field.FieldType.GetElementType()) &&
                             field.GetValue(component) is Array array)
                    {
                        var copy = (Array)array.Clone();
                        for (int i = 0; i < copy.Length; i++)
                            if (copy.GetValue(i) is Object item && map.TryGetValue(item, out var mappedItem))
                                copy.SetValue(mappedItem, i);
                        field.SetValue(component, copy);
                    }
                }
        }
    }

    public class Component : Object
    {
        private GameObject m_gameObject;
        internal bool m_awoken;

        internal void Attach(GameObject owner) => m_gameObject = owner;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);

        internal void Wake()
        {
            if (m_awoken || m_destroyed) return;
            m_awoken = true;
            // Awake, Update and OnDestroy are the only messages this stub sends; Unity also sends
            // OnEnable, Start, OnDisable and others, which never run here.
            Engine.Send(this, "Awake");
        }

        internal void DestroyComponent()
        {
            if (m_destroyed) return;
            if (m_awoken) Engine.Send(this, "OnDestroy");
            m_destroyed = true;
            m_gameObject.m_components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component, IEnumerable
    {
        private Transform m_parent;
        internal readonly List<Transform> Children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent => m_parent;

        public Vector3 position
        {
            // Parent scale is ignored here: Unity multiplies the local position by the parent's
            // scale, so children of scaled parents sit elsewhere in Unity.
            get => m_parent == null ? localPosition : m_parent.position + m_parent.rotation * localPosition;
            set => localPosition = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * (value - m_parent.position);
        }

        public Quaternion rotation
        {
            get => m_parent == null ? localRotation : m_parent.rotation * localRotation;
            set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            var worldPosition = position;
            var worldRotation = rotation;
            m_parent?.Children.Remove(this);
            m_parent = newParent;
            newParent?.Children.Add(this);
            if (!worldPositionStays) return;
            position = worldPosition;
            rotation = worldRotation;
        }

        /// <summary>
        /// Only direct children are searched, by exact name; Unity's Transform.Find also follows
        /// paths such as 'a/b' down the hierarchy.
        /// </summary>
        public Transform Find(string childName) => Children.FirstOrDefault(child => child.name == childName);

        public IEnumerator GetEnumerator() => Children.ToList().GetEnumerator();
    }

    /// <summary>
    /// The host's part of the engine: the frame loop that drives Time and every live behaviour.
    /// </summary>
    public static class Engine
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        internal static void Send(Component component, string message)
        {
            var type = component.GetType();
            if (!Messages.TryGetValue((type, message), out var method))
            {
                for (var t = type; method == null && t != null && t != typeof(Component); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[(type, message)] = method;
            }
            if (method == null) return;
            try { method.Invoke(component, null); }
            catch (TargetInvocationException error) { Debug.LogException(error.InnerException ?? error); }
        }

        /// <summary>Runs frames: advances Time, then calls Update on every active, enabled behaviour.</summary>
        public static void RunFrames(int count, float deltaTime = 0.1f)
        {
            for (int frame = 0; frame < count; frame++)
            {
                Time.deltaTime = deltaTime;
                Time.time += deltaTime;
                Time.frameCount++;
                foreach (var go in GameObject.s_all.ToArray())
                    if (!go.m_destroyed && go.activeInHierarchy)
                        foreach (var component in go.m_components.ToArray())
                            if (component is Behaviour behaviour && behaviour.enabled && component.m_awoken && !component.m_destroyed)
                                Send(component, "Update");
            }
        }

        /// <summary>Destroys every object of the scene, as when a process ends.</summary>
        public static void Reset()
        {
            foreach (var go in GameObject.s_all.ToArray())
                if (go.transform.parent == null) Object.DestroyImmediate(go);
            Input.ReleaseAll();
        }
    }
}
