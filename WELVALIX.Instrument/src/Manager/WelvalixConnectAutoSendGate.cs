/*
 * Counts keep-alive ticks and signals an automatic send exactly once, when the count reaches the
 * threshold; Reset rearms it.
 */
namespace WELVALIX.Instrument.Manager;

public sealed class WelvalixConnectAutoSendGate
{
    public const int DefaultThreshold = 10;

    private int _keepaliveTicks;
    private bool _autoSendFired;

    public bool RegisterKeepaliveAndCheckAutoSend(int threshold = DefaultThreshold)
    {
        // After firing, ticks are no longer counted, so Ticks stays at the firing count.
        if (_autoSendFired) return false;
        _keepaliveTicks++;
        // With the default of 10, the tenth call returns true; a threshold of zero or less fires
        // on the first call.
        if (_keepaliveTicks >= threshold)
        {
            _autoSendFired = true;
            return true;
        }
        return false;
    }

    public void Reset()
    {
        _keepaliveTicks = 0;
        _autoSendFired = false;
    }

    public bool HasFired => _autoSendFired;
    public int Ticks => _keepaliveTicks;
}
