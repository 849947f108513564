/*
 * Maps a plan folder to the paths of its golden plan, its tests and images subfolders, and the
 * next free run log with its paired PDF. The plan name always comes from the folder's last path
 * segment, so the plan path follows the folder name. NextTestRunPath is the only member that
 * creates anything on disk. It makes tests/ and then probes existing file names to pick a stem
 * and, on collision, a numbered suffix.
 */
namespace WELVALIX.Instrument.TestPlan;

/// <summary>
/// Plan-folder path conventions and filesystem helpers, shared by the wizard
/// (which writes plan folders) and the operator-side commands (which open the
/// golden plan in an edit session and write test logs alongside it).
///
/// <para>A plan is a <b>self-contained folder</b> — the handoff unit a test
/// engineer ships to an operator/fixture station. Everything the plan needs
/// lives inside it, so the plan can move as one folder with nothing referencing
/// a personal location:</para>
/// <code>
///   &lt;plan-folder&gt;/
///       &lt;plan-folder-name&gt;.ept   the canonical golden plan (root) — the self-describing plan the operator edits
///       images/               its PCB / stencil photos (when saved in-folder)
///       tests/                generated artefacts — .ept test-run logs (+paired .pdf report) at its root
///           &lt;name&gt;.ept      per-run log
///           &lt;name&gt;.pdf      matching report, paired with the sibling .ept of the same stem
/// </code>
/// <para>The plan is identified by the <b>folder name</b> — the plan file is
/// always <c>&lt;folder&gt;/&lt;folder&gt;.ept</c>, at the root (not under a
/// subfolder). The folder name is authoritative: the app recomputes the plan
/// path from it.</para>
/// </summary>
public static class WelvalixPlanFolder
{
    /// <summary>Subdirectory holding the per-run logs (and their paired reports).</summary>
    public const string TestsSubdir  = "tests";

    /// <summary>Subdirectory holding the plan's PCB / stencil photos.</summary>
    public const string ImagesSubdir = "images";

    /// <summary>
    /// Extension shared by the golden plan and the run logs.
    /// </summary>
    public const string PlanExt = ".ept";

    /// <summary>Path to the golden plan inside <paramref name="planFolder"/> — the folder name
    /// plus <c>.ept</c>, always at the folder root (never under a subfolder).</summary>
    public static string GoldenFile(string planFolder)
    {
        // DirectoryInfo.Name is the last path segment, so a folder ending in defroster gives
        // defroster\defroster.ept inside it.
        var name = new DirectoryInfo(planFolder).Name;
        return Path.Combine(planFolder, name + PlanExt);
    }

    /// <summary>Path to the tests subdirectory of <paramref name="planFolder"/>
    /// (not yet created on disk).</summary>
    public static string TestsDir(string planFolder)
        => Path.Combine(planFolder, TestsSubdir);

    /// <summary>Path to the images subdirectory of <paramref name="planFolder"/>
    /// (not yet created on disk).</summary>
    public static string ImagesDir(string planFolder)
        => Path.Combine(planFolder, ImagesSubdir);

    /// <summary>True when <paramref name="folder"/> exists and holds a golden
    /// <c>.ept</c> plan — the discovery test for "is this a plan folder".</summary>
    public static bool IsPlanFolder(string folder)
        => !string.IsNullOrEmpty(folder)
           && Directory.Exists(folder)
           && File.Exists(GoldenFile(folder));

    /// <summary>
    /// Next free run-log path in the plan's tests/ subdir. With a non-empty
    /// <paramref name="serial"/>, the filename is
    /// <c>&lt;planName&gt;_SN&lt;sanitised-serial&gt;.ept</c>
    /// (e.g. <c>defroster_SN26042224.ept</c>). With an empty serial —
    /// the operator declined to scan a barcode — the filename falls back
    /// to the legacy <c>&lt;planName&gt;_RUN%03d.ept</c> auto-increment
    /// scheme (continues from the highest existing RUNn in the folder).
    /// </summary>
    public static string NextTestRunPath(string planFolder, string serial)
    {
        var planName = new DirectoryInfo(planFolder).Name;
        var dir      = TestsDir(planFolder);
        // Created before AutoIncrementStem lists the folder, so the listing never runs against a
        // missing directory; an existing directory is left as is.
        Directory.CreateDirectory(dir);

        string stem;
        // A null, empty or whitespace-only serial all take the RUN counter path.
        if (string.IsNullOrWhiteSpace(serial))
        {
            stem = AutoIncrementStem(dir, planName);
        }
        else
        {
            // Serial is prefixed with "SN" so operators reading the filename
            // can tell which digit-run is the board serial vs run counter.
            // SN<serial> stays a valid file-name suffix after sanitisation.
            stem = $"{planName}_SN{Sanitise(serial.Trim())}";
        }

        // Example: planName 'defroster' and serial ' AB 12/3 ' are trimmed and sanitised to
        // defroster_SNAB_12_3.ept.
        var path = Path.Combine(dir, stem + PlanExt);
        // Serial-prefixed filenames are unique per board but a re-test
        // of the same board would collide. Append a "-NNN" counter suffix
        // only on collision — the common-case filename stays clean.
        if (!File.Exists(path)) return path;

        // Collisions get -001, -002 and so on up to -9999, so a second test of that board becomes
        // defroster_SNAB_12_3-001.ept. RUN stems go through the same loop.
        for (int n = 1; n < 10000; n++)
        {
            var alt = Path.Combine(dir, $"{stem}-{n:D3}{PlanExt}");
            if (!File.Exists(alt)) return alt;
        }
        // Should never happen in practice; timestamp fallback ("-YYYYMMDDTHHMMSS", UTC).
        return Path.Combine(dir, $"{stem}-{DateTime.UtcNow.ToString("yyyyMMddTHHmmss", System.Globalization.CultureInfo.InvariantCulture)}{PlanExt}");
    }

    /// <summary>
    /// Paired PDF report path for a given test-run log — same stem, .pdf
    /// extension, sitting next to the .ept in the same tests/ subdir.
    /// </summary>
    public static string PdfReportPath(string testRunPath)
        => Path.ChangeExtension(testRunPath, ".pdf");

    /// <summary>
    /// Compute the legacy "&lt;planName&gt;_RUN%03d" auto-increment stem
    /// for runs with no scanned serial — one past the highest existing RUNn.
    /// </summary>
    private static string AutoIncrementStem(string testsDir, string planName)
    {
        int highest = 0;
        var prefix = planName + "_RUN";
        // The pattern keeps only files that start with planName_RUN and end in .ept; anything
        // after the leading digits, such as a -001 suffix, is ignored.
        foreach (var f in Directory.GetFiles(testsDir, prefix + "*" + PlanExt))
        {
            var stem = Path.GetFileNameWithoutExtension(f);
            var suffix = stem.Substring(prefix.Length);
            int digitEnd = 0;
            while (digitEnd < suffix.Length && char.IsDigit(suffix[digitEnd])) digitEnd++;
            // A suffix without leading digits is skipped; for example, existing RUN007 and
            // RUN012-001 give a highest value of 12.
            if (digitEnd > 0 && int.TryParse(suffix.AsSpan(0, digitEnd), out int n) && n > highest) highest = n;
        }
        int next = highest + 1;
        // D3 pads to at least three digits, so 13 becomes RUN013 and 1000 stays RUN1000; with no
        // existing runs the first stem is RUN001.
        return $"{planName}_RUN{next:D3}";
    }

    /// <summary>
    /// Replace anything other than letters, digits and the visible punctuation
    /// operators expect ('-' '_' '.') with an underscore, so the result is safe
    /// in a Windows / NTFS / FAT filename.
    /// </summary>
    private static string Sanitise(string s)
    {
        var sb = new System.Text.StringBuilder(s.Length);
        foreach (var c in s)
        {
            // char.IsLetterOrDigit also accepts non-ASCII letters and digits, so those pass
            // through. Every other character, including spaces and path separators, becomes one
            // underscore, so the length never changes.
            if (char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '.') sb.Append(c);
            else sb.Append('_');
        }
        return sb.ToString();
    }
}
