/*
 * Five icon tones: grey and white, plus green, amber and red.
 */
namespace WELVALIX.Core.UI;

public enum IconTone { Grey, White, Green, Amber, Red }
