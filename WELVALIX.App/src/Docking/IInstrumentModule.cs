/*
 * The dockable-module contract: a module says who it is, which category colours its ribbon button
 * and builds its own content; a provider names itself and offers its default layouts.
 */
using Avalonia.Controls;

namespace WELVALIX.App.Docking;

public enum ModuleCategory { Input, Measurement, Output, Reference }

public interface IInstrumentModule
{
    string Id { get; }
    string Title { get; }
    ModuleCategory Category { get; }
    Control BuildContent();
}

public interface IModuleProvider
{
    string ProviderId { get; }
    IEnumerable<NamedLayout> DefaultLayouts { get; }
}
