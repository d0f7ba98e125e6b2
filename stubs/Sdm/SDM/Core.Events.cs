// Stand-in for the host SDK's SDM.Core.Events.
using SDM.Core.Enums;
using SDM.Core.Models;

namespace SDM.Core.Events;

public sealed record AlarmChangedEvent(AlarmChangeKind Kind, Alarm After);
