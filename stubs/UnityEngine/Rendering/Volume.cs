// Stand-in for Unity's HDRP volume framework (UnityEngine.Rendering; the engine cannot be had here, no rendering is
// done): volumes, profiles and components keep their settings; a parameter's Override sets its value and marks it.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Rendering;

/// <summary>
/// Unlike Unity's Volume, which registers itself with the volume manager when enabled so that its
/// profile is blended into the camera's settings, this stub only holds its fields.
/// </summary>
public class Volume : MonoBehaviour
{
    public bool isGlobal = true;
    public VolumeProfile sharedProfile;
    public float weight = 1f;
    public float priority { get; set; }
}

public sealed class VolumeProfile : ScriptableObject
{
    public List<VolumeComponent> components = new List<VolumeComponent>();

    // One component per type, as in Unity; with overrides every parameter starts overridden.
    public T Add<T>(bool overrides = false) where T : VolumeComponent
    {
        if (TryGet(out T _)) throw new InvalidOperationException("Component already exists in the volume");
        T component = CreateInstance<T>();
        if (overrides)
            foreach (VolumeParameter parameter in component.Parameters()) parameter.overrideState = true;
        components.Add(component);
        return component;
    }

    public bool TryGet<T>(out T component) where T : VolumeComponent
    {
        foreach (VolumeComponent candidate in components)
        {
            if (candidate != null && candidate.GetType() == typeof(T))
            {
                component = (T)candidate;
                return true;
            }
        }
        component = null;
        return false;
    }
}

public class VolumeComponent : ScriptableObject
{
    internal IEnumerable<VolumeParameter> Parameters()
    {
        foreach (FieldInfo field in GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            if (field.GetValue(this) is VolumeParameter parameter) yield return parameter;
    }
}

public abstract class VolumeParameter
{
    public bool overrideState { get; set; }
}

public class VolumeParameter<T> : VolumeParameter
{
    protected T m_Value;

    protected VolumeParameter(T value, bool overrideState)
    {
        m_Value = value;
        this.overrideState = overrideState;
    }

    public virtual T value
    {
        get => m_Value;
        set => m_Value = value;
    }

    public void Override(T x)
    {
        overrideState = true;
        value = x;
    }
}

public class BoolParameter : VolumeParameter<bool>
{
    public BoolParameter(bool value, bool overrideState = false) : base(value, overrideState) { }
}

public class IntParameter : VolumeParameter<int>
{
    public IntParameter(int value, bool overrideState = false) : base(value, overrideState) { }
}

public class FloatParameter : VolumeParameter<float>
{
    public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { }
}

public class ClampedFloatParameter : FloatParameter
{
    private readonly float min, max;

    public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState)
    {
        this.min = min;
        this.max = max;
    }

    public override float value
    {
        get => m_Value;
        set => m_Value = Mathf.Clamp(value, min, max);
    }
}

public class MinFloatParameter : FloatParameter
{
    private readonly float min;

    public MinFloatParameter(float value, float min, bool overrideState = false) : base(value, overrideState)
    {
        this.min = min;
    }

    public override float value
    {
        get => m_Value;
        set => m_Value = Mathf.Max(value, min);
    }
}

public enum IndexFormat
{
    UInt16 = 0,
    UInt32 = 1
}

/// <summary>
/// Unity's ShadowCastingMode also has TwoSided and ShadowsOnly; this stub has only Off and On.
/// </summary>
public enum ShadowCastingMode
{
    Off = 0,
    On = 1
}
