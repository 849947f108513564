/*
 * Listens to all bus traffic and saves the JSON payload of every automation.start message as a
 * file in a runs folder under the current root. A runSequence payload is named from its own
 * experimentName and utcTimestamp header, falling back to clock-and-source naming; a workflow
 * payload always uses clock and source. Every failure is swallowed, and the subscription lasts
 * from construction until Dispose.
 */
using System.Globalization;
using System.Text.Json;
using WELVALIX.Core.Comms;

namespace WELVALIX.Core.Automation;

/// <summary>
/// Every run leaves a durable, self-describing record.
/// Subscribes to <c>automation.start</c> on the bus and persists each
/// arriving run payload under <c>{library root}/runs/</c>.
///
/// Writes synchronously inside <see cref="OnMessage"/>, so with inline bus
/// delivery the audit file exists as soon as the publish returns.
/// </summary>
public sealed class WorkflowAuditWriter : IMessageConsumer, IDisposable
{
    private readonly IBus _bus;
    /// <summary>
    /// Called on every write, so a changed root takes effect for the next run; a null or empty root
    /// skips saving.
    /// </summary>
    private readonly Func<string> _rootProvider;
    private readonly Action<string, string> _writeFile;
    private readonly Func<DateTime> _now;

    /// <param name="writeFile">
    /// Seam for file IO (defaults to File.WriteAllText) — tests inject a
    /// no-disk fake.
    /// </param>
    /// <param name="now">Seam for the clock (defaults to DateTime.UtcNow.)</param>
    public WorkflowAuditWriter(
        IBus bus,
        Func<string> rootProvider,
        Action<string, string>? writeFile = null,
        Func<DateTime>? now = null)
    {
        _bus = bus ?? throw new ArgumentNullException(nameof(bus));
        _rootProvider = rootProvider ?? throw new ArgumentNullException(nameof(rootProvider));
        _writeFile = writeFile ?? DefaultWriteFile;
        _now = now ?? (() => DateTime.UtcNow);
        // Subscribing in the constructor makes the instance live as soon as it is built; Dispose
        // is the only way to stop it.
        _bus.Subscribe("*", this);
    }

    public void OnMessage(WelvalixMessage m)
    {
        // Every other message type from every source arrives here too and is dropped.
        if (m.Type != "automation.start")
        {
            return;
        }
        // A runSequence string is preferred; a workflow string is still
        // persisted when no runSequence string is present.
        if (m.Fields.TryGetValue("runSequence", out var runSeqObj) && runSeqObj is string runSeqJson)
        {
            TryWriteRunSequence(runSeqJson, m.Src);
        }
        else if (m.Fields.TryGetValue("workflow", out var wfObj) && wfObj is string wfJson)
        {
            TryWriteLegacyWorkflow(wfJson, m.Src);
        }
    }

    /// <summary>
    /// A RunSequence is self-describing (its header carries the
    /// identity), so the filename is derived from it directly.
    /// </summary>
    private void TryWriteRunSequence(string runSequenceJson, string src)
    {
        try
        {
            var root = _rootProvider();
            if (string.IsNullOrEmpty(root)) return;
            var runsDir = Path.Combine(root, "runs");
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(runsDir);
            var (experiment, utc) = ParseHeader(runSequenceJson);
            // Header-derived filename matches the RunSequence's own identity; falls
            // back to a timestamped/src filename only if the header can't be read.
            string fileName;
            if (!string.IsNullOrEmpty(experiment) && !string.IsNullOrEmpty(utc))
            {
                // For experimentName "dac/trim" and utcTimestamp "12:30" the file is
                // "dac_trim_12_30.json"; a second run with the same header overwrites it with the
                // default writer.
                fileName = Sanitise(experiment!) + "_" + Sanitise(utc!) + ".json";
            }
            else
            {
                // Hyphens stand in for colons so the time fits a file name; at one-second
                // resolution, two runs from the same source in the same second get the same name.
                var stamp = _now().ToString("yyyy-MM-ddTHH-mm-ss", CultureInfo.InvariantCulture);
                fileName = stamp + "_" + Sanitise(src) + ".json";
            }
            var path = Path.Combine(runsDir, fileName);
            // The payload is written unchanged, so the file holds exactly the published JSON text.
            _writeFile(path, runSequenceJson);
        }
        catch
        {
            // Audit record is best-effort; never propagate a parse/IO failure
            // back into the publishing thread.
        }
    }

    /// <summary>
    /// Legacy path — persist a JSON-string Workflow payload under the
    /// timestamp_src filename scheme.
    /// </summary>
    private void TryWriteLegacyWorkflow(string workflowJson, string src)
    {
        try
        {
            var root = _rootProvider();
            if (string.IsNullOrEmpty(root)) return;

            var runsDir = Path.Combine(root, "runs");
            Directory.CreateDirectory(runsDir);

            var stamp = _now().ToString("yyyy-MM-ddTHH-mm-ss", CultureInfo.InvariantCulture);
            var safeSrc = Sanitise(src);
            var path = Path.Combine(runsDir, stamp + "_" + safeSrc + ".json");
            _writeFile(path, workflowJson);
        }
        catch
        {
            // Audit record is best-effort; never propagate a parse/IO failure
            // back into the publishing thread.
        }
    }

    /// <summary>
    /// Reads the RunSequence header — experimentName and utcTimestamp —
    /// straight from the JSON, so the audit filename needs no second source
    /// of truth. Returns nulls per-field if missing.
    /// </summary>
    private static (string? experiment, string? utc) ParseHeader(string runSequenceJson)
    {
        try
        {
            // Invalid JSON throws here and lands in the catch, giving two nulls and therefore the
            // fallback filename.
            using var doc = JsonDocument.Parse(runSequenceJson);
            var root = doc.RootElement;
            // Only string values count, so a number or missing property gives null; a non-object
            // root makes TryGetProperty throw, which is also caught.
            var experiment = root.TryGetProperty("experimentName", out var en) && en.ValueKind == JsonValueKind.String ? en.GetString() : null;
            var utc = root.TryGetProperty("utcTimestamp", out var ut) && ut.ValueKind == JsonValueKind.String ? ut.GetString() : null;
            return (experiment, utc);
        }
        catch
        {
            return (null, null);
        }
    }

    public void Dispose()
    {
        // Removes this writer from the bus, so later automation.start messages are no longer
        // saved.
        _bus.Unsubscribe(this);
    }

    /// <summary>
    /// Replaces ':' (from ISO-8601 timestamps) and path separators;
    /// falls back to "unknown" for null/empty src.
    /// </summary>
    private static string Sanitise(string src)
    {
        // Only colon, backslash and slash are replaced, e.g. "COM3:dmm/1" becomes "COM3_dmm_1";
        // all other characters pass through unchanged.
        if (string.IsNullOrEmpty(src)) return "unknown";
        return src
            .Replace(':', '_')
            .Replace('\\', '_')
            .Replace('/', '_');
    }

    private static void DefaultWriteFile(string path, string content)
    {
        // File.WriteAllText creates the file or replaces an existing one in one call.
        System.IO.File.WriteAllText(path, content);
    }
}
