/*
 * Routes simulation events to handlers. Typed handlers are kept per event type and catch-all
 * handlers in a list, and Publish calls the typed handlers first, then the catch-all ones. Each
 * subscription returns a handle whose Dispose removes that handler.
 */
using System;
using System.Collections.Generic;

namespace OpenAT.Sim.Core;

public sealed class EventBus
{
    private readonly Dictionary<Type, List<Delegate>> _handlers = new();
    private readonly List<Action<ISimEvent>> _any = new();

    /// <summary>Subscribe to one event type. Returns a disposable handle for unsubscription.</summary>
    public IDisposable Subscribe<T>(Action<T> handler) where T : ISimEvent
    {
        if (!_handlers.TryGetValue(typeof(T), out var list))
            _handlers[typeof(T)] = list = new List<Delegate>();
        list.Add(handler);
        return new Subscription(() => list.Remove(handler));
    }

    public IDisposable SubscribeAll(Action<ISimEvent> handler)
    {
        _any.Add(handler);
        return new Subscription(() => _any.Remove(handler));
    }

    public void Publish<T>(T e) where T : ISimEvent
    {
        // The lookup uses typeof(T), the static type argument, so a derived event never reaches a
        // handler registered for its base type. ToArray snapshots the list, so handlers may
        // subscribe or dispose during dispatch.
        if (_handlers.TryGetValue(typeof(T), out var list))
            foreach (var d in list.ToArray()) ((Action<T>)d)(e);
        if (_any.Count > 0)
            foreach (var d in _any.ToArray()) d(e);
    }

    private sealed class Subscription : IDisposable
    {
        private Action _dispose;
        public Subscription(Action dispose) => _dispose = dispose;
        /// <summary>
        /// Nulling the action makes a second Dispose do nothing.
        /// </summary>
        public void Dispose() { _dispose?.Invoke(); _dispose = null; }
    }
}
