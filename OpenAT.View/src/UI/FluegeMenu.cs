using System.Collections.Generic;
using OpenAT.Sim;
using OpenAT.Sim.Fleet;
using OpenAT.View.Rooms.Planner;
using OpenAT.View.UI.Menus;

namespace OpenAT.View.UI;

/// <summary>
/// The hall's flight monitor (menu 13) as a notepad list: today's passenger flights of every
/// airline still in the game that leave the home airport from this hour on, earliest first,
/// each as its route codes and airline with the departure hour on the right. The local
/// player's own flights are drawn in red.
/// </summary>
public sealed class FluegeMenu : NotepadListMenu
{
    public FluegeMenu() : base(MenuIds.Fluege) { }

    public override void OnOpen()
    {
        Rows.Clear();
        World w = App.Session?.World;
        if (w == null) return;
        Title0 = PlannerTexts.Get("dep");
        int date = w.Clock.Date, hour = w.Clock.Hour;
        var found = new List<(int Hour, int Seq, Row Row)>();
        foreach (Player p in w.Players)
        {
            if (p.IsOut) continue;
            foreach (Plane plane in p.Planes.Items)
                foreach (FlightEntry f in plane.Plan.Entries)
                {
                    // Route and charter flights only, as on the hall's boards.
                    if ((f.Kind != 1 && f.Kind != 2) || f.From != w.HomeCity
                        || f.StartDate != date || f.StartHour < hour) continue;
                    string route = Code(w, f.From) + "-" + Code(w, f.To);
                    found.Add((f.StartHour, found.Count, new Row
                    {
                        Name = route + " " + p.Airline,
                        Value = f.StartHour.ToString("00") + ":00",
                        Red = p.Index == w.LocalPlayer,
                    }));
                }
        }
        // Within an hour the flights keep airline order.
        found.Sort((a, b) => a.Hour != b.Hour ? a.Hour.CompareTo(b.Hour) : a.Seq.CompareTo(b.Seq));
        foreach (var (_, _, row) in found) Rows.Add(row);
        Paper();
    }

    private static string Code(World w, int city)
    {
        var c = w.City(city);
        return c == null ? "?" : !string.IsNullOrEmpty(c.ShortCode) ? c.ShortCode : c.Name;
    }
}
