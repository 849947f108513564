/*
 * Converts PCB image coordinates into pane positions for the map renderers. ComputeFit runs once
 * per image/pane pair and gives a uniform scale and a centring offset. PinHostCoord and
 * RawPixelToHost use that Fit to map raw pixels, first to image DIPs and then to pane DIPs. For a
 * rotated picture the caller gets the rotated size from RotatedDims, builds a Fit from it and
 * passes that Fit to RotatedImageToPane, which rotates the point about the bitmap centre before
 * applying the fit. Two label helpers give a text offset and an angle that keeps labels upright.
 */
namespace WELVALIX.Instrument.TestPlan;

/// <summary>
/// Shared coordinate-space math for the PCB Map pane. Gives every renderer
/// one canonical way to convert raw image pixels into on-screen pane
/// coordinates.
/// </summary>
/// <remarks>
/// <para><b>The three coordinate spaces:</b></para>
/// <list type="number">
///   <item><description><b>Raw image pixels</b> — stored on every
///         <c>WelvalixPlanPin</c> as <c>PixelX</c> / <c>PixelY</c>.
///         Independent of zoom or pane size.</description></item>
///   <item><description><b>Image DIPs</b> — the bitmap's logical size
///         after DPI normalisation. The ratio <c>imageDipW / imagePixelW</c>
///         is the per-image DIP-per-pixel scale.</description></item>
///   <item><description><b>Host pane DIPs</b> — the pane control's
///         logical pixels. First-fit scales image DIPs into this
///         space.</description></item>
/// </list>
///
/// <para><b>The conversion formula:</b></para>
/// <c>renderedPx = rawPx × (imageDipW / imagePixelW) × ImageDipToHost + offset</c>,
/// where <c>ImageDipToHost = min(hostW / imgW, hostH / imgH)</c> and
/// <c>offset = ((hostW - rendW) / 2, (hostH - rendH) / 2)</c> centres the
/// rendered image in the pane.
/// </remarks>
public static class WelvalixPcbCoordSystem
{
    /// <summary>Fit-to-pane scale + offset computed once per (image, pane)
    /// pair.</summary>
    /// <param name="ImageDipToHost">Image DIPs → host pane DIPs. The
    /// uniform scale that fits the whole image into the host.</param>
    /// <param name="OffsetX">Horizontal offset (host DIPs) where the rendered
    /// image's top-left lands when centred.</param>
    /// <param name="OffsetY">Vertical counterpart to <paramref name="OffsetX"/>.</param>
    /// <param name="RenderedW">Rendered width of the image in host DIPs.</param>
    /// <param name="RenderedH">Rendered height of the image in host DIPs.</param>
    public readonly record struct Fit(
        double ImageDipToHost,
        double OffsetX,
        double OffsetY,
        double RenderedW,
        double RenderedH);

    /// <summary>Compute the canonical first-fit projection. Inputs:
    /// the loaded bitmap's logical size in its own DPI (typically
    /// <c>bitmap.Size</c>) and the rendered host (typically
    /// <c>Host.Bounds.Size</c>).</summary>
    public static Fit ComputeFit(
        double imageDipW, double imageDipH,
        double hostW, double hostH)
    {
        // Any zero or negative size returns the all-zero Fit, so every projection through it lands
        // at (0, 0).
        if (imageDipW <= 0 || imageDipH <= 0 || hostW <= 0 || hostH <= 0)
            return default;
        // Taking the smaller ratio keeps the whole image visible, and the other axis gets equal
        // margins. Worked example: an 800x600 image in a 400x400 pane gives min(0.5, 0.667) = 0.5,
        // rendered 400x300, offsets (0, 50).
        double ratio = Math.Min(hostW / imageDipW, hostH / imageDipH);
        double rendW = imageDipW * ratio;
        double rendH = imageDipH * ratio;
        double offX = (hostW - rendW) / 2d;
        double offY = (hostH - rendH) / 2d;
        return new Fit
        {
            ImageDipToHost = ratio,
            OffsetX = offX,
            OffsetY = offY,
            RenderedW = rendW,
            RenderedH = rendH,
        };
    }

    /// <summary>
    /// Convert a pin's raw-image-pixel position into host pane DIPs.
    /// </summary>
    /// <param name="pinRawX">Pin's X coord in raw image pixels.</param>
    /// <param name="pinRawY">Pin's Y coord in image pixels.</param>
    /// <param name="imageDipW">Logical width of the loaded image
    /// (<c>bitmap.Size.Width</c>, i.e. after DPI normalisation).</param>
    /// <param name="imagePixelW">Raw pixel width
    /// (<c>bitmap.PixelSize.Width</c>). The ratio
    /// <c>imageDipW / imagePixelW</c> is the per-image DIP-per-pixel scale.</param>
    /// <param name="fit">The cached <see cref="Fit"/> for the current
    /// (image, pane) pair. Caller invalidates on image-load + pane-resize.</param>
    /// <returns>Position in host pane DIPs, ready to drop into a
    /// <c>Canvas.SetLeft</c> / <c>Canvas.SetTop</c>.</returns>
    public static (double X, double Y) PinHostCoord(
        double pinRawX, double pinRawY,
        double imageDipW, double imagePixelW,
        in Fit fit)
    {
        // Worked example with that fit: imageDipW 800 and imagePixelW 1600 give 800/1600 × 0.5 =
        // 0.25, so raw pixel (800, 400) lands at (0 + 200, 50 + 100) = (200, 150).
        double ratio = RawPixelToHost(imageDipW, imagePixelW, fit);
        return (fit.OffsetX + pinRawX * ratio,
                fit.OffsetY + pinRawY * ratio);
    }

    /// <summary>Compute the per-image scale that converts raw
    /// image-pixels into host-DIPs. Useful for callers that need the
    /// scale separately (e.g. converting a host-pixel drag delta into
    /// raw-pixel space). Returns 0 for a non-positive pixel width.</summary>
    public static double RawPixelToHost(
        double imageDipW, double imagePixelW, in Fit fit)
    {
        // This guards the division; a scale of 0 puts every pin at the fit offset.
        if (imagePixelW <= 0) return 0;
        // imageDipW / imagePixelW converts pixels to DIPs;
        // fit.ImageDipToHost converts image DIPs to host DIPs.
        return imageDipW / imagePixelW * fit.ImageDipToHost;
    }

    /// <summary>Rendered (host-DIP) dimensions of the image when
    /// physically rotated by <paramref name="rotationDeg"/> degrees.
    /// 90°/270° swap width and height; 0°/180° keep them.
    /// Negative rotations are normalised — caller can pass -90 and it
    /// yields the same dimensions as 270.</summary>
    public static (double W, double H) RotatedDims(double imgW, double imgH, int rotationDeg)
    {
        // In C#, % keeps the sign of the left operand, so adding 180 before the second % folds
        // negatives into 0..179. -90 gives 90 and a swap, while 180 and -180 give 0. Any angle
        // that is not a multiple of 180 swaps.
        int normalised = ((rotationDeg % 180) + 180) % 180;
        return normalised == 0 ? (imgW, imgH) : (imgH, imgW);
    }

    /// <summary>
    /// Forward-project an image-DIP point of the unrotated bitmap to the
    /// pane DIPs the user sees after the bitmap has been rotated by
    /// <paramref name="rotationDeg"/> degrees CW about its centre.
    ///
    /// <para>The point is translated to centre-of-bitmap coordinates,
    /// rotated via <c>oX = dx*cos(θ) - dy*sin(θ)</c>,
    /// <c>oY = dx*sin(θ) + dy*cos(θ)</c>, moved back to the centre of the
    /// rotated bitmap and then projected through
    /// <paramref name="rotatedFit"/>.</para>
    /// </summary>
    /// <param name="px">Pin X coord in image DIPs.</param>
    /// <param name="py">Pin Y coord in image DIPs.</param>
    /// <param name="imgW">Width of the UNROTATED bitmap, in image DIPs.</param>
    /// <param name="imgH">Height of the UNROTATED bitmap, in image DIPs.</param>
    /// <param name="rotationDeg">Picture rotation in degrees CW.</param>
    /// <param name="rotatedFit">A <see cref="Fit"/> computed against
    /// the ROTATED bitmap dimensions — i.e. feed
    /// <c>ComputeFit(rotW, rotH, hostW, hostH)</c> where (rotW, rotH)
    /// = <see cref="RotatedDims"/>(imgW, imgH, rotationDeg).</param>
    /// <returns>Position in host pane DIPs, ready to drop into a
    /// <c>Canvas.SetLeft</c> / <c>Canvas.SetTop</c>.</returns>
    public static (double X, double Y) RotatedImageToPane(
        double px, double py,
        double imgW, double imgH,
        int rotationDeg,
        in Fit rotatedFit)
    {
        // Translate to centre-of-bitmap coordinates.
        double dx = px - imgW / 2d;
        // Centring first makes the rotation pivot on the bitmap's middle rather than its top-left
        // corner.
        double dy = py - imgH / 2d;

        // Rotate by θ CW.
        double theta = rotationDeg * Math.PI / 180d;
        // In a Y-down frame these formulas turn positive angles clockwise. cos and sin of 90° are
        // not exactly 0 and 1 as doubles, so results can carry tiny rounding noise.
        double cos = Math.Cos(theta);
        double sin = Math.Sin(theta);
        double rdx = dx * cos - dy * sin;
        double rdy = dx * sin + dy * cos;

        // Move back to output-bitmap coordinates (centre of rotated bitmap
        // sits at origin, corners at ±rotW/2, ±rotH/2).
        var (rotW, rotH) = RotatedDims(imgW, imgH, rotationDeg);
        // Worked example: an 800x600 image rotated 90° with the point at (800, 0) gives dx 400 and
        // dy -300, rotated to (300, 400). Adding (600/2, 800/2) gives (600, 800), the bottom-right
        // corner of the 600x800 rotated bitmap.
        double outX = rdx + rotW / 2d;
        // The fit is applied with no pixel-to-DIP step, so px and py must already be image DIPs,
        // unlike the raw pixels PinHostCoord takes.
        double outY = rdy + rotH / 2d;

        // Apply the fit transform — same shape as PinHostCoord.
        return (rotatedFit.OffsetX + outX * rotatedFit.ImageDipToHost,
                rotatedFit.OffsetY + outY * rotatedFit.ImageDipToHost);
    }

    /// <summary>Vertical offset (DIPs) that places a horizontal label's top
    /// edge relative to its anchor: 60 % of the font size upwards.</summary>
    public static double HorizontalLabelTopOffsetDip(double fontSizeDip)
        => -fontSizeDip * 0.6;

    /// <summary>Label angle after compensating for the board rotation,
    /// normalised to (-180, 180].</summary>
    public static double UprightLabelAngle(double existingAngle, int boardAngle)
    {
        // Worked example: a label at 30° on a board rotated 270° gives -240, then +360 = 120. The
        // loops turn exactly -180 into 180 and keep 180 itself, which gives the (-180, 180] range.
        double angle = existingAngle - boardAngle;
        while (angle <= -180d) angle += 360d;
        while (angle > 180d) angle -= 360d;
        return angle;
    }
}
