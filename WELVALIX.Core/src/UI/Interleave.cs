/*
 * Builds a list with separators placed between consecutive items, calling the factory once per gap
 * so each separator is a distinct object. Example: [A, B, C] gives [A, s1, B, s2, C] with two
 * factory calls. One item gives a single-element list, an empty input gives an empty list, and in
 * both cases the factory is never called.
 */
namespace WELVALIX.Core.UI;

using System;
using System.Collections.Generic;

/// <summary>
/// Interleave pure-logic helpers shared by the WPF and GTK main windows.
/// Decision graph lives here; toolkit-specific control instantiation stays in host.
/// </summary>
public static class Interleave
{
    /// <summary>
    /// Build an ordered sequence where each item from <paramref name="items"/> is preceded by a fresh separator
    /// except the first. The first item follows immediately (no leading separator). Callers supply a
    /// <paramref name="separatorFactory"/> that builds a fresh separator instance — never reuse a single separator
    /// instance across both interleaved positions.
    /// </summary>
    /// <remarks>
    /// Decision graph:
    /// <list type="number">
    ///   <item><c>result = []</c></item>
    ///   <item>For each index <c>i</c> in <c>0..items.Count-1</c>:</item>
    ///   <item>  <c>if i &gt; 0: result.Add(separatorFactory())</c></item>
    ///   <item>  <c>result.Add(items[i])</c></item>
    /// </list>
    /// Therefore the returned sequence has length <c>2*N - 1</c> for <c>N &gt;= 1</c>, and <c>0</c> for <c>N == 0</c>.
    /// </remarks>
    public static List<T> Between<T>(IReadOnlyList<T> items, Func<T> separatorFactory)
    {
        // Capacity is preset to the final size 2N − 1. The zero case is handled separately because
        // 2·0 − 1 is a negative capacity, which List rejects with an exception.
        var result = new List<T>(items.Count == 0 ? 0 : items.Count * 2 - 1);
        for (int i = 0; i < items.Count; i++)
        {
            // The factory runs in order, just before each item after the first, so its side
            // effects happen N − 1 times.
            if (i > 0)
                result.Add(separatorFactory());
            result.Add(items[i]);
        }
        return result;
    }
}
