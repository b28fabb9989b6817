/*
 * In-process publish and subscribe keyed by event type: handlers are kept in a locked list, and
 * Publish calls those registered under exactly the generic TEvent, not under its base types.
 */
using Shared.Events.Interfaces;

namespace Shared.Events;

public class EntityEventStore : IEntityEventStore
{
    private readonly List<(Type EventType, Delegate Handler)> _handlers = [];

    public void RegisterHandler<TEvent>(Action<TEvent> handler)
    {
        lock (_handlers)
            _handlers.Add((typeof(TEvent), handler));
    }

    public void UnregisterHandler<TEvent>(Action<TEvent> handler)
    {
        lock (_handlers)
            _handlers.RemoveAll(h => h.Handler.Equals(handler));
    }

    public void Publish<TEvent>(TEvent evt)
    {
        List<Action<TEvent>> handlers;
        lock (_handlers)
            handlers = _handlers.Where(h => h.EventType == typeof(TEvent)).Select(h => (Action<TEvent>)h.Handler).ToList();

        foreach (var handler in handlers)
            handler(evt);
    }
}
