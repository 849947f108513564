/*
 * Connects one instrument's lineup runner to the shared per-instrument stores. Operator actions
 * read the plan, pin selection, open document and thresholds from those stores, then start,
 * retarget or stop the runner. The runner's events write the cursor and common-halt state back and
 * raise Changed for a repaint. Each pin result becomes a flash and sound, an optional reference
 * amend, a good/bad record in the open document, a save to disk and a republish of the plan. An
 * amend is held as a pending tuple and re-arms the previous test mode when its run ends. Any other
 * start, a Stop or a selection move abandons it.
 */
using WELVALIX.Core;
using WELVALIX.App.Audio;
using WELVALIX.Instrument.Models;
using WELVALIX.Instrument.Protocol;
using WELVALIX.Instrument.TestPlan;
using System;
using System.Linq;

namespace WELVALIX.App.Views.Welvalix
{
    /// <summary>
    /// Bridges a Test-menu lineup run to the instrument pane: owns one
    /// WelvalixAutoRunner, applies its pin results onto the active WelvalixPlanFile,
    /// broadcasts the cursor for the pane to follow, and repaints.
    /// One per instrument surface.
    /// </summary>
    public sealed class WelvalixAutoTestCoordinator
    {
        private readonly string _instrumentId;
        private readonly WelvalixAutoRunner _runner;
        public event Action? Changed;
        public event Action<string>? CommonHalt;

        // Amend: the pending run's operator note and evidence-history
        // signature, held until the single-pin capture's PinUpdated.
        // One amend at a time; Stop / run switch / document swap /
        // selection move all abandon it.
        private (string PinUid, string Note, WelvalixPlanSignature? OldGolden,
            WelvalixUutFile Document)? _pendingAmend;

        public string? AmendPinUid => _pendingAmend?.PinUid;

        // RESTORE after an amend run ends: the run ending was
        // never an operator Stop — re-arm the lineup that was running.
        private bool _amendRearm;

        /// <summary>
        /// True only while the runner's own cursor move is written to the selection store. If that
        /// store notifies synchronously, OnPinSelectionChanged sees the flag and does not treat the
        /// write as an operator pick.
        /// </summary>
        private bool _drivingCursor;
        /// <summary>
        /// Called afresh at every start and toggle. Settings changed between runs therefore apply
        /// to the next run without rebuilding the coordinator.
        /// </summary>
        private readonly Func<(int waitMs, double minContrast, int window,
                double haltMs, double stableFraction, bool huntSetting,
                double gainFraction, bool retestNoHit, double ratio2x,
                double ratio2xAuto, int maxAttempts)>
            _thresholds;

        public WelvalixAutoTestCoordinator(
            string instrumentId,
            Func<(int waitMs, double minContrast, int window,
                double haltMs, double stableFraction, bool huntSetting,
                double gainFraction, bool retestNoHit, double ratio2x,
                double ratio2xAuto, int maxAttempts)> thresholds,
            Action<WELVALIX.Instrument.Models.WelvalixTestFrequency>? setFrequency = null)
        {
            _instrumentId = instrumentId;
            _thresholds = thresholds;
            _runner = new WelvalixAutoRunner(setFrequency);
            _runner.PinUpdated += OnPinUpdated;
            // An amend run that ends re-arms the operator's lineup; a
            // finished capture or test run chimes.
            _runner.RunComplete += () =>
            {
                // The flag is read and cleared before anything else, so an amend run's end re-arms
                // once and does not also chime. Manual modes never chime here.
                if (_amendRearm)
                {
                    _amendRearm = false;
                    RestoreOperatorArm();
                }
                else if (_runner.Mode == WelvalixAutoMode.Capture ||
                         _runner.Mode == WelvalixAutoMode.Test)
                    WelvalixSoundPlayer.Instance.Play(WelvalixSound.CaptureComplete);
                Changed?.Invoke();
            };
            _runner.CursorChanged += pinUid =>
            {
                // The try/finally guarantees the flag drops even if a selection listener throws; a
                // stuck true would make every later operator pick ignored.
                _drivingCursor = true;
                try { WelvalixPinSelectionStore.Instance.Set(_instrumentId, pinUid); }
                finally { _drivingCursor = false; }
                Changed?.Invoke();
            };
            // The runner reached a common halt: latch it, name the pin,
            // and wait for the operator's acknowledgement.
            _runner.CommonReached += pinUid =>
            {
                // The halt is latched in the shared store so other views can show it;
                // AcknowledgeCommon, Stop or a single-pin start clear it.
                WelvalixCommonHaltStore.Instance.SetHalted(_instrumentId, pinUid);
                CommonHalt?.Invoke(pinUid);
                Changed?.Invoke();
            };
        }

        public WelvalixAutoMode Mode => _runner.Mode;
        public string CursorPinUid => _runner.CursorPinUid;
        public string? PendingCommonPinUid => _runner.PendingCommonPinUid;

        /// <summary>Operator acknowledged the common halt: clear it and let the run go on.</summary>
        public void AcknowledgeCommon()
        {
            WelvalixCommonHaltStore.Instance.SetHalted(_instrumentId, null);
            _runner.AcknowledgeCommon();
            Changed?.Invoke();
        }

        public void StartCapture() => Start(WelvalixAutoMode.Capture);

        public void StartTest() => Start(WelvalixAutoMode.Test);

        /// <summary>Auto FREQ hunt engaged for this instrument; honored only
        /// while the hunt setting is on.</summary>
        public void SetAutoFreqEngaged(bool engaged)
        {
            // The hunt setting is re-read on every call, so engaging has no effect while the
            // setting is off.
            bool huntSetting = _thresholds().huntSetting;
            _runner.SetHuntEnabled(engaged && huntSetting);
        }

        /// <summary>Untested-only mode: the next run stops at the first pin
        /// without a golden.</summary>
        public void SetNextUntestedOnly(bool on) => _runner.SetNextUntestedOnly(on);

        /// <summary>
        /// Start a single-pin Test on the selected pin.
        /// </summary>
        public void StartManualTest()
        {
            // Any pending amend is dropped first, even when the guards below then return without
            // starting anything.
            AbandonPendingAmend();
            WelvalixPlanFile? plan = WelvalixPlanStore.Instance.Get(_instrumentId).Plan;
            if (plan == null) return;
            string? pin = WelvalixPinSelectionStore.Instance.Get(_instrumentId);
            if (string.IsNullOrEmpty(pin)) return;
            var th = _thresholds();
            _runner.StartManualTest(plan, pin,
                th.waitMs, th.minContrast, th.retestNoHit);
            WelvalixCommonHaltStore.Instance.SetHalted(_instrumentId, null);
            Changed?.Invoke();
        }

        /// <summary>
        /// Re-hunt one pin WITHOUT an automatic verdict — single pin.
        /// </summary>
        public void StartManualCapture()
        {
            AbandonPendingAmend();
            WelvalixPlanFile? plan = WelvalixPlanStore.Instance.Get(_instrumentId).Plan;
            if (plan == null) return;
            string? pin = WelvalixPinSelectionStore.Instance.Get(_instrumentId);
            if (string.IsNullOrEmpty(pin)) return;
            var th = _thresholds();
            // Unlike the manual test, a manual capture passes the hunt flag and the gain fraction
            // from the thresholds.
            _runner.StartManualCapture(plan, pin,
                th.waitMs, th.minContrast, HuntActive(th.huntSetting), th.gainFraction);
            WelvalixCommonHaltStore.Instance.SetHalted(_instrumentId, null);
            Changed?.Invoke();
        }

        /// <summary>
        /// Drop any amend that can no longer be honored — the run
        /// started for something else, the operator hit Stop, or the
        /// selection moved. Clears the armed flag.
        /// </summary>
        private void AbandonPendingAmend()
        {
            // The three are reset together so the armed indicator in the shared store never
            // outlasts the pending amend.
            _pendingAmend = null;
            _amendRearm = false;
            WelvalixAmendArmedStore.Instance.SetArmed(_instrumentId, null);
        }

        private void RestoreOperatorArm()
        {
            // Only an AutoTest or ManualTest workspace is re-armed; any other workspace mode
            // leaves the instrument idle after the amend.
            WelvalixWorkspaceMode wm = WelvalixWorkspaceModeStore.Instance.Get(_instrumentId);
            if (wm == WelvalixWorkspaceMode.AutoTest)
                Start(WelvalixAutoMode.Test);
            else if (wm == WelvalixWorkspaceMode.ManualTest)
                StartManualTest();
        }

        /// <summary>
        /// Own an amend capture as a watchable, operator-stoppable
        /// single-pin run.
        /// </summary>
        /// <param name="pinUid">Amend target grid key.</param>
        /// <param name="note">Operator note, logged and credited on
        /// capture success.</param>
        public void StartAmendGolden(string pinUid, string note)
        {
            // The amend needs an open document, a plan and the pin in that plan; if any is
            // missing, nothing changes, including an amend already pending.
            WelvalixUutFile? uutFile = WelvalixUutStore.Instance.Get(_instrumentId).Uut;
            if (uutFile is null) return;   // the amend entry requires a document
            WelvalixPlanFile? plan = WelvalixPlanStore.Instance.Get(_instrumentId).Plan;
            WelvalixPlanPin? pin = plan?.Pins.Find(p => p.Uid == pinUid);
            if (plan == null || pin == null) return;
            var th0 = _thresholds();
            // Stash the amend before StartManualCapture: the runner may
            // dispatch synchronously, and the PinUpdated handler needs
            // the note + evidence history.
            _pendingAmend = (pinUid, note, pin.GoldenSignature, uutFile);
            // Stop clears this flag through AbandonPendingAmend, so only a run that ends by itself
            // re-arms the lineup.
            _amendRearm = true;   // run end != operator Stop: retest resumes
            _runner.StartManualCapture(plan, pinUid,
                th0.waitMs, th0.minContrast, HuntActive(th0.huntSetting), th0.gainFraction);
            WelvalixCommonHaltStore.Instance.SetHalted(_instrumentId, null);
            WelvalixAmendArmedStore.Instance.SetArmed(_instrumentId, pinUid);
            Changed?.Invoke();
        }

        public void Stop()
        {
            AbandonPendingAmend();
            WelvalixCommonHaltStore.Instance.SetHalted(_instrumentId, null);
            _runner.Stop();
            Changed?.Invoke();
        }

        /// <summary>One-click Test toggle.</summary>
        public void Toggle(WelvalixAutoMode mode)
        {
            // Asking for the running mode stops it. Asking for another mode restarts in that mode,
            // e.g. Toggle(Test) during a Capture run starts a Test run.
            if (_runner.Mode == mode) { Stop(); return; }
            Start(mode);
        }

        private void Start(WelvalixAutoMode mode)
        {
            AbandonPendingAmend();
            // Without a loaded plan, nothing starts, though a pending amend has already been
            // dropped.
            var (plan, _) = WelvalixPlanStore.Instance.Get(_instrumentId);
            if (plan == null) return;
            var th = _thresholds();
            string? pin = WelvalixPinSelectionStore.Instance.Get(_instrumentId);
            var uutFile = WelvalixUutStore.Instance.Get(_instrumentId).Uut;
            // An empty selection is passed as null, and the document's orphaned pin list is passed
            // as null when no document is open.
            _runner.Start(mode, plan, th.waitMs, th.minContrast,
                string.IsNullOrEmpty(pin) ? null : pin,
                uutFile?.OrphanedPinUids,
                th.window, th.haltMs, th.stableFraction,
                HuntActive(th.huntSetting), th.gainFraction,
                th.retestNoHit, th.ratio2x, th.ratio2xAuto, th.maxAttempts);
            Changed?.Invoke();
        }

        /// <summary>
        /// The operator picked a pin. Cursor moves driven by the runner
        /// itself (_drivingCursor) are ignored.
        /// </summary>
        public void OnPinSelectionChanged()
        {
            // Ignored when idle, during runner-driven cursor writes, on an empty selection, or
            // when the pick equals the cursor ignoring case.
            if (_runner.Mode == WelvalixAutoMode.Off) return;
            if (_drivingCursor) return;
            string? pin = WelvalixPinSelectionStore.Instance.Get(_instrumentId);
            if (string.IsNullOrEmpty(pin)) return;
            if (string.Equals(pin, _runner.CursorPinUid, StringComparison.OrdinalIgnoreCase)) return;
            // Manual re-target: a different pin was picked during the
            // single-pin run — re-target to it.
            if (_runner.Mode == WelvalixAutoMode.ManualTest)
            {
                // A single-pin test follows the new pick instead of stopping.
                _runner.RetargetManual(pin);
                Changed?.Invoke();
                return;
            }
            // Clicking a different pin during an amend capture
            // cancels the amend instead of silently re-targeting the
            // single-pin run.
            if (_runner.Mode == WelvalixAutoMode.ManualCapture)
            {
                Console.WriteLine($"[WELVALIX-UUT] §20i single-pin capture cancelled: selection moved " +
                    $"off the armed pin {_runner.CursorPinUid} -> {pin}");
                // The flag is saved before AbandonPendingAmend clears it, so a cancelled amend
                // still re-arms the lineup it interrupted.
                bool rearm = _amendRearm;   // cancel is a Stop for AMEND
                AbandonPendingAmend();
                _runner.Stop();
                if (rearm) RestoreOperatorArm();
                Changed?.Invoke();
                return;
            }
            // Mid-lineup click: the lineup jumps to the picked pin.
            _runner.JumpToPin(pin);
            Changed?.Invoke();
        }

        /// <summary>
        /// A component was selected during a capture or test lineup:
        /// re-point the lineup at that component's first non-bypass pin,
        /// unless the cursor is already on it.
        /// </summary>
        public void OnComponentSelectionChanged()
        {
            if (_runner.Mode != WelvalixAutoMode.Capture && _runner.Mode != WelvalixAutoMode.Test) return;
            string? compUid = WelvalixComponentSelectionStore.Instance.Get(_instrumentId);
            if (string.IsNullOrEmpty(compUid)) return;
            WelvalixPlanFile? plan = WelvalixPlanStore.Instance.Get(_instrumentId).Plan;
            if (plan == null) return;
            // Already on the lineup's current pin → nothing to retarget.
            if (string.Equals(plan.Pins.FirstOrDefault(p => p.Uid == _runner.CursorPinUid)?.ComponentUid, compUid,
                              StringComparison.OrdinalIgnoreCase))
                return;
            // Takes the component's first pin in plan order whose kind is not Common; a component
            // with only common pins leaves the lineup where it is.
            WelvalixPlanPin? pin = plan.Pins.FirstOrDefault(p => p.ComponentUid == compUid && p.Kind != WelvalixPlanPinKind.Common);
            if (pin == null) return;

            // The selection is written before the jump. Otherwise OnMeasurement would see the old
            // selection differ from the cursor on the next frame and jump back to it.
            WelvalixPinSelectionStore.Instance.Set(_instrumentId, pin.Uid);    // TEST targets this pin
            _runner.JumpToPin(pin.Uid);
            Changed?.Invoke();
        }

        /// <summary>
        /// Step back to an earlier pin of the lineup; the runner owns the
        /// lineup logic, a repaint follows.
        /// </summary>
        public void StepBack()
        {
            _runner.StepBack();
            Changed?.Invoke();
        }

        /// <summary>Does this instrument's SET FREQUENCY auto-hunt
        /// apply to the run about to start?</summary>
        private bool HuntActive(bool huntSetting)
            => huntSetting && WelvalixAutoFreqEngagedStore.Instance.Get(_instrumentId);

        /// <summary>
        /// A measurement frame arrived for this instrument. The runner's
        /// cursor follows the selected pin, then the frame is handed on.
        /// </summary>
        public void OnMeasurement(SignatureCapture cap)
        {
            // Frames arriving while no run is active are dropped, not buffered.
            if (_runner.Mode == WelvalixAutoMode.Off) return;

            // The operator's selection wins. If it differs from the cursor, the runner jumps
            // first, so the frame is judged against the selected pin.
            string? pin = WelvalixPinSelectionStore.Instance.Get(_instrumentId);
            if (!string.IsNullOrEmpty(pin) &&
                !string.Equals(pin, _runner.CursorPinUid, StringComparison.OrdinalIgnoreCase))
                _runner.JumpToPin(pin);

            // The activity text is matched against the enum names; a null or unrecognised value
            // counts as Varying (unsettled) rather than failing the frame.
            WelvalixActivity activity =
                Enum.TryParse(cap.Activity, out WelvalixActivity parsed) ? parsed : WelvalixActivity.Varying;
            _runner.OnFrame(activity, cap.StableCount, cap);
        }

        /// <summary>
        /// The runner updated a pin of the loaded plan: flash and sound,
        /// apply a pending amend, record the verdict in the open document,
        /// then save and publish the plan.
        /// </summary>
        private void OnPinUpdated(string pinUid)
        {
            // Without a loaded plan, the update is dropped entirely: no sound, record, save or
            // repaint.
            var (plan, path) = WelvalixPlanStore.Instance.Get(_instrumentId);
            if (plan == null) return;
            if (_runner.Mode is WelvalixAutoMode.Capture or WelvalixAutoMode.Test
                                 or WelvalixAutoMode.ManualTest
                                 or WelvalixAutoMode.ManualCapture)
                WelvalixCaptureFlash.Instance.Flash(_instrumentId);
            if (_runner.Mode is WelvalixAutoMode.Capture or WelvalixAutoMode.ManualCapture)
                WelvalixSoundPlayer.Instance.Play(WelvalixSound.CaptureSignature);
            else if (_runner.Mode is WelvalixAutoMode.Test or WelvalixAutoMode.ManualTest)
            {
                // Only a Good or Bad status sounds; any other status after a test stays silent.
                WelvalixPlanPin? judged = plan.Pins.Find(p => p.Uid == pinUid);
                if (judged != null && judged.Status == WelvalixPlanPinStatus.Good)
                    WelvalixSoundPlayer.Instance.Play(WelvalixSound.TestGood);
                else if (judged != null && judged.Status == WelvalixPlanPinStatus.Bad)
                    WelvalixSoundPlayer.Instance.Play(WelvalixSound.TestBad);
            }

            WelvalixUutFile? uutFile = WelvalixUutStore.Instance.Get(_instrumentId).Uut;
            if (uutFile != null)
            {
                WelvalixPlanPin? pin = plan.Pins.Find(p => p.Uid == pinUid);
                // An amend is applied only when the updated pin is the armed one and the runner is
                // still in AmendGolden mode.
                if (_pendingAmend is { } amend && amend.PinUid == pinUid &&
                    _runner.Mode == WelvalixAutoMode.ManualCapture)
                {
                    // The document captured at arm time must be the very same object as the open
                    // one. After a swap, the amend is dropped and nothing is credited to either
                    // document.
                    if (!ReferenceEquals(amend.Document, uutFile))
                    {
                        Console.WriteLine("[WELVALIX-UUT] §20i amend dropped: the open document changed while the re-capture was armed");
                        _pendingAmend = null;
                        WelvalixAmendArmedStore.Instance.SetArmed(_instrumentId, null);
                    }
                    else
                    {
                        if (pin != null)
                        {
                            // A pin that had no reference before the amend adds nothing to
                            // History.
                            if (amend.OldGolden != null)
                                pin.History.Add(amend.OldGolden);
                            // Both values are cleared. If the pin still reports Good or Bad below,
                            // its test record carries a match of 0.0 and no DUT signature.
                            pin.LastMatchValue = null;
                            pin.LastDutSignature = null;
                        }
                        // The timestamp is UTC in round-trip ISO 8601 form, and the operator is
                        // the current OS account name.
                        WelvalixUutLifecycle.RecordGoldenAmend(uutFile, pinUid, amend.Note,
                            DateTime.UtcNow.ToString("o"), Environment.UserName);
                        _pendingAmend = null;
                        WelvalixAmendArmedStore.Instance.SetArmed(_instrumentId, null);
                    }
                }

                // Recorded for every mode, not just tests, whenever the pin's status is Good or
                // Bad; any other status leaves the document untouched.
                if (pin != null &&
                    pin.Status is WelvalixPlanPinStatus.Good or WelvalixPlanPinStatus.Bad)
                {
                    WelvalixUutLifecycle.RecordTest(uutFile, pinUid,
                        pin.Status == WelvalixPlanPinStatus.Good ? "good" : "bad",
                        pin.LastMatchValue ?? 0.0,
                        pin.LastDutSignature,
                        DateTime.UtcNow.ToString("o"), Environment.UserName);
                }
            }

            // A plan without a path is never saved. A failed save is only logged, so the republish
            // and repaint below still run with the evidence held in memory.
            if (!string.IsNullOrEmpty(path))
            {
                try { WelvalixDocumentSaver.Save(_instrumentId, plan, path); }
                catch (Exception ex)
                {
                    Console.WriteLine($"[WELVALIX-UUT] SAVE FAILED — evidence not yet on disk " +
                        $"({path}): {ex.Message}");
                }
            }

            // Republishing the same plan object lets store subscribers, such as the failing-test
            // tree, re-scan after the change.
            WelvalixPlanStore.Instance.Set(_instrumentId, plan, path);
            Changed?.Invoke();
        }
    }
}
