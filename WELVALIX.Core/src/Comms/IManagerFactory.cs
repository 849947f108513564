namespace WELVALIX.Core.Comms;

/// <summary>
/// Handed to a manager so that a manager owning child managers can spawn
/// them through the framework rather than instantiating them directly.
/// </summary>
public interface IManagerFactory
{
    /// <summary>
    /// Creates a manager from a ConnectionConfig.
    /// </summary>
    object CreateManager(ConnectionConfig config);
}
