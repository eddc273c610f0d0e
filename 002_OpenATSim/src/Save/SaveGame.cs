using OpenAT.Sim.Data;

namespace OpenAT.Sim.Save;

/// <summary>Writes a world to a stream and reads it back.</summary>
public static class SaveGame
{
    /// <summary>Writes the world's object graph; <paramref name="reason"/> says why it is saved.</summary>
    public static void Write(World w, Stream s, string reason)
    {
        var o = new ByteWriter();
        new GraphWriter(o, w).WriteRoot();
        s.Write(o.Buffer, 0, o.Length);
    }

    public static World Read(Stream s, GameData data) =>
        throw new SaveException("reading a saved world is not available");
}
