using OpenAT.Sim.Core;

namespace OpenAT.Sim.Contracts;

/// <summary>
/// A board slot's offer, captured by value, so that before acting on a slot the caller can check the
/// offer is still the same deal. Only the terms count: an offer drawn anew with identical terms is
/// the same.
/// </summary>
public sealed class OfferFingerprint
{
    public bool Freight;
    public int From, To, Amount, Date, LastDate, Premium, Penalty;

    public static OfferFingerprint? Of(World w, OfferBoard board, int slot)
    {
        if (board == OfferBoard.FreightOffice)
        {
            var fo = w.FreightOffice.Offers[slot];
            // A negative premium marks an empty freight slot.
            if (fo == null || fo.Premium < 0) return null;
            return new OfferFingerprint
            {
                Freight = true, From = fo.From, To = fo.To, Amount = fo.Tons,
                Date = fo.Date, LastDate = fo.LastDate, Premium = fo.Premium, Penalty = fo.Penalty,
            };
        }
        var board2 = board == OfferBoard.LastMinute ? w.LastMinute
                   : board == OfferBoard.TravelAgency ? w.TravelAgency : null;
        // The passenger boards hold slots 0..5; any other board kind gives null.
        if (board2 == null || slot is < 0 or >= ContractBoard.Slots || board2.IsEmpty(slot)) return null;
        var o = board2.Offers[slot];
        return new OfferFingerprint
        {
            From = o.From, To = o.To, Amount = o.Persons,
            Date = o.Date, LastDate = o.LastDate, Premium = o.Premium, Penalty = o.Penalty,
        };
    }

    /// <summary>Same deal by value: route, size, dates, pay and fine.</summary>
    public bool SameAs(OfferFingerprint? o)
        => o != null && o.Freight == Freight && o.From == From && o.To == To && o.Amount == Amount
           && o.Date == Date && o.LastDate == LastDate && o.Premium == Premium && o.Penalty == Penalty;
}
