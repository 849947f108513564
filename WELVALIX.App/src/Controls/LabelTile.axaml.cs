/*
 * Exposes the markup's caption and value text blocks as string properties, turning null into an
 * empty string both ways.
 */
using Avalonia.Controls;

namespace WELVALIX.App.Controls;

public partial class LabelTile : UserControl
{
    public string Caption { get => CaptionText.Text ?? ""; set => CaptionText.Text = value ?? ""; }
    public string Value   { get => ValueText.Text   ?? ""; set => ValueText.Text   = value ?? ""; }

    public LabelTile()
    {
        // Creates the named text blocks that both properties read and write.
        InitializeComponent();
    }
}
