/*
 * Decides which recorded file the message store shows, by keeping a SystemTransportState and
 * turning its selection into store loads through injected callbacks. Each navigation entry point
 * first moves the state. ApplySelection then resolves CurrentFile through toFullPath and loadFile,
 * hands the messages to loadIntoStore and raises Changed, which SystemTransportBusAdapter turns
 * into a bus message. Recording changes arrive through OnRecordingStateChanged: a start goes live,
 * and a stop defers a rescan and a load of the newest file. Going live never calls the store
 * callbacks; only selecting a file replaces the store.
 */
using System;
using System.Collections.Generic;
using WELVALIX.Core.Comms;

namespace WELVALIX.Core.Recording;

/// <summary>
/// The Play↔Live transport controller. It owns which recorded file is loaded
/// and in which mode; loading a file replaces the message store through the
/// supplied callbacks.
/// </summary>
public sealed class SystemPlaybackController
{
    private readonly Action<IReadOnlyList<WelvalixMessage>>       _loadIntoStore;
    private readonly Func<string, IReadOnlyList<WelvalixMessage>> _loadFile;
    private readonly Func<IReadOnlyList<string>>             _listFiles;
    private readonly Func<string, string>                    _toFullPath;
    private readonly Action<Action>                          _deferReload;
    private readonly SystemTransportState                    _state = new();

    /// <param name="loadIntoStore">Replaces the message store with the given
    /// file's messages.</param>
    /// <param name="loadFile">Reads + deserialises one UTR file (full path).</param>
    /// <param name="listFiles">UTR filenames, newest first.</param>
    /// <param name="toFullPath">filename → full path.</param>
    /// <param name="deferReload">
    /// Runs a reload behind any pending messages. Defaults to inline, for
    /// callers and tests that have no queue.</param>
    public SystemPlaybackController(
        Action<IReadOnlyList<WelvalixMessage>>       loadIntoStore,
        Func<string, IReadOnlyList<WelvalixMessage>> loadFile,
        Func<IReadOnlyList<string>>             listFiles,
        Func<string, string>                    toFullPath,
        Action<Action>?                         deferReload = null)
    {
        _loadIntoStore = loadIntoStore;
        _loadFile      = loadFile;
        _listFiles     = listFiles;
        _toFullPath    = toFullPath;
        // Without deferReload, the newest-file reload runs synchronously inside
        // OnRecordingStateChanged.
        _deferReload   = deferReload ?? (a => a());
    }

    /// <summary>
    /// A recording start returns the transport to live; a stop reloads the
    /// newest file, deferred behind the recording's pending messages.
    /// A pause changes nothing.
    /// </summary>
    public void OnRecordingStateChanged(SystemRecordingState next)
    {
        // Paused matches neither branch, as does any other value, so both leave the transport
        // untouched.
        if (next == SystemRecordingState.Recording)
            EnterLive();
        else if (next == SystemRecordingState.Idle)
            _deferReload(AutoReloadNewest);
    }

    private void AutoReloadNewest()
    {
        // Rescanning first lets the listing include files written since the last scan; LoadNewest
        // then selects index 0.
        RefreshFiles();
        _state.LoadNewest();
        ApplySelection();
    }

    /// <summary>
    /// This is the live instance, not a copy. Changing it directly would skip the store load and
    /// the Changed event that the controller methods pair with each change.
    /// </summary>
    public SystemTransportState State => _state;

    /// <summary>Raised after any state change (the bus adapter publishes).</summary>
    public event Action? Changed;

    /// <summary>Re-reads the UTR folder listing into the state.</summary>
    public void RefreshFiles()
    {
        // This updates the listing and clamps the index only; it neither reloads the store nor
        // raises Changed.
        _state.SetFiles(_listFiles());
    }

    /// <summary>Returns the transport to live. Navigation only; recording
    /// is not affected.</summary>
    public void EnterLive()
    {
        // GoLive also parks the index at -1, so CurrentFile becomes null.
        _state.GoLive();
        Changed?.Invoke();
    }

    /// <summary>Rescans the folder and loads the newest file.</summary>
    public void StartupAutoLoad()
    {
        // Same sequence as AutoReloadNewest but run immediately. With an empty folder nothing is
        // loaded, yet Changed still fires.
        RefreshFiles();
        _state.LoadNewest();
        ApplySelection();
    }

    public void NavOlder()
    {
        // From live this opens the newest file, index 0. At the oldest file the clamp keeps the
        // index, and the same file is reloaded.
        _state.NavOlder();
        ApplySelection();
    }

    public void NavNewer()
    {
        _state.NavNewer();
        ApplySelection();
    }

    /// <summary>Load the UTR file at a specific folder index (0 = newest).</summary>
    public void LoadIndex(int index)
    {
        // Out-of-range indices are clamped; for example, 5 with 3 files loads index 2.
        _state.LoadIndex(index);
        ApplySelection();
    }

    /// <summary>
    /// Loads the current file, if any, even when it is unchanged, then raises
    /// <see cref="Changed"/>.
    /// </summary>
    private void ApplySelection()
    {
        // There is no comparison with the previous file, so reaching either end of the list
        // re-reads that file and replaces the store again.
        var file = _state.CurrentFile;
        if (file != null)
            _loadIntoStore(_loadFile(_toFullPath(file)));
        Changed?.Invoke();
    }
}
