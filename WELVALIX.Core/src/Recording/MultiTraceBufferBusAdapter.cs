/*
 * Connects MultiTraceBufferManager to a message bus in both directions. A nested consumer forwards
 * the "action" string of configRequest messages to HandleVerb, and each resulting state change is
 * published back as a configReply. Nothing flows until Attach runs, and Attach publishes the
 * current state at once so listeners need not wait for a change.
 */
using WELVALIX.Core.Comms;

namespace WELVALIX.Core.Recording;

/// <summary>
/// Adapter mapping the MultiTraceBufferManager's recording
/// finite-state machine onto the typed WelvalixBus.
///
/// Wire shape against the 'system.buffer' Src. Type-dispatching on WelvalixMessage.Type.
///
/// Inbound configRequest payload key 'action':
///   "recording.run"|"recording.pause"|"recording.stop" → manager HandleVerb.
///
/// Outbound configReply is published on attach and on every state change:
///   recordingState int (0=Idle,1=Recording,2=Paused) + recordingStateName string.
///
/// Source='system.buffer'.
/// </summary>
public sealed class MultiTraceBufferBusAdapter {
    public const string BusSource = "system.buffer";

    private readonly MultiTraceBufferManager _mgr;
    private InboundConsumer? _consumer;
    private IBus? _attachedBus;

    public MultiTraceBufferBusAdapter(MultiTraceBufferManager mgr) {
        _mgr = mgr;
    }

    public void Attach(IBus bus) {
        // A second Attach is ignored, even with a different bus. This keeps one subscription and
        // one StateChanged handler.
        if (_attachedBus is not null) return;
        _consumer = new InboundConsumer(this);
        bus.Subscribe(BusSource, _consumer);
        _mgr.StateChanged += OnStateChanged;
        _attachedBus = bus;
        PublishState(bus, _mgr.State);
    }

    public void Detach(IBus bus) {
        if (_attachedBus is null) return;
        if (_consumer is not null) bus.Unsubscribe(_consumer);
        _mgr.StateChanged -= OnStateChanged;
        _consumer = null;
        _attachedBus = null;
    }

    private void OnStateChanged(SystemRecordingState s) {
        // Publishing happens on whatever thread called HandleVerb.
        if (_attachedBus is not null) PublishState(_attachedBus, s);
    }

    private static void PublishState(IBus bus, SystemRecordingState s) {
        var msg = new WelvalixMessage {
            T = WelvalixMessage.NowMicroseconds(),
            Type = "configReply",
            Src = BusSource,
        };
        // The number is the enum's underlying value and the name is its ToString, for example
        // "Paused".
        msg.Fields["recordingState"] = (int)s;
        msg.Fields["recordingStateName"] = s.ToString();
        bus.Publish(msg);
    }

    private sealed class InboundConsumer : IMessageConsumer {
        private readonly MultiTraceBufferBusAdapter _owner;

        public InboundConsumer(MultiTraceBufferBusAdapter owner) {
            _owner = owner;
        }

        public void OnMessage(WelvalixMessage message) {
            if (message.Type != "configRequest") return;
            if (!message.Fields.TryGetValue("action", out var actionObj)) return;
            // Messages without a string "action" are dropped. Unknown verbs reach the manager,
            // which keeps its state and so publishes nothing.
            if (actionObj is not string action) return;
            _owner._mgr.HandleVerb(action);
        }
    }
}
