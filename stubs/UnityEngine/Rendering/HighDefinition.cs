// Stand-in for Unity HDRP's volume components (UnityEngine.Rendering.HighDefinition; the engine cannot be had here, no
// rendering is done): fog, sky and cloud settings as parameters with HDRP's default values.
namespace UnityEngine.Rendering.HighDefinition;

public class Fog : VolumeComponent
{
    public FloatParameter maxFogDistance = new FloatParameter(5000f);
    public MinFloatParameter meanFreePath = new MinFloatParameter(400f, 1f);
}

public abstract class SkySettings : VolumeComponent
{
    public ClampedFloatParameter rotation = new ClampedFloatParameter(0f, 0f, 360f);
}

public class HDRISky : SkySettings { }

public sealed class VisualEnvironment : VolumeComponent
{
    public IntParameter skyType = new IntParameter(0);
    public IntParameter cloudType = new IntParameter(0);
}

public sealed class VolumetricClouds : VolumeComponent
{
    public BoolParameter enable = new BoolParameter(false);
}

public enum SkyType
{
    HDRI = 1
}

public enum CloudType
{
    None = 0
}
