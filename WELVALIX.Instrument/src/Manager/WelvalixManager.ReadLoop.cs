/*
 * Background loop that polls the device for pending bytes, accumulates them into frames and hands
 * each frame to ProcessPacket until it is cancelled or the link fails. A failed status, a failed
 * read or an exception is reported as link loss, which disposes the handle and updates the UI
 * state.
 */
using WELVALIX.Instrument.Driver;
using WELVALIX.Instrument.Models;
using WELVALIX.Instrument.Protocol;
using System.Threading;

namespace WELVALIX.Instrument.Manager;

public sealed partial class WelvalixManager
{
    private void ReadLoop(CancellationToken token)
    {
        var readBuffer = new byte[2080];

        while (!token.IsCancellationRequested)
        {
            try
            {
                var f = _ftdi;
                // With no open device it waits 10 ms on the token's handle, so a cancel wakes it
                // at once.
                if (f == null || !f.IsOpen)
                {
                    // Yield briefly until either a new device opens or a stop
                    // is requested.
                    token.WaitHandle.WaitOne(10);
                    continue;
                }
                int available = f.BytesAvailable();
                // A negative status count means the handle is dead; the loop reports link loss and
                // exits.
                if (available < 0)
                {
                    OnReadLoopLinkLost("FT_GetStatus");
                    break;
                }
                if (available == 0)
                {
                    token.WaitHandle.WaitOne(5);
                    continue;
                }

                // Reads are capped at the local buffer size; anything left over is picked up on
                // the next pass.
                int want = Math.Min(available, readBuffer.Length);
                int bytesRead = f.Read(readBuffer, want);
                if (bytesRead < 0)
                {
                    OnReadLoopLinkLost("FT_Read");
                    break;
                }
                if (bytesRead == 0) continue;

                _packetBuffer.Append(readBuffer, bytesRead);
                // Each complete frame is processed on this thread in the order it was received.
                foreach (var frame in _packetBuffer.Drain())
                {
                    ProcessPacket(frame);
                }
            }
            catch (Exception ex)
            {
                // An exception after cancellation is part of a normal stop and is not reported as
                // link loss.
                if (!token.IsCancellationRequested)
                    OnReadLoopLinkLost("exception " + ex.GetType().Name);
                break;
            }
        }
    }

    // Disposes the FT handle and fires OnDisconnectedFromComms so the UI
    // flips to link-lost wording.
    private void OnReadLoopLinkLost(string? via)
    {
        // Runs on the read thread, so it does not call StopReadThread, which would join the thread
        // it runs on; returning ends the loop.
        StopKeepAlive();
        try { _ftdi?.Dispose(); } catch { }
        _ftdi = null;
        // Cleared so OnDisconnectedFromComms reports linkLost rather than idle.
        _userInitiatedDisconnect = false;
        OnDisconnectedFromComms();
    }
}
