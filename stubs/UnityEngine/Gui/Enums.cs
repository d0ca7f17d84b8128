// Stand-in for Unity's text enums TextAnchor, TextClipping and FontStyle (the engine cannot be had here).
namespace UnityEngine;

public enum TextAnchor
{
    UpperLeft,
    UpperCenter,
    UpperRight,
    MiddleLeft,
    MiddleCenter,
    LowerLeft,
    LowerCenter
}

public enum TextClipping
{
    Overflow,
    Clip
}

public enum FontStyle
{
    Normal,
    Bold
}
