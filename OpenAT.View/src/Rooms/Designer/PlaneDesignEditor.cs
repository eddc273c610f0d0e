using System;
using System.Collections.Generic;
using OpenAT.Sim.Data;

namespace OpenAT.View.Rooms.Designer
{
    /// <summary>Where a carried part would go on the drafting board.</summary>
    public struct DesignSnap
    {
        /// <summary>True when the part has a place to attach to near the cursor.</summary>
        public bool Snapped;
        /// <summary>The catalog relation it would attach by, -1 for none.</summary>
        public int Relation;
        public int Pos3dX, Pos3dY;
        /// <summary>Where the twin part (the other wing) goes with it.</summary>
        public int TwinPos3dX, TwinPos3dY;
    }

    /// <summary>
    /// The editing of a plane design on the drafting board: the five part strips (fuselage,
    /// cockpit, tail, wings, engines) and placing and removing parts. A part goes where one of
    /// the catalog's relations attaches it to a part already on the board (the fuselage to the
    /// middle of the board), offset by the relation; a wing brings its twin on the other side.
    /// </summary>
    public sealed class PlaneDesignEditor
    {
        /// <summary>The number of variants on each strip.</summary>
        public static readonly int[] SlotVariants = { 5, 5, 7, 6, 8 };

        /// <summary>The catalog category letter of each strip's parts; the wing strip holds the right wings.</summary>
        public static readonly string SlotCategory = "BCHRM";

        /// <summary>Where the middle of a fuselage goes on the board.</summary>
        private const int BoardX = 250, BoardY = 180;
        /// <summary>How far outside a part's place the cursor may be and still snap to it.</summary>
        private const int SnapMargin = 20;

        // Misc texts: noise quieter/louder, maintenance low/normal/high.
        private const int NoiseQuieter = 8211, NoiseLouder = 8212;
        private const int MaintenanceLow = 8213, MaintenanceNormal = 8214, MaintenanceHigh = 8215;

        readonly PlaneDesignCatalog _catalog;
        readonly Func<string, (int width, int height)> _sizeOf;

        public PlaneDesign Design;

        public PlaneDesignEditor(PlaneDesignCatalog catalog, PlaneDesign design, Func<string, (int width, int height)> sizeOf)
        {
            _catalog = catalog;
            Design = design;
            _sizeOf = sizeOf;
        }

        /// <summary>The part's short name for a strip's variant, e.g. "B1" for the first fuselage.</summary>
        public static string VariantName(int slot, int variant) => SlotCategory[slot] + (variant + 1).ToString();

        /// <summary>The other wing of a wing part ("R3" and "L3"), or null for other parts.</summary>
        public static string TwinOf(string part)
        {
            if (string.IsNullOrEmpty(part)) return null;
            if (part[0] == 'R') return "L" + part.Substring(1);
            if (part[0] == 'L') return "R" + part.Substring(1);
            return null;
        }

        /// <summary>The Misc text id that names a noise level: quieter below 0, louder above.</summary>
        public static int NoiseLabel(int noise) => noise < 0 ? NoiseQuieter : NoiseLouder;

        /// <summary>The Misc text id that names a maintenance level: low below 0, normal at 0, high above.</summary>
        public static int MaintenanceLabel(int maintenance)
            => maintenance < 0 ? MaintenanceLow : maintenance == 0 ? MaintenanceNormal : MaintenanceHigh;

        /// <summary>Which strips can take a part now.</summary>
        public bool[] EnabledSlots()
        {
            var enabled = new bool[SlotCategory.Length];
            foreach (PartRelation r in _catalog.Relations)
            {
                int slot = SlotCategory.IndexOf(_catalog.Parts[r.To].Category);
                if (slot >= 0 && !enabled[slot] && CanPlace(r)) enabled[slot] = true;
            }
            return enabled;
        }

        /// <summary>The wing variant to show, moved in <paramref name="dir"/> past variants that cannot be used.</summary>
        public int SkipUnusableWing(int variant, int dir, bool enabled)
        {
            const int wing = 3;
            if (!enabled) return variant;
            int n = SlotVariants[wing];
            for (int k = 0; k < n; k++)
            {
                int v = ((variant + k * dir) % n + n) % n;
                int to = _catalog.IndexOfPart(VariantName(wing, v));
                if (_catalog.Relations.Exists(r => r.To == to && CanPlace(r))) return v;
            }
            return variant;
        }

        /// <summary>Where the carried part would attach near the board point.</summary>
        public DesignSnap FindSnap(string part, int x, int y)
        {
            var (w, h) = _sizeOf(part);
            // Not snapped, the part hangs centred on the cursor.
            var snap = new DesignSnap { Relation = -1, Pos3dX = x - w / 2, Pos3dY = y - h / 2 };
            int to = _catalog.IndexOfPart(part);
            if (to < 0) return snap;
            string twin = TwinOf(part);
            long best = long.MaxValue;
            foreach (PartRelation r in _catalog.Relations)
            {
                if (r.To != to || !CanPlace(r)) continue;
                var (px, py) = Where(r, w, h);
                if (x < px - SnapMargin || x > px + w + SnapMargin || y < py - SnapMargin || y > py + h + SnapMargin) continue;
                long dx = x - (px + w / 2), dy = y - (py + h / 2);
                if (dx * dx + dy * dy >= best) continue;
                best = dx * dx + dy * dy;
                snap = new DesignSnap { Snapped = true, Relation = r.Index, Pos3dX = px, Pos3dY = py };
                if (twin != null && TwinRelation(r) is PartRelation tr)
                {
                    var (tw, th) = _sizeOf(twin);
                    (snap.TwinPos3dX, snap.TwinPos3dY) = Where(tr, tw, th);
                }
            }
            return snap;
        }

        /// <summary>Places the carried part at the snap; returns what stays on the cursor.</summary>
        public string Place(string part, DesignSnap snap, bool keep)
        {
            if (!snap.Snapped || snap.Relation < 0 || snap.Relation >= _catalog.Relations.Count) return part;
            PartRelation rel = _catalog.Relations[snap.Relation];
            string twin = TwinOf(part);
            PartRelation twinRel = twin != null ? TwinRelation(rel) : null;
            Add(part, rel, snap.Pos3dX, snap.Pos3dY);
            if (twinRel != null) Add(twin, twinRel, snap.TwinPos3dX, snap.TwinPos3dY);
            return keep ? part : null;
        }

        /// <summary>Whether removing part <paramref name="index"/> takes other parts with it, so the player is asked first.</summary>
        public bool NeedsClearConfirm(int index)
        {
            if (index < 0 || index >= Design.Parts.Count) return false;
            string name = Design.Parts[index].ShortName, twin = TwinOf(name);
            return Design.Parts.Exists(p => p.ParentShortName == name || (twin != null && p.ParentShortName == twin));
        }

        /// <summary>Takes part <paramref name="index"/> off the board; returns its short name for the cursor.</summary>
        public string Remove(int index)
        {
            if (index < 0 || index >= Design.Parts.Count) return null;
            string name = Design.Parts[index].ShortName, twin = TwinOf(name);
            Design.Parts.RemoveAt(index);
            if (twin != null) Design.Parts.RemoveAll(p => p.ShortName == twin);
            Prune();
            return name;
        }

        /// <summary>Takes every part of the strip's category off the board.</summary>
        public void RemoveCategory(int slot)
        {
            char c = SlotCategory[slot], twin = c == 'R' ? 'L' : c;
            Design.Parts.RemoveAll(p => !string.IsNullOrEmpty(p.ShortName) && (p.ShortName[0] == c || p.ShortName[0] == twin));
            Prune();
        }

        /// <summary>A relation can be used when it attaches now and, for a wing, its twin does too.</summary>
        private bool CanPlace(PartRelation r)
        {
            if (!_catalog.CanAttach(Design, r.Index)) return false;
            if (TwinOf(_catalog.Parts[r.To].ShortName) == null) return true;
            PartRelation tr = TwinRelation(r);
            return tr != null && _catalog.CanAttach(Design, tr.Index);
        }

        /// <summary>
        /// The relation that attaches the twin wing to the same parent: the one that stands among
        /// the twin's relations from that parent where <paramref name="r"/> stands among its own.
        /// </summary>
        private PartRelation TwinRelation(PartRelation r)
        {
            int twin = _catalog.IndexOfPart(TwinOf(_catalog.Parts[r.To].ShortName));
            if (twin < 0) return null;
            int rank = 0;
            foreach (PartRelation q in _catalog.Relations)
            {
                if (q == r) break;
                if (q.From == r.From && q.To == r.To) rank++;
            }
            foreach (PartRelation q in _catalog.Relations)
                if (q.From == r.From && q.To == twin && rank-- == 0) return q;
            return null;
        }

        /// <summary>The board part that relation <paramref name="r"/> hangs its part on, null for the fuselage.</summary>
        private DesignPart Parent(PartRelation r)
            => r.From < 0 ? null : Design.Parts.Find(p => p.ShortName == _catalog.Parts[r.From].ShortName);

        /// <summary>Where a part of size w × h goes by relation <paramref name="r"/>.</summary>
        private (int x, int y) Where(PartRelation r, int w, int h)
        {
            DesignPart parent = Parent(r);
            return parent == null
                ? (BoardX - w / 2 + r.Offset3dX, BoardY - h / 2 + r.Offset3dY)
                : (parent.Pos3dX + r.Offset3dX, parent.Pos3dY + r.Offset3dY);
        }

        /// <summary>Puts the part on the board, among the others by depth (the order the board draws in).</summary>
        private void Add(string part, PartRelation r, int x, int y)
        {
            DesignPart parent = Parent(r);
            var dp = new DesignPart
            {
                ShortName = part,
                ParentShortName = parent?.ShortName ?? "",
                RelationIndex = r.Index,
                Pos2dX = (parent?.Pos2dX ?? 0) + r.Offset2dX,
                Pos2dY = (parent?.Pos2dY ?? 0) + r.Offset2dY,
                Pos3dX = x,
                Pos3dY = y,
            };
            int z = Depth(dp), at = 0;
            while (at < Design.Parts.Count && Depth(Design.Parts[at]) <= z) at++;
            Design.Parts.Insert(at, dp);
        }

        private int Depth(DesignPart p)
        {
            int z = PlanePart.ZBaseOf(string.IsNullOrEmpty(p.ShortName) ? '?' : p.ShortName[0]) + p.Pos3dY;
            return p.RelationIndex >= 0 && p.RelationIndex < _catalog.Relations.Count ? z + _catalog.Relations[p.RelationIndex].ZAdd : z;
        }

        /// <summary>Takes off the parts whose parent is no longer on the board.</summary>
        private void Prune()
        {
            int removed;
            do
            {
                var names = new HashSet<string>();
                foreach (DesignPart p in Design.Parts) names.Add(p.ShortName);
                removed = Design.Parts.RemoveAll(p => !string.IsNullOrEmpty(p.ParentShortName) && !names.Contains(p.ParentShortName));
            } while (removed > 0);
        }
    }
}
