// Stand-in for the host SDK's SDM.Core.Models.
using SDM.Core.Enums;

namespace SDM.Core.Models;

public sealed record Alarm(string AlarmId, AlarmLevel Level, AlarmMessage Message);

public sealed class AlarmRaiseRequest
{
    public string AlarmId { get; init; } = string.Empty;
    public string Category { get; init; } = string.Empty;
    public AlarmLevel Level { get; init; }
    public AlarmSource? Source { get; init; }
    public AlarmMessage Message { get; init; } = new(string.Empty, string.Empty);
}

/// <summary>
/// Who raised the alarm: module, kind of source and its id (for a part, its path).
/// </summary>
public sealed record AlarmSource(string Module, string Kind, string Id);

public sealed record AlarmMessage(string Key, string Text);
