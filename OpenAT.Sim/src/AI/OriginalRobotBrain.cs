using OpenAT.Sim.Airport;
using OpenAT.Sim.Core;
using OpenAT.Sim.Fleet;
using OpenAT.Sim.Hall;
using OpenAT.Sim.Missions;

namespace OpenAT.Sim.AI;

/// <summary>
/// The original's robot behaviour as this engine's brain rule: new-game
/// setup, the morning queue, the pump, arrivals and busy rooms.
/// </summary>
public class OriginalRobotBrain : IRobotBrain, IRule
{
    public virtual void NewGame(World w, Player p)
    {
        // GET_VAL_SET_INTO_RECALT_SYM: 60 towards the next player, 50 towards everyone else.
        for (int i = 0; i < Player.Count; i++)
        {
            // Player 3's favoured player wraps round to player 0.
            p.Sympathy[i] = i == (p.Index + 1) % Player.Count ? 60 : 50;
            // Only computer pairs start out cooperating; a player never cooperates with itself.
            p.Cooperates[i] = p.IsComputer && i != p.Index && w.Players[i].IsComputer;
        }
        // A fresh RobotState drops anything left from an earlier game.
        p.Robot = new RobotState();
    }

    public virtual void MorningInit(World w, Player p)
    {
        if (!p.IsComputer || p.IsOut) return;
        var r = p.Robot;
        var rules = w.Rules.Get<IRobotFeatures>();
        var tuning = w.AI.Tuning;
        int date = w.Clock.Date, slot = p.Index;
        // One stand before anything else the robot does, longer for each
        // later player slot.
        r.WorkCountdown = tuning.InitialIdleTicks + tuning.InitialIdlePerSlot * slot;
        r.ClearQueue();
        r.StandStill = 0; r.Stunned = 0;
        // The robot is sent back to the hall before its room is cleared, so the hall and InRoom
        // agree.
        if (w.Hall is { } h && !h.Players[p.Index].InHall)
            w.Execute(new ReturnToHallCommand(p.Index));
        r.InRoom = 0; r.WalkTarget = 0; r.WalkTicksLeft = -1;

        // The start-up order: start of day, then personnel.
        r.Queue[1] = RobotAction.StartDay; r.Queue[2] = RobotAction.Personnel;
        if (!r.RouteMode)
        {
            // Route-mode robots skip the travel and freight slots.
            bool extraFreight = rules.Has(w, RobotFeature.MuchFreight) || ((slot + date & 3) == 0 && rules.Has(w, RobotFeature.Freight));
            if (rules.Has(w, RobotFeature.TravelHolding))
            {
                // Odd and even slot+date give alternate days between the two travel orders, so
                // neighbouring robots take them in a different order.
                if ((slot + date & 1) != 0)
                {
                    r.Queue[3] = RobotAction.LastMinute; r.Queue[4] = RobotAction.TravelAgency;
                    if (extraFreight) r.Queue[2] = RobotAction.Cargo;
                }
                else
                {
                    r.Queue[3] = RobotAction.TravelAgency; r.Queue[4] = RobotAction.LastMinute;
                    if (rules.Has(w, RobotFeature.RunFreight)) r.Queue[1] = RobotAction.Cargo;
                    else if (extraFreight) r.Queue[2] = RobotAction.Cargo;
                }
            }
            else if (rules.Has(w, RobotFeature.Freight)) r.Queue[3] = RobotAction.Cargo;
        }

        // -1 marks each of these times as not yet set today.
        r.TimeOffice = r.TimePersonnel = r.TimeBoard = r.TimeAgents = -1;

        RobotPlanner.Plan(w, p);
    }

    public virtual void Pump(World w, Player p)
    {
        var r = p.Robot;
        if (r.Stunned > 0)
        {
            // Both paths return afterwards: a stunned robot does nothing else this tick, including
            // the tick the stun ends.
            if (--r.Stunned == 0 && !r.RunningToToilet && p.IsComputer)
            {
                // Once the stun wears off, a robot with an empty queue plans
                // anew, and the robot starts over with no current action.
                if (r.Queue[0] == RobotAction.None && r.Queue[1] == RobotAction.None)
                    RobotPlanner.Plan(w, p);
                r.LastAction = RobotAction.None;
                r.Current = RobotAction.None; r.WalkTarget = 0; r.WalkTicksLeft = -1;
            }
            return;
        }
        if (!p.IsComputer) return;

        // inHall is true when the robot is not in a room, that is, in the hall.
        bool inHall = r.InRoom == 0, moving = r.WalkTicksLeft >= 0;
        // A robot that stands idle for too long drops what it is doing and
        // plans anew.
        if ((inHall && !IsMoving(w, p, r)) || w.CallItADay && r.WalkTicksLeft <= 0)
        {
            // A robot past the limit drops its action and plans anew instead of counting further.
            if (r.StandStill > w.AI.Tuning.StandStillLimit)
            {
                r.Current = RobotAction.None; r.WalkTarget = 0; r.WalkTicksLeft = -1;
                RobotPlanner.Plan(w, p);
            }
            else if (r.WorkCountdown <= 0 && (w.CallItADay || FigureIdle(w, p)))
                r.StandStill++;
        }
        else r.StandStill = 0;
        if (r.Current != RobotAction.None && inHall)
        {
            // Still walking.
            if (moving && r.WalkTicksLeft > 0 && --r.WalkTicksLeft == 0) Arrived(w, p, r.WalkTarget);
            return;
        }

        // The stand after an action runs down first.
        if (r.WorkCountdown > 0) { r.WorkCountdown--; return; }
        if (r.Current == RobotAction.None && r.Queue[1] != RobotAction.None)
        {
            // SHIFT_UP_IN_QUEUE, then the walk to the next action's room.
            for (int i = 0; i < 4; i++) r.Queue[i] = r.Queue[i + 1];
            r.Queue[4] = RobotAction.None;
            if (!inHall) LeaveRoom(w, p);
            var prevLast = r.LastAction;
            r.LastAction = r.Current;
            var rules = w.Rules.Get<IRobotFeatures>();
            int min = w.Clock.Minute;
            // Route-box walks never run, and none run in minute 0; player 2 runs during alternate
            // five-minute blocks.
            bool run = r.Current != RobotAction.RouteBox && min > 0
                && ((p.Index == 2 && (min / 5 & 1) == 0) || rules.Has(w, RobotFeature.AllRun));
            if (!StartWalk(w, p, RobotTuning.RoomOf(w, p, r.Current), run))
            {
                // A refused walk drops the action and restores the last one.
                w.AI.Log(w, p, $"walk refused: {r.Current}");
                r.LastAction = prevLast; r.Current = RobotAction.None;
                return;
            }
            w.AI.Log(w, p, $"walks to {r.Current}");
        }
        // An empty queue is refilled so the robot always has a next action.
        if (r.Queue[0] == RobotAction.None && r.Queue[1] == RobotAction.None) RobotPlanner.Plan(w, p);
    }

    public virtual void Arrived(World w, Player p, int room)
    {
        var r = p.Robot;
        if (!p.IsComputer) return;
        // With a hall, an arrival that was not counted down here is the
        // hall's own fade.
        bool fade = w.Hall is not null && r.WalkTicksLeft < 0;
        r.WalkTarget = 0; r.WalkTicksLeft = -1;
        // A shared room somebody else is already in turns the robot back.
        if (!fade && RobotRooms.IsShared(room) && w.AI.RoomOccupancy[room] > 0)
        {
            RoomBusy(w, p, room);
            return;
        }
        r.InRoom = room;
        // Rooms outside the occupancy array are entered without being counted.
        if (room > 0 && room < w.AI.RoomOccupancy.Length) w.AI.RoomOccupancy[room]++;
        // With no action the robot waits two ticks in the room before moving on.
        if (r.Current == RobotAction.None) { r.WorkCountdown = 2; return; }
        RobotExecutor.Execute(w, p);
    }

    public virtual void RoomBusy(World w, Player p, int room)
    {
        var r = p.Robot;
        if (!p.IsComputer || r.Current == RobotAction.None) return;
        // "Person already in the office": the action goes back into the
        // queue behind the next one, or behind a filler if there is none.
        var act = r.Current;
        var nxt = r.Queue[1];
        if (nxt == RobotAction.None)
            nxt = w.Rules.Get<IRivalActions>().OfficeDestroyed(w, p) ? RobotAction.Office : RobotAction.Personnel;
        // Shifts slots 2 and 3 down one, dropping the old slot 4, to make room for the retry.
        for (int i = 4; i >= 3; i--) r.Queue[i] = r.Queue[i - 1];
        // Queue[0] is cleared, so the busy action leaves the current slot and comes back later.
        r.Queue[2] = act; r.Queue[1] = nxt; r.Queue[0] = RobotAction.None;
        r.WalkTarget = 0; r.WalkTicksLeft = -1;
        w.AI.Log(w, p, $"room busy: {act}");
    }

    public virtual void PlanRoutes(World w, Player p)
    {
        RobotRoutePlanner.PlanRoutes(w, p);
    }

    private static bool IsMoving(World w, Player p, RobotState s)
    {
        if (s.WalkTicksLeft > 0) return true;
        return w.Hall is { } h && s.WalkTicksLeft < 0 && h.Players[p.Index].WalkActive;
    }

    private static bool FigureIdle(World w, Player p)
    {
        if (w.Hall is null) return true;
        var pl = w.Hall.PlayerPerson(p.Index);
        return pl is null || pl.StatePar == 0;
    }

    public static void LeaveRoom(World w, Player p) {
        var r = p.Robot;
        // The count never goes below zero, even when this robot was never counted in.
        if (r.InRoom > 0 && r.InRoom < w.AI.RoomOccupancy.Length && w.AI.RoomOccupancy[r.InRoom] > 0) w.AI.RoomOccupancy[r.InRoom]--;
        r.InRoom = 0;
        if (w.Hall is { } h && !h.Players[p.Index].InHall)
            w.Execute(new ReturnToHallCommand(p.Index));
    }

    public static bool StartWalk(World w, Player p, int room, bool run)
    {
        var r = p.Robot;
        // A walk to no room, a closed room or a missing room is refused before any state changes.
        if (room <= 0 || RobotRooms.IsClosed(w, room) || !RobotRooms.Exists(w, room)) return false;
        r.WalkTarget = room;
        if (w.Hall is not null && !w.CallItADay)
        {
            // GO_TO_ROBO_ROOM is a normal pathfinding request; a refused route abandons the action.
            if (!w.Execute(new WalkToRoomCommand(p.Index, room, run)).Ok) { r.WalkTarget = 0; return false; }
            var pl = w.Hall.PlayerPerson(p.Index);
            if (pl is not null) pl.Running = run;
            // -1 hands the arrival to the hall instead of this countdown.
            r.WalkTicksLeft = -1;
            return true;
        }
        // Not walking through the hall: the walk is timed here instead.
        int t = w.AI.Tuning.TeleportWalkTicks;
        if (w.Hall is { } h)
        {
            // Timed by the distance to a random point of the room.
            var pl = h.PlayerPerson(p.Index);
            var dest = h.RandomRune(RuneId.ToShop, room, w.PersonRandCreate);
            if (pl is not null && dest is { } dp)
            {
                var orig = pl.Position;
                int d = Math.Abs(orig.X - dp.X) + Math.Abs(orig.Y - dp.Y);
                // Crossing the 4000 line in Y takes 5000 off the Manhattan distance; the Max below
                // keeps the result at 1 or more.
                if (orig.Y >= 4000 != dp.Y >= 4000) d -= 5000;
                t = Math.Max(1, d);
            }
        }
        else if (run) t /= 2;
        r.WalkTicksLeft = Math.Max(1, t);
        return true;
    }
}
