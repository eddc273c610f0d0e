using System;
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
    /// cockpit, tail, wings, engines) and placing and removing parts. Declared here for the
    /// editor room; the editing itself is still to come, so nothing snaps and the board keeps
    /// the design as it was loaded.
    /// </summary>
    public sealed class PlaneDesignEditor
    {
        /// <summary>The number of variants on each strip.</summary>
        public static readonly int[] SlotVariants = { 5, 5, 7, 6, 8 };

        /// <summary>The catalog category letter of each strip's parts; the wing strip holds the right wings.</summary>
        public static readonly string SlotCategory = "BCHRM";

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

        /// <summary>The Misc text id that names a noise level.</summary>
        public static int NoiseLabel(int noise) => 0;

        /// <summary>The Misc text id that names a maintenance level.</summary>
        public static int MaintenanceLabel(int maintenance) => 0;

        /// <summary>Which strips can take a part now.</summary>
        public bool[] EnabledSlots() => new[] { true, false, false, false, false };

        /// <summary>The wing variant to show, moved in <paramref name="dir"/> past variants that cannot be used.</summary>
        public int SkipUnusableWing(int variant, int dir, bool enabled) => variant;

        /// <summary>Where the carried part would attach near the board point.</summary>
        public DesignSnap FindSnap(string part, int x, int y) => new DesignSnap { Relation = -1 };

        /// <summary>Places the carried part at the snap; returns what stays on the cursor.</summary>
        public string Place(string part, DesignSnap snap, bool keep) => keep ? part : null;

        /// <summary>Whether removing part <paramref name="index"/> takes other parts with it, so the player is asked first.</summary>
        public bool NeedsClearConfirm(int index) => false;

        /// <summary>Takes part <paramref name="index"/> off the board; returns its short name for the cursor.</summary>
        public string Remove(int index) => null;

        /// <summary>Takes every part of the strip's category off the board.</summary>
        public void RemoveCategory(int slot) { }
    }
}
