/*
 * Builds one ribbon button per module, in the order the modules are given. Each button shows a
 * category-coloured square with a short label, above the module title. A click only reports the
 * module's Id through onToggle; showing or hiding the module is left to the caller. isActive is
 * asked once per button while it is built and sets the square's opacity.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace WELVALIX.App.Docking;

/// <summary>
/// Builds the row of toggle-button controls placed in the application's ribbon
/// (titlebar) area. One button per registered module, in the order given.
/// Buttons themselves do not host content — they only invoke the supplied
/// toggle callback with the module's id.
///
/// Visual: 72×48 category-coloured icon panel + module title beneath.
/// Active state is shown as full-opacity icon; inactive as ~45% opacity.
/// </summary>
public static class ModuleToggleButtonBuilder
{
    public static IReadOnlyList<Control> Build(
        IEnumerable<IInstrumentModule> modules,
        Action<string> onToggle,
        Func<string, bool> isActive)
    {
        var buttons = new List<Control>();
        foreach (var m in modules)
            buttons.Add(BuildOne(m, onToggle, isActive));
        return buttons;
    }

    private static Button BuildOne(
        IInstrumentModule m,
        Action<string> onToggle,
        Func<string, bool> isActive)
    {
        var icon = new Border
        {
            Width = 72,
            Height = 48,
            Background = CategoryBrush(m.Category),
            Child = new TextBlock
            {
                Text = ShortLabel(m.Title),
                Foreground = new SolidColorBrush(Color.Parse("#FFFFFF")),
                FontSize = 22,
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };

        var caption = new TextBlock
        {
            Text = m.Title,
            Foreground = new SolidColorBrush(Color.Parse("#FFFFFF")),
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
        };

        var content = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 2,
            Children = { icon, caption },
        };

        var btn = new Button
        {
            Tag = m.Id,
            MinWidth = 72,
            Height = 78,
            Background = new SolidColorBrush(Color.Parse("#0C0C0C")),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(2, 0),
            CornerRadius = new CornerRadius(0),
            Content = content,
            Classes = { "toolbar" },
        };

        btn.Click += (_, _) => onToggle(m.Id);

        // Opacity is set once here from isActive. Nothing in this builder changes it later, and
        // the Border is not kept after the button is returned.
        ApplyActiveStyle(icon, isActive(m.Id));
        return btn;
    }

    private static void ApplyActiveStyle(Border iconBorder, bool active)
    {
        // Active modules show the square at full opacity, inactive ones at 45 %.
        iconBorder.Opacity = active ? 1.0 : 0.45;
    }

    /// <summary>
    /// Any category not listed gets the grey default, and a new brush is created on every call.
    /// </summary>
    private static IBrush CategoryBrush(ModuleCategory cat) => cat switch
    {
        ModuleCategory.Input       => new SolidColorBrush(Color.Parse("#4A90B8")), // blue
        ModuleCategory.Measurement => new SolidColorBrush(Color.Parse("#CCCC00")), // yellow
        ModuleCategory.Output      => new SolidColorBrush(Color.Parse("#00CC00")), // green
        ModuleCategory.Reference   => new SolidColorBrush(Color.Parse("#888888")), // muted
        _                          => new SolidColorBrush(Color.Parse("#414141")), // standard ribbon grey
    };

    // Pick a short label out of the module title for the icon panel.
    // Strategy: prefer an existing acronym baked into the title (e.g. "XSY Scope"
    // → "XSY"), otherwise take initials of the first 3 words.
    private static string ShortLabel(string title)
    {
        // A null or empty title gives "?".
        if (string.IsNullOrEmpty(title)) return "?";

        // Find an acronym already present in the title: the first word that
        // contains 2 to 4 uppercase letters.
        var words = title.Split(new[] { ' ', '-', '/' }, StringSplitOptions.RemoveEmptyEntries);
        // The whole word is returned, lower-case letters included: in "DUTs Panel", "DUTs" has
        // three capitals and becomes the label. Words with one capital, or more than four, are
        // passed over.
        foreach (var w in words)
        {
            int uppers = 0;
            foreach (var ch in w) if (char.IsUpper(ch)) uppers++;
            if (uppers >= 2 && uppers <= 4) return w; // "XSY" or "DUT"
        }

        // Fallback: initials of first 3 words (or single first letter).
        var sb = new System.Text.StringBuilder();
        // Fallback example: "curve tracer" has no word with two to four capitals, so it gives
        // "CT". A title made only of spaces, hyphens or slashes splits into no words and yields an
        // empty label, not "?".
        foreach (var w in words)
        {
            if (sb.Length >= 3) break;
            if (w.Length > 0) sb.Append(char.ToUpper(w[0]));
        }
        return sb.ToString();
    }
}
