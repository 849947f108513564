/*
 * Wraps a message consumer so it only sees bus messages from one named source. Subscribe registers
 * the wrapper for every topic, and each delivered message has its Src compared with the stored
 * source before it reaches the inner consumer. The action overload adapts a delegate into a
 * consumer first and then takes the same path.
 */
using WELVALIX.Core.Comms;

namespace WELVALIX.Core.UI;

/// <summary>
/// Subscribes a handler to a bus with source-name filtering baked in.
/// Instead of capturing a bus reference and subscribing inline inside
/// callbacks (vm.Bus?.Subscribe(...)), callers subscribe once at init
/// and filter by source in the handler.
/// </summary>
public static class SourceFilteredBusSubscriber
{
    /// <summary>
    /// Subscribes a consumer for all messages from a specific source.
    /// Returns the filtering wrapper that was registered with the bus.
    /// </summary>
    public static IMessageConsumer Subscribe(
        IBus bus, string source, IMessageConsumer inner)
    {
        var wrapper = new SourceFilterWrapper(source, inner);
        // The "*" subscription means every bus message reaches the wrapper, so source filtering
        // happens per message in OnMessage rather than at subscribe time.
        bus.Subscribe("*", wrapper);
        // The caller receives the wrapper, not the inner consumer, because the wrapper is the
        // object the bus holds.
        return wrapper;
    }

    /// <summary>
    /// Convenience: subscribe with an inline action. Uses a callback
    /// IMessageConsumer under the hood.
    /// </summary>
    public static IMessageConsumer Subscribe(
        IBus bus, string source, Action<WelvalixMessage> handler)
    {
        return Subscribe(bus, source, new CallbackConsumer(handler));
    }

    private sealed class SourceFilterWrapper : IMessageConsumer
    {
        private readonly string _source;
        private readonly IMessageConsumer _inner;

        public SourceFilterWrapper(string source, IMessageConsumer inner)
        {
            _source = source;
            _inner = inner;
        }

        public void OnMessage(WelvalixMessage message)
        {
            // Source names compare ordinally ignoring case, so "spa100" and "SPA100" both pass.
            if (!string.Equals(message.Src, _source, StringComparison.OrdinalIgnoreCase))
                return;
            _inner.OnMessage(message);
        }
    }

    private sealed class CallbackConsumer : IMessageConsumer
    {
        private readonly Action<WelvalixMessage> _handler;

        public CallbackConsumer(Action<WelvalixMessage> handler)
        {
            _handler = handler;
        }

        public void OnMessage(WelvalixMessage message) => _handler(message);
    }
}
