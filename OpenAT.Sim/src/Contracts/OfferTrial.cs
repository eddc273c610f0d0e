using System;
using System.Collections.Generic;
using System.IO;
using OpenAT.Sim.Data;
using OpenAT.Sim.Fleet;
using OpenAT.Sim.Save;

namespace OpenAT.Sim.Contracts
{
    public sealed class OfferTrial
    {
        public readonly int Player;
        public readonly OfferBoard Board;
        public readonly int Slot;
        // The offer as the board showed it when the trial was set up.
        public readonly OfferFingerprint Offer;

        /// <summary>True when the offer is a freight job.</summary>
        public bool Freight => Offer.Freight;

        /// <summary>Flight kind the trip's legs are laid with: 4 for freight, 2 otherwise.</summary>
        private int Kind => Freight ? FlightKinds.Freight : FlightKinds.Order;

        /// <summary>The flights of the trip, in the order they are laid.</summary>
        public readonly List<TrialLeg> Legs = new List<TrialLeg>();

        public OfferTrial(World w, int player, OfferBoard board, int slot)
        {
            Player = player;
            Board = board;
            Slot = slot;
            // A fingerprint taken now; OfferStillThere and Evaluate compare it with the board
            // later to notice the offer was replaced.
            Offer = OfferFingerprint.Of(w, board, slot);
        }

        /// <summary>True when the same offer is still on the board in the live world.</summary>
        public bool OfferStillThere(World live)
        {
            return Offer != null && Offer.SameAs(OfferFingerprint.Of(live, Board, Slot));
        }

        /// <summary>Copy the live world through a save round-trip, so a trial can change the copy
        /// freely without touching the live world.</summary>
        public static World Isolate(World live)
        {
            // A serialise-and-read copy shares no mutable state with the live world, so commands
            // run on it cannot reach the live players.
            using var ms = new System.IO.MemoryStream();
            SaveGame.Write(live, ms, "trial");
            ms.Position = 0;
            return SaveGame.Read(ms, live.Data);
        }

        /// <summary>How many of this player's future flights carry a gate warning.  Counted before and
        /// after an Evaluate so a trip that adds warnings can be shown.</summary>
        private static int GateWarnings(World w, Player p)
        {
            int n = 0, now = w.Clock.Date * 24 + w.Clock.Hour;
            foreach (var pl in p.Planes.Items)
                foreach (var f in pl.Plan.Entries)
                    if (f.Kind != FlightKinds.Empty && f.StartAbs > now && f.GateWarning) n++;
            return n;
        }

        /// <summary>Accept the contract in a sandbox copy of the world (unless <paramref name="acceptedId"/>
        /// names one already accepted), lay every leg of the trip there and report what each leg did.</summary>
        public TrialResult Evaluate(World live, int acceptedId = -1)
        {
            var result = new TrialResult { Sandbox = Isolate(live) };
            var w = result.Sandbox;
            var p = w.Players[Player];
            // The before count comes from the live world, because the sandbox is a fresh copy of
            // it.
            result.GateWarningsBefore = GateWarnings(live, live.Players[Player]);
            // Given an acceptedId, acceptance is skipped, since the job is assumed to be accepted
            // in the live world already.
            if (acceptedId >= 0)
                result.ObjectId = acceptedId;
            else if (Offer == null || !Offer.SameAs(OfferFingerprint.Of(w, Board, Slot)))
                result.AcceptFailure = "offer-gone";
            else if (Freight)
            {
                var cmd = new AcceptFreightCommand(Player, Board, Slot);
                var ok = w.Execute(cmd);
                if (ok.Ok) result.ObjectId = cmd.FreightId;
                else result.AcceptFailure = ok.Reason;
            }
            else
            {
                var cmd = new AcceptContractCommand(Player, Board, Slot);
                var ok = w.Execute(cmd);
                if (ok.Ok) result.ObjectId = cmd.ContractId;
                else result.AcceptFailure = ok.Reason;
            }
            // When acceptance failed no leg is laid, and result.Legs stays empty.
            if (result.AcceptFailure == null)
                foreach (var leg in Legs)
                    result.Legs.Add(PlaceLeg(w, p, leg, result.ObjectId));
            // The freight's total tonnage and what is still open after the trip.
            if (Offer != null && Freight)
            {
                var fc = p.Freights.Find(result.ObjectId);
                if (fc != null) { result.Tons = fc.Tons; result.TonsOpen = fc.TonsOpen; }
            }
            result.GateWarningsAfter = GateWarnings(w, p);
            return result;
        }

        private TrialLegResult PlaceLeg(World w, Player p, TrialLeg leg, int objectId)
        {
            var r = new TrialLegResult { Leg = leg };
            var pl = p.Planes.Find(leg.PlaneId);
            // Snapshot of the plan so the newly laid flight and the moved flights can be told
            // apart afterwards.
            var before = pl != null ? (FlightEntry[])pl.Plan.Entries.Clone() : null;
            int travel;
            // The open freight tonnage before the leg; it is used at the end when the entry shows
            // no tonnage.
            if (!Freight) travel = 0; else { var fc = p.Freights.Find(objectId); travel = fc == null ? 0 : fc.TonsOpen; };
            var cmd = new PlaceFlightCommand(Player, leg.PlaneId, Kind, objectId, leg.Date, leg.Hour) { ClickDate = leg.Date, ClickHour = leg.Hour };
            var res = w.Execute(cmd);
            r.Ok = res.Ok;
            r.Reason = res.Reason;
            if (!res.Ok) return r;
            // A ferry in the way does not count as a replaced flight.
            r.PickedUpKind = cmd.PickedUpKind == FlightKinds.Transit ? FlightKinds.Empty : cmd.PickedUpKind;
            r.PickedUpId = r.PickedUpKind != FlightKinds.Empty ? cmd.PickedUpId : 0;
            var after = pl.Plan.Entries;
            // Find the newly laid flight of this job.
            foreach (var f in after)
                if (f.Kind == Kind && f.ObjectId == objectId)
                {
                    bool same = false;
                    foreach (var b in before)
                        if (b.Kind == Kind && b.ObjectId == objectId && b.StartAbs == f.StartAbs) { same = true; break; }
                    if (!same)
                    {
                        r.StartAbs = f.StartAbs; r.LandAbs = f.LandAbs; r.Okay = f.Okay; r.GateWarning = f.GateWarning;
                        if (!Freight) break;
                        r.Tons = f.Passengers;
                        break;
                    }
                }
            // Count ferries before and after; gained and lost ferries are reported separately.
            int beforeFerries = 0, afterFerries = 0;
            foreach (var f in before) if (f.Kind == FlightKinds.Transit) beforeFerries++;
            foreach (var f in after) if (f.Kind == FlightKinds.Transit) afterFerries++;
            // Only one of the two counters is ever set; equal counts leave FerriesRemoved at 0.
            if (afterFerries > beforeFerries) r.FerriesAdded = afterFerries - beforeFerries;
            else r.FerriesRemoved = beforeFerries - afterFerries;
            foreach (var f in before)
            {
                if (f.Kind == FlightKinds.Empty || f.Kind == FlightKinds.Transit) continue;
                if (f.Kind == Kind && f.ObjectId == objectId) continue;   // the job's own flights are not counted
                bool unchanged = false, here = false;
                foreach (var a in after)
                    if (a.Kind == f.Kind && a.ObjectId == f.ObjectId) { here = true; if (a.StartAbs == f.StartAbs) { unchanged = true; break; } }
                // A flight that vanished entirely is not counted as moved, only one still present
                // at a new start hour.
                if (here && !unchanged) r.OtherFlightsMoved++;
            }
            // Otherwise take the tonnage from how much the open stock fell.
            if (Freight && r.Tons == 0) r.Tons = travel - (p.Freights.Find(objectId)?.TonsOpen ?? 0);
            return r;
        }

        /// <summary>Why an evaluated trip cannot be applied, or null when it can.</summary>
        public static string ApplyBlocker(TrialResult check)
        {
            if (check.AcceptFailure != null) return check.AcceptFailure;
            if (check.Legs.Count == 0) return "no-legs";   // nothing was laid
            foreach (var l in check.Legs)
            {
                // Any leg that fails or replaces another flight refuses the whole trip.
                if (!l.Ok) return l.Reason ?? "refused";
                // Any replaced flight other than a ferry blocks applying, because the trip would
                // remove one of the player's flights.
                if (l.PickedUpKind != FlightKinds.Empty) return "replaces-flight";
            }
            return null;
        }

        /// <summary>Lay every leg of the trip for the already accepted contract <paramref name="acceptedId"/>
        /// in the LIVE world, after re-evaluating it and checking it still matches <paramref name="expected"/>.
        /// Returns null on success, or the refusal reason; when a leg is refused the legs laid before it
        /// are removed again.</summary>
        public string Apply(World live, int acceptedId, TrialResult expected)
        {
            // Re-run on a fresh sandbox so the check reflects the live world as it is now, not
            // when the preview was made.
            var check = Evaluate(live, acceptedId);
            var blocker = ApplyBlocker(check);
            if (blocker != null) return blocker;
            if (expected != null)
            {
                if (expected.Legs.Count != check.Legs.Count) return "changed";
                for (int i = 0; i < check.Legs.Count; i++)
                {
                    var e = expected.Legs[i];
                    var a = check.Legs[i];
                    // Only start hours, ferry changes, moved flights and Okay are compared;
                    // tonnage and gate warnings may differ.
                    if (e.StartAbs != a.StartAbs || e.FerriesAdded != a.FerriesAdded
                     || e.FerriesRemoved != a.FerriesRemoved
                     || e.OtherFlightsMoved != a.OtherFlightsMoved || e.Okay != a.Okay)
                        return "changed";
                }
            }
            var placed = new List<(int planeId, int absHour)>();
            foreach (var leg in Legs)
            {
                var cmd = new PlaceFlightCommand(Player, leg.PlaneId, Kind, acceptedId, leg.Date, leg.Hour)
                { ClickDate = leg.Date, ClickHour = leg.Hour };
                var pl = live.Players[Player].Planes.Find(leg.PlaneId);
                // pl is dereferenced without a null check, which relies on the earlier Evaluate
                // having succeeded for this plane.
                var before = (FlightEntry[])pl.Plan.Entries.Clone();
                var applied = live.Execute(cmd);
                // Replacing a flight other than a ferry also triggers the rollback, matching
                // ApplyBlocker's rule.
                if (!applied.Ok || (cmd.PickedUpKind != FlightKinds.Empty && cmd.PickedUpKind != FlightKinds.Transit)) { Undo(live, placed, acceptedId); return "refused"; }
                foreach (var f in live.Players[Player].Planes.Find(leg.PlaneId).Plan.Entries)
                {
                    if (f.Kind != Kind || f.ObjectId != acceptedId) continue;
                    bool same = false;
                    foreach (var b in before)
                        if (b.Kind == Kind && b.ObjectId == acceptedId && b.StartAbs == f.StartAbs) { same = true; break; }
                    // The plane and start hour are recorded so Undo can find this exact entry even
                    // if columns shift.
                    if (!same) { placed.Add((leg.PlaneId, f.StartAbs)); break; }
                }
            }
            return null;
        }

        private void Undo(World live, System.Collections.Generic.List<(int planeId, int absHour)> placed, int objectId)
        {
            // Flights are removed in reverse order of laying, so each removal sees the plan as it
            // stood after that leg.
            for (int i = placed.Count - 1; i >= 0; i--)
            {
                var pl = live.Players[Player].Planes.Find(placed[i].Item1);
                if (pl == null) continue;
                for (int col = 0; col < FlightPlan.Size; col++)
                    if (pl.Plan.Entries[col].Kind == Kind && pl.Plan.Entries[col].ObjectId == objectId && pl.Plan.Entries[col].StartAbs == placed[i].Item2)
                    { live.Execute(new RemoveFlightCommand(Player, pl.Id, col)); break; }
            }
        }
    }
}
