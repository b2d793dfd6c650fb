// Stand-in for the Unity engine's object model: GameObject, components, Transform/RectTransform.
// Holds values only; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        string m_name;
        public virtual string name { get => m_name; set => m_name = value; }

        // Copies the object's whole GameObject hierarchy, each component and child its own copy;
        // references inside the hierarchy point at the copies, references outside it stay.
        public static T Instantiate<T>(T original) where T : Object
        {
            var root = original is Component component ? component.gameObject : (GameObject)(Object)original;
            var copies = new Dictionary<Object, Object>();
            Copy(root, copies);
            foreach (var copy in copies.Values) Remap(copy, copies);
            ((GameObject)copies[root]).transform.m_parent = null;
            // In this stub the copy keeps the original's name, unlike Unity, which adds "(Clone)"
            // to the name of an instantiated object.
            return (T)copies[original];
        }

        static void Copy(GameObject gameObject, Dictionary<Object, Object> copies)
        {
            copies[gameObject] = (Object)gameObject.MemberwiseClone();
            foreach (var component in gameObject.m_components) copies[component] = (Object)component.MemberwiseClone();
            foreach (var child in gameObject.transform.m_children) Copy(child.gameObject, copies);
        }

        static void Remap(Object copy, Dictionary<Object, Object> copies)
        {
            for (var type = copy.GetType(); type != typeof(object); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var value = field.GetValue(copy);
                    if (value is Object target && copies.TryGetValue(target, out var mapped))
                        field.SetValue(copy, mapped);
                    else if (value is List<Component> components)
                        field.SetValue(copy, components.ConvertAll(c => (Component)copies[c]));
                    else if (value is List<Transform> children)
                        field.SetValue(copy, children.ConvertAll(c => (Transform)copies[c]));
                }
        }
    }

    public class GameObject : Object
    {
        internal List<Component> m_components = new List<Component>();
        public bool activeSelf = true;

        // Starts with a Transform, or with a RectTransform where one is asked for (a UI object).
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            // Every other type in components is ignored in this stub, unlike Unity, which adds a
            // component of each type listed.
            if (Array.IndexOf(components, typeof(RectTransform)) >= 0) AddComponent<RectTransform>(); else AddComponent<Transform>();
        }

        public Transform transform => (Transform)m_components[0];
        /// <summary>
        /// In this stub only the flag changes, unlike Unity, which also disables the object's
        /// children in the hierarchy and calls OnDisable or OnEnable on its scripts.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { m_gameObject = this };
            m_components.Add(component);
            return component;
        }
        public T GetComponent<T>() where T : class
        {
            foreach (var component in m_components)
                if (component is T found) return found;
            return null;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }
        public T GetComponent<T>() where T : class => m_gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal Transform m_parent;
        internal List<Transform> m_children = new List<Transform>();
        public Vector3 localPosition;
        public Vector3 localScale = Vector3.one;

        public Transform parent => m_parent;

        /// <summary>
        /// In this stub localPosition is kept as it is, unlike Unity's SetParent, which by default
        /// changes it so the world position stays the same.
        /// </summary>
        public void SetParent(Transform parent)
        {
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
        }
        public void SetAsLastSibling()
        {
            if (m_parent == null) return;
            m_parent.m_children.Remove(this);
            m_parent.m_children.Add(this);
        }
    }

    // Its position is its pivot's; rect is the rect around it, (0, 0, sizeDelta) for the default pivot at the lower-left corner.
    public class RectTransform : Transform
    {
        public Vector2 sizeDelta;
        public Vector2 pivot;
        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
    }
}
