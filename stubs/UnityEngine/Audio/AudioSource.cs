// Stand-in for Unity's AudioSource and its curve and enum types (the engine cannot be had here): keeps its
// settings; Play/Stop give isPlaying (a clip that does not loop ends after its length at the source's pitch,
// in unscaled time); PlayOneShot is noted in OneShots. No sound is made.
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine;

public enum AudioRolloffMode
{
    Logarithmic
}

public enum AudioSourceCurveType
{
    CustomRolloff
}

public enum AudioType
{
    UNKNOWN,
    MPEG,
    OGGVORBIS,
    WAV
}

public class AnimationCurve
{
}

public sealed class AudioSource : Behaviour
{
    private float volumeValue = 1f, pitchValue = 1f, blend, doppler = 1f;
    private bool playing;
    private float started;
    private readonly Dictionary<AudioSourceCurveType, AnimationCurve> curves = new Dictionary<AudioSourceCurveType, AnimationCurve>();

    // Every PlayOneShot, in order: the clip and its volume scale.
    internal readonly List<(AudioClip clip, float volumeScale)> OneShots = new List<(AudioClip clip, float volumeScale)>();

    public AudioClip clip { get; set; }
    public bool loop { get; set; }
    public bool playOnAwake { get; set; } = true;
    public float minDistance { get; set; } = 1f;
    public float maxDistance { get; set; } = 500f;
    public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
    public AudioMixerGroup outputAudioMixerGroup { get; set; }
    public float volume { get => volumeValue; set => volumeValue = Mathf.Clamp01(value); }
    public float pitch { get => pitchValue; set => pitchValue = Mathf.Clamp(value, -3f, 3f); }
    public float spatialBlend { get => blend; set => blend = Mathf.Clamp01(value); }
    public float dopplerLevel { get => doppler; set => doppler = Mathf.Clamp(value, 0f, 5f); }

    public bool isPlaying => playing && clip != null && isActiveAndEnabled
        && (loop || (Time.unscaledTime - started) * Mathf.Abs(pitchValue) < clip.length);

    private void OnEnable()
    {
        if (playOnAwake && clip != null)
        {
            Play();
        }
    }

    public void Play()
    {
        playing = true;
        started = Time.unscaledTime;
    }

    public void Stop()
    {
        playing = false;
    }

    public void PlayOneShot(AudioClip clip, float volumeScale)
    {
        if (clip != null)
        {
            OneShots.Add((clip, volumeScale));
        }
    }

    public AnimationCurve GetCustomCurve(AudioSourceCurveType type)
    {
        AnimationCurve curve;
        if (!curves.TryGetValue(type, out curve))
        {
            curves[type] = curve = new AnimationCurve();
        }
        return curve;
    }

    public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve)
    {
        curves[type] = curve;
    }
}
