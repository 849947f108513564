/*
 * Lazily builds three recoloured copies of one pause bitmap the first time any of the Grey, White
 * or Amber properties is read, and serves the cached copies after that. The shared load searches
 * upward from the application base directory for a graphics folder. It then reads three colours
 * from theme resources, each with a hard-coded fallback. It hands IconRecolor the same source path
 * and chrome background once per colour. All three getters go through one lock-guarded load, so
 * loading runs at most once per process.
 */
using System;
using System.IO;
using Avalonia.Media.Imaging;
using SkiaSharp;

namespace WELVALIX.App.Controls;

public static class PauseIconVariants
{
    private static readonly object _lock = new();
    private static bool _loaded;
    private static Bitmap? _grey;
    private static Bitmap? _white;
    private static Bitmap? _amber;

    /// <summary>
    /// Grey variant. Reads as neutral / disabled.
    /// </summary>
    public static Bitmap? Grey
    {
        get { EnsureLoaded(); return _grey; }
    }

    /// <summary>
    /// White variant — normal state.
    /// </summary>
    public static Bitmap? White
    {
        get { EnsureLoaded(); return _white; }
    }

    /// <summary>
    /// Amber variant — attention signal.
    /// </summary>
    public static Bitmap? Amber
    {
        get { EnsureLoaded(); return _amber; }
    }

    private static void EnsureLoaded()
    {
        // The flag is checked here and again inside the lock, so concurrent first readers wait and
        // only the first to enter the lock does the work.
        if (_loaded) return;
        lock (_lock)
        {
            if (_loaded) return;
            try
            {
                // Walk up from base directory to locate /graphics (dev-tree convention).
                var dir = FindGraphicsIconDir();
                if (dir == null) return;

                var srcPath = Path.Combine(dir, "pause.png");
                if (!File.Exists(srcPath)) return;

                // Chrome background: match the viewport pane so the circles feel
                // cut into the chrome rather than floating above it. Using the
                // viewport background colour as the cut-out fill.
                var chromeBackground = IconRecolor.ChromeBackground;

                // Resolve colours from the shared theme palette so the
                // indicator stays in lockstep with the chrome. Falling
                // back to explicit hex only on missing key.
                var dim     = IconRecolor.GetSKColorFromResource("colourIconDim",
                                  new SKColor(0x75, 0x75, 0x75));        // grey
                var normal  = IconRecolor.GetSKColorFromResource("colourIconNormal",
                                  new SKColor(0xFF, 0xFF, 0xFF));        // white
                var warning = IconRecolor.GetSKColorFromResource("colourIconAmber",
                                  new SKColor(0xFF, 0xAA, 0x00));        // amber

                // Each variant gets the same source path, background and final argument; only the
                // foreground colour differs between the three calls.
                _grey  = IconRecolor.LoadAndRecolor(srcPath, chromeBackground, dim,     80);
                _white = IconRecolor.LoadAndRecolor(srcPath, chromeBackground, normal,  80);
                _amber = IconRecolor.LoadAndRecolor(srcPath, chromeBackground, warning, 80);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[PauseIconVariants] load failed: {ex.Message}");
            }
            finally
            {
                // The flag is set even when the folder or file is missing or recolouring throws,
                // so a failed load is never retried and the getters keep returning null.
                _loaded = true;
            }
        }
    }

    private static string? FindGraphicsIconDir()
    {
        var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        // Checks the base directory and at most nine ancestors, stopping at the filesystem root.
        // For example, from App/bin/Debug/net8.0 the fourth check is App/graphics.
        for (int i = 0; i < 10 && dir != null; i++, dir = dir.Parent!)
        {
            var gfx = Path.Combine(dir.FullName, "graphics");
            if (Directory.Exists(gfx)) return gfx;
        }
        return null;
    }
}
