/*
 * Edits an instrument's test plan held in WelvalixPlanStore. Each public method fetches the current
 * plan and source path for the instrument and changes the plan in place. It then saves through
 * WelvalixDocumentSaver when a path exists and publishes the plan back to the store. Creating a
 * component takes several calls: StartCreate adds a named component and marks it in flight,
 * OnWizardAnchorPlaced appends each placed pin in memory, and OnWizardCompleted interpolates the
 * rest, saves once and selects the first pin, while OnWizardCancelled strips the component out
 * again. A lock guards the per-instrument in-flight, auto-repeat and last-mode dictionaries; the
 * plan itself is changed outside it.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WELVALIX.Instrument.TestPlan;

namespace WELVALIX.App.Views.Welvalix;

/// <summary>
/// Evidence PLAN mode editor. Create / rename / delete components, pins and
/// images; each edit is saved through WelvalixDocumentSaver and published through
/// WelvalixPlanStore.
///
/// An in-flight component is tracked by Uid per instrument. Each anchor the
/// setter places is added to that component in memory; Cancel removes them again.
/// </summary>
public sealed class WelvalixPlanEditor
{
    /// <summary>
    /// Single shared instance; the constructor is private, so every caller goes through this one
    /// and its one workspace-mode subscription.
    /// </summary>
    public static WelvalixPlanEditor Instance { get; } = new();

    /// <summary>The header "Create" will run the wizard (instrument, request).</summary>
    public event System.Action<string, WelvalixCreateComponentRequest>? WizardStartRequested;
    /// <summary>A component was just created; the header re-shows the PLAN controls.</summary>
    public event System.Action<string>? CreateCompleted;
    /// <summary>An auto-repeating wizard was cancelled; collapse "Cancel" to "Create".</summary>
    public event System.Action<string>? WizardCancelRequested;

    /// <summary>
    /// Begin creating a component: queue a wizard run. The component is named now
    /// and added to the plan in memory; pins for it are appended one at a time as
    /// the technician places each anchor on the dialog.
    /// </summary>
    public void StartCreate(string instrumentId, WelvalixCreateComponentRequest request)
    {
        // Without a loaded plan nothing is created, no state is recorded and no wizard event is
        // raised.
        var (plan, _) = WelvalixPlanStore.Instance.Get(instrumentId);
        if (plan is null)
            return;

        // Common components always get the next common name from the existing names. Other shapes
        // get the next unknown name when the requested name is blank or whitespace, and otherwise
        // the trimmed request name, so "  U3 " becomes "U3".
        string name = request.Shape == WelvalixComponentShape.Common
            ? WelvalixCommonComponentNamer.Next(plan.Components.Select(c => c.Name))
            : string.IsNullOrWhiteSpace(request.Name)
                ? WelvalixUnknownComponentNamer.Next(plan.Components.Select(c => c.Name))
                : request.Name.Trim();

        // The fresh uid is the key that ties later anchor pins, interpolated pins and a cancel
        // back to this component.
        string uid = WelvalixUid.New();
        var comp = new WelvalixPlanComponent { Uid = uid, Name = name };
        if (!string.IsNullOrEmpty(request.Notes))
            comp.Notes.Add(new WelvalixPlanNote { Text = request.Notes });

        // MRU carry-forward (T51688): a newly classified part joins the technician's
        // current open bus when that bus already has data pins.
        if (request.Shape != WelvalixComponentShape.Common)
        {
            // The current bus is carried over only when some pin whose ComponentUid equals that
            // bus uid has Data kind; an empty or bus-less current value leaves CommonDomain unset.
            var cur = WelvalixCommonDomainMru.Instance.Current(instrumentId);
            if (!string.IsNullOrEmpty(cur)
                && plan.Pins.Any(p => p.ComponentUid == cur && p.Kind == WelvalixPlanPinKind.Common))
                comp.CommonDomain = cur;
        }

        // The component enters the plan before any pin exists, so OnWizardAnchorPlaced can look up
        // its name for pin labels.
        plan.Components.Add(comp);
        lock (_lock)
        {
            // One in-flight component per instrument; a second StartCreate for the same instrument
            // overwrites the uid, and the earlier component stays in the plan.
            _inFlightByInstrument[instrumentId] = uid;
            // Stash the request so a completed run with auto-repeat re-starts identically (T50686 RepeatMode).
            _autoRepeatByInstrument[instrumentId] = request with { Name = "", Notes = "" };
        }
        // No persist and no selection change here; the component is saved when the wizard completes.
        WizardStartRequested?.Invoke(instrumentId, request);
    }

    /// <summary>
    /// An anchor the setter just placed: append it to the in-flight component at
    /// the given pin number, in memory only. Interpolated points are added when
    /// the wizard completes.
    /// </summary>
    public void OnWizardAnchorPlaced(string instrumentId, int pinNumber, double imgPxX, double imgPxY)
    {
        // Read under the lock, then released before touching the plan, so the lock is never held
        // while the plan is changed.
        string? componentUid;
        lock (_lock)
        {
            _inFlightByInstrument.TryGetValue(instrumentId, out componentUid);
        }
        // An anchor that arrives with no create in flight is ignored.
        if (componentUid is null)
            return;

        var plan = WelvalixPlanStore.Instance.Get(instrumentId).Plan;
        if (plan is null)
            return;
        // Pins are tied to the first image in the list, not to ActiveImageId. With no images the
        // reference is empty.
        string imageRef = plan.Images.Count > 0 ? plan.Images[0].Id : "";
        // The label uses the name the component has right now, for example "R12, Pin 1". A later
        // Rename rewrites these labels.
        string componentName = plan.Components.FirstOrDefault(c => c.Uid == componentUid)?.Name ?? "";

        // NOT persisted here (T35462): the placement is kept in memory and saved when the wizard completes.
        plan.Pins.Add(new WelvalixPlanPin
        {
            Uid = WelvalixUid.New(),
            ComponentUid = componentUid,
            PinNumber = pinNumber,
            Label = $"{componentName}, Pin {pinNumber}",
            ImageRef = imageRef,
            PixelX = imgPxX,
            PixelY = imgPxY,
            Status = WelvalixPlanPinStatus.Untested
        });
    }

    /// <summary>
    /// Dialog finished: add the interpolated points, save the component once and
    /// select its first pin. Auto-repeat, if the technician asked for it, straight
    /// away re-starts the identical make (T50686).
    /// </summary>
    public void OnWizardCompleted(string instrumentId, WelvalixCreateComponentRequest request,
        System.Collections.Generic.IReadOnlyList<(double x, double y)> anchors,
        System.Action<WelvalixPlanComponent>? captureView = null)
    {
        // Same in-flight lookup as for anchors; a completion with nothing in flight does nothing,
        // including no auto-repeat.
        string? componentUid;
        lock (_lock)
        {
            _inFlightByInstrument.TryGetValue(instrumentId, out componentUid);
        }
        if (componentUid is null)
            return;

        var (plan, sourcePath) = WelvalixPlanStore.Instance.Get(instrumentId);
        if (plan is null)
            return;
        // Interpolated pins use the same first-image reference as the anchor pins so that all pins
        // of the component sit on one image.
        string imageRef = plan.Images.Count > 0 ? plan.Images[0].Id : "";

        // The anchor pins already exist from OnWizardAnchorPlaced. Each case below only adds the
        // pins the interpolator returns that are not anchor pin numbers, so no pin number is
        // doubled.
        switch (request.Shape)
        {
            // Two-pin resistors, free connectors and common components add no pins here.
            case WelvalixComponentShape.TwoPin:
            case WelvalixComponentShape.ConnectorFree:
            case WelvalixComponentShape.Common:
            {
                // The placed anchors are all the pins: nothing to interpolate. A common
                // component's pins are marked Data and it becomes the current bus.
                if (request.Shape == WelvalixComponentShape.Common)
                {
                    // Every pin of the component is switched to Data, which is what lets
                    // StartCreate carry this component forward as the current bus later.
                    foreach (var pin in plan.Pins.Where(p => p.ComponentUid == componentUid))
                        pin.Kind = WelvalixPlanPinKind.Common;
                    // Touch records this component as the instrument's current bus; StartCreate
                    // reads it back through Current.
                    WelvalixCommonDomainMru.Instance.Touch(instrumentId, componentUid);
                }
                break;
            }

            // The guard sends a grid request with zero or negative Rows to the default case, which
            // interpolates by shape and pin count instead.
            case WelvalixComponentShape.Connector when request.Rows > 0:
            {
                // A set makes each membership test constant time while filtering the interpolated
                // grid.
                var anchorPins = new System.Collections.Generic.HashSet<int>(
                    WelvalixComponentTemplate.GridAnchorPins(request.Rows, request.Cols));
                foreach (var (pin, gx, gy) in WelvalixComponentInterpolator.InterpolateGrid(request.Rows, request.Cols, anchors))
                    if (!anchorPins.Contains(pin))
                        AppendPin(plan, componentUid, pin, gx, gy, imageRef);
                break;
            }

            // Rectangular parts are keyed by pin count and row count, both for the anchor set and
            // for interpolation.
            case WelvalixComponentShape.IcRect:
            {
                var anchorPins = new System.Collections.Generic.HashSet<int>(
                    WelvalixComponentTemplate.RectAnchorPins(request.PinCount, request.Rows));
                foreach (var (pin, gx, gy) in WelvalixComponentInterpolator.InterpolateRect(
                             request.PinCount, request.Rows, anchors))
                    if (!anchorPins.Contains(pin))
                        AppendPin(plan, componentUid, pin, gx, gy, imageRef);
                break;
            }

            default:
            {
                // Interpolate the remaining pins from the anchors; anchor pins keep
                // the positions the technician placed.
                var anchorPins = new System.Collections.Generic.HashSet<int>(
                    WelvalixComponentTemplate.AnchorPins(request.Shape, request.PinCount));
                // The anchors list is passed in placement order; the interpolator maps it onto the
                // shape's anchor pins.
                foreach (var (pin, gx, gy) in WelvalixComponentInterpolator.Interpolate(request.Shape, request.PinCount, anchors))
                    if (!anchorPins.Contains(pin))
                        AppendPin(plan, componentUid, pin, gx, gy, imageRef);
                break;
            }
        }

        // Put the pins into pin order before saving (T50686).
        WelvalixPinOrder.NormalizeInPlace(plan);

        // Let the caller store the live camera on the component before it is saved (T37391).
        if (captureView is not null)
        {
            // The callback gets the live component object, so whatever it writes lands in the save
            // below.
            var cc = plan.Components.FirstOrDefault(c => c.Uid == componentUid);
            if (cc is not null)
                captureView(cc);
        }

        // The ONE persist for this component: every placed pin lands in this single save.
        if (!string.IsNullOrEmpty(sourcePath))
        {
            // With no source path the plan is not written at all, but it is still published below.
            try { WelvalixDocumentSaver.Save(instrumentId, plan, sourcePath); }
            catch (System.Exception ex)
            {
                // A failed save is only logged; the method carries on, so the in-flight entry is
                // cleared and the plan published even though the disk copy is behind.
                System.Console.WriteLine($"[WELVALIX-UUT] SAVE FAILED — evidence not on disk ({sourcePath}): {ex.Message}");
            }
        }
        lock (_lock)
        {
            // The in-flight entry goes before CreateCompleted is raised, so handlers already see
            // no create running for this instrument.
            _inFlightByInstrument.Remove(instrumentId);
        }
        WelvalixPlanStore.Instance.Set(instrumentId, plan, sourcePath);
        // Pins are in normalized order by now, so this picks the component's first pin in that
        // order.
        var finishedFirstPin = plan.Pins.FirstOrDefault(p => p.ComponentUid == componentUid);
        if (finishedFirstPin is not null)
            WelvalixPinSelectionStore.Instance.Set(instrumentId, finishedFirstPin.Uid);
        CreateCompleted?.Invoke(instrumentId);

        // T50686 auto-repeat: re-arm the identical wizard now; StartCreate raises WizardStartRequested again.
        WelvalixCreateComponentRequest? repeat = null;
        // The stored request is read under the lock but StartCreate runs outside it, because
        // StartCreate takes the lock itself.
        lock (_lock)
        {
            if (_autoRepeatByInstrument.TryGetValue(instrumentId, out var r))
                repeat = r;
        }
        // StartCreate adds a fresh component and overwrites the stored request with the same
        // values, so the cycle keeps going until something removes the entry.
        if (repeat is { } again)
            StartCreate(instrumentId, again);
    }

    /// <summary>
    /// Guards the three dictionaries below; plan objects are changed outside it.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Instrument id to the uid of the component being created; at most one per instrument.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, string> _inFlightByInstrument = new();
    /// <summary>
    /// Instrument id to the request to replay after each completed run; presence of a key is what
    /// IsAutoRepeating reports.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, WelvalixCreateComponentRequest> _autoRepeatByInstrument = new();

    // Auto-repeat stops whenever the workspace mode of the instrument changes (T50686).
    private WelvalixPlanEditor()
    {
        // The subscription lasts as long as the shared instance, which is static and so lasts for
        // the whole process.
        WelvalixWorkspaceModeStore.Instance.Changed += OnWorkspaceModeChanged;
    }
    /// <summary>
    /// Last mode seen per instrument, kept only to tell a real change from the first report.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, WelvalixWorkspaceMode> _lastModeByInstrument = new();
    private void OnWorkspaceModeChanged(string instrumentId)
    {
        var mode = WelvalixWorkspaceModeStore.Instance.Get(instrumentId);
        bool changed;
        lock (_lock)
        {
            // The first report for an instrument only records the mode. For example, first Plan
            // gives changed false; a later Inspect after Plan gives changed true, and a repeated
            // Plan after Plan gives false.
            changed = _lastModeByInstrument.TryGetValue(instrumentId, out var prev) && prev != mode;
            _lastModeByInstrument[instrumentId] = mode;
        }
        if (changed)
            CancelAutoRepeat(instrumentId);
    }

    /// <summary>True while the instrument's wizard runs are set to auto-repeat.</summary>
    public bool IsAutoRepeating(string instrumentId)
    {
        lock (_lock) return _autoRepeatByInstrument.ContainsKey(instrumentId);
    }

    public void CancelAutoRepeat(string instrumentId)
    {
        bool wasRepeating;
        lock (_lock) wasRepeating = _autoRepeatByInstrument.Remove(instrumentId);
        // Always runs, even with no auto-repeat set, so any in-flight component and its pins are
        // removed as well.
        OnWizardCancelled(instrumentId);
        // The header is told to collapse its Cancel button only when a repeat entry was actually
        // removed.
        if (wasRepeating)
            WizardCancelRequested?.Invoke(instrumentId);
    }

    // Cancels every auto-repeating create. Returns false when there was none (caller falls through to its normal handling).
    public bool CancelActiveCreate()
    {
        List<string> inFlight;
        // The keys are copied first because CancelAutoRepeat removes entries from the same
        // dictionary while the loop runs.
        lock (_lock) inFlight = new List<string>(_autoRepeatByInstrument.Keys);
        foreach (var inst in inFlight) CancelAutoRepeat(inst);
        // Counts instruments that had auto-repeat set; an in-flight create without a repeat entry
        // is not cancelled here and does not count.
        return inFlight.Count > 0;
    }

    /// <summary>
    /// Wizard cancelled: remove the in-flight component and every pin of it from
    /// the plan in the store, and forget it.
    /// </summary>
    public void OnWizardCancelled(string instrumentId)
    {
        string? componentUid;
        lock (_lock)
        {
            _inFlightByInstrument.TryGetValue(instrumentId, out componentUid);
        }
        if (componentUid is null)
            return;

        var (plan, sourcePath) = WelvalixPlanStore.Instance.Get(instrumentId);
        if (plan is null)
            return;
        // Pins go first, by component uid, then the component itself, so no pin is left pointing
        // at a missing component.
        plan.Pins.RemoveAll(p => p.ComponentUid == componentUid);
        plan.Components.RemoveAll(c => c.Uid == componentUid);
        lock (_lock)
        {
            _inFlightByInstrument.Remove(instrumentId);
            // A cancelled run also stops auto-repeat for the instrument.
            _autoRepeatByInstrument.Remove(instrumentId);
        }
        // Pins were appended in memory only (T35463), so a Cancel has nothing on disk to undo.
        WelvalixPlanStore.Instance.Set(instrumentId, plan, sourcePath);
    }

    /// <summary>
    /// Only the tracking state is cleared; components and pins already added to a plan stay there,
    /// and the workspace-mode subscription remains.
    /// </summary>
    public void Reset()
    {
        lock (_lock)
        {
            _inFlightByInstrument.Clear();
            _autoRepeatByInstrument.Clear();
            _lastModeByInstrument.Clear();
        }
    }

    /// <summary>
    /// Move-a-pin mode changed: instrument id + the new active state. Raised by
    /// SetMovePinMode.
    /// </summary>
    public event System.Action<string, bool>? MovePinModeChanged;

    /// <summary>
    /// Rename and/or edit-notes one component. Each of the component's pin labels
    /// regenerates from the new name, numbers untouched. Empty name auto-names;
    /// empty notes clear their block. Persists to the test plan, re-publishes.
    /// </summary>
    public void Rename(string instrumentId, string componentUid, string newName, string newNotes)
    {
        var (plan, sourcePath) = WelvalixPlanStore.Instance.Get(instrumentId);
        if (plan is null)
            return;

        var comp = plan.Components.FirstOrDefault(c => c.Uid == componentUid);
        if (comp is null)
            return;

        // The component's own name is left out of the taken names, so auto-naming does not skip
        // past the name it is replacing.
        string name = string.IsNullOrWhiteSpace(newName)
            ? WelvalixUnknownComponentNamer.Next(plan.Components.Where(c => c.Uid != componentUid).Select(c => c.Name))
            : newName.Trim();
        comp.Name = name;

        // Notes are replaced wholesale: any existing notes go, and at most one new note is added.
        comp.Notes.Clear();
        if (!string.IsNullOrEmpty(newNotes))
            comp.Notes.Add(new WelvalixPlanNote { Text = newNotes });

        foreach (var pin in plan.Pins)
        {
            if (pin.ComponentUid != componentUid)
                continue;
            // Labels are rebuilt from the new name and each pin's unchanged number, for example
            // "R7, Pin 2" becomes "R9, Pin 2".
            pin.Label = $"{name}, Pin {pin.PinNumber}";
        }

        PersistAndRepublish(instrumentId, plan, sourcePath);
    }

    /// <summary>
    /// Delete one component and all of its pins. Clears the component selection
    /// when it pointed at the deleted component. Persists and republishes.
    /// </summary>
    public void Delete(string instrumentId, string componentUid)
    {
        var (plan, sourcePath) = WelvalixPlanStore.Instance.Get(instrumentId);
        if (plan is null)
            return;

        // An unknown uid returns before any save, so nothing is written or published.
        if (!plan.Components.Any(c => c.Uid == componentUid))
            return;

        plan.Pins.RemoveAll(p => p.ComponentUid == componentUid);
        plan.Components.RemoveAll(c => c.Uid == componentUid);
        // The sequence drops the entries of the pins that went with it.
        plan.Sequence.RemoveAll(s => plan.Pins.All(p => p.Uid != s.Uid));

        // The selection store compares uids ignoring case, and only a matching selection is
        // cleared.
        if (string.Equals(WelvalixComponentSelectionStore.Instance.Get(instrumentId), componentUid, System.StringComparison.OrdinalIgnoreCase))
            WelvalixComponentSelectionStore.Instance.Set(instrumentId, null);

        PersistAndRepublish(instrumentId, plan, sourcePath);
    }

    /// <summary>
    /// Assign or clear one component's bus domain (T36809). Null/empty clears. Persists into the plan file,
    /// re-publishes.
    /// </summary>
    public void SetComponentDomain(string instrumentId, string componentUid, string? domainUid)
    {
        var (plan, sourcePath) = WelvalixPlanStore.Instance.Get(instrumentId);
        var comp = plan?.Components.FirstOrDefault(c => c.Uid == componentUid);
        if (plan is null || comp is null) return;
        // An empty string is stored as null, so "cleared" has one form in the plan.
        comp.CommonDomain = string.IsNullOrEmpty(domainUid) ? null : domainUid;
        PersistAndRepublish(instrumentId, plan, sourcePath);
    }

    /// <summary>
    /// T39311 re-learn: forget one pin's reference, back to Unknown. The next press learns it.
    /// </summary>
    public void ClearGolden(string instrumentId, string pinUid)
    {
        var (plan, sourcePath) = WelvalixPlanStore.Instance.Get(instrumentId);
        var pin = plan?.Pins.FirstOrDefault(p => p.Uid == pinUid);
        // A missing pin or missing plan both end here; finding a pin means the plan was non-null.
        if (pin is null) return;
        // The reference, status and the last comparison values are reset together, so no stale
        // match value stays with a pin whose reference is gone.
        pin.GoldenSignature = null;
        pin.Status = WelvalixPlanPinStatus.Untested;
        pin.LastMatchValue = null;
        pin.LastDutSignature = null;
        PersistAndRepublish(instrumentId, plan!, sourcePath);
    }

    /// <summary>
    /// T39311 re-learn for a whole component: clear every pin's reference so a re-inspect can re-learn it.
    /// </summary>
    public void ClearGoldenForComponent(string instrumentId, string componentUid)
    {
        var (plan, sourcePath) = WelvalixPlanStore.Instance.Get(instrumentId);
        if (plan is null) return;
        var pins = plan.Pins.Where(p => p.ComponentUid == componentUid).ToList();
        // A component with no pins, or an unknown uid, causes no save.
        if (pins.Count == 0) return;
        foreach (var pin in pins)
        {
            pin.GoldenSignature = null;
            pin.Status = WelvalixPlanPinStatus.Untested;
            pin.LastMatchValue = null;
            pin.LastDutSignature = null;
        }
        PersistAndRepublish(instrumentId, plan, sourcePath);
    }

    /// <summary>
    /// T40449: flip a pin's NoTest flag. Returns the new value; false when the pin is gone.
    /// </summary>
    public bool ToggleNoTest(string instrumentId, string pinUid)
    {
        var (plan, sourcePath) = WelvalixPlanStore.Instance.Get(instrumentId);
        var pin = plan?.Pins.FirstOrDefault(p => p.Uid == pinUid);
        if (pin is null) return false;
        // Flips the flag in place and returns the value after the flip; a missing pin also returns
        // false.
        pin.NoTest = !pin.NoTest;
        PersistAndRepublish(instrumentId, plan!, sourcePath);
        return pin.NoTest;
    }

    /// <summary>
    /// T47944 short detection: mark shorted pins against a threshold in ohms.
    /// Persists + republishes. Returns the scan result; default when there is no plan.
    /// </summary>
    public WelvalixShortScanResult ScanForShorts(string instrumentId, double thresholdOhms)
    {
        var (plan, sourcePath) = WelvalixPlanStore.Instance.Get(instrumentId);
        if (plan is null) return default;
        // MarkShorts changes the pins in the plan itself; the plan is then saved and published
        // whatever the result holds.
        var result = WelvalixShortScan.MarkShorts(plan, thresholdOhms);
        PersistAndRepublish(instrumentId, plan, sourcePath);
        return result;
    }

    /// <summary>
    /// T40437 Sort: reorder pin numbers by position in strips across the image.
    /// No-op when there are no pins. Persists and republishes.
    /// </summary>
    public void SortSequence(string instrumentId, double imageWidth, double imageHeight,
        double stripFraction, WelvalixSequencePrimaryDirection direction, bool secondaryDescending = false)
    {
        var (plan, sourcePath) = WelvalixPlanStore.Instance.Get(instrumentId);
        if (plan is null || plan.Pins.Count == 0) return;
        // Sorted without a bus priority (T50684).
        WelvalixPinSequenceSort.SortInPlace(plan, imageWidth, imageHeight, stripFraction, direction, secondaryDescending, WelvalixSequencePriority.Component);
        PersistAndRepublish(instrumentId, plan, sourcePath);
    }

    /// <summary>
    /// T40433: persist one dragged pin's new image-pixel position.
    /// No-op when the pin is gone. Persists and republishes.
    /// </summary>
    public void MovePin(string instrumentId, string pinUid, double newImgPxX, double newImgPxY)
    {
        var (plan, sourcePath) = WelvalixPlanStore.Instance.Get(instrumentId);
        if (plan is null)
            return;
        var pin = plan.Pins.FirstOrDefault(p => p.Uid == pinUid);
        if (pin is null)
            return;
        pin.PixelX = newImgPxX;
        pin.PixelY = newImgPxY;
        // T47943: a dragged pin drops the camera saved for its old position.
        pin.Zoom = 0;
        pin.ViewCentreX = pin.ViewCentreY = 0;
        PersistAndRepublish(instrumentId, plan, sourcePath);
    }

    /// <summary>Broadcast the move-a-pin mode state (header button enabled/active).</summary>
    public void SetMovePinMode(string instrumentId, bool active)
    {
        // Only raises the event; no plan is read or saved.
        MovePinModeChanged?.Invoke(instrumentId, active);
    }

    /// <summary>
    /// Header Save View to Component: set the saved view of the given component
    /// to the live camera. NO-OP with guidance when nothing is selected or there
    /// is no plan. Persists without republishing.
    /// </summary>
    public void SaveComponentView(string instrumentId, string componentUid, System.Action<WelvalixPlanComponent> applyView)
    {
        var (plan, sourcePath) = WelvalixPlanStore.Instance.Get(instrumentId);
        // A missing plan and an unknown component are treated alike and both get the same notice.
        var comp = plan is not null ? plan.Components.FirstOrDefault(c => c.Uid == componentUid) : null;
        if (plan is null || comp is null)
        {
            WELVALIX.Core.UI.NotificationService.Instance.Post(WELVALIX.Core.UI.NotificationSeverity.Info, "Save View", "No component selected. Click a part on the PCB, then Save View to Component.", null);
            return;
        }
        // The callback writes the live camera into the component before the save.
        applyView(comp);
        // The store's Set is not called, so store subscribers get no change notice from this edit.
        PersistOnly(instrumentId, plan, sourcePath);
    }

    // -----------------------------------------------------------------
    // Images: add / remove / set-active. Same edit pipeline.
    // -----------------------------------------------------------------

    /// <summary>
    /// Add an artwork image to the plan: copy the source into the evidence pack
    /// (so the plan and its image live and move together), append an image record,
    /// and make it active. Returns the new image id, or null when no path is given.
    /// </summary>
    public string? AddImage(string instrumentId, string sourceFilePath)
    {
        // Null or empty paths return null without touching the plan.
        if (string.IsNullOrEmpty(sourceFilePath))
            return null;

        var (plan, sourcePath) = WelvalixPlanStore.Instance.Get(instrumentId);
        if (plan is null)
        {
            // Without a loaded plan a new empty plan is started with no source path; it is
            // published to the store but not written to disk.
            plan = new WelvalixPlanFile();
            sourcePath = "";
        }

        // Stage into the evidence pack's images\ folder so the plan file and the
        // artwork travel as one unit. When the plan has not been saved yet there
        // is no pack path to stage to; keep the given path as-is for now.
        string storedRef;
        if (!string.IsNullOrEmpty(sourcePath))
        {
            // The images folder sits beside the plan file, and only the file name is kept as the
            // reference, so "board.png" copied there is stored as "board.png".
            var evidenceFolder = Path.GetDirectoryName(sourcePath) ?? "";
            var fileName = Path.GetFileName(sourceFilePath);
            var folder = Path.Combine(evidenceFolder, "images");
            try
            {
                Directory.CreateDirectory(folder);
                var dest = Path.Combine(folder, fileName);
                // When the chosen file already is the destination (full paths equal, ignoring
                // case), the copy is skipped so a file is never copied onto itself.
                if (!string.Equals(Path.GetFullPath(sourceFilePath), Path.GetFullPath(dest),
                        System.StringComparison.OrdinalIgnoreCase))
                    File.Copy(sourceFilePath, dest, overwrite: true);
                storedRef = fileName;
            }
            catch
            {
                // Any failure to create the folder or copy falls back to referencing the original
                // path as given.
                storedRef = sourceFilePath;
            }
        }
        else
        {
            storedRef = sourceFilePath;
        }

        // Re-adding the same file makes it active rather than duplicating it.
        var existing = WelvalixPlanImageOps.FindByPath(plan.Images, storedRef);
        // A match on the stored reference reuses that image's id; otherwise a new id is made from
        // the existing ones.
        var id = existing?.Id ?? NextImageId(plan);
        if (existing is null)
            plan.Images.Add(new WelvalixPlanImage { Id = id, Path = storedRef });
        // Both a new and a re-added image become the active one.
        plan.ActiveImageId = id;

        PersistAndRepublish(instrumentId, plan, sourcePath);

        return id;
    }

    /// <summary>
    /// Remove an image through WelvalixPlanImageOps. No-op if the image is not found.
    /// </summary>
    public void RemoveImage(string instrumentId, string imageId)
    {
        var (plan, sourcePath) = WelvalixPlanStore.Instance.Get(instrumentId);
        if (plan is null)
            return;

        // Remove reports whether anything changed; false returns before any save or publish.
        if (!WelvalixPlanImageOps.Remove(plan, imageId))
            return;

        PersistAndRepublish(instrumentId, plan, sourcePath);
    }

    /// <summary>Make an image the active backdrop. No-op if not found or already active.</summary>
    public void SetActiveImage(string instrumentId, string imageId)
    {
        var (plan, sourcePath) = WelvalixPlanStore.Instance.Get(instrumentId);
        if (plan is null)
            return;

        if (!plan.Images.Any(i => i.Id == imageId))
            return;
        // Re-selecting the active image returns early, so it causes no save and no store notice.
        if (plan.ActiveImageId == imageId)
            return;
        plan.ActiveImageId = imageId;

        PersistAndRepublish(instrumentId, plan, sourcePath);
    }

    private static string NextImageId(WelvalixPlanFile plan)
    {
        var max = 0;
        foreach (var image in plan.Images)
        {
            // Only the digits of each id count, so "IMG07" gives 7 and an id without digits gives
            // an empty string that fails to parse and is skipped.
            char[] digits = image.Id.Where(char.IsDigit).ToArray();
            string numeric = new(digits);
            if (int.TryParse(numeric, out var n) && n > max)
                max = n;
        }
        // The next id is one past the highest number, padded to two digits: with IMG01 and IMG07
        // it is IMG08, with no images IMG01, and past 99 it grows to IMG100.
        return $"IMG{max + 1:D2}";
    }

    // Save without republishing.
    private static void PersistOnly(string instrumentId, WelvalixPlanFile plan, string? sourcePath)
    {
        // No source path means nothing to write; with no store publish either, the edit stays only
        // in the plan object.
        if (string.IsNullOrEmpty(sourcePath)) return;
        try { WelvalixDocumentSaver.Save(instrumentId, plan, sourcePath); }
        catch (System.Exception ex)
        {
            System.Console.WriteLine($"[WELVALIX-UUT] SAVE FAILED — evidence not on disk ({sourcePath}): {ex.Message}");
        }
    }

    private static void PersistAndRepublish(string instrumentId, WelvalixPlanFile plan, string? sourcePath)
    {
        // Saving is skipped for a plan with no source path, but the publish below still runs.
        if (!string.IsNullOrEmpty(sourcePath))
        {
            try { WelvalixDocumentSaver.Save(instrumentId, plan, sourcePath); }
            catch (System.Exception ex)
            {
                // Save errors are caught and logged so the publish below always happens, even when
                // the disk copy is behind.
                System.Console.WriteLine($"[WELVALIX-UUT] SAVE FAILED — evidence not on disk ({sourcePath}): {ex.Message}");
            }
        }
        // Publishing to the store is what tells the rest of the app about the edit.
        WelvalixPlanStore.Instance.Set(instrumentId, plan, sourcePath);
    }

    private static void AppendPin(WelvalixPlanFile plan, string componentUid, int pinNumber,
        double x, double y, string imageRef)
    {
        // The name is looked up on every call, and a missing component gives an empty name, so the
        // label reads ", Pin 5".
        var componentName = plan.Components.FirstOrDefault(c => c.Uid == componentUid)?.Name ?? "";
        // Built the same way as an anchor pin in OnWizardAnchorPlaced, so placed and interpolated
        // pins differ only in where their position came from.
        plan.Pins.Add(new WelvalixPlanPin
        {
            Uid = WelvalixUid.New(),
            ComponentUid = componentUid,
            PinNumber = pinNumber,
            Label = $"{componentName}, Pin {pinNumber}",
            ImageRef = imageRef,
            PixelX = x,
            PixelY = y,
            Status = WelvalixPlanPinStatus.Untested
        });
    }
}
