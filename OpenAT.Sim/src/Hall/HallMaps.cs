using System;
using OpenAT.Sim.Core;

namespace OpenAT.Sim.Hall
{
    public sealed class HallSystem : SimSystem
    {
        public const string SystemName = "hall";
        public override string Name => SystemName;
        public override int Order => 300;

        /// <summary>The hall loop: the deferred spawn heartbeat, the player
        /// walk, the stay limit and the person pass.</summary>
        public override void OnTick(World w)
        {
            var state = w.Hall;
            if (state == null) return;
            // The pending spawn phase runs before movement and RecordSpawnPhase runs last, so a
            // phase recorded in one tick is acted on in the next.
            state.RunPendingSpawnPhase();
            state.WalkPlayers();
            state.UpdateStayLimit();
            state.StepPersons();
            state.RecordSpawnPhase();
        }

        public override void OnNewDay(World w)
        {
        }
    }

    public sealed class HallPlaneSystem : SimSystem
    {
        public const string SystemName = "hall.planes";
        public override string Name => SystemName;
        public override int Order => 340;

        public override void OnTick(World w)
        {
            // Planes stop while the world is paused; the hall loop does not check Paused.
            if (w.Paused) return;
            w.Hall?.StepPlanes();
        }
    }

    /// <summary>Nightly hall reset: frees all rooms, refreshes the clans in
    /// game, re-seeds the person RNGs and restores plates and seats.</summary>
    public sealed class HallNightSystem : SimSystem
    {
        public override string Name => "hall.night";
        /// <summary>
        /// Order 900 puts this reset after the hall loop (300) and before HallNewDaySystem (3100),
        /// which relies on the freed rooms and cleared queue.
        /// </summary>
        public override int Order => 900;

        public override void OnNewDay(World w)
        {
            var state = w.Hall;
            if (state == null) return;
            Array.Clear(state.RoomBusy, 0, state.RoomBusy.Length);
            state.UpdateClansInGame(runOutAfterChecks: false);
            // Both RNG lanes re-seeded from the game day.
            w.PersonRandMisc.SetSeed(w.Clock.Date);
            w.PersonRandCreate.SetSeed(w.Clock.Date);
            state.Queue.Clear();
            for (int i = 0; i < state.Plates.Length; i++)
                state.Plates[i] = (byte)((state.Plates[i] & ~3) | (state.Layout.InitialPlates[i] & 1));
            // 255 marks a plate with no direction.
            for (int i = 0; i < state.PlateDir.Length; i++) state.PlateDir[i] = 255;
            Array.Copy(state.Layout.InitialSeats, state.Seats, state.Seats.Length);
        }
    }

    public sealed class HallNewDaySystem : SimSystem
    {
        public override string Name => "hall.new-day";
        public override int Order => 3100;

        /// <summary>Clears the airport and starts the hall's new day.</summary>
        public override void OnNewDay(World w)
        {
            var state = w.Hall;
            if (state == null) return;
            state.AnyPersonsInAirport = false;
            state.NewDay();
        }
    }
}
