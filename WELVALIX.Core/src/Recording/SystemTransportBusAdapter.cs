/*
 * Connects a SystemPlaybackController to an IBus in both directions. Attach subscribes one
 * consumer to system.transport for configRequest messages carrying a playback.* action. A second
 * consumer on system.buffer takes configReply messages carrying a recordingState, and the
 * controller's Changed event is hooked to Publish. The recording state is kept only for the
 * liveAmber flag and is not forwarded to the controller here. Detach undoes both subscriptions and
 * the event hook; while detached, Publish sends nothing.
 */
using WELVALIX.Core.Comms;

namespace WELVALIX.Core.Recording;

/// <summary>
/// Owns the transport's bus lifecycle. Inbound: subscribes on
/// <c>system.transport</c> and maps the playback.* verbs onto the
/// controller's nav/live methods, and tracks the recording state from
/// <c>system.buffer</c> replies. Outbound: each controller change publishes
/// a systemTransport state message.
/// </summary>
public sealed class SystemTransportBusAdapter
{
    public const string BusSource     = "system.transport";
    public const string TransportType = "systemTransport";

    private readonly SystemPlaybackController _controller;
    /// <summary>
    /// Holds the enum's default value until the first recordingState reply arrives.
    /// </summary>
    private SystemRecordingState              _lastRecording;
    private IBus?                             _bus;
    private InboundConsumer?                  _inbound;
    private RecordingStateConsumer?           _recSub;

    public SystemTransportBusAdapter(SystemPlaybackController controller) => _controller = controller;

    /// <summary>Idempotent: a second Attach while attached is a no-op.</summary>
    public void Attach(IBus bus)
    {
        // Attaching to a different bus while already attached is ignored too; Detach must come
        // first.
        if (_bus is not null) return;
        _bus     = bus;
        _inbound = new InboundConsumer(this);
        bus.Subscribe(BusSource, _inbound);
        _recSub  = new RecordingStateConsumer(this);
        bus.Subscribe("system.buffer", _recSub);
        _controller.Changed += Publish;
        // Publishing at once gives existing subscribers the current state without waiting for a
        // controller change.
        Publish();
    }

    /// <summary>Idempotent: a second Detach while detached is a no-op.</summary>
    public void Detach()
    {
        if (_bus is null) return;
        if (_inbound is not null) _bus.Unsubscribe(_inbound);
        if (_recSub  is not null) _bus.Unsubscribe(_recSub);
        // Attach adds this handler exactly once per attachment, so a single removal leaves none
        // behind.
        _controller.Changed -= Publish;
        _inbound = null;
        _recSub  = null;
        _bus     = null;
    }

    private void HandleVerb(string action)
    {
        switch (action)
        {
            case "playback.navOlder":    _controller.NavOlder();       break;
            case "playback.navNewer":    _controller.NavNewer();       break;
            case "playback.live":        _controller.EnterLive();      break;
            case "playback.loadNewest":  _controller.StartupAutoLoad(); break;
            // Re-emits the current state for a subscriber that joined late.
            case "playback.republish":   Publish();                    break;
            // Unknown actions return without publishing anything.
            default: return; // other verbs are not the transport's
        }
    }

    private void OnRecordingState(SystemRecordingState state)
    {
        // Every reply publishes, even one that repeats the previous state.
        _lastRecording = state;
        Publish();
    }

    private void Publish()
    {
        // Reached with no bus only through a path that bypasses Attach, such as a recording reply
        // arriving late; nothing is sent then.
        if (_bus is null) return;
        var s = _controller.State;
        _bus.Publish(new WelvalixMessage
        {
            T      = WelvalixMessage.NowMicroseconds(),
            Type   = TransportType,
            Src    = BusSource,
            Fields =
            {
                ["liveLit"]     = s.LiveLit,
                ["fileLit"]     = s.FileLit,
                ["navEnabled"]  = s.NavEnabled,
                ["liveAmber"]   = s.LiveAmber(_lastRecording),
                ["currentFile"] = s.CurrentFile ?? "",
            },
        });
    }

    private sealed class InboundConsumer(SystemTransportBusAdapter owner) : IMessageConsumer
    {
        public void OnMessage(WelvalixMessage message)
        {
            // Only requests whose action is a string reach HandleVerb; a missing or non-string
            // action is ignored.
            if (message.Type != "configRequest") return;
            if (!message.Fields.TryGetValue("action", out var a))   return;
            if (a is not string action) return;
            owner.HandleVerb(action);
        }
    }

    private sealed class RecordingStateConsumer(SystemTransportBusAdapter owner) : IMessageConsumer
    {
        public void OnMessage(WelvalixMessage message)
        {
            if (message.Type != "configReply") return;
            if (!message.Fields.TryGetValue("recordingState", out var m)) return;
            // The value must be a boxed int, so other numeric types such as long are ignored. The
            // cast does not check that the number names a defined state.
            if (m is not int state) return;
            owner.OnRecordingState((SystemRecordingState)state);
        }
    }
}
