namespace WELVALIX.Instrument.TestPlan;

/// <summary>
/// Visual information for a single colour-coded pin marker in the loaded-plans canvas.
/// </summary>
public sealed class WelvalixPinMarker
{
    /// <summary>Canvas pixel X of the pin center.</summary>
    public double PixelX { get; init; }

    /// <summary>Canvas pixel Y of the pin center.</summary>
    public double PixelY { get; init; }

    /// <summary>Colour / badge hex string, e.g. "#E24A4A".</summary>
    public string ColourHex { get; init; } = "";

    /// <summary>The badge value text, e.g. "V5" or "AG".</summary>
    public string Label { get; init; } = "";

    /// <summary>Badge type.</summary>
    public WelvalixPinBadge Badge { get; init; }

    /// <summary>Which side of the marker dot the pin-number label should appear on.</summary>
    public WelvalixPinLabelSide LabelSide { get; init; }

    /// <summary>The pad UID this marker belongs to.</summary>
    public string Uid { get; init; } = "";

    /// <summary>The component RefKey this pin belongs to.</summary>
    public string ComponentKey { get; init; } = "";

    /// <summary>Width of the component RefKey footprint box in canvas pixels.</summary>
    public double ComponentBoxWidth { get; init; }

    /// <summary>Height of the component RefKey footprint box in canvas pixels.</summary>
    public double ComponentBoxHeight { get; init; }

    /// <summary>Canvas pixel X of the component RefKey footprint box left edge.</summary>
    public double ComponentBoxLeft { get; init; }

    /// <summary>Canvas pixel Y of the component RefKey footprint box top edge.</summary>
    public double ComponentBoxTop { get; init; }

    /// <summary>True when this marker is pin 1 of the component.</summary>
    public bool IsPinOne { get; init; }

    /// <summary>True when this pin is a common pin.</summary>
    public bool IsCommon { get; init; }
}
