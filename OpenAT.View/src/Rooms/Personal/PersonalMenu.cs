/*
 * Shows a paged folder of workers of one type and lets the local player act on them. OnOpen
 * filters the world's workers once into a list of record indices: in hire mode the jobless ones,
 * otherwise the player's own. Page 0 is a cover with totals, and page n shows the worker at list
 * position n−1. Update hit-tests the arrows and buttons, then sends hire, fire, salary or
 * assignment commands to the World, while Draw renders the cover or the record with hover bands
 * over the same rectangles. OpenPlaneJob swaps this folder for a plane list and reopens a copy of
 * it afterwards.
 */
using System.Collections.Generic;
using OpenAT.Sim;
using OpenAT.Sim.Finance;
using OpenAT.Sim.Staff;
using OpenAT.View.Render;
using OpenAT.View.UI;
using OpenAT.View.UI.Dialog;
using OpenAT.View.UI.Menus;
using UnityEngine;

namespace OpenAT.View.Rooms.Personal
{
    /// <summary>
    /// The personnel agency's folder — "gli/personal.gli": ORDNER1 (the
    /// cover), ORDNER2 (a worker's record), ORDNER3 (next page), KREUZLE.
    /// On the first open the list is filtered from all workers: in hire mode
    /// the free ones (employer 101), otherwise the player's own.
    /// </summary>
    public sealed class PersonalMenu : PopupMenu
    {
        /// <summary>
        /// The texture library that holds the folder images drawn by Draw.
        /// </summary>
        const string Lib = "gli/personal.gli";

        /// <summary>
        /// Holds 1 for the shared advisor folder; Matches then tests IsAdvisor instead of comparing
        /// types.
        /// </summary>
        readonly int _type;
        readonly bool _hire;
        /// <summary>
        /// Indices into W.Workers.Workers in world order, so page p shows the record at _workers[p
        /// − 1].
        /// </summary>
        readonly List<int> _workers = new List<int>();   // the filtered record indices
        /// <summary>
        /// Can come from the constructor, so OnOpen clamps it to 0.._workers.Count once the list is
        /// known.
        /// </summary>
        int _page;                                       // 0 — the cover page
        float _repeatAt;
        /// <summary>
        /// 0 when no arrow is held; −1 or +1 gives the direction of the auto-repeat that Update
        /// drives.
        /// </summary>
        int _repeatDir;
        /// <summary>
        /// Makes OnOpen build the list only once; a copy made by OpenPlaneJob sets it so its
        /// inherited list is not rebuilt.
        /// </summary>
        bool _listed;

        public PersonalMenu(int type, bool hire, int page = 0)
        {
            _type = WorkerType.IsAdvisor(type) ? 1 : type;   // all advisors share one folder
            _hire = hire;
            _page = page;
        }

        public override int Type => MenuIds.Personal;
        public override Vector2Int Size => new Vector2Int(261, 330);   // ORDNER1
        public override Vector2Int? FixedPos => new Vector2Int(189, 55);
        public override Texture Background => Assets.Texture(Lib, "ORDNER1");

        World W => App.Session.World;
        Player P => App.Session.Local;

        bool Matches(Worker wk)
        {
            return _type == 1 ? wk.IsAdvisor : wk.Type == _type;
        }

        /// <summary>
        /// Fills the list once and plays the paper sound.
        /// </summary>
        public override void OnOpen()
        {
            if (_listed)
            {
                return;
            }
            _listed = true;
            List<Worker> all = W.Workers.Workers;
            for (int i = 0; i < all.Count; i++)
            {
                Worker wk = all[i];
                if (!Matches(wk))
                {
                    continue;
                }
                // Only workers that pass Matches get here; hire mode keeps the jobless ones, other
                // modes keep the local player's own.
                bool own = _hire ? wk.Employer == WorkerType.Jobless : wk.Employer == P.Index;
                if (own)
                {
                    _workers.Add(i);
                }
            }
            // The upper bound equals Pages − 1, so a too-large starting page shows the last
            // record. With 3 workers, page 5 becomes 3.
            _page = Mathf.Clamp(_page, 0, _workers.Count);
            App.Audio.Play("SOUND/pap3.raw");
        }

        /// <summary>
        /// Three workers give 4 pages, numbered 0..3.
        /// </summary>
        int Pages => _workers.Count + 1;                 // the cover page is #0
        /// <summary>The shown candidate, or null on the cover page.</summary>
        Worker Current => _page < 1 || _page > _workers.Count ? null : W.Workers[_workers[_page - 1]];
        /// <summary>
        /// Gives the record index used by the commands, or −1 on the cover.
        /// </summary>
        int CurrentIndex => _page < 1 || _page > _workers.Count ? -1 : _workers[_page - 1];

        void Flip(int dir)
        {
            // At either end the clamp returns the same page, so no flip, sound or advisor remark
            // happens.
            int page = Mathf.Clamp(_page + dir, 0, Pages - 1);
            if (page == _page)
            {
                return;
            }
            _page = page;
            Paper();
            // In hire mode every flip onto a candidate can queue the advisor's remark; a comment
            // id of 0 or less, or a missing text, queues nothing.
            if (_hire && CurrentIndex >= 0)
            {
                // the per-candidate remark of the advisor
                int comment = P.ApplicantComment(CurrentIndex);
                string text = comment > 0 ? Assets.StdText.Get("Advi", comment) : null;
                if (text != null)
                {
                    App.Advisors.Queue(AdvisorKind.Personnel, DialogText.Format(text, Current.Name), AdvisorUrgency.Comment);
                }
            }
        }

        /// <summary>
        /// Left press: the arrows (with the 0.9/0.3 s repeat), and per mode
        /// hire/fire, the salary down/up or the plane assignment of own
        /// pilots and attendants.
        /// </summary>
        public override void Update(InputState input, Vector2Int l)
        {
            Worker wk = Current;
            // The left arrow is live only past the cover, and the right arrow only before the last
            // page and when the left one is not hit.
            bool left = _page > 0 && Hot(l, 0, 5, 35, 330, 0, CursorLook.Left);
            bool right = !left && _page < Pages - 1 && Hot(l, 230, 302, 260, 330, 0, CursorLook.Right);
            bool hire = false, fire = false, sDown = false, sUp = false, plane = false;
            // Buttons are tested only for a shown record and only in the mode where DrawWorker
            // draws their band.
            if (wk != null)
            {
                if (_hire && wk.Employer == WorkerType.Jobless)
                {
                    hire = Hot(l, 40, 254, 250, 268);
                }
                if (!_hire && wk.Employer == P.Index)
                {
                    fire = Hot(l, 40, 256, 200, 268);
                    sDown = Hot(l, 40, 269, 200, 281);
                    sUp = Hot(l, 40, 282, 200, 295);
                }
                // The plane button works in both modes, but only for the player's own pilots and
                // attendants.
                if (wk.Employer == P.Index && (wk.IsPilot || wk.IsAttendant))
                {
                    plane = Hot(l, 40, 178, 260, 200);
                }
            }
            // the held arrow
            if (!input.LeftHeld)
            {
                // Releasing the button stops the repeat.
                _repeatDir = 0;
            }
            else if (_repeatDir != 0 && (left || right) && Time.unscaledTime >= _repeatAt)
            {
                // Repeats run only while the pointer stays on an arrow. The first comes 0.9 s
                // after the press, then one every 0.3 s.
                Flip(_repeatDir);
                _repeatAt = Time.unscaledTime + 0.3f;
            }
            if (!input.LeftDown)
            {
                return;
            }
            // A press on an arrow flips at once and arms the repeat, so no button below is
            // checked.
            if (left || right)
            {
                _repeatDir = left ? -1 : 1;
                _repeatAt = Time.unscaledTime + 0.9f;
                Flip(_repeatDir);
                return;
            }
            World w = W;
            // idx is −1 only on the cover, where all buttons are false because wk is null.
            int me = P.Index, idx = CurrentIndex;
            if (hire)
            {
                // The sound plays only when the command reports Ok. The worker stays in the list
                // and is then drawn as already hired.
                if (w.Execute(new HireWorkerCommand(me, idx, false)).Ok)
                {
                    App.Audio.Play("SOUND/paptake.raw");
                }
                return;
            }
            // The results of fire and salary commands are not checked.
            if (fire) { w.Execute(new FireWorkerCommand(me, idx, false)); return; }
            if (sDown) { w.Execute(new ChangeSalaryCommand(me, idx, true)); return; }
            if (sUp) { w.Execute(new ChangeSalaryCommand(me, idx, false)); return; }
            if (plane) { OpenPlaneJob(idx); }
        }

        /// <summary>
        /// The plane list; a pick assigns the worker, and closing the list
        /// reopens this folder on the same page.
        /// </summary>
        void OpenPlaneJob(int worker)
        {
            // Stored in locals because the closures below run after this folder has been closed.
            MenuHost host = Host;
            int page = _page;
            NotepadListMenu list = new NotepadListMenu(MenuIds.PlaneJob, "gli/list.gli");
            foreach (PlaneSnapshot p in W.OperationsBridge.Planes(W, P))
            {
                list.Rows.Add(new NotepadListMenu.Row { Name = p.Name, Tag = p.Id });
            }
            list.Title0 = Std("Jobs", 1102);
            int me = P.Index;
            // The copy gets the same page and list, and _listed makes its OnOpen return early. It
            // is therefore not refiltered, plays no sound and is not clamped.
            PersonalMenu reopen = new PersonalMenu(_type, _hire, page);
            reopen._listed = true;
            reopen._workers.AddRange(_workers);
            // Tag carries the plane Id and is cast back to int for the assignment.
            list.Picked = (i, row) => W.Execute(new AssignWorkerCommand(me, worker, (int)row.Tag));
            list.Closed = () =>
            {
                // Reopens the folder only if nothing else has been opened by then.
                if (host.Current == null)
                {
                    host.Open(reopen, null, 1f, false);
                }
            };
            // This folder closes before the list opens, so only one of them is shown at a time.
            Close();
            host.Open(list, null, 1f, false);
        }

        /// <summary>Right quits the folder (the paper is put back).</summary>
        public override void OnRightClick()
        {
            App.Audio.Play("SOUND/pap2.raw");
            Close();
        }

        public override void Draw(Screen2D s, int x, int y, Vector2Int l)
        {
            s.Draw(Background, x, y);
            BitmapFont font = Kit.SmallBlack;
            Worker wk = Current;
            if (wk == null)
            {
                DrawCover(s, x, y, font);
            }
            else
            {
                s.Draw(Assets.Texture(Lib, "ORDNER2"), x, y);
                DrawWorker(s, x, y, font, wk, l);
            }
            // The next-page corner is drawn only when a further page exists.
            if (_page < Pages - 1)
            {
                s.Draw(Assets.Texture(Lib, "ORDNER3"), x + 225, y + 294);
            }
        }

        /// <summary>ORDNER1: the title, the count and the average salary.</summary>
        void DrawCover(Screen2D s, int x, int y, BitmapFont font)
        {
            Assets.Font("inkfont.mcf").Draw(s, x + 145, y + 38,
                Std("Jobs", 1000 + (_type == 1 ? 0 : _type)), TextAlign.Center);
            font.Draw(s, x + 145, y + 70, DialogText.Format(Std("Jobs", _hire ? 5001 : 5000), (long)_workers.Count), TextAlign.Center);
            if (_workers.Count == 0)
            {
                return;
            }
            // Summed as long and divided as an integer, so the average truncates. Salaries 1000,
            // 1500 and 2001 give 1500. The early return above rules out a division by zero.
            long sum = 0;
            foreach (int i in _workers)
            {
                sum += W.Workers[i].Salary;
            }
            font.Draw(s, x + 145, y + 88, DialogText.Format(Std("Jobs", 5010), sum / _workers.Count), TextAlign.Center);
        }

        /// <summary>
        /// ORDNER2: the record (name, type, sex, salary, talent, age,
        /// happiness, plane, comment) and the mode buttons; page number with
        /// max pages.
        /// </summary>
        void DrawWorker(Screen2D s, int x, int y, BitmapFont font, Worker wk, Vector2Int l)
        {
            int col = x + 40;
            Assets.Font("inkfont.mcf").Draw(s, col, y + 10, wk.Name ?? "", TextAlign.Left);
            // The entry depends on both type and sex: 2000 + type + 1000 × sex.
            font.Draw(s, col, y + 80, Std("Jobs", 2000 + wk.Type + 1000 * wk.Sex), TextAlign.Left);
            font.Draw(s, col, y + 93, DialogText.Format(Std("Jobs", 5050), (long)wk.Salary), TextAlign.Left);
            // Talent is divided by 10 and clamped, so it selects entries 5020..5030. A talent of
            // 57 gives 5025.
            font.Draw(s, col, y + 106, Std("Jobs", 5020 + Mathf.Clamp(wk.Talent / 10, 0, 10)), TextAlign.Left);
            font.Draw(s, col, y + 119, DialogText.Format(Std("Jobs", 1105), (long)wk.Age), TextAlign.Left);

            bool mine = wk.Employer == P.Index;
            if (mine)
            {
                // happiness (−100..100) → % (0..100)
                font.Draw(s, col, y + 132, DialogText.Format(Std("Jobs", 5055), (long)Mathf.Clamp((wk.Happiness + 100) / 2, 0, 100)), TextAlign.Left);
                // the assigned plane and the button to change it
                if (wk.IsPilot || wk.IsAttendant)
                {
                    string planeName = null;
                    // −1 means no plane. If the id matches none of the player's planes, the name
                    // stays null and entry 1100 is shown as well.
                    if (wk.PlaneId != -1)
                    {
                        foreach (PlaneSnapshot p in W.OperationsBridge.Planes(W, P))
                        {
                            if (p.Id == wk.PlaneId)
                            {
                                planeName = p.Name;
                            }
                        }
                    }
                    font.DrawBlock(s, new RectInt(col, y + 155, 210, 24),
                        planeName == null ? Std("Jobs", 1100) : DialogText.Format(Std("Jobs", 1101), planeName),
                        Color.white, TextAlign.Left);
                    Band(s, x, y, l, 40, 178, 260, 200);
                    font.Draw(s, col, y + 181, Std("Jobs", 1102), TextAlign.Left);
                }
            }
            // the comment of a free worker
            if (!mine && wk.Employer == WorkerType.Jobless && !string.IsNullOrEmpty(wk.Comment))
            {
                font.DrawBlock(s, new RectInt(col, y + 184, 205, 66), wk.Comment, Color.white, TextAlign.Left);
            }
            // Jobless workers get the hire band only in hire mode. Own workers in hire mode get a
            // notice and a cross without a band. Own workers otherwise get the fire and salary
            // bands.
            if (!mine && wk.Employer == WorkerType.Jobless)
            {
                if (_hire)
                {
                    Band(s, x, y, l, 40, 254, 250, 268);
                    font.Draw(s, col, y + 258, Std("Jobs", 5060), TextAlign.Left);
                }
            }
            else if (mine && _hire)
            {
                font.Draw(s, col, y + 258, Std("Jobs", 5064), TextAlign.Left);
                s.Draw(Assets.Texture(Lib, "KREUZLE"), x + 216, y + 235);
            }
            else if (mine)
            {
                Band(s, x, y, l, 40, 256, 200, 268);
                font.Draw(s, col, y + 258, Std("Jobs", 5061), TextAlign.Left);
                Band(s, x, y, l, 40, 269, 200, 281);
                font.Draw(s, col, y + 271, DialogText.Format(Std("Jobs", 5062)), TextAlign.Left);
                Band(s, x, y, l, 40, 282, 200, 295);
                font.Draw(s, col, y + 284, DialogText.Format(Std("Jobs", 5063)), TextAlign.Left);
            }
            // 1020: the page number and max pages
            font.Draw(s, x + 145, y + 306, DialogText.Format(Std("Jobs", 1020), (long)_page, (long)(Pages - 1)), TextAlign.Center);
        }

        /// <summary>
        /// Draws the hover highlight when l lies in the rectangle, given relative to the folder. It
        /// uses the same coordinates that Update passes to Hot for each button.
        /// </summary>
        static void Band(Screen2D s, int x, int y, Vector2Int l, int x1, int y1, int x2, int y2)
        {
            // Both ends are inclusive, and the highlight height adds 1 to match.
            if (l.x >= x1 && l.x <= x2 && l.y >= y1 && l.y <= y2)
            {
                HoverBand(s, new RectInt(x + x1, y + y1, x2 - x1, y2 - y1 + 1));
            }
        }
    }
}
