/*
 * Declares the bus that carries WelvalixMessage traffic: it publishes messages, registers consumers by
 * source pattern, optionally on a SynchronizationContext, removes them, and also publishes config
 * requests.
 */
using System.Threading;

namespace WELVALIX.Core.Comms;

/// <summary>
/// Core bus contract. Subscribers register per source pattern and receive
/// IMessageConsumer.OnMessage, optionally on a target SynchronizationContext.
/// </summary>
public interface IBus : IInstrumentBusPublisher
{
    void Publish(WelvalixMessage message);
    void Subscribe(string sourcePattern, IMessageConsumer consumer);
    void Subscribe(string sourcePattern, IMessageConsumer consumer, SynchronizationContext? target);
    void Unsubscribe(IMessageConsumer consumer);
}
