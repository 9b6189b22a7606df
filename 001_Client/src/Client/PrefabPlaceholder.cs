using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Client {
    /// <summary>
    /// Prefabs are not shipped: an object stands in for one that is not there. Where the prefab is
    /// described in plain form (its name, then one component type a line) the placeholder holds those
    /// components, else it is blank. A component put on a placeholder gets, as a prefab would hold
    /// them, a child object for each serialized component or GameObject field, built the same way, and
    /// a blank asset or value for the other serialized fields it can fill (Blank).
    /// </summary>
    public class PrefabPlaceholder : MonoBehaviour {
        const BindingFlags DeclaredFields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        public static GameObject Create(string prefabPath) {
            var description = ResourceSystem.Instance.LoadAsset<TextAsset>(prefabPath);
            string[] lines = description != null ? description.text.Split('\n') : new[] { System.IO.Path.GetFileNameWithoutExtension(prefabPath) };
            var go = new GameObject(lines[0].Trim());
            go.AddComponent<PrefabPlaceholder>();
            for (int i = 1; i < lines.Length; i++) {
                Type type = FindType(lines[i].Trim());
                if (type != null) {
                    Add(go, type);
                }
            }
            return go;
        }

        /// <summary>
        /// The fields are filled before the component wakes, as the engine fills a prefab's.
        /// </summary>
        public static Component Add(GameObject go, Type type) {
            bool active = go.activeSelf;
            go.SetActive(false);
            var component = go.GetComponent(type) ?? Build(go, type, new List<Type>());
            go.SetActive(active);
            return component;
        }

        static Component Build(GameObject go, Type type, List<Type> building) {
            Component component = go.GetComponent(type) ?? go.AddComponent(type);
            building.Add(type);
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Component); t = t.BaseType) {
                foreach (FieldInfo field in t.GetFields(DeclaredFields)) {
                    Type fieldType = field.FieldType;
                    bool serialized = field.IsPublic || field.GetCustomAttribute<SerializeField>() != null;
                    object blank = serialized && !field.IsNotSerialized && field.GetValue(component) == null ? Blank(fieldType) : null;
                    if (blank != null) {
                        field.SetValue(component, blank);
                        continue;
                    }
                    bool buildable = fieldType == typeof(GameObject) || (typeof(Component).IsAssignableFrom(fieldType) && !fieldType.IsAbstract);
                    if (!serialized || !buildable || building.Contains(fieldType) || field.GetValue(component) as UnityEngine.Object != null) {
                        continue;
                    }
                    var child = new GameObject(field.Name);
                    child.transform.SetParent(go.transform, false);
                    field.SetValue(component, fieldType == typeof(GameObject) ? (object)child : Build(child, fieldType, building));
                }
            }
            building.RemoveAt(building.Count - 1);
            return component;
        }

        /// <summary>
        /// Art is not shipped either: a sprite field gets a blank sprite of one blank atlas, a material
        /// field a blank material; lists, arrays and serializable classes come filled, as the engine
        /// deserializes them.
        /// </summary>
        static object Blank(Type type) {
            if (type == typeof(Sprite)) {
                blankAtlas = blankAtlas ?? new Texture2D(64, 64) { name = "placeholder" };
                return Sprite.Create(blankAtlas, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
            }
            if (type == typeof(Material)) {
                return new Material(Shader.Find("placeholder"));
            }
            if (type.IsArray) {
                return Array.CreateInstance(type.GetElementType(), 0);
            }
            bool list = type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>);
            bool serializable = type.IsClass && type.IsDefined(typeof(SerializableAttribute), false) && type.Assembly != typeof(object).Assembly
                && !typeof(UnityEngine.Object).IsAssignableFrom(type) && type.GetConstructor(Type.EmptyTypes) != null;
            return list || serializable ? Activator.CreateInstance(type) : null;
        }

        static Texture2D blankAtlas;

        static Type FindType(string name) {
            if (name.Length == 0) {
                return null;
            }
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies()) {
                Type type = assembly.GetType(name);
                if (type != null) {
                    return type;
                }
            }
            return null;
        }
    }
}
