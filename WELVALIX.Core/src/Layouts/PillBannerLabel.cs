namespace WELVALIX.Core.Layouts;

/// <summary>
/// The on-chip banner text for a pill: its label on its own for a
/// single-instrument session, or <c>"&lt;label&gt; - &lt;instrumentName&gt;"</c>
/// once a second instrument is attached.
///
/// Kept free of any UI type so it is testable without instantiating a control.
/// </summary>
public static class PillBannerLabel
{
    /// <summary>The live label text given the current attached-instrument count
    /// and friendly name. <paramref name="baseLabel"/> is the already-resolved
    /// effective banner label; <paramref name="friendlyName"/> is the owning
    /// instrument's user-set name, falling back to
    /// <paramref name="instrumentType"/> when blank, so a second instrument's
    /// chips are differentiated from the first even for an operator who hasn't
    /// renamed it yet.</summary>
    public static string Compute(string baseLabel, int instrumentCount, string? friendlyName, string instrumentType)
        => instrumentCount <= 1
            ? baseLabel
            : baseLabel + " - " + (string.IsNullOrWhiteSpace(friendlyName) ? instrumentType : friendlyName.Trim());
}
