/*
 * Collects streamed splash text into at most maxLines complete, non-blank lines, keeping the
 * newest. Text with no newline waits in a partial buffer until a later Append ends it. Changed
 * fires only when a line was added.
 */
namespace WELVALIX.Core.UI;

/// <summary>
/// Owns line buffering and raw-text filtering for splash diagnostic output.
/// Avalonia-free; the splash window provides a UI proxy as consumer.
/// </summary>
public sealed class SplashLineBuffer
{
    private readonly int _maxLines;
    private readonly object _gate = new();
    private readonly LinkedList<string> _lines = new();
    private string _partial = "";

    public SplashLineBuffer(int maxLines = 6)
    {
        // Values below 1 are raised to 1, so at least one line is always retained.
        _maxLines = Math.Max(1, maxLines);
    }

    public event Action? Changed;

    public IReadOnlyList<string> Lines
    {
        get
        {
            lock (_gate)
                return new List<string>(_lines);
        }
    }

    public void Append(string text)
    {
        if (string.IsNullOrEmpty(text))
            return;

        var changed = false;
        lock (_gate)
        {
            // Removing carriage returns makes CRLF and LF input split the same way, and a lone
            // '\r' never ends a line.
            _partial += text.Replace("\r", "");
            int newlineIndex;
            while ((newlineIndex = _partial.IndexOf('\n')) >= 0)
            {
                // Example: Append("a\nb") stores "a" and keeps "b" as partial; a later
                // Append("c\n") then stores "bc".
                var line = _partial[..newlineIndex].TrimEnd();
                _partial = _partial[(newlineIndex + 1)..];
                if (line.Length == 0)
                    continue;

                _lines.AddLast(line);
                // The oldest lines are dropped first, so with maxLines 6 the seventh line pushes
                // out the first.
                while (_lines.Count > _maxLines)
                    _lines.RemoveFirst();
                changed = true;
            }
        }

        // The event is raised after the lock is released, so a handler reading Lines does not run
        // while the gate is held.
        if (changed)
            Changed?.Invoke();
    }
}
