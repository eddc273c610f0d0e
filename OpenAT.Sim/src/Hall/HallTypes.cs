namespace OpenAT.Sim.Hall
{
    /// <summary>The hall's view of the flights: departure boards, gates and security.</summary>
    public interface IHallFlightLink
    {
        string FlightDisplayText(int index);
        int GateOwner(int gate);
        int SecurityFlags(int airline);
    }

    /// <summary>Tooltips of the departure boards.</summary>
    public interface IHallFlightTooltips
    {
        string FlightDisplayTooltip(int index);
    }

    /// <summary>A brick that clips the hall drawing at its X position.</summary>
    public struct ClipMarker
    {
        public int Type;
        public int X;
    }

    /// <summary>An area of the hall marked by two corner bricks, with its parameter.</summary>
    public struct AreaMarker
    {
        public int Par;
        public Pt P1, P2;
    }
}
