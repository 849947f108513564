namespace WELVALIX.Core.Session;

/// <summary>File-navigation press actions.</summary>
public enum FileNavAction { Previous, Next, First, Last }
