/*
 * Range choices for display: automatic, fixed or full scale.
 */
namespace WELVALIX.Core.UI.GraphEngine;

public enum RangeMode { Auto, Fixed, FullScale }
