/*
 * Converts grid sizes to and from short invariant-culture text, so a saved layout reads back the
 * same on any locale.
 */
using System;
using System.Globalization;
using Avalonia.Controls;

namespace WELVALIX.App.Views.Welvalix;

/// <summary>Avalonia GridLength ⇄ the persisted string the user layout uses ("250"
/// = fixed px, "Auto", or a star weight like "3*").</summary>
public static class WelvalixGridLengthCodec
{
    public static string Encode(GridLength gl)
    {
        if (gl.IsAuto) return "Auto";
        // A weight of 1 is written as a bare "*", 3 becomes "3*" and 2.5 becomes "2.5*", never
        // "2,5*".
        if (gl.IsStar) return gl.Value == 1 ? "*" : gl.Value.ToString(CultureInfo.InvariantCulture) + "*";
        return gl.Value.ToString(CultureInfo.InvariantCulture);
    }

    public static GridLength Decode(string s)
    {
        if (string.Equals(s, "Auto", StringComparison.OrdinalIgnoreCase)) return GridLength.Auto;
        if (s.EndsWith("*", StringComparison.Ordinal))
        {
            var num = s[..^1];
            // A bare "*" leaves an empty number and decodes to weight 1, which matches Encode; any
            // other text that is not a number makes double.Parse throw.
            return new GridLength(num.Length == 0 ? 1 : double.Parse(num, CultureInfo.InvariantCulture), GridUnitType.Star);
        }
        return new GridLength(double.Parse(s, CultureInfo.InvariantCulture), GridUnitType.Pixel);
    }
}
