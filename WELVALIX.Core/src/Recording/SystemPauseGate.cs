/*
 * Passes or drops each message between a source and a consumer, reading the recording state from
 * MultiTraceBufferManager at the moment each message arrives. configReply messages pass in every
 * state. Every other type passes only while recording, so in Paused, NotRecording or any other
 * state those messages are discarded, not queued.
 */
using WELVALIX.Core.Comms;

namespace WELVALIX.Core.Recording;

/// <summary>
/// Recording-state gate between an upstream message source and a downstream
/// consumer.
///
/// <list type="bullet">
///   <item><description>Type="configReply" is forwarded unconditionally.</description></item>
///   <item><description>All other messages forward only when
///     <see cref="MultiTraceBufferManager.State"/> is
///     <see cref="SystemRecordingState.Recording"/>; otherwise they are
///     dropped.</description></item>
/// </list>
/// </summary>
public sealed class SystemPauseGate : IMessageConsumer
{
    private readonly MultiTraceBufferManager _mgr;
    private readonly IMessageConsumer        _downstream;

    public SystemPauseGate(MultiTraceBufferManager mgr, IMessageConsumer downstream)
    {
        _mgr         = mgr;
        _downstream  = downstream;
    }

    public void OnMessage(WelvalixMessage message)
    {
        if (message.Type == "configReply")
        {
            _downstream.OnMessage(message);
            return;
        }
        // No state is cached here, so a state change takes effect on the very next message.
        if (_mgr.State == SystemRecordingState.Recording)
            _downstream.OnMessage(message);
    }
}
