// What the load page shows of a slot is what the save file tells of itself.
global using SaveHeader = OpenAT.Sim.Save.SaveInfo;

using System;
using System.Collections.Generic;
using System.IO;
using OpenAT.Sim;
using OpenAT.Sim.Save;
using OpenAT.View.Airport;
using OpenAT.View.Boot;
using OpenAT.View.Rooms.Framework;
using OpenAT.View.UI;
using OpenAT.View.UI.Dialog;
using UnityEngine;

namespace OpenAT.View.Session
{
    /// <summary>
    /// The save slots 0 to 11 (11 is the autosave), one file each under
    /// Application.persistentDataPath/Saves. A slot file is the Sim's save
    /// (<see cref="SaveGame"/>); the hall camera and the open rooms go with the world in
    /// its extensions, so a load comes back to the same view.
    /// </summary>
    public static class SaveSlots
    {
        const int Count = 12;

        // World.Extensions keys of what the view keeps in a save.
        const string CameraKey = "openat.hallCamera";
        const string RoomsKey = "openat.rooms";

        /// <summary>The hall camera of the save just loaded, for the first hall screen shown.</summary>
        public static Vector2Int? PendingCamera;

        /// <summary>The hall screen that a load replaced; the saved camera is not put on it.</summary>
        public static GameScreen ReplacedHall;

        static string PathOf(int slot) =>
            Path.Combine(Application.persistentDataPath, "Saves", "Slot" + slot.ToString("00") + ".sav");

        /// <summary>Writes the running game into the slot under this title; false when there is
        /// no game or the file can't be written.</summary>
        public static bool Save(GameApp app, int slot, string name)
        {
            World w = app?.Session?.World;
            if (w == null || slot < 0 || slot >= Count) return false;
            AirportScreen hall = Hall(app);
            if (hall != null) w.Extensions[CameraKey] = new[] { hall.ViewX, hall.ViewY };
            w.Extensions[RoomsKey] = new List<int>(app.Rooms.Locations).ToArray();
            string path = PathOf(slot);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (var fs = File.Create(path)) SaveGame.Write(w, fs, name);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is SaveException)
            {
                Debug.LogError("OpenAT: saving slot " + slot + " failed: " + e.Message);
                return false;
            }
            Debug.Log("OpenAT: saved slot " + slot + " \"" + name + "\" (day " + w.Clock.Date + " " + w.Clock.ClockText + ")");
            return true;
        }

        /// <summary>Replaces the running game (if any) with the slot's and shows the hall with the
        /// rooms that were open; false leaves everything as it was.</summary>
        public static bool Load(GameApp app, int slot)
        {
            if (app?.Assets == null || slot < 0 || slot >= Count) return false;
            string path = PathOf(slot);
            if (!File.Exists(path)) return false;
            World w;
            try
            {
                using (var fs = File.OpenRead(path)) w = SaveGame.Read(fs, app.Assets.GameData);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is SaveException)
            {
                Debug.LogError("OpenAT: loading slot " + slot + " failed: " + e.Message);
                return false;
            }

            // The hall's questions to the view are delegates, which a save does not keep.
            if (w.Hall != null)
            {
                w.Hall.UiBusy = p => p == w.LocalPlayer && GameFlow.UiBusy(GameApp.Instance);
                w.Hall.IsRoomBusy = (room, except) => GameFlow.IsRoomBusy(GameApp.Instance, w, room, except);
            }
            PendingCamera = w.Extensions.TryGetValue(CameraKey, out object cam) && cam is int[] c && c.Length == 2
                ? new Vector2Int(c[0], c[1]) : null;
            ReplacedHall = Hall(app);

            app.Ui.SetPaused(false);
            app.Session = new GameSession(w);
            app.Advisors.ClearQueue();
            app.Screens.Set(RoomHost.CreateAirportBase());
            app.Rooms.Restore(w.Extensions.TryGetValue(RoomsKey, out object rooms) && rooms is int[] r ? r : new int[0]);
            Debug.Log("OpenAT: loaded slot " + slot + " (day " + w.Clock.Date + " " + w.Clock.ClockText
                + ", rooms " + string.Join(",", app.Rooms.Locations) + ")");
            return true;
        }

        /// <summary>The slot's header, or null for an empty slot or one that is not a save.</summary>
        public static SaveHeader Header(int slot)
        {
            if (slot < 0 || slot >= Count) return null;
            string path = PathOf(slot);
            if (!File.Exists(path)) return null;
            try
            {
                using (var fs = File.OpenRead(path)) return SaveGame.ReadInfo(fs);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is SaveException)
            {
                Debug.LogWarning("OpenAT: slot " + slot + " unreadable: " + e.Message);
                return null;
            }
        }

        /// <summary>The tooltip text of a slot on the load page: airline, game date and time,
        /// money.</summary>
        public static string InfoText(GameAssets assets, SaveHeader header)
        {
            if (header == null) return null;
            DateTime d = header.GameDate;
            // The date as the bank statement writes it (weekday, day, month), else day.month.year.
            string format = assets?.StdText.Get("Mony", 1000);
            string weekday = assets?.StdText.Get("Schd", 3010 + ((int)d.DayOfWeek + 6) % 7);
            string date = format != null && weekday != null
                ? DialogText.Format(format, weekday, d.Day, d.Month)
                : d.Day + "." + d.Month + "." + d.Year;
            int minutes = header.Time / Sim.Core.GameClock.UnitsPerMinute;
            return header.Airline + ", " + date + " " + (minutes / 60).ToString("00") + ":" + (minutes % 60).ToString("00")
                + ", " + UiKit.Money(header.Money);
        }

        /// <summary>A character can go into a save title when the board can show it.</summary>
        public static bool IsAllowedNameChar(char c) => KlackerBoard.Glyphs.IndexOf(c) >= 0;

        static AirportScreen Hall(GameApp app)
        {
            foreach (GameScreen s in app.Screens.All)
                if (s is AirportScreen a) return a;
            return null;
        }
    }
}
