/*
 * Tracks whether the transport shows live data or a recorded file, together with a newest-first
 * file list and an index into it. Live always pairs with index -1. LoadIndex is the only way into
 * Playback, and it enters with an index clamped into the list. SetFiles replaces the list and
 * clamps the index without changing the mode. The navigation methods map "newer" to index - 1 and
 * "older" to index + 1. The lit, nav and amber flags are computed on every read from the mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WELVALIX.Core.Recording;

/// <summary>
/// The Play↔Live transport state and the file index.
///
/// View-only: recording is independent of the transport, and navigation
/// never switches recording on or off.
///
///   * Live     → the transport shows in-flight data (file index parked at −1).
///   * Playback → the transport shows the loaded UTR file; Index 0 = newest.
///
/// Nav is enabled only in Playback.
/// </summary>
public sealed class SystemTransportState
{
    public enum Mode
    {
        Live,
        Playback,
    }

    /// <summary>Which content the message stream shows. Independent of the recording state.</summary>
    public Mode Transport { get; private set; } = Mode.Live;
    /// <summary>Index into Files (0 = newest). Meaningful only when Transport == Playback.</summary>
    public int Index => _index;
    public IReadOnlyList<string> Files => _files;
    /// <summary>
    /// Null while live, or whenever the index falls outside the list, for example after an empty
    /// SetFiles.
    /// </summary>
    public string? CurrentFile =>
        _index >= 0 && _index < _files.Length ? _files[_index] : null;

    public bool LiveLit     => Transport == Mode.Live;
    public bool FileLit     => Transport == Mode.Playback;
    public bool NavEnabled => Transport == Mode.Playback;

    /// <summary>
    /// True when the transport is live while the recording is paused.
    /// </summary>
    public bool LiveAmber(SystemRecordingState recording) =>
        Transport == Mode.Live && recording == SystemRecordingState.Paused;

    /// <summary>
    /// Refreshes the newest-first file listing. The index stays put, clamped
    /// to the new range; an empty listing resets it to −1.
    /// </summary>
    public void SetFiles(IReadOnlyList<string>? files)
    {
        // ToArray takes a copy, so later changes to the caller's list do not reach this state.
        _files = files == null ? Array.Empty<string>() : files.ToArray();
        if (_files.Length == 0)
        {
            _index = -1;
            return;
        }
        // For example, index 4 with a new 3-file list becomes 2, while index -1 stays -1.
        if (_index >= 0) _index = Math.Min(_index, _files.Length - 1);
    }

    public void GoLive() { Transport = Mode.Live; _index = -1; }

    public void LoadIndex(int index)
    {
        if (_files.Length == 0) return;
        // For example, -1 becomes 0, and 9 with 4 files becomes 3.
        _index = Math.Clamp(index, 0, _files.Length - 1);
        Transport = Mode.Playback;
    }

    public void LoadNewest()
    {
        if (_files.Length == 0) return;
        LoadIndex(0);
    }

    /// <summary>
    /// From live: load the newest recording. In playback: step to the next
    /// newer one, clamped at the newest. No-op when there are no recordings.
    /// </summary>
    public void NavNewer()
    {
        if (_files.Length == 0) return;
        // Newer means a lower index; at index 0, LoadIndex(-1) clamps back to 0.
        if (Transport == Mode.Live) LoadIndex(0);
        else LoadIndex(_index - 1);
    }

    /// <summary>
    /// From live: load the newest recording. In playback: step to the next
    /// older file, clamped at the oldest. No-op in an empty folder.
    /// </summary>
    public void NavOlder()
    {
        if (_files.Length == 0) return;
        // Older means a higher index; at the last file the clamp holds it in place.
        if (Transport == Mode.Live) LoadIndex(0);
        else LoadIndex(_index + 1);
    }

    private string[] _files = Array.Empty<string>();
    private int _index = -1;
}
