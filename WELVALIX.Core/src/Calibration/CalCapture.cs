/*
 * Keeps the latest reference and raw pair recorded for each cal-step ID in one dictionary; Record
 * overwrites an entry, while TryGet, Has, Count and Ids read from it.
 */
namespace WELVALIX.Core.Calibration;

/// <summary>
/// One captured snapshot pair for a cal step: the reference value the master
/// reported and the raw value the device reported.
///
/// Reference is in the master's units; Raw is whatever scale / resolution the
/// device's own instrument uses.
/// </summary>
public readonly record struct CalCapture(double Reference, double Raw);

/// <summary>
/// Store of captured snapshots, keyed by cal-step ID. Recording a step again
/// replaces its earlier capture.
/// </summary>
public sealed class CalCaptureStore {
	private readonly Dictionary<string, CalCapture> _byId = new();

	public void Record(string stepId, double reference, double raw) => _byId[stepId] = new CalCapture(reference, raw);

	/// <summary>
	/// On a miss TryGet returns false and leaves capture at its default, with both values 0.
	/// </summary>
	public bool TryGet(string stepId, out CalCapture capture) => _byId.TryGetValue(stepId, out capture);

	public bool Has(string stepId) => _byId.ContainsKey(stepId);

	public int Count => _byId.Count;

	/// <summary>
	/// This is the dictionary's live key collection, so it reflects later Record calls.
	/// </summary>
	public IReadOnlyCollection<string> Ids => _byId.Keys;
}
