// Stand-in for Unity's ScriptableObject (the engine cannot be had here): a data object outside any scene;
// CreateInstance runs its Awake and OnEnable messages as the engine does.
namespace UnityEngine;

public class ScriptableObject : Object
{
    public static T CreateInstance<T>() where T : ScriptableObject
    {
        T made = (T)Create(typeof(T));
        Engine.Invoke(made, "Awake", out _);
        Engine.Invoke(made, "OnEnable", out _);
        return made;
    }
}
