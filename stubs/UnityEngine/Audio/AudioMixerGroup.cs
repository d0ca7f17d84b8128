// Stand-in for Unity's AudioMixerGroup (the engine's audio mixer cannot be had here): a plain object a
// source can be routed to; nothing is mixed.
namespace UnityEngine.Audio;

public class AudioMixerGroup : Object
{
    internal AudioMixerGroup()
    {
    }
}
