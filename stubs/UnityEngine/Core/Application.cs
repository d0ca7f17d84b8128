// Stand-in for Unity's Application, Time, Screen and Cursor (the engine cannot be had here): time advances by a
// fixed step per frame (real time too, so waits cost no wall-clock time); the screen is 1920x1080 and focused.
using System;

namespace UnityEngine;

public enum LogType
{
    /// <summary>
    /// Unity also has Warning (2) and Log (3), which are absent here, so messages of those kinds
    /// never reach logMessageReceived.
    /// </summary>
    Error = 0,
    Assert = 1,
    Exception = 4,
}

public static class Application
{
    public delegate void LogCallback(string condition, string stackTrace, LogType type);

    public static event LogCallback logMessageReceived;

    public static event Action onBeforeRender;

    /// <summary>
    /// Always true here, where Unity reports whether the player window actually has focus.
    /// </summary>
    public static bool isFocused => true;

    public static string persistentDataPath { get; internal set; } = "";

    /// <summary>
    /// Only sets a flag for whatever runs the frames, where Unity shuts the player down.
    /// </summary>
    public static void Quit() => Engine.QuitRequested = true;

    internal static void RaiseLog(string condition, string stackTrace, LogType type)
    {
        LogCallback handlers = logMessageReceived;
        if (handlers == null)
        {
            return;
        }
        foreach (LogCallback h in handlers.GetInvocationList())
        {
            try
            {
                h(condition, stackTrace, type);
            }
            catch (Exception e)
            {
                Console.WriteLine("[Error  : Unity Log] " + e);
            }
        }
    }

    internal static void BeforeRender()
    {
        Action handlers = onBeforeRender;
        if (handlers == null)
        {
            return;
        }
        foreach (Action h in handlers.GetInvocationList())
        {
            try
            {
                h();
            }
            catch (Exception e)
            {
                Engine.LogException(e);
            }
        }
    }
}

public static class Time
{
    private static double scaled;
    private static double unscaled;
    private static float scale = 1f;

    public static float deltaTime { get; private set; }

    public static float unscaledDeltaTime { get; private set; }

    public static float smoothDeltaTime { get; private set; }

    public static float time => (float)scaled;

    public static float unscaledTime => (float)unscaled;

    public static float realtimeSinceStartup => (float)unscaled;

    public static float timeScale
    {
        get => scale;
        set => scale = Math.Max(0f, value);
    }

    internal static void Advance(float step)
    {
        unscaledDeltaTime = step;
        deltaTime = step * scale;
        smoothDeltaTime = Engine.FrameCount <= 1 ? deltaTime : smoothDeltaTime + (deltaTime - smoothDeltaTime) * 0.2f;
        unscaled += step;
        scaled += deltaTime;
    }
}

public static class Screen
{
    public static int width => 1920;

    public static int height => 1080;
}

public enum CursorLockMode
{
    /// <summary>
    /// Unity also has Confined (2), which is absent here.
    /// </summary>
    None = 0,
    Locked = 1,
}

public static class Cursor
{
    public static CursorLockMode lockState { get; set; }

    public static bool visible { get; set; } = true;
}
