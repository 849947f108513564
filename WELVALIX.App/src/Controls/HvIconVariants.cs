/*
 * Lazily builds three recoloured copies of the high-voltage icon (dim, normal and red), all on the
 * chrome background, and exposes them through getters. The first getter call does the one-time
 * load under a lock. Every later call returns the cached bitmaps, which stay null if the icon
 * folder or file is missing or loading failed.
 */
using System;
using System.IO;
using Avalonia.Media.Imaging;
using SkiaSharp;

namespace WELVALIX.App.Controls;

/// <summary>
/// Pre-recolored HV tile icon variants. The same high-voltage silhouette PNG is recoloured into three flavours
/// so each HV indicator can pick the colour that reflects its state without a per-frame recolor pass.
///
/// <list type="bullet">
///   <item><description><c>Grey</c> — dimmed.</description></item>
///   <item><description><c>White</c> — normal.</description></item>
///   <item><description><c>Red</c> — red.</description></item>
/// </list>
///
/// All three variants target the chrome background; the per-tone foreground comes from the
/// app-level resource set, with a literal fallback when the resource is missing.
/// </summary>
public static class HvIconVariants
{
    private static readonly object _lock = new();
    /// <summary>
    /// Set once a load has been attempted, whether it succeeded or not; it is never cleared, so a
    /// failed load is not retried.
    /// </summary>
    private static bool _loaded;
    private static Bitmap? _grey;
    private static Bitmap? _white;
    private static Bitmap? _red;

    /// <summary>Dimmed foreground on the chrome background.</summary>
    public static Bitmap? Grey
    {
        get { EnsureLoaded(); return _grey; }
    }

    /// <summary>Normal foreground on the chrome background.</summary>
    public static Bitmap? White
    {
        get { EnsureLoaded(); return _white; }
    }

    /// <summary>Red foreground on the chrome background.</summary>
    public static Bitmap? Red
    {
        get { EnsureLoaded(); return _red; }
    }

    private static void EnsureLoaded()
    {
        if (_loaded) return;
        lock (_lock)
        {
            // Checked again inside the lock so that only the first of several racing callers
            // performs the load.
            if (_loaded) return;

            try
            {
                var iconDir = FindGraphicsIconDir();
                if (iconDir is null) return;

                var path = Path.Combine(iconDir, "highvoltage.png");
                if (!File.Exists(path)) return;

                // Theme colours are read at load time, so the variants reflect the resources
                // present on first access; each missing or non-brush resource falls back to its
                // literal colour.
                var bg    = IconRecolor.ChromeBackground;
                var dim   = IconRecolor.GetSKColorFromResource("colourIconDim",    new SKColor(0x75, 0x75, 0x75));
                var white = IconRecolor.GetSKColorFromResource("colourIconNormal", new SKColor(0xFF, 0xFF, 0xFF));
                var red   = IconRecolor.GetSKColorFromResource("colourIconRed",    new SKColor(0xFF, 0x44, 0x44));

                _grey  = IconRecolor.LoadAndRecolor(path, bg, dim,   80);
                _white = IconRecolor.LoadAndRecolor(path, bg, white, 80);
                _red   = IconRecolor.LoadAndRecolor(path, bg, red,   80);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[HvIconVariants] load failed: {ex.Message}");
            }
            finally
            {
                // Also runs on early return and on exception, so every later call skips loading.
                _loaded = true;
            }
        }
    }

    /// <summary>Walks up from the runtime binary directory looking for a 'graphics' folder.</summary>
    private static string? FindGraphicsIconDir()
    {
        // Searches the binary directory and up to nine of its parents, returning the first
        // 'graphics' directory found.
        var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        for (int i = 0; i < 10 && dir is not null; i++)
        {
            var candidate = Path.Combine(dir.FullName, "graphics");
            if (Directory.Exists(candidate)) return candidate;
            dir = dir.Parent;
        }
        return null;
    }
}
