using System;

namespace OpenAT.Formats;

/// <summary>
/// Raw mono signed 16-bit samples at 22050 Hz, little-endian.
/// </summary>
public static class RawSound
{
    public const int SampleRate = 22050;
    public const int Channels = 1;

    /// <summary>Raw sample data -> float PCM, -1..1.</summary>
    public static float[] ToFloat(byte[] data)
    {
        // An odd trailing byte is ignored.
        var pcm = new float[data.Length / 2];
        for (int i = 0; i < pcm.Length; i++)
            pcm[i] = BitConverter.ToInt16(data, i * 2) / 32768f;
        return pcm;
    }
}
