/*
 * Turns each "measurement" message into up to two per-channel samples and hands them, together
 * with the message's recording state, to one callback. Each channel is read from "chN_"-prefixed
 * fields; a channel without a usable current value is left out, and a message with neither channel
 * makes no call. Exceptions from the callback are swallowed, so they never reach the bus dispatch
 * that called OnMessage.
 */
using System;
using System.Collections.Generic;
using WELVALIX.Core.Comms;
using WELVALIX.Core.UI;

namespace WELVALIX.App.Views.Consumers;

/// <summary>
/// Per-channel measurement payload the bus dispatcher delivers to the
/// Live tab's <c>onAck</c> writer. Carried as a value record because
/// the writer needs ch1/ch2 paired with the bus's <c>recordingState</c>
/// field in one snapshot — splitting into per-channel records would
/// reintroduce the "ch1 paired with state from a different frame"
/// glitch. Python's orchestrator emits the same pairing in one
/// envelope.
/// </summary>
public sealed record MeasurementChannelSample(
    int    Index,
    double Current,
    int    Range,
    string RangeLabel,
    string DisplayPrefix,
    int    RawAdc,
    double Resistance);

/// <summary>
/// UI consumer that subscribes to every measurement envelope the
/// engine publishes. Pulls ch1 / ch2 reading fields out of the
/// payload and forwards a <see cref="MeasurementChannelSample"/>
/// pair to the supplied <c>onSamples</c> hop alongside the engine's
/// <see cref="RecordingStateEnum"/>.
///
/// Contract mirrors Python's measurement_data path
/// (welvalix_app/ui/status_bar.py:5223-5248): same field names, same
/// channel mapping. Non-success measurement envelopes (Python's
/// <c>success=False</c> timeout/file-not-found branch at
/// status_bar.py:5205-5213) are dropped — the indicator stays
/// at its prior value rather than flashing down to "0.0 pA" on a
/// transient bus miss.
/// </summary>
public sealed class UiMeasurementConsumer : IMessageConsumer
{
    /// <summary>
    /// Receives the channel list (one or two entries, in channel order) and the recording state
    /// from the same message.
    /// </summary>
    private readonly Action<IReadOnlyList<MeasurementChannelSample>, RecordingStateEnum> _onSamples;

    public UiMeasurementConsumer(
        Action<IReadOnlyList<MeasurementChannelSample>, RecordingStateEnum> onSamples)
    {
        _onSamples = onSamples;
    }

    public void OnMessage(WelvalixMessage message)
    {
        if (message.Type != "measurement") return;
        if (message.Fields.TryGetValue("success", out var okV) && okV is bool ok && !ok) return;

        var channels = new List<MeasurementChannelSample>(2);
        AppendChannel(message, 1, channels);
        AppendChannel(message, 2, channels);
        // When neither channel has a usable current value, the callback is never invoked and the
        // display keeps its previous readings.
        if (channels.Count == 0) return;

        // Defaults to Recording when recordingState is absent or not a boxed int; the cast below
        // does not check the enum range.
        var state = RecordingStateEnum.Recording;
        if (message.Fields.TryGetValue("recordingState", out var rsV)
            && rsV is int rs)
        {
            state = (RecordingStateEnum)rs;
        }

        try
        {
            // Channels and state come from the same message, so they always describe the same
            // frame.
            _onSamples(channels, state);
        }
        catch
        {
            // Don't let one consumer's throw crash the bus dispatch
            // loop — Python's signal/slot path catches the same way
            // (PyQt5 logs + continues for slot exceptions).
        }
    }

    private static void AppendChannel(
        WelvalixMessage msg, int channel, List<MeasurementChannelSample> into)
    {
        var currentKey = $"ch{channel}_current";
        var rangeKey = $"ch{channel}_range";
        var rangeLabelKey = $"ch{channel}_range_label";
        var displayKey = $"ch{channel}_current_display";

        // Current is the only mandatory field — without it the
        // indicator has nothing to format. Drop the channel and
        // keep the bus dispatch alive for the other channel.
        if (!msg.Fields.TryGetValue(currentKey, out var currentV)) return;
        if (!WelvalixNumericConvert.TryToDouble(currentV, out var current)) return;

        // Optional fields fall back to defaults: range 0, label "", display prefix null, raw ADC
        // 0, resistance 0.0. For example, ch1_current=1.5e-12 with ch1_range=3 gives (1, 1.5e-12,
        // 3, "", null, 0, 0.0).
        var range = (msg.Fields.TryGetValue(rangeKey, out var rV) && rV is int ri) ? ri : 0;
        var rangeLabel = (msg.Fields.TryGetValue(rangeLabelKey, out var rlV) && rlV is string rls)
            ? rls : "";
        var displayPrefix = (msg.Fields.TryGetValue(displayKey, out var dpV) && dpV is string dps)
            ? dps : null;
        // The raw ADC key follows a different pattern, "_rawAdcChN", from the other channel
        // fields, and it is read only as a boxed int.
        var rawAdc = (msg.Fields.TryGetValue($"_rawAdcCh{channel}", out var rawAdcV) && rawAdcV is int raV)
            ? raV : 0;
        var resistance = msg.Fields.TryGetValue($"ch{channel}_resistance", out var resV)
            && WelvalixNumericConvert.TryToDouble(resV, out var rEst)
            ? rEst : 0.0;

        into.Add(new MeasurementChannelSample(
            channel, current, range, rangeLabel, displayPrefix, rawAdc, resistance));
    }
}
