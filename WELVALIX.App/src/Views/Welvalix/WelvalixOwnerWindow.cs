/*
 * Finds the window that owns a control, for use as the parent of dialogs and pickers. A control
 * shown inside a popup (such as the File menu flyout) belongs to the popup's own root, so the
 * popup's parent top level is taken instead.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace WELVALIX.App.Views.Welvalix;

/// <summary>
/// Resolves the owner <see cref="Window"/> of a control, looking through popups.
/// </summary>
public static class WelvalixOwnerWindow
{
    /// <summary>The window hosting <paramref name="control"/>; null when it is not in a window.</summary>
    public static Window? Resolve(Control control)
    {
        var top = TopLevel.GetTopLevel(control);
        if (top is PopupRoot popup) top = popup.ParentTopLevel;
        return top as Window;
    }
}
