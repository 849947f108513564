/*
 * Defines the publish/subscribe contract for automation events. Consumers register for an event
 * type with an optional source filter. Publish sends each event to the OnEvent of every matching
 * consumer, and Unsubscribe removes all of a consumer's registrations.
 */
namespace WELVALIX.Core.Automation;

// Carries AutomationEvent records from the core to subscribed consumers.
public interface IAutomationBus
{
    // Publish an event to every subscriber whose filter matches.
    void Publish(AutomationEvent evt);

    // Subscribe consumer for events of the given type from srcFilter.
    void Subscribe(string type, string? srcFilter, IAutomationConsumer consumer);

    // End consumer's subscriptions.
    void Unsubscribe(IAutomationConsumer consumer);
}

// A bus consumer. OnEvent is invoked for each published event whose type and
// src match the consumer's subscription filter.
public interface IAutomationConsumer
{
    void OnEvent(AutomationEvent evt);
}
