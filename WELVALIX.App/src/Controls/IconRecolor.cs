/*
 * Turns PNG icons into theme-coloured Avalonia bitmaps using SkiaSharp. The single-colour path
 * decodes a file, takes the background from the corners and the foreground as the pixel farthest
 * from that background. It then maps each pixel's distance from the old background onto a blend of
 * the new background and foreground, keeping the pixel's alpha. Colours come from Application
 * resources with literal fallbacks, and icons are found by searching upward for a 'graphics'
 * folder. Results are re-encoded as PNG and wrapped in new Bitmaps, so each call decodes and
 * processes the whole file again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Media.Imaging;
using SkiaSharp;

namespace WELVALIX.App.Controls;

/// <summary>
/// Pixel-level colour remap for PNG icons. Runs a distance-to-background blend that preserves
/// anti-aliasing: each pixel is placed between the new background and the new foreground in
/// proportion to its distance from the detected source background.
/// Background is caller-provided, or the chrome background for the chrome-icon helpers.
/// </summary>
public static class IconRecolor
{
    /// <summary>
    /// Chrome background — reads the app-level <c>colourRibbonBg</c> resource. Falls back to black
    /// when the resource can't be resolved. The LoadAndRecolor overload still accepts any
    /// background — pass a literal colour there for non-chrome icons.
    /// </summary>
    public static SKColor ChromeBackground
        => GetSKColorFromResource("colourRibbonBg", ParseHex("#000000"));

    /// <summary>
    /// Reads the first six hex digits after any leading '#' as red, green and blue. The result is
    /// always fully opaque, and shorter input throws.
    /// </summary>
    private static SKColor ParseHex(string hex)
    {
        hex = hex.TrimStart('#');
        return new SKColor(
            byte.Parse(hex[..2],  System.Globalization.NumberStyles.HexNumber),
            byte.Parse(hex[2..4], System.Globalization.NumberStyles.HexNumber),
            byte.Parse(hex[4..6], System.Globalization.NumberStyles.HexNumber));
    }

    /// <summary>
    /// Pulls the SKColor for a <see cref="Avalonia.Media.SolidColorBrush"/> resource by key.
    /// Returns <paramref name="fallback"/> when there is no application, the key doesn't exist or the
    /// resolved value isn't a SolidColorBrush.
    /// </summary>
    public static SKColor GetSKColorFromResource(string key, SKColor fallback)
    {
        var app = Application.Current;
        if (app is null) return fallback;
        if (!app.Resources.TryGetValue(key, out var raw)) return fallback;
        if (raw is not Avalonia.Media.SolidColorBrush b) return fallback;
        var c = b.Color;
        // Avalonia colours store alpha first, so the components are rebuilt here in SkiaSharp's
        // red, green, blue, alpha order.
        return new SKColor(c.R, c.G, c.B, c.A);
    }

    /// <summary>
    /// Chrome-icon convenience: recolours an icon from the graphics folder to a new foreground
    /// against the <see cref="ChromeBackground"/>. Threshold 80. Returns null if the folder can't
    /// be found or the file doesn't exist.
    /// </summary>
    public static Bitmap? LoadAndRecolorChromeIcon(string filename, SKColor newForeground)
    {
        var iconDir = FindGraphicsIconDir();
        if (iconDir is null) return null;
        var path = Path.Combine(iconDir, filename);
        if (!File.Exists(path)) return null;
        // ChromeBackground is resolved at call time, so the icon matches the theme resources
        // active now.
        return LoadAndRecolor(path, ChromeBackground, newForeground, threshold: 80);
    }

    /// <summary>
    /// Inverted-tile variant — caller supplies an explicit background colour and a foreground for
    /// the recoloured glyph. Symmetric with LoadAndRecolorChromeIcon.
    /// </summary>
    public static Bitmap? LoadAndRecolorChromeIconInverted(string filename, SKColor newBackground, SKColor newForeground)
    {
        var iconDir = FindGraphicsIconDir();
        if (iconDir is null) return null;
        var path = Path.Combine(iconDir, filename);
        if (!File.Exists(path)) return null;
        return LoadAndRecolor(path, newBackground, newForeground, threshold: 80);
    }

    /// <summary>
    /// Two-tone logo loader: replaces two source colours with two destination colours.
    ///
    /// Each non-transparent source pixel is classified as closer to src1 or src2 (by Euclidean RGB
    /// distance), then replaced with the corresponding dst while keeping the source alpha — so
    /// transparent areas stay transparent.
    /// </summary>
    public static Bitmap? LoadTwoToneLogo(
        string filename,
        SKColor src1, SKColor dst1,
        SKColor src2, SKColor dst2)
    {
        var iconDir = FindGraphicsIconDir();
        if (iconDir is null) return null;
        var path = Path.Combine(iconDir, filename);
        if (!File.Exists(path)) return null;

        // Image data that cannot be decoded yields null, which ends in null just like a missing
        // file.
        using var original = SKBitmap.Decode(path);
        if (original is null) return null;

        using var recolored = new SKBitmap(original.Width, original.Height, false);
        for (int y = 0; y < original.Height; y++)
        {
            for (int x = 0; x < original.Width; x++)
            {
                var px = original.GetPixel(x, y);
                // Fully transparent pixels are copied unchanged, RGB included, and skip
                // classification.
                if (px.Alpha == 0)
                {
                    // Preserve fully transparent pixels exactly.
                    recolored.SetPixel(x, y, px);
                    continue;
                }
                var d1 = ColorDistance(px, src1);
                var d2 = ColorDistance(px, src2);
                // Ties go to the first pair. Example: a pixel equally far from src1 and src2
                // becomes dst1, with the source alpha kept.
                var replacement = d1 <= d2 ? dst1 : dst2;
                recolored.SetPixel(x, y, new SKColor(replacement.Red, replacement.Green, replacement.Blue, px.Alpha));
            }
        }

        // The PNG encoder is called with quality 100, and the encoded bytes are copied into a
        // stream that Avalonia's Bitmap can read.
        using var data   = recolored.Encode(SKEncodedImageFormat.Png, 100);
        using var stream = new MemoryStream(data.ToArray());
        return new Bitmap(stream);
    }

    internal static string? FindGraphicsIconDir()
    {
        var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        for (int i = 0; i < 10 && dir is not null; i++)
        {
            var candidate = Path.Combine(dir.FullName, "graphics");
            if (Directory.Exists(candidate)) return candidate;
            dir = dir.Parent;
        }
        return null;
    }

    /// <summary>
    /// Load a source PNG from disk, detect its background + foreground colours, and return
    /// an Avalonia Bitmap with the foreground recoloured to <paramref name="newForeground"/>.
    /// </summary>
    public static Bitmap? LoadAndRecolor(string path, SKColor newBackground, SKColor newForeground, int threshold = 80)
    {
        // Returns null when the file is missing or cannot be decoded.
        if (!File.Exists(path)) return null;
        using var original = SKBitmap.Decode(path);
        if (original is null) return null;

        // Both colours are detected from the source image itself, so icons with any original
        // palette map onto the same new colour pair.
        var oldBg = DetectBackgroundColor(original);
        var oldFg = DetectForegroundColor(original, oldBg);
        using var recolored = ChangeColors(original, oldBg, oldFg, newBackground, newForeground, threshold);

        using var data = recolored.Encode(SKEncodedImageFormat.Png, 100);
        using var stream = new MemoryStream(data.ToArray());
        return new Bitmap(stream);
    }

    /// <summary>
    /// Recolour every PNG in a directory. Off variants of *_on.png icons are recoloured with
    /// the midpoint between bg and fg. Call once at theme apply, cache the result.
    /// </summary>
    public static Dictionary<string, Bitmap> LoadAllRecolored(
        string iconDir, SKColor newBackground, SKColor newForeground, int threshold = 80)
    {
        // Keys are file names without extension, matched case-insensitively. A missing or empty
        // directory gives an empty dictionary, and files that fail to decode are simply absent.
        var result = new Dictionary<string, Bitmap>(StringComparer.OrdinalIgnoreCase);
        if (!Directory.Exists(iconDir)) return result;

        // Normal pass: *.png (fully recoloured)
        foreach (var file in Directory.GetFiles(iconDir, "*.png"))
        {
            var b = LoadAndRecolor(file, newBackground, newForeground, threshold);
            if (b is not null)
                result[Path.GetFileNameWithoutExtension(file)] = b;
        }

        // Dim pass: *_on.png → *_off recoloured with the bg/fg midpoint
        var midpoint = new SKColor(
            (byte)((newBackground.Red   + newForeground.Red)   / 2),
            (byte)((newBackground.Green + newForeground.Green) / 2),
            (byte)((newBackground.Blue  + newForeground.Blue)  / 2));

        // The first pass has already recoloured every *_on.png under its own key; this pass only
        // adds dimmed copies.
        foreach (var file in Directory.GetFiles(iconDir, "*_on.png"))
        {
            var baseName = Path.GetFileNameWithoutExtension(file);
            var offKey = baseName.EndsWith("_on", StringComparison.OrdinalIgnoreCase)
                ? baseName[..^3] + "_off"
                : baseName.Replace("_on", "_off");
            // A real *_off.png loaded in the first pass takes precedence over the generated one.
            if (!result.ContainsKey(offKey))
            {
                // Example: background (0,0,0) and foreground (255,255,255) give the midpoint
                // (127,127,127), because the integer sums are halved with truncation.
                var b = LoadAndRecolor(file, newBackground, midpoint, threshold);
                if (b is not null) result[offKey] = b;
            }
        }
        return result;
    }

    #region Pixel Analysis

    private static SKColor DetectBackgroundColor(SKBitmap bmp)
    {
        var corners = new[]
        {
            bmp.GetPixel(0, 0),
            bmp.GetPixel(bmp.Width - 1, 0),
            bmp.GetPixel(0, bmp.Height - 1),
            bmp.GetPixel(bmp.Width - 1, bmp.Height - 1)
        };
        // Takes the most frequent of the four corner colours, compared on full RGBA. When all four
        // differ, the top-left one wins, because groups keep first-seen order and the sort is
        // stable.
        return corners.GroupBy(c => c).OrderByDescending(g => g.Count()).First().Key;
    }

    private static SKColor DetectForegroundColor(SKBitmap bmp, SKColor background)
    {
        // Scans every pixel in row-major order and keeps the first one strictly farthest from the
        // background; if no pixel differs, white is returned.
        var mostDistinct = SKColors.White;
        double bestDist = 0;
        for (int y = 0; y < bmp.Height; y++)
            for (int x = 0; x < bmp.Width; x++)
            {
                var pixel = bmp.GetPixel(x, y);
                double dist = ColorDistance(pixel, background);
                if (dist > bestDist) { bestDist = dist; mostDistinct = pixel; }
            }
        return mostDistinct;
    }

    private static SKBitmap ChangeColors(
        SKBitmap original, SKColor oldBg, SKColor oldFg,
        SKColor newBg, SKColor newFg, int threshold)
    {
        var result = new SKBitmap(original.Width, original.Height, false);
        double totalDist = ColorDistance(oldFg, oldBg);
        // The floor of 1 avoids dividing by zero when the detected foreground equals the
        // background, as in a single-colour image.
        if (totalDist < 1) totalDist = 1;

        for (int y = 0; y < original.Height; y++)
            for (int x = 0; x < original.Width; x++)
            {
                var pixel = original.GetPixel(x, y);
                double dBg = ColorDistance(pixel, oldBg);
                // pct runs from 0 at the old background to 1 at the foreground's distance or
                // beyond. Example: with an old black background and white foreground, totalDist is
                // about 441.7; a grey (128,128,128) pixel is about 221.7 away, so pct is about
                // 0.50 and the pixel lands halfway between the new colours.
                double pct = Math.Clamp(dBg / totalDist, 0, 1);

                byte r = (byte)Math.Clamp(newBg.Red   * (1 - pct) + newFg.Red   * pct, 0, 255);
                byte g = (byte)Math.Clamp(newBg.Green * (1 - pct) + newFg.Green * pct, 0, 255);
                byte b = (byte)Math.Clamp(newBg.Blue  * (1 - pct) + newFg.Blue  * pct, 0, 255);

                // Only RGB is blended; the source alpha carries over, so transparency and soft
                // edges stay as in the original.
                result.SetPixel(x, y, new SKColor(r, g, b, pixel.Alpha));
            }
        return result;
    }

    /// <summary>
    /// Plain Euclidean distance over red, green and blue, with alpha not considered; the maximum is
    /// about 441.7, between black and white.
    /// </summary>
    private static double ColorDistance(SKColor a, SKColor b)
    {
        double dr = a.Red   - b.Red;
        double dg = a.Green - b.Green;
        double db = a.Blue  - b.Blue;
        return Math.Sqrt(dr * dr + dg * dg + db * db);
    }

    #endregion
}
