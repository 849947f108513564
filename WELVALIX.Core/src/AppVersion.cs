using System.Reflection;

namespace WELVALIX.Core;

/// <summary>
/// Single source of truth for the running WELVALIX version.
///
/// <c>Current</c> is the human version (e.g. <c>"26.602.9"</c>) parsed from
/// the assembly <see cref="AssemblyInformationalVersionAttribute"/>, whose
/// value is threaded from the build-time <c>VERSION</c> file via the
/// <c>&lt;Version&gt;</c> MSBuild property. The trailing <c>+&lt;commit-sha&gt;</c>
/// SourceLink embeds (added after SDK source-control-info detection) is
/// stripped before this value is handed out.
///
/// <c>Branded</c> wraps <c>Current</c> with the UI prefix the title bar /
/// watermark / splash expect.
///
/// Versions are computed by <c>scripts/compute-version.sh</c> and embedded at
/// compile time; this class is purely runtime metadata accessor —
/// it never reads files at runtime, so packaged installs work
/// identically to source-tree runs.
/// </summary>
public static class AppVersion
{
    /// <summary>The version string for the running build, e.g. <c>"26.602.9"</c>.</summary>
    public static readonly string Current =
        (typeof(AppVersion).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion
            ?? "0.0")
        .Split('+')[0];

    /// <summary>The title-bar / about-screen branded form of <see cref="Current"/>, e.g. <c>"WELVALIX 26.602.9"</c>.</summary>
    public static readonly string Branded = $"WELVALIX {Current}";

    /// <summary>The version-watermark form of <see cref="Current"/>, e.g. <c>"v26.602.9"</c>.</summary>
    public static readonly string Watermark = $"v{Current}";
}
