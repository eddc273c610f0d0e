/*
 * Defines the hall's event types. They are plain records carrying player, room and airline
 * numbers, and two of them override ToString so they read well in logs.
 */
using OpenAT.Sim.Core;

namespace OpenAT.Sim.Hall
{
    public sealed class HallLandingAnnouncement : ISimEvent
    {
        public readonly int Airline, FromCity;
        public HallLandingAnnouncement(int airline, int fromCity) { Airline = airline; FromCity = fromCity; }
    }

    public sealed class RoomRequested : ISimEvent
    {
        public readonly int Player, Room;
        public RoomRequested(int player, int room) { Player = player; Room = room; }

        public override string ToString() => $"RoomRequested(p{Player}, {Room})";
    }

    /// <summary>Telefon/ Cola-Automat/ Flugmonitor/ Falsch-Ausgang request.</summary>
    public sealed class HallRequest : ISimEvent
    {
        /// <summary>
        /// Request kinds are numbered from 1, and HallRequest.Kind holds one of them.
        /// </summary>
        public const int CallItADay = 1, Phone = 2, FlightMonitor = 3, ColaMachine = 4,
                         WrongRoom = 5, WrongRoomOut = 6, ThrownOut = 7, Forbidden = 8,
                         ThrownOutBoard = 9, Closed = 10, Toilet = 11, TalkToPlayer = 12,
                         StayedTooLong = 13, Destroyed = 14;
        public readonly int Player, Kind, Room, Arg;
        /// <summary>
        /// Arg defaults to 0 when a request kind needs no extra value.
        /// </summary>
        public HallRequest(int player, int kind, int room, int arg = 0)
        {
            Player = player; Kind = kind; Room = room; Arg = arg;
        }

        public override string ToString() => $"HallRequest(p{Player}, kind {Kind}, room {Room}, {Arg})";
    }

    public sealed class HallPlayerStuck : ISimEvent
    {
        public readonly int Player;
        public HallPlayerStuck(int p) { Player = p; }
    }

    public sealed class HallToiletFlush : ISimEvent
    {
        public readonly int Player, Room;
        public readonly bool Done;
        /// <summary>
        /// Done defaults to false when it is left out.
        /// </summary>
        public HallToiletFlush(int player, int room, bool done = false) { Player = player; Room = room; Done = done; }
    }
}
