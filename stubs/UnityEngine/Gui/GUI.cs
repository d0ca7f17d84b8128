// Stand-in for Unity's immediate-mode GUI (GUI, GUIUtility), written because the engine cannot be had here.
// Nothing is rasterised: Label and Button texts of the Repaint pass are kept as (screen rect, text) in Drawn,
// Button answers clicks queued with QueueClick, and GUI.matrix and scroll views place everything as Unity would; a
// scroll view's scrollbar pages on a click in its track.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public static class GUI
{
    private static readonly List<Vector2> clicks = new List<Vector2>();
    private static readonly List<(Rect rect, Vector2 offset)> clips = new List<(Rect rect, Vector2 offset)>();
    private static List<(Rect rect, string text)> drawing;
    private static Dictionary<MonoBehaviour, int> depths = new Dictionary<MonoBehaviour, int>(ReferenceEqualityComparer.Instance);
    private static GUISkin defaultSkin;
    // Where the pointer was last seen, in screen pixels (y down); nowhere until the first click.
    private static Vector2 pointer = new Vector2(-1f, -1f);
    private const float ScrollbarWidth = 15f;

    public static Color color { get; set; } = Color.white;
    public static int depth { get; set; }
    public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

    public static GUISkin skin
    {
        get
        {
            if (defaultSkin == null)
            {
                defaultSkin = ScriptableObject.CreateInstance<GUISkin>();
            }
            return defaultSkin;
        }
    }

    // What Label and Button drew in the last completed Repaint pass, in screen pixels.
    public static IReadOnlyList<(Rect rect, string text)> Drawn { get; private set; } = new (Rect rect, string text)[0];

    // A left click at screen pixel (x, y), y down from the top, handled in the next frame's OnGUI.
    public static void QueueClick(float x, float y)
    {
        clicks.Add(new Vector2(x, y));
    }

    internal static void RunFrame(List<MonoBehaviour> withOnGui)
    {
        Pass(withOnGui, EventType.Layout, false);
        Vector2[] queued = clicks.ToArray();
        clicks.Clear();
        foreach (Vector2 click in queued)
        {
            pointer = click;
            Pass(withOnGui, EventType.MouseDown, true);
        }
        drawing = new List<(Rect rect, string text)>();
        Pass(withOnGui, EventType.Repaint, false);
        Drawn = drawing.AsReadOnly();
        drawing = null;
        Dictionary<MonoBehaviour, int> kept = new Dictionary<MonoBehaviour, int>(ReferenceEqualityComparer.Instance);
        foreach (MonoBehaviour mb in withOnGui)
        {
            if (depths.TryGetValue(mb, out int d))
            {
                kept[mb] = d;
            }
        }
        depths = kept;
    }

    // One event for all behaviours, so a used click is seen as Used by the rest. Lower depth is in front:
    // it gets input first and is painted last. Depths are those the behaviours set in the last Repaint.
    private static void Pass(List<MonoBehaviour> behaviours, EventType type, bool frontFirst)
    {
        Event.current = new Event(type, pointer);
        IEnumerable<MonoBehaviour> order = frontFirst
            ? behaviours.OrderBy(DepthOf)
            : behaviours.OrderByDescending(DepthOf);
        foreach (MonoBehaviour mb in order.ToList())
        {
            matrix = Matrix4x4.identity;
            color = Color.white;
            depth = 0;
            clips.Clear();
            mb.InvokeMessage("OnGUI");
            if (type == EventType.Repaint)
            {
                depths[mb] = depth;
            }
        }
        matrix = Matrix4x4.identity;
        color = Color.white;
        depth = 0;
        clips.Clear();
    }

    private static int DepthOf(MonoBehaviour mb)
    {
        return depths.TryGetValue(mb, out int d) ? d : 0;
    }

    public static void Label(Rect position, string text, GUIStyle style)
    {
        Draw(position, text);
    }

    public static bool Button(Rect position, string text, GUIStyle style)
    {
        Event e = Event.current;
        if (e != null && e.type == EventType.MouseDown && position.Contains(e.mousePosition) && InClip(e.mousePosition))
        {
            e.Use();
            return true;
        }
        Draw(position, text);
        return false;
    }

    public static void DrawTexture(Rect position, Texture image)
    {
        // Nothing is rendered; a texture leaves no trace beyond the call.
    }

    // Content taller than the view gets a vertical scrollbar on the view's right edge; a click in its track moves
    // the view one page towards the click.
    public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
    {
        Event e = Event.current;
        float overflow = viewRect.height - position.height;
        if (overflow > 0f && e != null && e.type == EventType.MouseDown)
        {
            Vector2 p = e.mousePosition;
            float thumb = position.height * position.height / viewRect.height;
            float thumbY = position.y + Mathf.Clamp01(scrollPosition.y / overflow) * (position.height - thumb);
            if (p.x >= position.xMax - ScrollbarWidth && p.x < position.xMax && p.y >= position.y && p.y < position.yMax && InClip(p))
            {
                float page = p.y < thumbY ? -position.height : p.y >= thumbY + thumb ? position.height : 0f;
                scrollPosition.y = Mathf.Clamp(scrollPosition.y + page, 0f, overflow);
                e.Use();
            }
        }
        Vector2 parent = Offset;
        Rect area = new Rect(position.x + parent.x, position.y + parent.y, position.width, position.height);
        if (clips.Count > 0)
        {
            area = Intersect(area, clips[clips.Count - 1].rect);
        }
        Vector2 offset = new Vector2(parent.x + position.x - scrollPosition.x, parent.y + position.y - scrollPosition.y);
        clips.Add((area, offset));
        return scrollPosition;
    }

    public static void EndScrollView()
    {
        if (clips.Count > 0)
        {
            clips.RemoveAt(clips.Count - 1);
        }
    }

    // The shift that scroll views add before the matrix is applied.
    internal static Vector2 Offset
    {
        get { return clips.Count > 0 ? clips[clips.Count - 1].offset : new Vector2(0f, 0f); }
    }

    // Screen pixel to the coordinates OnGUI code works in: inverse matrix, then the scroll shift.
    internal static Vector2 ToLocal(Vector2 screen)
    {
        Vector3 p = matrix.inverse.MultiplyPoint3x4(new Vector3(screen.x, screen.y, 0f));
        Vector2 offset = Offset;
        return new Vector2(p.x - offset.x, p.y - offset.y);
    }

    private static bool InClip(Vector2 local)
    {
        if (clips.Count == 0)
        {
            return true;
        }
        Vector2 offset = Offset;
        return clips[clips.Count - 1].rect.Contains(new Vector2(local.x + offset.x, local.y + offset.y));
    }

    private static void Draw(Rect position, string text)
    {
        if (drawing == null || Event.current == null || Event.current.type != EventType.Repaint || string.IsNullOrEmpty(text))
        {
            return;
        }
        Vector2 offset = Offset;
        Rect shifted = new Rect(position.x + offset.x, position.y + offset.y, position.width, position.height);
        if (clips.Count > 0 && Intersect(shifted, clips[clips.Count - 1].rect).width <= 0f)
        {
            return;
        }
        float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
        for (int i = 0; i < 4; i++)
        {
            float x = i % 2 == 0 ? shifted.x : shifted.x + shifted.width;
            float y = i < 2 ? shifted.y : shifted.y + shifted.height;
            Vector3 p = matrix.MultiplyPoint3x4(new Vector3(x, y, 0f));
            minX = Mathf.Min(minX, p.x);
            minY = Mathf.Min(minY, p.y);
            maxX = Mathf.Max(maxX, p.x);
            maxY = Mathf.Max(maxY, p.y);
        }
        drawing.Add((new Rect(minX, minY, maxX - minX, maxY - minY), text));
    }

    // Empty (zero width) when the two do not overlap.
    private static Rect Intersect(Rect a, Rect b)
    {
        float x = Mathf.Max(a.x, b.x), y = Mathf.Max(a.y, b.y);
        float w = Mathf.Min(a.x + a.width, b.x + b.width) - x;
        float h = Mathf.Min(a.y + a.height, b.y + b.height) - y;
        return w > 0f && h > 0f ? new Rect(x, y, w, h) : new Rect(x, y, 0f, 0f);
    }
}

public static class GUIUtility
{
    // Turns everything drawn afterwards by angle degrees (clockwise on screen) around the pivot: the turn is
    // put in front of the present matrix, so it happens in screen space (the pivot shifted by any scroll view).
    public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
    {
        Vector2 offset = GUI.Offset;
        Vector3 p = new Vector3(pivotPoint.x + offset.x, pivotPoint.y + offset.y, 0f);
        Matrix4x4 turn = Matrix4x4.TRS(p, Quaternion.Euler(0f, 0f, angle), Vector3.one)
            * Matrix4x4.TRS(-p, Quaternion.identity, Vector3.one);
        GUI.matrix = turn * GUI.matrix;
    }
}
