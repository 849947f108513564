using System;
using WELVALIX.Core.UI;

namespace WELVALIX.Core.Recording;

/// <summary>
/// Maps each transport pill to its own bus verb:
///
/// <code>
/// Run   → recording.run
/// Pause → recording.pause
/// Stop  → recording.stop
/// </code>
/// </summary>
public static class SystemRecordingVerbs
{
    /// <summary>
    /// Returns the recording verb for the matching pill. Throws on an RpsKind
    /// outside the three valid cases.
    /// </summary>
    public static string For(RpsKind kind) => kind switch
    {
        RpsKind.Run   => "recording.run",
        RpsKind.Pause => "recording.pause",
        RpsKind.Stop  => "recording.stop",
        _             => throw new ArgumentOutOfRangeException(nameof(kind), kind, "unknown RpsKind"),
    };
}
