/*
 * Turns UI requests into operating-point changes and calibration updates. ProcessConfigRequest
 * handles absolute set requests that carry a numeric value and passes every other action name to
 * ProcessAction. ProcessAction steps parameters, toggles the 5 V / 10 mA envelope, or starts
 * connect and disconnect. Each parameter change snaps to a value the variant supports and
 * reapplies the envelope when it is on, then EmitStateReply pushes the full command set to the
 * device and emits a reply. The calibration loaders replace _calibration, refresh the summary and
 * report through CalStatusChanged.
 */
using System.Collections.Generic;
using WELVALIX.Core.Comms;
using WELVALIX.Instrument.Driver;
using WELVALIX.Instrument.Models;
using WELVALIX.Instrument.Protocol;

namespace WELVALIX.Instrument.Manager;

public sealed partial class WelvalixManager
{
    public void ProcessConfigRequest(IReadOnlyDictionary<string, object?> fields)
    {
        // Requests without a string action are ignored. A set request whose value is missing or
        // not numeric sends nothing and emits no reply.
        if (!fields.TryGetValue("action", out var actionObj)) return;
        if (actionObj is not string action) return;

        switch (action)
        {
            case "setVoltage":
                // GUI voltage dropdown: absolute set only.
                if (fields.TryGetValue("value", out var vObj) &&
                    WelvalixNumericConvert.TryToDouble(vObj, out var volts))
                {
                    // Volts become millivolts before snapping: 2.5 gives 2500, and the stepper
                    // then picks the nearest voltage this variant supports.
                    var requested = (int)Math.Round(volts * 1000.0);
                    lock (_paramLock)
                    {
                        _testVoltage = WelvalixParamStepper.NearestVoltage(requested, Variant);
                        // ApplyLimitEnvelope takes _paramLock again, which the same thread can do.
                        // Calling it inside this block makes the snap and the clamp one atomic
                        // step.
                        if (_limit5v10ma) ApplyLimitEnvelope();
                    }
                    EmitStateReply(action);
                }
                break;

            case "setResistance":
                if (fields.TryGetValue("value", out var rObj) &&
                    WelvalixNumericConvert.TryToDouble(rObj, out var ohms))
                {
                    var requested = (int)Math.Round(ohms);
                    lock (_paramLock)
                    {
                        _resistance = WelvalixParamStepper.NearestResistance(requested, Variant);
                        if (_limit5v10ma) ApplyLimitEnvelope();
                    }
                    EmitStateReply(action);
                }
                break;

            case "setFrequency":
                if (fields.TryGetValue("value", out var fObj) &&
                    WelvalixNumericConvert.TryToDouble(fObj, out var hz))
                {
                    var requested = (int)Math.Round(hz);
                    // Frequency is outside the limit envelope, so no clamp follows.
                    lock (_paramLock) { _frequency = WelvalixParamStepper.NearestFrequency(requested, Variant); }
                    EmitStateReply(action);
                }
                break;

            default:
                // Any other action name goes to ProcessAction, which ignores names it does not
                // know.
                ProcessAction(action);
                break;
        }
    }

    public void ProcessAction(string action)
    {
        switch (action)
        {
            case "snapshot":
                ConfigReplyReceived?.Invoke(BuildReply("snapshot"));
                return;

            case "openSerial":
                // Runs the connect on the thread pool and discards the task; the outcome is
                // reported only through replies and events.
                _ = System.Threading.Tasks.Task.Run(() => ConnectAsync());
                return;

            case "closeSerial":
                Disconnect();
                return;

            case "connectClicked":
                // Unlike openSerial, this path looks at the button state and may disconnect
                // instead of connecting.
                HandleConnectClicked();
                return;

            case "incrementVoltage":
                lock (_paramLock)
                {
                    // Each step moves one position in the variant's schedule; what happens at the
                    // end of the range is decided by the stepper.
                    _testVoltage = WelvalixParamStepper.NextVoltage(_testVoltage, direction: +1, Variant);
                    if (_limit5v10ma) ApplyLimitEnvelope();
                }
                EmitStateReply(action); return;

            case "decrementVoltage":
                lock (_paramLock)
                {
                    _testVoltage = WelvalixParamStepper.NextVoltage(_testVoltage, direction: -1, Variant);
                    if (_limit5v10ma) ApplyLimitEnvelope();
                }
                EmitStateReply(action); return;

            case "incrementResistance":
                lock (_paramLock)
                {
                    _resistance = WelvalixParamStepper.NextResistance(_resistance, direction: +1, Variant);
                    if (_limit5v10ma) ApplyLimitEnvelope();
                }
                EmitStateReply(action); return;

            case "decrementResistance":
                lock (_paramLock)
                {
                    _resistance = WelvalixParamStepper.NextResistance(_resistance, direction: -1, Variant);
                    if (_limit5v10ma) ApplyLimitEnvelope();
                }
                EmitStateReply(action); return;

            case "incrementFrequency":
                lock (_paramLock) { _frequency = WelvalixParamStepper.NextFrequency(_frequency, direction: +1, Variant); }
                EmitStateReply(action); return;

            case "decrementFrequency":
                lock (_paramLock) { _frequency = WelvalixParamStepper.NextFrequency(_frequency, direction: -1, Variant); }
                EmitStateReply(action); return;

            case "toggleLimit":
                // Turning the limit off leaves the clamped values where they are; turning it on
                // clamps the current point at once.
                _limit5v10ma = !_limit5v10ma;
                if (_limit5v10ma) ApplyLimitEnvelope();
                EmitStateReply(action); return;
        }
    }

    /// <summary>
    /// The voltage is clamped down to the limit and the resistance raised to the protective floor,
    /// so the current stays inside the envelope.
    /// </summary>
    private void ApplyLimitEnvelope()
    {
        lock (_paramLock)
        {
            _testVoltage = WelvalixParamStepper.ClampVoltageToLimit(_testVoltage);
            _resistance = WelvalixParamStepper.FloorResistanceToLimit(_resistance, Variant);
        }
    }

    // Push the freshly mutated state to the firmware and emit a reply so the
    // C#-side UI updates immediately rather than waiting for the next
    // measurement frame.
    private void EmitStateReply(string reason)
    {
        // Failures while sending are swallowed inside TrySendCommandPacket, so the reply is
        // emitted even when the device did not receive the change.
        TrySendCommandPacket();
        ConfigReplyReceived?.Invoke(BuildReply(reason));
    }

    private void TrySendCommandPacket()
    {
        // While the device is closed only the stored parameters change; they are sent again by the
        // next state change.
        if (_ftdi == null || !_ftdi.IsOpen) return;
        try
        {
            _ftdi.WriteBatches(BuildStateCommandBatches());
        }
        catch (Exception)
        {
            // Wire-send failures aren't fatal for the parameter mutation.
        }
    }

    /// <summary>
    /// The parameters are snapshotted under the lock, and the batches are built with NeutralCal
    /// when no calibration is loaded.
    /// </summary>
    public IReadOnlyList<byte[]> BuildStateCommandBatches()
    {
        WelvalixTestVoltage voltage;
        WelvalixResistance resistance;
        WelvalixTestFrequency frequency;
        lock (_paramLock)
        {
            voltage = _testVoltage;
            resistance = _resistance;
            frequency = _frequency;
        }
        return WelvalixCommandSequence.Build(voltage, resistance, frequency, _calibration ?? NeutralCal);
    }
    /// <summary>
    /// Empty text, or text with no '=' separator, clears the calibration and reports "no cal".
    /// Serial number and certificate id are left as they are.
    /// </summary>
    public void LoadCalFromText(string calText)
    {
        if (string.IsNullOrEmpty(calText) || !calText.Contains('='))
        {
            _calibration = null;
            _calSummary = "no cal";
            CalStatusChanged?.Invoke(_calSummary);
            return;
        }
        _calibration = WelvalixCalibration.LoadFromText(calText);
        _calSummary = SummariseLoaded(_calibration);
        CalStatusChanged?.Invoke(_calSummary);
    }

    /// <summary>
    /// Updates only the calibration; the summary stays as it is and no status event is raised.
    /// </summary>
    public void LoadCalFromDisk()
    {
        _calibration = string.IsNullOrEmpty(CalFilePath)
            ? null
            : WelvalixCalibration.LoadFromJsonFile(CalFilePath);
    }

    /// <summary>
    /// A download with the three key DAC/ADC fields all zero and no calibration date counts as a
    /// blank EEPROM: calibration and identity are cleared. Otherwise the calibration is adopted and
    /// cached to disk. A failed save is noted in the summary and raised through CalSaveFailed, but
    /// the calibration stays in use.
    /// </summary>
    public void OnCalDownloadCompleted(string eepromText)
    {
        var cal = WelvalixCalibration.LoadFromText(eepromText);
        if (cal.DacAt10V == 0 && cal.DacAt1V == 0 && cal.Adc0At10V == 0 &&
            string.IsNullOrEmpty(cal.CalibrationDate))
        {
            _calibration = null;
            SerialNumber = null;
            CalCertId = null;
            _calSummary = "no cal in EEPROM";
            CalStatusChanged?.Invoke(_calSummary);
            return;
        }

        _calibration = cal;
        SerialNumber = string.IsNullOrWhiteSpace(cal.Serial) ? null : cal.Serial.Trim();
        CalCertId = string.IsNullOrWhiteSpace(cal.CalCertId) ? null : cal.CalCertId.Trim();
        _calSummary = SummariseLoaded(cal);

        if (!string.IsNullOrEmpty(CalFilePath))
        {
            try { cal.SaveToJsonFile(CalFilePath); }
            catch (Exception ex)
            {
                _calSummary = SummariseLoaded(cal) + " (disk save failed: " + ex.GetType().Name + ")";
                try { CalSaveFailed?.Invoke(ex.GetType().Name + ": " + ex.Message); }
                catch { }
            }
        }
        CalStatusChanged?.Invoke(_calSummary);
    }

    /// <summary>
    /// Adopts a locally captured calibration in the same way, recording in the summary whether it
    /// was saved to disk, the save failed, or no path is configured.
    /// </summary>
    public void SaveLocalCapturedCal(WelvalixCalibration cal)
    {
        if (cal == null) return;
        _calibration = cal;
        SerialNumber = string.IsNullOrWhiteSpace(cal.Serial) ? null : cal.Serial.Trim();
        CalCertId = string.IsNullOrWhiteSpace(cal.CalCertId) ? null : cal.CalCertId.Trim();
        if (!string.IsNullOrEmpty(CalFilePath))
        {
            try
            {
                cal.SaveToJsonFile(CalFilePath);
                _calSummary = SummariseLoaded(cal) + " (captured)";
            }
            catch (Exception ex)
            {
                _calSummary = SummariseLoaded(cal) + " (captured — disk save failed: " + ex.GetType().Name + ")";
                try { CalSaveFailed?.Invoke(ex.GetType().Name + ": " + ex.Message); }
                catch { }
            }
        }
        else
        {
            _calSummary = SummariseLoaded(cal) + " (captured — no disk cache configured)";
        }
        CalStatusChanged?.Invoke(_calSummary);
    }
}
