/*
 * Runs the kiosk room with three parts. The seller sleeps unless the newspapers carry an
 * interesting story, the stink bomb stays on the counter until the player holds one, and three
 * newspapers grow into full pages while the mouse rests on them. Animate eases each paper's zoom
 * between 0 and 100 from the mouse position. DrawOverlay uses those values to scale NewspaperPage
 * drawings around fixed centres. Awake is read afresh each time, so the talker, the seller's
 * animation and the hotspots follow the newspapers.
 */
using OpenAT.View.Boot;
using OpenAT.View.Render;
using OpenAT.View.Rooms.Framework;
using OpenAT.View.Screens;
using OpenAT.View.UI;
using OpenAT.View.UI.Dialog;
using OpenAT.Sim;
using OpenAT.Sim.Core;
using OpenAT.Sim.Items;
using UnityEngine;

namespace OpenAT.View.Rooms.Kiosk
{
    /// <summary>
    /// الغرفة 101 — الكيوسك: البائع نائم أو يقرأ جريدته، وعلبة السخام على
    /// المنضدة، والمرور فوق إحدى الجرائد الثلاث يكبّرها.
    /// </summary>
    [Room(RoomIds.Kiosk)]
    [ScreenName("kiosk")]
    public sealed class KioskRoom : RoomScreen
    {
        const string Lib = "room/kiosk.gli";

        // ---- مناطق النقر ----

        const int ClickMan = 10;
        const int ClickStink = 20;

        /// <summary>مناطق الجرائد الثلاث.</summary>
        static readonly RectInt[] PaperHot =
        {
            R(419, 239, 512, 403),
            R(494, 169, 555, 325),
            R(426,  98, 516, 247),
        };

        /// <summary>مركز التكبير لكل جريدة.</summary>
        static readonly Vector2Int[] ZoomCentre =
        {
            new(183, 236),
            new(349, 246),
            new(140, 185),
        };

        /// <summary>ترتيب فحص المرور فوق الجرائد.</summary>
        static readonly int[] HoverOrder = { 1, 0, 2 };

        /// <summary>
        /// Takes corner coordinates and returns x, y, width, height, so R(419, 239, 512, 403) is a
        /// 93 by 164 rect. The hover test compares against xMax and yMax inclusively.
        /// </summary>
        static RectInt R(int x1, int y1, int x2, int y2)
            => new(x1, y1, x2 - x1, y2 - y1);

        protected override string Library => Lib;
        protected override string Background => "KIOSK";
        /// <summary>
        /// Asleep, the seller gives -1, which item use reads as no partner in the room.
        /// </summary>
        protected override int DefaultDialogPartner
            => Awake ? Talkers.Kiosk : -1;

        /// <summary>
        /// البائع مستيقظ حين تحمل الجرائد خبراً مثيراً.
        /// </summary>
        bool Awake => App.Session?.World.Newspapers.IsInteresting ?? false;

        SmackerPerson _man;

        /// <summary>
        /// Zoom level per newspaper, from 0 hidden to 100 full size, indexed like PaperHot and
        /// ZoomCentre.
        /// </summary>
        readonly float[] _zoom = new float[3];

        protected override void OnCreate()
        {
            _man = new SmackerPerson(Assets, App.Audio, 0);
            _man.Clip(0, "K_LeseR.smk", 120, 205, Mood.Idle, "A1:1", 1, 1, 40, 80, true, null);
            _man.Clip(1, "K_Seite.smk", 120, 205, Mood.Idle, "A1:2", 1, 1, 0, 0, false, null);
            _man.Clip(2, "K_LeseL.smk", 120, 205, Mood.Idle, "A1:3", 1, 1, 40, 80, true, null);
            _man.Clip(3, "K_Turn.smk", 120, 205, Mood.Idle, "A3:0 A1:4", 1, 1, 0, 0, false, "k_turn.raw");
            _man.Clip(4, "K_Seite.smk", 120, 205, Mood.Idle, "A1:3", 1, 1, 0, 0, false, null);
            _man.SetDesired(Mood.None, Mood.None, Mood.None);
        }

        protected override void OnRoomEnter()
        {
            // البائع النائم يشخر.
            if (!Awake) PlayAmbientLoop("Schnarch.raw");
        }

        // ---- العرض ----
        public override void Animate(float dt)
        {
            // The seller's animation only advances while he is awake; asleep he is a still image.
            if (Awake) _man.Update(dt);

            var m = App.InputNow.Mouse;
            int mx = m.x - RX, my = m.y;

            // Zoom moves 200 units a second, so a paper goes from hidden to full in half a second;
            // at dt 0.02 that is 4 units a frame.
            float step = dt * 20f * 10f;

            int hoverTarget = -1;

            // فوق علبة السخام لا تُكبَّر أي جريدة.
            bool stinkFront = !HasStinkBomb && mx >= 158 && mx <= 209
                && my >= 397 && my <= 439;
            // No paper is hovered while a dialog or menu is open, so every zoom then shrinks back
            // toward zero.
            if (!IsDialogOpen && !Menus.IsOpen && !stinkFront)
            {
                // HoverOrder tests paper 1 first, so where its area overlaps another, paper 1
                // wins; the first hit stops the search.
                foreach (int i in HoverOrder)
                    if (mx >= PaperHot[i].xMin && mx <= PaperHot[i].xMax
                        && my >= PaperHot[i].yMin && my <= PaperHot[i].yMax)
                    { hoverTarget = i; break; }
            }

            // The hovered paper grows and the others shrink, each clamped to 0–100.
            for (int i = 0; i < 3; i++)
                _zoom[i] = Mathf.Clamp(_zoom[i] + (i == hoverTarget ? step : -step), 0f, 100f);
        }

        bool HasStinkBomb => App.Session?.Local.HasItem(ItemId.StinkBomb) ?? false;

        // ---- النطاقات التفاعلية ----

        protected override void Hotspots(InputState input)
        {
            Exit(560, 0, 639, 439);
            if (Awake) Hot(167, 179, 339, 429, ClickMan);
            // This is the same box as stinkFront in Animate, and it disappears once the player
            // holds the item.
            if (!HasStinkBomb) Hot(158, 397, 209, 439, ClickStink);
        }

        protected override void OnClick(int id)
        {
            if (id == ClickMan)
                StartDialog(Talkers.Kiosk);
            else if (id == ClickStink)
                StartDialog(Talkers.Kiosk, DialogMedium.Air, 1000);
        }

        // ---- الرسم ----

        protected override void DrawRoom(Screen2D s)
        {
            int rx = RX;
            if (!Awake)
                s.Draw(Assets.Texture(Lib, "SLEEPER"), rx + 180, 170);
            else
                _man.Draw(s, rx, 0);

            if (!HasStinkBomb)
                s.Draw(Assets.Texture(Lib, "STINK"), rx + 158, 397);
        }

        protected override void DrawOverlay(Screen2D s)
        {
            World? w = App.Session?.World;
            if (w == null || IsDialogOpen) return;

            for (int i = 0; i < 3; i++)
            {
                if (_zoom[i] <= 0) continue;
                Texture tex = Paper(i, w);
                // The page is scaled around ZoomCentre: a 200-pixel-wide page at zoom 50 is 100
                // wide and starts 50 pixels left of the centre.
                float z = _zoom[i] / 100f;
                float w2 = tex.width * z, h2 = tex.height * z;
                float x = RX + ZoomCentre[i].x - w2 / 2f;
                float y = ZoomCentre[i].y - h2 / 2f;
                // While it grows or shrinks, the page is drawn at its own origin under a scale
                // transform. At full size it is drawn untransformed at the rounded position.
                if (_zoom[i] < 100)
                {
                    s.SetTransform(x, y, z);
                    NewspaperPage.Draw(s, App, w, i, 0, 0);
                    s.ResetTransform();
                }
                else
                {
                    NewspaperPage.Draw(s, App, w, i, Mathf.RoundToInt(x), Mathf.RoundToInt(y));
                }
            }
        }

        /// <summary>
        /// Picks the same background as NewspaperPage.Draw, so the scaled size matches the page
        /// actually drawn.
        /// </summary>
        Texture Paper(int i, World w) => Assets.Texture(Lib, i switch
        {
            1 => "PAPER2",
            0 => NewspaperPage.HasPicture(w, 0) ? "PAPER1" : "PAPER1A",
            _ => "PAPER3",
        });
    }
}
