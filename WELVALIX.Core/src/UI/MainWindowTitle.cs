/*
 * Builds the main window caption from the version text, the experiment name and an unsaved-changes
 * marker.
 */
using WELVALIX.Core.Experiments;

namespace WELVALIX.Core.UI;

public static class MainWindowTitle
{
    public static string Build(string brandedVersion, Experiment? experiment, bool isDirty = false)
    {
        var name = experiment?.Name;
        // A null experiment or a blank name leaves just the version. A named, dirty experiment
        // gives "version - name *".
        var baseTitle = string.IsNullOrWhiteSpace(name)
            ? brandedVersion
            : brandedVersion + " - " + name;
        if (!isDirty) return baseTitle;
        return baseTitle + " *";
    }
}
