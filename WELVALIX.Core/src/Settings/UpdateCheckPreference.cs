/*
 * A null or empty setting counts as enabled, as does "yes" in any casing. Toggle flips that
 * reading: Toggle(null) gives "No", and Toggle("no") gives "Yes".
 */
namespace WELVALIX.Core.Settings;

public static class UpdateCheckPreference
{
    public static bool IsEnabled(string? setting) => string.IsNullOrEmpty(setting) || setting.Equals("yes", StringComparison.OrdinalIgnoreCase);
    public static string Toggle(string? current) => IsEnabled(current) ? "No" : "Yes";
}
