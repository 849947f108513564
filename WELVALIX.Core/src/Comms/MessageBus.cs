/*
 * Delivers each published message to every subscription whose pattern matches the message Src,
 * calling the consumer inline or posting the call to its SynchronizationContext. The list is
 * locked only while it is copied, so consumers may subscribe or unsubscribe from inside OnMessage.
 * A consumer exception is swallowed per delivery, so later subscribers still receive the message.
 */
namespace WELVALIX.Core.Comms;

/// <summary>
/// In-process message bus. Consumers subscribe with a source pattern ("*", a prefix
/// ending in "*", or an exact source, all case-insensitive) and optionally a
/// synchronization context to receive messages on.
/// </summary>
public class MessageBus : IBus, IInstrumentBusPublisher
{
    private readonly List<Subscription> _subscriptions = [];
    private readonly object _lock = new();

    public void PublishConfigRequest(string source, IReadOnlyDictionary<string, object> fields)
        => Publish(ConfigRequestMessageBuilder.Build(source, fields));

    /// <summary>
    /// Does nothing here; inline deliveries finish inside Publish, and posted ones run whenever
    /// their context processes them.
    /// </summary>
    public virtual void WaitForDispatch() { }

    public virtual void Publish(WelvalixMessage message)
    {
        Subscription[] snapshot;
        lock (_lock)
        {
            snapshot = _subscriptions.ToArray();
        }

        // A consumer removed during this loop can still receive the current message, and one added
        // during it cannot.
        foreach (var subscription in snapshot)
        {
            if (!MatchesPattern(message.Src, subscription.Pattern)) continue;

            var consumer = subscription.Consumer;
            if (subscription.Context is null)
            {
                try { consumer.OnMessage(message); } catch { /* consumer faults don't stop dispatch */ }
            }
            else
            {
                subscription.Context.Post(_ =>
                {
                    try { consumer.OnMessage(message); } catch { /* consumer faults don't stop dispatch */ }
                }, null);
            }
        }
    }

    public void Subscribe(string sourcePattern, IMessageConsumer consumer)
        => Subscribe(sourcePattern, consumer, null);

    public void Subscribe(string sourcePattern, IMessageConsumer consumer, SynchronizationContext? target)
    {
        lock (_lock)
        {
            _subscriptions.Add(new Subscription(sourcePattern, consumer, target));
        }
    }

    public void Unsubscribe(IMessageConsumer consumer)
    {
        lock (_lock)
        {
            // Removes every subscription of this consumer, whatever its pattern.
            _subscriptions.RemoveAll(s => ReferenceEquals(s.Consumer, consumer));
        }
    }

    /// <summary>
    /// For example, the pattern fluke* matches Src Fluke_c1, while a star anywhere but the end is
    /// compared literally.
    /// </summary>
    private static bool MatchesPattern(string source, string pattern)
    {
        if (pattern == "*") return true;
        if (pattern.EndsWith('*'))
            return source.StartsWith(pattern[..^1], StringComparison.OrdinalIgnoreCase);
        return string.Equals(source, pattern, StringComparison.OrdinalIgnoreCase);
    }

    private sealed record Subscription(string Pattern, IMessageConsumer Consumer, SynchronizationContext? Context);
}
