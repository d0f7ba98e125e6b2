// Stand-in for the host SDK's SDM.Core.Abstractions: the log and alarm services, with a console log and an in-memory alarm system.
using Prism.Events;
using SDM.Core.Enums;
using SDM.Core.Events;
using SDM.Core.Models;

namespace SDM.Core.Abstractions;

public interface ILogService
{
    void Info(string message);
    void Warn(string message);
    void Error(string message, Exception? exception = null);
}

public sealed class ConsoleLogService : ILogService
{
    public void Info(string message) => Console.WriteLine("[信息] " + message);

    public void Warn(string message) => Console.WriteLine("[警告] " + message);

    public void Error(string message, Exception? exception = null) =>
        Console.WriteLine(exception is null ? "[错误] " + message : $"[错误] {message}（{exception.GetType().Name}）");
}

public interface IAlarmSystem
{
    void Raise(AlarmRaiseRequest request);
}

/// <summary>
/// Keeps the active alarms by AlarmId. A new alarm is published as Raised, a higher level of an
/// active one as Escalated; raising it again at its level or lower changes nothing.
/// </summary>
public sealed class AlarmSystem(IEventAggregator events) : IAlarmSystem
{
    private readonly Dictionary<string, Alarm> _active = [];

    public void Raise(AlarmRaiseRequest request)
    {
        AlarmChangedEvent change;
        lock (_active)
        {
            _active.TryGetValue(request.AlarmId, out var before);
            if (before is not null && before.Level >= request.Level)
                return;
            var after = new Alarm(request.AlarmId, request.Level, request.Message);
            _active[request.AlarmId] = after;
            change = new AlarmChangedEvent(before is null ? AlarmChangeKind.Raised : AlarmChangeKind.Escalated, after);
        }

        events.GetEvent<PubSubEvent<AlarmChangedEvent>>().Publish(change);
    }
}
