// Stand-in for Unity's Object (the engine cannot be had here): fake null, names, destruction at the end of the
// frame, DontDestroyOnLoad, the Find calls, and a registry of every live object.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine;

public partial class Object
{
    // Game objects and components apart from the rest (textures, materials...), so scene queries stay short.
    private static readonly LinkedList<Object> liveInScenes = new LinkedList<Object>();
    private static readonly LinkedList<Object> liveOther = new LinkedList<Object>();
    private static readonly List<(Object target, float due)> pending = new List<(Object target, float due)>();
    private LinkedListNode<Object> node;
    private string objectName = "";
    internal bool IsDestroyed;
    internal bool Destroying;

    public Object()
    {
        Register();
    }

    internal void Register()
    {
        node = (this is GameObject || this is Component ? liveInScenes : liveOther).AddLast(this);
        IsDestroyed = false;
        Destroying = false;
    }

    // Marks it destroyed and drops it from the registry; hooks and messages ran before.
    internal void Kill()
    {
        IsDestroyed = true;
        if (node != null)
        {
            node.List.Remove(node);
            node = null;
        }
    }

    public string name
    {
        get => this is Component c && !(c.gameObject is null) ? c.gameObject.name : objectName;
        set
        {
            if (this is Component c && !(c.gameObject is null))
            {
                c.gameObject.name = value;
            }
            else
            {
                objectName = value ?? "";
            }
        }
    }

    /// <summary>
    /// Only stored; nothing in this stub reads it, whereas Unity uses these flags to hide an object
    /// and to keep it from being saved or unloaded.
    /// </summary>
    public HideFlags hideFlags { get; set; }

    public static bool operator ==(Object a, Object b)
    {
        bool aNull = a is null || a.IsDestroyed;
        bool bNull = b is null || b.IsDestroyed;
        if (aNull || bNull)
        {
            return aNull && bNull;
        }
        return ReferenceEquals(a, b);
    }

    public static bool operator !=(Object a, Object b) => !(a == b);

    public override string ToString() => IsDestroyed ? "null" : name + " (" + GetType().FullName + ")";

    public static void Destroy(Object obj) => Destroy(obj, 0f);

    public static void Destroy(Object obj, float t)
    {
        if (obj == null)
        {
            return;
        }
        pending.Add((obj, t > 0f ? Time.time + t : float.NegativeInfinity));
    }

    public static void DestroyImmediate(Object obj)
    {
        if (obj != null)
        {
            DestroyNow(obj);
        }
    }

    internal static void DestroyNow(Object obj)
    {
        if (obj is null || obj.IsDestroyed || obj.Destroying)
        {
            return;
        }
        switch (obj)
        {
            case GameObject go:
                go.DestroyHierarchy();
                break;
            case Transform t:
                Engine.LogError("Destroying the transform component is not permitted. Destroy the GameObject '" + t.name + "' instead.");
                break;
            case Component c:
                c.DestroyComponent();
                break;
            default:
                obj.Kill();
                break;
        }
    }

    // Runs the destroys that are due (Destroy(obj) is due at the end of the frame it was called in).
    internal static void RunPendingDestroys()
    {
        for (int round = 0; round < 16 && pending.Count > 0; round++)
        {
            List<Object> due = new List<Object>();
            pending.RemoveAll(p =>
            {
                if (p.due > Time.time)
                {
                    return false;
                }
                due.Add(p.target);
                return true;
            });
            if (due.Count == 0)
            {
                break;
            }
            foreach (Object o in due)
            {
                DestroyNow(o);
            }
        }
    }

    public static void DontDestroyOnLoad(Object target)
    {
        GameObject go = target as GameObject ?? (target as Component)?.gameObject;
        if (go == null)
        {
            return;
        }
        GameObject root = go.transform.root.gameObject;
        if (root.sceneHandle != 0)
        {
            root.sceneHandle = SceneManager.DontDestroyHandle;
        }
    }

    internal static List<T> AllLive<T>() where T : Object
    {
        List<T> found = new List<T>();
        bool sceneKind = typeof(Component).IsAssignableFrom(typeof(T)) || typeof(T) == typeof(GameObject);
        foreach (LinkedList<Object> list in sceneKind ? new[] { liveInScenes } : new[] { liveInScenes, liveOther })
        {
            foreach (Object o in list)
            {
                if (o is T t && !o.IsDestroyed)
                {
                    found.Add(t);
                }
            }
        }
        return found;
    }

    // Game objects and components on active objects in loaded scenes (DontDestroyOnLoad included, assets not).
    public static T[] FindObjectsOfType<T>() where T : Object
    {
        List<T> found = new List<T>();
        foreach (T o in AllLive<T>())
        {
            GameObject go = o as GameObject ?? (o as Component)?.gameObject;
            if (!(go is null) && go.activeInHierarchy && go.scene.IsValid())
            {
                found.Add(o);
            }
        }
        return found.ToArray();
    }

    public static T FindObjectOfType<T>() where T : Object
    {
        T[] all = FindObjectsOfType<T>();
        return all.Length > 0 ? all[0] : null;
    }
}

/// <summary>
/// Only HideAndDontSave is defined here; Unity's HideFlags also has None, HideInHierarchy,
/// HideInInspector, DontSave and other flags.
/// </summary>
public enum HideFlags
{
    HideAndDontSave = 61,
}

public static class Resources
{
    // Every live object of the type: inactive ones, assets and non-scene objects too.
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.AllLive<T>().ToArray();
}
