using OpenAT.Sim.Data;

namespace OpenAT.Sim.Save;

/// <summary>
/// What a save file tells of itself without being loaded: enough for a load page to list and
/// describe the slot.
/// </summary>
public sealed class SaveInfo
{
    /// <summary>The title it was saved under (the reason given to <see cref="SaveGame.Write"/>).</summary>
    public string Name = "";
    /// <summary>When it was written, local time.</summary>
    public DateTime Saved;
    /// <summary>The game day (<see cref="Core.GameClock.Date"/>) and time of day it was written at.</summary>
    public int Date, Time;
    /// <summary>The calendar date of that game day.</summary>
    public DateTime GameDate;
    public int Difficulty;
    public int LocalPlayer;
    /// <summary>The local player's name, airline and money.</summary>
    public string PlayerName = "", Airline = "";
    public long Money;
}

/// <summary>
/// Writes a world to a stream and reads it back. A save is the magic "OATS", a format byte, the
/// header (<see cref="SaveInfo"/>, length first) and then the world's object graph.
/// </summary>
public static class SaveGame
{
    private static readonly byte[] Magic = { (byte)'O', (byte)'A', (byte)'T', (byte)'S' };
    private const byte Format = 1;

    /// <summary>Writes the world's object graph; <paramref name="reason"/> says why it is saved
    /// and is the title the header carries.</summary>
    public static void Write(World w, Stream s, string reason)
    {
        var o = new ByteWriter();
        new GraphWriter(o, w).WriteRoot();

        var h = new ByteWriter();
        var p = w.Players[w.LocalPlayer];
        var now = DateTime.Now;
        h.Str(reason ?? "");
        h.Var(now.Ticks); h.Byte((byte)now.Kind);
        h.Var(w.Clock.Date); h.Var(w.Clock.Time);
        h.Var(w.Clock.CalendarDate.Ticks);
        h.Var(w.Difficulty); h.Var(w.LocalPlayer);
        h.Str(p?.Name ?? ""); h.Str(p?.Airline ?? ""); h.Var(p?.Money ?? 0);

        s.Write(Magic, 0, Magic.Length);
        s.WriteByte(Format);
        var len = new ByteWriter();
        len.Fixed32((uint)h.Length);
        s.Write(len.Buffer, 0, len.Length);
        s.Write(h.Buffer, 0, h.Length);
        s.Write(o.Buffer, 0, o.Length);
    }

    /// <summary>Reads only the header; the stream is left after it.</summary>
    public static SaveInfo ReadInfo(Stream s)
    {
        var fixedPart = ReadExactly(s, Magic.Length + 1 + 4);
        for (int i = 0; i < Magic.Length; i++)
            if (fixedPart[i] != Magic[i]) throw new SaveException("not a save file");
        if (fixedPart[Magic.Length] != Format) throw new SaveException("save format " + fixedPart[Magic.Length] + " is not known");
        uint n = new ByteReader(fixedPart, Magic.Length + 1, fixedPart.Length).Fixed32();
        if (n > 1 << 20) throw new SaveException("save header damaged");
        var buf = ReadExactly(s, (int)n);
        var r = new ByteReader(buf, 0, buf.Length);
        try
        {
            var info = new SaveInfo { Name = r.Str() };
            long saved = r.Var();
            info.Saved = new DateTime(saved, (DateTimeKind)r.Byte());
            info.Date = checked((int)r.Var());
            info.Time = checked((int)r.Var());
            info.GameDate = new DateTime(r.Var());
            info.Difficulty = checked((int)r.Var());
            info.LocalPlayer = checked((int)r.Var());
            info.PlayerName = r.Str();
            info.Airline = r.Str();
            info.Money = r.Var();
            // Fields added after these are skipped by the header's length.
            return info;
        }
        catch (Exception e) when (e is not SaveException) { throw new SaveException("save header damaged", e); }
    }

    /// <summary>Reads a save into a new world for <paramref name="data"/>.</summary>
    public static World Read(Stream s, GameData data)
    {
        ReadInfo(s);
        var ms = new MemoryStream();
        s.CopyTo(ms);
        var w = new World(data, data?.Mods?.CreateOptions());
        try
        {
            new GraphReader(new ByteReader(ms.GetBuffer(), 0, (int)ms.Length), w).ReadRoot();
        }
        catch (Exception e) when (e is not SaveException) { throw new SaveException("save file damaged: " + e.Message, e); }
        return w;
    }

    private static byte[] ReadExactly(Stream s, int n)
    {
        var b = new byte[n];
        int got = 0;
        while (got < n)
        {
            int k = s.Read(b, got, n - got);
            if (k <= 0) throw new SaveException("save file truncated");
            got += k;
        }
        return b;
    }
}
