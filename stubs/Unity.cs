// Plain stand-in for the Unity engine, which cannot be had here: named objects, GameObjects
// holding components, Instantiate that copies as the engine's serialisation does, and the
// few value types and render objects that the plug-in uses. There is no scene hierarchy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Object
    {
        private static readonly List<Object> Live = new List<Object>();
        private const BindingFlags AllInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        public Object()
        {
            Live.Add(this);
        }

        public virtual string name { get; set; }

        internal static Object[] FindAll(Type type)
        {
            return Live.Where(type.IsInstanceOfType).ToArray();
        }

        internal static void SendMessage(object target, string method)
        {
            target.GetType().GetMethod(method, AllInstance, Type.EmptyTypes)?.Invoke(target, null);
        }

        /// <summary>
        /// Destruction happens at once: OnDestroy runs and the object leaves Live before this
        /// returns, whereas Unity defers destruction until after the current Update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go)
                foreach (var component in go.Components.ToArray()) Destroy(component);
            if (obj is Component c)
            {
                SendMessage(c, "OnDestroy");
                c.gameObject.Components.Remove(c);
            }
            Live.Remove(obj);
        }

        // Копия объекта со всеми компонентами; ссылки внутри копии указывают на копию,
        // ссылки на другие объекты (префабы, материалы) остаются общими.
        public static GameObject Instantiate(GameObject original)
        {
            var copy = new GameObject { name = original.name + "(Clone)" };
            var map = new Dictionary<Object, Object> { [original] = copy };
            foreach (var component in original.Components)
            {
                var c = (Component)Activator.CreateInstance(component.GetType(), true);
                copy.Components.Add(c);
                map[component] = c;
            }
            foreach (var component in original.Components) CopyFields(component, map[component], map);
            return copy;
        }

        private static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (var type = from.GetType(); type != null; type = type.BaseType)
                foreach (var field in type.GetFields(AllInstance | BindingFlags.DeclaredOnly))
                    field.SetValue(to, CopyValue(field.GetValue(from), map));
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            if (value == null) return null;
            if (value is Object obj) return map.TryGetValue(obj, out var mapped) ? mapped : obj;
            var type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || value is string) return value;
            if (value is IList list)
            {
                var copy = value is Array array ? (IList)array.Clone() : (IList)Activator.CreateInstance(type, list);
                for (int i = 0; i < copy.Count; i++) copy[i] = CopyValue(copy[i], map);
                return copy;
            }
            if (!type.IsValueType && !type.IsDefined(typeof(SerializableAttribute), false)) return value;
            var clone = RuntimeHelpers.GetUninitializedObject(type);
            CopyFields(value, clone, map);
            return clone;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;

        /// <summary>
        /// Only the getter is overridden, so setting a component's name writes a field this getter
        /// never reads; in Unity, setting it renames the GameObject.
        /// </summary>
        public override string name
        {
            get { return gameObject.name; }
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        internal GameObject()
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
        }

        public Transform transform
        {
            get { return GetComponent<Transform>(); }
        }

        public T GetComponent<T>()
        {
            return Components.OfType<T>().FirstOrDefault();
        }

        // Иерархии здесь нет: «дети» — это сам объект.
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return Components.OfType<T>().ToArray();
        }

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            Components.Add(component);
            SendMessage(component, "Awake");
            return component;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }
    }

    public class Transform : Component
    {
        public Vector3 localScale = new Vector3(1f, 1f, 1f);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 operator *(Vector3 a, float d)
        {
            return new Vector3(a.x * d, a.y * d, a.z * d);
        }
    }

    public static class Mathf
    {
        public static int RoundToInt(float f)
        {
            return (int)Math.Round(f);
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return Object.FindAll(typeof(T)).Cast<T>().ToArray();
        }
    }

    public class Shader : Object
    {
    }

    public class Material : Object
    {
        private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            _floats = new Dictionary<string, float>(source._floats);
        }

        public Shader shader { get; set; }

        public void SetFloat(string name, float value)
        {
            _floats[name] = value;
        }

        public float GetFloat(string name)
        {
            return _floats.TryGetValue(name, out var value) ? value : 0f;
        }
    }

    public class Renderer : Component
    {
        /// <summary>
        /// The stored array itself is handed out and taken in; Unity's getter returns a new array
        /// on each call, so writing into it changes nothing on the renderer.
        /// </summary>
        public Material[] sharedMaterials { get; set; }
    }
}
