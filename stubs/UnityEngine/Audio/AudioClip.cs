// Stand-in for Unity's AudioClip (the engine cannot be had here): keeps its samples, interleaved by channel,
// as floats in -1..1; nothing is played.
using System;

namespace UnityEngine;

public sealed class AudioClip : Object
{
    private float[] data;

    public int samples { get; private set; }
    public int channels { get; private set; }
    public int frequency { get; private set; }
    public float length => (float)samples / frequency;

    private AudioClip()
    {
    }

    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
    {
        if (lengthSamples <= 0 || channels <= 0 || frequency <= 0)
        {
            throw new ArgumentException("Length of created clip, channels and frequency must be larger than 0.");
        }
        AudioClip clip = new AudioClip();
        clip.name = name;
        clip.samples = lengthSamples;
        clip.channels = channels;
        clip.frequency = frequency;
        clip.data = new float[lengthSamples * channels];
        return clip;
    }

    // Writes from offsetSamples on; what runs past the end of the clip wraps round to its start.
    public bool SetData(float[] data, int offsetSamples)
    {
        if (data == null || offsetSamples < 0 || offsetSamples >= samples)
        {
            return false;
        }
        int start = offsetSamples * channels;
        for (int i = 0; i < data.Length; i++)
        {
            this.data[(start + i) % this.data.Length] = data[i];
        }
        return true;
    }

    // Reads from offsetSamples on, wrapping round like SetData.
    public bool GetData(float[] data, int offsetSamples)
    {
        if (data == null || offsetSamples < 0 || offsetSamples >= samples)
        {
            return false;
        }
        int start = offsetSamples * channels;
        for (int i = 0; i < data.Length; i++)
        {
            data[i] = this.data[(start + i) % this.data.Length];
        }
        return true;
    }
}
