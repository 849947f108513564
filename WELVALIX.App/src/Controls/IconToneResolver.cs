using Avalonia.Media.Imaging;
using WELVALIX.Core.UI;

namespace WELVALIX.App.Controls;

/// <summary>
/// Maps the theme-agnostic <see cref="IconTone"/> intent enum to the pre-recoloured
/// variant of an icon group. Tones a group doesn't provide resolve to null.
/// </summary>
public static class IconToneResolver
{
    /// <summary>Run icon group.</summary>
    public static Bitmap? ResolveRun(IconTone tone) => tone switch
    {
        IconTone.Grey  => RunIconVariants.Grey,
        IconTone.White => RunIconVariants.White,
        IconTone.Green => RunIconVariants.Green,
        IconTone.Amber => RunIconVariants.Amber,
        _              => null,
    };

    /// <summary>Pause icon group.</summary>
    public static Bitmap? ResolvePause(IconTone tone) => tone switch
    {
        IconTone.Grey  => PauseIconVariants.Grey,
        IconTone.White => PauseIconVariants.White,
        IconTone.Amber => PauseIconVariants.Amber,
        _              => null,
    };

    /// <summary>Stop icon group.</summary>
    public static Bitmap? ResolveStop(IconTone tone) => tone switch
    {
        IconTone.Grey  => StopIconVariants.Grey,
        IconTone.White => StopIconVariants.White,
        IconTone.Red   => StopIconVariants.Red,
        _              => null,
    };
}
