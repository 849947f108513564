/*
 * True only for the two exact, case-sensitive instrument identifiers shown; null or empty always
 * gives false.
 */
namespace WELVALIX.Core.UI;

public static class RecordingButtonRefreshPolicy
{
    public static bool ShouldRefresh(string? activeInstrument)
    {
        if (string.IsNullOrEmpty(activeInstrument))
            return false;

        return activeInstrument is "SPA100" or "SPA120";
    }
}
