/*
 * Hooks the plasma power supervisor into the SDM runtime lifecycle. InitializeAsync hands this
 * participant's logger to the module's static ActionLogger, and StartAsync only checks for
 * cancellation. The supervisor starts in OnApplicationReadyAsync, and StopAsync stops it and logs.
 */
using Plugin.Component.PlasmaPower.Services;
using SDM.Plugin.SDK;
using SDM.Core.Abstractions;

namespace Plugin.Component.PlasmaPower;

/// <summary>
/// 等离子电源运行期参与者。
/// </summary>
internal sealed class PlasmaPowerRuntimeParticipant : ISdmRuntimeParticipant
{
    private readonly PlasmaPowerSafetySupervisor _supervisor;
    private readonly ILogService _logger;

    public PlasmaPowerRuntimeParticipant(PlasmaPowerSafetySupervisor supervisor, ILogService logger)
    {
        _supervisor = supervisor;
        _logger = logger;
        // Marked non-critical, and declared dependent on the equipment platform plugin, which owns
        // the part tree the supervisor polls.
        Descriptor = new RuntimeParticipantDescriptor(
            "Plugin.Component.PlasmaPower",
            "等离子电源",
            RuntimeCriticality.NonCritical,
            // 依赖 Platform.Equipment（IDevicePartTree 所有者）：设备树建成后才轮询/订阅，避免 Tree 为 null。
            dependencies: ["Plugin.Platform.Equipment"]);
    }

    public RuntimeParticipantDescriptor Descriptor { get; }

    public Task InitializeAsync(CancellationToken ct)
    {
        PlasmaPowerModule.InitializeActionLogger(_logger);
        return Task.CompletedTask;
    }

    public Task StartAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return Task.CompletedTask;
    }

    public Task OnApplicationReadyAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        _supervisor.Start();
        _logger.Info("等离子电源安全监督器已启动（部件模型：设备树 IoPlasmaPowerSupply）");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Does not check the token, so the supervisor is stopped and its outputs forced off even when
    /// cancellation has been requested.
    /// </summary>
    public Task StopAsync(CancellationToken ct)
    {
        _supervisor.Stop();
        _logger.Info("等离子电源服务已停止");
        return Task.CompletedTask;
    }
}
