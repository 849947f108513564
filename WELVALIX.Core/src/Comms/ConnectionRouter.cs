/*
 * Keeps a list of connection configs and, per connection ID, at most one live session, one manager
 * held outside a session (pre-registered or retained after disconnect) and one bus adapter.
 * RegisterManager or ConnectAsync attaches a ManagerBusAdapter, which turns the manager's .NET
 * events into bus messages. ConnectAsync and Disconnect call the manager's own ConnectAsync and
 * Disconnect by reflection and publish a status message for every outcome. Disconnect disposes the
 * adapter but keeps the manager, so the next ConnectAsync reuses the same instance with a fresh
 * adapter. ManagerFactoryRegistry builds the factory delegate by scanning assemblies for
 * attributed IManagerFactory classes.
 */
using WELVALIX.Core.Automation;

namespace WELVALIX.Core.Comms;

using System.Reflection;

/// <summary>
/// Routes connect/disconnect requests to instrument managers and publishes connection
/// status on the bus. The most recently connected session is tracked as active.
/// </summary>
public sealed class ConnectionRouter
{
    private readonly IBus _bus;
    private readonly List<ConnectionConfig> _connections = [];
    /// <summary>
    /// Holds only sessions whose manager reported a successful connect, keyed by connection ID.
    /// </summary>
    private readonly Dictionary<string, InstrumentSession> _sessions = [];
    /// <summary>
    /// Managers supplied through RegisterManager before their first connect; ConnectAsync removes
    /// the entry when it takes the manager.
    /// </summary>
    private readonly Dictionary<string, object> _preRegisteredManagers = [];
    /// <summary>
    /// ConnectAsync prefers a manager here over a pre-registered one, and removes the entry once it
    /// takes it.
    /// </summary>
    private readonly Dictionary<string, object> _disconnectedManagers = []; // retained across disconnect
    /// <summary>
    /// At most one adapter per connection: RegisterManager disposes any old adapter before
    /// replacing it, and ConnectAsync attaches one only when none exists, so a manager's events are
    /// never bridged twice.
    /// </summary>
    private readonly Dictionary<string, ManagerBusAdapter> _adapters = [];

    public IReadOnlyList<ConnectionConfig> Connections => _connections;
    /// <summary>
    /// Set to the last session that connected successfully, and cleared only when that same session
    /// disconnects, so disconnecting another connection leaves it unchanged.
    /// </summary>
    public InstrumentSession? ActiveSession { get; private set; }

    /// <summary>
    /// Factory function that creates a manager for a connection.
    /// Set by the application.
    /// </summary>
    public Func<ConnectionConfig, object>? ManagerFactory { get; set; }

    public event Action<InstrumentSession>? SessionConnected;
    public event Action<InstrumentSession>? SessionDisconnected;

    /// <summary>
    /// Fires when a <see cref="ManagerBusAdapter"/> has just been constructed for a
    /// manager, including re-attaches on reconnect. Subscribers can register
    /// converters on the adapter before it starts.
    /// </summary>
    public event Action<ManagerBusAdapter, object, ConnectionConfig>? AdapterAttached;

    public ConnectionRouter(IBus bus) => _bus = bus;

    /// <summary>
    /// No duplicate-ID check is made; every lookup by ID uses List.Find, which returns the first
    /// match.
    /// </summary>
    public void AddConnection(ConnectionConfig config) => _connections.Add(config);

    public void RemoveConnection(string id)
    {
        // Disconnect runs before the config is removed because, when there is no live session, it
        // needs the config to build its status message.
        Disconnect(id);
        _connections.RemoveAll(c => c.Id == id);
    }

    public InstrumentSession? GetSession(string connectionId)
        => _sessions.GetValueOrDefault(connectionId);

    /// <summary>
    /// Active session's manager; once disconnected, falls back to the retained manager;
    /// else the pre-registered pre-connection manager; else null.
    /// </summary>
    public object? GetManager(string connectionId)
        => GetSession(connectionId)?.Manager
           ?? _disconnectedManagers.GetValueOrDefault(connectionId)
           ?? _preRegisteredManagers.GetValueOrDefault(connectionId);

    /// <summary>
    /// Pre-register a manager instance (created before the connection is made).
    /// Connect uses the pre-registered manager. If the connection config is already
    /// known, a bus adapter is attached immediately.
    /// </summary>
    /// <param name="sourceProvider">
    /// Optional. Returns the instantaneous source address stamped on bus messages
    /// published by this manager's adapter. Defaults to the connection's Id. The adapter
    /// calls the provider per emission, so a provider that reads a runtime-resolved
    /// identity is picked up as soon as it changes.
    /// </param>
    public void RegisterManager(string connectionId, object manager, Func<string>? sourceProvider = null)
    {
        // Overwrites any earlier pre-registration for the same ID.
        _preRegisteredManagers[connectionId] = manager;

        // Expose the manager to the event-subscription layer immediately, even before
        // Connect(). Attach the adapter here if the connection config is already known.
        if (_adapters.Remove(connectionId, out var oldAdapter)) oldAdapter.Dispose();

        // Without a known config the manager waits with no adapter and this source provider is not
        // stored; ConnectAsync later attaches an adapter using a previously stored provider or the
        // bare connection ID.
        var config = _connections.Find(c => c.Id == connectionId);
        if (config is null) return;

        var provider = sourceProvider ?? (() => connectionId);
        // Stored so ConnectAsync can give the same source to the new adapter it builds after a
        // disconnect.
        _sourceProviders[connectionId] = provider;
        AttachAdapter(connectionId, manager, config, provider);
    }

    /// <summary>
    /// AdapterAttached subscribers run before Start, so converters they register are in place
    /// before any manager event is hooked. Start gets no required-event list here, so no event-name
    /// check is made.
    /// </summary>
    private void AttachAdapter(string connectionId, object manager, ConnectionConfig config, Func<string> provider)
    {
        var adapter = new ManagerBusAdapter(_bus, manager, provider);
        _adapters[connectionId] = adapter;
        AdapterAttached?.Invoke(adapter, manager, config);
        adapter.Start();
    }

    /// <summary>
    /// Source providers per connection ID; entries are only overwritten, never removed, so they
    /// outlive disconnects.
    /// </summary>
    private readonly Dictionary<string, Func<string>> _sourceProviders = [];

    /// <summary>
    /// Returns true only when the manager's ConnectAsync returns a Task&lt;bool&gt; that completes
    /// with true. An unknown ID returns false without publishing any status.
    /// </summary>
    public async Task<bool> ConnectAsync(string connectionId)
    {
        var config = _connections.Find(c => c.Id == connectionId);
        if (config is null) return false;

        object? manager;
        // The manager is chosen in this order: one retained from a previous disconnect, then a
        // pre-registered one, then the factory. Taking a manager removes it from its dictionary,
        // so it lives in only one place.
        if (_disconnectedManagers.TryGetValue(connectionId, out var retainedManager))
        {
            manager = retainedManager;
            _disconnectedManagers.Remove(connectionId);
        }
        else if (_preRegisteredManagers.TryGetValue(connectionId, out var preRegisteredManager))
        {
            manager = preRegisteredManager;
            _preRegisteredManagers.Remove(connectionId);
        }
        else
        {
            // A null factory, or one that returns null (as the ManagerFactoryRegistry dispatcher
            // does for an unclaimed type), leads to the failure status below.
            manager = ManagerFactory?.Invoke(config);
        }

        if (manager is null)
        {
            PublishStatus(config, false, "No manager factory for " + config.InstrumentType);
            return false;
        }

        // The session is stored only if the connect succeeds; on failure it is dropped.
        var session = new InstrumentSession(config, manager);

        // Attach the bus adapter. Pre-registered managers were adapted in RegisterManager;
        // we tolerate (but don't require) an existing adapter here so both paths work.
        if (!_adapters.ContainsKey(connectionId))
        {
            // After a disconnect the adapter is gone, so this path builds a new one and
            // AdapterAttached fires again, letting subscribers re-register their converters.
            var provider = _sourceProviders.TryGetValue(connectionId, out var storedProvider)
                ? storedProvider
                : () => connectionId;
            AttachAdapter(connectionId, manager, config, provider);
        }

        var connected = false;
        try
        {
            // The method is looked up by name and called with no arguments. A missing method, or
            // one that returns anything but Task<bool>, leaves connected false and yields the
            // Connection failed status. An exception from the lookup, the call or the awaited task
            // is published as its message instead.
            var method = manager.GetType().GetMethod("ConnectAsync");
            if (method is not null)
            {
                if (method.Invoke(manager, null) is Task<bool> task)
                    connected = await task;
            }
        }
        catch (Exception ex)
        {
            if (_adapters.Remove(connectionId, out var failedAdapter))
                failedAdapter.Dispose();
            PublishStatus(config, false, ex.Message);
            return false;
        }

        if (connected)
        {
            session.IsConnected = true;
            _sessions[connectionId] = session;
            ActiveSession = session;
            PublishStatus(config, true, "Connected");
            // The events fire after the session is stored and the status published, so handlers
            // already see the session through GetSession and ActiveSession.
            SessionConnected?.Invoke(session);
        }
        else
        {
            if (_adapters.Remove(connectionId, out var failedAdapter))
                failedAdapter.Dispose();
            PublishStatus(config, false, "Connection failed");
        }

        return connected;
    }

    /// <summary>
    /// For an ID with no live session this only disposes any adapter and publishes a Disconnected
    /// status, the latter only when the config exists, so a repeated call does no further cleanup.
    /// </summary>
    public void Disconnect(string connectionId)
    {
        if (!_sessions.TryGetValue(connectionId, out var session))
        {
            if (_adapters.Remove(connectionId, out var idleAdapter))
                idleAdapter.Dispose();
            var config = _connections.Find(c => c.Id == connectionId);
            if (config is not null)
                PublishStatus(config, false, "Disconnected");
            return;
        }

        try
        {
            // Any failure here, such as an ambiguous overload or a throwing Disconnect, is ignored
            // so the cleanup below always runs; a missing method is simply not called.
            var method = session.Manager.GetType().GetMethod("Disconnect");
            method?.Invoke(session.Manager, null);
        }
        catch { /* best-effort */ }

        // Disposing unhooks the manager's events and the inbound subscription, so a disconnected
        // manager puts nothing on the bus until it is reconnected.
        if (_adapters.Remove(connectionId, out var adapter))
            adapter.Dispose();

        session.IsConnected = false;
        _disconnectedManagers[connectionId] = session.Manager; // retain for reconnect
        _sessions.Remove(connectionId);

        if (ActiveSession == session)
            ActiveSession = null;

        PublishStatus(session.Config, false, "Disconnected");
        SessionDisconnected?.Invoke(session);
    }

    /// <summary>
    /// The status Src is the lowercased instrument type plus the ID. For example, type Fluke5502A
    /// with ID c1 gives fluke5502a_c1, which is not the adapter's default source, the bare ID.
    /// </summary>
    private void PublishStatus(ConnectionConfig config, bool connected, string message)
    {
        var status = new WelvalixMessage
        {
            T = WelvalixMessage.NowMicroseconds(),
            Type = "status",
            Src = config.InstrumentType.ToLower() + "_" + config.Id,
        };
        status.Fields["instrumentType"] = config.InstrumentType;
        status.Fields["connected"] = connected;
        status.Fields["address"] = config.Address;
        status.Fields["transport"] = config.Transport;
        status.Fields["message"] = message;
        _bus.Publish(status);
    }
}

/// <summary>
/// Attaches a bus publisher to an instrument manager instance via reflection on
/// .NET events. Every event that fires on the manager becomes an <see cref="WelvalixMessage"/>
/// on the bus, built by a registered converter or with a type derived from the event name.
/// Inbound configRequest messages addressed to this manager's source are handed to the
/// handler set with <see cref="OnConfigRequest"/>.
/// </summary>
public sealed class ManagerBusAdapter : IDisposable
{
    public IBus Bus => _bus;
    private readonly IBus _bus;
    private readonly object _manager;
    /// <summary>
    /// Called on every emission and every inbound check and never cached, so the source may change
    /// while the adapter runs.
    /// </summary>
    private readonly Func<string> _sourceProvider;
    /// <summary>
    /// Keyed by exact event name; a later registration for the same name replaces the earlier one.
    /// </summary>
    private readonly Dictionary<string, Func<object, string, WelvalixMessage>> _converters = [];
    /// <summary>
    /// Every event and delegate pair added in Start is kept here, so Dispose removes exactly those
    /// delegates.
    /// </summary>
    private readonly List<(EventInfo evt, Delegate handler)> _hooked = [];
    private Action<IReadOnlyDictionary<string, object>>? _configRequestHandler;
    private InboundConsumer? _inboundConsumer;
    /// <summary>
    /// Set when Start begins and never reset, so a disposed adapter cannot be started again;
    /// ConnectionRouter builds a new adapter instead.
    /// </summary>
    private bool _started;

    public ManagerBusAdapter(IBus bus, object manager, string source)
        : this(bus, manager, () => source) { }

    public ManagerBusAdapter(IBus bus, object manager, Func<string> sourceProvider)
    {
        _bus = bus;
        _manager = manager;
        _sourceProvider = sourceProvider;
    }

    /// <summary>
    /// Register a converter that returns the WelvalixMessage for a specific event name.
    /// When set, takes precedence over the default event-name-derived type.
    /// </summary>
    public void RegisterConverter(string eventName, Func<object, string, WelvalixMessage> converter)
        => _converters[eventName] = converter;

    /// <summary>
    /// Invoked when a configRequest message arrives whose Src matches this
    /// manager's source. Handler receives the Fields dictionary from the message.
    /// </summary>
    public void OnConfigRequest(Action<IReadOnlyDictionary<string, object>> handler)
        => _configRequestHandler = handler;

    /// <summary>
    /// Subscribe to all public instance events on the manager. When
    /// <paramref name="requiredEvents"/> is non-null, asserts every name is
    /// present on the manager — throws <see cref="InvalidOperationException"/>
    /// otherwise.
    /// </summary>
    /// <remarks>
    /// Why fail-fast: a manager event rename or removal would otherwise silently
    /// drop messages on the bus.
    /// </remarks>
    public void Start(IReadOnlyCollection<string>? requiredEvents = null)
    {
        if (_started) return;
        _started = true;

        // Only public instance events are bridged; static and non-public events are ignored.
        var events = _manager.GetType().GetEvents(BindingFlags.Public | BindingFlags.Instance);
        if (requiredEvents is not null)
        {
            // The required-event check runs before any handler is attached, so when it throws, no
            // manager event has been hooked.
            var present = events.Select(e => e.Name).ToHashSet();
            foreach (var required in requiredEvents)
            {
                if (!present.Contains(required))
                    throw new InvalidOperationException(
                        $"ManagerBusAdapter: required event '{required}' not found on {_manager.GetType().Name}. " +
                        "Check Manager surface — events may have been renamed or removed.");
            }
        }

        foreach (var evt in events)
        {
            var handler = BuildHandler(evt);
            evt.AddEventHandler(_manager, handler);
            _hooked.Add((evt, handler));
        }

        // Subscribes to every source because the Src filter depends on the provider's current
        // value, which OnInbound reads at delivery time.
        _inboundConsumer = new InboundConsumer(this);
        _bus.Subscribe("*", _inboundConsumer);
    }

    public void Dispose()
    {
        // Removal failures are ignored so the remaining handlers and the bus subscription are
        // still released.
        foreach (var (evt, handler) in _hooked)
        {
            try { evt.RemoveEventHandler(_manager, handler); } catch { /* best-effort */ }
        }
        _hooked.Clear();

        if (_inboundConsumer is not null)
        {
            _bus.Unsubscribe(_inboundConsumer);
            _inboundConsumer = null;
        }
    }

    /// <summary>
    /// A message passes only if its Type is configRequest and its Src equals the provider's current
    /// value, ignoring case. For example, a provider returning fluke_ABC accepts Src FLUKE_abc.
    /// Without a handler the message is dropped.
    /// </summary>
    private void OnInbound(WelvalixMessage msg)
    {
        if (msg.Type != "configRequest") return;
        if (!string.Equals(msg.Src, _sourceProvider(), StringComparison.OrdinalIgnoreCase))
            return;
        if (_configRequestHandler is null) return;
        try { _configRequestHandler(msg.Fields); } catch { /* best-effort */ }
    }

    /// <summary>
    /// Build a typed delegate matching the event's signature that forwards
    /// all args to OnEventFired as an object array. Works for any delegate
    /// type with a void return — i.e. every event we care about.
    /// </summary>
    private Delegate BuildHandler(EventInfo evt)
    {
        // For an Action<double, string> event named Measured, the compiled delegate is (a, b) =>
        // this.OnEventFired("Measured", new object[] { (object)a, (object)b }); the Convert nodes
        // box value-type arguments.
        var evtType = evt.EventHandlerType ?? throw new InvalidOperationException(
            "Event " + evt.Name + " has no handler type");
        var invokeMethod = evtType.GetMethod("Invoke")
            ?? throw new InvalidOperationException(
                "Handler type for " + evt.Name + " has no Invoke");
        var paramInfos = invokeMethod.GetParameters();
        var paramExprs = paramInfos
            .Select(p => System.Linq.Expressions.Expression.Parameter(p.ParameterType, p.Name))
            .ToArray();

        var argsArray = System.Linq.Expressions.Expression.NewArrayInit(
            typeof(object),
            paramExprs.Select(p => System.Linq.Expressions.Expression.Convert(p, typeof(object))));

        // Binds OnEventFired by name with no generic arguments, passing the event name as a
        // constant fixed when the handler is built.
        var call = System.Linq.Expressions.Expression.Call(
            System.Linq.Expressions.Expression.Constant(this),
            nameof(OnEventFired),
            Type.EmptyTypes,
            System.Linq.Expressions.Expression.Constant(evt.Name),
            argsArray);

        // Using the event's own delegate type makes the result assignable through AddEventHandler.
        // Because the body is a void call, creating the lambda throws for a delegate type that
        // returns a value.
        var lambda = System.Linq.Expressions.Expression.Lambda(evtType, call, paramExprs);
        return lambda.Compile();
    }

    /// <summary>
    /// Only the first argument shapes the message, and a converter is used only when that argument
    /// is non-null. Any exception, from the converter or from Publish, is swallowed, so the
    /// manager's event invocation never sees it.
    /// </summary>
    private void OnEventFired(string eventName, object?[] args)
    {
        try
        {
            var firstArg = args.Length > 0 ? args[0] : null;
            WelvalixMessage msg;
            if (firstArg is not null && _converters.TryGetValue(eventName, out var converter))
            {
                msg = converter(firstArg, _sourceProvider());
            }
            else
            {
                msg = new WelvalixMessage
                {
                    T = WelvalixMessage.NowMicroseconds(),
                    Type = EventNameToMessageType(eventName),
                    Src = _sourceProvider(),
                };
                // A string goes to Fields["message"], a primitive such as a double 1.5 goes to
                // Fields["value"], and any other object has its readable public properties copied;
                // a null first argument leaves Fields empty.
                if (firstArg is string str)
                    msg.Fields["message"] = str;
                else if (firstArg is not null && !firstArg.GetType().IsPrimitive)
                    CopyPropertiesToFields(firstArg, msg.Fields);
                else if (firstArg is not null)
                    msg.Fields["value"] = firstArg;
            }
            _bus.Publish(msg);
        }
        catch { /* event bridging is best-effort */ }
    }

    internal static string EventNameToMessageType(string eventName)
    {
        // "CalOutputChanged" → "calOutput"; "WpanInjectableChanged" → "wpanInjectable"
        var stem = eventName;
        // Received is checked before Changed, and only one suffix is stripped, so DataReceived
        // gives data. A name that is exactly Changed or Received leaves an empty stem and is
        // returned unchanged.
        if (stem.EndsWith("Received", StringComparison.Ordinal)) stem = stem[..^"Received".Length];
        else if (stem.EndsWith("Changed", StringComparison.Ordinal)) stem = stem[..^"Changed".Length];
        if (stem.Length == 0) return eventName;
        return char.ToLowerInvariant(stem[0]) + stem[1..];
    }

    /// <summary>
    /// Indexers, properties whose getter throws, and null values are skipped. Keys are the property
    /// name with its first letter lowercased, so Voltage becomes voltage and overwrites any field
    /// of that name.
    /// </summary>
    private static void CopyPropertiesToFields(object payload, Dictionary<string, object> fields)
    {
        foreach (var p in payload.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (p.GetIndexParameters().Length != 0) continue;
            object? value;
            try { value = p.GetValue(payload); } catch { continue; }
            if (value is null) continue;
            var key = char.ToLowerInvariant(p.Name[0]) + p.Name[1..];
            fields[key] = value;
        }
    }

    /// <summary>
    /// A separate object, so Unsubscribe can remove exactly this adapter's subscription by
    /// reference.
    /// </summary>
    private sealed class InboundConsumer(ManagerBusAdapter owner) : IMessageConsumer
    {
        public void OnMessage(WelvalixMessage message) => owner.OnInbound(message);
    }
}

/// <summary>
/// Marks a class as the IManagerFactory for one or more InstrumentType values.
/// <see cref="ManagerFactoryRegistry.BuildDispatcher"/> scans assemblies for these so
/// each instrument can register its factory by attribute.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class InstrumentFactoryAttribute(params string[] instrumentTypes) : Attribute
{
    public IReadOnlyList<string> InstrumentTypes { get; } = instrumentTypes;
}

/// <summary>
/// Scans a list of assemblies for <see cref="InstrumentFactoryAttribute"/> on classes
/// that implement <see cref="IManagerFactory"/>. Returns a dispatcher delegate the
/// composition root can assign directly to ConnectionRouter.ManagerFactory.
/// </summary>
public static class ManagerFactoryRegistry
{
    /// <summary>
    /// Build a dispatcher that maps InstrumentType → factory. Multiple factories can
    /// claim the same type — the last one found wins (deterministic by assembly order).
    /// The dispatcher returns null if no factory claims the requested type.
    /// </summary>
    public static Func<ConnectionConfig, object?> BuildDispatcher(IEnumerable<Assembly> assemblies)
    {
        // Ordinal comparer: an instrument type must match ConnectionConfig.InstrumentType exactly,
        // including case.
        var byType = new Dictionary<string, IManagerFactory>(StringComparer.Ordinal);
        foreach (var assembly in assemblies)
        {
            Type[] types;
            // A partly loadable assembly still contributes the types that did load; any other
            // failure skips the whole assembly.
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t is not null).Cast<Type>().ToArray(); }
            catch { continue; /* skip unloadable assemblies */ }

            foreach (var type in types)
            {
                // A class counts only if it declares the attribute itself, implements
                // IManagerFactory, is concrete and can be built by Activator with no arguments; a
                // class failing any of these is skipped silently.
                if (type.GetCustomAttribute<InstrumentFactoryAttribute>() is not { } attr) continue;
                if (!typeof(IManagerFactory).IsAssignableFrom(type)) continue;
                if (type.IsAbstract || type.IsInterface) continue;

                IManagerFactory instance;
                try { instance = (IManagerFactory)Activator.CreateInstance(type)!; }
                catch { continue; /* skip non-constructible factories */ }

                // One instance serves every type the attribute lists, and a later class that
                // claims the same type replaces the earlier mapping.
                foreach (var instrumentType in attr.InstrumentTypes)
                    byType[instrumentType] = instance;
            }
        }

        // Each factory is created once, when the dispatcher is built, and is shared by every
        // connection that the dispatcher serves.
        return cfg => byType.TryGetValue(cfg.InstrumentType, out var factory)
            ? factory.CreateManager(cfg)
            : null;
    }
}
