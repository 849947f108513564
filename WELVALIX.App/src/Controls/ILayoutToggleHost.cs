/*
 * A section body that can show its tiles as rows or as columns; the section grid's banner button
 * flips it and listens for the change.
 */
namespace WELVALIX.App.Controls;

public interface ILayoutToggleHost
{
    bool IsColumns { get; }
    event Action? LayoutChanged;
    void ToggleLayout();
}
