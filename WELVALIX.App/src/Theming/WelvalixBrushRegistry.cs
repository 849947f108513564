/*
 * Gathers named solid-colour brushes by walking the application's resources: App.Resources' own
 * keys first, then its merged dictionaries depth-first, then each style's resources in order.
 * Search order is precedence, because only the first brush under a name is kept. Discover's result
 * has the tuple shape ColourOverrideStore.ApplyTo takes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Styling;

namespace WELVALIX.App.Theming;

/// <summary>
/// Discovers every named <see cref="SolidColorBrush"/> reachable from the
/// app's resource tree and current styles. Keyed in a Dictionary so
/// same-named brushes found in several dictionaries collapse to the first
/// one found.
/// </summary>
public static class WelvalixBrushRegistry
{
    public static IReadOnlyList<(string Key, SolidColorBrush Brush)> Discover()
    {
        // Before the application exists there is nothing to walk, so an empty list is returned
        // rather than throwing.
        if (Avalonia.Application.Current is null)
            return Array.Empty<(string, SolidColorBrush)>();

        var sink = new Dictionary<string, SolidColorBrush>(StringComparer.Ordinal);
        AddFromDict(Avalonia.Application.Current.Resources, sink);
        WalkMergedDicts(Avalonia.Application.Current.Resources, sink);
        foreach (var style in Avalonia.Application.Current.Styles)
            WalkStyle(style, sink);

        // Sorted by key ignoring case, so "welvalixGreen" comes before "WelvalixWhite".
        return sink
            .Select(kv => (Key: kv.Key, Brush: kv.Value))
            .OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public static SolidColorBrush? Find(string key)
    {
        if (Avalonia.Application.Current is null)
            return null;

        if (Avalonia.Application.Current.Resources.TryGetValue(key, out var raw) && raw is SolidColorBrush sb)
            return sb;

        // Fall back to a brush found in merged dictionaries or style
        // resources rather than among App.Resources' own keys.
        foreach (var (k, brush) in Discover())
        {
            // This match is ordinal and case-sensitive, like the dictionary Discover builds. Each
            // fallback call repeats the full walk.
            if (k == key)
                return brush;
        }

        return null;
    }

    private static void AddFromDict(IResourceDictionary? dict, Dictionary<string, SolidColorBrush> sink)
    {
        if (dict is null)
            return;
        foreach (var k in dict.Keys)
        {
            // Only string keys can name a brush here; other keys are skipped.
            if (k is not string s)
                continue;
            if (!dict.TryGetValue(k, out var v))
                continue;
            if (v is SolidColorBrush sb)
                sink.TryAdd(s, sb);
        }
    }

    private static void WalkMergedDicts(IResourceDictionary? dict, Dictionary<string, SolidColorBrush> sink)
    {
        if (dict is null)
            return;
        foreach (var md in dict.MergedDictionaries)
        {
            if (md is IResourceDictionary rd)
            {
                AddFromDict(rd, sink);
                // Recursion reaches nested merged dictionaries, each after its parent's own keys.
                WalkMergedDicts(rd, sink);
            }
        }
    }

    private static void WalkStyle(IStyle? style, Dictionary<string, SolidColorBrush> sink)
    {
        if (style is null)
            return;

        // Style kinds other than these three add nothing.
        switch (style)
        {
            // A Styles collection adds its own resources first, then each child style in order,
            // recursively.
            case Styles styles:
                AddFromDict(styles.Resources, sink);
                WalkMergedDicts(styles.Resources, sink);
                foreach (var child in styles)
                    WalkStyle(child, sink);
                break;
            case Style s:
                AddFromDict(s.Resources, sink);
                WalkMergedDicts(s.Resources, sink);
                break;
            case StyleInclude si:
                // A StyleInclude is followed through its loaded style; when that is null the walk
                // stops there.
                WalkStyle(si.Loaded, sink);
                break;
        }
    }
}
