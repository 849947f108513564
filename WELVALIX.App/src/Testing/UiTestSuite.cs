/*
 * Runs scripted end-to-end UI checks against the live application through a UiTestHarness. Every
 * block uses the harness to click controls, wait, capture screenshots and assert label text.
 * RunAll chains the connection, high-voltage, component-type and cursor blocks in that order. Each
 * later block relies on the state the earlier ones leave behind: a live connection, HV switched
 * on, and all sixteen component types enabled in the ribbon. The harness holds the shared failure
 * count and cancellation flag, so one failure or a cancel stops the remaining blocks from
 * starting. RunBlock runs one block on its own, looked up by key through TestBlockRegistry.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using WELVALIX.Core.UI;

namespace WELVALIX.App.Testing;

/// <summary>
/// Scripted UI test blocks driven through <see cref="UiTestHarness"/>.
/// <see cref="RunAll"/> runs the standard sequence; <see cref="RunBlock"/>
/// runs a single registered block by key, or the whole sequence for "all".
/// </summary>
public static class UiTestSuite
{
    /// <summary>
    /// Each later block is gated on FailCount == 0, so a failure anywhere earlier skips every
    /// remaining block, not just the next one. A cancel also stops the chain between blocks.
    /// </summary>
    public static async Task RunAll(UiTestHarness h)
    {
        Console.WriteLine("\n[TEST] ══════════════════════════════════════");
        Console.WriteLine("[TEST]   EPIC UI Test Suite");
        Console.WriteLine("[TEST] ══════════════════════════════════════\n");

        // Block 1 — Connection
        await Block1_Connection(h);

        // Block 2 — HV Enable (skip if connection failed)
        if (h.FailCount == 0 && !h.IsCancelled)
            await Block2_HvEnable(h);

        // Block 3 — DUT Selection (skip if HV failed)
        if (h.FailCount == 0 && !h.IsCancelled)
            await Block3_DutSelection(h);

        // Block 6 — Cursors
        if (h.FailCount == 0 && !h.IsCancelled)
            await Block6_Cursors(h);

        // Printed even when blocks were skipped, so the summary covers whatever actually ran.
        h.PrintSummary();
    }

    // ─── Block 1: Connection ─────────────────────────────────────────────────

    public static async Task Block1_Connection(UiTestHarness h)
    {
        Console.WriteLine("\n[TEST] --- Block 1: Connection ---\n");

        // Checks the disconnected starting state, clicks Connect, then checks that the labels
        // moved to their connected values. The two waits after the click give the link and the UI
        // 4.5 s in total.
        await h.Wait(1500, "Settle before first capture");
        await h.Capture("1.0_before_connect.png");

        // These three assertions expect a freshly started, unconnected app; after a connection has
        // been made they would not match.
        await h.AssertText("ConnectLabel",        "Connect?", "1.1 Initial Connect label");
        await h.AssertText("HvLabel",             "HV Disabled", "1.1b Initial HV label");
        await h.AssertText("RunLabel",            "Run Disabled", "1.1c Initial Run label");

        await h.ClickControl("ConnectButton", "Connect to instrument");
        await h.Wait(3000, "Waiting for connection to establish");
        await h.Wait(1500, "Settle after connection");

        await h.Capture("1.3_after_connect.png");
        // After connecting, HV becomes available ("HV Enable?") but Run stays disabled until HV is
        // on, which Block 2 checks next.
        await h.AssertText("ConnectLabel",        "Connected", "1.3 Connect label after click");
        await h.AssertTextContains("CommsTxLabel", "TX:", "1.4 Comms shows TX rate");
        await h.AssertText("HvLabel",             "HV Enable?", "1.5 HV shows Enable? after connect");
        await h.AssertText("RunLabel",            "Run Disabled", "1.6 Run shows Disabled");
    }

    // ─── Block 2: HV Enable ──────────────────────────────────────────────────

    public static async Task Block2_HvEnable(UiTestHarness h)
    {
        Console.WriteLine("\n[TEST] --- Block 2: HV Enable ---\n");

        // Click Enable HV
        await h.ClickControl("HvButton", "Enable HV");
        // Each HV change gets 2 s plus a 1.5 s settle before asserting. Run should follow HV,
        // showing "Run?" only while HV is on and "Run Disabled" otherwise.
        await h.Wait(2000, "Waiting for HV to engage");
        await h.Wait(1500, "Settle");
        await h.Capture("2.2_hv_on.png");
        await h.AssertText("HvLabel", "HV On", "2.2 HV label shows On");
        await h.AssertText("RunLabel", "Run?", "2.3 Run shows Run?");

        // Disable HV
        await h.ClickControl("HvButton", "Disable HV");
        await h.Wait(2000, "Waiting for HV to disengage");
        await h.Wait(1500, "Settle");
        await h.Capture("2.5_hv_off.png");
        await h.AssertText("HvLabel", "HV Enable?", "2.5 HV label shows Enable? after disable");
        await h.AssertText("RunLabel", "Run Disabled", "2.6 Run shows Disabled after HV off");

        // Re-enable HV for subsequent tests
        await h.ClickControl("HvButton", "Re-enable HV for next tests");
        await h.Wait(2000, "Waiting for HV to engage");
        await h.Wait(1500, "Settle");
        // Ending with HV on is the state Block 3 and Block 6 start from when run through RunAll.
        await h.AssertText("HvLabel", "HV On", "2.7 HV re-enabled");
        await h.AssertText("RunLabel", "Run?", "2.7b Run shows Run?");
    }

    // ─── Block 3: DUT Selection (Smorgasbord) ───────────────────────────────

    public static async Task Block3_DutSelection(UiTestHarness h)
    {
        Console.WriteLine("\n[TEST] --- Block 3: DUT Selection (all 16 DUTs) ---\n");

        // ── 3.0: Enable all 16 DUTs in the Smorgasbord ──
        Console.WriteLine("[TEST] --- Block 3.0: Enable all DUTs via smorgasbord ---");

        // The same AdvancedButton both opens and closes the smorgasbord, so open and close clicks
        // must stay paired or later clicks act on the wrong state.
        await h.ClickControl("AdvancedButton", "Open Advanced/Smorgasbord");

        await h.Wait(3000, "Settle - smorgasbord opening (needs animation time)");

        // Each tag maps to a ring control named "SmorgDut_" plus the tag, e.g. "SmorgDut_NPN"; the
        // same tags are later used to select the DUT buttons.
        string[] allTags = { "NPN", "PNP", "NENH", "PENH", "NDEPL", "PDEPL",
                             "NJFET", "PJFET", "DIODE", "ZENER", "OPTO",
                             "SCR", "TRIACQ1", "TRIACQ2", "TRIACQ3", "TRIACQ4" };
        foreach (var tag in allTags)
        {
            if (h.IsCancelled) break;
            // EnsureRing is given the wanted state (true) rather than being sent a plain click.
            await h.EnsureRing("SmorgDut_" + tag, true, "Enable " + tag + " in ribbon");
        }

        await h.ClickControl("AdvancedButton", "Close smorgasbord");
        await h.Wait(2000, "Settle - smorgasbord closing");
        await h.Capture("3.0_all_duts_enabled.png");

        // 3.A — All 16 DUT types: simple labels
        var expectations = new[] {
            ("NPN",     100, "Current Mode", "Positive", "Clamp: On Idle"),
            ("PNP",     100, "Current Mode", "Negative", "Clamp: On Idle"),
            ("NENH",    300, "Voltage Mode", "Positive", "Clamp: Off"),
            ("PENH",    300, "Voltage Mode", "Negative", "Clamp: Off"),
            ("NDEPL",   300, "Voltage Mode", "Positive", "Clamp: Off"),
            ("PDEPL",   300, "Voltage Mode", "Negative", "Clamp: Off"),
            ("NJFET",   700, "Voltage Mode", "Negative", "Clamp: Off"),
            ("PJFET",   700, "Voltage Mode", "Positive", "Clamp: Off"),
            ("DIODE",   400, "Current Mode", "Positive", "Clamp: On Idle"),
            ("ZENER",   450, "Current Mode", "Positive", "Clamp: On Idle"),
            ("OPTO",    500, "Current Mode", "Positive", "Clamp: On Idle"),
            ("SCR",     600, "Current Mode", "Positive", "Clamp: On Idle"),
            ("TRIACQ1", 650, "Current Mode", "Positive", "Clamp: On Idle"),
            ("TRIACQ2", 651, "Current Mode", "Positive", "Clamp: On Idle"),
            ("TRIACQ3", 652, "Current Mode", "Negative", "Clamp: On Idle"),
            ("TRIACQ4", 653, "Current Mode", "Negative", "Clamp: On Idle"),
        };

        // Each tuple holds the tag, expected graph type code, step mode, step polarity and clamp
        // text. The code is checked with square brackets added, so TRIACQ2's 651 must read
        // "[651]". The DUT button is selected by its tag before the four labels are read.
        foreach (var (tag, code, mode, stepPol, clamp) in expectations)
        {
            if (h.IsCancelled) break;

            await h.ClickControlByTag(tag, "Select " + tag);
            await h.Wait(500, "Wait for DUT selected");

            await h.AssertText("GraphTypeCodeLabel", $"[{code}]", "3.A " + tag + " graph type code");
            await h.AssertText("StepModeText", mode, "3.A " + tag + " step mode");
            await h.AssertText("StepPolarityText", stepPol, "3.A " + tag + " step polarity");
            await h.AssertText("ClampText", clamp, "3.A " + tag + " clamp");
        }

        await h.Capture("3.A_all_duts.png");

        // 3.B — NPN graph type cycle: [100] -> [101] -> [102] -> [103] -> [104] -> [105] -> [200] -> [202] -> [203]
        await h.ClickControlByTag("NPN", "Select NPN for graph type cycling");
        await h.Wait(500, "Wait for NPN selected");

        // Nine codes are asserted with eight right-clicks between them, so after the loop NPN sits
        // on [203]. The extra click below is the ninth and is expected to wrap back to [100].
        int[] npnCodes = { 100, 101, 102, 103, 104, 105, 200, 202, 203 };
        for (int i = 0; i < npnCodes.Length; i++)
        {
            if (h.IsCancelled) break;
            await h.AssertText("GraphTypeCodeLabel", $"[{npnCodes[i]}]", $"3.B NPN [{npnCodes[i]}]");

            // No click follows the last code, so the wrap is checked on its own below.
            if (i < npnCodes.Length - 1)
            {
                await h.ClickControl("GraphTypeRightBtn", "Next graph type");
                await h.Wait(400, "Wait for update");
            }
        }

        // Wrap around: click right once more should go back to [100]
        await h.ClickControl("GraphTypeRightBtn", "Wrap to start");
        await h.Wait(400, "Wait for update");
        await h.AssertText("GraphTypeCodeLabel", "[100]", "3.B NPN wraps to [100]");

        // 3.C — DIODE graph type cycle: [400] -> [401] -> [402]
        await h.ClickControlByTag("DIODE", "Select DIODE for cycling");
        await h.Wait(500, "Wait for DIODE selected");

        // The loop expects DIODE to show [400] when selected and reach [402] after two clicks,
        // leaving DIODE on [402].
        int[] diodeCodes = { 400, 401, 402 };
        for (int i = 0; i < diodeCodes.Length; i++)
        {
            await h.AssertText("GraphTypeCodeLabel", $"[{diodeCodes[i]}]", $"3.C DIODE graph type [{diodeCodes[i]}]");
            if (i < diodeCodes.Length - 1)
            {
                await h.ClickControl("GraphTypeRightBtn", "Next graph type");
                await h.Wait(1000, "Settle");
            }
        }

        // 3.D — Verify back to NPN state
        await h.ClickControlByTag("NPN", "Return to NPN");
        await h.Wait(1500, "Settle");

        // NPN was last left on [100] by the wrap in 3.B, so [100] is expected whether the app
        // restores each DUT's previous graph type or resets it.
        await h.AssertText("GraphTypeCodeLabel", "[100]", "3.D Back to NPN [100]");
        await h.Capture("3.D_back_to_npn.png");

        // ── 3.F: Cleanup — restore default DUTs ──
        if (!h.IsCancelled)
        {
            Console.WriteLine("\n[TEST] --- Block 3F: Cleanup — restore default DUTs ---\n");

            // This cleanup is skipped entirely on cancel, which leaves all sixteen DUTs enabled in
            // the ribbon.
            await h.ClickControl("AdvancedButton", "Open smorgasbord for cleanup");
            await h.Wait(1500, "Settle");

            // Disable everything after PDEPL in the DUT list
            string[] noSelect = { "NJFET", "PJFET", "DIODE", "ZENER", "OPTO",
                                  "SCR", "TRIACQ1", "TRIACQ2", "TRIACQ3", "TRIACQ4" };
            // Disabling the ten tags from NJFET onward leaves exactly the first six of the 3.0
            // list (NPN to PDEPL) enabled.
            foreach (var tag in noSelect)
            {
                if (h.IsCancelled) break;
                await h.EnsureRing("SmorgDut_" + tag, false, "Disable " + tag);
            }

            await h.ClickControl("AdvancedButton", "Close smorgasbord");
            await h.Wait(1000, "Settle");
        }
    }

    // ─── Block 4: Sweep Execution (deferred) ─────────────────────────────────

    public static async Task Block4_SweepExecution(UiTestHarness h)
    {
        Console.WriteLine("\n[TEST] --- Block 4: Sweep Execution ---\n");
    }

    // ─── Block 5: Results Viewer (deferred) ──────────────────────────────────

    public static async Task Block5_ResultsViewer(UiTestHarness h)
    {
        Console.WriteLine("\n[TEST] --- Block 5: Results Viewer ---\n");
    }

    // ─── Block 6: Cursors ────────────────────────────────────────────────────

    public static async Task Block6_Cursors(UiTestHarness h)
    {
        // Turns X on, then Y on, then X off, then Y off, ending with both cursor sets off. The
        // block only captures screenshots and makes no text assertions.
        Console.WriteLine("\n[TEST] --- Block 6: Cursors ---\n");

        // 6.1 — X-cursors enabled
        await h.ClickControl("XCursorsButton", "Enable X cursors");
        await h.Wait(1500, "Settle");
        await h.Capture("6.1_xcursors_on.png");

        // 6.2 — Y-cursors enabled (both active)
        await h.ClickControl("YCursorsButton", "Enable Y cursors");
        await h.Wait(1500, "Settle");
        await h.Capture("6.2_xycursors_on.png");

        // 6.3 — X-cursors disabled
        await h.ClickControl("XCursorsButton", "Disable X cursors");
        await h.Wait(1500, "Settle");
        await h.Capture("6.3_xcursors_off.png");

        // 6.4 — Y-cursors disabled (both off)
        await h.ClickControl("YCursorsButton", "Disable Y cursors");
        await h.Wait(1500, "Settle");
        await h.Capture("6.4_cursors_all_off.png");
    }

    // ─── Block 7: Export ─────────────────────────────────────────────────────

    public static async Task Block7_Export(UiTestHarness h)
    {
        Console.WriteLine("\n[TEST] --- Block 7: Export ---\n");
    }

    // ─── Block 8: Bottom-ribbon right-click (popup at mouse position) ─

    /// <summary>
    /// Exercises the right-click popup on a module tile placed on the
    /// bottom ribbon.
    /// </summary>
    public static async Task Block8_BottomRibbonRightClick(UiTestHarness h)
    {
        // Not called by RunAll; it runs only when invoked directly, for example through RunBlock.
        // It moves the PngCapture tile to the bottom ribbon and right-clicks it to open its popup.
        // It then puts the placement back to None so later runs start from the same layout.
        Console.WriteLine("\n[TEST] --- Block 8: Bottom-ribbon right-click ---\n");

        // 8.1 — Set PngCapture to Bottom (force)
        await h.SetPlacement("PngCapture", RibbonPlacement.BottomRibbon, "Force PNG to bottom");
        await h.Wait(300, "Bottom ribbon panel auto-shows");
        await h.Capture("8.1_png_on_bottom.png");

        // 8.2 — Right-click flyout appears near cursor.
        await h.RightClickControl("BottomTile_PngCapture", "Open PNG export popup");
        await h.Wait(600, "Wait for flyout to appear");
        await h.Capture("8.2_popup_open.png");

        // 8.3 — restore + capture.
        await h.SetPlacement("PngCapture", RibbonPlacement.None, "Reset to None");
        await h.Wait(200, "Settle");
        await h.Capture("8.3_after_cleanup.png");
    }

    // ─── Single-block runner ─────────────────────────────────────────────────

    public static async Task RunBlock(UiTestHarness h, string blockName)
    {
        Console.WriteLine("\n[TEST] ══ Running block: " + blockName + " ══\n");

        // The match is trimmed and case-insensitive, so " All " runs the full sequence. That path
        // returns at once because RunAll prints its own summary, and printing here too would
        // repeat it.
        if (string.Equals(blockName?.Trim(), "all", StringComparison.OrdinalIgnoreCase))
        {
            await RunAll(h);
            return;
        }

        var entry = TestBlockRegistry.Find(blockName);
        // An unknown key lists every registered key and returns without running anything or
        // printing a summary.
        if (entry == null)
        {
            Console.WriteLine("[TEST] Unknown block: '" + blockName + "'. Known: "
                + string.Join(", ", TestBlockRegistry.All.Select(e => e.Key)));
            return;
        }

        Console.WriteLine($"[TEST] -> {entry.Key} ({entry.DisplayName})");
        // The registry entry's Run receives the same harness, so its assertions count toward the
        // summary printed next.
        await entry.Run(h);
        h.PrintSummary();
    }
}
