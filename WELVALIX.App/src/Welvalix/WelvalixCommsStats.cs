namespace WELVALIX.App.Welvalix;

/// <summary>
/// One comms snapshot: the manager's current TX/RX throughput in kB/s.
/// Emitted by <see cref="WelvalixSession"/> on the UI thread.
/// </summary>
/// <param name="TxKBs">Current host→device rate, kilobytes/second.</param>
/// <param name="RxKBs">Current device→host rate, kilobytes/second.</param>
public readonly record struct WelvalixCommsStats(double TxKBs, double RxKBs);
