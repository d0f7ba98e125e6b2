/*
 * Keeps every IoPlasmaPowerSupply part in the device tree under a safety cut-off without judging
 * safety itself. A 200 ms timer passes each supply the equipment's Faulted/Emergency flag, lets
 * the part's EnforceSafety decide, and raises a Critical alarm for any violation it returns. Event
 * subscriptions speed this up: a topology rebuild forces every supply off, and a raised or
 * escalated Critical alarm forces enabled supplies off. Stop removes the timer and subscriptions,
 * then forces all outputs off.
 */
using SDM.Core.Abstractions;
using SDM.Core.Enums;
using SDM.Core.Events;
using SDM.Core.Models;
using SDM.Equipment.Events;
using SDM.Equipment.Parts;
using SDM.Equipment.States;
using Plugin.Component.PlasmaPower.Parts;
using SDM.Plugin.SDK.Registration;
using Prism.Events;

namespace Plugin.Component.PlasmaPower.Services;

/// <summary>
/// 等离子电源安全监督器（设备树部件模型版）。
/// <para>
/// 每个 <see cref="IoPlasmaPowerSupply"/> 部件自身的 <c>EnforceSafety</c> 是输出门控的**第一闸**；
/// 本监督器仅做汇聚——
/// 汇总设备状态、枚举设备树里的电源部件并转交裁决，绝不重复执行判据。
/// </para>
/// </summary>
[Singleton]
public sealed class PlasmaPowerSafetySupervisor : IDisposable
{
    private const string AlarmCategory = "PlasmaPower";
    private const int PollMs = 200;

    private readonly IAlarmSystem? _alarmService;
    private readonly IDevicePartTree? _partTree;
    private readonly IEventAggregator? _eventBus;
    private readonly ILogService _logger;
    private Timer? _pollTimer;
    private IDisposable? _topologySubscription;
    private IDisposable? _alarmSubscription;
    private bool _isStarted;
    // 轮询重入守卫：上一轮裁决尚未返回时跳过本轮，避免并发裁决。
    private int _tickActive;
    // Start 时置位，首轮轮询对**所有电源**强制 OFF。
    private int _initialSafeStatePending;
    private readonly object _sync = new();

    /// <summary>
    /// Only the logger is required. Without a part tree, no parts are found and the equipment
    /// counts as safe. Without an event bus, there are no event shortcuts. Without an alarm system,
    /// violations are only logged.
    /// </summary>
    public PlasmaPowerSafetySupervisor(
        ILogService logger,
        IAlarmSystem? alarmService = null,
        IDevicePartTree? partTree = null,
        IEventAggregator? eventBus = null)
    {
        _logger = logger;
        _alarmService = alarmService;
        _partTree = partTree;
        _eventBus = eventBus;
    }

    public void Start()
    {
        lock (_sync)
        {
            if (_isStarted)
            {
                return;
            }

            _isStarted = true;
        }

        // 设备树重建后旧部件会失联；强制关输出，等后续轮询收敛到新树中的电源部件。
        _topologySubscription = _eventBus?.GetEvent<PubSubEvent<EqpTopologyRebuiltEvent>>()
            .Subscribe(_ => ForceAllOff());

        // 报警订阅：Critical 报警即时切断输出，不必等下一轮轮询。
        _alarmSubscription = _eventBus?.GetEvent<PubSubEvent<AlarmChangedEvent>>()
            .Subscribe(change =>
            {
                if (change.Kind is AlarmChangeKind.Raised or AlarmChangeKind.Escalated)
                {
                    OnAlarmTriggered(change.After);
                }
            });

        // 标记首轮轮询强制 OFF。
        Volatile.Write(ref _initialSafeStatePending, 1);
        // 兜底轮询：事件通道是**加速器**，轮询是**正确性保证**。
        _pollTimer = new Timer(OnPollTick, null, 0, PollMs);
        _logger.Info($"等离子电源安全监督器已启动，轮询周期 {PollMs}ms");
    }

    public void Stop()
    {
        lock (_sync)
        {
            if (!_isStarted)
            {
                return;
            }

            _isStarted = false;
            _topologySubscription?.Dispose();
            _topologySubscription = null;
            _alarmSubscription?.Dispose();
            _alarmSubscription = null;
            _pollTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            _pollTimer?.Dispose();
            _pollTimer = null;
        }

        // Runs after the lock is released and the timer and subscriptions are gone, writing OFF to
        // every supply in the current tree whether enabled or not.
        ForceAllOff();
        _logger.Info("等离子电源安全监督器已停止，已尝试关闭所有输出；失败详见安全态写入日志");
    }

    public void Dispose() => Stop();

    /// <summary>
    /// 轮询一次：对设备树里的每个电源部件转交自身裁决。
    /// 须防重入（详见 <c>_tickActive</c>）+ 须经 try/finally 复位。
    /// </summary>
    private void OnPollTick(object? state)
    {
        if (!_isStarted)
        {
            return;
        }

        // Exchange returns the old value, and 1 means a previous tick is still running, so this
        // tick is dropped rather than queued. For example, a pass that takes 350 ms causes the
        // tick due 200 ms after it started to be skipped.
        if (Interlocked.Exchange(ref _tickActive, 1) != 0)
        {
            return;
        }

        try
        {
            // Start 后首个 Tick：对**所有**电源强制 OFF，使服务状态与输出意图一致。
            if (Interlocked.Exchange(ref _initialSafeStatePending, 0) == 1)
            {
                ForceAllOff();
            }

            // Read once per tick, so every supply in this pass is judged against the same
            // equipment state.
            var unsafeState = IsEquipmentUnsafe();
            foreach (var supply in CurrentParts())
            {
                string? violation;
                try
                {
                    violation = supply.EnforceSafety(unsafeState);
                }
                catch (Exception ex)
                {
                    _logger.Error($"[{supply.Path}] 等离子电源安全裁决失败：{ex.Message}", ex);
                    // A throwing part is logged and skipped. The rest of the tree is still
                    // enforced this tick, and that part is tried again on the next tick.
                    continue;
                }

                // A null result from EnforceSafety means no violation. Any text is the reason,
                // which is logged and sent as a Critical alarm.
                if (violation != null)
                {
                    _logger.Error($"[{supply.Path}] 安全联锁触发，强制切断输出：{violation}");
                    RaiseAlarm(supply, AlarmLevel.Critical, "等离子电源强制切断：" + violation);
                }
            }
        }
        finally
        {
            Volatile.Write(ref _tickActive, 0);
        }
    }

    private void OnAlarmTriggered(Alarm alarm)
    {
        if (!_isStarted)
        {
            return;
        }

        // Relies on the ordering of AlarmLevel, so any level that compares below Critical is
        // ignored.
        if (alarm.Level < AlarmLevel.Critical)
        {
            return;
        }

        foreach (var supply in CurrentParts())
        {
            try
            {
                // 仅切断已启用的输出。
                if (!supply.IsEnabled)
                {
                    continue;
                }

                supply.ForceOff();
                _logger.Error($"[{supply.Path}] 检测到 Critical 级报警，强制切断输出");
            }
            catch (Exception ex)
            {
                // 轮询下一轮补偿关断。
                _logger.Error($"[{supply.Path}] Critical 报警切断输出失败（已锁存停机意图等轮询补偿）: {ex.Message}", ex);
            }
        }
    }

    private void ForceAllOff()
    {
        foreach (var supply in CurrentParts())
        {
            try
            {
                supply.ForceOff();
            }
            catch (Exception ex)
            {
                _logger.Error($"[{supply.Path}] 安全态写入失败：{ex.Message}", ex);
            }
        }
    }

    /// <summary>
    /// Re-read on every call, so after a topology rebuild the next pass sees the new tree. A
    /// missing part tree or a null Tree yields no parts.
    /// </summary>
    private IEnumerable<IoPlasmaPowerSupply> CurrentParts() =>
        _partTree?.Tree?.PartsOfType<IoPlasmaPowerSupply>() ?? Enumerable.Empty<IoPlasmaPowerSupply>();

    private bool IsEquipmentUnsafe()
    {
        if (_partTree is null)
        {
            return false;
        }

        try
        {
            return _partTree.Current.StateMachine.CurrentState is EquipmentState.Faulted or EquipmentState.Emergency;
        }
        catch (InvalidOperationException)
        {
            // An InvalidOperationException while reading the state gives the same "not unsafe"
            // result as having no part tree.
            return false;
        }
    }

    private void RaiseAlarm(IoPlasmaPowerSupply supply, AlarmLevel level, string message)
    {
        // The alarm id and message key are "PlasmaPower." plus the part path, so repeated
        // violations on one supply reuse one id. For example, path Chamber1/Rf gives
        // PlasmaPower.Chamber1/Rf.
        _alarmService?.Raise(new AlarmRaiseRequest
        {
            AlarmId = "PlasmaPower." + supply.Path,
            Category = AlarmCategory,
            Level = level,
            Source = new AlarmSource("Plugin.Component.PlasmaPower", "Part", supply.Path),
            Message = new AlarmMessage("PlasmaPower." + supply.Path, message)
        });
    }
}
