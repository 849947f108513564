/*
 * The look shared by the connect pills: maps the connect-button state an instrument reports
 * (idle, connecting, connected, disconnecting, failed, linkLost) to a recoloured plug icon from the
 * graphics folder and to a label brush from the app palette. Unknown states look like idle. Each
 * icon variant is recoloured once, on first use, and cached.
 */
using System.Collections.Generic;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using SkiaSharp;
using WELVALIX.App.Controls;
using WELVALIX.App.Theming;

namespace WELVALIX.App.Views;

/// <summary>Icon and label colour for a connect-button state.</summary>
public static class ConnectPillVisuals
{
    /// <summary>Recoloured icons by "file|palette key"; a null entry means the file is missing.</summary>
    private static readonly Dictionary<string, Bitmap?> Cache = new();

    /// <summary>
    /// connected → green plug; connecting and disconnecting → amber plug; failed and linkLost →
    /// red unplugged; idle and anything else → white unplugged. Null when graphics/ lacks the file.
    /// </summary>
    public static Bitmap? PickIcon(string? state)
    {
        var key = ToneKey(state);
        var file = key is "colourIconGreen" or "colourIconAmber" ? "connected.png" : "disconnected.png";
        var cacheKey = file + "|" + key;
        if (!Cache.TryGetValue(cacheKey, out var bitmap))
        {
            bitmap = IconRecolor.LoadAndRecolorChromeIcon(file, IconRecolor.GetSKColorFromResource(key, SKColors.White));
            Cache[cacheKey] = bitmap;
        }
        return bitmap;
    }

    /// <summary>The label brush for a state, in the same colour as its icon.</summary>
    public static IBrush PickLabelBrush(string? state) => PillPalette.Brush(ToneKey(state));

    /// <summary>Palette key of the colour that stands for a state.</summary>
    private static string ToneKey(string? state) => state switch
    {
        "connected" => "colourIconGreen",
        "connecting" or "disconnecting" => "colourIconAmber",
        "failed" or "linkLost" => "colourIconRed",
        _ => "colourIconNormal",
    };
}
