/*
 * Hosts the test-point editing view for one instrument and connects it to the shared plan store,
 * the plan editor and the domain MRU. Handlers are created when the control enters the visual tree
 * and removed when it leaves. View events such as create, cancel, shape pick, and image select,
 * add or delete go to the editor keyed by this instrument id. Store and editor events come back
 * filtered by that id and are posted to the UI thread, where they refresh the domain picker, the
 * image list and the create state. A manual domain pick is recorded in the MRU before the picker
 * is rebuilt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using WELVALIX.Instrument.TestPlan;
using Avalonia.Threading;

namespace WELVALIX.App.Views.Welvalix;

/// <summary>
/// Owner for the EditTestpoints pill (see WelvalixEditTestpointsView for content).
/// </summary>
public class WelvalixEditTestpointsPill : UserControl
{
    /// <summary>
    /// Key for every store, editor and MRU call; incoming event ids are compared to it
    /// case-insensitively.
    /// </summary>
    private readonly string _instrumentId;
    private readonly WelvalixEditTestpointsView _inner;

    // Captured delegates for unsubscribe.
    private Action<string>?                   _onPlanChanged;
    private Action<WelvalixCreateComponentRequest>? _onCreateRequested;
    private Action?                            _onCreateCancelled;
    private Action<string>?                    _onCreateCompleted;
    private Action<string, WelvalixCreateComponentRequest>? _onWizardStart;
    private Action<string>?                    _onWizardCancel;
    private Action<string>?                    _onImageSelected;
    private Action?                            _onAddImageRequested;
    private Action<string>?                    _onDeleteImageRequested;
    private Action?                            _onShapeSelected;
    private Action<string>?                    _onDomainSelected;

    public WelvalixEditTestpointsPill(string instrumentId)
    {
        _instrumentId = instrumentId;
        _inner = new WelvalixEditTestpointsView();
        Content = _inner;

        // Pairing subscribe with attach and unsubscribe with detach stops the singletons' events
        // from holding this control while it is off-screen. Unsubscribe nulls every field, so a
        // later re-attach subscribes again.
        AttachedToVisualTree  += (_, _) => Subscribe();
        DetachedFromVisualTree += (_, _) => Unsubscribe();
    }

    private void Subscribe()
    {
        // _onCreateRequested doubles as the subscribed flag, so a repeated attach cannot register
        // every handler twice.
        if (_onCreateRequested != null) return; // already subscribed

        _onPlanChanged = id =>
        {
            // Changed is raised for any instrument, so other ids are ignored. The refresh is
            // posted so the view is only touched on the UI thread, whichever thread raised the
            // event.
            if (!string.Equals(id, _instrumentId, StringComparison.OrdinalIgnoreCase)) return;
            Dispatcher.UIThread.Post(() =>
            {
                RefreshDomainPicker();
                PopulateImages();
            });
        };
        WelvalixPlanStore.Instance.Changed += _onPlanChanged;

        // Forwarded without a thread hop; the outcome comes back through CreateCompleted and the
        // wizard events below.
        _onCreateRequested = req => WelvalixPlanEditor.Instance.StartCreate(_instrumentId, req);
        _inner.CreateRequested += _onCreateRequested;

        _onCreateCancelled = () => WelvalixPlanEditor.Instance.CancelAutoRepeat(_instrumentId);
        _inner.CreateCancelled += _onCreateCancelled;

        _onCreateCompleted = id =>
        {
            if (!string.Equals(id, _instrumentId, StringComparison.OrdinalIgnoreCase)) return;
            Dispatcher.UIThread.Post(() =>
            {
                // On completion, create mode turns off and the name field is cleared for the next
                // component.
                _inner.SetCreateActive(false);
                _inner.ClearNameAfterCreate();
            });
        };
        WelvalixPlanEditor.Instance.CreateCompleted += _onCreateCompleted;

        _onWizardStart = (id, _) =>
        {
            if (!string.Equals(id, _instrumentId, StringComparison.OrdinalIgnoreCase)) return;
            Dispatcher.UIThread.Post(() =>
            {
                // Wizard start and wizard cancel both rebuild the picker, so it shows the plan and
                // MRU as they are at that moment.
                _inner.SetCreateActive(true);
                RefreshDomainPicker();
            });
        };
        WelvalixPlanEditor.Instance.WizardStartRequested += _onWizardStart;

        _onWizardCancel = id =>
        {
            if (!string.Equals(id, _instrumentId, StringComparison.OrdinalIgnoreCase)) return;
            Dispatcher.UIThread.Post(() =>
            {
                _inner.SetCreateActive(false);
                RefreshDomainPicker();
            });
        };
        WelvalixPlanEditor.Instance.WizardCancelRequested += _onWizardCancel;

        _onDomainSelected = domainUid =>
        {
            // Persist a manual domain pick into this instrument's MRU (record-on-select).
            WelvalixCommonDomainMru.Instance.Touch(_instrumentId, domainUid);
            Dispatcher.UIThread.Post(RefreshDomainPicker);
        };
        _inner.DomainSelected += _onDomainSelected;

        _onImageSelected = imageId =>
            WelvalixPlanEditor.Instance.SetActiveImage(_instrumentId, imageId);
        _inner.ImageSelected += _onImageSelected;

        // The task is discarded so the view event returns at once while the file dialog stays
        // open.
        _onAddImageRequested = () => _ = AddImageAsync();
        _inner.AddImageRequested += _onAddImageRequested;

        _onDeleteImageRequested = imageId =>
            WelvalixPlanEditor.Instance.RemoveImage(_instrumentId, imageId);
        _inner.DeleteImageRequested += _onDeleteImageRequested;

        // Picking a shape makes the same editor call as CreateCancelled, ending any auto-repeat.
        _onShapeSelected = () => WelvalixPlanEditor.Instance.CancelAutoRepeat(_instrumentId);
        _inner.ShapeSelected += _onShapeSelected;

        // Initial fill on attach, because plan changes made while detached were not seen.
        RefreshDomainPicker();
        PopulateImages();
    }

    /// <summary>
    /// Each handler is removed only if present, and its field is nulled. Calling this twice is
    /// harmless, and Subscribe's guard is reset.
    /// </summary>
    private void Unsubscribe()
    {
        if (_onPlanChanged != null)
        {
            WelvalixPlanStore.Instance.Changed -= _onPlanChanged;
            _onPlanChanged = null;
        }
        if (_onCreateRequested != null)
        {
            _inner.CreateRequested -= _onCreateRequested;
            _onCreateRequested = null;
        }
        if (_onCreateCancelled != null)
        {
            _inner.CreateCancelled -= _onCreateCancelled;
            _onCreateCancelled = null;
        }
        if (_onCreateCompleted != null)
        {
            WelvalixPlanEditor.Instance.CreateCompleted -= _onCreateCompleted;
            _onCreateCompleted = null;
        }
        if (_onWizardStart != null)
        {
            WelvalixPlanEditor.Instance.WizardStartRequested -= _onWizardStart;
            _onWizardStart = null;
        }
        if (_onWizardCancel != null)
        {
            WelvalixPlanEditor.Instance.WizardCancelRequested -= _onWizardCancel;
            _onWizardCancel = null;
        }
        if (_onDomainSelected != null)
        {
            _inner.DomainSelected -= _onDomainSelected;
            _onDomainSelected = null;
        }
        if (_onImageSelected != null)
        {
            _inner.ImageSelected -= _onImageSelected;
            _onImageSelected = null;
        }
        if (_onAddImageRequested != null)
        {
            _inner.AddImageRequested -= _onAddImageRequested;
            _onAddImageRequested = null;
        }
        if (_onDeleteImageRequested != null)
        {
            _inner.DeleteImageRequested -= _onDeleteImageRequested;
            _onDeleteImageRequested = null;
        }
        if (_onShapeSelected != null)
        {
            _inner.ShapeSelected -= _onShapeSelected;
            _onShapeSelected = null;
        }
    }

    private void PopulateImages()
    {
        var (plan, _) = WelvalixPlanStore.Instance.Get(_instrumentId);
        var list = new List<(string Id, string Name)>();
        if (plan != null)
        {
            foreach (var img in plan.Images)
            {
                // The label is the file name of the path, or the id when the path is empty. For
                // example, "C:\boards\top.png" shows as "top.png". A null plan gives an empty
                // list, and the active id is still resolved from it.
                var name = string.IsNullOrEmpty(img.Path)
                    ? img.Id
                    : System.IO.Path.GetFileName(img.Path);
                list.Add((img.Id, name));
            }
        }
        var active = WelvalixActiveImage.Resolve(plan).Id;
        _inner.SetImages(list, active);
    }

    private async System.Threading.Tasks.Task AddImageAsync()
    {
        var top = TopLevel.GetTopLevel(this);
        // There is no top-level while detached, so no dialog can open.
        if (top == null) return;
        var provider = top.StorageProvider;
        var picks = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Add PCB image",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Images")
                {
                    Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.bmp", "*.gif" },
                },
            },
        });
        // A cancelled dialog returns no picks, so nothing is added. Only the first pick's local
        // path is used.
        var first = picks.Count > 0 ? picks[0].Path?.LocalPath : null;
        if (string.IsNullOrEmpty(first)) return;
        WelvalixPlanEditor.Instance.AddImage(_instrumentId, first!);
    }

    private void RefreshDomainPicker()
    {
        var (plan, _) = WelvalixPlanStore.Instance.Get(_instrumentId);
        ApplyDomainPicker(plan);
    }

    private void ApplyDomainPicker(WelvalixPlanFile? plan)
    {
        var empty = Array.Empty<(string Uid, string Name)>();
        var model = WelvalixDomainPicker.For(plan, selected: null, WelvalixCommonDomainMru.Instance.Current(_instrumentId));
        // When the model is hidden, both lists are empty and there is no current value, which
        // clears the picker.
        if (!model.Visible)
        {
            _inner.SetDomainOptions(empty, empty, null);
            return;
        }

        // Mixed ordered list: "Recent" group first (sorted by name, only domains that resolve
        // to a live name), then the full domain list in authored order (default first).
        var byUid = model.Domains.ToDictionary(d => d.Uid, d => d.Name, StringComparer.Ordinal);
        // At most 5 recent uids are requested, limited to domains the plan still has, and each is
        // named through byUid. For example, with domains A "VCC" and C "3V3", recent [A, C] sorts
        // by ordinal name to "3V3", "VCC".
        var recentUids = WelvalixCommonDomainMru.Instance.Recent(
            _instrumentId, model.Domains.Select(d => d.Uid).ToList(), 5);
        var recent = recentUids.Select(u => (Uid: u, Name: byUid[u]))
                               .OrderBy(x => x.Name, StringComparer.Ordinal)
                               .ToList();

        // Recent entries are shown again in the full list. The selection comes from the model, not
        // from the MRU.
        _inner.SetDomainOptions(recent, model.Domains, model.Current);
    }
}
