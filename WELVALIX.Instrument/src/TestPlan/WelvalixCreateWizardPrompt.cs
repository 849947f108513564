/*
 * Picks the instruction line the add-component wizard shows, from the selected shape and the next
 * pin number to click.
 */
namespace WELVALIX.Instrument.TestPlan;

using System;

/// <summary>
/// Live instruction text for the Add-Component wizard prompt line.
///
/// The four valid states are:
/// (a) "Pick a shape — Single, Two, Three, Four, Five, COMMON, DIP, QFP, IC, or Connector"
///     when no shape has been chosen yet (rendered by the dialog directly).
/// (b) "Click pin <n>" for concrete pins while the wizard is sweeping.
/// (c) "Click to place COMMON" while the wizard is awaiting the COMMON reservation anchor.
/// (d) "Click to place" for freeform connector clicks with unnumbered live feedback.
///
/// The XAML binds the Prompt TextBlock's Text directly to this projection; the
/// hosting canvas mirrors the same state through WelvalixCreatePlacementState.Announce.
///
/// Free of WPF so the dotnet-test net8.0 cell can exercise it.
/// </summary>
public static class WelvalixCreateWizardPrompt
{
    /// <summary>
    /// Compose the prompt sentence for the current wizard state. Common: the
    /// single-anchor reservation prompt. Every other shape: "Click pin &lt;n&gt;"
    /// from the first clickable anchor pin while the wizard is sweeping it.
    /// ConnectorFree: with <paramref name="nextAnchorPin"/> == 0 the freeform
    /// "Click to place" cue renders before the first click (no pin is numbered
    /// yet — the segment stays unnumbered until the second OS click arrives, so
    /// the cue must not promise a number it cannot show); with an anchor the
    /// 3D-model-parity "Click pin &lt;n&gt;" cue renders per anchor, and only when
    /// no clicks remain does the generic "Click to place" cue take over.
    /// </summary>
    public static string Text(WelvalixComponentShape shape, int nextAnchorPin)
    {
        // Common is checked first, so its text ignores nextAnchorPin entirely, even when it is
        // positive.
        if (shape == WelvalixComponentShape.Common)
        {
            return "Click to place COMMON";
        }
        // Any value of 0 or below, not only 0, gives the generic placement cue. Example: DIP with
        // nextAnchorPin 8 gives "Click pin 8"; DIP with 0 gives "Click to place".
        return nextAnchorPin > 0
            ? $"Click pin {nextAnchorPin}"
            : "Click to place";
    }
}
