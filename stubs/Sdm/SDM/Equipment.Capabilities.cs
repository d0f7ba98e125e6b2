// Stand-in for the host SDK's SDM.Equipment.Capabilities.
namespace SDM.Equipment.Capabilities;

public interface IEquipmentCapability
{
    string Reference { get; }
}

public interface IPlasmaPowerSupply : IEquipmentCapability
{
    PowerSupplyKey Key { get; }
    PlasmaPowerSupplyKind Kind { get; }
    Power MaximumPower { get; }
    Power RequestedPower { get; }
    Power ActualPower { get; }
    Power ReflectedPower { get; }
    PlasmaPowerSupplyState State { get; }

    ValueTask<EqpCommandResult> SetPowerAsync(Power target, CancellationToken cancellationToken);
    ValueTask<EqpCommandResult> EnableAsync(CancellationToken cancellationToken);
    ValueTask<EqpCommandResult> DisableAsync(CancellationToken cancellationToken);
}

/// <summary>
/// A plasma power supply driven through IO points.
/// </summary>
public interface IPlasmaPowerSupplyIo : IPlasmaPowerSupply
{
}

/// <summary>
/// The supply's stable process role in its chamber, such as SourceRf.
/// </summary>
public readonly record struct PowerSupplyKey(string Value);

public readonly record struct Power(double Watts);

public enum PlasmaPowerSupplyKind
{
    Unknown,
    Rf,
    Dc,
    PulsedDc,
    MidFrequency,
    Microwave
}

public enum PlasmaPowerSupplyState
{
    Off,
    Enabled,
    InterlockOpen,
    Faulted
}

public enum EqpCommandOutcome
{
    Succeeded,
    Rejected,
    Faulted
}

/// <summary>
/// Rejected: the command was refused by a rule and nothing was written. Faulted: it failed on
/// the way to the device.
/// </summary>
public sealed record EqpCommandResult(string Path, EqpCommandOutcome Outcome, string Code, string Message)
{
    public bool IsSuccess => Outcome == EqpCommandOutcome.Succeeded;

    public static EqpCommandResult Succeeded(string path, string code) => new(path, EqpCommandOutcome.Succeeded, code, string.Empty);
    public static EqpCommandResult Rejected(string path, string code, string message) => new(path, EqpCommandOutcome.Rejected, code, message);
    public static EqpCommandResult Faulted(string path, string code, string message) => new(path, EqpCommandOutcome.Faulted, code, message);
}
