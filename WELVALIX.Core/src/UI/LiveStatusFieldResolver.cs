/*
 * Maps a live-status source name to a channel definition by stripping a trailing "_live" and
 * matching channel names exactly.
 */
using WELVALIX.Core.Instruments;

namespace WELVALIX.Core.UI;

public static class LiveStatusFieldResolver
{
    private const string LiveSuffix = "_live";

    public static string ToBusFieldName(string source)
    {
        if (!source.EndsWith(LiveSuffix))
            return source;
        // Example: "Vce_live" becomes "Vce". Names without the suffix pass through unchanged.
        return source[..^LiveSuffix.Length];
    }

    public static ChannelDef? Resolve(string source, IEnumerable<ChannelDef> channels)
    {
        if (string.IsNullOrEmpty(source))
            return null;

        string busName = ToBusFieldName(source);
        foreach (var channel in channels)
        {
            // The first exact, case-sensitive name match wins. A null or empty source, or no
            // match, gives null.
            if (channel.Name == busName)
                return channel;
        }

        return null;
    }
}
