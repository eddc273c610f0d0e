namespace OpenAT.Sim.Core;

/// <summary>Marker of everything published on the <see cref="EventBus"/>.</summary>
public interface ISimEvent
{
}

/// <summary>
/// Marker of a replaceable rule; the <see cref="RuleSet"/> keeps one implementation per rule
/// interface.
/// </summary>
public interface IRule
{
}

/// <summary>
/// A change to the state: Validate decides whether it may run, Apply carries it out
/// (World.Execute calls Apply only after a successful Validate).
/// </summary>
public interface ICommand<T>
{
    CommandResult Validate(T w);
    void Apply(T w);
}

/// <summary>A system run by the <see cref="SimPipeline"/>; see <see cref="SimSystem"/>.</summary>
public interface ISimSystem
{
    string Name { get; }
    int Order { get; }
    void OnTick(World w);
    void OnMinute(World w);
    void OnHour(World w);
    void OnNewDay(World w);
    void OnPlayerNewDay(World w, Player p);
    void OnMorning(World w);
    void OnEvening(World w);
}

/// <summary>One step of setting up a new game; the steps run by ascending Order.</summary>
public interface ISetupStep
{
    string Name { get; }
    int Order { get; }
    void Apply(World w, NewGameSettings s);
}

/// <summary>Game data content, kept in a <see cref="Registry{T}"/> under its id.</summary>
public interface IContent
{
    int Id { get; }
}
