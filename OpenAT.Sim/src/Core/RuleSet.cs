using System;
using System.Collections.Generic;

namespace OpenAT.Sim.Core;

/// <summary>
/// Swappable rule implementations, one per concern (see <see cref="IRule"/>). An entry can be
/// replaced or decorated.
/// </summary>
public sealed class RuleSet
{
    private readonly Dictionary<Type, IRule> _rules = new();

    public T Get<T>() where T : class, IRule
    {
        // The key is the exact type argument, so a rule set as a derived type is not found through
        // its base type.
        if (_rules.TryGetValue(typeof(T), out var r)) return (T)r;
        throw new InvalidOperationException("No rule registered for " + typeof(T).Name);
    }

    public bool Has<T>() where T : class, IRule => _rules.ContainsKey(typeof(T));

    /// <summary>
    /// The entry is keyed by the static type T, not the object's runtime type.
    /// </summary>
    public void Set<T>(T rule) where T : class, IRule => _rules[typeof(T)] = rule ?? throw new ArgumentNullException(nameof(rule));

    /// <summary>Replace the current rule, return the previous one (null if none).</summary>
    public T Replace<T>(T rule) where T : class, IRule
    {
        // A missing entry leaves prev null, which the cast returns as null.
        _rules.TryGetValue(typeof(T), out var prev);
        Set(rule);
        return prev as T;
    }

    /// <summary>Wrap the existing rule (decorator for small deltas without duplicating a whole
    /// class). The wrapper usually holds the original and delegates.</summary>
    public void Decorate<T>(Func<T, T> wrap) where T : class, IRule => Set(wrap(Get<T>()));
}
