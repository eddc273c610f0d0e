/*
 * Runs the kerosene dealer's room. OnCreate loads seven clerk clips, and OnRoomEnter plays the
 * room sound and may queue a kerosene advisor remark. Each frame Hotspots registers the clerk, the
 * glove, the price chart, three exits and a hand-tested radio area; OnClick then opens the dealer
 * dialogue in person or sends a pick-up command for the glove. DrawRoom paints the price chart,
 * the clerk animation and the glove in that order. Room x coordinates are shifted by RX, both for
 * mouse tests and for drawing.
 */
using OpenAT.Sim;
using OpenAT.Sim.Items;
using OpenAT.View.Boot;
using OpenAT.View.Render;
using OpenAT.View.Rooms.Framework;
using OpenAT.View.Screens;
using OpenAT.View.UI;
using OpenAT.View.UI.Dialog;
using UnityEngine;
using static OpenAT.View.UI.UiKit;

namespace OpenAT.View.Rooms.ArabAir
{
    /// <summary>The Arab’en Air kerosene dealer – scripts/rooms/arabair.cnut.</summary>
    [Room(RoomIds.ArabAir), ScreenName("arabair")]
    public sealed class ArabAirRoom : RoomScreen
    {
        private const string Lib = "room/arab.gli";

        // Scripting.Click ids from scripts/rooms/arabair.cnut
        private const int ClickClerk = 10;
        private const int ClickGlove = 12;     // the glove on the floor
        private const int ClickChart = 30;     // the wall chart (tooltip only)

        protected override string Library => Lib;
        protected override string Background => "ARAB_AUS";
        protected override int DefaultDialogPartner => Talkers.Arab;   // arabw.cnut

        // -------------------------------------------------- animations
        // arabai.cnut

        private SmackerPerson _man;

        protected override void OnCreate()
        {
            // Every clip gets the same anchor, so switching between clips keeps the clerk in the
            // same place on screen.
            int x = 425, y = 108;
            _man = new SmackerPerson(Assets, App.Audio);
            _man.Clip(0, "ArabW.smk", x, y, Mood.Idle, "A9:0 E1:1", 1, 1, 0, 0, true);          // W
            _man.Clip(1, "ArabA.smk", x, y, Mood.Idle, "E1:2 E1:4 E1:6", 1, 1, 0, 0, false);    // A
            _man.Clip(2, "ArabL.smk", x, y, Mood.Listening, "A9:2 E5:4 E5:6", 1, 1, 50, 50, true); // L
            _man.Clip(3, "ArabP.smk", x, y, Mood.Talking, "A9:4", 1, 1, 20, 20, true);           // P
            _man.Clip(4, "ArabS.smk", x, y, Mood.Talking, "A9:4 E1:2 E1:6", 1, 1, 0, 0, true);   // S
            // Clip 5 is the only one given an extra sound file.
            _man.Clip(5, "ArabZ.smk", x, y, Mood.Idle, "A9:0", 1, 1, 0, 0, false, "arabz.raw");  // Z
            _man.Clip(6, "ArabG.smk", x, y, Mood.Idle, "A9:5", 1, 1, 0, 0, false);               // G
        }

        protected override void OnRoomEnter()
        {
            App.Audio.Play("SOUND/arab.raw", 1f);
            // the local player's advisor remark about the kerosene price, if there is one
            var session = App.Session;
            // Without a session there is no local player to ask, so only the ambient sound plays.
            if (session == null)
                return;
            int remarkId = session.Local.KeroseneEntryRemark();
            // A remark id of 0 means there is no remark, and a text missing from the "Advi" table
            // also queues nothing.
            string text = remarkId != 0 ? Assets.StdText.Get("Advi", remarkId) : null;
            if (text != null)
                App.Advisors.Queue(AdvisorKind.Kerosene, text, AdvisorUrgency.Normal);
        }

        /// <summary>
        /// Only the dealer's talker id gets the clerk animation; any other partner gets null.
        /// </summary>
        public override SmackerPerson PartnerAnimation(int talker, DialogMedium medium) => talker == Talkers.Arab ? _man : null;
        public override void Animate(float dt) => _man.Update(dt);

        // -------------------------------------------------- scene

        private bool GloveThere => App.Session != null && App.Session.World.Items.Glove
                                   && !App.Session.Local.HasItem(ItemId.Glove);

        protected override void Hotspots(InputState input)
        {
            // The glove is clickable only while it still lies in the world and the local player
            // does not hold it; the rectangle matches the sprite drawn at 314,280 in DrawRoom.
            if (GloveThere)
                Hot(314, 280, 386, 342, ClickGlove, 0, CursorLook.Hot);

            Exit(0, 232, 144, 398);
            Exit(0, 288, 314, 380);
            Exit(0, 351, 639, 439);
            Hot(437, 89, 600, 323, ClickClerk, 0, CursorLook.Hot);
            var world = App.Session?.World;
            // The chart is hot only when a world exists. Hovering it formats the current market
            // price, as a long, into tooltip text 4500, or into the bare "%li" pattern if that
            // text is missing.
            if (world != null && Hot(313, 136, 371, 176, ClickChart, 0, CursorLook.Normal))
            {
                App.Ui.Tooltip.Set(DialogText.Format(Assets.StdText.Get("Tool", 4500) ?? "%li",
                    new object[] { (long)world.Kerosene }));
                App.Ui.Tooltip.ShowNow();
            }

            // a click on the radio plays its sound
            int rx = input.Mouse.x - RX, ry = input.Mouse.y;
            // The radio is tested by hand rather than through Hot, so it has no click id and no
            // hot cursor. Mouse x is moved into room space first: a screen x of RX+200 gives rx
            // 200, inside 179..242.
            if (input.LeftDown && rx is >= 179 and <= 242 && ry is >= 215 and <= 261)
            {
                App.Audio.Play("SOUND/radio.raw", 1f);
            }
        }

        protected override void OnClick(int id)
        {
            if (id == ClickClerk)
            {
                StartDialog(Talkers.Arab, DialogMedium.Air);
                return;
            }
            // ClickChart has no branch here; the chart only ever shows its tooltip.
            if (id == ClickGlove)
            {
                // The pick-up goes through the world's command path with the local player's index
                // instead of changing the inventory directly.
                App.Session.World.Execute(new PickUpItemCommand(App.Session.Local.Index, ItemId.Glove));
            }
        }

        protected override void DrawRoom(Screen2D s)
        {
            // The chart is painted first so the clerk and the glove draw over it.
            DrawChart(s);
            _man.Draw(s, RX, 0);
            if (GloveThere)
                s.Draw(Assets.Texture(Lib, "GLOVE"), RX + 314, 280);
        }

        /// <summary>The kerosene price history drawn on the wall chart as a red pixel line,
        /// scaled to the largest price ×1.2.</summary>
        private void DrawChart(Screen2D s)
        {
            var world = App.Session?.World;
            if (world == null)
                return;
            // Samples are read back to front (rates[n-1-k]), so the last array entry lands at the
            // left edge and the first at the right.
            int[] rates = world.KerosenePast;
            // Starting at 1 keeps the divisor positive when every price is 0. With a peak of 500,
            // max becomes 600 and the peak reaches 5/6 of the chart height.
            double max = 1;
            foreach (int v in rates)
                max = System.Math.Max(max, v);
            max *= 1.2;
            // The plot is a slanted quad. Value 0 runs along y 166..176 and the maximum along
            // 136..146, so both edges drop 10 pixels from left to right over a 30-pixel height.
            Vector2 top = new Vector2(313, 136), topR = new Vector2(371, 146),
                bot = new Vector2(313, 166), botR = new Vector2(371, 176);
            Vector2 prev = default;
            Color32 red = new Color32(255, 32, 32, 255);
            int n = rates.Length;
            for (int k = 0; k < n; k++)
            {
                // f runs from 0 at the first sample to 1 at the last.
                float f = (float)k / (n - 1);
                float v = (float)(rates[n - 1 - k] / max);
                // Lerping along the bottom and top edges at f, then between them at v, places the
                // point. For example f=0 and v=0.5 gives (313,151).
                Vector2 p = Vector2.Lerp(Vector2.Lerp(bot, botR, f), Vector2.Lerp(top, topR, f), v);
                if (k > 0)
                {
                    // a straight line between the previous and this sample, inclusive of both ends
                    int steps = Mathf.Max(1, Mathf.CeilToInt((p - prev).magnitude));
                    for (int i = 0; i <= steps; i++)
                    {
                        Vector2 q = Vector2.Lerp(prev, p, (float)i / steps);
                        // Each dot is a 1×1 filled rectangle, moved right by RX like the rest of
                        // the room.
                        s.FillRect(new RectInt(RX + Mathf.RoundToInt(q.x), Mathf.RoundToInt(q.y), 1, 1), red);
                    }
                }
                prev = p;
            }
        }
    }

}
