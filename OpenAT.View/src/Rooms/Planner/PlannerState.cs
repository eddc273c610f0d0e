using System;
using System.Collections.Generic;
using OpenAT.Sim;
using UnityEngine;

namespace OpenAT.View.Rooms.Planner {
    /// <summary>
    /// Window and pane types are plain ints, so 0 (None) is also the default of a fresh Pane.
    /// </summary>
    public static class BlockType {
        public const int None = 0, Cities = 1, Planes = 2, Orders = 3, Routes = 4,
                         Info = 5, Freight = 6;

        /// <summary>
        /// Rows per list page: 13 for Cities and Info, 6 for the rest. Together with RowHeight this
        /// gives 169 px or 156 px per page.
        /// </summary>
        public static int ListPageSize(int t) {
            return (t == Cities || t == Info) ? 13 : 6;
        }

        public static int RowHeight(int t) {
            return (t == Cities || t == Info) ? 13 : 26;
        }
    }

    public sealed class Pane {
        public int Type;
        public int Page;

        /// <summary>
        /// Copies Type along with the rest, so a restored memory also restores the pane's type.
        /// </summary>
        public void CopyFrom(Pane o) {
            Type = o.Type;
            IsIndex = o.IsIndex;
            SelectedId = o.SelectedId;
            Page = o.Page;
            Pages = o.Pages;
        }

        public bool IsDetail(int type) {
            return Type == type && !IsIndex;
        }

        public bool IsIndex = true;
        public int SelectedId = -1;
        public int Pages = 1;
    }

    /// <summary>
    /// One module window: a page holding the left pane, and optionally a right pane.
    /// Panes remember what they showed last time they held their type.
    /// </summary>
    public sealed class Block {
        public const int StyleFilofax = 0, StyleLaptop = 1, StyleDock = 2;

        public int Style;
        public bool Double = true;
        public Vector2Int Pos;
        public bool Closing;

        /// <summary>
        /// The window type, as keyed in PlannerState.WindowPos.
        /// </summary>
        public int WindowType;

        /// <summary>
        /// Size of the whole page, by style and by whether it holds one pane or two.
        /// </summary>
        public Vector2Int Size =>
            Style == StyleFilofax ? new Vector2Int(482, 311) :
            Double ? new Vector2Int(396, 210) : new Vector2Int(199, 210);

        public readonly Pane Left = new Pane();
        public readonly Pane Right = new Pane();
        public readonly Dictionary<int, Pane> Memory = new Dictionary<int, Pane>();

        /// <summary>
        /// Animation start, in the room's clock so state needs not know Time.
        /// </summary>
        public float AnimStart = -100;

        public Pane PaneOf(bool right) {
            return right ? Right : Left;
        }

        /// <summary>
        /// Changes pane to newType, restoring what that side last showed of the type,
        /// or its index if it never showed it.
        /// </summary>
        public void SwitchType(Pane pane, int newType) {
            // Switching to the type already shown keeps the current page and selection.
            if (pane.Type == newType) {
                return;
            }

            // A pane showing None leaves no memory behind.
            if (pane.Type != BlockType.None) {
                Pane memory = new Pane();
                memory.CopyFrom(pane);
                // The key is type * 2 plus 1 for the right pane, so each side remembers its own
                // view. For example, Planes on the right is stored under 5 and on the left under
                // 4.
                Memory[pane.Type * 2 + (pane == Right ? 1 : 0)] = memory;
            }

            Pane earlier;
            if (Memory.TryGetValue(newType * 2 + (pane == Right ? 1 : 0), out earlier)) {
                pane.CopyFrom(earlier);
            } else {
                pane.Type = newType;
                pane.IsIndex = true;
                pane.SelectedId = -1;
                pane.Page = 0;
                pane.Pages = 1;
            }
            pane.Type = newType;
        }
    }

    /// <summary>
    /// Planner state that outlives the room: windows, filter settings and window spots
    /// are remembered on the player, because rooms die with every visit.
    /// </summary>
    public sealed class PlannerState {
        public int EarthAlpha = 8000;
        public bool AlphaInitialised;
        public bool FilofaxVisible = true;

        /// <summary>The book itself: pages and arrangement. Null until first opened.</summary>
        public Block Filofax;

        /// <summary>
        /// Further windows shown beside the filofax.
        /// </summary>
        public readonly List<Block> Windows = new List<Block>();

        /// <summary>Remembered spot of each window type; consulted when a window opens.</summary>
        public readonly Dictionary<int, Vector2Int> WindowPos = new Dictionary<int, Vector2Int> {
            [BlockType.Cities] = new Vector2Int(123, 88),
            [BlockType.Planes] = new Vector2Int(144, 16),
            [BlockType.Info] = new Vector2Int(115, 164)
        };

        public readonly bool[] DisplayPlanes = { true, false, false, false };
        public readonly int[] DisplayRoutes = new int[4];
        public readonly FleetFilter Fleet = new FleetFilter();

        /// <summary>
        /// Blocks docked on the desk.
        /// </summary>
        public readonly List<Block> Docked = new List<Block>();

        /// <summary>
        /// A null player gets a new state on every call, and nothing is kept. An entry under Key
        /// that is not a PlannerState is replaced.
        /// </summary>
        public static PlannerState Of(Player p) {
            object o;
            if (p != null && p.Extensions.TryGetValue(Key, out o)
                          && o is PlannerState) {
                return (PlannerState)o;
            }
            PlannerState s = new PlannerState();
            if (p != null) {
                p.Extensions[Key] = s;
            }
            return s;
        }

        /// <summary>
        /// The filofax block, created on first use.
        /// </summary>
        public Block EnsureFilofax() {
            // The first opening shows planes on the left and orders on the right.
            if (Filofax == null) {
                Filofax = new Block {
                    Style = Block.StyleFilofax,
                    Pos = new Vector2Int(80, 100),
                    Double = true
                };
                Filofax.Left.Type = BlockType.Planes;
                Filofax.Right.Type = BlockType.Orders;
            }
            return Filofax;
        }
        private const string Key = "openat.planner";
    }

    /// <summary>Search filters of the fleet list, remembered for the whole game.</summary>
    public sealed class FleetFilter {
        public const int AnyState = 0, Problem = 1, Idle = 2, Airborne = 3, Ground = 4,
                         StateCount = 5;

        /// <summary>State filter, one of the constants above.</summary>
        public int State;
        public string Search = "";

        /// <summary>Plane type filter.</summary>
        public string Type = "";
        public int Scroll;

        /// <summary>
        /// True when any filter narrows the list. Scroll alone does not count.
        /// </summary>
        public bool Active => Search.Length > 0 || Type.Length > 0 || State != AnyState;

        /// <summary>
        /// Also rewinds the scroll, since the old position may lie beyond the shorter unfiltered
        /// list start.
        /// </summary>
        public void Reset() {
            Search = "";
            Type = "";
            State = AnyState;
            Scroll = 0;
        }
    }

    /// <summary>
    /// What the pointer carries on the board.
    /// </summary>
    public struct Carry {
        public int Kind;
        public int Id;

        public bool Empty => Kind == CarryKind.None;

        public static Carry None {
            get { return new Carry(); }
        }
    }

    /// <summary>Layout of a pane on screen: its client origin, title, page number and buttons.</summary>
    public struct PaneGeom {
        public Vector2Int Client;
        public Vector2Int Title;
        public Vector2Int PageNo;
        public RectInt Prev;
        public RectInt Next;
        public RectInt Index;
        public Vector2Int InputShift;

        public Vector2Int InputOrigin => Client + InputShift;

        /// <summary>A rect from its inclusive corners.</summary>
        public static RectInt R(int x1, int y1, int x2, int y2) {
            // Both corners are inclusive. For example, R(10, 20, 19, 29) gives a 10 × 10 rect at
            // (10, 20).
            return new RectInt(x1, y1, x2 - x1 + 1, y2 - y1 + 1);
        }

        public static bool In(RectInt r, Vector2Int p) {
            // Uses half-open bounds, so xMax and yMax themselves are outside.
            return p.x >= r.xMin && p.x < r.xMax && p.y >= r.yMin && p.y < r.yMax;
        }
    }
}
