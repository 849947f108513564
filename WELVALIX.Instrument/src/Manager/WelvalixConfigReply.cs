/*
 * Immutable snapshot of the instrument's configuration and connect-button state, with init-only
 * properties, so changes come from with-expressions and records compare by value.
 */
namespace WELVALIX.Instrument.Manager;

public sealed record WelvalixConfigReply
{
    public bool IsConnected { get; init; }
    public string Variant { get; init; } = "WELVALIX100";
    public bool CalLoaded { get; init; }
    /// <summary>
    /// Unlike Variant and Reason, these strings have no initializer and stay null unless set.
    /// </summary>
    public string CalSummary { get; init; }
    public string SerialNumber { get; init; }
    public string CalCertId { get; init; }
    public int TestVoltageMv { get; init; }
    public int ResistanceOhms { get; init; }
    public int FrequencyHz { get; init; }
    public string Reason { get; init; } = "init";
    public string ConnectButtonState { get; init; } = "idle";
    public string ConnectButtonText { get; init; } = "Connect";
    public bool LimitActive { get; init; }
}
