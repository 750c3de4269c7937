// Stand-in for Unity's Object.Instantiate: copies a GameObject hierarchy with new components, copies serialized
// fields and remaps references inside the copied hierarchy to their copies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace UnityEngine
{
    /// <summary>
    /// Copies a GameObject hierarchy for Instantiate. CopyTree builds the new objects and their
    /// components and fills a map from each original engine object to its copy. CopyFields then
    /// copies each mapped component's public and [SerializeField] fields through Copy, which swaps
    /// referenced objects found in the map for their copies and deep-copies lists, arrays and
    /// [Serializable] objects. Awake is held back through deferAwake until every field is set, and
    /// then runs on the copied tree if it is active.
    /// </summary>
    internal static class Cloner
    {
        private static readonly object Keep = new object();

        /// <summary>As Unity: a copy of the whole hierarchy of the original's GameObject ("(Clone)" on the root name),
        /// new components with the serialized fields copied, Awake on the copies when active; returns the copy of original.</summary>
        internal static Object Instantiate(Object original, Transform parent)
        {
            if (original == null)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }

            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            Dictionary<Object, Object> map = new Dictionary<Object, Object> { { original, original.CloneShallow() } };
            Engine.deferAwake++;
            try
            {
                GameObject root = source == null ? null : CopyTree(source, map);
                map.Where(pair => pair.Key is Component).ToList().ForEach(pair => CopyFields(pair.Key, pair.Value, pair.Key.GetType(), typeof(Component), map, 0));
                root?.transform.SetParent(parent, false);
            }
            finally
            {
                Engine.deferAwake--;
            }

            map[original].name = original.name + "(Clone)";
            if (source != null && ((GameObject)map[source]).activeInHierarchy)
            {
                Engine.AwakeTree((GameObject)map[source], false);
            }

            return map[original];
        }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            GameObject go = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : new Type[0]) { tag = source.tag };
            map[source] = go;
            source.components.ForEach(c => map[c] = c is Transform ? go.transform : go.Attach(c.GetType()));
            go.SetActive(source.activeSelf);
            source.transform.children.ForEach(child => CopyTree(child.gameObject, map).transform.SetParent(go.transform, false));
            return go;
        }

        /// <summary>Public and [SerializeField] fields, not readonly or [NonSerialized].</summary>
        private static void CopyFields(object from, object to, Type type, Type stop, Dictionary<Object, Object> map, int depth)
        {
            for (Type t = type; t != null && t != stop && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = f.IsInitOnly || f.IsNotSerialized || !(f.IsPublic || f.IsDefined(typeof(SerializeField), true)) ? Keep : Copy(f.GetValue(from), map, depth);
                    if (value != Keep)
                    {
                        f.SetValue(to, value);
                    }
                }
            }
        }

        /// <summary>The value for the copy: engine objects remapped, lists, arrays and [Serializable] objects deep-copied,
        /// Keep for what Unity does not serialize.</summary>
        private static object Copy(object value, Dictionary<Object, Object> map, int depth)
        {
            Type type = value?.GetType();
            if (value == null || type.IsPrimitive || type.IsEnum || value is string || (type.IsValueType && type.Namespace == "UnityEngine"))
            {
                return value;
            }

            if (value is Object obj)
            {
                return map.TryGetValue(obj, out Object copy) ? copy : obj;
            }

            bool list = type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>);
            if (depth > 10 || (!list && !type.IsArray && (type.Namespace ?? "").StartsWith("System")) || !type.IsSerializable || value is Delegate)
            {
                return Keep;
            }

            if (value is IList items)
            {
                IList result = list ? (IList)Activator.CreateInstance(type) : Array.CreateInstance(type.GetElementType(), items.Count);
                for (int i = 0; i < items.Count; i++)
                {
                    object item = Copy(items[i], map, depth + 1);
                    item = item == Keep ? null : item;
                    if (list)
                    {
                        result.Add(item);
                    }
                    else
                    {
                        result[i] = item;
                    }
                }

                return result;
            }

            bool plain = type.IsValueType || type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null;
            object fresh = plain ? Activator.CreateInstance(type, true) : FormatterServices.GetUninitializedObject(type);
            CopyFields(value, fresh, type, typeof(object), map, depth + 1);
            return fresh;
        }
    }
}
