/*
 * The plain button of the smorgasbord (Advanced) panel. It adds nothing to Button: its look comes
 * from the controls|SmorgaButton style in App.axaml, which sets the template and the panel
 * background.
 */
using System;
using Avalonia.Controls;

namespace WELVALIX.App.Controls;

/// <summary>Button styled by the <c>controls|SmorgaButton</c> style in App.axaml.</summary>
public class SmorgaButton : Button
{
    /// <summary>
    /// Styles are matched by this key. Keeping it SmorgaButton (not Button) is what lets the
    /// App.axaml style, and its template, apply instead of the Fluent Button theme.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(SmorgaButton);
}
