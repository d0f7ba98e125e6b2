// Stand-in for the host SDK's SDM.Equipment.Events.
namespace SDM.Equipment.Events;

/// <summary>
/// Published after the device part tree was built anew; parts of the old tree are no longer used.
/// </summary>
public sealed record EqpTopologyRebuiltEvent;
