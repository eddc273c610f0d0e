/*
 * Supplies the letters menu with a player's letters, formatted for display. Install points
 * LettersMenu.Source at a delegate that yields an empty list for a null player and otherwise calls
 * Letters. Letters reuses one cached InTray until the player changes or the player's mail list
 * stops holding the same letter objects in the same order. InTray formats every letter through the
 * standard text tables once, when it is built, and keeps the source letters beside the formatted
 * ones, so that removing an entry from the view also deletes the matching letter in the world.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using OpenAT.Sim;
using OpenAT.Sim.Mail;
using OpenAT.View.Boot;
using OpenAT.View.UI.Menus;
using OpenAT.View.UI.Dialog;
using UnityEngine;

namespace OpenAT.View.Rooms.Office
{
    /// <summary>The in-tray for whichever player honours the viewed office.
    ///
    /// This only renders the player's stack of letters; the sender line is
    /// formatted from the text tables when the letter carries none.</summary>
    public static class LetterMailbox
    {
        /// <summary>
        /// A single tray is cached for the whole program; Letters rebuilds it only for a different
        /// player or a changed mail list.
        /// </summary>
        private static InTray _cache;

        /// <summary>
        /// Runs before the first scene loads, so the menu's source is set even when Attach is never
        /// called; Attach only sets it again.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Install()
        {
            LettersMenu.Source = p => p == null ? (IList<LetterData>)Array.Empty<LetterData>() : Letters(p);
        }

        /// <summary>Hooks the letters menu up to this in-tray.</summary>
        public static void Attach(GameApp app)
        {
            Install();
        }

        public static IList<LetterData> Letters(Player p)
        {
            // The comparison is by identity, so any insertion, deletion or reordering in the mail
            // list forces a new format pass, while an unchanged list keeps the existing snapshot.
            if (_cache == null || !ReferenceEquals(_cache.Player, p) || !_cache.Matches())
                _cache = new InTray(p);
            return _cache;
        }

        /// <summary>
        /// The subject comes from TextId and the body from TextId + 1 in the letter's group;
        /// without assets or text both become empty strings. A sender name is looked up only when
        /// the letter has no sender string and a nonzero SenderTextId, and it is formatted with
        /// SenderArgs, or with Args when SenderArgs is null or empty.
        /// </summary>
        private static LetterData Format(GameAssets assets, Letter l)
        {
            string subject = assets?.StdText.Get(l.Group, l.TextId);
            string body = assets?.StdText.Get(l.Group, l.TextId + 1);
            string sender = l.Sender;
            if (sender == null && l.SenderTextId != 0)
            {
                string name = assets?.StdText.Get(l.Group, l.SenderTextId);
                object[] a = l.SenderArgs == null || l.SenderArgs.Length == 0 ? l.Args : l.SenderArgs;
                sender = name != null ? DialogText.Format(name, a) : null;
            }
            return new LetterData
            {
                Subject = subject != null ? DialogText.Format(subject, l.Args) : "",
                Body = body != null ? DialogText.Format(body, l.Args) : "",
                Sender = sender,
                IsFax = l.IsFax,
                Picture = l.Picture,
            };
        }

        /// <summary>The stack opens as a snapshot; X deletes both halves so the
        /// persisted arrays and the open view keep the same count and order.</summary>
        private sealed class InTray : Collection<LetterData>
        {
            public readonly Player Player;
            /// <summary>
            /// Kept parallel to the base collection: view entry i was formatted from _source[i],
            /// which RemoveItem relies on.
            /// </summary>
            private readonly List<Letter> _source = new List<Letter>();

            public InTray(Player p)
            {
                Player = p;
                var assets = GameApp.Instance?.Assets;
                foreach (var l in p.Mail.Letters)
                {
                    _source.Add(l);
                    // Inserting at Count appends, which preserves the mail list's order.
                    InsertItem(Count, Format(assets, l));
                }
            }

            public bool Matches()
            {
                var l = Player.Mail.Letters;
                if (l.Count != _source.Count)
                    return false;
                for (int i = 0; i < l.Count; i++)
                    if (!ReferenceEquals(l[i], _source[i]))
                        return false;
                return true;
            }

            protected override void RemoveItem(int index)
            {
                var world = Player.World;
                // The world index is found by identity instead of reusing the view index, because
                // the mail list may have shifted since the snapshot. When the letter is gone or
                // the player has no world, only the view entry is dropped.
                int i = Player.Mail.Letters.IndexOf(_source[index]);
                if (world != null && i >= 0)
                    world.Execute(new DeleteLetterCommand(Player.Index, i));
                _source.RemoveAt(index);
                base.RemoveItem(index);
            }
        }
    }
}
