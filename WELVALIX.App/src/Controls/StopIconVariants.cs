/*
 * Lazily builds three recoloured copies of the stop icon, grey, white and red, all on the chrome
 * background, the first time any getter is read, and serves the cached copies after that. The
 * copies stay null when the graphics folder or stop.png is missing or loading failed.
 */
using System;
using System.IO;
using Avalonia.Media.Imaging;
using SkiaSharp;

namespace WELVALIX.App.Controls;

/// <summary>
/// Pre-recoloured Stop icon variants for <see cref="IconToneResolver.ResolveStop"/>; colours come
/// from the app palette, with literal fallbacks when a resource is missing.
/// </summary>
public static class StopIconVariants
{
    private static readonly object _lock = new();
    /// <summary>Set once a load has been attempted, so a failed load is not retried.</summary>
    private static bool _loaded;
    private static Bitmap? _grey;
    private static Bitmap? _white;
    private static Bitmap? _red;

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

    /// <summary>Red variant — stop armed.</summary>
    public static Bitmap? Red
    {
        get { EnsureLoaded(); return _red; }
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

                var srcPath = Path.Combine(dir, "stop.png");
                if (!File.Exists(srcPath)) return;

                var bg     = IconRecolor.ChromeBackground;
                var dim    = IconRecolor.GetSKColorFromResource("colourIconDim",    new SKColor(0x75, 0x75, 0x75));
                var normal = IconRecolor.GetSKColorFromResource("colourIconNormal", new SKColor(0xFF, 0xFF, 0xFF));
                var red    = IconRecolor.GetSKColorFromResource("colourIconRed",    new SKColor(0xFF, 0x44, 0x44));

                _grey  = IconRecolor.LoadAndRecolor(srcPath, bg, dim,    80);
                _white = IconRecolor.LoadAndRecolor(srcPath, bg, normal, 80);
                _red   = IconRecolor.LoadAndRecolor(srcPath, bg, red,    80);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[StopIconVariants] load failed: {ex.Message}");
            }
            finally
            {
                _loaded = true;
            }
        }
    }
}
