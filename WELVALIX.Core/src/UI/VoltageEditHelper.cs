/*
 * Holds a supply voltage as an index into VoltageSteps or as a custom value that overrides it.
 * ApplyCustomVoltage checks the sign, rejects magnitudes above ScottyThreshold, clamps the value
 * and records the nearest step. Stepping up or down leaves custom mode and lands on a neighbouring
 * table step.
 */
using System;

namespace WELVALIX.Core.UI;

public class VoltageEditHelper
{
    public const double MinAllowed = 3.0;
    public const double MaxAllowed = 100.0;
    public const double ScottyThreshold = 125.0;
    public static readonly double[] VoltageSteps = { 3.0, 6.5, 13, 20, 30, 40, 50, 60, 70, 80, 90, 100 };

    public int VoltageId { get; set; } = 4;
    public bool PolarityNegative { get; set; } = true;
    public double? CustomVoltage { get; set; }

    public enum EditResult
    {
        Applied,
        InvalidInput,
        WrongPolarity,
        ScottyRejected
    }

    public EditResult ApplyCustomVoltage(string input)
    {
        if (!ValueParser.TryParseNumeric(input, out double v))
            return EditResult.InvalidInput;

        // The sign comes from the raw text; an entered zero skips this check and is later raised
        // to MinAllowed.
        bool inputNeg = input.Trim().StartsWith("-");
        if (inputNeg != PolarityNegative && v != 0)
            return EditResult.WrongPolarity;

        v = Math.Abs(v);

        // This is checked before clamping, so 110 is clamped to 100 but 130 is rejected.
        if (v > ScottyThreshold)
            return EditResult.ScottyRejected;

        if (v < MinAllowed) v = MinAllowed;
        if (v > MaxAllowed) v = MaxAllowed;

        CustomVoltage = Math.Round(v, 1);
        // The index comes from the unrounded value: 9.75 stores 9.8 as the custom voltage, and
        // because it ties between 6.5 and 13, it keeps index 1.
        VoltageId = ValueParser.FindClosestIndex(VoltageSteps, v);
        return EditResult.Applied;
    }

    public double GetCurrentVoltage()
        => CustomVoltage ?? VoltageSteps[VoltageId];

    public void StepUp()
    {
        if (CustomVoltage != null)
        {
            // Picks the first step above the custom value, so 25 goes to 30; when no step is
            // higher, the loop leaves the last index.
            VoltageId = 0;
            for (int i = 0; i < VoltageSteps.Length; i++)
            {
                if (VoltageSteps[i] > CustomVoltage.Value)
                {
                    VoltageId = i;
                    break;
                }
                VoltageId = i;
            }
            CustomVoltage = null;
        }
        else if (VoltageId < VoltageSteps.Length - 1)
        {
            VoltageId++;
        }
    }

    public void StepDown()
    {
        if (CustomVoltage != null)
        {
            // Picks the highest step below the custom value, so 25 goes to 20; at or under 3 it
            // stays at index 0.
            VoltageId = 0;
            for (int i = VoltageSteps.Length - 1; i >= 0; i--)
            {
                if (VoltageSteps[i] < CustomVoltage.Value)
                {
                    VoltageId = i;
                    break;
                }
            }
            CustomVoltage = null;
        }
        else if (VoltageId > 0)
        {
            VoltageId--;
        }
    }

    public string FormatDisplay()
    {
        double v = GetCurrentVoltage();
        string pol = PolarityNegative ? "-" : "";
        // Custom values show one decimal, as in "-9.8 V", while table steps use G, as in "-13 V".
        return CustomVoltage != null ? $"{pol}{v:F1} V" : $"{pol}{v:G} V";
    }
}
