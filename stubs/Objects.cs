// Stand-in of the Unity engine, not the maker's code: objects, components, scripts, the transform
// hierarchy and Instantiate, written from what the game's scripts call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class SerializeField : Attribute { }
    public class HideInInspector : Attribute { }
    public class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }

    public class Object
    {
        public string name;
        internal bool destroyed;

        // A destroyed object compares equal to null, as the scripts' null checks expect.
        public static bool operator ==(Object a, Object b) => ReferenceEquals(Live(a), Live(b));
        public static bool operator !=(Object a, Object b) => !(a == b);
        private static Object Live(Object o) => o is null || o.destroyed ? null : o;
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>Takes effect at the end of the current step.</summary>
        public static void Destroy(Object obj) => EngineLoop.Destroy(obj);

        /// <summary>
        /// Clones the whole hierarchy: serialized fields are copied, references into the cloned
        /// hierarchy point at the clones, and the clone is awoken at once.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            GameObject clone = CloneTree(original, map);
            foreach (var pair in map)
            {
                if (pair.Key is Component from && !(from is Transform)) { CopyFields(from, (Component)pair.Value, map); }
            }
            clone.transform.parent = parent;
            clone.transform.position = position;
            clone.transform.rotation = rotation;
            EngineLoop.Awaken(clone);
            return clone;
        }

        private static GameObject CloneTree(GameObject original, Dictionary<Object, Object> map)
        {
            var clone = new GameObject(original.name + (map.Count == 0 ? "(Clone)" : "")) { tag = original.tag };
            clone.SetActive(original.activeSelf);
            map[original] = clone;
            map[original.transform] = clone.transform;
            clone.transform.localPosition = original.transform.localPosition;
            clone.transform.localRotation = original.transform.localRotation;
            clone.transform.localScale = original.transform.localScale;
            foreach (Component component in original.components)
            {
                if (component is Transform) { continue; }
                var copy = (Component)Activator.CreateInstance(component.GetType());
                copy.gameObject = clone;
                clone.components.Add(copy);
                map[component] = copy;
            }
            foreach (Transform child in original.transform.children)
            {
                CloneTree(child.gameObject, map).transform.SetParent(clone.transform);
            }
            return clone;
        }

        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (Type type = from.GetType(); type != typeof(Component); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Unity copies only fields of types it can serialize, so it skips public
                    // [NonSerialized] fields and, for example, dictionaries. Here every public
                    // writable field and every [SerializeField] field is copied, whatever its
                    // type.
                    if ((field.IsPublic && !field.IsInitOnly) || field.IsDefined(typeof(SerializeField)))
                    {
                        field.SetValue(to, Remap(field.GetValue(from), map));
                    }
                }
            }
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o:
                    return map.TryGetValue(o, out Object clone) ? clone : o;
                case Array array:
                    var newArray = (Array)array.Clone();
                    for (int i = 0; i < array.Length; i++) { newArray.SetValue(Remap(array.GetValue(i), map), i); }
                    return newArray;
                case IList list when value.GetType().IsGenericType:
                    var newList = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) { newList.Add(Remap(item, map)); }
                    return newList;
                default:
                    // Instances of plain classes are shared with the original here, whereas Unity
                    // gives the clone its own copy of each serializable one.
                    return value;
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool prefabAsset;
        public string tag = "Untagged";
        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            EngineLoop.Register(this);
        }

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        internal bool isAsset => transform.parent == null ? prefabAsset : transform.parent.gameObject.isAsset;

        public void SetActive(bool value)
        {
            bool wasActive = activeSelf;
            activeSelf = value;
            if (value && !wasActive) { EngineLoop.Awaken(this); }
        }

        public bool CompareTag(string tag) => this.tag == tag;

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            EngineLoop.Awaken(this);
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in components)
            {
                if (component is T match) { return match; }
            }
            return default;
        }

        /// <summary>Searches this object, then its children depth first.</summary>
        public T GetComponentInChildren<T>()
        {
            T match = GetComponent<T>();
            if (match != null) { return match; }
            // Inactive children are searched too. Unity's GetComponentInChildren without arguments
            // returns only components on active objects.
            foreach (Transform child in transform.children)
            {
                match = child.gameObject.GetComponentInChildren<T>();
                if (match != null) { return match; }
            }
            return default;
        }

        /// <summary>Calls the method of that name, private ones included, on every script of this object.</summary>
        public void SendMessage(string methodName, object value)
        {
            foreach (Component component in components.ToArray())
            {
                if (component is MonoBehaviour behaviour) { EngineLoop.Call(behaviour, methodName, value); }
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public string tag => gameObject.tag;
        public bool CompareTag(string tag) => gameObject.CompareTag(tag);
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;

        /// <summary>Runs the routine at once up to its first yield.</summary>
        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartCoroutine(this, routine);

        /// <summary>Stops the routine for good; null throws, as the scripts' null checks before it expect.</summary>
        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) { throw new NullReferenceException("routine is null"); }
            routine.done = true;
        }
    }

    public class Transform : Component
    {
        private Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition { get; set; } = Vector3.zero;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 position
        {
            // The parent's scale is ignored here. Unity scales the local position by the parent's
            // lossy scale before rotating it.
            get => parentTransform == null ? localPosition : parentTransform.position + parentTransform.rotation * localPosition;
            set => localPosition = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * (value - parentTransform.position);
        }

        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        public Vector3 forward
        {
            get => rotation * Vector3.forward;
            set => rotation = Quaternion.LookRotation(value);
        }

        internal Vector3 lossyScale => parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);

        /// <summary>Setting the parent keeps the world position and rotation.</summary>
        public Transform parent
        {
            get => parentTransform;
            set
            {
                Vector3 worldPosition = position;
                Quaternion worldRotation = rotation;
                SetParent(value);
                position = worldPosition;
                rotation = worldRotation;
            }
        }

        /// <summary>Keeps the local position and rotation.</summary>
        public void SetParent(Transform newParent)
        {
            // Unity's one-argument SetParent keeps the world position and rotation, as the parent
            // setter does.
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
        }

        public void LookAt(Vector3 worldPosition) => rotation = Quaternion.LookRotation(worldPosition - position);
    }
}
