/*
 * Holds the state of each figure and each player in the airport hall. Person is one walking figure
 * with two random generators of its own, a state machine value, and world and screen positions;
 * Compare orders figures by their foot point for drawing. HallPlayer keeps a player's walk
 * targets, stick input, room and talk links, which the hall commands read and change.
 */
using System;
using OpenAT.Sim.Core;

namespace OpenAT.Sim.Hall
{
    /// <summary>A figure in the hall.</summary>
    public sealed class Person
    {
        public readonly TeakRand PersonalRand = new TeakRand();
        public readonly TeakRand PersonalRandWalk = new TeakRand();
        public int ClanId;
        public int Dir;
        public int LookDir;
        public int Phase;
        public int WaitCount;
        public int Mood;
        public int MoodCountdown;
        public int Reason;
        public int FlightAirline, FlightPlaneId, FlightPlaneIndex;
        public bool FirstClass;
        public Pt Position;
        public Pt ScreenPos;      // the figure's foot point (draw y base)
        public Pt Target;

        public bool Alive = true;
        public int BaseState => PState.Base(State);
        /// <summary>
        /// A position y of 4000 or more counts as upstairs.
        /// </summary>
        public bool IsUpstairs => Position.Y >= 40 * 100;

        // State machine (see PState).
        public int State;
        public int StatePar;
        public bool Running;
        /// <summary>Extra vertical offset added to ScreenPos.Y during sorting only.</summary>
        public int FloorOffset;

        /// <summary>Figures whose foot point is at 170 or more sort before the
        /// rest; within each group by ascending foot point.</summary>
        internal static int Compare(Person a, Person b)
        {
            int ay = a.ScreenPos.Y + a.FloorOffset;
            int by = b.ScreenPos.Y + b.FloorOffset;
            // Example: with a at 100 and b at 200, aFirst is true and bFirst is false, so Compare
            // returns 1 and b comes before a. Two figures at 180 and 250 are in the same group and
            // compare by value.
            bool aFirst = ay < 17 * 10, bFirst = by < 17 * 10;
            if (aFirst != bFirst) return aFirst ? 1 : -1;
            return ay.CompareTo(by);
        }

        public int Uid;
        public override string ToString() => $"P#{Uid} clan {ClanId} pos {Position} st {State}/{StatePar} dir {Dir} look {LookDir}";
    }

    public sealed class HallPlayer
    {
        public readonly int Index;
        public Pt PrimaryTarget;
        public Pt SecondaryTarget;
        public Pt TertiaryTarget;
        public bool WalkActive;
        public int NewDir = 8;
        public int Room;
        public int DidntMove;
        public int StickPace;
        public int StickAcc;
        public int StickX, StickY;
        public int WalkSpeed = 3;
        /// <summary>
        /// -1 means the player isn't walking to anyone; any other value is the index of the player
        /// being approached.
        /// </summary>
        public int IsWalkingToPlayer = -1;
        public int DirectToRoom;
        public int ExRoom;
        public int WaitForRoom;
        public int ThrownOutOfRoom;
        public int LocationForbidden;
        public int LocationForbiddenTime;
        public int IsStuck;
        public int StandCount;
        public bool RunningToToilet;
        public int OnToilet, OnToiletTicks;
        /// <summary>
        /// Holds the partner's player index plus one, or 0 when there is no partner.
        /// </summary>
        public int TalkPartner;
        public int PhonePartner;
        public int Koffein;
        public int LocationTime = -1;

        public HallPlayer(int i) { Index = i; }
        /// <summary>
        /// Rooms 0 and 1 both count as being in the hall.
        /// </summary>
        public bool InHall => Room == 0 || Room == 1;
    }
}
