/*
 * Wraps an instrument module as a dockable tool panel, copying its Id and Title and building its
 * content once, in the constructor.
 */
using Avalonia.Controls;
using Dock.Model.Avalonia.Controls;

namespace WELVALIX.App.Docking;

/// <summary>
/// Adapts an <see cref="IInstrumentModule"/> into a dock-framework
/// <see cref="Tool"/>. The content is built once at construction by calling
/// <see cref="IInstrumentModule.BuildContent"/>.
///
/// The dock framework's native <c>Tool.Content</c> is <c>object?</c>; this class
/// exposes a <see cref="Control"/>-typed shadow property so internal callers don't
/// cast at every use site.
/// </summary>
public sealed class DockableModule : Tool
{
    private readonly IInstrumentModule _module;

    public DockableModule(IInstrumentModule module)
    {
        _module = module;
        Id      = module.Id;
        Title   = module.Title;
        // This assigns the get-only typed Content property declared below, which can only be set
        // here. BuildContent is called once per DockableModule.
        Content = module.BuildContent();
        base.Content = Content;
    }

    public IInstrumentModule Module => _module;

    /// <summary>
    /// Typed shadow of the base class's <c>Content</c> property, which is
    /// declared as <c>object?</c> in the dock framework. Internal callers and
    /// docking-root code use this to avoid `is Control` checks at every site.
    /// </summary>
#pragma warning disable CS0108
    public new Control Content { get; }
#pragma warning restore CS0108
}
