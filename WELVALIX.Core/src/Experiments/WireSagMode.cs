/*
 * Selects one of the two wire-sag modes, GravityDown or ChordPerpendicular.
 */
namespace WELVALIX.Core.Experiments;

public enum WireSagMode { GravityDown, ChordPerpendicular }
