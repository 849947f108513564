/*
 * Sample window functions: rectangular, Hann, Hamming, Blackman or flat-top.
 */
namespace WELVALIX.Core.UI.GraphEngine;

public enum WindowType
{
    Rectangular,
    Hann,
    Hamming,
    Blackman,
    FlatTop,
}
