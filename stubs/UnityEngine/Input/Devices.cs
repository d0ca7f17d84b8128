// Stand-in for the Input System's devices Keyboard, Mouse, Pointer and InputDevice (the engine cannot be had
// here): one keyboard and one mouse whose keys, buttons and delta the start and the tests set.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem;

public class InputDevice
{
    // Every button of the device, latched and aged by InputState.
    internal readonly List<ButtonControl> buttons = new List<ButtonControl>();

    internal T Add<T>(T button) where T : ButtonControl
    {
        buttons.Add(button);
        return button;
    }
}

public class Pointer : InputDevice
{
    public Vector2Control delta { get; } = new Vector2Control();
}

public class Mouse : Pointer
{
    internal Mouse()
    {
        leftButton = Add(new ButtonControl());
        rightButton = Add(new ButtonControl());
    }

    public static Mouse current { get; } = new Mouse();

    public ButtonControl leftButton { get; }
    public ButtonControl rightButton { get; }

    // This frame's movement in pixels; cleared at the end of the frame.
    public void SetDelta(Vector2 delta)
    {
        this.delta.value = delta;
    }

    // 0 left, 1 right; read from the next frame on.
    public void SetButton(int button, bool down)
    {
        if (button == 0)
        {
            leftButton.down = down;
        }
        else if (button == 1)
        {
            rightButton.down = down;
        }
        else
        {
            throw new ArgumentOutOfRangeException(nameof(button), "0 (left) or 1 (right)");
        }
    }
}

public class Keyboard : InputDevice
{
    private readonly KeyControl[] keys;

    internal Keyboard()
    {
        keys = new KeyControl[Enum.GetValues<Key>().Length];
        for (int i = 0; i < keys.Length; i++)
        {
            keys[i] = Add(new KeyControl());
        }
    }

    public static Keyboard current { get; } = new Keyboard();

    public KeyControl this[Key key]
    {
        get { return keys[(int)key]; }
    }

    public KeyControl aKey => this[Key.A];
    public KeyControl dKey => this[Key.D];
    public KeyControl eKey => this[Key.E];
    public KeyControl fKey => this[Key.F];
    public KeyControl pKey => this[Key.P];
    public KeyControl rKey => this[Key.R];
    public KeyControl sKey => this[Key.S];
    public KeyControl wKey => this[Key.W];
    public KeyControl backspaceKey => this[Key.Backspace];
    public KeyControl deleteKey => this[Key.Delete];
    public KeyControl enterKey => this[Key.Enter];
    public KeyControl numpadEnterKey => this[Key.NumpadEnter];
    public KeyControl leftCtrlKey => this[Key.LeftCtrl];
    public KeyControl rightCtrlKey => this[Key.RightCtrl];

    // Holds or lets go of a key; read from the next frame on.
    public void Set(Key key, bool down)
    {
        this[key].down = down;
    }
}
