/*
 * How a time axis or readout shows time: elapsed since the start, local clock or UTC clock.
 */
namespace WELVALIX.Core.Presentation;

public enum TimeDisplayFormat { Elapsed, Local, Utc }
