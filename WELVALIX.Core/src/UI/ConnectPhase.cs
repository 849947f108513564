/*
 * Connection phases: idle, connecting, connected, partially connected, and three failure states.
 */
namespace WELVALIX.Core.UI;

public enum ConnectPhase
{
    Idle,
    Connecting,
    Connected,
    LinkLost,
    Failed,
    DriverError,
    PartialConnected,
}
