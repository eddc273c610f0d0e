/*
 * Runs a plane editor screen over a PlaneDesignEditor, a library of design files and a part
 * catalog. Each frame, Update and Hotspots turn the cursor into a hovered id (_hover) and a snap
 * position for any carried part (_snap). OnClick and RightClick then change the design through the
 * editor, pick parts up into _carry, or move between design files. DrawRoom renders the board, the
 * strips and the stats from that same state. The strip flags in _enabled must be refreshed through
 * UpdateSlots after every change to the parts. The current design is saved before switching files
 * and when leaving.
 */
using System.Collections.Generic;
using System.IO;
using OpenAT.Formats;
using OpenAT.Sim.Data;
using OpenAT.View.Rooms.Framework;
using OpenAT.View.Screens;
using OpenAT.View.UI;
using OpenAT.View.UI.Dialog;
using OpenAT.View.UI.Menus;
using OpenAT.View.Render;
using UnityEngine;

namespace OpenAT.View.Rooms.Designer
{
    /// <summary>
    /// The plane editor (room 124): build a plane from the catalog's parts, see its stats, name the design
    /// and keep a library of designs.
    /// </summary>
    [Room(RoomIds.Editor), ScreenName("editor")]
    public sealed class EditorRoom : RoomScreen
    {
        /// <summary>
        /// The asset library every bitmap and texture here is read from; it is also what the
        /// Library override returns.
        /// </summary>
        private const string Lib = "room/editor.gli";
        /// <summary>
        /// Strip buttons take ids i*100+100, +101 and +105 for strips 0..4, so 100..505. That range
        /// sits between IdRename and IdPrev, and IdPart plus a part's index covers the placed
        /// parts, so no two hotspots share an id.
        /// </summary>
        private const int IdRename = 10;
        private const int IdPrev = 800;
        private const int IdNext = 801;
        private const int IdDelete = 900;
        private const int IdNew = 901;
        private const int IdCancel = 998;
        private const int IdOk = 999;
        private const int IdPart = 10000;
        private const int RY = 0;

        /// <summary>The bitmaps of the part variants, in catalog order.</summary>
        private static readonly string[] PartBitmaps = Names(
            ("BODY_A", 5), ("CPIT_A", 5), ("HECK_A", 7), ("RWNG_A", 6), ("MOT_A", 8), ("LWNG_A", 6));
        /// <summary>The toolbar strips' variant bitmaps, S_B_01..S_M_08, each numbered from 01.</summary>
        private static readonly string[] StripBitmaps = Names(
            ("S_B_", 5), ("S_C_", 5), ("S_H_", 7), ("S_W_", 6), ("S_M_", 8));
        /// <summary>Where each strip's bitmaps begin: each strip begins where the previous ended.</summary>
        private static readonly int[] StripFirst = { 0, 5, 10, 17, 23 };

        /// <summary>
        /// Set once in OnCreate: the catalog first, then the library, then an editor built over
        /// both.
        /// </summary>
        private PlaneDesignLibrary _lib;
        private PlaneDesignEditor _ed;
        private PlaneDesignCatalog _cat;
        /// <summary>The filename the current design lives under within the library.</summary>
        private string _file;
        /// <summary>The part on the cursor, by short name.</summary>
        private string _carry;
        /// <summary>
        /// The selected variant index of each of the five strips, kept within
        /// 0..SlotVariants[slot]-1 by the wrap in OnClick.
        /// </summary>
        private readonly int[] _sel = new int[5];
        /// <summary>
        /// Which strips may be used; only the first is on until UpdateSlots replaces the array with
        /// the editor's answer.
        /// </summary>
        private bool[] _enabled = { true, false, false, false, false };
        /// <summary>
        /// 1 when the carried part came from a strip and 0 otherwise. -1 right after a part was
        /// lifted off the board, which stops the next LeftUp from placing it. LeftUp then resets it
        /// to 0.
        /// </summary>
        private int _drag;
        /// <summary>
        /// Recomputed in every Update from the carried part and the cursor; it is default when
        /// nothing is carried.
        /// </summary>
        private DesignSnap _snap;
        /// <summary>
        /// The id under the cursor, rebuilt from -1 by each Hotspots call; later matches there
        /// override earlier ones.
        /// </summary>
        private int _hover = -1;
        /// <summary>
        /// Outline textures by part short name; a null entry is cached too when a part has no
        /// bitmap.
        /// </summary>
        private readonly Dictionary<string, Texture2D> _outlines = new Dictionary<string, Texture2D>();

        /// <summary>The editor's ambient loop.</summary>
        private AudioSource _loop;

        protected override string Library => Lib;
        protected override string Background => "EDITOR";
        private UiKit Kit => App.Ui.Kit;

        /// <summary>The name a new design gets — "noname" if the text is missing.</summary>
        private string DefaultName => Assets.StdText.Get("Misc", 8210) ?? "noname";

        /// <summary>
        /// The editor receives SizeOf so it can measure parts by their bitmaps; a phone pane stops
        /// after that, before any file is touched.
        /// </summary>
        protected override void OnCreate()
        {
            _cat = DesignFiles.Catalog(App);
            _lib = DesignFiles.Library(App);
            _ed = new PlaneDesignEditor(_cat, new PlaneDesign { Name = DefaultName }, SizeOf);
            if (IsPhonePane)
                return;
            // The directory has to exist before the library is asked about or writes any file.
            _lib.EnsureDirectory();
            // Start with the first design file, if there is one.
            _file = "data.plane";
            if (_lib.Exists(_file))
                LoadDesign(_file);
            // Slots must be refreshed first, because SkipUnusableWing reads the wing strip's
            // enabled flag.
            UpdateSlots();
            // Move the wing strip onto a usable variant.
            _sel[3] = _ed.SkipUnusableWing(_sel[3], 1, _enabled[3]);
        }

        protected override void OnRoomEnter()
        {
            // The loop plays only when the stored ambience volume is above zero, and that volume
            // defaults to 1 when unset.
            if (PlayerPrefs.GetFloat("OpenAT.AmbienceVolume", 1f) > 0f)
                _loop = App.Audio.PlayLoop("SOUND/secure.raw", 0.6f);
        }

        /// <summary>
        /// The outline textures are created at runtime, so they are destroyed here. The cache is
        /// emptied so a later visit builds them afresh.
        /// </summary>
        protected override void OnLeaveRoom()
        {
            if (_loop != null)
            {
                App.Audio.StopLoop(_loop);
                _loop = null;
            }
            foreach (var texture in _outlines.Values)
                if (texture != null)
                    Object.Destroy(texture);
            _outlines.Clear();
        }

        private void LoadDesign(string file)
        {
            // A file that fails to load gives a blank design, and an empty name is replaced by the
            // default.
            var design = _lib.Load(file) ?? new PlaneDesign();
            if (string.IsNullOrEmpty(design.Name))
                design.Name = DefaultName;
            _ed.Design = design;
        }

        private void SaveDesign()
        {
            // _file stays null when OnCreate returned early for the phone pane, so nothing is
            // written then.
            if (_file != null)
                _lib.Save(_file, _ed.Design);
        }

        /// <summary>Saves the current design and starts an empty one in a new file, named after its number.</summary>
        private void NewDesign()
        {
            SaveDesign();
            // Falls back to the first file name when the library yields no new one; the number
            // part of that name is appended to the default design name.
            _file = _lib.NewFileName() ?? "data.plane";
            _ed.Design = new PlaneDesign
            {
                Name = DefaultName + PlaneDesignLibrary.NumberPart(_file)
            };
        }

        /// <summary>
        /// Saves the current design, then loads the neighbour in the given direction. With no
        /// neighbour, the same file is reloaded, having just been saved.
        /// </summary>
        private void Step(int add)
        {
            SaveDesign();
            _ed.Design = new PlaneDesign { Name = DefaultName };
            _file = _lib.Next(_file, add) ?? _file;
            LoadDesign(_file);
        }

        private void DeleteCurrent()
        {
            // After the delete, the earlier file is loaded if there is one. Otherwise _file keeps
            // the deleted name, and the blank design is written there on the next save.
            _lib.Delete(_file);
            _ed.Design = new PlaneDesign { Name = DefaultName };
            string next = _lib.Next(_file, -1);
            if (next != null)
            {
                _file = next;
                LoadDesign(next);
            }
        }

        private void ClearBoard()
        {
            _ed.Design.Parts.Clear();
            UpdateSlots();
        }

        /// <summary>The panel's 'clear?' confirmation, which deleting the file shares.</summary>
        private void AskClear(bool deleteFile)
        {
            // The confirmation either deletes the file or clears the board, then refreshes the
            // slots, which DeleteCurrent does not do itself.
            Menus.Open(RequestMenu.Create(RequestMenu.KillPlane, null, () =>
            {
                if (deleteFile) DeleteCurrent(); else ClearBoard();
                UpdateSlots();
            }), new Vector2Int(320, 220));
        }

        protected override void Leave()
        {
            SaveDesign();
            base.Leave();
        }

        /// <summary>The bitmap a part is drawn and hit-tested with, or null.</summary>
        private string PartBitmap(string shortName)
        {
            // Relies on the catalog's part order matching PartBitmaps; an index outside the table
            // gives no bitmap.
            int index = _cat.IndexOfPart(shortName);
            return index >= 0 && index < PartBitmaps.Length ? PartBitmaps[index] : null;
        }

        private (int width, int height) SizeOf(string shortName)
        {
            string bitmap = PartBitmap(shortName);
            var bitmap16 = bitmap != null ? Assets.Bitmap(Lib, bitmap) : null;
            // Parts without a bitmap count as 40 by 40, so the editor always gets a size.
            return bitmap16 != null ? (bitmap16.Width, bitmap16.Height) : (40, 40);
        }

        private Texture2D PartTex(string shortName)
        {
            string bitmap = PartBitmap(shortName);
            return bitmap != null ? Assets.Texture(Lib, bitmap) : null;
        }

        /// <summary>
        /// White where a pixel is empty and a neighbour within one pixel is not — the outline of the
        /// part's bitmap, built once per part and cached.
        /// </summary>
        private Texture2D Outline(string shortName)
        {
            // A cached null is returned as is, so a part with no bitmap is looked up only once.
            if (_outlines.TryGetValue(shortName, out var texture))
                return texture;
            string bitmap = PartBitmap(shortName);
            var bitmap16 = bitmap != null ? Assets.Bitmap(Lib, bitmap) : null;
            // Treats coordinates outside the bitmap as empty; it is only called after the null
            // check below.
            bool Opaque(int x, int y) => x >= 0 && y >= 0 && x < bitmap16.Width && y < bitmap16.Height && bitmap16[x, y] != 0;
            if (bitmap16 == null)
            {
                _outlines[shortName] = null;
                return null;
            }
            // The outline is one pixel larger on every side, so the ring around edge pixels fits;
            // a 10 by 8 bitmap gives a 12 by 10 texture, which callers draw one pixel up and left.
            int width = bitmap16.Width + 2, height = bitmap16.Height + 2;
            var pixels = new Color32[width * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    // Shifts the outline pixel back into bitmap coordinates; opaque pixels of the
                    // part itself stay empty.
                    int sx = x - 1, sy = y - 1;
                    if (Opaque(sx, sy)) continue;
                    bool ring = false;
                    for (int yy = -1; yy <= 1 && !ring; yy++)
                        for (int xx = -1; xx <= 1 && !ring; xx++)
                            if ((xx != 0 || yy != 0) && Opaque(sx + xx, sy + yy)) ring = true;
                    // Pixels that are not on the ring keep the array's default of all zeros, which
                    // is fully transparent.
                    if (ring) pixels[y * width + x] = new Color32(255, 255, 255, 255);
                }
            // Point filtering and clamping keep the one-pixel ring sharp and free of bleeding at
            // the edges.
            texture = new Texture2D(width, height, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                name = "outline " + shortName
            };
            texture.SetPixels32(pixels);
            texture.Apply(updateMipmaps: false);
            _outlines[shortName] = texture;
            return texture;
        }

        /// <summary>
        /// A part is hit only where its bitmap pixel under the cursor is non-zero, measured from
        /// the part's top-left Pos3d position.
        /// </summary>
        private bool HitsPixel(DesignPart p, int mx, int my)
        {
            string bitmap = PartBitmap(p.ShortName);
            var bitmap16 = bitmap != null ? Assets.Bitmap(Lib, bitmap) : null;
            if (bitmap16 == null) return false;
            int x = mx - p.Pos3dX, y = my - p.Pos3dY;
            return x >= 0 && y >= 0 && x < bitmap16.Width && y < bitmap16.Height && bitmap16[x, y] != 0;
        }

        private void UpdateSlots() => _enabled = _ed.EnabledSlots();

        /// <summary>The cursor in canvas space.</summary>
        private Vector2Int MouseCanvas(InputState input) => new Vector2Int(input.Mouse.x - RX, input.Mouse.y);

        /// <summary>
        /// Input counts only when a menu host exists and is closed, no dialog is open, and the
        /// cursor is above the bottom 40 pixels. The snap is still computed so the carried part
        /// follows the cursor.
        /// </summary>
        public override void Update(InputState input, float dt)
        {
            bool active = Menus != null && !Menus.IsOpen && !IsDialogOpen && input.Mouse.y < Screen.Height - 40;
            var m = MouseCanvas(input);
            _snap = _carry != null ? _ed.FindSnap(_carry, m.x, m.y) : default;
            if (active && input.RightDown && !input.Consumed)
            {
                input.Consume();
                RightClick(m);
            }
            if (active && input.LeftUp && !input.Consumed)
                LeftUp();
            base.Update(input, dt);
        }

        /// <summary>
        /// A snapped carried part is placed on release, and whatever Place returns becomes the new
        /// carried part. Every release also moves the wing strip past unusable variants.
        /// </summary>
        private void LeftUp()
        {
            if (_carry != null && _snap.Snapped && _drag != -1)
            {
                _carry = _ed.Place(_carry, _snap, _drag == 1);
                UpdateSlots();
            }
            _drag = 0;
            SkipWing(1);
        }

        /// <summary>Moves the wing strip's selection past variants that can't be used.</summary>
        private void SkipWing(int dir)
        {
            const int wing = 3;
            _sel[wing] = _ed.SkipUnusableWing(_sel[wing], dir, _enabled[wing]);
        }

        /// <summary>
        /// A right click tries three things in order and stops at the first that applies. It first
        /// drops a carried part. Next it removes the hovered placed part, or asks to clear when the
        /// editor needs confirmation. Last it empties the category of the strip under the cursor.
        /// </summary>
        private void RightClick(Vector2Int m)
        {
            if (_carry != null)
            {
                _carry = null;             // just drop the held part
                return;
            }
            if (_hover >= IdPart)
            {
                var blocked = _ed.NeedsClearConfirm(_hover - IdPart);
                if (blocked) AskClear(false);
                else { _ed.Remove(_hover - IdPart); UpdateSlots(); }
                return;
            }
            // Strip i's centre spans x 27+i*127 to 101+i*127; for strip 2, that is 281 to 355.
            for (int i = 0; i < 5; i++)
                if (m.x >= 27 + i * 127 && m.x <= 101 + i * 127 && m.y >= 363 && m.y <= 436)
                {
                    // Emptying the body strip while other parts are placed goes through the clear
                    // confirmation.
                    if (i == 0 && _ed.Design.Parts.Count > 1) AskClear(false);
                    else { _ed.RemoveCategory(i); UpdateSlots(); }
                    return;
                }
        }

        /// <summary>
        /// Hotspots are tested in order, and a later match overrides _hover. Placed parts are
        /// skipped while something is carried, so the board cannot be picked from during a drag.
        /// </summary>
        protected override void Hotspots(InputState input)
        {
            var m = MouseCanvas(input);
            _hover = -1;
            if (Hot(602, 192, CanvasWidth, 224, IdCancel, 0, CursorLook.Exit)) _hover = IdCancel;
            if (Hot(602, 158, CanvasWidth, 188, IdOk, 0, CursorLook.Exit)) _hover = IdOk;
            if (Hot(0, 192, 38, 224, IdDelete)) _hover = IdDelete;
            if (Hot(0, 158, 38, 188, IdNew)) _hover = IdNew;
            if (Hot(185, 0, 212, 23, IdPrev)) _hover = IdPrev;
            if (Hot(438, 0, 465, 23, IdNext)) _hover = IdNext;
            if (Hot(212, 0, 438, 15, IdRename)) _hover = IdRename;
            for (int i = 0; i < 5; i++)
                if (_enabled[i])
                {
                    // The left arrow, right arrow and centre of each enabled strip; strip 2 gives
                    // ids 300, 301 and 305.
                    if (Hot(4 + i * 127, 370, 27 + i * 127, 426, i * 100 + 100)) _hover = i * 100 + 100;
                    if (Hot(101 + i * 127, 370, 124 + i * 127, 426, i * 100 + 101)) _hover = i * 100 + 101;
                    if (Hot(27 + i * 127, 363, 101 + i * 127, 436, i * 100 + 105)) _hover = i * 100 + 105;
                }
            if (_carry != null) return;
            // Engines first, then the rest; walk the board in reverse so the last drawn wins.
            var parts = _ed.Design.Parts;
            // Parts whose short name starts with 'M' are tested in the first pass, so they win
            // over any overlapping part. Each pass scans from the end of the list, and the first
            // hit returns.
            for (int pass = 1; pass <= 2; pass++)
                for (int i = parts.Count - 1; i >= 0; i--)
                {
                    bool harder = parts[i].ShortName.Length > 0 && parts[i].ShortName[0] == 'M';
                    if (harder == (pass == 1) && HitsPixel(parts[i], m.x, m.y))
                    {
                        Hot(m.x, m.y, m.x, m.y, IdPart + i);
                        _hover = IdPart + i;
                        return;
                    }
                }
        }

        protected override void OnClick(int id)
        {
            switch (id)
            {
                case IdCancel:
                    App.Rooms.Leave();
                    break;
                case IdRename:
                    Menus.Open(new TextEntryMenu(MenuIds.RenameEditPlane, 3099, _ed.Design.Name, n => _ed.Design.Name = n, new object[] { _ed.Design.Name }),
                        new Vector2Int(320, 10));
                    break;
                case IdDelete:
                    // A design with one part or none is deleted without asking.
                    if (_ed.Design.Parts.Count > 1) AskClear(true); else { DeleteCurrent(); UpdateSlots(); }
                    break;
                case IdNew:
                    NewDesign();
                    UpdateSlots();
                    break;
                case IdPrev:
                    Step(-1);
                    UpdateSlots();
                    break;
                case IdNext:
                    Step(1);
                    UpdateSlots();
                    break;
                default:
                    // Clicking a placed part lifts it into the carry, unless the editor asks for
                    // the board to be cleared first.
                    if (id >= IdPart)
                    {
                        int i = id - IdPart;
                        bool blocked = _ed.NeedsClearConfirm(i);
                        if (blocked) AskClear(false);
                        else
                        {
                            _carry = _ed.Remove(i);
                            _drag = -1;
                            UpdateSlots();
                        }
                        break;
                    }
                    if (id >= 100 && id < 600) // strip buttons: 0 previous variant, 1 next variant, 5 pick it up
                    {
                        // Splits a strip id into strip and action. For example, 305 is strip 2,
                        // action 5.
                        int slot = id / 100 - 1, kind = id % 100;
                        int count = PlaneDesignEditor.SlotVariants[slot];
                        // Wraps the selection; with 5 variants and selection 0, stepping back
                        // gives (0-1+5)%5 = 4.
                        if (kind == 0) _sel[slot] = (_sel[slot] - 1 + count) % count;
                        else if (kind == 1) _sel[slot] = (_sel[slot] + 1) % count;
                        else if (kind == 5) { _carry = PlaneDesignEditor.VariantName(slot, _sel[slot]); _drag = 1; }
                        // Unusable wing variants are skipped in the direction of the step, and a
                        // pickup counts as forward.
                        if (slot == 3) SkipWing(kind == 0 ? -1 : 1);
                        // A held part of this strip's category follows the strip's selection.
                        if (kind <= 1 && _carry != null && _carry[0] == PlaneDesignEditor.SlotCategory[slot])
                            _carry = PlaneDesignEditor.VariantName(slot, _sel[slot]);
                    }
                    break;
            }
        }

        /// <summary>
        /// Missing textures are skipped, and canvas x is shifted by RX to reach screen space.
        /// </summary>
        private void Blit(Screen2D s, Texture2D t, int x, int y)
        {
            if (t != null) s.Draw(t, RX + x, y);
        }

        private void Button(Screen2D s, string prefix, int id, int x, int y)
        {
            // Frame 0 is idle, 1 is hovered and 2 is hovered with the left button held; no frame
            // highlights while a menu or dialog is open.
            int frame = _hover == id && !Menus.IsOpen && !IsDialogOpen ? (App.InputNow.LeftHeld ? 2 : 1) : 0;
            Blit(s, Assets.Texture(Lib, prefix + frame), x, y);
        }

        protected override void DrawRoom(Screen2D s)
        {
            var parts = _ed.Design.Parts;
            bool live = !Menus.IsOpen && !IsDialogOpen;

            // The part on the cursor is drawn in before the first placed part whose depth reaches its own.
            int carryZ = 0;
            // The carried part's depth is its category's base plus its snapped y, plus the ZAdd of
            // the relation it snaps by when it has one.
            if (_carry != null)
                carryZ = PlanePart.ZBaseOf(_carry[0]) + _snap.Pos3dY
                    + (_snap.Relation >= 0 ? _cat.Relations[_snap.Relation].ZAdd : 0);
            bool carryDrawn = false;
            for (int i = 0; i < parts.Count; i++)
            {
                var part = parts[i];
                // The carried part is drawn once, just before the first placed part, in list
                // order, whose own depth is at least its depth.
                if (_carry != null && !carryDrawn && carryZ <= PlanePart.ZBaseOf(part.ShortName[0]) + part.Pos3dY)
                {
                    Blit(s, PartTex(_carry), _snap.Pos3dX, _snap.Pos3dY);
                    carryDrawn = true;
                }
                Blit(s, PartTex(part.ShortName), part.Pos3dX, part.Pos3dY);
            }
            if (parts.Count > 0) DrawStats(s);
            // When no placed part is deep enough, the carried part is drawn last, over the stats
            // block too.
            if (_carry != null && !carryDrawn)
                Blit(s, PartTex(_carry), _snap.Pos3dX, _snap.Pos3dY);
            if (_carry != null && _snap.Snapped && live)
            {
                // The outlines of the carried part and its twin mark the snap spot. Both are
                // offset by one pixel to match the outline's border.
                Blit(s, Outline(_carry), _snap.Pos3dX - 1, _snap.Pos3dY - 1);
                string twin = PlaneDesignEditor.TwinOf(_carry);
                if (twin != null)
                    Blit(s, Outline(twin), _snap.TwinPos3dX - 1, _snap.TwinPos3dY - 1);
            }
            // The board's frame draws over the parts.
            Blit(s, Assets.Texture(Lib, "MASKE_O"), 0, 0);
            Blit(s, Assets.Texture(Lib, "MASKE_U"), 0, 343);

            Kit.NormalGreen.Draw(s, RX + 332, 7, _ed.Design.Name ?? "", TextAlign.Center);
            for (int i = 0; i < 5; i++)
            {
                // Picks the strip's bitmap from that strip's run; strip 2 with selection 3 gives
                // index 10+3 = 13, which is S_H_04.
                var tex = Assets.Texture(Lib, StripBitmaps[StripFirst[i] + _sel[i]]);
                if (tex == null) continue;
                // Each strip bitmap is centred on x = 66+127*i, y = 399.
                int x = 66 + 127 * i - tex.width / 2;
                int y = 399 - tex.height / 2;
                if (_enabled[i])
                    Blit(s, tex, x, y);
                else // disabled strips are drawn faded
                    s.Draw(tex, RX + x, y, new Color32(255, 255, 255, 110));
                if (_enabled[i])
                {
                    Button(s, "BUT_TL", i * 100 + 100, 4 + i * 127, 370);
                    Button(s, "BUT_TR", i * 100 + 101, 101 + i * 127, 370);
                }
            }
            Button(s, "CANCEL", IdCancel, 602, 192);
            Button(s, "DELETE", IdDelete, 0, 192);
            Button(s, "NEW", IdNew, 0, 158);
            Button(s, "OK", IdOk, 602, 158);
            Button(s, "BUT_DL", IdPrev, 185, 0);
            Button(s, "BUT_DR", IdNext, 438, 0);

            // The hover id is checked against the part count, because the board may have changed
            // since Hotspots ran.
            if (live && _carry == null && _hover >= IdPart && _hover - IdPart < parts.Count)
            { // outline the placed part under the cursor
                var p = parts[_hover - IdPart];
                Blit(s, Outline(p.ShortName), p.Pos3dX - 1, p.Pos3dY - 1);
            }
        }

        /// <summary>
        /// Missing texts become empty strings, so formatting never receives null.
        /// </summary>
        private string Std(string group, int id) => Assets.StdText.Get(group, id) ?? "";

        /// <summary>
        /// The stat block at x=480, black then green over an eight-way smear, the hovered strip variant's
        /// numbers instead when one is under the cursor, and the error text last.
        /// </summary>
        private void DrawStats(Screen2D s)
        {
            // Wing weight is the weight of each part starting with 'L' or 'R', times 7; two wings
            // of weight 100 show 1400 in litres.
            var stats = _ed.Design.Stats(_cat);
            long cost = stats.Cost;
            int weight = stats.Weight, seats = stats.Seats, burn = stats.Burn, noise = stats.Noise, maint = stats.Maintenance;
            int speed = stats.Speed, range = stats.Range;
            int wingWeight = 0;
            foreach (var p in _ed.Design.Parts)
                if (p.ShortName.Length > 0 && (p.ShortName[0] == 'L' || p.ShortName[0] == 'R'))
                    wingWeight += (_cat.Part(p.ShortName)?.Weight ?? 0) * 7;

            // Hovering anywhere over an enabled strip shows that variant's own numbers instead.
            // Burn, speed, range and wing weight are zeroed, so their lines are left out.
            if (!Menus.IsOpen && !IsDialogOpen)
            {
                var m = MouseCanvas(App.InputNow);
                for (int i = 0; i < 5; i++)
                    if (_enabled[i] && m.x >= 4 + i * 127 && m.x <= 124 + i * 127 && m.y >= 363 && m.y <= 436)
                    {
                        var variant = _cat.Part(PlaneDesignEditor.VariantName(i, _sel[i]));
                        if (variant == null) break;
                        weight = variant.Weight; seats = variant.Seats; burn = 0; noise = variant.Noise;
                        maint = variant.Maintenance; cost = variant.Cost; speed = 0; wingWeight = 0; range = 0;
                        break;
                    }
            }

            var lines = new List<(int y, string text)>
            {
                (20, DialogText.Format(Std("Misc", 8200), weight)),
            };
            // Seats are passed along with seats / 10; 45 seats also give 4.
            if (seats > 0) lines.Add((35, DialogText.Format(Std("Misc", 8201), seats, seats / 10)));
            if (burn > 0) lines.Add((50, DialogText.Format(Std("Misc", 8202), burn)));
            // The noise label text is chosen from the signed value, while the number shown is its
            // absolute value.
            if (noise != 0) lines.Add((65, DialogText.Format(Std("Misc", 8204), Std("Misc", PlaneDesignEditor.NoiseLabel(noise)), Mathf.Abs(noise))));
            lines.Add((80, DialogText.Format(Std("Misc", 8206), Std("Misc", PlaneDesignEditor.MaintenanceLabel(maint)))));
            if (speed > 0) lines.Add((95, DialogText.Format(Std("Misc", 8207), UiKit.Unit(UiKit.UnitKmh, speed))));
            if (wingWeight > 0) lines.Add((110, Std("Plne", 1008) + ": " + UiKit.Unit(UiKit.UnitL, wingWeight)));
            if (range > 0) lines.Add((125, Std("Plne", 1001) + ": " + UiKit.Unit(UiKit.UnitKm, range)));
            lines.Add((150, DialogText.Format(Std("Misc", 8203), UiKit.Money(cost))));

            var black = Kit.SmallBlack;
            var green = Kit.Stat(4);
            foreach (var (y, text) in lines)
            {
                // Drawing the black text at all nine offsets of a 3 by 3 square, then the green
                // text on top, gives it a dark border.
                for (int dx = -1; dx <= 1; dx++)
                    for (int dy = -1; dy <= 1; dy++)
                        black.Draw(s, RX + 480 + dx, y + dy, text, TextAlign.Left);
                green.Draw(s, RX + 480, y, text, TextAlign.Left);
            }

            // A non-zero error is a Misc text id, and that text is drawn in white below the stats.
            int error = _ed.Design.Error(_cat);
            if (error != 0)
                Kit.Stat(3).DrawBlock(s, new RectInt(RX + 480, 180, 100, 120),
                    Std("Misc", error), Color.white, TextAlign.Left);
        }

        /// <summary>
        /// Expands each prefix into count numbered names from 01; ("BODY_A", 5) gives BODY_A01 to
        /// BODY_A05.
        /// </summary>
        private static string[] Names(params (string prefix, int count)[] groups)
        {
            var result = new List<string>();
            foreach (var (prefix, count) in groups)
                for (int i = 1; i <= count; i++)
                    result.Add(prefix + i.ToString("00"));
            return result.ToArray();
        }
    }
}
