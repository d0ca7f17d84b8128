// Stand-in for the Input System's controls (the engine cannot be had here). A button keeps the state set from
// outside, the state latched for this frame by InputState.BeginFrame, and last frame's state.
using UnityEngine.InputSystem;

namespace UnityEngine.InputSystem.Controls;

public abstract class AxisControl : InputControl<float>
{
}

public class ButtonControl : AxisControl
{
    internal bool down;
    private bool now;
    private bool last;

    public bool isPressed
    {
        get { return now; }
    }

    public bool wasPressedThisFrame
    {
        get { return now && !last; }
    }

    public override float ReadValue()
    {
        return now ? 1f : 0f;
    }

    internal void Latch()
    {
        now = down;
    }

    internal void EndFrame()
    {
        last = now;
    }
}

public class KeyControl : ButtonControl
{
}

public class Vector2Control : InputControl<Vector2>
{
    internal Vector2 value;

    public override Vector2 ReadValue()
    {
        return value;
    }
}
