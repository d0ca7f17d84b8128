// Stand-in for Unity's Debug (the engine cannot be had here): an error goes to the console the way BepInEx shows
// Unity's log, and to Application.logMessageReceived.
namespace UnityEngine;

public static class Debug
{
    public static void LogError(object message) => Engine.LogError(message == null ? "Null" : message.ToString());
}
