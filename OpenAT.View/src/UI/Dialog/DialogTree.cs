/*
 * Routes dialog clicks through two tables. DialogActions is a global table of handlers keyed by
 * talker and clicked id, or by talker alone for opening. Its handlers are tried in the order they
 * were registered until one returns true. DialogTree is a per-script IDialogScript that maps each
 * clicked id to exactly one action.
 */
using System;
using System.Collections.Generic;

namespace OpenAT.View.UI.Dialog
{
    /// <summary>
    /// Click-action table. eg: DialogActions.On(146, 1017, d => d.Say(1112)).
    /// A handler returns true if it handled the click, false to let the next
    /// handler (or the default) run.
    /// </summary>
    public static class DialogActions
    {
        /// <summary>
        /// Each (talker, id) key keeps its handlers in registration order; registering again for
        /// the same key appends rather than replaces.
        /// </summary>
        static readonly Dictionary<(int, int), List<Func<DialogSession, bool>>> _click = new Dictionary<(int, int), List<Func<DialogSession, bool>>>();
        static readonly Dictionary<int, List<Func<DialogSession, bool>>> _open = new Dictionary<int, List<Func<DialogSession, bool>>>();

        public static void On(int talker, int id, Func<DialogSession, bool> handler)
        {
            var key = (talker, id);
            if (!_click.TryGetValue(key, out var l)) _click[key] = l = new List<Func<DialogSession, bool>>();
            l.Add(handler);
        }

        /// <summary>
        /// The range is inclusive: On(146, 1, 3, h) registers h under ids 1, 2 and 3, and from &gt;
        /// to registers nothing.
        /// </summary>
        public static void On(int talker, int from, int to, Func<DialogSession, bool> handler)
        {
            for (int i = from; i <= to; i++) On(talker, i, handler);
        }

        public static void OnOpen(int talker, Func<DialogSession, bool> handler)
        {
            if (!_open.TryGetValue(talker, out var l)) _open[talker] = l = new List<Func<DialogSession, bool>>();
            l.Add(handler);
        }

        internal static bool TryClick(DialogSession d, int id)
        {
            // The session's Partner serves as the talker; with no list it returns false so the
            // caller can fall back to its default.
            if (!_click.TryGetValue((d.Partner, id), out var l)) return false;
            // The first handler returning true stops the walk, so the handlers after it never run
            // for that click.
            foreach (var f in l) if (f(d)) return true;
            return false;
        }

        internal static bool TryOpen(DialogSession d)
        {
            if (!_open.TryGetValue(d.Partner, out var l)) return false;
            foreach (var f in l) if (f(d)) return true;
            return false;
        }
    }

    /// <summary>
    /// The recurring "click moves to next form" shape as a table. Cases are keyed
    /// by the id the click arrived with — the number of the form you clicked FROM.
    /// </summary>
    public class DialogTree : IDialogScript
    {
        /// <summary>
        /// One action per id: unlike DialogActions, registering an id again overwrites the earlier
        /// action.
        /// </summary>
        readonly Dictionary<int, Action<DialogSession, int>> _nodes = new Dictionary<int, Action<DialogSession, int>>();
        Action<DialogSession> _open;

        public readonly string Group;

        public DialogTree(string group)
        {
            Group = group;
        }

        public DialogTree Open(Action<DialogSession> a)
        {
            _open = a;
            return this;
        }

        public DialogTree On(int id, Action<DialogSession> a)
        {
            // Wrapped so it matches the two-argument shape; the id argument is ignored here and
            // only the range form uses it.
            _nodes[id] = (d, _) => a(d);
            return this;
        }

        public DialogTree On(int from, int to, Action<DialogSession, int> a)
        {
            // The same action is stored for every id in from..to inclusive and receives the
            // clicked id to tell them apart.
            for (int i = from; i <= to; i++) _nodes[i] = a;
            return this;
        }

        public DialogTree On(int[] ids, Action<DialogSession> a)
        {
            foreach (var i in ids) _nodes[i] = (d, _) => a(d);
            return this;
        }

        public DialogTree Say(int id, int next)
        {
            return On(id, d => d.Say(next));
        }

        /// <summary>
        /// Every id in ids leads to the same choice range from..to.
        /// </summary>
        public DialogTree Choices(int[] ids, int from, int to)
        {
            return On(ids, d => d.Choices(from, to));
        }

        void IDialogScript.Open(DialogSession d)
        {
            _open?.Invoke(d);
        }

        void IDialogScript.Click(DialogSession d, int id)
        {
            // Ids with no node are ignored, so the click does nothing.
            if (_nodes.TryGetValue(id, out var a)) a(d, id);
        }
    }
}
