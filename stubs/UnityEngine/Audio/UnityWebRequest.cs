// Stand-in for Unity's UnityWebRequest and its audio download handler (the engine cannot be had here): reads
// a local file (file:// URI or plain path) at once when sent and decodes it into an AudioClip: WAV by the
// reader below, OGG Vorbis with NVorbis, MP3 with NLayer. A missing file ends in ConnectionError, bad audio
// in DataProcessingError, each with an error text. Other schemes (no network here) end in ConnectionError.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine.Networking;

public class UnityWebRequest : IDisposable
{
    public enum Result
    {
        InProgress,
        Success,
        ConnectionError,
        DataProcessingError
    }

    public string url { get; }
    public DownloadHandler downloadHandler { get; private set; }
    public Result result { get; private set; } = Result.InProgress;
    public string error { get; private set; }

    internal UnityWebRequest(string url, DownloadHandler downloadHandler)
    {
        this.url = url;
        this.downloadHandler = downloadHandler;
    }

    /// <summary>
    /// Unlike Unity, where the request runs in the background and result stays InProgress until it
    /// ends, all reading and decoding happen inside this call, so result and error are final when
    /// it returns and the returned operation is already done.
    /// </summary>
    public UnityWebRequestAsyncOperation SendWebRequest()
    {
        byte[] bytes = null;
        string path = url;
        Uri uri;
        // An absolute URI with any scheme but file, http and https included, never fetches
        // anything here, unlike Unity, which would go over the network.
        if (Uri.TryCreate(url, UriKind.Absolute, out uri) && !uri.IsFile)
        {
            Finish(Result.ConnectionError, "Cannot connect to destination host");
        }
        else
        {
            path = uri != null ? uri.LocalPath : path;
            try
            {
                bytes = File.ReadAllBytes(path);
            }
            catch (Exception e)
            {
                Finish(Result.ConnectionError, "Cannot read " + path + ": " + e.Message);
            }
        }
        if (bytes != null)
        {
            string failure = downloadHandler == null ? null : downloadHandler.Receive(bytes, path);
            Finish(failure == null ? Result.Success : Result.DataProcessingError, failure);
        }
        return new UnityWebRequestAsyncOperation();
    }

    private void Finish(Result result, string error)
    {
        this.result = result;
        this.error = error;
    }

    public void Dispose()
    {
        downloadHandler = null;
    }
}

public class UnityWebRequestAsyncOperation : AsyncOperation
{
    internal UnityWebRequestAsyncOperation()
    {
        isDone = true;
    }
}

public static class UnityWebRequestMultimedia
{
    public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
    {
        return new UnityWebRequest(uri, new DownloadHandlerAudioClip(uri, audioType));
    }
}

public abstract class DownloadHandler
{
    // Takes the bytes read from path; gives an error text when they cannot be used, else null.
    internal abstract string Receive(byte[] bytes, string path);
}

public sealed class DownloadHandlerAudioClip : DownloadHandler
{
    private readonly AudioType type;

    public AudioClip audioClip { get; private set; }

    public DownloadHandlerAudioClip(string uri, AudioType audioType)
    {
        type = audioType;
    }

    public static AudioClip GetContent(UnityWebRequest www)
    {
        DownloadHandlerAudioClip handler = www.downloadHandler as DownloadHandlerAudioClip;
        return handler == null ? null : handler.audioClip;
    }

    internal override string Receive(byte[] bytes, string path)
    {
        AudioType kind = type == AudioType.UNKNOWN ? Sniff(bytes) : type;
        try
        {
            int channels, frequency;
            float[] samples = kind == AudioType.WAV ? Wav.Decode(bytes, out channels, out frequency)
                : kind == AudioType.OGGVORBIS ? Ogg(bytes, out channels, out frequency)
                : kind == AudioType.MPEG ? Mp3(bytes, out channels, out frequency)
                : throw new InvalidDataException("unknown audio type");
            if (samples.Length < channels || channels <= 0 || frequency <= 0)
            {
                throw new InvalidDataException("no audio data");
            }
            // Only whole frames (one sample per channel) are kept.
            Array.Resize(ref samples, samples.Length - samples.Length % channels);
            // The whole file is decoded into samples at once into a clip that is not streamed;
            // Unity's handler also has streamAudio and compressed settings, which have no
            // counterpart in this stub.
            AudioClip clip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), samples.Length / channels, channels, frequency, false);
            clip.SetData(samples, 0);
            audioClip = clip;
            return null;
        }
        catch (Exception e)
        {
            return "Unable to decode " + kind + " audio: " + e.Message;
        }
    }

    private static AudioType Sniff(byte[] bytes)
    {
        string head = bytes.Length >= 4 ? Encoding.ASCII.GetString(bytes, 0, 4) : "";
        return head == "RIFF" ? AudioType.WAV : head == "OggS" ? AudioType.OGGVORBIS : AudioType.MPEG;
    }

    private static float[] Ogg(byte[] bytes, out int channels, out int frequency)
    {
        using (NVorbis.VorbisReader reader = new NVorbis.VorbisReader(new MemoryStream(bytes), true))
        {
            channels = reader.Channels;
            frequency = reader.SampleRate;
            return ReadAll((buffer, count) => reader.ReadSamples(buffer, 0, count), channels);
        }
    }

    private static float[] Mp3(byte[] bytes, out int channels, out int frequency)
    {
        using (NLayer.MpegFile reader = new NLayer.MpegFile(new MemoryStream(bytes)))
        {
            channels = reader.Channels;
            frequency = reader.SampleRate;
            return ReadAll((buffer, count) => reader.ReadSamples(buffer, 0, count), channels);
        }
    }

    private static float[] ReadAll(Func<float[], int, int> read, int channels)
    {
        List<float> all = new List<float>();
        float[] buffer = new float[4096 * Math.Max(1, channels)];
        int got;
        while ((got = read(buffer, buffer.Length)) > 0)
        {
            all.AddRange(new ArraySegment<float>(buffer, 0, got));
        }
        return all.ToArray();
    }
}

// RIFF WAVE reader: PCM of 8, 16, 24 or 32 bits and 32-bit float, also in WAVE_FORMAT_EXTENSIBLE files.
internal static class Wav
{
    public static float[] Decode(byte[] bytes, out int channels, out int frequency)
    {
        BinaryReader reader = new BinaryReader(new MemoryStream(bytes));
        if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "RIFF")
        {
            throw new InvalidDataException("not a RIFF file");
        }
        reader.ReadInt32();
        if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "WAVE")
        {
            throw new InvalidDataException("not a WAVE file");
        }
        int format = 0, bits = 0;
        channels = frequency = 0;
        while (reader.BaseStream.Position + 8 <= bytes.Length)
        {
            string id = Encoding.ASCII.GetString(reader.ReadBytes(4));
            long size = reader.ReadUInt32();
            long start = reader.BaseStream.Position;
            if (id == "fmt ")
            {
                format = reader.ReadUInt16();
                channels = reader.ReadUInt16();
                frequency = reader.ReadInt32();
                reader.ReadInt32();
                reader.ReadUInt16();
                bits = reader.ReadUInt16();
                if (format == 0xFFFE && size >= 26)
                {
                    reader.ReadUInt16();
                    reader.ReadUInt16();
                    reader.ReadUInt32();
                    format = reader.ReadUInt16();
                }
            }
            else if (id == "data")
            {
                if (channels <= 0 || frequency <= 0)
                {
                    throw new InvalidDataException("data before the format chunk");
                }
                // Writers that stream may leave the size too big; only what is there is read.
                int length = (int)Math.Min(size, bytes.Length - start);
                return Samples(bytes, (int)start, length, format, bits);
            }
            // Chunks are padded to an even size.
            reader.BaseStream.Position = start + size + (size & 1);
        }
        throw new InvalidDataException("no data chunk");
    }

    private static float[] Samples(byte[] bytes, int start, int length, int format, int bits)
    {
        int width = bits / 8;
        if (!(format == 1 && (bits == 8 || bits == 16 || bits == 24 || bits == 32)) && !(format == 3 && bits == 32))
        {
            throw new InvalidDataException("unsupported format " + format + " with " + bits + " bits");
        }
        float[] samples = new float[length / width];
        for (int i = 0; i < samples.Length; i++)
        {
            int at = start + i * width;
            samples[i] = format == 3 ? BitConverter.ToSingle(bytes, at)
                : bits == 8 ? (bytes[at] - 128) / 128f
                : bits == 16 ? BitConverter.ToInt16(bytes, at) / 32768f
                : bits == 24 ? ((bytes[at] | bytes[at + 1] << 8 | bytes[at + 2] << 16) << 8 >> 8) / 8388608f
                : BitConverter.ToInt32(bytes, at) / 2147483648f;
        }
        return samples;
    }
}
