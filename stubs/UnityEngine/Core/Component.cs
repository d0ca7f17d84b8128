// Stand-in for Unity's Component, Behaviour and MonoBehaviour (the engine cannot be had here): parts of a game
// object; behaviours can be switched on and off; scripts get their messages from Engine's frame loop.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine;

public class Component : Object
{
    internal GameObject go;

    public GameObject gameObject => go;

    public Transform transform => go?.transform;

    public T GetComponent<T>() => go.GetComponent<T>();

    // This object first, then its parents; only active objects.
    public T GetComponentInParent<T>()
    {
        for (Transform t = transform; t != null; t = t.parent)
        {
            if (t.gameObject.activeInHierarchy)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
        }
        return default;
    }

    public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);

    public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => go.CollectInChildren(includeInactive, result);

    // Called right after the component is attached (gameObject set), before Awake.
    internal virtual void OnAdded()
    {
    }

    // Called when the component is destroyed, also when its game object is.
    internal virtual void OnDestroyed()
    {
    }

    internal void Added()
    {
        try
        {
            OnAdded();
        }
        catch (Exception e)
        {
            Engine.LogException(e);
        }
    }

    // OnDestroy (scripts that woke), then the hook; then it is null.
    internal void DestroyComponent()
    {
        if (IsDestroyed || Destroying)
        {
            return;
        }
        Destroying = true;
        if (this is MonoBehaviour mb)
        {
            if (mb.Awoken)
            {
                mb.InvokeMessage("OnDestroy");
            }
            mb.EnableCalled = false;
            Engine.StopCoroutines(mb);
        }
        try
        {
            OnDestroyed();
        }
        catch (Exception e)
        {
            Engine.LogException(e);
        }
        if (!(this is Transform))
        {
            go.components.Remove(this);
        }
        Kill();
    }
}

public class Behaviour : Component
{
    internal bool enabledValue = true;

    public bool enabled
    {
        get => enabledValue;
        set
        {
            if (enabledValue == value)
            {
                return;
            }
            enabledValue = value;
            if (this is MonoBehaviour mb && !(go is null))
            {
                Engine.Refresh(mb);
            }
        }
    }

    public bool isActiveAndEnabled => enabledValue && !IsDestroyed && !(go is null) && go.activeInHierarchy;
}

public class MonoBehaviour : Behaviour
{
    internal bool Awoken;
    internal bool EnableCalled; // OnEnable ran and OnDisable has not: it gets Start, Update, LateUpdate, OnGUI
    internal bool Started;

    public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);

    // Runs the message by name (any visibility, no parameters); false when the type has none.
    internal bool InvokeMessage(string name) => Engine.Invoke(this, name, out _);
}
