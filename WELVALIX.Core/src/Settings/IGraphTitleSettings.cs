namespace WELVALIX.Core.Settings;

/// <summary>
/// App-settings keys for the graph title.
/// </summary>
public interface IGraphTitleSettings
{
    /// <summary>
    /// User-editable graph title. No validation here; the consumer decides
    /// how to show an empty title.
    /// </summary>
    string GraphTitle { get; set; }

    /// <summary>
    /// True when the title should display the loaded file's name.
    /// </summary>
    bool UseCsvNameForTitle { get; set; }
}
