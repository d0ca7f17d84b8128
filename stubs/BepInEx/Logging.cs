// Stand-in for BepInEx 5's log sources (the mod loader cannot be had here): each entry is one line on the
// console in BepInEx's console layout, "[Level  :    Source] text". It does not raise Unity's log callback.
using System;

namespace BepInEx.Logging;

public interface ILogSource { }

public class ManualLogSource : ILogSource
{
    public string SourceName { get; }

    public ManualLogSource(string sourceName)
    {
        SourceName = sourceName;
    }

    public void LogInfo(object data) => Write("Info", data);
    public void LogWarning(object data) => Write("Warning", data);
    public void LogError(object data) => Write("Error", data);

    private void Write(string level, object data)
    {
        // Console.Out is read on every call, so a start or test that redirects it sees every line.
        Console.Out.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}
