/*
 * Fills the experiment's WELVALIX slots that have no transport with FTDI devices found on the bus, and
 * returns how many slots were filled. A first pass collects the serials of slots that already have
 * a transport, so those devices are never handed out again. A second pass binds each open slot. A
 * slot with a saved serial waits for that exact device, and any other slot takes the first device
 * whose serial is not yet claimed. Every binding claims its serial at once, so later slots in the
 * same pass see it.
 */
using WELVALIX.Core.Comms;
using WELVALIX.Core.Experiments;
using WELVALIX.Core.UI;
using WELVALIX.Instrument.Driver;

namespace WELVALIX.Instrument.Bootstrap;

/// <summary>
/// Assign FTDI-detected ASAs to the experiment's instruments.
/// For each WELVALIX-shaped <see cref="ConnectionConfig"/> in the experiment with
/// an empty <c>Transport</c>, claim one FTDI device (prefer ExpectedSerialId
/// match, else first unclaimed).
///
/// For live runs, the FTDI detection is the authoritative source of truth for
/// "how many ASAs are actually plugged in?". This helper reconciles the
/// detected devices against the user's saved experiment.
/// </summary>
public static class WelvalixAutoAssigner
{
    /// <returns>How many slots were filled this pass.</returns>
    public static int Assign(Experiment? experiment,
        IReadOnlyList<FtdiDeviceInfo> devices)
    {
        if (experiment is null) return 0;
        if (devices is null || devices.Count == 0) return 0;

        // Serials are compared without regard to case, here and in FindBySerial.
        var claimed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in experiment.Instruments)
        {
            if (!WelvalixInstrumentTypeMatcher.IsWelvalix(c.InstrumentType)) continue;
            if (string.IsNullOrEmpty(c.Transport)) continue;
            // A bound slot with no saved serial claims nothing, so its device can still be handed
            // to another slot.
            if (string.IsNullOrEmpty(c.ExpectedSerialId)) continue;
            claimed.Add(c.ExpectedSerialId);
        }

        var newlyAssigned = 0;
        foreach (var c in experiment.Instruments)
        {
            if (!WelvalixInstrumentTypeMatcher.IsWelvalix(c.InstrumentType)) continue;
            if (!string.IsNullOrEmpty(c.Transport)) continue;

            FtdiDeviceInfo? match = null;
            // A slot that names a serial never falls back to another device: if that serial is
            // absent or already claimed, the slot stays empty this pass.
            if (!string.IsNullOrEmpty(c.ExpectedSerialId))
            {
                match = FindBySerial(devices, c.ExpectedSerialId!);
                if (match is null || claimed.Contains(match.SerialNumber)) continue;
            }
            else
            {
                match = FindFirstUnclaimed(devices, claimed);
                if (match is null) continue;
            }

            c.Transport = "ftdi";
            // The address is the device's position in the given list, as decimal text, for example
            // "2" for the third entry.
            c.Address = match.Index.ToString();
            c.ExpectedSerialId = match.SerialNumber;
            // Claiming here stops a later open slot in the same loop from taking this device.
            claimed.Add(match.SerialNumber);
            newlyAssigned++;
        }

        return newlyAssigned;
    }

    private static FtdiDeviceInfo? FindBySerial(IReadOnlyList<FtdiDeviceInfo> devices, string serial)
    {
        for (var i = 0; i < devices.Count; i++)
            if (string.Equals(devices[i].SerialNumber, serial, StringComparison.OrdinalIgnoreCase))
                return devices[i];
        return null;
    }

    private static FtdiDeviceInfo? FindFirstUnclaimed(
        IReadOnlyList<FtdiDeviceInfo> devices, HashSet<string> claimed)
    {
        for (var i = 0; i < devices.Count; i++)
        {
            var d = devices[i];
            // A device with an empty serial is never treated as claimed, because the claimed set
            // only tracks non-empty serials.
            if (string.IsNullOrEmpty(d.SerialNumber) || !claimed.Contains(d.SerialNumber))
                return d;
        }
        return null;
    }
}
