// Stand-in for the host SDK's SDM.Motion.Abstractions; SimulatedIoImage stands in for the IO device.
using System.Collections.Concurrent;

namespace SDM.Motion.Abstractions;

public interface IDigitalInput
{
    bool Read();
}

public interface IDigitalOutput
{
    /// <summary>
    /// False when the write did not reach the device.
    /// </summary>
    bool Set(bool value);
}

public interface IAnalogInput
{
    double Read();
}

public interface IAnalogOutput
{
    bool Set(double value);
}

/// <summary>
/// The IO that parts reach through their port map, by IO point key.
/// </summary>
public interface IIoImage
{
    IDigitalInput GetDigitalInput(string key);
    IDigitalOutput GetDigitalOutput(string key);
    IAnalogInput GetAnalogInput(string key);
    IAnalogOutput GetAnalogOutput(string key);
}

/// <summary>
/// 模拟 IO 映像：IO 点在首次被取用时建立，初值为 0。
/// </summary>
public sealed class SimulatedIoImage : IIoImage
{
    private readonly ConcurrentDictionary<string, SimulatedIoPoint> _points = new();

    public IReadOnlyDictionary<string, SimulatedIoPoint> Points => _points;

    public SimulatedIoPoint Point(string key) => _points.GetOrAdd(key, _ => new SimulatedIoPoint());

    public IDigitalInput GetDigitalInput(string key) => Point(key);
    public IDigitalOutput GetDigitalOutput(string key) => Point(key);
    public IAnalogInput GetAnalogInput(string key) => Point(key);
    public IAnalogOutput GetAnalogOutput(string key) => Point(key);
}

/// <summary>
/// One IO point. An output keeps the last value written and an input holds what the host sets;
/// a digital value is held as 1 or 0. With FailWrites set, every write is refused.
/// </summary>
public sealed class SimulatedIoPoint : IDigitalInput, IDigitalOutput, IAnalogInput, IAnalogOutput
{
    public double Value { get; set; }
    public bool FailWrites { get; set; }

    bool IDigitalInput.Read() => Value != 0;
    double IAnalogInput.Read() => Value;

    public bool Set(bool value) => Set(value ? 1 : 0);

    public bool Set(double value)
    {
        if (FailWrites)
            return false;
        Value = value;
        return true;
    }
}
