// Other names of the Owner enum and of the booking reasons, as callers write them.
global using PlayerKind = OpenAT.Sim.Owner;
global using PlayerType = OpenAT.Sim.Owner;
global using PlayerOwner = OpenAT.Sim.Owner;
global using Participant = OpenAT.Sim.Owner;
global using HallPlayerOwner = OpenAT.Sim.Owner;
global using CharacterId = OpenAT.Sim.Owner;
global using BookingKind = OpenAT.Sim.Accounting;
