/*
 * Appends each bus message as one JSON line to the currently open file. One lock serializes Start,
 * Rename, Stop and writes, so a line never lands in a file while it is being switched. Start and
 * Rename close the old writer before opening the next one, and every writer flushes after each
 * line. Messages that arrive while no file is open are dropped.
 */
namespace WELVALIX.Core.Comms;

/// <summary>
/// Writes JSONL messages to a file. When gating is enabled, messages carrying an
/// integer recordingState other than 1 are skipped; config reply messages are always
/// written regardless of recording state.
/// </summary>
public sealed class SessionFileConsumer : IMessageConsumer, IDisposable
{
    private StreamWriter? _writer;
    private readonly object _lock = new();
    private string? _currentPath;
    /// <summary>When true, non-config-reply messages are gated on recordingState field.</summary>
    private readonly bool _gateOnRecordingState;

    /// <summary>
    /// Passing false writes every message whatever its recordingState.
    /// </summary>
    public SessionFileConsumer(bool gateOnRecordingState = true)
    {
        _gateOnRecordingState = gateOnRecordingState;
    }

    public string? CurrentPath { get { lock (_lock) return _currentPath; } }

    /// <summary>
    /// Start a new file. Flushes & closes the previous file first.
    /// </summary>
    public void Start(string filePath)
    {
        lock (_lock)
        {
            _writer?.Flush();
            _writer?.Close();
            _currentPath = filePath;
            // Append mode keeps existing content, so starting on an existing path continues that
            // file instead of truncating it.
            _writer = new StreamWriter(filePath, append: true) { AutoFlush = true };
        }
    }

    /// <summary>
    /// Write a message. Non-config-reply messages are gated by the recordingState field:
    /// if recordingState is an integer other than 1, the message is not written.
    /// Config reply messages are always written regardless of recording state.
    /// </summary>
    public void OnMessage(WelvalixMessage message)
    {
        // Only an int recordingState other than 1 blocks a message; a missing field, a value of 1,
        // or a value of another type such as long lets it through.
        lock (_lock)
        {
            // Config reply messages are always written regardless of recording state.
            if (_gateOnRecordingState && message.Type != "configReply" &&
                message.Fields.TryGetValue("recordingState", out var rs) && rs is int rsInt && rsInt != 1)
                return;

            var w = _writer;
            if (w is null) return;
            w.WriteLine(message.ToJsonLine());
        }
    }

    /// <summary>
    /// Rename the current file to a new path. Flushes & closes the current
    /// file, performs the File.Move, then reopens the new path in append mode
    /// without losing what was already written.
    /// No-op when no file is currently open.
    /// </summary>
    public void Rename(string newPath)
    {
        lock (_lock)
        {
            // Stop nulls the writer but leaves _currentPath set, so Rename after Stop does nothing
            // and CurrentPath still reports the old path.
            if (_currentPath is null || _writer is null) return;
            _writer.Flush();
            _writer.Close();
            // The writer is closed first so the file is not held open during the move.
            try
            {
                File.Move(_currentPath, newPath);
            }
            catch
            {
                _writer = new StreamWriter(_currentPath, append: true) { AutoFlush = true };
                throw;
            }
            _currentPath = newPath;
            _writer = new StreamWriter(newPath, append: true) { AutoFlush = true };
        }
    }

    /// <summary>Stop recording and close the file.</summary>
    public void Stop()
    {
        lock (_lock)
        {
            _writer?.Flush();
            _writer?.Close();
            _writer = null;
        }
    }

    public void Dispose() => Stop();
}
