// Test plan and UUT files through WelvalixTestPlanFileService, with its real prompt
// windows answered under Avalonia.Headless and the file picker answered by a stand-in storage
// provider: the File menu flyout reaching Open Plan, a new plan written and read back, a legacy plan
// opened and a .uut refused as a plan, New UUT with and without a plan (and the pills showing it),
// Open UUT with Retest, and Update from plan with "don't ask again".
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using WELVALIX.App.Views.Welvalix;
using WELVALIX.Instrument.TestPlan;
using WELVALIX.Tests.Instrument;
using S = WELVALIX.Instrument.TestPlan.WelvalixPlanPinStatus;

namespace WELVALIX.Tests.Files;

/// <summary>
/// Every test in this class reads and writes the same singleton stores and the process-wide
/// Avalonia locator. Disabling parallelization keeps these tests from running beside other
/// collections and overwriting each other's state.
/// </summary>
[CollectionDefinition("files", DisableParallelization = true)]
public sealed class FilesCollection { }

/// <summary>Interface stand-in whose members all answer through one handler (member name, arguments).</summary>
public class Stub : DispatchProxy
{
    /// <summary>
    /// The handler is set straight after creation in Of, because DispatchProxy builds the proxy
    /// through a parameterless constructor and cannot pass it in.
    /// </summary>
    private Func<string, object?[]?, object?> _on = null!;
    public static T Of<T>(Func<string, object?[]?, object?> on)
    {
        // Create<T, Stub> makes a type that implements T and derives from Stub. Casting through
        // object reaches the private handler on that instance.
        var p = Create<T, Stub>();
        ((Stub)(object)p!)._on = on;
        return p;
    }
    /// <summary>
    /// Property getters arrive here too, under their accessor names such as "get_Path". The
    /// handler's returned object becomes the member's result, so it has to fit that member's return
    /// type.
    /// </summary>
    protected override object? Invoke(MethodInfo? m, object?[]? args) => _on(m!.Name, args);
}

/// <summary>
/// Joins the non-parallel "files" collection defined above.
/// </summary>
[Collection("files")]
public sealed class FileServiceTests : IDisposable
{
    private const string Id = "welvalix";   // the instrument id the ribbon readout shows
    private readonly TempDir _dir = new();
    private string? _pick;                  // the file the next picker returns (null = cancel)
    private object? _pickerOptions;         // the options the last picker was opened with
    private readonly IDisposable _scope;

    /// <summary>
    /// The storage provider stub answers every call the same way. It keeps the first argument as
    /// the picker options and builds a file whose Path is the current _pick. OpenFilePickerAsync
    /// returns an empty list on cancel or a one-file list. SaveFilePickerAsync returns the file or
    /// null. Any other member, such as a folder lookup, gets a task of a null folder.
    /// </summary>
    public FileServiceTests()
    {
        var provider = Stub.Of<IStorageProvider>((name, args) =>
        {
            _pickerOptions = args?[0];
            // The file stub is built on every call, so it reflects _pick as it stands when the
            // service opens the picker. Only get_Path gets an answer; every other member of the
            // file returns null.
            var file = _pick is null ? null : Stub.Of<IStorageFile>((n, _) => n == "get_Path" ? new Uri(_pick) : null);
            return name switch
            {
                "OpenFilePickerAsync" => Task.FromResult<IReadOnlyList<IStorageFile>>(file is null ? [] : [file]),
                "SaveFilePickerAsync" => Task.FromResult(file),
                _ => Task.FromResult<IStorageFolder?>(null),
            };
        });
        // The locator that TopLevel.StorageProvider asks first; its mutable side is not in the reference assemblies.
        _scope = (IDisposable)typeof(AvaloniaLocator).GetMethod("EnterScope")!.Invoke(null, null)!;
        // The binding is made inside the scope entered just above. Disposing _scope in Dispose
        // therefore drops the stub factory again.
        dynamic locator = typeof(AvaloniaLocator).GetProperty("CurrentMutable")!.GetValue(null)!;
        // ToConstant hands back the same factory stub every time. Whatever the factory is asked,
        // it returns the one provider.
        locator.Bind<IStorageProviderFactory>().ToConstant(Stub.Of<IStorageProviderFactory>((_, _) => provider));
        // Clearing the stores on entry means state left by any earlier test cannot leak into this
        // one.
        ResetStores();
    }

    public void Dispose()
    {
        // The locator scope closes first, and then the stores are cleared a second time. After
        // that the temp folder goes, so files the service wrote under it go too.
        _scope.Dispose();
        ResetStores();
        _dir.Dispose();
        // The pickers start in <root>/WELVALIX_testplans, which the service creates; here the root is the test folder.
        var started = Path.Combine(AppContext.BaseDirectory, "WELVALIX_testplans");
        // The starting folder is removed only when it is empty, so anything already in it is left
        // alone.
        if (Directory.Exists(started) && !Directory.EnumerateFileSystemEntries(started).Any()) Directory.Delete(started);
    }

    /// <summary>
    /// All five stores are process-wide singletons keyed by instrument id. Clearing every one of
    /// them is what isolates the tests from each other.
    /// </summary>
    private static void ResetStores()
    {
        WelvalixMasterPlanStore.Instance.Clear();
        WelvalixUutStore.Instance.Clear();
        WelvalixPlanStore.Instance.Clear();
        WelvalixWorkspaceModeStore.Instance.Clear();
        WelvalixUutUpdatePromptStore.Instance.Clear();
    }

    /// <summary>A shown window holding the plan / UUT / serial pills and the ribbon readout.</summary>
    private static Window Owner(Control? extra = null)
    {
        // The pills are built on Id, so they show the same store entries the service fills. Shown
        // reads their text back.
        var panel = new StackPanel
        {
            Children = { new WelvalixPlanNamePill(Id), new WelvalixUutNamePill(Id), new WelvalixSerialPill(Id), new WelvalixRibbonReadout() },
        };
        if (extra is not null) panel.Children.Add(extra);
        // The window is shown so the service can open prompt windows owned by it. Showing it also
        // lays out the controls, which gives them the Bounds the flyout test clicks on.
        var w = new Window { Width = 900, Height = 600, Content = panel };
        w.Show();
        return w;
    }

    /// <summary>The prompt window the service has opened over <paramref name="owner"/>.</summary>
    private static WelvalixUutPromptWindow Prompt(Window owner)
    {
        // Running queued jobs lets the service reach the point where it opens its prompt. Single
        // then fails if no prompt, or more than one, is open.
        Dispatcher.UIThread.RunJobs();
        return owner.OwnedWindows.OfType<WelvalixUutPromptWindow>().Single();
    }

    private static void Press(WelvalixUutPromptWindow w, string button)
    {
        // Raising ClickEvent directly bypasses pointer input. The RunJobs that follows lets the
        // awaiting service continue with the answer.
        w.FindControl<Button>(button)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Joins the text of every TextBlock under c with "|". When a TextBlock has inlines, its Run
    /// texts are concatenated instead of reading Text, and any other inline kinds are ignored.
    /// </summary>
    private static string Shown(Control c) => string.Join("|", c.GetLogicalDescendants().OfType<TextBlock>()
        .Select(t => t.Inlines is { Count: > 0 } i ? string.Concat(i.OfType<Avalonia.Controls.Documents.Run>().Select(r => r.Text)) : t.Text));

    private string SavedPlan()
    {
        // Every call writes Plans.Sample() to the same board.ept, so a second call overwrites the
        // first.
        var path = _dir.File("board.ept");
        WelvalixPlanJsonWriter.Save(Plans.Sample(), path);
        return path;
    }

    [AvaloniaFact]
    public void File_menu_flyout_holds_the_four_file_pills_and_its_Open_Plan_reaches_the_picker()
    {
        var menu = new WelvalixFileMenuPill(Id);
        var owner = Owner(menu);
        Dispatcher.UIThread.RunJobs();
        var button = menu.GetLogicalDescendants().OfType<WelvalixModeButton>().Single();
        // The button's centre is translated into window coordinates. The real mouse down and up
        // then go through hit testing and open the flyout the normal way.
        var at = button.TranslatePoint(new Point(button.Bounds.Width / 2, button.Bounds.Height / 2), owner)!.Value;
        owner.MouseDown(at, MouseButton.Left);
        owner.MouseUp(at, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();

        // The flyout field is private, so it is read by reflection to check that the click opened
        // it.
        var shown = (Flyout)typeof(WelvalixFileMenuPill).GetField("_flyout", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(menu)!;
        Assert.True(shown.IsOpen);
        var flyout = Assert.IsType<StackPanel>(shown.Content);
        Assert.Equal(new[] { typeof(WelvalixOpenUutPill), typeof(WelvalixNewUutPill), typeof(WelvalixOpenTestPill), typeof(WelvalixNewTestPill) },
            flyout.Children.Select(c => c.GetType()));

        _pick = SavedPlan();
        // Index 2 follows the order asserted above, so this is the Open Test pill. Its button is
        // clicked with _pick already aimed at the saved plan.
        flyout.Children[2].GetLogicalDescendants().OfType<Button>().Single().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();

        // _pickerOptions holds whatever the last picker received, cast here to the open options.
        Assert.Equal("Open WELVALIX Test Plan", ((FilePickerOpenOptions)_pickerOptions!).Title);
        Assert.Equal(_pick, WelvalixMasterPlanStore.Instance.Get(Id).Path);
        owner.Close();
    }

    [AvaloniaFact]
    public async Task New_plan_asks_the_board_name_writes_the_ept_and_opens_it_in_Edit()
    {
        var owner = Owner();
        // The save picker returns this path whatever file name it suggests. The suggested name is
        // checked separately below.
        _pick = _dir.File("AMP-1.ept");
        var task = WelvalixTestPlanFileService.NewAsync(owner, Id);
        var ask = Prompt(owner);
        // The surrounding spaces show the name is trimmed: both the suggested AMP-1.ept and the
        // saved PlanName come out without them.
        ask.FindControl<TextBox>("InputBox")!.Text = " AMP-1 ";
        Press(ask, "PrimaryBtn");
        // NewAsync is still waiting on the prompt, so the task can complete only after Press
        // answers it.
        await task;

        Assert.Equal("AMP-1.ept", ((FilePickerSaveOptions)_pickerOptions!).SuggestedFileName);
        var back = WelvalixPlanReader.Load(_pick)!;
        var (plan, path) = WelvalixMasterPlanStore.Instance.Get(Id);
        Assert.Equal(("AMP-1", plan!.PlanId, _pick), (back.PlanName, back.PlanId, path));
        Assert.Equal(WelvalixWorkspaceMode.Edit, WelvalixWorkspaceModeStore.Instance.Get(Id));
        Assert.Same(plan, WelvalixPlanStore.Instance.Get(Id).Plan);     // Edit works on the new plan
        // Lets the pills pick up the store changes before their text is read.
        Dispatcher.UIThread.RunJobs();
        Assert.Contains("AMP-1.ept", Shown(owner));
        owner.Close();
    }

    [AvaloniaFact]
    public async Task New_plan_with_the_board_name_typed_then_cleared_continues_as_unknown()
    {
        var owner = Owner();
        _pick = _dir.File("unknown.ept");
        var task = WelvalixTestPlanFileService.NewAsync(owner, Id);
        var ask = Prompt(owner);
        ask.FindControl<TextBox>("InputBox")!.Text = "A";
        // Typing and then clearing the name checks that the primary button stays enabled once the
        // text goes back to empty. The blank name then becomes "unknown", both in the suggested
        // file name and in the plan.
        ask.FindControl<TextBox>("InputBox")!.Text = "";
        Dispatcher.UIThread.RunJobs();
        Assert.True(ask.FindControl<Button>("PrimaryBtn")!.IsEnabled);    // blank is a valid answer
        Press(ask, "PrimaryBtn");
        await task;

        Assert.Equal("unknown.ept", ((FilePickerSaveOptions)_pickerOptions!).SuggestedFileName);
        Assert.Equal("unknown", WelvalixPlanReader.Load(_pick)!.PlanName);
        owner.Close();
    }

    [AvaloniaFact]
    public async Task Open_plan_loads_a_legacy_ept_in_Edit_and_refuses_a_uut_with_its_message()
    {
        var owner = Owner();
        var legacy = _pick = _dir.File("legacy.ept");
        // The first row carries an image path and no pin label. The next two rows carry the labels
        // U1-1 and U1-2 that the loaded plan must list, in that order.
        File.WriteAllLines(legacy, ["INV,5000,,1000,,100,,,,,,,images/board.png",
            ",5000,,1000,,100,,U1-1,Untested,U1,1,,,,,1,120,110", ",5000,,1000,,100,,U1-2,Untested,U1,2,,,,,1,280,110"]);
        await WelvalixTestPlanFileService.OpenAsync(owner, Id);

        Assert.Equal(new[] { "U1-1", "U1-2" }, WelvalixMasterPlanStore.Instance.Get(Id).Plan!.Pins.Select(p => p.Label));
        Assert.Equal(WelvalixWorkspaceMode.Edit, WelvalixWorkspaceModeStore.Instance.Get(Id));

        _pick = _dir.File("S1.uut");
        // A real .uut built from the sample plan is picked as if it were a plan. SavedPlan also
        // rewrites board.ept along the way.
        WelvalixUutJson.Save(WelvalixUutLifecycle.CreateFrom(Plans.Sample(), SavedPlan(), "S1", "t0", "op"), _pick);
        var task = WelvalixTestPlanFileService.OpenAsync(owner, Id);
        var refusal = Prompt(owner);
        Assert.Equal("Not a plan", refusal.Title);
        Press(refusal, "PrimaryBtn");
        await task;

        // Refusing the .uut leaves the master plan store on the legacy plan.
        Assert.Equal(legacy, WelvalixMasterPlanStore.Instance.Get(Id).Path);
        owner.Close();
    }

    [AvaloniaFact]
    public async Task New_uut_needs_an_open_plan_then_writes_the_uut_beside_it_and_the_pills_show_it()
    {
        var owner = Owner();
        // No plan is in the master store yet, so the service only nudges and writes no .uut.
        var task = WelvalixTestPlanFileService.NewUutAsync(owner, Id);
        var nudge = Prompt(owner);
        Assert.Equal("No test plan open", nudge.Title);
        Press(nudge, "PrimaryBtn");
        await task;
        Assert.Empty(Directory.GetFiles(_dir.Path, "*.uut"));

        var planPath = SavedPlan();
        // The plan is put straight into the master store, which stands for having opened it.
        WelvalixMasterPlanStore.Instance.Set(Id, WelvalixPlanReader.Load(planPath), planPath);
        task = WelvalixTestPlanFileService.NewUutAsync(owner, Id);
        var ask = Prompt(owner);
        // The primary button stays disabled until a serial is typed.
        Assert.False(ask.FindControl<Button>("PrimaryBtn")!.IsEnabled);   // no UUT without a serial
        ask.FindControl<TextBox>("InputBox")!.Text = "SN1";
        Press(ask, "PrimaryBtn");
        await task;

        var uutPath = Assert.Single(Directory.GetFiles(_dir.Path, "*.uut"));
        // Only the prefix is checked, since the rest of the file name is not fixed by this test.
        Assert.StartsWith("Board_SN1_", Path.GetFileName(uutPath));
        // PlanRef records the path of the plan file the UUT was made from.
        Assert.Equal(("SN1", planPath), (WelvalixUutJson.Load(uutPath)!.Serial, WelvalixUutJson.Load(uutPath)!.PlanRef));
        Assert.Equal(uutPath, WelvalixUutStore.Instance.Get(Id).Path);
        Assert.Equal(WelvalixWorkspaceMode.AutoTest, WelvalixWorkspaceModeStore.Instance.Get(Id));
        Dispatcher.UIThread.RunJobs();
        var shown = Shown(owner);
        // "0/3  " includes its two trailing spaces and counts the sample plan's three pins as
        // untested.
        Assert.All(new[] { "board.ept", Path.GetFileName(uutPath), "SN1", "0/3  " }, text => Assert.Contains(text, shown));
        owner.Close();
    }

    [AvaloniaFact]
    public async Task Open_uut_with_results_asks_and_Retest_archives_and_resets_them_on_disk()
    {
        var owner = Owner();
        var planPath = SavedPlan();
        var uut = WelvalixUutLifecycle.CreateFrom(Plans.Sample(), planPath, "SN1", "t0", "op");
        // One recorded test on pin A gives the UUT results. That is what makes OpenUutAsync ask
        // before opening it.
        WelvalixUutLifecycle.RecordTest(uut, "A", "good", 0.2, Plans.Golden(Curves.Resistor()), "t1", "op");
        var uutPath = _pick = _dir.File("SN1.uut");
        WelvalixUutJson.Save(uut, uutPath);

        var task = WelvalixTestPlanFileService.OpenUutAsync(owner, Id);
        Press(Prompt(owner), "SecondaryBtn");   // Retest (repaired)
        await task;

        var back = WelvalixUutJson.Load(uutPath)!;
        // Retest is checked on the file read back from disk: every pin is back to Untested and the
        // last audit entry is "retest".
        Assert.All(back.Plan.Pins, p => Assert.Equal(S.Untested, p.Status));
        Assert.Equal("retest", back.Audit[^1].Kind);
        // The master plan is opened from the UUT's PlanRef.
        Assert.Equal(planPath, WelvalixMasterPlanStore.Instance.Get(Id).Path);   // its master plan opens with it
        Assert.Equal(uutPath, WelvalixUutStore.Instance.Get(Id).Path);
        Assert.Equal(WelvalixWorkspaceMode.AutoTest, WelvalixWorkspaceModeStore.Instance.Get(Id));
        owner.Close();
    }

    [AvaloniaFact]
    public async Task Update_from_plan_can_be_ignored_for_good_then_rebases_the_uut_onto_the_changed_plan()
    {
        var owner = Owner();
        var planPath = SavedPlan();
        var uutPath = _dir.File("SN1.uut");
        // The UUT is built from version 1 of the plan, which has the sample's three pins. The plan
        // file is then overwritten with version 2, which adds pin D, so the two drift apart.
        var uut = WelvalixUutLifecycle.CreateFrom(WelvalixPlanReader.Load(planPath)!, planPath, "SN1", "t0", "op");
        WelvalixUutJson.Save(uut, uutPath);
        WelvalixUutStore.Instance.Set(Id, uut, uutPath);
        var v2 = Plans.Sample();
        v2.Pins.Add(Plans.Pin("D", "R1", 3, Plans.Golden(Curves.Resistor())));
        WelvalixPlanJsonWriter.Save(v2, planPath);

        var task = WelvalixTestPlanFileService.PromptAndApplyUpdateAsync(owner, Id);
        var ask = Prompt(owner);
        Assert.Contains("1x Pin added", ask.FindControl<TextBlock>("MessageText")!.Text);
        ask.FindControl<CheckBox>("DontAskCheck")!.IsChecked = true;
        Press(ask, "SecondaryBtn");             // Ignore, don't ask again
        await task;
        // Ignoring with the box checked sets suppression for this UUT path only. The .uut on disk
        // still has its three pins.
        Assert.True(WelvalixUutUpdatePromptStore.Instance.IsAutoPromptSuppressed(uutPath));
        Assert.Equal(3, WelvalixUutJson.Load(uutPath)!.Plan.Pins.Count);

        // The explicit call prompts again even though auto prompts are suppressed, since Prompt
        // finds the window.
        task = WelvalixTestPlanFileService.PromptAndApplyUpdateAsync(owner, Id);
        Press(Prompt(owner), "PrimaryBtn");     // Update
        var done = Prompt(owner);
        Assert.Equal("Plan updated", done.Title);
        Press(done, "PrimaryBtn");
        await task;

        var back = WelvalixUutJson.Load(uutPath)!;
        // After the update, PlanRev matches the revision of the plan now on disk, pin D is in the
        // UUT, and the suppression flag is cleared.
        Assert.Equal(WelvalixUutRebase.MasterRev(WelvalixPlanReader.Load(planPath)!), back.PlanRev);
        Assert.Contains(back.Plan.Pins, p => p.Uid == "D");
        Assert.False(WelvalixUutUpdatePromptStore.Instance.IsAutoPromptSuppressed(uutPath));
        Assert.False(WelvalixTestPlanFileService.CheckDrift(Id).Diff!.HasDifferences);
        owner.Close();
    }
}
