/*
 * Builds the calibration file path for a variant tag.
 */
using System.IO;
using WELVALIX.Instrument.Models;

namespace WELVALIX.Instrument.Manager;

/// <summary>One cal file per MCU variant tag — stored in the settings folder under the given parent.</summary>
public static class WelvalixCalFileResolver
{
    public static string? Resolve(string? settingsParent, WelvalixVariantTag variant)
    {
        // A blank parent yields null. Otherwise parent data gives data/settings/Cal_ followed by
        // the tag's string form and .JSON.
        if (string.IsNullOrWhiteSpace(settingsParent))
        {
            return null;
        }

        return Path.Combine(settingsParent, "settings", $"Cal_{variant}.JSON");
    }
}
