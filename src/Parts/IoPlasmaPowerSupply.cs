/*
 * Maps a plasma power supply onto IO ports. The supply is enabled through a digital output and its
 * power is set through an analog output scaled to full scale. Readings come from analog inputs
 * scaled to engineering units, and the status flags come from optional digital inputs.
 * SetPowerAsync, EnableAsync and DisableAsync pass through ExecuteLoggedAsync and RunCommandAsync,
 * then write their outputs under _outputGate. EnforceSafety and ForceOff take the same lock, so
 * commands and shutdowns never interleave. ForceOff raises _shutdownPending, which rejects new
 * power and enable commands and reports Faulted until both outputs have been switched off
 * successfully.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SDM.Equipment.Capabilities;
using SDM.Equipment.Parts;
using SDM.Motion.Abstractions;

namespace Plugin.Component.PlasmaPower.Parts;

/// <summary>
/// 基于 IO 的等离子电源（射频电源），可作为任一电源的槽位实现：
/// 使能 = DO 开关量；功率设定 = AO（按满量程换算）；正向/反射功率、电压、电流 = AI（工程量 W/V/A）；
/// 就绪/故障/打弧 = DI（可选）。暴露 IPlasmaPowerSupply（按参数 powerSupplyKey 绑定电源工艺角色）。
/// 安全：联锁/故障/反射功率超限/整机急停时强制关闭并归零。
/// 静态标签：forwardPower/reflectedPower/voltage/current/powerSetpoint（double），ready/fault/arc/interlockOk/enabled（bool），state（int）。
/// </summary>
public sealed class IoPlasmaPowerSupply : PartBase, IPlasmaPowerSupplyIo
{
    /// <summary>
    /// Key to the parameter that holds the power-supply role. The Key getter throws if it is absent
    /// or blank.
    /// </summary>
    private const string PowerSupplyKeyParam = "powerSupplyKey";

    /// <summary>
    /// Holds the last enable state that was written successfully, not a readback from hardware. It
    /// is set to true or false only after the Enable write succeeds.
    /// </summary>
    private bool _enableCommanded;
    /// <summary>
    /// Holds the last accepted target, clamped to 0..MaxPowerWatts. ForceOff resets it to 0 once
    /// the analog output has been zeroed.
    /// </summary>
    private double _setpointWatts;
    /// <summary>
    /// State reads this flag without taking the lock. It stays true from the start of ForceOff
    /// until both of its writes succeed.
    /// </summary>
    private volatile bool _shutdownPending;
    /// <summary>
    /// The lock serializes every output write and change to the enable or setpoint state. C# locks
    /// are reentrant, so EnforceSafety can call ForceOff while holding it.
    /// </summary>
    private readonly object _outputGate = new();

    protected override void OnInitialize()
    {
        // Required ports are looked up by key. Optional ports resolve to null when no key is
        // configured, and their readings then fall back to defaults.
        var enable = Hardware.GetDigitalOutput(GetPortKey("Enable"));
        var powerSet = Hardware.GetAnalogOutput(GetPortKey("PowerSet"));
        var forwardPower = Hardware.GetAnalogInput(GetPortKey("ForwardPower"));
        var interlock = Hardware.GetDigitalInput(GetPortKey("Interlock"));
        var reflectedKey = GetOptionalPortKey("ReflectedPower");
        var reflectedPower = reflectedKey is null ? null : Hardware.GetAnalogInput(reflectedKey);
        var voltageKey = GetOptionalPortKey("Voltage");
        var voltage = voltageKey is null ? null : Hardware.GetAnalogInput(voltageKey);
        var currentKey = GetOptionalPortKey("Current");
        var current = currentKey is null ? null : Hardware.GetAnalogInput(currentKey);
        var readyKey = GetOptionalPortKey("Ready");
        var ready = readyKey is null ? null : Hardware.GetDigitalInput(readyKey);
        var faultKey = GetOptionalPortKey("Fault");
        var fault = faultKey is null ? null : Hardware.GetDigitalInput(faultKey);
        var arcKey = GetOptionalPortKey("Arc");
        var arc = arcKey is null ? null : Hardware.GetDigitalInput(arcKey);

        // Every lookup finishes before any property is assigned. If one lookup throws, this call
        // leaves the properties unset.
        Enable = enable;
        PowerSet = powerSet;
        ForwardPower = forwardPower;
        Interlock = interlock;
        ReflectedPower = reflectedPower;
        Voltage = voltage;
        Current = current;
        Ready = ready;
        Fault = fault;
        Arc = arc;
    }

    public IDigitalOutput Enable { get; private set; } = null!;
    public IAnalogOutput PowerSet { get; private set; } = null!;
    public IAnalogInput ForwardPower { get; private set; } = null!;
    public IDigitalInput Interlock { get; private set; } = null!;

    /// <summary>
    /// A missing optional input reads as 0 for analog values. For flags it reads as ready, not
    /// faulted and no arc.
    /// </summary>
    [OptionalSlot]
    public IAnalogInput? ReflectedPower { get; private set; }
    [OptionalSlot]
    public IAnalogInput? Voltage { get; private set; }
    [OptionalSlot]
    public IAnalogInput? Current { get; private set; }
    [OptionalSlot]
    public IDigitalInput? Ready { get; private set; }
    [OptionalSlot]
    public IDigitalInput? Fault { get; private set; }
    [OptionalSlot]
    public IDigitalInput? Arc { get; private set; }

    PowerSupplyKey IPlasmaPowerSupply.Key
    {
        get
        {
            // A missing or whitespace-only value makes every access to Key throw.
            if (!Params.TryGetValue(PowerSupplyKeyParam, out var v) || string.IsNullOrWhiteSpace(v))
                throw new InvalidOperationException(
                    $"部件 {Path} 缺少参数 {PowerSupplyKeyParam}（腔体内稳定的电源工艺角色，如 SourceRf）。" +
                    "请在机型 Parts 声明该部件的 params 中配置。");
            return new PowerSupplyKey(v);
        }
    }

    /// <summary>
    /// The "kind" parameter is parsed case-insensitively. It falls back to Unknown when the
    /// parameter is absent or does not match.
    /// </summary>
    public PlasmaPowerSupplyKind Kind =>
        Params.TryGetValue("kind", out var v) && Enum.TryParse<PlasmaPowerSupplyKind>(v, ignoreCase: true, out var k) ? k : PlasmaPowerSupplyKind.Unknown;

    public Power MaximumPower => new(MaxPowerWatts);
    /// <summary>
    /// Clamping at 0 keeps a negative setpoint or a negative scaled reading, caused for example by
    /// an offset, from being reported as negative power.
    /// </summary>
    public Power RequestedPower => new(Math.Max(0, _setpointWatts));
    public Power ActualPower => new(Math.Max(0, ForwardPowerWatts));
    Power IPlasmaPowerSupply.ReflectedPower => new(Math.Max(0, ReflectedPowerWatts));
    /// <summary>
    /// States are checked in priority order. A pending shutdown or a fault input both yield
    /// Faulted, an open interlock comes next, and only then does the commanded enable state decide
    /// between Enabled and Off.
    /// </summary>
    public PlasmaPowerSupplyState State
    {
        get
        {
            if (_shutdownPending)
                return PlasmaPowerSupplyState.Faulted;
            if (IsFaulted)
                return PlasmaPowerSupplyState.Faulted;
            if (!IsInterlockOk)
                return PlasmaPowerSupplyState.InterlockOpen;
            return _enableCommanded ? PlasmaPowerSupplyState.Enabled : PlasmaPowerSupplyState.Off;
        }
    }

    // ---------------- SDM 语义接口 ----------------

    string IEquipmentCapability.Reference => Reference;

    // ---------------- 业务状态 ----------------

    public bool IsEnabled => _enableCommanded;
    public double SetpointWatts => _setpointWatts;

    /// <summary>
    /// Each reading is raw × scale + offset. A scale of 0 is treated as 1, and the offset is used
    /// as given. For example, raw 4.0 with scale 250 and offset -10 gives 990 W. An unconfigured
    /// port reads as 0.
    /// </summary>
    public double ForwardPowerWatts => ReadScaled(ForwardPower, Param("forwardPowerScale", 1, zeroTo: 1), Param("forwardPowerOffset", 0, zeroTo: double.NaN));
    public double ReflectedPowerWatts => ReadScaled(ReflectedPower, Param("reflectedPowerScale", 1, zeroTo: 1), Param("reflectedPowerOffset", 0, zeroTo: double.NaN));
    public double VoltageVolts => ReadScaled(Voltage, Param("voltageScale", 1, zeroTo: 1), Param("voltageOffset", 0, zeroTo: double.NaN));
    public double CurrentAmps => ReadScaled(Current, Param("currentScale", 1, zeroTo: 1), Param("currentOffset", 0, zeroTo: double.NaN));

    /// <summary>
    /// A missing Ready input counts as ready, and missing Fault or Arc inputs count as inactive.
    /// The Interlock input is required, and a null interlock counts as open.
    /// </summary>
    public bool IsReady => Ready?.Read() ?? true;
    public bool IsFaulted => Fault?.Read() ?? false;
    public bool IsArc => Arc?.Read() ?? false;
    public bool IsInterlockOk => Interlock?.Read() ?? false;

    // ---------------- 静态标签 ----------------

    public IReadOnlyList<PartVariable> Variables => new[]
    {
        PartObservation.DeviceTag("plasmaPower", Key, "forwardPower", "正向功率", PartVariableType.Float, () => ForwardPowerWatts),
        PartObservation.DeviceTag("plasmaPower", Key, "reflectedPower", "反射功率", PartVariableType.Float, () => ReflectedPowerWatts),
        PartObservation.DeviceTag("plasmaPower", Key, "voltage", "电压", PartVariableType.Float, () => VoltageVolts),
        PartObservation.DeviceTag("plasmaPower", Key, "current", "电流", PartVariableType.Float, () => CurrentAmps),
        PartObservation.DeviceTag("plasmaPower", Key, "ready", "就绪", PartVariableType.Bool, () => IsReady),
        PartObservation.DeviceTag("plasmaPower", Key, "fault", "故障", PartVariableType.Bool, () => IsFaulted),
        PartObservation.DeviceTag("plasmaPower", Key, "arc", "打弧", PartVariableType.Bool, () => IsArc),
        PartObservation.DeviceTag("plasmaPower", Key, "interlockOk", "联锁正常", PartVariableType.Bool, () => IsInterlockOk),
        PartObservation.DeviceTag("plasmaPower", Key, "powerSetpoint", "功率设定", PartVariableType.Float, () => SetpointWatts),
        PartObservation.DeviceTag("plasmaPower", Key, "enabled", "使能", PartVariableType.Bool, () => IsEnabled),
        PartObservation.DeviceTag("plasmaPower", Key, "state", "状态", PartVariableType.Int32, () => (int)State),
    };

    /// <summary>
    /// Non-positive maxPowerWatts and maxReflectedPowerWatts fall back to their defaults. For
    /// aoFullScale, only an exact 0 is replaced.
    /// </summary>
    private double MaxPowerWatts => Param("maxPowerWatts", 1000, nonPositiveTo: 1000);
    private double AoFullScale => Param("aoFullScale", 10, zeroTo: 10);
    private double MaxReflectedPowerWatts => Param("maxReflectedPowerWatts", 100, nonPositiveTo: 100);

    // ---------------- 命令 ----------------

    public ValueTask<EqpCommandResult> SetPowerAsync(Power target, CancellationToken cancellationToken) =>
        ExecuteLoggedAsync($"设定功率 {target.Watts:F1} W", () =>
        RunCommandAsync("PowerWriteFailed", cancellationToken, _ =>
        {
            lock (_outputGate)
            {
                if (_shutdownPending)
                    return ValueTask.FromResult(EqpCommandResult.Rejected(Path, "ShutdownPending", "安全关闭尚未完成。"));

                // Only the upper limit is checked here. The stored setpoint is clamped after the
                // write.
                if (target.Watts > MaximumPower.Watts)
                    return ValueTask.FromResult(EqpCommandResult.Rejected(Path, "PowerOutOfRange", $"目标功率 {target.Watts:F1}W 超过上限 {MaximumPower.Watts:F1}W"));

                // This guards the case where initialization never assigned the output.
                if (PowerSet is null)
                    return ValueTask.FromResult(EqpCommandResult.Faulted(Path, "PowerWriteFailed",
                        string.IsNullOrWhiteSpace(Path)
                            ? "电源功率未设定：功率输出未接线，命令未下发。"
                            : "电源功率未设定：" + Path + " 功率输出未接线，命令未下发。"));

                // The target is scaled linearly onto the analog range. With 1000 W maximum and a
                // full scale of 10, a 250 W target writes 2.5.
                var aoValue = MaxPowerWatts <= 0 ? 0 : target.Watts / MaxPowerWatts * AoFullScale;
                if (!PowerSet.Set(aoValue))
                    return ValueTask.FromResult(EqpCommandResult.Faulted(Path, "PowerWriteFailed", "功率输出写入失败。"));

                // The setpoint changes only after the hardware write reports success, so a failed
                // write leaves the previous value in place.
                _setpointWatts = Math.Clamp(target.Watts, 0, MaxPowerWatts);
                return ValueTask.FromResult(EqpCommandResult.Succeeded(Path, "PowerSet"));
            }
        }));

    public ValueTask<EqpCommandResult> EnableAsync(CancellationToken cancellationToken) =>
        ExecuteLoggedAsync("启用输出", () =>
        RunCommandAsync("EnableRejected", cancellationToken, _ =>
        {
            lock (_outputGate)
            {
                if (_shutdownPending)
                    return ValueTask.FromResult(EqpCommandResult.Rejected(Path, "ShutdownPending", "安全关闭尚未完成。"));

                // Enabling checks the interlock, fault and reflected-power conditions but not the
                // whole-equipment state, because it passes false for that condition.
                if (!IsSafeToRunCommand(equipmentUnsafe: false, out var unsafeReason))
                {
                    return ValueTask.FromResult(
                        EqpCommandResult.Rejected(Path, "EnableRejected", "电源起辉被安全条件拒绝：" + unsafeReason));
                }

                // Comparing with `!= true` treats both an unwired port (null) and a failed write
                // (false) as failures.
                if (Enable?.Set(true) != true)
                    return ValueTask.FromResult(EqpCommandResult.Faulted(Path, "EnableWriteFailed", "使能输出写入失败或未接线。"));

                _enableCommanded = true;
                return ValueTask.FromResult(EqpCommandResult.Succeeded(Path, "Enabled"));
            }
        }));

    public ValueTask<EqpCommandResult> DisableAsync(CancellationToken cancellationToken) =>
        ExecuteLoggedAsync("停用输出", () =>
        RunCommandAsync("DisableWriteFailed", cancellationToken, _ =>
        {
            lock (_outputGate)
            {
                // Disabling is not blocked by a pending shutdown, so the output can still be
                // switched off while ForceOff is being retried.
                if (Enable?.Set(false) != true)
                    return ValueTask.FromResult(EqpCommandResult.Faulted(Path, "DisableWriteFailed", "使能输出关闭失败或未接线。"));
                _enableCommanded = false;
                return ValueTask.FromResult(EqpCommandResult.Succeeded(Path, "Disabled"));
            }
        }));

    private async ValueTask<EqpCommandResult> ExecuteLoggedAsync(string action, Func<ValueTask<EqpCommandResult>> command)
    {
        // The display name is shown with the path in parentheses, or just the path when no display
        // name is set.
        var target = string.IsNullOrWhiteSpace(DisplayName) ? Path : $"{DisplayName}（{Path}）";
        // When no logger is configured, logging is skipped and the command still runs.
        PlasmaPowerModule.ActionLogger?.Info("[动作开始] 等离子电源 " + target + "：" + action);
        var result = await command().ConfigureAwait(false);
        if (result.IsSuccess)
            PlasmaPowerModule.ActionLogger?.Info("[动作完成] 等离子电源 " + target + "：" + action);
        else
            PlasmaPowerModule.ActionLogger?.Warn($"[动作失败] 等离子电源 {target}：{action}；{result.Message}");
        return result;
    }

    /// <summary>
    /// 安全约束：若已使能但触发急停/联锁断开/反射功率超限或本部件故障，强制关闭并归零。
    /// 返回关闭原因（未触发则 null）。
    /// </summary>
    public string? EnforceSafety(bool equipmentUnsafe)
    {
        lock (_outputGate)
        {
            // While a shutdown is pending, every call retries ForceOff and returns null. The
            // reason is therefore returned only by the call that first forced the supply off.
            // ForceOff may throw here again.
            if (_shutdownPending)
            {
                ForceOff();
                return null;
            }

            // A supply that was never enabled is not checked, and its setpoint is left as it is.
            if (!_enableCommanded)
                return null;

            if (IsSafeToRunCommand(equipmentUnsafe, out var reason))
                return null;

            // If ForceOff throws, the exception propagates, no reason is returned, and
            // _shutdownPending stays true so the next call retries.
            ForceOff();
            return reason;
        }
    }

    public void ForceOff()
    {
        lock (_outputGate)
        {
            // The flag is set before any write, so State reports Faulted while the shutdown is
            // incomplete.
            _shutdownPending = true;
            var failures = new List<string>();

            // Each write has its own try block, so the power output is still zeroed even if the
            // enable write throws.
            try
            {
                if (Enable?.Set(false) == true)
                    _enableCommanded = false;
                else
                    failures.Add("使能输出关闭失败或未接线。");
            }
            catch (Exception ex)
            {
                failures.Add(ex.Message);
            }

            try
            {
                if (PowerSet?.Set(0) == true)
                    _setpointWatts = 0;
                else
                    failures.Add("功率输出归零失败或未接线。");
            }
            catch (Exception ex)
            {
                failures.Add(ex.Message);
            }

            // All failure messages are joined into one exception. The pending flag is left set so
            // the shutdown is retried.
            if (failures.Count > 0)
                throw new InvalidOperationException(string.Join("；", failures));

            // The flag is cleared only after both outputs were written successfully.
            _shutdownPending = false;
        }
    }

    /// <summary>
    /// The first failing check supplies the reason. For example, with the interlock open and a
    /// fault active, the reason reports the interlock.
    /// </summary>
    private bool IsSafeToRunCommand(bool equipmentUnsafe, out string reason)
    {
        if (!IsInterlockOk)
        {
            reason = "安全联锁未满足";
            return false;
        }
        if (IsFaulted)
        {
            reason = "电源报故障";
            return false;
        }

        // Without a reflected-power input this reads 0, so the threshold never trips.
        var reflected = ReflectedPowerWatts;
        if (reflected > MaxReflectedPowerWatts)
        {
            reason = $"反射功率 {reflected:F1}W 超过阈值 {MaxReflectedPowerWatts:F1}W";
            return false;
        }
        if (equipmentUnsafe)
        {
            reason = "整机处于急停/离线状态";
            return false;
        }

        // On success the reason is empty rather than null.
        reason = string.Empty;
        return true;
    }

    // ---------------- 辅助 ----------------

    private static double ReadScaled(IAnalogInput? port, double scale, double offset) => port?.Read() is { } v ? v * scale + offset : 0;

    /// <summary>
    /// The zeroTo replacement applies only to an exact 0, while nonPositiveTo replaces any value ≤
    /// 0. NaN for either one means that replacement is not applied.
    /// </summary>
    private double Param(string key, double fallback, double zeroTo = double.NaN, double nonPositiveTo = double.NaN)
    {
        var value = PartParams.GetDouble(Params, key, fallback);
        if (!double.IsNaN(zeroTo) && value == 0)
        {
            return zeroTo;
        }

        if (!double.IsNaN(nonPositiveTo) && value <= 0)
        {
            return nonPositiveTo;
        }

        return value;
    }
}
