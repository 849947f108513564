/*
 * Session outcome: leave it, close it, or start a new one.
 */
namespace WELVALIX.Core.UI;

public enum SessionLifecycleAction { NoChange, CloseSession, StartNewSession }
