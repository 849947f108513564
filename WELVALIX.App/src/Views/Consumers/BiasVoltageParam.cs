/*
 * Turns a voltage edit control's name "<prefix>_voltage" into the parameter name
 * "<prefix>.setVoltage", returning null when the name does not fit that form.
 */
using System;

namespace WELVALIX.App.Views.Consumers;

/// <summary>
/// Maps a bias-tweaks LineEdit's Avalonia.Name to the Python orchestrator
/// dotted param name it should publish to. Mirrors Python's
/// <c>for(BV, n) connect(editingFinished, setter.setVoltage)</c>
/// from welvalix_app/ui/tab_setup_builder.py:817-821.
///
/// LineEdit names follow "bvN_voltage" where N is 1 or 2; the dotted
/// param name is "bvN.setVoltage". A bad / unparseable name returns
/// null so the caller can skip without crashing.
/// </summary>
public static class BiasVoltageParam
{
    private const string Suffix = "_voltage";

    public static string? FromControlName(string? controlName)
    {
        if (string.IsNullOrEmpty(controlName)) return null;
        if (!controlName.EndsWith(Suffix, StringComparison.Ordinal)) return null;
        // For example, "bv1_voltage" gives prefix "bv1" and result "bv1.setVoltage"; any non-empty
        // prefix is accepted as it is.
        var prefix = controlName[..^Suffix.Length];
        // A name that is exactly "_voltage" leaves an empty prefix, so it maps to null; the suffix
        // match is ordinal and case-sensitive.
        if (prefix.Length == 0) return null;
        return $"{prefix}.setVoltage";
    }
}
