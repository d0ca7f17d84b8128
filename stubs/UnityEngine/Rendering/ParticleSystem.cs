// Stand-in for Unity's ParticleSystem and its modules (the engine cannot be had here; no particles are simulated or
// drawn): the system keeps its settings and whether it emits. Each module is a struct holding its system, so setting
// a module property writes through to the system, as in Unity. Settings are plain fields, so Instantiate copies them.
namespace UnityEngine;

public sealed class ParticleSystem : Component
{
    private bool emitting;
    private bool playOnAwake = true;
    private float gravity, lifetime = 5f, size = 1f, speed = 5f;
    private ParticleSystemScalingMode scaling = ParticleSystemScalingMode.Local;
    private ParticleSystemSimulationSpace space = ParticleSystemSimulationSpace.Local;
    private ParticleSystemStopAction stopAction = ParticleSystemStopAction.None;
    private bool velocityOn, forceOn, limitOn, noiseOn;
    private float velocityX, velocityY, velocityZ, radial, orbitalX, orbitalY, orbitalZ;
    private float forceX, forceY, forceZ, limit = 1f, noiseStrength = 1f;

    public bool isEmitting => emitting;
    public MainModule main => new MainModule(this);
    public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
    public ForceOverLifetimeModule forceOverLifetime => new ForceOverLifetimeModule(this);
    public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);
    public NoiseModule noise => new NoiseModule(this);

    // Play on awake: a system added to an active object starts emitting at once.
    internal override void OnAdded()
    {
        if (playOnAwake && gameObject.activeInHierarchy) emitting = true;
    }

    public void Play(bool withChildren = true) => SetEmitting(withChildren, true);

    // With no particles kept, stopping and stopping-and-clearing both just end the emission.
    public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting) =>
        SetEmitting(withChildren, false);

    private void SetEmitting(bool withChildren, bool on)
    {
        emitting = on;
        if (withChildren)
            foreach (ParticleSystem child in GetComponentsInChildren<ParticleSystem>(false)) child.emitting = on;
    }

    public struct MainModule
    {
        private readonly ParticleSystem s;
        internal MainModule(ParticleSystem system) { s = system; }
        public float gravityModifierMultiplier { get => s.gravity; set => s.gravity = value; }
        public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
        public ParticleSystemScalingMode scalingMode { get => s.scaling; set => s.scaling = value; }
        public ParticleSystemSimulationSpace simulationSpace { get => s.space; set => s.space = value; }
        public float startLifetimeMultiplier { get => s.lifetime; set => s.lifetime = value; }
        public float startSizeMultiplier { get => s.size; set => s.size = value; }
        public float startSpeedMultiplier { get => s.speed; set => s.speed = value; }
        public ParticleSystemStopAction stopAction { get => s.stopAction; set => s.stopAction = value; }
    }

    public struct VelocityOverLifetimeModule
    {
        private readonly ParticleSystem s;
        internal VelocityOverLifetimeModule(ParticleSystem system) { s = system; }
        public bool enabled { get => s.velocityOn; set => s.velocityOn = value; }
        public float xMultiplier { get => s.velocityX; set => s.velocityX = value; }
        public float yMultiplier { get => s.velocityY; set => s.velocityY = value; }
        public float zMultiplier { get => s.velocityZ; set => s.velocityZ = value; }
        public float radialMultiplier { get => s.radial; set => s.radial = value; }
        public float orbitalXMultiplier { get => s.orbitalX; set => s.orbitalX = value; }
        public float orbitalYMultiplier { get => s.orbitalY; set => s.orbitalY = value; }
        public float orbitalZMultiplier { get => s.orbitalZ; set => s.orbitalZ = value; }
    }

    public struct ForceOverLifetimeModule
    {
        private readonly ParticleSystem s;
        internal ForceOverLifetimeModule(ParticleSystem system) { s = system; }
        public bool enabled { get => s.forceOn; set => s.forceOn = value; }
        public float xMultiplier { get => s.forceX; set => s.forceX = value; }
        public float yMultiplier { get => s.forceY; set => s.forceY = value; }
        public float zMultiplier { get => s.forceZ; set => s.forceZ = value; }
    }

    public struct LimitVelocityOverLifetimeModule
    {
        private readonly ParticleSystem s;
        internal LimitVelocityOverLifetimeModule(ParticleSystem system) { s = system; }
        public bool enabled { get => s.limitOn; set => s.limitOn = value; }
        public float limitMultiplier { get => s.limit; set => s.limit = value; }
    }

    public struct NoiseModule
    {
        private readonly ParticleSystem s;
        internal NoiseModule(ParticleSystem system) { s = system; }
        public bool enabled { get => s.noiseOn; set => s.noiseOn = value; }
        public float strengthMultiplier { get => s.noiseStrength; set => s.noiseStrength = value; }
    }
}

public enum ParticleSystemScalingMode
{
    Hierarchy = 0,
    /// <summary>
    /// Unity's ParticleSystemScalingMode also has Shape = 2, which this stub lacks.
    /// </summary>
    Local = 1
}

public enum ParticleSystemSimulationSpace
{
    Local = 0,
    /// <summary>
    /// Unity's ParticleSystemSimulationSpace also has Custom = 2, which this stub lacks.
    /// </summary>
    World = 1
}

public enum ParticleSystemStopAction
{
    /// <summary>
    /// Unity's ParticleSystemStopAction also has Disable, Destroy and Callback. Here only None
    /// exists, so the stopAction setting never acts when a system stops.
    /// </summary>
    None = 0
}

public enum ParticleSystemStopBehavior
{
    StopEmittingAndClear = 0,
    StopEmitting = 1
}
