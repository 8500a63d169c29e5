// Stand-in for the Unity engine (UnityEngine): scene objects, and Instantiate as a prefab clone.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        /// <summary>
        /// Unlike Unity, creating any object installs the frame context on the current thread, so
        /// awaits on that thread resume during RunFrame.
        /// </summary>
        public Object()
        {
            PlayerLoop.EnterMainThread();
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            Dictionary<Object, Object> clones = new Dictionary<Object, Object>();
            GameObject source = original as GameObject ?? (original as Component).gameObject;
            GameObject copy = source.Clone(clones);
            foreach (Object clone in clones.Values)
            {
                clone.PointInto(clones);
            }
            copy.transform.SetParent(parent);
            return (T)clones[original];
        }

        /// <summary>
        /// Only deactivates a GameObject, which stays under its parent and still counts in
        /// childCount, and does nothing to a component; Unity removes the object after the frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            (obj as GameObject)?.SetActive(false);
        }

        internal Object Copy()
        {
            return (Object)MemberwiseClone();
        }

        private void PointInto(Dictionary<Object, Object> clones)
        {
            for (Type type = GetType(); type != typeof(Object); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.GetValue(this) is Object value && clones.TryGetValue(value, out Object clone))
                    {
                        field.SetValue(this, clone);
                    }
                }
            }
        }
    }

    public class GameObject : Object
    {
        public string name;
        public Transform transform;
        private List<Component> components = new List<Component>();
        private bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            this.transform = AddComponent<Transform>();
        }

        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            active = value;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            // No Awake or OnEnable is called here, whereas Unity calls them when a MonoBehaviour
            // is added to an active object.
            T component = new T();
            component.gameObject = this;
            if (component is Transform newTransform)
            {
                components.Remove(transform);
                transform = newTransform;
            }
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (Component component in components)
            {
                if (component is T found)
                {
                    return found;
                }
            }
            return null;
        }

        internal GameObject Clone(Dictionary<Object, Object> clones)
        {
            GameObject copy = (GameObject)Copy();
            clones[this] = copy;
            copy.components = new List<Component>();
            foreach (Component component in components)
            {
                Component clone = (Component)component.Copy();
                clones[component] = clone;
                copy.components.Add(clone);
            }
            copy.transform = (Transform)clones[transform];
            copy.transform.children = new List<Transform>();
            foreach (Transform child in transform.children)
            {
                Transform childCopy = child.gameObject.Clone(clones).transform;
                childCopy.parent = copy.transform;
                copy.transform.children.Add(childCopy);
            }
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : Component
        {
            return gameObject.GetComponent<T>();
        }
    }

    public class Transform : Component
    {
        public Transform parent;
        internal List<Transform> children = new List<Transform>();

        public int childCount => children.Count;

        public Transform GetChild(int index)
        {
            return children[index];
        }

        public void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            parent?.children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta;

        /// <summary>
        /// The height is sizeDelta.y alone; in Unity that holds only when the vertical anchors
        /// meet.
        /// </summary>
        public Rect rect => new Rect { height = sizeDelta.y };
    }

    public class MonoBehaviour : Component
    {
        public void StartCoroutine(IEnumerator routine)
        {
            PlayerLoop.Start(this, routine);
        }

        public void StopAllCoroutines()
        {
            PlayerLoop.StopAll(this);
        }
    }

    public class Canvas : Component
    {
        public Camera worldCamera;
    }

    public class Camera : Component
    {
    }

    public struct Vector2
    {
        public float x;
        public float y;
    }

    public struct Rect
    {
        public float height;
    }

    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header)
        {
        }
    }

    public class SerializeField : Attribute
    {
    }
}
