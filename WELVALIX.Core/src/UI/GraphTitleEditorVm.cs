/*
 * Keeps the graph caption and its "use CSV filename" flag consistent as the user types, toggles
 * the checkbox or changes the CSV path. While the flag is set, Title mirrors the stored CSV name
 * and typing is ignored. Every change callers must react to raises Changed with the new title and
 * flag.
 */
namespace WELVALIX.Core.UI;

using System;

/// <summary>
/// View-model for the editable graph caption.
/// Selecting "Use CSV filename" immediately re-applies the CSV basename to the title.
/// </summary>
public sealed class GraphTitleEditorVm
{
    /// <summary>
    /// Last CSV basename supplied, never null. It is kept while the flag is off so that re-checking
    /// the box restores it.
    /// </summary>
    private string _csvName;

    /// <summary>The effective title to display / export as caption. Never null.</summary>
    public string Title { get; private set; }

    /// <summary>When true, caption tracks the CSV file basename and the title box is disabled.</summary>
    public bool UseCsvName { get; private set; }

    /// <summary>
    /// The title box is editable only when <see cref="UseCsvName"/> is false.
    /// Callers bind <c>IsEnabled</c> to this.
    /// </summary>
    public bool TitleBoxEnabled => !UseCsvName;

    /// <summary>Preview text for the checkbox-label annotation.</summary>
    public string PreviewText => string.IsNullOrEmpty(Title) ? "(no title)" : Title;

    /// <summary>Raised after <see cref="Title"/> or <see cref="UseCsvName"/> changes.</summary>
    public event Action<string, bool>? Changed;

    /// <param name="initialTitle">Config title; may be blank when <paramref name="initialUseCsvName"/> is true.</param>
    /// <param name="initialUseCsvName">Initial checkbox state.</param>
    /// <param name="csvName">Current CSV file basename, used when <paramref name="initialUseCsvName"/> is true.</param>
    public GraphTitleEditorVm(string? initialTitle, bool initialUseCsvName, string? csvName)
    {
        _csvName = csvName ?? "";
        UseCsvName = initialUseCsvName;
        // With the flag set, the config title is discarded, so initialTitle only matters when
        // starting in manual mode.
        Title = UseCsvName ? _csvName : (initialTitle ?? "");
    }

    /// <summary>Called from the TextBox text-changed event.</summary>
    public void OnTitleTyped(string? newText)
    {
        // Typed text is dropped without raising Changed while the flag is set, so Title stays
        // equal to the CSV name.
        if (UseCsvName)
            return;

        Title = newText ?? "";
        Changed?.Invoke(Title, UseCsvName);
    }

    /// <summary>Called from checkbox Checked / Unchecked events.</summary>
    public void SetUseCsvName(bool useCsvName)
    {
        // Unchecking keeps the current Title, so an earlier typed title is not restored.
        UseCsvName = useCsvName;
        if (UseCsvName)
        {
            Title = _csvName;
        }
        // Changed fires on every call, even when the flag value did not change.
        Changed?.Invoke(Title, UseCsvName);
    }

    /// <summary>Call when the CSV path changes to refresh the CSV-name caption.</summary>
    public void UpdateCsvName(string? newCsvName)
    {
        _csvName = newCsvName ?? "";
        // In manual mode only the stored name is updated and no event fires.
        if (UseCsvName)
        {
            Title = _csvName;
            Changed?.Invoke(Title, UseCsvName);
        }
    }
}
