namespace OpenAT.Formats;

/// <summary>
/// One audio track described in a Smacker file header.
/// </summary>
public sealed class SmackerAudioTrack
{
    /// <summary>
    /// The setters are internal, so only code in this assembly fills in a track; callers only read
    /// it.
    /// </summary>
    public int Index { get; internal set; }
    public bool Present { get; internal set; }
    public bool Compressed { get; internal set; }
    public bool Unsupported { get; internal set; }
    public int Bits { get; internal set; }
    public int Channels { get; internal set; }
    public int SampleRate { get; internal set; }
    public int MaxChunkSize { get; internal set; }
}
