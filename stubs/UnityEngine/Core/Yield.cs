// Stand-in for Unity's coroutine yield instructions (the engine cannot be had here): what a coroutine can wait
// for; Engine's frame loop decides when each one is over.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine;

public class YieldInstruction
{
}

public sealed class Coroutine : YieldInstruction
{
    internal readonly MonoBehaviour Owner;
    internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
    internal object Waiting;     // what the innermost routine yielded last
    internal int YieldFrame;     // the frame it yielded in
    internal bool YieldedAtEnd;  // yielded during the end-of-frame pass
    internal float ResumeAt;     // WaitForSeconds: scaled time to go on at
    internal bool Done;

    internal Coroutine(MonoBehaviour owner, IEnumerator routine)
    {
        Owner = owner;
        Stack.Push(routine);
    }
}

public sealed class WaitForSeconds : YieldInstruction
{
    internal readonly float Seconds;

    public WaitForSeconds(float seconds)
    {
        Seconds = seconds;
    }
}

public sealed class WaitForEndOfFrame : YieldInstruction
{
}

public abstract class CustomYieldInstruction : IEnumerator
{
    public abstract bool keepWaiting { get; }

    public object Current => null;

    public bool MoveNext() => keepWaiting;

    public void Reset()
    {
    }
}

// Counts unscaled time (from its creation), which advances with the frames like everything else here.
public class WaitForSecondsRealtime : CustomYieldInstruction
{
    private readonly float until;

    public WaitForSecondsRealtime(float time)
    {
        until = Time.realtimeSinceStartup + time;
    }

    public override bool keepWaiting => Time.realtimeSinceStartup < until;
}

public class AsyncOperation : YieldInstruction
{
    public bool isDone { get; internal set; }
}
