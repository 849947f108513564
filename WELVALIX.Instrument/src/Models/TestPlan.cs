/*
 * Groups a plan's test points in list order with its file name, variant and board image path.
 */
using System.Collections.Generic;

namespace WELVALIX.Instrument.Models;

/// <summary>
/// An ordered list of test points to run against a DUT.
/// </summary>
public sealed class TestPlan
{
    public string FileName { get; set; } = "";
    public WelvalixVariant Variant { get; set; }
    public string PcbImagePath { get; set; } = "";
    public List<TestPoint> TestPoints { get; set; } = new();
}
