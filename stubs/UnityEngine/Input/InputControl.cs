// Stand-in for the Input System's InputControl and InputControl<T> (the engine cannot be had here): a control
// of a device whose value the stand-in devices hold.
namespace UnityEngine.InputSystem;

public abstract class InputControl
{
}

public abstract class InputControl<TValue> : InputControl
{
    public abstract TValue ReadValue();
}
