// Stand-in for Unity's engine objects (UnityEngine): Object with Unity's null rule, GameObject, Component,
// Behaviour, MonoBehaviour and ScriptableObject. The frame loop that runs the message methods is Machine's.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        private string ownName = "";
        // A component's name is its GameObject's, as in Unity.
        public string name { get => this is Component { owner: not null } c ? c.owner.name : ownName; set => ownName = value; }
        // Unity's null rule: a destroyed object compares equal to null and tests false.
        public static bool operator ==(Object a, Object b) => a is null || a.destroyed ? b is null || b.destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();

        public static void Destroy(Object obj) => Machine.Destroy(obj);
        public static void Destroy(Object obj, float delay) => Machine.DestroyLater(obj, delay);
        public static void DestroyImmediate(Object obj) => Machine.Destroy(obj);
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => Machine.Objects.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().ToArray();

        // Copies the hierarchy and its components; references into the copied hierarchy point at the copies.
        public static GameObject Instantiate(GameObject original)
        {
            var map = new Dictionary<Object, Object>();
            // The copy keeps the source's name and its components get no Awake, whereas Unity adds
            // "(Clone)" to the name and runs Awake on an active copy.
            var copy = Copy(original, null, map);
            foreach (var component in map.Values.OfType<Component>().Where(c => c is not Transform))
                for (var type = component.GetType(); type != typeof(Object); type = type.BaseType)
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var value = field.GetValue(component);
                        if (value is Object old && map.TryGetValue(old, out var mapped)) field.SetValue(component, mapped);
                        else if (value is Object[] array) field.SetValue(component, MapArray(array, map));
                    }
            return copy;
        }

        private static Array MapArray(Object[] array, Dictionary<Object, Object> map)
        {
            var copy = (Object[])array.Clone();
            for (var i = 0; i < copy.Length; i++) if (copy[i] is not null && map.TryGetValue(copy[i], out var mapped)) copy[i] = mapped;
            return copy;
        }

        private static GameObject Copy(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name) { layer = source.layer, tag = source.tag, activeSelf = source.activeSelf };
            var from = source.transform;
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = from.localPosition; copy.transform.localRotation = from.localRotation; copy.transform.localScale = from.localScale;
            map[source] = copy; map[from] = copy.transform;
            foreach (var component in source.components.Skip(1))
            {
                var clone = (Component)component.MemberwiseClone();
                clone.owner = copy; copy.components.Add(clone); map[component] = clone;
            }
            foreach (var child in from.children) Copy(child.gameObject, copy.transform, map);
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = [];
        internal bool activeSelf = true;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public Transform transform => (Transform)components[0];

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            components.Add(new Transform { owner = this });
            Machine.Objects.Add(this);
        }

        public bool activeInHierarchy => !destroyed && activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            // Turning an object on sends nothing here, while Unity sends OnEnable to the enabled
            // behaviours that start running.
            if (activeSelf == value) return;
            // Deactivating runs OnDisable on what was running below this object.
            var running = value ? [] : GetComponentsInChildren<Behaviour>().Where(b => b.isActiveAndEnabled).ToArray();
            activeSelf = value;
            foreach (var behaviour in running) Machine.Send(behaviour, "OnDisable");
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            // Awake is sent here even on an inactive object, and OnEnable never follows. Unity
            // holds Awake until the object is active and then sends OnEnable too.
            var component = (Component)Activator.CreateInstance(type, true);
            component.owner = this;
            components.Add(component);
            // Awake runs at once, as the engine does for an active object.
            Machine.Send(component, "Awake");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => transform.GetComponentsInChildren<T>();

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var primitive = new GameObject(type.ToString());
            // Unity's cube also gets a MeshFilter holding the cube mesh, which this stub does not
            // add.
            primitive.AddComponent<BoxCollider>();
            primitive.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            return primitive;
        }
    }

    public enum PrimitiveType { Cube }

    public class Component : Object
    {
        internal GameObject owner;
        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public T GetComponent<T>() => owner.GetComponent<T>();
        public T GetComponentInParent<T>()
        {
            for (var node = transform; node is not null; node = node.parent)
                foreach (var component in node.gameObject.components) if (component is T found && !component.destroyed) return found;
            return default;
        }
        /// <summary>
        /// Inactive children are included here, while Unity's GetComponentsInChildren&lt;T&gt;()
        /// skips inactive objects by default.
        /// </summary>
        public T[] GetComponentsInChildren<T>() => owner.components.OfType<T>().Concat(transform.children.SelectMany(c => c.GetComponentsInChildren<T>())).ToArray();
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting enabled sends no OnEnable or OnDisable here, as it does in Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && !destroyed && owner.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new();
    }
}
