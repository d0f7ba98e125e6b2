// Stand-in for the host SDK's SDM.Plugin.SDK: the runtime participant contract.
namespace SDM.Plugin.SDK;

public enum RuntimeCriticality
{
    NonCritical,
    Critical
}

public sealed class RuntimeParticipantDescriptor(string id, string displayName, RuntimeCriticality criticality,
    IReadOnlyList<string> dependencies)
{
    public string Id => id;
    public string DisplayName => displayName;
    public RuntimeCriticality Criticality => criticality;
    /// <summary>
    /// Ids of the participants that must be started first.
    /// </summary>
    public IReadOnlyList<string> Dependencies => dependencies;
}

/// <summary>
/// The host calls InitializeAsync, StartAsync and OnApplicationReadyAsync in that order, and
/// StopAsync at shutdown.
/// </summary>
public interface ISdmRuntimeParticipant
{
    RuntimeParticipantDescriptor Descriptor { get; }

    Task InitializeAsync(CancellationToken ct);
    Task StartAsync(CancellationToken ct);
    Task OnApplicationReadyAsync(CancellationToken ct);
    Task StopAsync(CancellationToken ct);
}
