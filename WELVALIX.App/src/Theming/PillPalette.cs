/*
 * Looks up pill brushes by key in App.Resources only and returns the resource's own brush
 * instance, so in-place colour edits reach every pill that uses it. With no running application it
 * returns Transparent; a key that is absent or holds something other than a brush throws.
 */
using System;
using Avalonia.Controls;
using Avalonia.Media;

namespace WELVALIX.App.Theming;

/// <summary>
/// Pill body colours must resolve from the app resource dict, not hard-coded
/// <see cref="Color.Parse(string)"/> values, so the colour dialog can
/// retheme the whole pill without rebuilding it.
///
/// If a key is missing this throws <see cref="InvalidOperationException"/>,
/// no borrowed fallbacks.
/// </summary>
public static class PillPalette
{
    public static IBrush Brush(string key)
    {
        var resources = Avalonia.Application.Current?.Resources;
        if (resources is null)
            return Brushes.Transparent;
        if (resources.TryGetValue(key, out var raw) && raw is IBrush b)
            return b;
        throw new InvalidOperationException(
            $"Palette key '{key}' is missing from the app resource dict. " +
            $"Add it to App.axaml or check for a typo. " +
            $"(No silent fallback - operator's whole-day rule: use the palette.)");
    }
}
