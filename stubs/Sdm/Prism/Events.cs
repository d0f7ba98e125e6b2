// Stand-in for Prism.Events (Prism.Core is not served here): events are published on the publisher's thread.
using System.Collections.Concurrent;

namespace Prism.Events;

public interface IEventAggregator
{
    TEvent GetEvent<TEvent>() where TEvent : new();
}

/// <summary>
/// One event instance per event type, so every publisher and subscriber meets on it.
/// </summary>
public sealed class EventAggregator : IEventAggregator
{
    private readonly ConcurrentDictionary<Type, object> _events = new();

    public TEvent GetEvent<TEvent>() where TEvent : new() =>
        (TEvent)_events.GetOrAdd(typeof(TEvent), _ => new TEvent());
}

public class PubSubEvent<TPayload>
{
    private readonly List<Action<TPayload>> _subscribers = [];

    /// <summary>
    /// Disposing the returned token unsubscribes.
    /// </summary>
    public IDisposable Subscribe(Action<TPayload> action)
    {
        lock (_subscribers)
            _subscribers.Add(action);
        return new SubscriptionToken(() =>
        {
            lock (_subscribers)
                _subscribers.Remove(action);
        });
    }

    public void Publish(TPayload payload)
    {
        // A snapshot, so a subscriber may unsubscribe while it is being called.
        Action<TPayload>[] subscribers;
        lock (_subscribers)
            subscribers = [.. _subscribers];
        foreach (var subscriber in subscribers)
            subscriber(payload);
    }

    private sealed class SubscriptionToken(Action unsubscribe) : IDisposable
    {
        public void Dispose() => unsubscribe();
    }
}
