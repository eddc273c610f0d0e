/*
 * Holds the equipment cost table and the Plane class, which stores one aircraft's technical data,
 * condition, equipment, crew, balances, incident history and flight plan. A plane is created
 * either from a series type or from a custom design. Both paths then run InitCommon to set
 * condition, location and the default seat split. Clone copies the writable public fields by
 * reflection and then copies the arrays, list, plan and design separately. MarketValue and
 * Equip.ChangeCost derive prices from these fields.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using OpenAT.Sim.Airport;
using OpenAT.Sim.Data;

namespace OpenAT.Sim.Fleet
{
    /// <summary>Equipment-Positionen: Sitze, Essen, Tabletts, Einrichtung, Motoren, Reifen, Elektronik, Sicherheit.</summary>
    public static class Equip
    {
        /// <summary>
        /// These indexes select rows in Costs and slots in Plane.Equipment and
        /// Plane.EquipmentTarget. Each level runs from 0 to 2.
        /// </summary>
        public const int Seats = 0, Food = 1, Trays = 2, Deco = 3, Engines = 4, Tyres = 5, Electronics = 6, Safety = 7;
        public const int Count = 8;
        /// <summary>Kosten je Position und Ausbaustufe (drei Stufen). Sitze, Tabletts und Einrichtung zaehlen je Sitz.</summary>
        public static readonly int[][] Costs =
        {
            new[] { 300, 1200, 3000 }, new[] { 10, 20, 50 }, new[] { 100, 800, 3400 }, new[] { 500, 1500, 6000 },
            new[] { 100_000, 750_000, 3_500_000 }, new[] { 50_000, 300_000, 900_000 },
            new[] { 600_000, 1_500_000, 8_000_000 }, new[] { 0, 2_000_000, 6_000_000 }
        };
        /// <summary>
        /// For per-seat items the cost is multiplied by the seat units passed to ChangeCost.
        /// </summary>
        public static bool IsPerSeat(int item) => item == Seats || item == Trays || item == Deco;
        /// <summary>Preisaenderung: neue Stufe voll, alte Stufe zur Haelfte angerechnet. Essen kostet nichts.</summary>
        public static int ChangeCost(int item, int from, int to, int seatUnits)
        {
            if (item == Food || from == to) return 0;
            // The new level is charged in full and half of the old level is credited. For example,
            // engines from level 1 to 2 cost 3,500,000 - 375,000 = 3,125,000. A downgrade can give
            // a negative value, such as seats from 2 to 0 giving 300 - 1500 = -1200 per seat.
            int diff = Costs[item][to] - Costs[item][from] / 2;
            // Example: seats from 0 to 1 with 100 seat units cost (1200 - 150) * 100 = 105,000.
            return IsPerSeat(item) ? seatUnits * diff : diff;
        }
    }

    /// <summary>Ein Flugzeug einer Fluggesellschaft.</summary>
    public sealed class Plane : IAlbumItem
    {
        public string Name = "";
        public int TypeId = -1;
        public string Maker = "";
        public string Model = "";
        public string Comment = "";
        // Quelle (Entwurf bei Eigenbauten)
        public PlaneDesign? Design;
        // Technische Daten (am Exemplar)
        public int FirstYear, Range, Speed, Seats, Pilots, Attendants, Tank, Burn, Price, Noise, BuildYear;
        public float MaintenanceFactor = 1f;
        public bool Sponsored;
        // Zustand
        public int Location, Condition, TargetCondition, WorstCondition, Problem, PseudoProblem, NumIncidents;
        public readonly List<PlaneIncidentRecord> Incidents = new();
        public readonly int[] Equipment = new int[Equip.Count];
        public readonly int[] EquipmentTarget = new int[Equip.Count];
        public int MaxPassengers, MaxPassengersFC;
        public bool SeatsRemoved;
        public int CrewPilots, CrewAttendants, PersonalQuality = 60, MaxAttendants;
        // Einsatz
        public int Load, LoadFC, GateStartHour = 255;
        public long Kilometers, TotalPassengers, MaintenanceCosts, PhaseStartMinute;
        public readonly long[] Balances = new long[7];
        public bool Unloaded;
        public readonly FlightPlan Plan = new();
        public int GlobeX, GlobeY;
        /// <summary>Sitzplatzeinheiten des Plans (Economy zaehlt 1, Premium 2).</summary>
        public int ConfiguredSeatUnits => MaxPassengers + (2 * MaxPassengersFC);

        public int Id { get; set; }
        /// <summary>Marktwert: Preis x Zustand² / 10000 x (Baujahr - 1900) / 120, gesponsert ein Zehntel.</summary>
        public int MarketValue => (int)((long)Price * Condition / 10_000 * Condition * (BuildYear - 1900) / 120) / (Sponsored ? 10 : 1);
        public long BalanceSum { get { long s = 0; foreach (long b in Balances) s += b; return s; } }
        /// <summary>Zwischenfall an vorderster Stelle, es bleiben die letzten zehn; NumIncidents zaehlt alle.</summary>
        public void AddIncident(int date, int time, int code)
        {
            // The newest record goes to index 0. When an 11th record arrives, the entry at index
            // 10, the oldest, is dropped. NumIncidents keeps counting past ten.
            Incidents.Insert(0, new PlaneIncidentRecord { Date = date, Time = time, Code = code });
            if (Incidents.Count > 10) Incidents.RemoveAt(10);
            NumIncidents++;
        }

        /// <summary>Ein Exemplar eines Serientyps, technische Daten aus dem Typ.</summary>
        public static Plane FromType(PlaneType t, string name, int condition, int buildYear, int homeCity)
        {
            // Noise is set to 0 for series types, while designs take it from their stats.
            var plane = new Plane
            {
                Name = name, TypeId = t.Id, Maker = t.Manufacturer, Model = t.Name, Comment = t.Comment,
                FirstYear = t.FirstYearBuilt, Range = t.Range, Speed = t.Speed, Seats = t.Seats,
                Pilots = t.Pilots, Attendants = t.Attendants, Tank = t.TankSize, Burn = t.FuelBurn,
                Price = t.Price, MaintenanceFactor = (float)t.MaintenanceFactor, Noise = 0,
            };
            plane.InitCommon(condition, buildYear, homeCity);
            plane.MaxAttendants = t.Attendants;
            return plane;
        }

        /// <summary>Eigenbau: Werte aus dem Entwurf (Kosten, Sitze, Reichweite, Verbrauch, Lautstärke, Wartung).</summary>
        public static Plane FromDesign(PlaneDesign d, PlaneDesignCatalog cat, string name, int buildYear, int homeCity)
        {
            // The maintenance stat is turned into a factor: for example, 20 gives (20 + 100) / 100
            // = 1.2. Custom designs always start at condition 100 with FirstYear 2002.
            DesignStats s = d.Stats(cat);
            var plane = new Plane
            {
                Name = name, TypeId = -1, Design = d.Clone(), Maker = "", Model = d.Name, Comment = "", FirstYear = 2002,
                Range = s.Range, Speed = s.Speed, Seats = s.Seats, Pilots = s.Pilots, Attendants = s.Attendants,
                Tank = s.Tank, Burn = s.Burn, Price = (int)s.Cost, Noise = s.Noise, MaintenanceFactor = (float)((s.Maintenance + 100d) / 100d),
            };
            plane.InitCommon(100, buildYear, homeCity);
            plane.MaxAttendants = s.Attendants;
            return plane;
        }

        /// <summary>Gemeinsamer Teil: Zustand, Baujahr, Standort, Sitzaufteilung und Startstadt des Plans.</summary>
        private void InitCommon(int condition, int buildYear, int homeCity)
        {
            // The & 255 keeps only the low 8 bits of the given condition, so 100 stays 100.
            Condition = TargetCondition = WorstCondition = condition & 255;
            BuildYear = buildYear;
            Location = homeCity;
            // Three quarters of the seats become economy and one eighth premium. For example, 100
            // seats give 75 and 12, which is 75 + 2 * 12 = 99 seat units.
            MaxPassengers = Seats * 6 / 8;
            MaxPassengersFC = Seats / 8;
            Plan.StartCity = homeCity;
        }
        /// <summary>Tiefe Kopie ohne Id.</summary>
        public Plane Clone()
        {
            var copy = new Plane();
            // Alle beschreibbaren öffentlichen Felder; Arrays, Incidents-Liste und Plan werden danach einzeln kopiert.
            foreach (FieldInfo field in typeof(Plane).GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                // Readonly fields are skipped, because SetValue would replace the copy's own
                // arrays, list and plan with those of this plane. They are copied element by
                // element below instead.
                if (field.IsInitOnly) continue;   // readonly-Felder folgen unten
                field.SetValue(copy, field.GetValue(this));
            }
            // Id is an auto-property, so the field loop does not copy it. It is set to 0
            // explicitly.
            copy.Id = 0;
            for (int i = 0; i < Equip.Count; i++) { copy.Equipment[i] = Equipment[i]; copy.EquipmentTarget[i] = EquipmentTarget[i]; }
            for (int i = 0; i < 7; i++) copy.Balances[i] = Balances[i];
            copy.Incidents.AddRange(Incidents);
            copy.Plan.StartCity = Plan.StartCity;
            // The plan's entries and pointers are copied one by one into the copy's own FlightPlan
            // instance.
            for (int i = 0; i < FlightPlan.Size; i++) copy.Plan.Entries[i] = Plan.Entries[i];
            copy.Plan.NextFlight = Plan.NextFlight;
            copy.Plan.NextStart = Plan.NextStart;
            // The field loop copied the Design reference, so it is replaced here with a separate
            // clone.
            copy.Design = Design?.Clone();
            return copy;
        }
        public override string ToString() => Name + " (" + Maker + " " + Model + ")";
    }
}
