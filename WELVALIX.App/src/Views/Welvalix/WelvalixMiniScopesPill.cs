/*
 * Wraps a newly created Mini-Scopes view as the whole content of the pill, one view per pill
 * instance.
 */
using Avalonia.Controls;

namespace WELVALIX.App.Views.Welvalix
{
    /// <summary>
    /// The Mini-Scopes toolbar pill (info strip): hosts the Mini-Scopes view.
    /// </summary>
    public sealed class WelvalixMiniScopesPill : UserControl
    {
        public WelvalixMiniScopesPill(string instrumentId)
        {
            _inner = new WelvalixMiniScopesView(instrumentId);
            Content = _inner;
        }

        private readonly WelvalixMiniScopesView _inner;
    }
}
