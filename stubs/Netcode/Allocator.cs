// Stand-in for Unity.Collections' Allocator (Unity's native collections cannot be had here): only a tag;
// the stand-in buffers live on the managed heap.
namespace Unity.Collections;

public enum Allocator
{
    Temp = 2
}
