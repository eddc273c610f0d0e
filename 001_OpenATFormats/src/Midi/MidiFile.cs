using System;
using System.IO;

namespace OpenAT.Formats.Midi
{
    /// <summary>
    /// A standard MIDI file as read from disk. Only the raw bytes are kept for now; reading the
    /// tracks into events comes with the sequencer's own work.
    /// </summary>
    public sealed class MidiFile
    {
        public string SourcePath { get; private set; }
        public byte[] Data { get; private set; } = Array.Empty<byte>();

        public static MidiFile Load(string path)
            => new MidiFile { SourcePath = path, Data = File.ReadAllBytes(path) };
    }
}
