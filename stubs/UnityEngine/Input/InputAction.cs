// Stand-in for the Input System's InputAction, InputActionAsset and PlayerInput, and its per-frame state update
// InputState (the engine cannot be had here). Actions read the stand-in Keyboard and Mouse directly: no binding
// syntax, no action maps; a button action's performed fires on the frame its button goes down.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem;

public class InputAction
{
    private readonly Func<object> read;
    // The button of a button action; null for a value action.
    internal readonly ButtonControl button;

    internal InputAction(string name, Func<object> read, ButtonControl button)
    {
        this.name = name;
        this.read = read;
        this.button = button;
    }

    public string name { get; }
    public bool enabled { get; internal set; } = true;

    public event Action<CallbackContext> performed;

    // Vector2 for Look and Move, float 1 or 0 for buttons; another type throws as the package does.
    public TValue ReadValue<TValue>()
    {
        object value = read();
        if (value is TValue result)
        {
            return result;
        }
        throw new InvalidOperationException("Cannot read value of type '" + typeof(TValue).Name + "' from action '" + name
            + "' (its value is " + value.GetType().Name + ")");
    }

    internal void Perform()
    {
        Action<CallbackContext> handlers = performed;
        if (handlers == null)
        {
            return;
        }
        // Like the package, a throwing callback is logged and the others still run.
        foreach (Action<CallbackContext> handler in handlers.GetInvocationList())
        {
            try
            {
                handler(new CallbackContext(this));
            }
            catch (Exception e)
            {
                Engine.LogException(e);
            }
        }
    }

    public struct CallbackContext
    {
        internal CallbackContext(InputAction action)
        {
            this.action = action;
        }

        public InputAction action { get; }
    }
}

public class InputActionAsset : ScriptableObject
{
    internal readonly List<InputAction> actions = new List<InputAction>();

    // By name, ignoring case; "Map/Action" is matched by its action part.
    public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
    {
        string wanted = actionNameOrId ?? "";
        int slash = wanted.LastIndexOf('/');
        if (slash >= 0)
        {
            wanted = wanted.Substring(slash + 1);
        }
        foreach (InputAction action in actions)
        {
            if (string.Equals(action.name, wanted, StringComparison.OrdinalIgnoreCase))
            {
                return action;
            }
        }
        if (throwIfNotFound)
        {
            throw new ArgumentException("No action '" + actionNameOrId + "' in asset '" + name + "'", nameof(actionNameOrId));
        }
        return null;
    }

    // The player's actions as the game binds them to keyboard and mouse.
    internal static InputActionAsset CreateDefault()
    {
        InputActionAsset asset = ScriptableObject.CreateInstance<InputActionAsset>();
        asset.name = "PlayerActions";
        Keyboard kb = Keyboard.current;
        Mouse mouse = Mouse.current;
        asset.actions.Add(new InputAction("Look", () => mouse.delta.ReadValue(), null));
        asset.actions.Add(new InputAction("Move", () => Move(kb), null));
        asset.Button("Jump", kb[Key.Space]);
        asset.Button("Crouch", kb[Key.C]);
        asset.Button("Interact", kb[Key.E]);
        asset.Button("ActivateItem", mouse.leftButton);
        asset.Button("Emote1", kb[Key.Digit1]);
        asset.Button("Emote2", kb[Key.Digit2]);
        InputState.assets.Add(asset);
        return asset;
    }

    private void Button(string actionName, ButtonControl control)
    {
        actions.Add(new InputAction(actionName, () => control.ReadValue(), control));
    }

    // A W/A/S/D composite: each axis -1, 0 or 1, normalised when both are held.
    private static object Move(Keyboard kb)
    {
        Vector2 v = new Vector2(kb[Key.D].ReadValue() - kb[Key.A].ReadValue(), kb[Key.W].ReadValue() - kb[Key.S].ReadValue());
        return v.sqrMagnitude > 1f ? v.normalized : v;
    }
}

public class PlayerInput : MonoBehaviour
{
    public InputActionAsset actions { get; internal set; }
}

internal static class InputState
{
    // Assets made by CreateDefault; a destroyed one is dropped.
    internal static readonly List<InputActionAsset> assets = new List<InputActionAsset>();

    private static IEnumerable<InputDevice> Devices()
    {
        yield return Keyboard.current;
        yield return Mouse.current;
    }

    // Takes the states set for this frame, then fires performed for enabled button actions whose button went down.
    internal static void BeginFrame()
    {
        foreach (InputDevice device in Devices())
        {
            foreach (ButtonControl b in device.buttons)
            {
                b.Latch();
            }
        }
        assets.RemoveAll(a => a == null);
        foreach (InputActionAsset asset in assets.ToArray())
        {
            foreach (InputAction action in asset.actions.ToArray())
            {
                if (action.button != null && action.enabled && action.button.wasPressedThisFrame && asset != null)
                {
                    action.Perform();
                }
            }
        }
    }

    // Clears the mouse delta and makes this frame's states last frame's.
    internal static void EndFrame()
    {
        Mouse.current.delta.value = new Vector2(0f, 0f);
        foreach (InputDevice device in Devices())
        {
            foreach (ButtonControl b in device.buttons)
            {
                b.EndFrame();
            }
        }
    }
}
