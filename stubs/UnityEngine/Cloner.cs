// Stand-in for the Unity engine: Instantiate's deep copy of a hierarchy with its components' serialized fields.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Copies a GameObject tree in two passes: CopyTree builds the copies and maps each original to
    /// its copy, then CopyFields fills serialized fields so that references into the source
    /// hierarchy point at their copies.
    /// </summary>
    static class Cloner
    {
        internal static Object Clone(Object original, Transform parent, bool placed, Vector3 position, Quaternion rotation)
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null) throw new ArgumentException("The Object you want to instantiate is null.");
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            List<GameObject> created = new List<GameObject>();
            GameObject copy = CopyTree(source, null, map, created);
            foreach (KeyValuePair<Object, Object> pair in map)
                if (pair.Key is Component component && !(component is Transform)) CopyFields(component, (Component)pair.Value, map);
            copy.name = source.name + "(Clone)";
            Transform root = copy.transform;
            if (parent != null) root.SetParent(parent, false);
            if (placed) root.SetPositionAndRotation(position, rotation);
            else if (parent == null)
            {
                root.m_LocalPosition = source.transform.position;
                root.m_LocalRotation = source.transform.rotation;
            }
            foreach (GameObject go in created) go.constructing = false;
            foreach (GameObject go in created)
                if (go.activeInHierarchy) go.WakeComponents();
            return original is Component ? map[original] : copy;
        }

        static GameObject CopyTree(GameObject source, Transform parentCopy, Dictionary<Object, Object> map, List<GameObject> created)
        {
            GameObject go = new GameObject(source.name) { constructing = true, activeSelf = source.activeSelf, layer = source.layer, tag = source.tag };
            created.Add(go);
            map[source] = go;
            map[source.transform] = go.transform;
            go.transform.m_LocalPosition = source.transform.m_LocalPosition;
            go.transform.m_LocalRotation = source.transform.m_LocalRotation;
            go.transform.m_LocalScale = source.transform.m_LocalScale;
            if (parentCopy != null) go.transform.SetParent(parentCopy, false);
            foreach (Component component in source.components)
            {
                if (component is Transform || component.destroyed) continue;
                Component clone = (Component)Activator.CreateInstance(component.GetType(), true);
                clone.Attach(go);
                go.components.Add(clone);
                clone.OnAttached();
                map[component] = clone;
            }
            foreach (Transform child in source.transform.children)
                if (!child.destroyed) CopyTree(child.gameObject, go.transform, map, created);
            return go;
        }

        static void CopyFields(Component source, Component target, Dictionary<Object, Object> map)
        {
            if (source is Behaviour behaviour) ((Behaviour)target).m_Enabled = behaviour.m_Enabled;
            bool builtIn = source.GetType().Assembly == typeof(Object).Assembly;
            for (Type t = source.GetType(); t != null && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsNotSerialized) continue;
                    if (!builtIn && (!(field.IsPublic || field.IsDefined(typeof(SerializeField))) || field.IsInitOnly || !Serializable(field.FieldType))) continue;
                    if (builtIn && field.IsInitOnly) continue;
                    field.SetValue(target, CopyValue(field.GetValue(source), map));
                }
            }
        }

        // Unity serializes plain values, engine objects, its own structs, [Serializable] classes, and arrays or lists of them.
        static bool Serializable(Type type)
        {
            if (type.IsPrimitive || type.IsEnum || type == typeof(string)) return true;
            if (typeof(Object).IsAssignableFrom(type) || (type.IsValueType && type.Assembly == typeof(Object).Assembly)) return true;
            if (type.IsArray) return type.GetArrayRank() == 1 && Serializable(type.GetElementType());
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(type.GetGenericArguments()[0]);
            return type.Assembly != typeof(object).Assembly && type.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(type);
        }

        static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object unityObject: return map.TryGetValue(unityObject, out Object mapped) ? mapped : unityObject;
                case string _: return value;
                case Array array:
                    Array copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map), i);
                    return copy;
            }
            Type type = value.GetType();
            // A custom [Serializable] struct is returned as it is here, so its references to
            // objects in the copied hierarchy still point at the originals, unlike Unity, which
            // remaps them.
            if (type.IsValueType) return value;
            if (value is IList list && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList copy = (IList)Activator.CreateInstance(type);
                foreach (object item in list) copy.Add(CopyValue(item, map));
                return copy;
            }
            if (type.Assembly == typeof(object).Assembly || !type.IsDefined(typeof(SerializableAttribute), false)) return value;
            object clone = Activator.CreateInstance(type, true);
            // Private [SerializeField] fields that a base class of the nested class declares are
            // not found here and keep their defaults in this stub, whereas Unity copies them.
            foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (!field.IsNotSerialized && !field.IsInitOnly && (field.IsPublic || field.IsDefined(typeof(SerializeField))))
                    field.SetValue(clone, CopyValue(field.GetValue(value), map));
            return clone;
        }
    }
}
