/*
 * Runs the analyser's main window. The constructor builds one message bus and hangs the connection
 * router, workflow auditor and system recording chain (buffer manager, pause gate, session-file
 * lifecycle, store, playback controller) off it, then loads settings and shows the single DISPLAY
 * view around the WELVALIX section grid. ButtonStateManager holds every toolbar state, and its
 * StateChanged and PlacementChanged events drive the Apply*Visuals methods, which swap bitmaps
 * pre-recoloured by LoadAndRecolorIcons, and SaveRingStates. Settings live in _settings, and each
 * change is also written to settings/system_settings.json through SettingsMutator. Bus subscribers
 * filtered by source post their UI work to the dispatcher thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Rendering.Composition;
using Avalonia.Threading;
using SkiaSharp;
using WELVALIX.Core.Comms;
using WELVALIX.Core.Experiments;
using WELVALIX.App.Controls;
using WELVALIX.Core.Settings;
using WELVALIX.Core.UI;

namespace WELVALIX.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shared label brushes. WhiteText and GreyText are used by the sweep-completed handler and
    /// CheckPowerLimit to mark the Run label as ready or blocked.
    /// </summary>
    private static readonly IBrush WhiteText = WelvalixColours.WhiteBrush;
    private static readonly IBrush GreyText = WelvalixColours.GreyBrush;
    private static readonly IBrush GreenText = WelvalixColours.GreenBrush;
    private static readonly IBrush AmberText = WelvalixColours.AmberBrush;
    /// <summary>
    /// Starts as "CTL503", but SelectInstrument replaces it with the remapped "DISPLAY" name on
    /// every path of LoadSettingsAndSelectInstrument. Descriptor, channel-label and help lookups
    /// key on that value afterwards.
    /// </summary>
    private string _activeInstrument = "CTL503";
    /// <summary>
    /// Null until LoadSettingsAndSelectInstrument finds system_settings.json. Every method that
    /// reads or writes settings returns early, or skips persisting, while it is null.
    /// </summary>
    private WELVALIX.Core.Settings.SystemSettings? _settings;
    /// <summary>
    /// Set together with _settings. EpicRootDir returns it and every settings-file write is built
    /// on it; those writes are skipped while it is null.
    /// </summary>
    private string? _settingsDir;

    /// <summary>
    /// Set by CheckPowerLimit when measured power exceeds the limit. _runBlockedReason holds the
    /// message built there and is emptied when the limit is met again.
    /// </summary>
    private bool _runBlocked = false;
    public string _runBlockedReason = "";

    // New architecture: buttons as first-class UI citizens
    private readonly ButtonStateManager _buttonState = new ButtonStateManager();
    /// <summary>
    /// Receives tile visuals by feature name from the Apply*Visuals methods, while the tile states
    /// themselves live in _buttonState.
    /// </summary>
    private readonly ToolbarTileRegistry _tileRegistry = new ToolbarTileRegistry();
    private readonly ConnectAutorunPolicy _connectAutorun = new ConnectAutorunPolicy();

    // Pre-recoloured icon sets, keyed by icon name. Each set is loaded once in
    // LoadAndRecolorIcons with its own background and silhouette colour, so a
    // visual update is a pure Source swap.
    private Dictionary<string, Bitmap>? _icons;           // standard button icons (chrome bg, white silhouette)
    private Dictionary<string, Bitmap>? _iconsSmorg;      // Advanced panel icons (smorg bg, white silhouette)
    private Dictionary<string, Bitmap>? _iconsSelected;   // State 2 recolour (blue bg + white silhouette)
    private Dictionary<string, Bitmap>? _iconsFlash;      // Flash frame (black silhouette on white bg)
    private Dictionary<string, Bitmap>? _iconsSmorgHover; // Advanced panel hover
    private Dictionary<string, Bitmap>? _iconsSelHover;   // State 2 hover
    private Dictionary<string, Bitmap>? _iconsRibbonHover; // State 0/1 ribbon hover
    private Dictionary<string, Bitmap>? _iconsBlack;       // Black bg + white silhouette

    // Connected-indicator icon variants — always loaded regardless of symbol choice
    private Bitmap? _connectedGreenIcon;
    private Bitmap? _connectedAmberIcon;
    private Bitmap? _disconnectedRedIcon;

    private Bitmap? _hvGreyIcon;
    private Bitmap? _hvWhiteIcon;
    private Bitmap? _hvRedIcon;

    // Run icon variants — source play.png
    private Bitmap? _runGreyIcon;    // run disabled — grey (#757575)
    private Bitmap? _runWhiteIcon;   // run ready — white (#FFFFFF)
    private Bitmap? _runGreenIcon;   // run enabled — green (#00CC00)
    private Bitmap? _runAmberIcon;   // run while running — amber (#FFBF00)

    // Pause icon variants — source pause.png
    private Bitmap? _pauseGreyIcon;  // grey (#757575)
    private Bitmap? _pauseWhiteIcon; // white (#FFFFFF)
    private Bitmap? _pauseAmberIcon; // amber (#FFBF00)

    // Stop icon variants — source stop.png
    private Bitmap? _stopGreyIcon;   // grey (#757575)
    private Bitmap? _stopWhiteIcon;  // white (#FFFFFF)

    // Instrument-type watermark: logo_e_only.png and logo_plus_only.png,
    // loaded unrecoloured.
    private Bitmap? _watermarkE;
    private Bitmap? _watermarkPlus;

    /// <summary>
    /// Created on the first DISPLAY selection and reused afterwards, so its toolbar wiring is
    /// attached once. The help methods check it for null because it does not exist before
    /// selection.
    /// </summary>
    private MainDisplayView? _displayView;

    // ---------------- WELVALIX-only single-instrument session ------------------
    // This raw tag threads into the WELVALIX session and the shell experiment.
    private readonly WELVALIX.Instrument.Manager.WelvalixVariantTag _welvalixVariant;

    // Where the WELVALIX settings tables come from — threaded into the single WELVALIX session.
    private readonly string _welvalixSettingsRoot;

    // ---------------- WELVALIX manager session ---------------
    // Created in ctor; disposed on window close.
    private WELVALIX.App.Welvalix.WelvalixSession? _welvalixSession;
    // The live grid driven by _welvalixSession.
    private WELVALIX.App.Welvalix.WelvalixSectionGrid? _welvalixGrid;

    // ---------------- System shell -----------------
    // Process-wide message bus, threaded through the display view.
    private readonly IBus _messageBus;

    // System-level multi-trace buffer; records every received frame when
    // recording is active.
    private WELVALIX.Core.Recording.MultiTraceBufferManager? _multiTraceBufferManager;
    private WELVALIX.Core.Recording.MultiTraceBufferBusAdapter? _multiTraceBufferBusAdapter;

    // Process-wide activity auditor, constructed in the ctor.
    private WELVALIX.Core.Automation.WorkflowAuditWriter? _workflowAuditWriter;

    // System-level recording primitives:
    //
    //   _systemPauseGate   sits between the bus and the session-file consumer
    //   _systemSessionLifecycle  file-rotation callback: allocates a fresh
    //                      system_<UTC>.jsonl when recording starts and
    //                      closes the active one when it stops
    private WELVALIX.Core.Comms.SessionFileConsumer? _systemSessionConsumer;
    private WELVALIX.Core.Recording.SystemPauseGate? _systemPauseGate;
    private WELVALIX.Core.Recording.BufferSessionFileLifecycle? _systemSessionLifecycle;
    // System-level recording store composing the multi-trace buffer; it
    // subscribes itself to the bus (Attach()).
    private WELVALIX.Core.Recording.MultiTraceBufferStore? _multiTraceBufferStore;
    private WELVALIX.Core.Recording.SystemPlaybackController? _systemPlaybackController;
    private WELVALIX.Core.Recording.SystemTransportBusAdapter? _systemTransportBusAdapter;

    /// <summary>
    /// Resolved in the constructor from the base directory. _sessionDir then replaces its
    /// "sessions" default with results/&lt;safe experiment name&gt; under this root, or under "."
    /// when no root is found.
    /// </summary>
    private string? _epicRoot;
    private string _sessionDir = "sessions";

    // Notifications: the badge reflects active (non-cleared) entries; the
    // popup shows all entries including read/cleared history.
    private readonly NotificationService _notifications;

    /// <summary>
    /// Built in the constructor over _messageBus with the manager factory.
    /// </summary>
    private ConnectionRouter? _router;
    private readonly List<IMessageConsumer> _ctl503UiConsumers = new(); // tracks active UI bus subscriptions for teardown
    private string? _activeConnectionId; // config.Id from loaded experiment for the connected instrument
    /// <summary>
    /// Descriptors keyed by instrument type, filled once by LoadInstrumentDescriptors. It stays
    /// null when no instruments/ folder is found, and every lookup then returns null or is skipped.
    /// </summary>
    private Dictionary<string, WELVALIX.Core.Instruments.InstrumentDescriptor>? _descriptors;

    // Shared action registry. Every tile's click delegate dispatches through
    // here by ActionName.
    private readonly ActionRegistry _actionRegistry = new ActionRegistry();

    // Active experiment state. Built lazily in LoadActiveExperiment.
    private WELVALIX.Core.Experiments.Experiment? _activeExperiment;

    private bool _experimentDirty;

    /// <summary>
    /// Exposes the in-memory settings, which are null when the settings file was not found.
    /// </summary>
    public WELVALIX.Core.Settings.SystemSettings? Settings => _settings;

    /// <summary>The instrument session that a settings window opened from elsewhere works on.</summary>
    public WELVALIX.App.Welvalix.WelvalixSession? WelvalixSession => _welvalixSession;

    /// <summary>
    /// Writes the size into the in-memory settings and, when the root is known, into
    /// system_settings.json as well. With no settings loaded the call does nothing, not even the
    /// file write.
    /// </summary>
    public void SaveGraphTextSize(string size)
    {
        if (_settings != null)
        {
            _settings.Display.GraphTextSize = size;
            if (_settingsDir != null)
                WELVALIX.Core.Settings.SettingsMutator.Update(
                    Path.Combine(_settingsDir, "settings", "system_settings.json"),
                    s => s.Display.GraphTextSize = size);
        }
    }

    private bool _mainForceClose = false;

    // Track which sources already have persistent cal consumers wired so we don't subscribe twice after reconnect.
    private readonly HashSet<string> _ctl503CalFileSavedWiredSources = new();
    private readonly HashSet<string> _ctl503CalStatusWiredSources = new();
    private bool _helpVisible = false;
    private string? _helpLoadedInstrument; // tracks which instrument's manual is loaded; reset when switching instruments to force reload
    private string? _lastHelpContext = ""; // tracks which section is rendered; reset when switching instruments to force reload
    private WELVALIX.App.Controls.WelvalixHelpPanel? _helpPanelRenderer; // sole renderer for the help dock
    private string? _updateMessage; // set by CheckForUpdates, shown when user clicks logo
    // Help context starts at "getting-started"; updated through
    // WelvalixHelpContextStore.Changed on the UI thread.
    private string _currentHelpContext = "getting-started";
    /// <summary>
    /// Non-null only while a Ctrl+T or Escape-cancellable test run is active; both keys use it to
    /// cancel.
    /// </summary>
    private WELVALIX.App.Testing.UiTestHarness? _activeTestHarness;

    public ButtonStateManager ButtonState => _buttonState;

    /// <summary>WELVALIX has no CTL503 manager session.</summary>
    private bool HasCtl503Manager() => false;

    private static string? FindSettingsPath()
    {
        var root = WELVALIX.Core.UI.WelvalixRootResolver.FindRoot(AppDomain.CurrentDomain.BaseDirectory);
        if (root == null) return null;
        return System.IO.Path.Combine(root, "settings", "system_settings.json");
    }

    /// <summary>WELVALIX root — the folder that *contains* settings/, experiments/,
    /// results/, graphics/. Returns the _settingsDir captured by
    /// LoadSettingsAndSelectInstrument.</summary>
    public string EpicRootDir { get => _settingsDir!; }

    private static string? FindEpicRoot()
    {
        return WELVALIX.Core.UI.WelvalixRootResolver.FindRoot(AppDomain.CurrentDomain.BaseDirectory);
    }

    /// <summary>
    /// The order of steps matters. The hash check runs before any control exists, and icons load
    /// before settings so the Apply methods have bitmaps. The bus and recording chain exist before
    /// the session and view that use them. CheckForUpdates comes after settings because
    /// RunUpdateCheck returns while _settings is null.
    /// </summary>
    public MainWindow(
        WELVALIX.Instrument.Manager.WelvalixVariantTag welvalixVariant,
        string welvalixSettingsRoot)
    {
        _welvalixVariant = welvalixVariant;
        _welvalixSettingsRoot = welvalixSettingsRoot;

        // Runtime hash check. If the loaded WELVALIX.Core.dll does not
        // match at least one build output under the repo tree, abort startup
        // before any window renders. Wrapped so unrelated tooling issues do
        // not stop launches.
        RunAssemblyHashCheck();

        InitializeComponent();
        Closing += OnMainWindowClosing;

        LoadAndRecolorIcons();
        // Runs while _settingsDir is still null, so LoadInstrumentDescriptors finds instruments/
        // by its own upward search from the base directory.
        LoadInstrumentDescriptors();

        // Subscribe to shared context store for component-driven help updates
        WELVALIX.App.Views.Welvalix.WelvalixHelpContextStore.Instance.Changed += anchor =>
            Dispatcher.UIThread.Post(() => OnHelpContextChanged(this, anchor));

        // Wire button state manager to visual updates (must be before LoadSettingsAndSelectInstrument)
        _buttonState.StateChanged += OnButtonStateChanged;
        _buttonState.PlacementChanged += OnPlacementChanged;

        RegisterBuiltInActions();

        // Wire the notification bell to the process-wide service. The service
        // is a singleton so any instrument manager / ConnectionRouter can
        // Post() from message handlers without MainWindow involvement.
        // Badge shows only active (non-cleared) notifications; popup shows all.
        _notifications = NotificationService.Instance;
        // The handler may run on any thread, so all badge changes are posted to the UI thread.
        // Colour follows the worst active severity: Critical red, Warning amber, anything else
        // blue. Counts above nine show "9+", so 12 unread gives "9+" and 3 gives "3". With no
        // unread entries the badge is hidden, and that also hides a badge shown by RunUpdateCheck.
        _notifications.Changed += () => Dispatcher.UIThread.Post(() =>
        {
            int n = _notifications.UnreadCount;
            UpdateBadge.IsVisible = n > 0;
            if (n > 0)
            {
                var worst = _notifications.HighestSeverity;
                string col = worst == NotificationSeverity.Error ? "#FF2222"
                           : worst == NotificationSeverity.Warning ? "#FFAA00" : "#2288FF";
                UpdateBadge.Background = new SolidColorBrush(Color.Parse(col));
                if (UpdateBadge.Child is TextBlock tb)
                    tb.Text = n > 9 ? "9+" : n.ToString();
            }
        });

        // Auto-detect available instrument transports from the loaded assemblies.
        Func<ConnectionConfig, object?> factory = ManagerFactoryRegistry.BuildDispatcher(
            AppDomain.CurrentDomain.GetAssemblies());

        // Single bus shared by the router, auditor, recording chain and display view.
        // SubscribeCtl503BusConsumers uses it too, and OnHvToggle casts it to
        // IInstrumentBusPublisher to send config requests.
        _messageBus = new MessageBus();

        // ManagerFactory is the dispatcher built just above from the assemblies loaded at this
        // moment; assemblies loaded later are not part of it.
        _router = new ConnectionRouter(_messageBus) { ManagerFactory = factory };

        // The auditor gets a root-lookup delegate instead of a fixed path, so the root is resolved
        // whenever the delegate is called.
        _workflowAuditWriter = new WELVALIX.Core.Automation.WorkflowAuditWriter(
            _messageBus,
            () => WELVALIX.Core.UI.WelvalixRootResolver.FindRoot(AppContext.BaseDirectory));

        _multiTraceBufferManager = new WELVALIX.Core.Recording.MultiTraceBufferManager();

        _epicRoot = WELVALIX.Core.UI.WelvalixRootResolver.FindRoot(AppContext.BaseDirectory);
        // At this point _settings is still null, so ResolveActiveExperimentPath returns
        // experiments/default.json under the base directory, and the folder name comes from
        // SafeExperimentName of that path. The folder is created here, because the session-file
        // consumer opens files in it without creating it. Loading settings later does not change
        // _sessionDir.
        _sessionDir = WELVALIX.Core.Session.SessionDirInitializer.EnsureExperimentResultsDir(
            _epicRoot ?? ".", ResolveActiveExperimentPath());

        // ---- System-level recording wiring -----------

        _systemSessionConsumer = new WELVALIX.Core.Comms.SessionFileConsumer(false);
        // The gate is built on both the buffer manager and the session-file consumer, and it is
        // the bus subscriber for that file (subscribed to "*" below), so frames reach the file
        // only through it.
        _systemPauseGate = new WELVALIX.Core.Recording.SystemPauseGate(
            _multiTraceBufferManager, _systemSessionConsumer);
        // The lifecycle gets callbacks rather than objects. AllocateSystemSessionFile names each
        // new file, the consumer's Start and Stop open and close it, and the last delegate posts
        // its callbacks onto the UI thread.
        _systemSessionLifecycle = new WELVALIX.Core.Recording.BufferSessionFileLifecycle(
            _multiTraceBufferManager,
            AllocateSystemSessionFile,
            _systemSessionConsumer.Start,
            _systemSessionConsumer.Stop,
            static a => Dispatcher.UIThread.Post(a));

        // The buffer manager must exist before the gate, the lifecycle and this adapter, since all
        // three are built on it. Attaching the adapter connects the manager to bus traffic.
        _multiTraceBufferBusAdapter = new WELVALIX.Core.Recording.MultiTraceBufferBusAdapter(
            _multiTraceBufferManager);
        _multiTraceBufferBusAdapter.Attach(_messageBus);

        // "*" subscribes the pause gate to every message on the bus, whatever its type.
        _messageBus.Subscribe("*", _systemPauseGate);

        // The store subscribes itself in Attach, and its LoadRecordedSession becomes the playback
        // controller's loader below.
        _multiTraceBufferStore = new WELVALIX.Core.Recording.MultiTraceBufferStore(_messageBus);
        _multiTraceBufferStore.Attach();

        // The lister delegate reads _sessionDir each time it runs, listing session files for
        // "system", and the path delegate joins a listed name back onto that folder. Playback
        // therefore looks in the same folder the lifecycle writes to.
        _systemPlaybackController = new WELVALIX.Core.Recording.SystemPlaybackController(
            _multiTraceBufferStore.LoadRecordedSession,
            WELVALIX.Core.Session.JsonlWelvalixMessageLoader.LoadFile,
            () => WELVALIX.Core.Session.SessionFileLister.List(_sessionDir, "system"),
            name => System.IO.Path.Combine(_sessionDir, name),
            static a => Dispatcher.UIThread.Post(a));

        // Recording state changes are forwarded to the playback controller. This hookup comes
        // before StartupAutoLoad, so the controller is fully wired when it first loads.
        _multiTraceBufferManager.StateChanged += _systemPlaybackController.OnRecordingStateChanged;

        _systemTransportBusAdapter = new WELVALIX.Core.Recording.SystemTransportBusAdapter(
            _systemPlaybackController);
        // Attaching this adapter connects the playback controller to the bus.
        _systemTransportBusAdapter.Attach(_messageBus);

        _systemPlaybackController.StartupAutoLoad();

        // ---- WELVALIX single-session wiring ----
        _welvalixSession = new WELVALIX.App.Welvalix.WelvalixSession(_welvalixVariant, 0, _welvalixSettingsRoot);

        // The session must exist before this call, because SelectInstrument builds the section
        // grid around _welvalixSession with a null-forgiving access.
        LoadSettingsAndSelectInstrument();
        // Runs after settings are loaded, since RunUpdateCheck needs _settings for the enable flag
        // and the last-check date.
        CheckForUpdates();

        // CLI UI-test hook: if Program.UiTestBlock is set, the suite runs once
        // the window is loaded and the exit code propagates via Shutdown(code).
        if (!string.IsNullOrEmpty(Program.UiTestBlock))
        {
            // Waits for Loaded plus 1.5 seconds before creating the harness. The exit code is 0
            // when the harness reports no failures and 1 otherwise, and Shutdown is called only
            // under a classic desktop lifetime.
            Loaded += async (_, _) =>
            {
                await Task.Delay(1500);
                var harness = new WELVALIX.App.Testing.UiTestHarness(this);
                await WELVALIX.App.Testing.UiTestSuite.RunBlock(harness, Program.UiTestBlock);
                int code = harness.FailCount == 0 ? 0 : 1;
                Console.WriteLine($"[TEST] Exit code: {code}");
                if (Avalonia.Application.Current?.ApplicationLifetime
                        is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime life)
                {
                    life.Shutdown(code);
                }
            };
        }
    }

    /// <summary>
    /// Persists the grid layout, disposes the session and stops the session file before the window
    /// goes. The maximised flag is written by reloading the settings file and saving it with only
    /// that flag changed, so the in-memory _settings is not written here. Any failure is swallowed,
    /// and closing is not cancelled.
    /// </summary>
    private void OnMainWindowClosing(object? sender, WindowClosingEventArgs e)
    {
        _welvalixGrid?.PersistLayout();
        _welvalixSession?.Dispose();
        _systemSessionConsumer?.Stop();
        try
        {
            var settingsPath = FindSettingsPath();
            if (settingsPath != null)
            {
                var settings = WELVALIX.Core.Settings.SystemSettings.Load(settingsPath);
                settings.Welvalix.WindowMaximised = WindowState == WindowState.Maximized;
                settings.Save(settingsPath);
            }
        }
        catch { }
    }

    /// <summary>
    /// Builds a UTC name of the form system_ plus an 8-digit date, 'T', a 6-digit time and 'Z',
    /// with the .jsonl extension, in the current _sessionDir. It gives one file per recording
    /// start.
    /// </summary>
    private string AllocateSystemSessionFile() =>
        System.IO.Path.Combine(_sessionDir, $"system_{DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'", System.Globalization.CultureInfo.InvariantCulture)}.jsonl");

    // ===== Button state visual refresh =====

    private void OnButtonStateChanged(string buttonName)
    {
        // State changes can be raised off the UI thread. They are then posted to the dispatcher,
        // because ApplyButtonVisuals touches controls.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => ApplyButtonVisuals(buttonName));
            return;
        }
        ApplyButtonVisuals(buttonName);
    }

    /// <summary>
    /// Uses the same marshalling, re-entering itself on the UI thread. Every placement change
    /// rewrites all ring and placement states through SaveRingStates.
    /// </summary>
    private void OnPlacementChanged(string name, RibbonPlacement placement)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => OnPlacementChanged(name, placement));
            return;
        }
        SaveRingStates();
    }

    /// <summary>
    /// Maps a state name to the refresh methods it affects. A Connect change also refreshes HV and
    /// Run, and an HV change refreshes Run, because OnHvConfirmed moves both states together. "DUT"
    /// and unknown names do nothing.
    /// </summary>
    private void ApplyButtonVisuals(string buttonName)
    {
        switch (buttonName)
        {
            case "Slope":   ApplySlopeVisuals(); break;
            case "Connect": ApplyConnectVisuals(); ApplyHvVisuals(); ApplyRunVisuals(); break;
            case "HV":      ApplyHvVisuals(); ApplyRunVisuals(); break;
            case "Run":     ApplyRunVisuals(); break;
            case "Advanced": ApplyAdvancedVisuals(); break;
            case "XCursors": ApplyXCursorVisuals(); break;
            case "YCursors": ApplyYCursorVisuals(); break;
            case "Info":    ApplyInfoVisuals(); break;
            case "hFE":     ApplyHfeVisuals(); break;
            case "VA":      ApplyVaVisuals(); break;
            case "DUT":     break;
        }
    }

    /// <summary>
    /// The registry receives the manager's current Slope visuals by tile name.
    /// </summary>
    private void ApplySlopeVisuals() =>
        _tileRegistry.OnStateChanged("Slope", _buttonState.GetSlopeVisuals());

    private void ApplyConnectVisuals()
    {
        // Connect tile removed — HV tile is the dual-state
        // connect/disconnect control. Visual refresh is a no-op.
    }

    /// <summary>
    /// The label turns white when the manager's text colour counts as active, and grey otherwise.
    /// HV state 0 shows the grey bitmap, 1 white and 2 red. A null bitmap (graphics/ not found) or
    /// any other state leaves the current icon in place.
    /// </summary>
    private void ApplyHvVisuals()
    {
        var v = _buttonState.GetHvVisuals();
        HvLabel.Text = v.Text;
        HvLabel.Foreground = LabelForegroundResolver.IsActive(v.TextColour)
            ? WelvalixColours.WhiteBrush
            : WelvalixColours.GreyBrush;
        switch (_buttonState.GetHvState())
        {
            case 0: if (_hvGreyIcon != null) HvIcon.Source = _hvGreyIcon; break;
            case 1: if (_hvWhiteIcon != null) HvIcon.Source = _hvWhiteIcon; break;
            case 2: if (_hvRedIcon != null) HvIcon.Source = _hvRedIcon; break;
        }
    }

    /// <summary>
    /// Uses the same scheme with play.png variants: state 0 grey, 1 white, 2 green. Any other
    /// state, or a missing bitmap, keeps the current icon.
    /// </summary>
    private void ApplyRunVisuals()
    {
        var v = _buttonState.GetRunVisuals();
        RunLabel.Text = v.Text;
        RunLabel.Foreground = LabelForegroundResolver.IsActive(v.TextColour)
            ? WelvalixColours.WhiteBrush
            : WelvalixColours.GreyBrush;
        switch (_buttonState.GetRunState())
        {
            case 0: if (_runGreyIcon != null) PlayIcon.Source = _runGreyIcon; break;
            case 1: if (_runWhiteIcon != null) PlayIcon.Source = _runWhiteIcon; break;
            case 2: if (_runGreenIcon != null) PlayIcon.Source = _runGreenIcon; break;
        }
    }
    /// <summary>
    /// State 1 means the panel is open. The smorg background is then paired with the smorg icon
    /// set, so the icon's baked-in background matches the button.
    /// </summary>
    private void ApplyAdvancedVisuals()
    {
        var state = _buttonState.GetAdvancedState();
        AdvancedButton.Background = state == 1
            ? WelvalixColours.SmorgBgBrush
            : WelvalixColours.DarkBgBrush;

        // When the panel is open, the button uses the Advanced panel's icon
        // variant so it matches the panel.
        var icon = state == 1 ? GetSmorgIcon("advanced") : GetIcon("advanced");
        if (icon != null) AdvIcon.Source = icon;
    }
    /// <summary>
    /// Both cursor axes push their visuals to the tile registry and then call SyncCursors, which
    /// does nothing here.
    /// </summary>
    private void ApplyXCursorVisuals()
    {
        _tileRegistry.OnStateChanged("XCursors", _buttonState.GetXCursorVisuals());
        SyncCursors();
    }
    private void ApplyYCursorVisuals()
    {
        _tileRegistry.OnStateChanged("YCursors", _buttonState.GetYCursorVisuals());
        SyncCursors();
    }

    /// <summary>
    /// Load settings from system_settings.json and select the default instrument.
    /// Settings path: WELVALIX/settings/system_settings.json
    /// Contains: last experiment path, default instrument, UI preferences.
    /// </summary>
    private void LoadSettingsAndSelectInstrument()
    {
        // Any exception, including one from AssertNoStrayAppSettings or a bad settings file, is
        // logged and falls through to the plain DISPLAY selection, so the window always tries to
        // show the display view. On success the method returns after its own SelectInstrument
        // call.
        try
        {
            WELVALIX.Core.UI.WelvalixRootResolver.AssertNoStrayAppSettings(AppDomain.CurrentDomain.BaseDirectory);

            // Load settings
            String? settingsPath = FindSettingsPath();
            if (settingsPath != null)
            {
                _settings = WELVALIX.Core.Settings.SystemSettings.Load(settingsPath);
                // Two GetDirectoryName calls strip the file name and then the settings folder, so
                // root/settings/system_settings.json gives root.
                _settingsDir = System.IO.Path.GetDirectoryName(System.IO.Path.GetDirectoryName(settingsPath));
                if (_settings.Welvalix.WindowMaximised)
                    WindowState = WindowState.Maximized;
                WELVALIX.App.Audio.WelvalixSoundPlayer.Instance.Enabled = _settings.Welvalix.SoundsEnabled;
                WELVALIX.App.Views.Welvalix.WelvalixCompactStripStore.Instance.Set(_settings.Welvalix.CompactActionStrip);
                WELVALIX.App.Views.Welvalix.WelvalixRecentComparesStore.Instance.Set(_settings.Welvalix.ShowRecentCompares);

                // Legacy experiment locations are moved before ring and placement states are
                // restored and the experiment is built.
                if (_settingsDir != null)
                    WELVALIX.Core.Experiments.ExperimentLocationMigration.MoveLegacyToCanonical(_settingsDir);

                // Restore previously saved button states and placements
                BsmRestorer.RestoreRings(_buttonState, _settings.RingStates);
                BsmRestorer.RestorePlacements(_buttonState, _settings.PlacementStates);
                // Builds and caches the shell experiment before the view's Refresh asks for it.
                LoadActiveExperiment();
                SelectInstrument("DISPLAY");
                return;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("[SETTINGS] Error loading: " + ex.Message);
        }
        // WELVALIX is single-tenant: with no settings the DISPLAY tab is selected.
        SelectInstrument("DISPLAY");
    }

    /// <summary>Load all instrument descriptors from the instruments/ directory.
    /// Used by ButtonStateManager to dynamically map RING overlay anchor names
    /// to descriptor-driven button visuals.</summary>
    private void LoadInstrumentDescriptors()
    {
        // Find instruments directory — same pattern as FindSettingsPath()
        var dir = _settingsDir;
        // Falls back to checking the base directory and up to nine parents for a folder that holds
        // instruments/. When none is found, _descriptors stays null.
        if (dir == null)
        {
            var dirInfo = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            for (int i = 0; i < 10 && dirInfo != null; i++, dirInfo = dirInfo.Parent)
            {
                if (Directory.Exists(Path.Combine(dirInfo.FullName, "instruments")))
                {
                    dir = dirInfo.FullName;
                    break;
                }
            }
        }
        if (dir != null)
        {
            var instrumentsDir = Path.Combine(dir, "instruments");
            _descriptors = WELVALIX.Core.Instruments.DescriptorLoader.LoadAll(instrumentsDir);
            Console.WriteLine($"[DESCRIPTORS] Loaded {_descriptors.Count} instrument descriptor(s)");
        }
    }

    /// <summary>Load PNG icons from the graphics directory and pre-recolour each
    /// one for the background states the buttons use. Each icon set is cached
    /// in a dictionary, so the per-button visual update is just a
    /// `Source = _icons[name]` swap.</summary>
    private void LoadAndRecolorIcons()
    {
        // Find graphics directory — walk up from the base directory.
        string? graphicsDir = null;
        // Checks the base directory and up to nine parents for graphics/ and takes the nearest one
        // found.
        var dirInfo = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        for (int i = 0; i < 10 && dirInfo != null; i++, dirInfo = dirInfo.Parent)
        {
            var candidate = System.IO.Path.Combine(dirInfo.FullName, "graphics");
            if (Directory.Exists(candidate))
            {
                graphicsDir = candidate;
                break;
            }
        }
        // Without graphics/, every icon field stays null, so all Get*Icon helpers return null and
        // the Apply methods keep the sources set in XAML.
        if (graphicsDir == null)
        {
            // No graphics dir found: keep the icons set in XAML.
            return;
        }

        // === Standard button icons — white silhouette on chrome bg ===
        var chrome = IconRecolor.ChromeBackground;
        var white = new SKColor(0xFF, 0xFF, 0xFF); // #FFFFFF
        // Each LoadAllRecolored call builds one whole dictionary for a background and silhouette
        // colour pair. Every set is read from the same graphics/ folder, so callers can ask each
        // set for the same name.
        _icons = IconRecolor.LoadAllRecolored(graphicsDir, chrome, white, 80);

        // === Smorg panel icons — white silhouette on smorg bg ===
        var smorgBg  = new SKColor(0x20, 0x28, 0x20); // #202820
        _iconsSmorg = IconRecolor.LoadAllRecolored(graphicsDir, smorgBg, white, 80);

        // === State 2 (selected) recolour — blue bg with white silhouette ===
        var selBg = new SKColor(0x2B, 0x90, 0xDC); // #2B90DC — BLUE
        _iconsSelected = IconRecolor.LoadAllRecolored(graphicsDir, selBg, white, 80);

        // === Flash variant — black silhouette on white bg ===
        var flashBg  = new SKColor(0xFF, 0xFF, 0xFF);
        var flashSil = new SKColor(0x00, 0x00, 0x00);
        _iconsFlash = IconRecolor.LoadAllRecolored(graphicsDir, flashBg, flashSil, 80);

        // === Hover variants — white silhouette on the hover backgrounds ===
        var smorgHoverBg = new SKColor(0x2A, 0x3A, 0x2A); // #2A3A2A
        _iconsSmorgHover = IconRecolor.LoadAllRecolored(graphicsDir, smorgHoverBg, white, 80);
        var ribbonHoverBg = new SKColor(0x1A, 0x1A, 0x1A); // #1A1A1A
        _iconsRibbonHover = IconRecolor.LoadAllRecolored(graphicsDir, ribbonHoverBg, white, 80);
        var selHoverBg = new SKColor(0x4D, 0xB8, 0xFF); // #4DB8FF
        _iconsSelHover = IconRecolor.LoadAllRecolored(graphicsDir, selHoverBg, white, 80);

        // === Black bg variant — white silhouette on #000000 ===
        var blackBg = new SKColor(0x00, 0x00, 0x00);
        _iconsBlack = IconRecolor.LoadAllRecolored(graphicsDir, blackBg, white, 80);

        // === Connected-indicator icons — always loaded regardless of symbol choice ===
        var connectedGreenFront = new SKColor(0x00, 0xCC, 0x00); // #00CC00
        // Single icons are loaded by file path. The same green silhouette colour is reused below
        // for the Run green variant.
        var connectedPath = System.IO.Path.Combine(graphicsDir, "connected.png");
        _connectedGreenIcon  = IconRecolor.LoadAndRecolor(connectedPath, chrome, connectedGreenFront, 80);
        var connectedAmberFront = new SKColor(0xFF, 0xA5, 0x00); // #FFA500
        _connectedAmberIcon  = IconRecolor.LoadAndRecolor(connectedPath, chrome, connectedAmberFront, 80);
        var disconnectedRedFront = new SKColor(0xFF, 0x44, 0x44); // #FF4444
        var disconnectedRedPath = System.IO.Path.Combine(graphicsDir, "disconnected.png");
        _disconnectedRedIcon = IconRecolor.LoadAndRecolor(disconnectedRedPath, chrome, disconnectedRedFront, 80);

        // === HV icon colour variants — grey #757575, white, red #FF4444 ===
        var hvSourcePath = System.IO.Path.Combine(graphicsDir, "highvoltage.png");
        var greyFront    = new SKColor(0x75, 0x75, 0x75);
        var hvRedFront   = new SKColor(0xFF, 0x44, 0x44);
        _hvGreyIcon  = IconRecolor.LoadAndRecolor(hvSourcePath, chrome, greyFront, 80);
        _hvWhiteIcon = IconRecolor.LoadAndRecolor(hvSourcePath, chrome, white, 80);
        _hvRedIcon   = IconRecolor.LoadAndRecolor(hvSourcePath, chrome, hvRedFront, 80);

        // === Run icon colour variants — grey, white, green #00CC00, amber #FFBF00 ===
        var playSourcePath  = System.IO.Path.Combine(graphicsDir, "play.png");
        var amberFront      = new SKColor(0xFF, 0xBF, 0x00);
        _runGreyIcon  = IconRecolor.LoadAndRecolor(playSourcePath, chrome, greyFront, 80);
        _runWhiteIcon = IconRecolor.LoadAndRecolor(playSourcePath, chrome, white, 80);
        _runGreenIcon = IconRecolor.LoadAndRecolor(playSourcePath, chrome, connectedGreenFront, 80);
        _runAmberIcon = IconRecolor.LoadAndRecolor(playSourcePath, chrome, amberFront, 80);

        // === Pause icon colour variants ===
        var pauseSourcePath = System.IO.Path.Combine(graphicsDir, "pause.png");
        _pauseGreyIcon  = IconRecolor.LoadAndRecolor(pauseSourcePath, chrome, greyFront, 80);
        _pauseWhiteIcon = IconRecolor.LoadAndRecolor(pauseSourcePath, chrome, white, 80);
        _pauseAmberIcon = IconRecolor.LoadAndRecolor(pauseSourcePath, chrome, amberFront, 80);

        // === Stop icon colour variants ===
        var stopSourcePath = System.IO.Path.Combine(graphicsDir, "stop.png");
        _stopGreyIcon  = IconRecolor.LoadAndRecolor(stopSourcePath, chrome, greyFront, 80);
        _stopWhiteIcon = IconRecolor.LoadAndRecolor(stopSourcePath, chrome, white, 80);

        // === Watermarks — loaded as-is ===
        var watermarkEPath    = System.IO.Path.Combine(graphicsDir, "logo_e_only.png");
        var watermarkPlusPath = System.IO.Path.Combine(graphicsDir, "logo_plus_only.png");
        if (System.IO.File.Exists(watermarkEPath))
            _watermarkE = new Bitmap(watermarkEPath);
        if (System.IO.File.Exists(watermarkPlusPath))
            _watermarkPlus = new Bitmap(watermarkPlusPath);

        // Once the grey variants exist, the transport buttons start grey, matching HV and Run
        // state 0. The remaining ribbon images take their chrome-background variants by name.
        if (_hvGreyIcon != null)  HvIcon.Source = _hvGreyIcon;
        if (_runGreyIcon != null)  PlayIcon.Source  = _runGreyIcon;
        if (_pauseGreyIcon != null) PauseIcon.Source = _pauseGreyIcon;
        if (_stopGreyIcon != null)  StopIcon.Source  = _stopGreyIcon;

        ApplyIcon(AdvIcon, "advanced");
        ApplyIcon(SettingsIcon, "settings");
        ApplyIcon(HelpIcon, "help");
        ApplyIcon(LogoIcon, "logo_long");
    }

    /// <summary>
    /// Leaves the XAML source in place when the set was not loaded or has no entry for the name.
    /// </summary>
    private void ApplyIcon(Image imageControl, string iconName)
    {
        if (imageControl == null || _icons == null) return;
        if (_icons.TryGetValue(iconName, out var bitmap))
            imageControl.Source = bitmap;
    }

    /// <summary>Get a pre-recoloured chrome-bg icon Bitmap by name (white
    /// silhouette). Returns null if <see cref="LoadAndRecolorIcons"/> didn't run
    /// or the icon wasn't present in <c>graphics/</c>.</summary>
    public Bitmap? GetIcon(string name)
        => _icons != null && _icons.TryGetValue(name, out var bmp) ? bmp : null;

    /// <summary>Get a pre-recoloured smorg-bg icon Bitmap (white silhouette on
    /// #202820). Used by the Advanced panel.</summary>
    public Bitmap? GetSmorgIcon(string name)
        => _iconsSmorg != null && _iconsSmorg.TryGetValue(name, out var bmp) ? bmp : null;

    /// <summary>Black-bg icon variant (white silhouette on #000000). Cached at
    /// LoadAndRecolorIcons time.</summary>
    public Bitmap? GetIconBlack(string name)
        => _iconsBlack != null && _iconsBlack.TryGetValue(name, out var bmp) ? bmp : null;

    // ---------------- Action registry wiring ----------------

    /// <summary>Resolve the visual icon for an action tile. Tiles without a
    /// mapped icon return null.</summary>
    private IImage? ResolveActionIcon(string actionType) => actionType switch
    {
        "PngCapture"       => GetIcon("camera"),
        "CsvExport"        => GetIcon("csv_export"),
        "JsonExport"       => GetIcon("save_JSON"),
        "XCursors"      => GetIcon("cursor_XAB_inactive"),
        "YCursors"      => GetIcon("cursor_YAB_inactive"),
        "Slope"         => GetIcon("cursor_slope"),
        "Info"          => GetIcon("graph_info_off"),
        "hFE"           => GetIcon("hfe_off"),
        "VA"            => GetIcon("va_off"),
        "Settings"      => GetIcon("settings"),
        "Help"          => GetIcon("help"),
        _               => null
    };

    /// <summary>Resolve the FLASH-phase icon for a tile. Non-flashing tiles
    /// return null, which leaves the flash override path inert.</summary>
    private IImage? ResolveActionFlashIcon(string actionType) => actionType switch
    {
        "PngCapture"       => GetFlashIcon("camera"),
        "CsvExport"        => GetFlashIcon("csv_export"),
        "JsonExport"       => GetFlashIcon("save_JSON"),
        _                  => null
    };

    /// <summary>Dispatch a tile action NAME through the action registry.</summary>
    private void DispatchTileAction(string actionType)
    {
        // Looks the name up in _actionRegistry. The delegates registered in RegisterBuiltInActions
        // call the click handlers with this window as sender.
        _actionRegistry.Dispatch(actionType);
    }

    /// <summary>Wire every built-in action tile to its named action:
    /// PngCapture, CsvExport, XCursors, YCursors, Slope, Info, hFE, VA.</summary>
    private void RegisterBuiltInActions()
    {
        // Each delegate calls the matching click handler with a fresh RoutedEventArgs, so a tile
        // dispatch and a direct click run the same handler code.
        _actionRegistry.Register("PngCapture",
            () => OnToolbarPngCapture(this, new RoutedEventArgs()));
        _actionRegistry.Register("CsvExport",
            () => OnToolbarCsvExport(this, new RoutedEventArgs()));

        _actionRegistry.Register("XCursors",
            () => OnToggleXCursors(this, new RoutedEventArgs()));
        _actionRegistry.Register("YCursors",
            () => OnToggleYCursors(this, new RoutedEventArgs()));
        _actionRegistry.Register("Slope",
            () => OnToggleSlope(this, new RoutedEventArgs()));
        _actionRegistry.Register("Info",
            () => OnToolbarInfo(this, new RoutedEventArgs()));
        _actionRegistry.Register("hFE",
            () => OnToolbarHfe(this, new RoutedEventArgs()));
        _actionRegistry.Register("VA",
            () => OnToolbarVa(this, new RoutedEventArgs()));
    }

    /// <summary>Get a pre-recoloured state-2 icon (blue bg + white silhouette).
    /// Returns null if <see cref="LoadAndRecolorIcons"/> didn't run.</summary>
    public Bitmap? GetSelectedIcon(string name)
        => _iconsSelected != null && _iconsSelected.TryGetValue(name, out var bmp) ? bmp : null;

    /// <summary>Get a pre-recoloured FLASH-phase button icon (black silhouette
    /// on white bg). Returns null if <see cref="LoadAndRecolorIcons"/> didn't run.</summary>
    public Bitmap? GetFlashIcon(string name)
        => _iconsFlash != null && _iconsFlash.TryGetValue(name, out var bmp) ? bmp : null;

    /// <summary>Get a pre-recoloured smorgasbord hover icon. Returns null if
    /// icons not yet loaded.</summary>
    public Bitmap? GetSmorgHoverIcon(string name)
        => _iconsSmorgHover != null && _iconsSmorgHover.TryGetValue(name, out var bmp) ? bmp : null;

    /// <summary>Get a pre-recoloured State 2 hover icon. Returns null if icons
    /// not yet loaded.</summary>
    public Bitmap? GetSelHoverIcon(string name)
        => _iconsSelHover != null && _iconsSelHover.TryGetValue(name, out var bmp) ? bmp : null;

    /// <summary>Get a pre-recoloured ribbon-hover icon (State 0/1). Returns null
    /// if icons not yet loaded.</summary>
    public Bitmap? GetRibbonHoverIcon(string name)
        => _iconsRibbonHover != null && _iconsRibbonHover.TryGetValue(name, out var bmp) ? bmp : null;

    // --- Instrument selection ---
    public void SelectInstrument(string instrument)
    {
        // Every request is forced to "DISPLAY" and then passed through the legacy remap. The rest
        // of the method acts only when the result is still "DISPLAY".
        if (instrument != "DISPLAY") instrument = "DISPLAY";
        // Persisted experiments may still name a legacy variant — normalise so descriptor + display-card load stay consistent.
        instrument = WELVALIX.Core.Instruments.InstrumentMigration.RemapLegacyInProcessSpa(instrument);
        _activeInstrument = instrument;

        // The left group is shown only where the visibility policy allows it.
        // Visibility only — content is preserved.
        TopRibbonLeftGroup.IsVisible = TopRibbonVisibilityPolicy.ShouldShowLeftGroup(_activeInstrument);
        // Hiding the border collapses the whole Auto-height ribbon row, not just the left group.
        // Both take the same policy answer.
        TopRibbonBorder.IsVisible = TopRibbonVisibilityPolicy.ShouldShowLeftGroup(_activeInstrument);

        if (instrument == "DISPLAY")
        {
            // Non-instrument tab — hide CTL503-specific controls
            PauseButton.IsVisible = false;
            StopButton.IsVisible = false;
            HvButton.IsVisible = false;
            Title = WELVALIX.Core.AppVersion.Branded;

            // Display view element lifecycle — create on first select, reuse after.
            if (_displayView == null)
            {
                // Toolbar callbacks route to the same handlers as the ribbon buttons, so settings,
                // help, colours and logo behave the same from either place. The layout-changed
                // callback is an empty lambda.
                _displayView = new MainDisplayView();
                _displayView.SetLayoutChangedCallback(exp => { });
                _displayView.WireTopRightToolbar(
                    () => OnOpenSettings(this, new RoutedEventArgs()),
                    () => OnHelpClick(this, new RoutedEventArgs()),
                    () => OnColoursClick(this, new RoutedEventArgs()),
                    () => OnLogoClick(this, new RoutedEventArgs()),
                    ShowNotificationsPopup);
                // The display view's logo (last in its top-right strip) is the visible one, so the
                // app-options menu moves there from the hidden ribbon logo.
                var logoMenu = LogoButton.ContextMenu;
                LogoButton.ContextMenu = null;
                _displayView.TopRightHost.Children[^1].ContextMenu = logoMenu;
            }

            // The live grid is the display view's top-level content.
            if (_welvalixGrid == null)
                _welvalixGrid = new WELVALIX.App.Welvalix.WelvalixSectionGrid("welvalix", _welvalixSession!);
            // The grid built once from the constructor's session becomes the view's content
            // override, and the session is handed to the view as well.
            WELVALIX.App.Views.Welvalix.WelvalixActiveDocumentCoordinator.Instance.Ensure();
            _displayView.SetContentOverride(_welvalixGrid);
            _displayView.SetWelvalixSession(_welvalixSession);

            // Refresh receives delegates rather than data (descriptor lookup by instrument id, and
            // the black and selected icon getters) together with the bus and the recording store.
            _displayView.Refresh(
                LoadActiveExperiment(),
                _messageBus,
                LookupDescriptorByInstrumentId,
                null,
                GetIconBlack,
                GetSelectedIcon,
                _multiTraceBufferStore);

            // The view becomes the window's content only after it has been refreshed.
            InstrumentContent.Content = _displayView;
            return;
        }
    }

    /// <summary>Returns the InstrumentDescriptor for the instrumentId given.
    /// The active experiment's Instruments list holds the
    /// (instrumentId → instrumentType) pair; _descriptors holds the descriptor
    /// by instrumentType. Returns null when the active experiment doesn't
    /// carry that id.</summary>
    private WELVALIX.Core.Instruments.InstrumentDescriptor? LookupDescriptorByInstrumentId(string instrumentId)
    {
        // This is a two-step lookup. An id such as "A1" finds its experiment entry
        // case-insensitively, and that entry's InstrumentType, say "CTL503", is the key into
        // _descriptors. Any missing link yields null.
        var exp = LoadActiveExperiment();
        if (exp == null || _descriptors == null) return null;
        var config = exp.Instruments.FirstOrDefault(i =>
            string.Equals(i.Id, instrumentId, StringComparison.OrdinalIgnoreCase));
        if (config == null) return null;
        return _descriptors.TryGetValue(config.InstrumentType, out var d) ? d : null;
    }

    /// <summary>Returns the cached WELVALIX shell experiment, building it on first
    /// use. Used for the descriptor-category lookups.</summary>
    private Experiment? LoadActiveExperiment()
    {
        // WELVALIX: no variant gate — the one WELVALIX experiment. Built lazily & cached.
        return _activeExperiment ?? (_activeExperiment = WELVALIX.App.Welvalix.WelvalixShellExperiment.Build("welvalix", _welvalixVariant));
    }

    /// <summary>Active experiment's LastExperimentPath, falling back to
    /// experiments/default.json when the stamped path is null, empty or no
    /// longer exists on disk.</summary>
    private string ResolveActiveExperimentPath()
    {
        // The stamped path wins only when it is non-empty and present on disk. Otherwise the
        // result is root/experiments/default.json, or the same path under the base directory
        // before settings are loaded. The fallback's existence is not checked.
        var stamped = _settings?.LastExperimentPath;
        if (!string.IsNullOrEmpty(stamped) && System.IO.File.Exists(stamped))
        {
            return stamped;
        }

        return System.IO.Path.Combine(
            _settingsDir ?? AppContext.BaseDirectory,
            "experiments",
            "default.json");
    }

    private void SaveActiveExperiment(WELVALIX.Core.Experiments.Experiment experiment)
    {
        // WELVALIX: the shell experiment is built in memory, so there is nothing to
        // save. Intentional no-op (call sites keep the signature).
    }

    /// <summary>Port number for the named instrument type from the active
    /// experiment — 0 when the experiment doesn't list that instrument type.</summary>
    private int GetEffectiveComPort(string instrumentType)
        => WELVALIX.Core.Experiments.ExperimentPortResolver.ResolveComPort(
               LoadActiveExperiment(), instrumentType) ?? 0;

    /// <summary>Resolve a channel's display label string from the active experiment; returns null when no descriptor, experiment or matching instrument entry is available.</summary>
    private string? ResolveChannelLabelFromExperiment(string channel)
    {
        // Lookups key on _activeInstrument, which is "DISPLAY" after selection. Its descriptor
        // must exist, and an experiment entry with that instrument type must be present (matched
        // case-insensitively).
        if (string.IsNullOrEmpty(_activeInstrument) || _descriptors == null)
            return null;
        if (!_descriptors.TryGetValue(_activeInstrument, out var descriptor))
            return null;
        var exp = LoadActiveExperiment();
        if (exp == null) return null;
        var configEntry = exp.Instruments.FirstOrDefault(c =>
            string.Equals(c.InstrumentType, _activeInstrument, StringComparison.OrdinalIgnoreCase));
        if (configEntry == null) return null;
        // The resolver gets the channel with "_x" appended, so "CH1" is passed as "CH1_x".
        return WELVALIX.Core.UI.ChannelLabelResolver.Resolve(channel + "_x", descriptor, configEntry);
    }

    public void SaveRingStates()
    {
        try {
            // Returns before touching anything when settings or root are unknown. Any exception is
            // swallowed, so a failed write never reaches the caller.
            if (_settings == null || _settingsDir == null) return;
            var featureNames = new[] { "XCursors", "YCursors", "Slope", "Info", "PngCapture", "CsvExport", "hFE", "VA", "TextSize" };
            // The same local function updates the in-memory settings and the file through
            // SettingsMutator, keeping both identical. Both maps are cleared first, so entries no
            // longer produced here are dropped. Placements are stored as the enum's ToString text,
            // and rings are stored for every name in AllDuts.
            void Apply(SystemSettings t)
            {
                t.PlacementStates.Clear();
                foreach (var fn in featureNames)
                    t.PlacementStates[fn] = _buttonState.GetPlacement(fn).ToString();
                t.RingStates.Clear();
                foreach (var dut in ButtonStateManager.AllDuts)
                    t.RingStates[dut] = _buttonState.GetRing(dut);
            }
            Apply(_settings);
            WELVALIX.Core.Settings.SettingsMutator.Update(
                Path.Combine(_settingsDir, "settings", "system_settings.json"), Apply);
        } catch { }
    }

    private void OnLinkLost()
    {
    }

    /// <summary>Refuses to start when the loaded <c>WELVALIX.Core.dll</c>
    /// does not match a build output of <c>WELVALIX.Core.dll</c> anywhere under the
    /// repository tree. Failure is <c>InvalidOperationException</c>, which is
    /// rethrown to the host. Skipped silently if the assembly path or repo root
    /// cannot be resolved; other errors are logged and ignored.</summary>
    private static void RunAssemblyHashCheck()
    {
        // Runs before InitializeComponent, so a mismatch stops startup before any control exists.
        // Only InvalidOperationException escapes; any other error is written to standard error.
        try
        {
            var baseDir = AppContext.BaseDirectory;
            var loadedPath = Path.Combine(baseDir, "WELVALIX.Core.dll");
            if (!File.Exists(loadedPath)) return;

            // Locate the repo root: walk up from baseDir until we see WELVALIX.sln
            // directly or under an WELVALIX/ subfolder. Skip if nothing is found.
            var dir = baseDir;
            string? repoRoot = null;
            // Checks the base directory and up to nine parents. WELVALIX.sln in the folder itself wins
            // over WELVALIX/WELVALIX.sln beneath it.
            for (int i = 0; i < 10 && dir != null; i++)
            {
                if (File.Exists(Path.Combine(dir, "WELVALIX.sln")) ||
                    File.Exists(Path.Combine(dir, "WELVALIX", "WELVALIX.sln")))
                {
                    repoRoot = File.Exists(Path.Combine(dir, "WELVALIX.sln"))
                        ? dir
                        : Path.Combine(dir, "WELVALIX");
                    break;
                }
                dir = Directory.GetParent(dir)?.FullName;
            }
            if (repoRoot == null) return;

            // Enumerate every WELVALIX.Core.dll under repoRoot, skipping build-obj paths.
            var candidates = new List<string>();
            foreach (var path in Directory.GetFiles(repoRoot, "WELVALIX.Core.dll", SearchOption.AllDirectories))
            {
                // A path containing a build-obj directory segment is excluded. Every other copy
                // under the repository root becomes a candidate.
                if (path.Contains($"{Path.DirectorySeparatorChar}build-obj{Path.DirectorySeparatorChar}")) continue;
                candidates.Add(path);
            }

            // Only an InvalidOperationException from this check is rethrown below; any other
            // failure just skips the check.
            AssemblyHashCheck.EnsureMatch(loadedPath, candidates);
        }
        catch (InvalidOperationException)
        {
            // Mismatch must propagate to the host so the app aborts.
            throw;
        }
        catch (Exception ex)
        {
            // Tooling / IO failure must not brick startup.
            Console.Error.WriteLine("[ASSEMBLY-HASH-CHECK] skipped: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Walks every ancestor of the base directory with no level limit and returns a calibration
    /// file from the nearest settings/ folder that has one. The upper-case extension pattern is
    /// tried first, and on a case-insensitive file system it already matches both spellings. With
    /// several matches, GetFiles order decides.
    /// </summary>
    private string? FindCalFile()
    {
        var dirInfo = new System.IO.DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        for (; dirInfo != null; dirInfo = dirInfo.Parent)
        {
            var settingsDir = System.IO.Path.Combine(dirInfo.FullName, "settings");
            if (System.IO.Directory.Exists(settingsDir))
            {
                var calFiles = System.IO.Directory.GetFiles(settingsDir, "CTL503_*_cal.JSON");
                if (calFiles.Length > 0) return calFiles[0];
                // Also check lowercase
                calFiles = System.IO.Directory.GetFiles(settingsDir, "CTL503_*_cal.json");
                if (calFiles.Length > 0) return calFiles[0];
            }
        }
        return null;
    }

    private void SyncCursors()
    {
        // WELVALIX: no-op — the in-process grid owns cursor interaction.
    }

    /// <summary>
    /// Driven by hvStatus messages, not by the HV click. HV on gives HV state 2 and Run state 1; HV
    /// off gives HV 1 and Run 0.
    /// </summary>
    private void OnHvConfirmed(bool hvOn)
    {
        _buttonState.SetHvState(hvOn ? 2 : 1);
        _buttonState.SetRunState(hvOn ? 1 : 0);
    }

    /// <summary>Subscribe to calFileSaved on the message bus, filtered to messages
    /// whose Src matches the given instrument id. Writes the new cal file path
    /// back to the active experiment entry's calFilePath field.</summary>
    private void WireCtl503CalFileSavedConsumer(string source)
    {
        // HashSet.Add doubles as a guard: it returns false for a source already wired, so each
        // source gets one subscriber. The set is not cleared by UnsubscribeCtl503BusConsumers.
        if (_messageBus == null) return;
        if (!_ctl503CalFileSavedWiredSources.Add(source)) return;
        _ctl503UiConsumers.Add(SourceFilteredBusSubscriber.Subscribe(_messageBus, source, message =>
        {
            if (message.Type != "calFileSaved") return;
            // Messages without a non-empty string "path" field are dropped.
            if (!message.Fields.TryGetValue("path", out var pathObj) || pathObj is not string path || string.IsNullOrEmpty(path)) return;

            var instrumentId = message.Src;
            // The experiment update is posted to the UI thread. The entry is saved and logged only
            // when TryUpdate reports a change, and SaveActiveExperiment writes nothing for the
            // in-memory shell experiment.
            Dispatcher.UIThread.Post(() =>
            {
                var exp = LoadActiveExperiment();
                if (ExperimentCalPathUpdater.TryUpdate(exp, instrumentId, path))
                {
                    SaveActiveExperiment(exp!);
                    Console.WriteLine($"[CAL-PERSIST] Updated experiment entry {instrumentId} → calFilePath={path}");
                }
            });
        }));
    }

    /// <summary>Subscribe to calStatus on the message bus, filtered to
    /// messages whose Src matches the given instrument id, and mirror the
    /// status string to the cal display. One-shot per instrument via the
    /// source-keyed HashSet.</summary>
    private void WireCtl503CalStatusConsumer(string source)
    {
        if (_messageBus == null) return;
        // Uses the same one-subscriber-per-source guard, with its own set, so status and
        // file-saved consumers are tracked separately.
        if (!_ctl503CalStatusWiredSources.Add(source)) return;
        _ctl503UiConsumers.Add(SourceFilteredBusSubscriber.Subscribe(_messageBus, source, message =>
        {
            if (message.Type != "calStatus") return;
            // Only a string "message" field is forwarded, and UpdateCalDisplay is then run on the
            // UI thread.
            if (!message.Fields.TryGetValue("message", out var msgObj) || msgObj is not string status) return;

            Dispatcher.UIThread.Post(() => UpdateCalDisplay(status));
        }));
    }

    /// <summary>Subscribe to the CTL503 bus type-tag streams for the given
    /// source: hvStatus drives HV state; sweepCompleted resets the Run state;
    /// sweepStatus is formatted for the run count. Each consumer reference is
    /// tracked so teardown can unsubscribe.</summary>
    private void SubscribeCtl503BusConsumers(string source)
    {
        // Each subscriber is filtered by source only, so each lambda checks its own message Type
        // and ignores the rest. An hvStatus with a bool "value" is posted to OnHvConfirmed; any
        // other value type is ignored.
        _ctl503UiConsumers.Add(SourceFilteredBusSubscriber.Subscribe(_messageBus, source, message =>
        {
            if (message.Type != "hvStatus") return;
            if (!message.Fields.TryGetValue("value", out var valueObj) || valueObj is not bool isOn) return;
            Dispatcher.UIThread.Post(() => OnHvConfirmed(isOn));
        }));

        // Settings echo: subscribed, no UI mirror.
        _ctl503UiConsumers.Add(SourceFilteredBusSubscriber.Subscribe(_messageBus, source, message => { }));

        // After a completed sweep, SweepCompletedRunReset updates the run state on the UI thread.
        // Only when that leaves Run at state 1 is the label set back to a white "Run?".
        _ctl503UiConsumers.Add(SourceFilteredBusSubscriber.Subscribe(_messageBus, source, message =>
        {
            if (message.Type != "sweepCompleted") return;

            if (message.Fields.TryGetValue("lastStopReason", out var reasonObj) && reasonObj is string reason)
            {
                _ = reason;
            }

            Dispatcher.UIThread.Post(() =>
            {
                WELVALIX.Core.UI.SweepCompletedRunReset.Handle(_buttonState);
                if (_buttonState.GetRunState() == 1)
                {
                    RunLabel.Text = "Run?";
                    RunLabel.Foreground = WhiteText;
                }
            });
        }));

        _ctl503UiConsumers.Add(SourceFilteredBusSubscriber.Subscribe(_messageBus, source, message =>
        {
            if (message.Type != "sweepStatus") return;
            // Missing or non-int step fields fall back to 0, so a message carrying only totalSteps
            // 10 is passed to the formatter as (0, 10).
            int currentStep = message.Fields.TryGetValue("currentStep", out var stepObj) && stepObj is int step ? step : 0;
            int totalSteps = message.Fields.TryGetValue("totalSteps", out var totalObj) && totalObj is int total ? total : 0;

            WELVALIX.Core.UI.SweepRunStatusFormatter.Format(
                currentStep, totalSteps);
            Dispatcher.UIThread.Post(() =>
            {

            });
        }));
    }

    /// <summary>Unsubscribe every tracked CTL503 consumer from the bus.
    /// Idempotent.</summary>
    private void UnsubscribeCtl503BusConsumers()
    {
        // Safe to call twice: the list is cleared after unsubscribing, so a second call loops over
        // nothing.
        foreach (var consumer in _ctl503UiConsumers)
        {
            _messageBus!.Unsubscribe(consumer);
        }
        _ctl503UiConsumers.Clear();
    }


    /// <summary>Mirror the cal status message to the cal-display label.
    /// Called from the bus consumer at WireCtl503CalStatusConsumer.</summary>
    private void UpdateCalDisplay(string status)
    {
        // No cal display in MainWindow.
    }

    private void OnHvToggle(object? sender, RoutedEventArgs e)
    {
        // Only sends requests; HV state and visuals change later, when the hvStatus reply reaches
        // OnHvConfirmed. Nothing is sent while disconnected (connect state 0), without a manager
        // (HasCtl503Manager returns false here), or without an active connection id.
        if (_buttonState.GetConnectState() == 0 || !HasCtl503Manager()) return;
        if (_activeConnectionId == null)
        {
            return;
        }

        // State 1 (HV off) publishes an hvStart config request and state 2 (HV on) an hvStop;
        // state 0 sends nothing.
        int hvState = _buttonState.GetHvState();
        if (hvState == 1)
        {
            _messageBus.PublishConfigRequest(_activeConnectionId,
                new Dictionary<string, object> { ["action"] = "hvStart" });
            return;
        }
        if (hvState == 2)
        {
            _messageBus.PublishConfigRequest(_activeConnectionId,
                new Dictionary<string, object> { ["action"] = "hvStop" });
        }
    }

    private void OnPause(object? sender, RoutedEventArgs e)
    {
        // WELVALIX: disabled in the UI.
    }
    private void OnStop(object? sender, RoutedEventArgs e)
    {
        // WELVALIX: disabled in the UI.
    }
    private void OnRunStop(object? sender, RoutedEventArgs e)
    {
        // WELVALIX: disabled in the UI.
    }

    private void OnToggleAdvanced(object? sender, RoutedEventArgs e)
    {
        if (_descriptors != null &&
            _descriptors.TryGetValue(_activeInstrument, out var descriptor) &&
            !string.IsNullOrEmpty(descriptor.Smorgasbord.HelpAnchor))
        {
            _ = descriptor.Smorgasbord.HelpAnchor;
        }
        // The visible effect comes from ToggleAdvanced. The button is redrawn by
        // ApplyAdvancedVisuals whenever the manager reports the "Advanced" name.
        _buttonState.ToggleAdvanced();
    }

    /// <summary>
    /// Cursor tiles cycle through their states in the manager, and the tile look follows through
    /// ApplyXCursorVisuals or ApplyYCursorVisuals.
    /// </summary>
    private void OnToggleXCursors(object? sender, RoutedEventArgs e) => _buttonState.CycleXCursors();
    private void OnToggleYCursors(object? sender, RoutedEventArgs e) => _buttonState.CycleYCursors();

    private void OnToggleSlope(object? sender, RoutedEventArgs e) { /* No-op — slope tile state set only via ButtonStateManager. */ }
    private void OnToolbarInfo(object? sender, RoutedEventArgs e) { /* No-op — Info tile state set only via ButtonStateManager. */ }
    private void ApplyInfoVisuals() =>
        _tileRegistry.OnStateChanged("Info", _buttonState.GetInfoVisuals());
    private void ApplyHfeVisuals() =>
        _tileRegistry.OnStateChanged("hFE", _buttonState.GetHfeVisuals());
    private void ApplyVaVisuals() =>
        _tileRegistry.OnStateChanged("VA", _buttonState.GetVaVisuals());
    
    /// <summary>Save-trace plot capture tile handler.</summary>
    private void OnToolbarPngCapture(object? sender, RoutedEventArgs e)
    {
        FlashExportTile("PngCapture");
    }

    /// <summary>CSV export tile handler.</summary>
    private void OnToolbarCsvExport(object? sender, RoutedEventArgs e)
    {
        FlashExportTile("CsvExport");
    }


    private void OnToolbarHfe(object? sender, RoutedEventArgs e)
    {
        // hFE and VA toggle in the manager, and their tiles are redrawn by ApplyHfeVisuals and
        // ApplyVaVisuals when the matching name is reported.
        _buttonState.ToggleHfe();
    }

    private void OnToolbarVa(object? sender, RoutedEventArgs e)
    {
        _buttonState.ToggleVa();
    }

    /// <summary>Set XCursors state. 0=Off, 1=Active, 2=Latched.</summary>
    public void SetXCursorToolbarState(int state)
    {
        // Public entry for other views. The state is stored by the manager, and
        // UpdateXCursorToolbarVisuals redraws the tile on request.
        _buttonState.SetXCursorState(state);
    }

    /// <summary>Set YCursors state. 0=Off, 1=Active, 2=Latched.</summary>
    public void SetYCursorToolbarState(int state)
    {
        _buttonState.SetYCursorState(state);
    }

    /// <summary>
    /// Let callers force a tile redraw after setting cursor state directly.
    /// </summary>
    public void UpdateXCursorToolbarVisuals() => ApplyXCursorVisuals();
    public void UpdateYCursorToolbarVisuals() => ApplyYCursorVisuals();

    /// <summary>Launch the WELVALIX Settings window.</summary>
    private async void OnOpenSettings(object? sender, RoutedEventArgs e)
    {
        // The settings dialog is modal and gets the WELVALIX session. The handler awaits it, so any
        // code after the await runs once the dialog closes.
        var win = new WELVALIX.App.Views.Welvalix.WelvalixSettingsWindow(_welvalixSession);
        await win.ShowDialog(this);
    }

    /// <summary>
    /// The status text stays visible after the first call, green for success and red otherwise.
    /// </summary>
    private void ShowExportStatus(bool ok, string message)
    {
        StatusText.Text = message;
        StatusText.IsVisible = true;
        StatusText.Foreground = ok ? WelvalixColours.GreenBrush : WelvalixColours.RedBrush;
    }

    /// <summary>Visual feedback hook for the export tiles ("PngCapture" or
    /// "CsvExport").</summary>
    private void FlashExportTile(string actionType)
    {
        // WELVALIX: no flash swap — save feedback comes from the grid's note strip.
    }

    /// <summary>
    /// With an update message pending, the message is shown in a modal popup whose button opens the
    /// software page. Without one, the click opens that page directly. Failures to start the
    /// browser are swallowed.
    /// </summary>
    private void OnLogoClick(object? sender, RoutedEventArgs e)
    {
        if (_updateMessage != null)
        {
            var popup = new Window
            {
                Title = "Update Checker",
                Width = 400, Height = 180,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = new SolidColorBrush(Color.Parse("#1A1A1A"))
            };
            var sp = new StackPanel { Margin = new Avalonia.Thickness(16), Spacing = 12 };
            sp.Children.Add(new TextBlock { Text = _updateMessage, Foreground = Brushes.White, FontSize = 13, TextWrapping = TextWrapping.Wrap });
            var btn = new Button { Content = "Visit Website", Width = 120, Height = 28, HorizontalAlignment = HorizontalAlignment.Center, HorizontalContentAlignment = HorizontalAlignment.Center, Background = new SolidColorBrush(Color.Parse("#2B90DC")), Foreground = Brushes.White };
            sp.Children.Add(btn);
            popup.Content = sp;
            // The button is found again as the panel's second child, the one added just above,
            // before its click handler is attached. The handler opens the page and then closes the
            // popup.
            if (popup.Content is StackPanel hostedPanel &&
                hostedPanel.Children[1] is Button hostedButton)
            {
                hostedButton.Click += (_, _) =>
                {
                    try { Process.Start(new ProcessStartInfo("https://www.examplelabs.example/pages/software") { UseShellExecute = true }); }
                    catch { }
                    popup.Close();
                };
            }
            popup.ShowDialog(this);
        }
        else
        {
            try { Process.Start(new ProcessStartInfo("https://www.examplelabs.example/pages/software") { UseShellExecute = true }); }
            catch { }
        }
    }

    /// <summary>Open the full notifications history popup, bound to the service.</summary>
    private void ShowNotificationsPopup()
    {
        // The popup is bound to the shared notification service and shown modally. The returned
        // task is not awaited, so this method returns at once.
        var win = new NotificationsPopup();
        win.Bind(_notifications);
        win.ShowDialog(this);
    }

    /// <summary>
    /// Startup entry: a non-forced check honours both the daily preference and the once-per-day
    /// date.
    /// </summary>
    private void CheckForUpdates() { RunUpdateCheck(force: false); }

    private async void RunUpdateCheck(bool force)
    {
        // Returns with nothing done while settings are missing, even for a forced check.
        if (_settings == null) return;
        if (!force &&
            !WELVALIX.Core.Settings.UpdateCheckPreference.IsEnabled(
                _settings.General.CheckWebsiteForUpdate))
            return;
        // The date is compared as local day/month/year text, so one stamp blocks further automatic
        // checks for the rest of that local day.
        var today = DateTime.Now.ToString("dd/MM/yyyy");
        if (!force && _settings.General.DateOfLastUpdateCheck == today) return;

        try
        {
            // A fresh client with a ten-second timeout is used for each check. A timeout or
            // network error lands in the outer catch.
            using var http = new System.Net.Http.HttpClient();
            http.Timeout = TimeSpan.FromSeconds(10);
            var response = await http.GetStringAsync("https://updates.examplelabs.example/download.php?file=updater/EPIC26301_CTL503.txt");
            var lines = response.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            // Fewer than three non-empty lines (after splitting on both CR and LF) returns without
            // stamping the date, so the next automatic check tries again.
            if (lines.Length < 3) return;

            string message = string.Join("\n", lines);
            // A line containing the latest-version phrase means no update. Otherwise the whole
            // text is kept for the logo popup and the badge is shown. A forced check with no
            // update shows the text in a popup instead.
            if (!lines.Any(l => l.Contains("This is the latest version")))
            {
                _updateMessage = message;
                Dispatcher.UIThread.Post(() =>
                {
                    UpdateBadge.IsVisible = true;
                    ToolTip.SetTip(UpdateBadge, "Update available - click logo for details");
                });
            }
            else if (force)
            {
                Dispatcher.UIThread.Post(() => ShowUpdateMessagePopup(
                    "You're on the latest version of WELVALIX.\n\n" + message));
            }

            // Reached after any response of three or more lines. The date goes into memory first,
            // and a failed file write is only logged, so the in-memory date still applies for this
            // run.
            _settings.General.DateOfLastUpdateCheck = today;
            if (_settingsDir != null)
            {
                try
                {
                    WELVALIX.Core.Settings.SettingsMutator.Update(
                        Path.Combine(_settingsDir, "settings", "system_settings.json"),
                        s => s.General.DateOfLastUpdateCheck = today);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[WELVALIX] update-check date save failed: {ex.GetType().Name}: {ex.Message}");
                }
            }
        }
        catch (Exception ex)
        {
            // Failed automatic checks are silent and leave the date unstamped, so the next start
            // tries again.
            if (force)
                Dispatcher.UIThread.Post(() => ShowUpdateMessagePopup(
                    "Could not reach the update server.\n\n" + ex.Message));
        }
    }

    /// <summary>
    /// Each update and About popup reads the window icon from the embedded avares asset anew.
    /// </summary>
    private static WindowIcon LoadAppIcon()
    {
        var uri = new Uri("avares://WELVALIX26.App/Assets/Icons/watermark.ico");
        using var stream = AssetLoader.Open(uri);
        return new WindowIcon(stream);
    }

    /// <summary>Show a small modal popup with the given text and an OK button.
    /// Used for the result of a manual update check.</summary>
    private void ShowUpdateMessagePopup(string text)
    {
        var popup = new Window
        {
            Title = "Update Checker",
            Icon = LoadAppIcon(),
            Width = 420, Height = 200,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = new SolidColorBrush(Color.Parse("#1A1A1A"))
        };
        var sp = new StackPanel { Margin = new Avalonia.Thickness(16), Spacing = 12 };
        sp.Children.Add(new TextBlock
        {
            Text = text, Foreground = Brushes.White,
            FontSize = 13, TextWrapping = TextWrapping.Wrap
        });
        var btn = new Button
        {
            Content = "OK", Width = 100, Height = 28,
            Classes = { "popup" },
            HorizontalAlignment = HorizontalAlignment.Center,
            Background = new SolidColorBrush(Color.Parse("#2B90DC")),
            Foreground = Brushes.White
        };
        sp.Children.Add(btn);
        popup.Content = sp;
        // Uses the same pattern as the logo popup: the OK button is found as the second child and
        // closes the dialog.
        if (popup.Content is StackPanel hostedPanel &&
            hostedPanel.Children[1] is Button hostedButton)
        {
            hostedButton.Click += (_, _) => popup.Close();
        }
        popup.ShowDialog(this);
    }

    /// <summary>Right-click context menu opening hook — set the daily-check
    /// menu item's Header text to show the current setting as a [✓] / [   ]
    /// state.</summary>
    private void OnLogoMenuOpening(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // The header is recomputed on every opening, so it mirrors the current setting. The
        // leading spaces keep the text aligned with the ticked version.
        if (_settings == null) return;
        var daily = UpdateCheckPreference.IsEnabled(_settings.General.CheckWebsiteForUpdate);
        DailyUpdateCheckMenuItem.Header = daily
            ? "✓  Perform daily update check"
            : "      Perform daily update check"; // pad to align glyph columns
    }

    /// <summary>Click handler: "Check for updates now" — manual update
    /// check that bypasses the daily-due gate AND shows an explicit
    /// result popup so the user knows the check ran.</summary>
    private void OnCheckForUpdatesNowClick(object? sender, RoutedEventArgs e)
    {
        RunUpdateCheck(force: true);
    }

    /// <summary>Click handler for the daily-check toggle MenuItem: flips the
    /// setting and persists it.</summary>
    private void OnDailyUpdateCheckToggleClick(object? sender, RoutedEventArgs e)
    {
        if (_settings == null) return;
        _settings.General.CheckWebsiteForUpdate =
            UpdateCheckPreference.Toggle(_settings.General.CheckWebsiteForUpdate);
        if (_settingsDir != null)
        {
            // The new value is copied to a local so the mutator lambda writes exactly the value
            // this click chose. Write failures are ignored, and the in-memory toggle stands.
            var toggled = _settings.General.CheckWebsiteForUpdate;
            try
            {
                WELVALIX.Core.Settings.SettingsMutator.Update(
                    Path.Combine(_settingsDir, "settings", "system_settings.json"),
                    s => s.General.CheckWebsiteForUpdate = toggled);
            }
            catch { /* ignore */ }
        }
    }

    /// <summary>Click handler: "About WELVALIX…" — small popup with version
    /// + company info.</summary>
    private void OnAboutEpicClick(object? sender, RoutedEventArgs e)
    {
        // The version text comes from AppVersion.Branded, the same string SelectInstrument puts in
        // the window title.
        var popup = new Window
        {
            Title = "About EPIC",
            Icon = LoadAppIcon(),
            Width = 420, Height = 220,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = new SolidColorBrush(Color.Parse("#1A1A1A")),
            CanResize = false
        };
        // Authoritative display string — single source of truth in WELVALIX.Core.AppVersion.
        var sp = new StackPanel
        {
            Margin = new Avalonia.Thickness(20),
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        sp.Children.Add(new TextBlock
        {
            Text = WELVALIX.Core.AppVersion.Branded,
            FontSize = 22, FontWeight = FontWeight.Bold,
            Foreground = new SolidColorBrush(Color.Parse("#FFFF00")),
            HorizontalAlignment = HorizontalAlignment.Center
        });
        sp.Children.Add(new TextBlock
        {
            Text = "Example Labs",
            FontSize = 14,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center
        });
        sp.Children.Add(new TextBlock
        {
            Text = "www.examplelabs.example",
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.Parse("#2B90DC")),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 8, 0, 0)
        });
        var okBtn = new Button
        {
            Content = "OK",
            Width = 100, Height = 28,
            Classes = { "popup" },
            Background = new SolidColorBrush(Color.Parse("#2B90DC")),
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 16, 0, 0)
        };
        okBtn.Click += (_, _) => popup.Close();
        sp.Children.Add(okBtn);
        popup.Content = sp;
        popup.ShowDialog(this);
    }

    private void OnHelpClick(object? sender, RoutedEventArgs e)
    {
        // The flag alone drives dock visibility, button style and content. The display view may be
        // null before selection, and then only the style changes.
        _helpVisible = !_helpVisible;
        if (_displayView != null)
            _displayView.HelpDock.IsVisible = _helpVisible;
        ApplyHelpButtonActiveStyle();
        // Content is refreshed only when opening, because UpdateHelpContent returns while the dock
        // is hidden.
        if (_helpVisible) UpdateHelpContent();
    }

    private void OnColoursClick(object? sender, RoutedEventArgs e)
    {
        // Opens the colour editor on the application-wide colour store, modally and without
        // awaiting.
        var win = new ColoursWindow(App.ColourStore);
        win.ShowDialog(this);
    }

    private void ApplyHelpButtonActiveStyle()
    {
        // Active help pairs the blue background with the selected icon set, whose baked-in blue
        // matches it; inactive help restores the chrome look. The display view's own help button
        // mirrors the same flag.
        HelpButton.Background = _helpVisible ? WelvalixColours.BlueBrush : WelvalixColours.DarkBgBrush;
        var icon = _helpVisible ? GetSelectedIcon("help") : GetIcon("help");
        if (icon != null) HelpIcon.Source = icon;

        HelpButtonLabel.Foreground = _helpVisible ? WelvalixColours.WhiteBrush : WelvalixColours.GreyBrush;
        _displayView?.SetHelpActive(_helpVisible);
    }

    /// <summary>Component-driven help context update. Called from WelvalixHelpContextStore.Changed event.
    /// MainDisplayView owns its own HelpTitle/HelpContent elements.</summary>
    private void OnHelpContextChanged(object? sender, string anchor)
    {
        // Reached on the UI thread through the handler posted in the constructor. While the dock
        // is hidden, the anchor is only remembered and is rendered on the next open.
        _currentHelpContext = anchor;
        UpdateHelpContent();
    }

    public void UpdateHelpContent()
    {
        if (!_helpVisible) return;

        var context = _currentHelpContext;
        var resolved = ResolveHelpInstrument();
        Console.WriteLine($"[HELP-DIAG] _activeInstrument={_activeInstrument} resolved={resolved} context={context}");
        // Skips the redraw when neither the anchor nor the resolved instrument changed.
        // _lastHelpContext starts as "" and _helpLoadedInstrument as null, so the first visible
        // call always renders.
        if (context == _lastHelpContext && _helpLoadedInstrument == resolved) return;

        // Recorded before loading. If the manual is missing, the same anchor is still retried
        // later, because _helpLoadedInstrument stays unset and the guard above does not match.
        _lastHelpContext = context;

        // Only load manual content if resolved instrument changed OR renderer not yet initialized.
        if (_helpPanelRenderer == null || _helpLoadedInstrument != resolved)
        {
            var manualFilename = HelpResources.ManualFilename;
            // With no manual mapped, the dock shows only the formatted title. The instrument is
            // recorded, so the same instrument does not retry.
            if (manualFilename == null)
            {
                Console.WriteLine($"[HELP-DIAG] No manual file mapped for instrument '{resolved}' — help dock left blank.");
                if (_displayView != null)
                {
                    _displayView.HelpTitle.Text = FormatHelpTitle(context);
                    _displayView.HelpContent.Children.Clear();
                }
                _helpLoadedInstrument = resolved;
                return;
            }
            // Walk up from the base directory to the first folder containing help/.
            string? searchDir = AppDomain.CurrentDomain.BaseDirectory;
            // Walks every ancestor of the base directory, without a level limit, to the nearest
            // one holding help/.
            while (searchDir != null && !System.IO.Directory.Exists(System.IO.Path.Combine(searchDir, "help")))
                searchDir = System.IO.Path.GetDirectoryName(searchDir);
            if (searchDir == null) return;
            var helpDir = System.IO.Path.Combine(searchDir, "help");
            var manualPath = System.IO.Path.Combine(helpDir, manualFilename);
            if (!System.IO.File.Exists(manualPath)) return;
            // A new renderer parses the whole manual once. Later anchor changes for the same
            // instrument only render a section from it.
            _helpPanelRenderer = new Controls.WelvalixHelpPanel();
            _helpPanelRenderer.LoadMarkdown(manualPath, helpDir);
            _helpLoadedInstrument = resolved;
        }

        if (_displayView != null)
        {
            _displayView.HelpTitle.Text = FormatHelpTitle(context);
            // The renderer is non-null here, because every path that would leave it null has
            // returned above.
            _helpPanelRenderer!.RenderSectionInto(context, _displayView.HelpContent);
        }
    }

    /// <summary>Resolve which instrument the help dock is for. Walks the active
    /// experiment for a CTL503 / SPA100 / SPA120 instrument and returns its
    /// type; otherwise returns "DISPLAY". Pure helper — no state.</summary>
    private string ResolveHelpInstrument()
    {
        // After selection _activeInstrument is "DISPLAY", so the experiment's instruments are
        // scanned in list order and the first CTL503, SPA100 or SPA120 type wins. A failure is
        // logged, and the result falls back to "DISPLAY".
        if (_activeInstrument != "DISPLAY") return _activeInstrument;
        try
        {
            var exp = LoadActiveExperiment();
            var instruments = exp?.Instruments;
            if (instruments != null && instruments.Count > 0)
            {
                foreach (var cfg in instruments)
                {
                    var t = cfg.InstrumentType;
                    if (t == "CTL503" || t == "SPA100" ||
                        t == "SPA120") return t;
                }
            }
        }
        catch (Exception ex) { Console.WriteLine($"[HELP-DIAG] ResolveHelpInstrument failed: {ex.Message}"); }
        return "DISPLAY";
    }

    /// <summary>Title-case every hyphen-delimited segment of a help anchor so
    /// "about-trace-datasets" renders as "About Trace Datasets". Pure helper —
    /// no state.</summary>
    private static string FormatHelpTitle(string context)
    {
        // Only the first letter of each segment changes, so "getting-started" becomes "Getting
        // Started". Empty segments pass through unchanged, so "a--b" becomes "A  B" with two
        // spaces.
        return string.Join(' ', context
            .Split('-')
            .Select(w => w.Length > 0 ? char.ToUpper(w[0]) + w[1..] : w));
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Escape is handled in priority order: a running UI test is cancelled first, then an
        // in-progress plan-editor create, and only then is an open help dock closed. Each branch
        // marks the key handled, so the lower priorities are skipped.
        if (e.Key == Key.Escape)
        {
            if (_activeTestHarness != null)
            {
                TryCancelTest();
                e.Handled = true;
                return;
            }
            // Escape cancels an in-progress create in the plan editor first.
            if (WELVALIX.App.Views.Welvalix.WelvalixPlanEditor.Instance.CancelActiveCreate())
            {
                e.Handled = true;
                return;
            }
            if (_helpVisible)
            {
                _helpVisible = false;
                if (_displayView != null)
                    _displayView.HelpDock.IsVisible = false;
                ApplyHelpButtonActiveStyle();
                e.Handled = true;
            }
        }
        // Ctrl+T starts the UI test suite or, if one is running, cancels it. The task is not
        // awaited, so the key handler returns at once.
        if (e.Key == Key.T && e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            e.Handled = true;
            _ = RunUiTest();
        }
    }

    /// <summary>Called by sweep completion to enforce power limit.</summary>
    public void CheckPowerLimit(double actualPower, double powerLimit, double pulseLength)
    {
        // A run is blocked only when power strictly exceeds the limit.
        _runBlocked = actualPower > powerLimit;
        if (_runBlocked)
        {
            // Advice depends on pulse length: 0 suggests pulsed mode, 300 µs or more suggests a
            // shorter pulse, and anything between suggests lower voltage or current. For 12.5 W
            // against a 10 W limit with a 100 µs pulse, the reason reads "Power (12.5W) exceeds
            // the 10.0W limit." followed by the voltage/current advice.
            var advice = pulseLength == 0
                ? "Try enabling pulsed mode (e.g. 300µs) to reduce average power dissipation."
                : pulseLength >= 300e-6
                    ? "Try using a shorter pulse (80µs) or reducing voltage/current."
                    : "Try reducing maximum voltage or maximum current.";
            _runBlockedReason =
                $"Power ({actualPower:F1}W) exceeds the {powerLimit:F1}W limit.\n\n{advice}";
            // The label changes only while Run is at state 1. In other states the reason is stored
            // but the Run label is left alone.
            if (_buttonState.GetRunState() == 1)
            {
                RunLabel.Text = "Run Blocked";
                RunLabel.Foreground =
                    GreyText;
            }
        }
        else
        {
            _runBlockedReason = "";
            if (_buttonState.GetRunState() == 1)
            {
                RunLabel.Text = "Run?";
                RunLabel.Foreground = WhiteText;
            }
        }
    }

    /// <summary>Ctrl+T test trigger: starts the full UI test suite, or cancels
    /// the one already running.</summary>
    private async Task RunUiTest()
    {
        // A second trigger while a run is active cancels it and clears the field instead of
        // starting another run.
        if (_activeTestHarness != null)
        {
            _activeTestHarness.Cancel();
            Console.WriteLine("[TEST] *** CANCEL REQUESTED ***");
            _activeTestHarness = null;
            return;
        }
        // Otherwise the field is set for the length of RunAll, so Escape and Ctrl+T can find the
        // running harness.
        var harness = new WELVALIX.App.Testing.UiTestHarness(this);
        _activeTestHarness = harness;
        await WELVALIX.App.Testing.UiTestSuite.RunAll(harness);
        if (ReferenceEquals(_activeTestHarness, harness))
            _activeTestHarness = null;
    }

    private void TryCancelTest()
    {
        // The Escape path: the same cancel as a second Ctrl+T, clearing the field so the next
        // Ctrl+T starts a fresh run.
        if (_activeTestHarness != null)
        {
            _activeTestHarness.Cancel();
            Console.WriteLine("[TEST] *** CANCEL REQUESTED (Escape) ***");
            _activeTestHarness = null;
        }
    }

    /// <summary>Bus consumer that forwards every message to a handler delegate.</summary>
    private sealed class Ctl503BusUiConsumer : IMessageConsumer
    {
        private readonly Action<WelvalixMessage> _handler;

        public Ctl503BusUiConsumer(Action<WelvalixMessage> handler)
        {
            _handler = handler;
        }

        /// <summary>
        /// Every message reaches the handler unfiltered, and the handler itself decides what to
        /// ignore.
        /// </summary>
        public void OnMessage(WelvalixMessage message)
        {
            _handler(message);
        }
    }
}
