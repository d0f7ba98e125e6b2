/*
 * Test harness that registers the plasma power module in a container around one shared event
 * aggregator, alarm system, log service and part tree, and builds supply parts over simulated IO.
 * Supply makes declarations, the constructor builds them, and Part and Point find parts and IO
 * points by path. Every alarm change is queued in Alarms. Tests construct the rig, call
 * StartAsync, then dispose it, which stops the runtime participant.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Plugin.Component.PlasmaPower.Parts;
using Prism.Events;
using Prism.Ioc;
using SDM.Core.Abstractions;
using SDM.Core.Events;
using SDM.Core.Models;
using SDM.Equipment.Parts;
using SDM.Motion.Abstractions;
using SDM.Plugin.SDK;

namespace Plugin.Component.PlasmaPower.Tests;

/// <summary>
/// Joins PlasmaPowerModule to the host services as the example host does, and builds the parts
/// from declarations on simulated IO. A declared part's IO point keys are "path.Port", and its
/// interlock starts closed.
/// </summary>
internal sealed class Rig : IDisposable
{
    /// <summary>
    /// Always declared; the optional ports below are added only when allPorts is true.
    /// </summary>
    private static readonly string[] RequiredPorts = ["Enable", "PowerSet", "ForwardPower", "Interlock"];
    private static readonly string[] OptionalPorts = ["ReflectedPower", "Voltage", "Current", "Ready", "Fault", "Arc"];

    public SimulatedIoImage Io { get; } = new();
    public DevicePartTree Tree { get; }
    public ServiceCollectionContainer Container { get; } = new();
    /// <summary>
    /// Receives the After state of each alarm change published once the constructor has subscribed.
    /// </summary>
    public ConcurrentQueue<Alarm> Alarms { get; } = new();

    public Rig(params PartDeclaration[] parts)
    {
        // The same aggregator goes to the tree, the alarm system and the container, so events
        // raised by parts reach the Alarms subscription.
        var events = new EventAggregator();
        Tree = new DevicePartTree(Io, events);
        Container.Populate(new ServiceCollection()
            .AddSingleton<ILogService>(new ConsoleLogService())
            .AddSingleton<IEventAggregator>(events)
            .AddSingleton<IAlarmSystem>(new AlarmSystem(events))
            .AddSingleton<IDevicePartTree>(Tree));
        var module = new PlasmaPowerModule();
        module.RegisterTypes(Container);
        module.OnInitialized(Container);
        events.GetEvent<PubSubEvent<AlarmChangedEvent>>().Subscribe(change => Alarms.Enqueue(change.After));
        Build(parts);
        // Runs after Build, so each declared part's interlock point is set to 1.
        foreach (var part in parts)
            Io.Point(part.Path + ".Interlock").Value = 1;
    }

    /// <summary>
    /// For example, Supply("C2.Rf", false, ("kind", "Dc")) declares only the four required ports,
    /// keyed "C2.Rf.Enable" and so on, and replaces kind "Rf" with "Dc".
    /// </summary>
    public static PartDeclaration Supply(string path = "C1.Rf", bool allPorts = true, params (string Key, string Value)[] parameters)
    {
        var declaration = new PartDeclaration
        {
            Type = "PlasmaPower",
            Path = path,
            Params = new()
            {
                ["powerSupplyKey"] = "SourceRf",
                ["kind"] = "Rf",
                ["maxPowerWatts"] = "1000",
                ["aoFullScale"] = "10",
                ["maxReflectedPowerWatts"] = "100"
            },
            Ports = (allPorts ? [.. RequiredPorts, .. OptionalPorts] : RequiredPorts).ToDictionary(p => p, p => path + "." + p)
        };
        // Each later pair overwrites a default or an earlier duplicate key.
        foreach (var (key, value) in parameters)
            declaration.Params[key] = value;
        return declaration;
    }

    public void Build(params PartDeclaration[] parts) =>
        Tree.Build(parts, Container.Resolve<IEnumerable<IPartTypeProvider>>());

    /// <summary>
    /// Single throws unless exactly one built supply has this path.
    /// </summary>
    public IoPlasmaPowerSupply Part(string path = "C1.Rf") =>
        Tree.Tree!.PartsOfType<IoPlasmaPowerSupply>().Single(p => p.Path == path);

    public SimulatedIoPoint Point(string port, string path = "C1.Rf") => Io.Point(path + "." + port);

    /// <summary>
    /// Runs the participant as the host does. Every supply is enabled first, so the wait ends only
    /// once the supervisor's first poll has forced them all off.
    /// </summary>
    public async Task StartAsync()
    {
        // The list is taken once, so the wait below checks the same supplies that were enabled.
        var supplies = Tree.Tree!.PartsOfType<IoPlasmaPowerSupply>().ToList();
        foreach (var supply in supplies)
            Assert.True((await supply.EnableAsync(CancellationToken.None)).IsSuccess);
        var participant = Container.Resolve<ISdmRuntimeParticipant>();
        // Initialize, start and application-ready run in the host's order, each awaited before the
        // next.
        await participant.InitializeAsync(CancellationToken.None);
        await participant.StartAsync(CancellationToken.None);
        await participant.OnApplicationReadyAsync(CancellationToken.None);
        WaitUntil(() => supplies.All(s => !s.IsEnabled && Point("Enable", s.Path).Value == 0));
    }

    public Task StopAsync() => Container.Resolve<ISdmRuntimeParticipant>().StopAsync(CancellationToken.None);

    public static void WaitUntil(Func<bool> condition) =>
        Assert.True(SpinWait.SpinUntil(condition, TimeSpan.FromSeconds(5)), "条件未在 5 秒内满足");

    /// <summary>
    /// Blocks until the participant has stopped.
    /// </summary>
    public void Dispose() => StopAsync().GetAwaiter().GetResult();
}
