/*
 * Carries automation events over the app message bus in both directions. Source filtering is left
 * to the bus pattern and type filtering to each wrapper, while the wrapper map, guarded by _lock,
 * lets Unsubscribe find the bus registration that belongs to a consumer.
 */
using WELVALIX.Core.Comms;

namespace WELVALIX.Core.Automation;

/// <summary>
/// Live <see cref="IAutomationBus"/> implementation that rides the app's
/// existing <see cref="IBus"/>.
/// Publish wraps the domain event as an <see cref="WelvalixMessage"/>; Subscribe
/// registers a matching <see cref="IMessageConsumer"/> whose OnMessage
/// unwraps it back into an <see cref="AutomationEvent"/> and forwards.
/// </summary>
public sealed class MessageBusAutomationBridge : IAutomationBus
{
    private readonly IBus _bus;
    /// <summary>
    /// One entry per consumer: subscribing the same consumer again stores the new wrapper linked
    /// to the earlier ones, so Unsubscribe removes every wrapper of that consumer.
    /// </summary>
    private readonly Dictionary<IAutomationConsumer, BridgeConsumer> _subscriptions = new();
    private readonly object _lock = new();

    public MessageBusAutomationBridge(IBus bus)
    {
        _bus = bus ?? throw new ArgumentNullException(nameof(bus));
    }

    public void Publish(AutomationEvent evt)
    {
        var msg = new WelvalixMessage
        {
            Type = evt.Type,
            Src = evt.Src,
            T = evt.Timestamp,
        };
        foreach (var kvp in evt.Fields)
        {
            msg.Fields[kvp.Key] = kvp.Value;
        }
        _bus.Publish(msg);
    }

    public void Subscribe(string type, string? srcFilter, IAutomationConsumer consumer)
    {
        var bridge = new BridgeConsumer(type, consumer);
        lock (_lock)
        {
            if (_subscriptions.TryGetValue(consumer, out var previous))
            {
                bridge.Previous = previous;
            }
            _subscriptions[consumer] = bridge;
        }
        // A null srcFilter becomes "*", so the wrapper sees every source; the bus registration
        // happens outside the lock.
        _bus.Subscribe(srcFilter ?? "*", bridge);
    }

    public void Unsubscribe(IAutomationConsumer consumer)
    {
        BridgeConsumer? bridge;
        lock (_lock)
        {
            if (!_subscriptions.TryGetValue(consumer, out bridge))
            {
                return;
            }
            _subscriptions.Remove(consumer);
        }
        // Runs outside the lock once the map entry is gone; an unknown consumer returns early
        // without touching the bus.
        for (var b = bridge; b != null; b = b.Previous)
        {
            _bus.Unsubscribe(b);
        }
    }

    private sealed class BridgeConsumer : IMessageConsumer
    {
        private readonly string _type;
        private readonly IAutomationConsumer _inner;

        public BridgeConsumer? Previous { get; set; }

        public BridgeConsumer(string type, IAutomationConsumer inner)
        {
            _type = type;
            _inner = inner;
        }

        public void OnMessage(WelvalixMessage m)
        {
            // Exact, case-sensitive match: every message from a matching source reaches this
            // wrapper, and only the subscribed type passes on.
            if (m.Type != _type)
            {
                return;
            }
            // A fresh dictionary, so a consumer adding or removing fields leaves the message's own
            // field set unchanged.
            var fields = new Dictionary<string, object>(m.Fields);
            var evt = new AutomationEvent
            {
                Type = m.Type,
                Src = m.Src,
                Timestamp = m.T,
                Fields = fields,
            };
            _inner.OnEvent(evt);
        }
    }
}
