namespace OpenAT.Sim.Mail;

using OpenAT.Sim.Core;
using OpenAT.Sim.Fleet;

/// <summary>
/// A letter in a player's mailbox: its save group, text id, sender
/// template and the arguments the templates consume.
/// </summary>
public sealed class Letter
{
    /// <summary>Save group, e.g. "Lett" for letters.</summary>
    public string Group;

    /// <summary>
    /// Text id of the message; the sender text used by this module is this id plus 2.
    /// </summary>
    public int TextId;

    public bool IsFax;

    public string Picture;

    public string Sender;

    public int SenderTextId;

    /// <summary>Arguments of the sender template.</summary>
    public object[] SenderArgs = Array.Empty<object>();

    /// <summary>Simulation day and time-of-day at creation.</summary>
    public int Date;

    public int Time;

    /// <summary>Args the message template consumes.</summary>
    public object[] Args = Array.Empty<object>();

    /// <summary>Restore-only (save round trip).</summary>
    private Letter()
    {
    }

    /// <summary>
    /// A null args array becomes empty, so Args is never null after construction.
    /// </summary>
    public Letter(string group, int textId, object[]? args) =>
        (Group, TextId, Args) = (group, textId, args ?? Array.Empty<object>());
}

/// <summary>
/// A player's mailbox: up to 25 letters, newest first.
/// </summary>
public sealed class Mailbox
{
    public const int Capacity = 25;

    public readonly List<Letter> Letters = [];

    public int Count => Letters.Count;

    /// <summary>
    /// Newest first; the 26th drops off.
    /// </summary>
    public void Add(Letter l)
    {
        // Newest goes to index 0; trimming from the end drops the oldest, so a 26th letter removes
        // the earliest one.
        Letters.Insert(0, l);
        while (Letters.Count > Capacity)
        {
            Letters.RemoveAt(Letters.Count - 1);
        }
    }
}

/// <summary>
/// Delivers letters to human players' mailboxes and adds the welcome
/// letters at game start.
/// </summary>
public static class MailModule
{
    public static void Register(World w)
    {
        w.SetupSteps.Add(new WelcomeLetters());

        // Only human players in this world get letters; computer firms and events for another
        // world are ignored.
        w.Events.Subscribe<LetterSent>(e =>
        {
            Player? target = e.Player;
            if (target == null || target.IsComputer || target.World != w)
            {
                return;
            }
            // Date and time come from the clock at delivery, not from when the event was raised.
            target.Mail.Add(new Letter(
                e.Group, e.TextId, Sanitize(e.Args))
            {
                Date = w.Clock.Date,
                Time = w.Clock.Time,
            });
            w.Events.Publish(new LetterArrived(target));
        });

        w.Events.Subscribe<OpenAT.Sim.Finance.WorstAdLetter>(e => WorstAd(w, e));

        // A random personal letter: subject at its text base, sender two above.
        w.Events.Subscribe<OpenAT.Sim.Finance.FlavourLetter>(e =>
        {
            if (e.Player == null || e.Player.IsComputer || e.Player.World != w)
            {
                return;
            }
            e.Player.Mail.Add(new Letter("Lett", e.TextBase, null)
            {
                SenderTextId = e.TextBase + 2,
                Date = w.Clock.Date,
                Time = w.Clock.Time,
            });
            w.Events.Publish(new LetterArrived(e.Player));
        });
    }

    private static void WorstAd(World w, OpenAT.Sim.Finance.WorstAdLetter e)
    {
        Player? target = e.Recipient;
        Player? advertiser = e.Advertiser;
        if (target == null || advertiser == null)
        {
            return;
        }

        if (target.IsComputer || target.World != w)
        {
            return;
        }

        // Without a route the template gets the advertiser's airline alone; a route letter puts
        // both city names before it.
        object[] args = [advertiser.Airline];
        if (e.Type == OpenAT.Sim.Finance.AdType.Route)
        {
            string fromCity = "";
            string toCity = "";
            foreach (OpenAT.Sim.Data.RouteDef r in w.Data.Routes)
            {
                if (r.Id == e.RouteId)
                {
                    // An unknown route or city leaves the name empty rather than failing the
                    // letter.
                    fromCity = w.Data.Cities.Find(r.FromCity)?.Name ?? "";
                    toCity = w.Data.Cities.Find(r.ToCity)?.Name ?? "";
                    break;
                }
            }

            args = [fromCity, toCity, advertiser.Airline];
        }

        int textId = e.LetterBase;
        target.Mail.Add(new("Lett", textId, args)
        {
            SenderTextId = textId + 2,
            SenderArgs = [advertiser.Name, advertiser.Airline],
            Date = w.Clock.Date,
            Time = w.Clock.Time,
        });
        w.Events.Publish(new LetterArrived(target));
    }

    /// <summary>
    /// Keeps letter args to plain values; anything else is stored as
    /// its string.
    /// </summary>
    private static object[] Sanitize(object[]? args)
    {
        if (args == null || args.Length == 0)
        {
            return Array.Empty<object>();
        }

        var result = new object[args.Length];
        for (int i = 0; i < args.Length; ++i)
        {
            object? a = args[i];
            // Nulls and primitive values are kept as they are; any other object is turned into its
            // string so the letter keeps no live reference.
            result[i] = a == null
                || a is string or int or long or short or byte
                    or double or float or bool
                    ? a!
                    : a.ToString()!;
        }

        return result;
    }

    /// <summary>
    /// The welcome letter, plus the hard-level letter at difficulty 5,
    /// for each human player.
    /// </summary>
    private sealed class WelcomeLetters : ISetupStep
    {
        public string Name => "mail.welcome";

        /// <summary>
        /// Runs late in setup so the players and the clock are already set.
        /// </summary>
        public int Order => 900;

        public void Apply(World w, NewGameSettings s)
        {
            int date = w.Clock.Date;
            int time = w.Clock.Time;

            foreach (Player p in w.Players)
            {
                if (p.IsComputer || p.IsOut)
                {
                    continue;
                }
                p.Mail.Add(new Letter("Lett", 1500, null)
                {
                    SenderTextId = 1502,
                    Date = date,
                    Time = time,
                });
                // The hard-level letter is added after the welcome letter, so it sits on top of
                // the newest-first mailbox.
                if (w.Difficulty == 5)
                {
                    p.Mail.Add(new Letter("Lett", 1200, null)
                    {
                        SenderTextId = 1202,
                        Date = date,
                        Time = time,
                    });
                }
            }
        }
    }
}
