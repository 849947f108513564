/*
 * Returns the brush found under the primary key, or under the fallback key when the primary key is
 * empty or holds no brush.
 */
using System;

using Avalonia.Media;

namespace WELVALIX.App.Views;

public static class PillBannerBrush
{
    public static IBrush? Resolve
        (string primaryKey, string fallbackKey, Func<string, object> lookup)
    {
        if (!string.IsNullOrEmpty(primaryKey))
        {
            if (lookup(primaryKey) is IBrush primary) return primary;
        }
        return lookup(fallbackKey) as IBrush;
    }
}
