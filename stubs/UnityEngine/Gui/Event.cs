// Stand-in for Unity's IMGUI Event and EventType (the engine cannot be had here): the event of the OnGUI pass
// that GUI.RunFrame is running. mousePosition is given in the coordinates the OnGUI code works in.
namespace UnityEngine;

public class Event
{
    private readonly Vector2 screenPosition;

    internal Event(EventType type, Vector2 screenPosition)
    {
        this.type = type;
        this.screenPosition = screenPosition;
    }

    public static Event current { get; internal set; }

    public EventType type { get; set; }

    // Unity maps the pointer through the inverse of GUI.matrix and the open scroll views.
    public Vector2 mousePosition
    {
        get { return GUI.ToLocal(screenPosition); }
    }

    // Marks the event as taken, so later controls and behaviours see EventType.Used.
    public void Use()
    {
        type = EventType.Used;
    }
}

public enum EventType
{
    MouseDown = 0,
    Repaint = 7,
    Layout = 8,
    Used = 12
}
