// Stand-in for Unity's Object.Instantiate (the engine cannot be had here): copies a game object with its children
// and components field by field, pointing references into the copied hierarchy at the copies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.SceneManagement;

namespace UnityEngine;

public partial class Object
{
    private const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
    private static readonly MethodInfo memberwiseClone =
        typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

    public static T Instantiate<T>(T original) where T : Object => (T)Copy(original, null, false, default, default);

    /// <summary>
    /// Unity also has an overload with an instantiateInWorldSpace flag. Here a clone given a parent
    /// always keeps its copied local position, rotation and scale, as Unity does when that flag is
    /// false.
    /// </summary>
    public static T Instantiate<T>(T original, Transform parent) where T : Object =>
        (T)Copy(original, parent, false, default, default);

    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
        (T)Copy(original, null, true, position, rotation);

    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
        (T)Copy(original, parent, true, position, rotation);

    private static Object Copy(Object original, Transform parent, bool placed, Vector3 position, Quaternion rotation)
    {
        if (original == null)
        {
            throw new ArgumentException("The Object you want to instantiate is null.");
        }
        Dictionary<object, object> map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
        GameObject source = original as GameObject ?? (original as Component)?.gameObject;
        if (source is null)
        {
            // Not part of a game object (a ScriptableObject, material...): one object, its fields copied.
            Object clone = (Object)memberwiseClone.Invoke(original, null);
            clone.Register();
            map[original] = clone;
            CopyFields(original, clone, typeof(Object), map);
            clone.name = original.name + "(Clone)";
            return clone;
        }

        List<(Component from, Component to)> pairs = new List<(Component from, Component to)>();
        List<GameObject> built = new List<GameObject>();
        GameObject copy = Build(source, map, pairs, built);
        copy.name = source.name + "(Clone)";
        Transform t = copy.transform;
        if (parent != null)
        {
            t.SetParentRaw(parent);
        }
        if (placed)
        {
            t.position = position;
            t.rotation = rotation;
        }
        else if (parent == null)
        {
            t.localPosition = source.transform.position;
            t.localRotation = source.transform.rotation;
        }
        foreach ((Component from, Component to) in pairs)
        {
            CopyFields(from, to, null, map);
            if (from is Behaviour b)
            {
                ((Behaviour)to).enabledValue = b.enabledValue;
            }
        }
        foreach ((Component from, Component to) in pairs)
        {
            to.Added();
        }
        foreach (GameObject go in built)
        {
            go.Building = false;
        }
        copy.RefreshActivation();
        return (Object)map[original];
    }

    private static GameObject Build(GameObject src, Dictionary<object, object> map,
        List<(Component from, Component to)> pairs, List<GameObject> built)
    {
        GameObject dst = new GameObject(src.name, true);
        built.Add(dst);
        dst.layer = src.layer;
        dst.tag = src.tag;
        dst.active = src.active;
        map[src] = dst;
        map[src.transform] = dst.transform;
        dst.transform.CopyLocal(src.transform);
        foreach (Component c in src.components)
        {
            if (c is Transform || c.IsDestroyed)
            {
                continue;
            }
            Component n = (Component)Create(c.GetType());
            dst.Attach(n);
            map[c] = n;
            pairs.Add((c, n));
        }
        foreach (Transform child in src.transform.children)
        {
            if (!child.IsDestroyed)
            {
                Build(child.gameObject, map, pairs, built).transform.SetParentRaw(dst.transform);
            }
        }
        return dst;
    }

    // A fresh instance by its parameterless constructor (field initialisers run), else an uninitialised one.
    internal static Object Create(Type type)
    {
        if (type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null)
        {
            return (Object)Activator.CreateInstance(type, true);
        }
        Object o = (Object)RuntimeHelpers.GetUninitializedObject(type);
        o.Register();
        return o;
    }

    // Component stand-ins of this folder keep their own bookkeeping, which is never copied.
    private static bool IsBookkeeping(Type t) =>
        t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour)
        || t == typeof(ScriptableObject) || t == typeof(object);

    /// <summary>
    /// Every instance field is copied, private and NonSerialized ones included. Unity copies only
    /// serialized fields and leaves the rest of the clone at its initial values.
    /// </summary>
    private static void CopyFields(object src, object dst, Type stop, Dictionary<object, object> map)
    {
        for (Type t = src.GetType(); t != null && t != stop && !(stop == null && IsBookkeeping(t)); t = t.BaseType)
        {
            foreach (FieldInfo f in t.GetFields(Fields))
            {
                if (CopyValue(f.GetValue(src), map, out object value))
                {
                    f.SetValue(dst, value);
                }
            }
        }
    }

    // The copy of one value: Objects inside the copied hierarchy become their copies, other Objects stay;
    // arrays, lists and plain classes (serializable ones, or the stand-ins' own data) are copied deeply; false
    // means "keep the destination's own value" (delegates, system classes, others that are not copied).
    private static bool CopyValue(object v, Dictionary<object, object> map, out object result)
    {
        result = v;
        if (v == null || v is string)
        {
            return true;
        }
        Type t = v.GetType();
        if (t.IsPrimitive || t.IsEnum)
        {
            return true;
        }
        if (v is Object o)
        {
            result = map.TryGetValue(o, out object mapped) ? mapped : o;
            return true;
        }
        if (v is Delegate)
        {
            return false;
        }
        bool system = t.Namespace != null && (t.Namespace == "System" || t.Namespace.StartsWith("System."));
        if (t.IsValueType)
        {
            if (!system)
            {
                CopyFields(v, v, typeof(ValueType), map); // v is a fresh box here
            }
            return true;
        }
        // A plain class object reached through two fields maps to one shared copy. Unity's
        // serialization without SerializeReference would give each field its own copy.
        if (map.TryGetValue(v, out object seen))
        {
            result = seen;
            return true;
        }
        if (v is Array a)
        {
            Array arr = (Array)a.Clone();
            map[v] = arr;
            if (a.Rank == 1)
            {
                for (int i = 0; i < a.Length; i++)
                {
                    if (CopyValue(a.GetValue(i), map, out object e))
                    {
                        arr.SetValue(e, i);
                    }
                }
            }
            result = arr;
            return true;
        }
        if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
        {
            IList list = (IList)Activator.CreateInstance(t);
            map[v] = list;
            foreach (object e in (IList)v)
            {
                list.Add(CopyValue(e, map, out object c) ? c : e);
            }
            result = list;
            return true;
        }
        if (system || !(t.IsDefined(typeof(SerializableAttribute), false) || t.Assembly == typeof(Object).Assembly))
        {
            return false;
        }
        object clone = memberwiseClone.Invoke(v, null);
        map[v] = clone;
        CopyFields(v, clone, typeof(object), map);
        result = clone;
        return true;
    }
}
