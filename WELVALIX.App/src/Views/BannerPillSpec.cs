/*
 * Defines an immutable pill description whose properties are set once through object initialisers.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;

namespace WELVALIX.App.Views;

/// <summary>
/// Description of one pill in an attention banner: its text, an optional
/// layout toggle, and the action run on click.
/// </summary>
public sealed class BannerPillSpec
{
    public string Text { get; init; }

    /// <summary>
    /// Optional layout toggle rendered beside the pill.
    /// </summary>
    public WELVALIX.App.Controls.ILayoutToggleHost? LayoutHost { get; init; }

    /// <summary>
    /// Defaults to an empty action, so callers may invoke it without a null check when no action is
    /// given.
    /// </summary>
    public Action OnClick { get; init; } = () => { };
}
