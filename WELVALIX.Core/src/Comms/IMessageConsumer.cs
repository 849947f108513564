/*
 * Single callback through which an IBus hands each delivered WelvalixMessage to a subscriber.
 */
namespace WELVALIX.Core.Comms;

/// <summary>Receives messages delivered by an <see cref="IBus"/>.</summary>
public interface IMessageConsumer
{
    void OnMessage(WelvalixMessage message);
}
