// Stand-in for Unity's GameObject (the engine cannot be had here): a named holder of components with a Transform,
// active flags, layer, tag and scene; adding a script runs its Awake and OnEnable at once when the object is live.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine;

public sealed class GameObject : Object
{
    internal readonly List<Component> components = new List<Component>();
    internal bool active = true;
    internal bool Building;   // true while Instantiate assembles it: no messages yet
    internal int sceneHandle; // used on roots; 0 = an asset, in no scene

    public GameObject(string name) : this(name, false)
    {
    }

    internal GameObject(string name, bool building)
    {
        this.name = name;
        Building = building;
        sceneHandle = SceneManager.ActiveHandle;
        Attach(new Transform());
    }

    public Transform transform => (Transform)components[0];

    /// <summary>
    /// Any int is stored here. Unity rejects a layer outside 0 to 31 with an error.
    /// </summary>
    public int layer { get; set; }

    /// <summary>
    /// Any string is accepted, and CompareTag only compares the text. Unity throws when a tag that
    /// is not defined in the project is set, and logs an error when CompareTag is given one.
    /// </summary>
    public string tag { get; set; } = "Untagged";

    public bool CompareTag(string tag) => this.tag == tag;

    public bool activeSelf => active;

    public bool activeInHierarchy
    {
        get
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!t.gameObject.active)
                {
                    return false;
                }
            }
            return true;
        }
    }

    public Scene scene => new Scene(transform.root.gameObject.sceneHandle);

    // Active in hierarchy, in a scene (not an asset), built and not destroyed: such objects get messages.
    internal bool Live
    {
        get
        {
            if (IsDestroyed)
            {
                return false;
            }
            for (Transform t = transform; ; t = t.parent)
            {
                GameObject g = t.gameObject;
                if (!g.active || g.Building)
                {
                    return false;
                }
                if (t.parent == null)
                {
                    return g.sceneHandle != 0;
                }
            }
        }
    }

    public void SetActive(bool value)
    {
        if (active == value)
        {
            return;
        }
        active = value;
        RefreshActivation();
    }

    // Brings the scripts of this object and its children in line with its state: Awake on first becoming
    // live, OnEnable / OnDisable as they become live and enabled or stop being so.
    internal void RefreshActivation()
    {
        foreach (Component c in components.ToArray())
        {
            if (c is MonoBehaviour mb)
            {
                Engine.Refresh(mb);
            }
        }
        foreach (Transform child in transform.children.ToArray())
        {
            child.gameObject.RefreshActivation();
        }
    }

    internal void MarkAsAsset()
    {
        if (transform.parent != null)
        {
            transform.SetParent(null, false);
        }
        sceneHandle = 0;
        RefreshActivation();
    }

    internal void Attach(Component c)
    {
        c.go = this;
        components.Add(c);
        if (c is MonoBehaviour mb)
        {
            Engine.Behaviours.Add(mb);
        }
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    /// <summary>
    /// RequireComponent attributes on the type are ignored here, so no required components are
    /// added first as Unity would add them.
    /// </summary>
    public Component AddComponent(Type type)
    {
        if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract || type == typeof(Transform))
        {
            Engine.LogError("AddComponent asking for invalid type " + (type == null ? "null" : type.FullName) + " on '" + name + "'");
            return null;
        }
        Component c = (Component)Create(type);
        Attach(c);
        c.Added();
        if (c is MonoBehaviour mb)
        {
            Engine.Refresh(mb);
        }
        return c;
    }

    public T GetComponent<T>()
    {
        foreach (Component c in components)
        {
            if (c is T t)
            {
                return t;
            }
        }
        return default;
    }

    public T GetComponentInChildren<T>(bool includeInactive)
    {
        List<T> found = new List<T>();
        CollectInChildren(includeInactive, found);
        return found.Count > 0 ? found[0] : default;
    }

    public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

    public T[] GetComponentsInChildren<T>(bool includeInactive)
    {
        List<T> found = new List<T>();
        CollectInChildren(includeInactive, found);
        return found.ToArray();
    }

    // Depth first, this object first; inactive objects only when asked for.
    internal void CollectInChildren<T>(bool includeInactive, List<T> result)
    {
        result.Clear();
        if (includeInactive || activeInHierarchy)
        {
            Collect(this, includeInactive, result);
        }
    }

    private static void Collect<T>(GameObject g, bool includeInactive, List<T> result)
    {
        foreach (Component c in g.components)
        {
            if (c is T t)
            {
                result.Add(t);
            }
        }
        foreach (Transform child in g.transform.children)
        {
            if (includeInactive || child.gameObject.active)
            {
                Collect(child.gameObject, includeInactive, result);
            }
        }
    }

    internal void DestroyHierarchy()
    {
        if (IsDestroyed || Destroying)
        {
            return;
        }
        Destroying = true;
        foreach (Component c in components.ToArray())
        {
            if (!(c is Transform))
            {
                c.DestroyComponent();
            }
        }
        foreach (Transform child in transform.children.ToArray())
        {
            child.gameObject.DestroyHierarchy();
        }
        transform.SetParentRaw(null);
        transform.DestroyComponent();
        Kill();
    }

    public static GameObject CreatePrimitive(PrimitiveType type)
    {
        GameObject go = new GameObject(type.ToString());
        go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
        go.AddComponent<MeshRenderer>();
        switch (type)
        {
            case PrimitiveType.Cube:
                go.AddComponent<BoxCollider>();
                break;
            case PrimitiveType.Sphere:
                go.AddComponent<SphereCollider>();
                break;
            case PrimitiveType.Capsule:
            case PrimitiveType.Cylinder:
                go.AddComponent<CapsuleCollider>();
                break;
            case PrimitiveType.Quad:
                go.AddComponent<MeshCollider>();
                break;
        }
        return go;
    }
}

/// <summary>
/// Unity's enum also has Plane = 4. It is absent here, so CreatePrimitive cannot make a plane.
/// </summary>
public enum PrimitiveType
{
    Sphere = 0,
    Capsule = 1,
    Cylinder = 2,
    Cube = 3,
    Quad = 5,
}
