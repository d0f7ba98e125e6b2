// Stand-in for the host SDK's SDM.Core.Enums.
namespace SDM.Core.Enums;

/// <summary>
/// Ascending: a higher value is more severe.
/// </summary>
public enum AlarmLevel
{
    Info,
    Warning,
    Error,
    Critical
}

public enum AlarmChangeKind
{
    Raised,
    Escalated
}
