/*
 * Two colour tones to choose from: grey or white.
 */
namespace WELVALIX.Core.UI;

public enum ColourTone { Grey, White }
