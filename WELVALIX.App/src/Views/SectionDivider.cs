/*
 * Builds the horizontal divider line that SectionLayout places between stacked bodies, with its
 * height taken from ThicknessPx.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace WELVALIX.App.Views;

/// <summary>
/// 1px themed divider control injected between card-area bodies by the
/// section-arrangement logic. Stretches full parent width.
/// </summary>
public static class SectionDivider
{
    public const double ThicknessPx = 1.0;

    /// <summary>
    /// Each call makes a new Border because a control can have only one parent, so every gap needs
    /// its own.
    /// </summary>
    public static Control Line(IBrush brush) => new Border
    {
        Height = ThicknessPx,
        Background = brush,
        HorizontalAlignment = HorizontalAlignment.Stretch,
    };
}
