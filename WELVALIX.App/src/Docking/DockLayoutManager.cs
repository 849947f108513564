/*
 * Stores dock layouts per provider in one JSON file and chooses which layout tree to return. The
 * file is read once when the manager is built and kept in memory as a DockLayoutFile. Resolve
 * reads from that copy, while Save updates it and rewrites the whole file. A saved layout for a
 * provider and name wins over the provider's default. A missing, empty or unreadable saved entry
 * falls back to the default of the same name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using Dock.Model.Controls;
using Dock.Model.Core;

namespace WELVALIX.App.Docking;

/// <summary>
/// On-disk shape of dock-layouts.json, NESTED BY PROVIDER.
///
/// {
///   "providers": {
///     "results":  { "MainLayout": "...", "FullscreenLayout": "...", "AllGraphs": "..." },
///     "advanced": { "Full":       "..." }
///   }
/// }
///
/// A file that fails to deserialize is ignored and the manager falls back
/// to the providers' default layouts.
/// </summary>
public sealed class DockLayoutFile
{
    /// <summary>Provider id → (layoutName → serialized-JSON string).</summary>
    public Dictionary<string, Dictionary<string, string>> Providers { get; set; } = new();
}

/// <summary>
/// Persists per-provider dock layouts to disk and resolves the active layout
/// for any provider given a name. The framework's own dock serializer handles
/// individual layout trees; this class manages the JSON file shape and the
/// "saved layout overrides default" precedence rule.
///
/// All provider state goes through the same save/load/precedence path.
/// Callers don't special-case by provider type.
/// </summary>
public sealed class DockLayoutManager
{
    private readonly string _filePath;
    private readonly IDockSerializer _serializer;
    private DockLayoutFile _file;

    public DockLayoutManager(string filePath, IDockSerializer serializer)
    {
        _filePath = filePath;
        _serializer = serializer;
        // A missing or unreadable file leaves an empty store, so every Resolve falls back to
        // defaults until something is saved.
        _file = Load() ?? new DockLayoutFile();
    }

    public IRootDock? Resolve(IModuleProvider provider, string layoutName)
    {
        if (_file.Providers.TryGetValue(provider.ProviderId, out var layouts)
            && layouts.TryGetValue(layoutName, out var json)
            && !string.IsNullOrEmpty(json))
        {
            try
            {
                using var stream = new MemoryStream(Encoding.UTF8.GetBytes(json));
                var loaded = _serializer.Load<IRootDock>(stream);
                if (loaded is not null) return loaded;
            }
            catch
            {
                // Fall through to default — never throw past this boundary.
            }
        }

        // Default names are compared with ordinal ==, which is case-sensitive. The first match is
        // built fresh on every call, and null means the provider has no layout of that name.
        foreach (var layout in provider.DefaultLayouts)
        {
            if (layout.Name == layoutName)
                return layout.Build();
        }
        return null;
    }

    public void Save(IModuleProvider provider, string layoutName, IRootDock layout)
    {
        using var stream = new MemoryStream();
        _serializer.Save(stream, layout);
        // The layout tree is kept as a JSON string nested inside the file's own JSON.
        var json = Encoding.UTF8.GetString(stream.ToArray());

        if (!_file.Providers.TryGetValue(provider.ProviderId, out var layouts))
        {
            layouts = new Dictionary<string, string>();
            _file.Providers[provider.ProviderId] = layouts;
        }
        layouts[layoutName] = json;
        // The in-memory entry is updated before the write, so if the disk write fails, the failure
        // is swallowed and the new layout still resolves for the rest of this run.
        try { Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!); File.WriteAllText(_filePath, JsonSerializer.Serialize(_file, JsonOpts)); } catch { }
    }

    private DockLayoutFile? Load()
    {
        try
        {
            if (!File.Exists(_filePath)) return null;
            return JsonSerializer.Deserialize<DockLayoutFile>(File.ReadAllText(_filePath), JsonOpts);
        }
        catch { return null; }
    }

    /// <summary>
    /// Camel case turns the Providers property into "providers" but leaves dictionary keys alone,
    /// so provider ids and layout names are stored as given.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };
}

/// <summary>A named default layout and the factory that builds it.</summary>
public sealed record NamedLayout(string Name, Func<IRootDock> Build);
