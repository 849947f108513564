/*
 * Lazily builds four recoloured copies of the run (play) icon, grey, white, green and amber, all
 * on the chrome background, the first time any getter is read, and serves the cached copies after
 * that. The copies stay null when the graphics folder or play.png is missing or loading failed.
 */
using System;
using System.IO;
using Avalonia.Media.Imaging;
using SkiaSharp;

namespace WELVALIX.App.Controls;

/// <summary>
/// Pre-recoloured Run icon variants for <see cref="IconToneResolver.ResolveRun"/>; colours come from
/// the app palette, with literal fallbacks when a resource is missing.
/// </summary>
public static class RunIconVariants
{
    private static readonly object _lock = new();
    /// <summary>Set once a load has been attempted, so a failed load is not retried.</summary>
    private static bool _loaded;
    private static Bitmap? _grey;
    private static Bitmap? _white;
    private static Bitmap? _green;
    private static Bitmap? _amber;

    /// <summary>Grey variant — neutral / disabled.</summary>
    public static Bitmap? Grey
    {
        get { EnsureLoaded(); return _grey; }
    }

    /// <summary>White variant — normal state.</summary>
    public static Bitmap? White
    {
        get { EnsureLoaded(); return _white; }
    }

    /// <summary>Green variant — running.</summary>
    public static Bitmap? Green
    {
        get { EnsureLoaded(); return _green; }
    }

    /// <summary>Amber variant — attention signal.</summary>
    public static Bitmap? Amber
    {
        get { EnsureLoaded(); return _amber; }
    }

    private static void EnsureLoaded()
    {
        if (_loaded) return;
        lock (_lock)
        {
            if (_loaded) return;
            try
            {
                var dir = IconRecolor.FindGraphicsIconDir();
                if (dir == null) return;

                var srcPath = Path.Combine(dir, "play.png");
                if (!File.Exists(srcPath)) return;

                var bg     = IconRecolor.ChromeBackground;
                var dim    = IconRecolor.GetSKColorFromResource("colourIconDim",    new SKColor(0x75, 0x75, 0x75));
                var normal = IconRecolor.GetSKColorFromResource("colourIconNormal", new SKColor(0xFF, 0xFF, 0xFF));
                var green  = IconRecolor.GetSKColorFromResource("colourIconGreen",  new SKColor(0x00, 0xCC, 0x00));
                var amber  = IconRecolor.GetSKColorFromResource("colourIconAmber",  new SKColor(0xFF, 0xBF, 0x00));

                _grey  = IconRecolor.LoadAndRecolor(srcPath, bg, dim,    80);
                _white = IconRecolor.LoadAndRecolor(srcPath, bg, normal, 80);
                _green = IconRecolor.LoadAndRecolor(srcPath, bg, green,  80);
                _amber = IconRecolor.LoadAndRecolor(srcPath, bg, amber,  80);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[RunIconVariants] load failed: {ex.Message}");
            }
            finally
            {
                _loaded = true;
            }
        }
    }
}
