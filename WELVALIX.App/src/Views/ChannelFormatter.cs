/*
 * Turns a channel key from a section config ("ch1") into the name shown to the user ("Ch.1"),
 * with the same rule DataSourceLabels uses for channel names.
 */
namespace WELVALIX.App.Views;

/// <summary>Display names for channel keys.</summary>
public static class ChannelFormatter
{
    /// <summary>"ch1" → "Ch.1"; any other name gets an upper-case first letter ("bias" → "Bias").</summary>
    public static string DisplayName(string channel)
    {
        if (channel.Length >= 3 && channel.StartsWith("ch", StringComparison.OrdinalIgnoreCase)
            && char.IsDigit(channel[2]))
            return "Ch." + channel[2..];
        return channel.Length == 0 ? channel : char.ToUpper(channel[0]) + channel[1..];
    }
}
