// Stand-in for the Unity player's frame loop (the engine cannot be had here): the one entry the start and the
// tests use to run frames. Messages are found by name on the script's type; exceptions are logged, the loop goes on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.InputSystem;

namespace UnityEngine;

public static class Engine
{
    public static float Step = 1f / 60f;

    public static int FrameCount { get; private set; }

    public static bool QuitRequested { get; internal set; }

    internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
    private static readonly List<Coroutine> coroutines = new List<Coroutine>();
    private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

    // Time; input; Start; Update; coroutines; LateUpdate; onBeforeRender; OnGUI; end-of-frame coroutines;
    // due destroys; input frame end.
    public static void Frame()
    {
        // Unlike Unity's player loop, no FixedUpdate or physics step is run, so scripts that rely
        // on FixedUpdate are never called there.
        FrameCount++;
        Time.Advance(Step);
        Guard(InputState.BeginFrame);
        RunStarts();
        Broadcast("Update");
        RunCoroutines(false);
        Broadcast("LateUpdate");
        Application.BeforeRender();
        List<MonoBehaviour> withOnGui = new List<MonoBehaviour>();
        foreach (MonoBehaviour mb in Behaviours.ToArray())
        {
            if (mb.EnableCalled && !mb.IsDestroyed && Find(mb.GetType(), "OnGUI") != null)
            {
                withOnGui.Add(mb);
            }
        }
        Guard(() => GUI.RunFrame(withOnGui));
        RunCoroutines(true);
        Guard(Object.RunPendingDestroys);
        Behaviours.RemoveAll(b => b.IsDestroyed);
        Guard(InputState.EndFrame);
    }

    public static void Frames(int n)
    {
        for (int i = 0; i < n; i++)
        {
            Frame();
        }
    }

    public static void Wait(float seconds) => Frames(FramesFor(seconds));

    // Frames until done() or the time is up; returns done().
    public static bool RunUntil(Func<bool> done, float maxSeconds)
    {
        int max = FramesFor(maxSeconds);
        for (int i = 0; i < max; i++)
        {
            if (done())
            {
                return true;
            }
            Frame();
        }
        return done();
    }

    private static int FramesFor(float seconds) => Math.Max(0, (int)Math.Ceiling(seconds / Step - 1e-4));

    internal static void LogException(Exception e)
    {
        Console.WriteLine("[Error  : Unity Log] " + e);
        Application.RaiseLog(e.GetType().Name + ": " + e.Message, e.StackTrace ?? "", LogType.Exception);
    }

    internal static void LogError(string message)
    {
        Console.WriteLine("[Error  : Unity Log] " + message);
        Application.RaiseLog(message, "", LogType.Error);
    }

    private static void Guard(Action step)
    {
        try
        {
            step();
        }
        catch (Exception e)
        {
            LogException(e);
        }
    }

    private static MethodInfo Find(Type type, string name)
    {
        if (messages.TryGetValue((type, name), out MethodInfo found))
        {
            return found;
        }
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        for (Type t = type; found == null && t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
        {
            found = t.GetMethod(name, flags, null, Type.EmptyTypes, null);
        }
        messages[(type, name)] = found;
        return found;
    }

    // Runs a message by name; false when the type has none. An exception inside goes to the log.
    internal static bool Invoke(Object target, string name, out object result)
    {
        result = null;
        MethodInfo m = Find(target.GetType(), name);
        if (m == null)
        {
            return false;
        }
        try
        {
            result = m.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null);
        }
        catch (Exception e)
        {
            LogException(e);
        }
        return true;
    }

    // Awake when the object first becomes live; OnEnable / OnDisable as it becomes live and enabled or stops.
    internal static void Refresh(MonoBehaviour mb)
    {
        if (mb.IsDestroyed || mb.Destroying)
        {
            return;
        }
        bool live = mb.gameObject.Live;
        if (live && !mb.Awoken)
        {
            mb.Awoken = true;
            mb.InvokeMessage("Awake");
            live = !mb.IsDestroyed && mb.gameObject.Live;
        }
        bool want = live && mb.enabledValue;
        if (want && !mb.EnableCalled)
        {
            mb.EnableCalled = true;
            mb.InvokeMessage("OnEnable");
        }
        else if (!want && mb.EnableCalled)
        {
            mb.EnableCalled = false;
            mb.InvokeMessage("OnDisable");
        }
        if (!live)
        {
            StopCoroutines(mb);
        }
    }

    private static void RunStarts()
    {
        for (int pass = 0; pass < 8; pass++)
        {
            bool any = false;
            foreach (MonoBehaviour mb in Behaviours.ToArray())
            {
                if (!mb.Started && mb.EnableCalled && !mb.IsDestroyed)
                {
                    mb.Started = true;
                    any = true;
                    if (Invoke(mb, "Start", out object result) && result is IEnumerator routine)
                    {
                        StartCoroutine(mb, routine);
                    }
                }
            }
            if (!any)
            {
                break;
            }
        }
    }

    private static void Broadcast(string name)
    {
        foreach (MonoBehaviour mb in Behaviours.ToArray())
        {
            if (mb.Started && mb.EnableCalled && !mb.IsDestroyed)
            {
                Invoke(mb, name, out _);
            }
        }
    }

    internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
    {
        if (routine == null)
        {
            return null;
        }
        if (!owner.gameObject.Live)
        {
            LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
            return null;
        }
        Coroutine c = new Coroutine(owner, routine);
        coroutines.Add(c);
        Advance(c, false);
        return c;
    }

    internal static void StopCoroutines(MonoBehaviour owner)
    {
        foreach (Coroutine c in coroutines)
        {
            if (ReferenceEquals(c.Owner, owner))
            {
                c.Done = true;
            }
        }
    }

    // Runs the innermost routine to its next yield; a yielded IEnumerator runs nested at once.
    private static void Advance(Coroutine c, bool atEnd)
    {
        while (!c.Done)
        {
            IEnumerator top = c.Stack.Peek();
            bool more;
            try
            {
                more = top.MoveNext();
            }
            catch (Exception e)
            {
                LogException(e);
                Finish(c, atEnd);
                return;
            }
            if (!more)
            {
                c.Stack.Pop();
                if (c.Stack.Count == 0)
                {
                    Finish(c, atEnd);
                }
                continue;
            }
            object y = top.Current;
            if (y is IEnumerator nested && !(y is CustomYieldInstruction))
            {
                c.Stack.Push(nested);
                continue;
            }
            c.Waiting = y;
            c.YieldFrame = FrameCount;
            c.YieldedAtEnd = atEnd;
            if (y is WaitForSeconds w)
            {
                c.ResumeAt = Time.time + w.Seconds;
            }
            return;
        }
    }

    // A routine that waited for this one goes on at once.
    private static void Finish(Coroutine c, bool atEnd)
    {
        c.Done = true;
        foreach (Coroutine waiter in coroutines.ToArray())
        {
            if (!waiter.Done && ReferenceEquals(waiter.Waiting, c))
            {
                waiter.Waiting = null;
                Advance(waiter, atEnd);
            }
        }
    }

    private static bool Ready(Coroutine c)
    {
        bool later = c.YieldFrame < FrameCount;
        switch (c.Waiting)
        {
            case WaitForEndOfFrame _:
                return false;
            case WaitForSeconds _:
                return later && Time.time >= c.ResumeAt;
            case CustomYieldInstruction custom:
                return later && !custom.keepWaiting;
            case AsyncOperation op:
                return later && op.isDone;
            case Coroutine other:
                return other.Done;
            default:
                return later;
        }
    }

    private static void RunCoroutines(bool atEnd)
    {
        foreach (Coroutine c in coroutines.ToArray())
        {
            if (c.Done)
            {
                continue;
            }
            if (c.Owner.IsDestroyed || !c.Owner.gameObject.Live)
            {
                c.Done = true;
                continue;
            }
            bool ready;
            try
            {
                ready = atEnd
                    ? c.Waiting is WaitForEndOfFrame && !(c.YieldFrame == FrameCount && c.YieldedAtEnd)
                    : Ready(c);
            }
            catch (Exception e)
            {
                LogException(e);
                c.Done = true;
                continue;
            }
            if (ready)
            {
                Advance(c, atEnd);
            }
        }
        coroutines.RemoveAll(c => c.Done);
    }
}
