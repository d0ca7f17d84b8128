// Stand-in for Unity Netcode's FastBufferWriter and FastBufferReader (Netcode cannot be had here): byte
// buffers on the managed heap. Like Netcode's, the structs only point at their buffer, so copies of one
// (e.g. a `using` variable) share the position and contents.
using System;
using Unity.Collections;

namespace Unity.Netcode;

public struct FastBufferWriter : IDisposable
{
    private sealed class Buffer
    {
        public byte[] Bytes;
        public int Position;
        public int Length;
        public int MaxCapacity;
    }

    private readonly Buffer buffer;

    /// <summary>
    /// The allocator argument is ignored: the bytes live in a managed array, where Netcode
    /// allocates native memory with it.
    /// </summary>
    public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
    {
        buffer = new Buffer { Bytes = new byte[Math.Max(0, size)], MaxCapacity = Math.Max(size, maxSize) };
    }

    public int Length => buffer == null ? 0 : Math.Max(buffer.Length, buffer.Position);

    public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0)
    {
        if (buffer == null || buffer.Bytes == null)
        {
            throw new ObjectDisposedException(nameof(FastBufferWriter));
        }
        if (size < 0)
        {
            size = value.Length - offset;
        }
        int end = buffer.Position + size;
        if (end > buffer.Bytes.Length)
        {
            if (end > buffer.MaxCapacity)
            {
                throw new OverflowException("Writing past the end of the buffer");
            }
            Array.Resize(ref buffer.Bytes, Math.Min(buffer.MaxCapacity, Math.Max(end, buffer.Bytes.Length * 2)));
        }
        Array.Copy(value, offset, buffer.Bytes, buffer.Position, size);
        buffer.Position = end;
        buffer.Length = Math.Max(buffer.Length, end);
    }

    public byte[] ToArray()
    {
        byte[] copy = new byte[Length];
        if (buffer != null && buffer.Bytes != null)
        {
            Array.Copy(buffer.Bytes, copy, copy.Length);
        }
        return copy;
    }

    public void Dispose()
    {
        if (buffer != null)
        {
            buffer.Bytes = null;
            buffer.Position = buffer.Length = 0;
        }
    }
}

public struct FastBufferReader : IDisposable
{
    private sealed class Buffer
    {
        public byte[] Bytes;
        public int Position;
    }

    private readonly Buffer buffer;

    internal FastBufferReader(byte[] bytes)
    {
        buffer = new Buffer { Bytes = bytes ?? new byte[0] };
    }

    public int Length => buffer == null || buffer.Bytes == null ? 0 : buffer.Bytes.Length;
    public int Position => buffer == null ? 0 : buffer.Position;

    public void ReadBytesSafe(ref byte[] value, int size, int offset = 0)
    {
        if (size < 0 || Position + size > Length)
        {
            throw new OverflowException("Reading past the end of the buffer");
        }
        if (value == null)
        {
            value = new byte[offset + size];
        }
        Array.Copy(buffer.Bytes, buffer.Position, value, offset, size);
        buffer.Position += size;
    }

    public void Dispose()
    {
        if (buffer != null)
        {
            buffer.Bytes = null;
            buffer.Position = 0;
        }
    }
}
